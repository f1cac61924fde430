using System;
using System.Collections.Generic;
using BepInEx.Logging;
using AllfathersEye.Feed;
using AllfathersEye.Twitch;
using UnityEngine;

namespace AllfathersEye.Naming;

/// <summary>
/// Hands queued chatters to nearby creatures, picked at random from those that have
/// no name yet, and moves travelling names onto free creatures.
/// </summary>
public sealed class NameAssigner : IChatHandler
{
    private const float AssignIntervalSeconds = 0.5f;
    private const float IndexRebuildIntervalSeconds = 2.0f;
    /// <summary>
    /// A pass ends after this many names have gone out, even with candidates and viewers left.
    /// </summary>
    private const int MaxAssignmentsPerTick = 1;
    /// <summary>
    /// Caps the tries per pass, because an entry can be removed or fail to place without anything
    /// being assigned.
    /// </summary>
    private const int MaxAssignAttemptsPerTick = 5;
    private const float WaitNoticeSeconds = 3.0f;
    /// <summary>
    /// When the queue is over this size, the oldest entries are dropped first.
    /// </summary>
    private const int MaxQueueSize = 50;
    /// <summary>
    /// Entries more than ten minutes old are dropped by ExpireQueue; a paused queue does not
    /// expire.
    /// </summary>
    private const float QueueExpireSeconds = 600f;
    private const float DuplicateRecheckSeconds = 2.0f;
    /// <summary>
    /// How long a viewer whose name another channel holds is skipped before the registry is asked
    /// again.
    /// </summary>
    private const float ClaimRetrySeconds = 60f;

    private readonly ManualLogSource _log;
    private readonly FeedNetwork _network;
    private readonly NameRegistry _registry;
    private float _nextAssignAt;
    private float _nextIndexRebuildAt;
    private readonly List<Character> _inRange = new(capacity: 128);
    private readonly List<Character> _candidates = new(capacity: 64);
    private readonly List<Character> _holders = new(capacity: 4);
    private readonly List<PendingName> _queue = new();
    private readonly SoulWandering _wandering = new();
    private readonly List<NameStore.Remembered> _remembered = new(capacity: 64);
    private readonly List<SoulWandering.Entry> _wanderList = new(capacity: 64);
    /// <summary>
    /// Viewers whose claim is out with the registry. FirstServable skips them until OnClaimSettled
    /// or Drop removes them.
    /// </summary>
    private readonly HashSet<string> _asked = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Filled only by Place. NoteDeath needs it to find the login for the rebirth wait.
    /// </summary>
    private readonly Dictionary<string, string> _loginByViewer = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, float> _rebirthUntil = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<PendingCheck> _pendingChecks = new();
    private readonly Dictionary<string, float> _cooldownUntil = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _seenThisSession = new(StringComparer.OrdinalIgnoreCase);

    public NameAssigner(ManualLogSource log, FeedNetwork network)
    {
        _log = log;
        _network = network;
        _registry = new NameRegistry(log);
        // Claim answers arrive here, possibly ticks after Ask, by which time the queue may have
        // changed.
        _registry.Settled = OnClaimSettled;
    }

    internal NameRegistry Registry => _registry;

    /// <summary>
    /// True while handing out names is paused.
    /// </summary>
    public bool Paused
    {
        get => ModConfig.Paused.Value;
        set => ModConfig.Paused.Value = value;
    }

    public int QueueCount => _queue.Count;

    /// <summary>Creatures travelling with viewers, on this world's channel.</summary>
    public int WanderingCount(string channel) => _wandering.CountForChannel(channel);

    /// <summary>
    /// The first queued viewer who is not being asked about, not blocked and not
    /// waiting for rebirth, or -1.
    /// </summary>
    private int FirstServable()
    {
        for (var i = 0; i < _queue.Count; i++)
        {
            if (_asked.Contains(_queue[i].Viewer)) continue;
            if (Time.unscaledTime < _queue[i].BlockedUntil) continue;
            if (IsWaitingForRebirth(_queue[i].Login)) continue;
            return i;
        }
        return -1;
    }

    /// <summary>Says, once, that someone has been waiting a while.</summary>
    private void NoticeWaiting(float now)
    {
        if (!ModConfig.AnnounceWaiting.Value) return;

        for (var i = 0; i < _queue.Count; i++)
        {
            var entry = _queue[i];
            if (entry.Noticed || now - entry.QueuedAt < WaitNoticeSeconds) continue;

            entry.Noticed = true;
            // PendingName is a struct, so the copy must be written back or Noticed is lost and the
            // notice repeats every tick.
            _queue[i] = entry;
            SendToChat(Texts.Get("chat.queued", "viewer", entry.Viewer));
        }
    }

    private static void SendToChat(string text)
    {
        var plugin = AllfathersEyePlugin.Instance;
        var client = plugin != null ? plugin.Client : null;
        if (client == null || !client.IsAuthenticated) return;

        client.TrySend(text);
    }

    public bool IsWaitingForRebirth(string login)
    {
        if (string.IsNullOrEmpty(login)) return false;

        if (!_rebirthUntil.TryGetValue(login, out var until)) return false;
        // Expired entries are removed when read, so this check also changes state.
        if (Time.unscaledTime >= until)
        {
            _rebirthUntil.Remove(login);
            return false;
        }
        return true;
    }

    /// <summary>
    /// The creature a viewer carried has died, taking their name with it.
    ///
    /// They leave the seen list too, so coming back needs a fresh message. Sending
    /// one is how they say they mean to rejoin, which stops a lurker's name drifting
    /// from creature to creature forever.
    /// </summary>
    public void NoteDeath(string viewer)
    {
        if (string.IsNullOrEmpty(viewer)) return;

        _wandering.Forget(viewer);
        _registry.ReleaseClaim(viewer, ModConfig.NormalizedChannel);

        // A viewer this instance never placed has no login, so no rebirth wait is set for them.
        if (!_loginByViewer.TryGetValue(viewer, out var carried) || carried.Length == 0) return;

        // In FirstMessage mode this lets their next message queue them again.
        _seenThisSession.Remove(carried);
        // A negative setting counts as zero, so the wait ends on the next check.
        _rebirthUntil[carried] = Time.unscaledTime + Math.Max(0, ModConfig.RebirthCooldownSeconds.Value);
    }

    /// <summary>
    /// Whether a login is waiting in the queue.
    /// </summary>
    public bool IsQueued(string login)
    {
        if (string.IsNullOrEmpty(login)) return false;

        for (var i = 0; i < _queue.Count; i++)
        {
            if (string.Equals(_queue[i].Login, login, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// The names waiting, who have not been told yet.
    /// </summary>
    public IEnumerable<string> QueuedNames
    {
        get
        {
            for (var i = 0; i < _queue.Count; i++) yield return _queue[i].Viewer;
        }
    }

    public void HandleChatMessage(ChatMessage message)
    {
        if (message == null) return;
        if (!ModConfig.Enabled.Value || Paused) return;

        // Commands never queue anyone, whatever the trigger mode.
        if (ModCommands.IsCommand(message.Text)) return;

        if (ModConfig.IgnoredUserSet.Contains(message.Login))
        {
            Debug($"ignored user {message.Login}");
            return;
        }

        if (ModConfig.OnlySubsAndVips.Value && !message.IsPrivileged)
        {
            Debug($"skipped {message.Login}: not a sub/VIP/mod");
            return;
        }

        if (!PassesTrigger(message)) return;

        if (!NameSanitizer.TrySanitize(message.DisplayName, message.Login, out var viewer))
        {
            Debug($"could not sanitise a name for {message.Login}; skipped");
            return;
        }

        Enqueue(viewer, message.Login);
    }

    private bool PassesTrigger(ChatMessage message)
    {
        switch (ModConfig.Trigger.Value)
        {
            case TriggerMode.FirstMessage:
                // The set ignores case, so a login's first message counts once per session however
                // it is cased.
                if (!_seenThisSession.Add(message.Login))
                {
                    Debug($"{message.Login} already had their first message this session");
                    return false;
                }
                return true;

            case TriggerMode.Command:
                if (!CommandMatcher.StartsWithCommand(message.Text, ModConfig.Command.Value)) return false;
                return PassesCooldown(message.Login);

            default:
                return PassesCooldown(message.Login);
        }
    }

    private bool PassesCooldown(string login)
    {
        var cooldown = ModConfig.CooldownSeconds.Value;
        var now = Time.unscaledTime;
        // The cooldown starts only when a message passes; messages during it do not extend it.
        // Zero or less turns it off and records nothing.
        if (cooldown > 0 && _cooldownUntil.TryGetValue(login, out var readyAt) && now < readyAt)
        {
            Debug($"{login} is on cooldown for another {readyAt - now:0.0}s");
            return false;
        }

        if (cooldown > 0) _cooldownUntil[login] = now + cooldown;
        return true;
    }

    private void Enqueue(string viewer, string login)
    {
        if (NameStore.IsProbablyTaken(viewer))
        {
            Debug($"{viewer} already has a creature");
            return;
        }

        if (_wandering.IsAway(viewer))
        {
            // Already travelling. The wander tick finds them a creature, so queueing
            // them again would only name a second one.
            Debug($"{viewer} is between bodies, not queued");
            return;
        }

        for (var i = 0; i < _queue.Count; i++)
        {
            if (string.Equals(_queue[i].Viewer, viewer, StringComparison.OrdinalIgnoreCase))
            {
                Debug($"{viewer} is already queued");
                return;
            }
        }

        _queue.Add(new PendingName
        {
            Viewer = viewer,
            Login = login,
            QueuedAt = Time.unscaledTime
        });

        // Drop also clears the seen mark, so a dropped viewer can queue again.
        while (_queue.Count > MaxQueueSize)
        {
            Debug($"queue full, dropped {_queue[0].Viewer}");
            Drop(0);
        }
    }

    public void Tick()
    {
        if (!ModConfig.Enabled.Value) return;

        var player = Player.m_localPlayer;
        if (player == null || ZNetScene.instance == null) return;

        var now = Time.unscaledTime;
        // Every two seconds, ahead of assignment, so the passes below use a fresh index and wander
        // state.
        if (now >= _nextIndexRebuildAt)
        {
            _nextIndexRebuildAt = now + IndexRebuildIntervalSeconds;
            NameStore.RebuildIndex();
            PruneCooldowns(now);
            TrackDistance(player, now);
        }

        // Runs even while paused, so names placed before pausing still get their duplicate check.
        ResolveDuplicates(now);

        if (Paused) return;

        ExpireQueue(now);
        NoticeWaiting(now);

        // Returns before the timer is set, so the first tick that has work can assign at once.
        if (_queue.Count == 0 && _wandering.Count == 0) return;
        if (now < _nextAssignAt) return;
        _nextAssignAt = now + AssignIntervalSeconds;

        GatherCandidates(player);
        if (_candidates.Count == 0) return;

        var channel = ModConfig.NormalizedChannel;
        var assigned = 0;
        var attempts = 0;
        while (assigned < MaxAssignmentsPerTick && _candidates.Count > 0 && attempts < MaxAssignAttemptsPerTick)
        {
            var index = FirstServable();
            if (index < 0) break;
            // Counted only once a servable entry is found, so an empty or blocked queue does not
            // use up tries.
            attempts += 1;

            var viewer = _queue[index].Viewer;

            // The name is already on a creature, for example one placed by another instance. The
            // stale entry goes, and the try still counts.
            if (NameStore.FindHolder(viewer) != null)
            {
                Debug($"{viewer} already has a creature, removed from queue");
                _queue.RemoveAt(index);
                continue;
            }

            var pickIndex = UnityEngine.Random.Range(0, _candidates.Count);
            var target = _candidates[pickIndex];
            // Removed whether or not placement works, so a creature that failed is not picked
            // again in this pass.
            _candidates.RemoveAt(pickIndex);

            // The registry is asked first; its answer comes back through OnClaimSettled.
            var zdo = target.m_nview != null ? target.m_nview.GetZDO() : null;
            // Marked before Ask so FirstServable passes over the viewer while the claim is open.
            // An accepted Ask counts as this pass's assignment, though the creature is named only
            // when the answer arrives.
            _asked.Add(viewer);
            if (zdo != null && _registry.Ask(viewer, channel, zdo.m_uid, NameStore.BindingNow()))
            {
                assigned += 1;
                continue;
            }

            // No other instance is around, so this one decides.
            _asked.Remove(viewer);
            // If placing fails, the entry stays queued for a later pass.
            if (Place(target, viewer, _queue[index].Login, channel, _queue[index].Noticed, now))
            {
                _queue.RemoveAt(index);
                assigned += 1;
            }
        }

        // Carried names keep their creatures. A creature whose name is travelling has
        // none, so one is found for it from the spare ones. Nobody gives up a name
        // already carried to do it.
        if (_candidates.Count > 0 && _wandering.Count > 0) MoveWanderers(now);

        // Cleared so no creature references are kept between passes.
        _candidates.Clear();
        _inRange.Clear();
    }

    private bool Place(Character target, string viewer, string login, string channel, bool waited, float now)
    {
        if (!NameStore.TryAssign(target, viewer, channel, out var failure))
        {
            Debug($"could not assign {viewer} to {DescribeCreature(target)}: {failure}");
            return false;
        }

        // Kept so NoteDeath can find the login for the rebirth wait.
        _loginByViewer[viewer] = login;
        _log.LogInfo($"Assigned {viewer} to {DescribeCreature(target)}");
        var kind = FeedEventKinds.ForAssignment(
            target.IsBoss(),
            ModConfig.IncludeBosses.Value,
            target.IsTamed(),
            CreatureTraits.IsHarmless(target));

        _network.Broadcast(kind, viewer, channel, NameToken(target), target.m_nview.GetZDO().m_uid);

        // Only viewers who were told they are waiting hear that they got a creature.
        if (waited && ModConfig.AnnounceWaiting.Value)
        {
            SendToChat(Texts.Get("chat.assigned", "viewer", viewer,
                "creature", LocalizedName(target)));
        }

        // Two seconds later ResolveDuplicates checks whether the name landed on more than one
        // creature.
        _pendingChecks.Add(new PendingCheck { Viewer = viewer, DueAt = now + DuplicateRecheckSeconds });
        return true;
    }

    private void OnClaimSettled(string viewer, string identity, bool answered,
                                 ClaimVerdict verdict, string previous)
    {
        // Cleared on every answer, so the viewer is servable again unless blocked below.
        _asked.Remove(viewer);

        var at = IndexInQueue(viewer);

        if (answered && verdict == ClaimVerdict.HeldByOtherChannel)
        {
            // The entry stays queued but is skipped for sixty seconds.
            if (at >= 0)
            {
                var entry = _queue[at];
                entry.BlockedUntil = Time.unscaledTime + ClaimRetrySeconds;
                _queue[at] = entry;
            }
            Debug($"{viewer} belongs to another channel; asking again later");
            return;
        }

        // The old creature is cleared even when the viewer has since left the queue.
        if (!string.IsNullOrEmpty(previous)) ClearPrevious(previous, viewer);

        // A viewer dropped from the queue while being asked gets no creature from a late answer.
        if (at < 0) return;

        if (!ZdoIdentity.TryParse(identity, out var id)) return;

        // The body is not always here. The answer can come back after somebody has
        // walked away or the world has reloaded.
        var target = FindLoaded(id);
        // Checked again because the creature may have been named, killed or unloaded since the
        // claim. The entry then stays queued for a later pass.
        if (target == null || !IsEligible(target)) return;

        if (Place(target, viewer, _queue[at].Login, ModConfig.NormalizedChannel,
                  _queue[at].Noticed, Time.unscaledTime))
        {
            _queue.RemoveAt(at);
        }
    }

    /// <summary>
    /// Both sides are normalised, so channel spellings that normalise to the same form match.
    /// </summary>
    private static bool IsOwnChannel(string channel)
        => string.Equals(ColorSpec.NormalizeChannel(channel), ModConfig.NormalizedChannel, StringComparison.Ordinal);

    /// <summary>
    /// The login a viewer's name came with. Empty when it is not known.
    /// </summary>
    public string LoginOf(string viewer)
    {
        return _loginByViewer.TryGetValue(viewer, out var login) ? login : "";
    }

    private int IndexInQueue(string viewer)
    {
        for (var i = 0; i < _queue.Count; i++)
        {
            if (string.Equals(_queue[i].Viewer, viewer, StringComparison.OrdinalIgnoreCase)) return i;
        }
        return -1;
    }

    private void ClearPrevious(string identity, string viewer)
    {
        if (!ZdoIdentity.TryParse(identity, out var id)) return;

        var target = FindLoaded(id);
        if (target == null) return;

        // A creature that now carries some other name is left alone.
        if (!string.Equals(NameStore.GetViewer(target), viewer, StringComparison.OrdinalIgnoreCase)) return;

        if (NameStore.TryClear(target, forget: false)) Debug($"cleared the previous creature of {viewer}");
    }

    private static Character FindLoaded(ZDOID id)
    {
        if (ZNetScene.instance == null) return null;

        var go = ZNetScene.instance.FindInstance(id);
        return go != null ? go.GetComponent<Character>() : null;
    }

    /// <summary>
    /// Returns a carried name to the first free creature it accepts, one per tick.
    /// A name is only taken off a creature that this instance may clear.
    /// </summary>
    private void MoveWanderers(float now)
    {
        // The setting is in minutes; 5 gives 300 seconds.
        var cooldown = ModConfig.SameSpeciesMinutes.Value * 60f;
        // Works on a copy, because Near changes the wandering set inside the loop.
        _wandering.CopyTo(_wanderList);

        for (var w = 0; w < _wanderList.Count; w++)
        {
            var entry = _wanderList[w];

            var pickIndex = -1;
            for (var i = 0; i < _candidates.Count; i++)
            {
                if (_wandering.Accepts(entry.Viewer, NameToken(_candidates[i]), now, cooldown))
                {
                    pickIndex = i;
                    break;
                }
            }

            if (pickIndex < 0) continue;

            // Somebody who has just died waits out the rebirth cooldown first.
            if (IsWaitingForRebirth(LoginOf(entry.Viewer))) continue;

            var held = NameStore.FindHolder(entry.Viewer);
            // The old holder is cleared first so the name is not left on two creatures. If that is
            // not allowed, this wanderer waits.
            if (held != null && !NameStore.TryClear(held, forget: false))
            {
                Debug($"cannot release {entry.Viewer} from {DescribeCreature(held)} yet");
                continue;
            }

            var target = _candidates[pickIndex];
            var token = NameToken(target);

            if (!NameStore.TryAssign(target, entry.Viewer, entry.Channel, out var failure))
            {
                Debug($"could not move {entry.Viewer} to {DescribeCreature(target)}: {failure}");
                continue;
            }

            // Removed only on success; a creature that refused stays open to the next wanderer.
            _candidates.RemoveAt(pickIndex);
            _wandering.Near(entry.Viewer);

            _log.LogInfo($"Moved {entry.Viewer} to {DescribeCreature(target)}");

            // On every move, not only the first arrival.
            _registry.NoteMove(entry.Viewer, entry.Channel, target.m_nview.GetZDO().m_uid, NameStore.GetBound(target));

            // The same species is not news worth a line in chat.
            if (!string.Equals(entry.Token, token, StringComparison.Ordinal))
            {
                _network.Broadcast(FeedEventKind.SoulMoved, entry.Viewer, entry.Channel,
                    token, target.m_nview.GetZDO().m_uid);
                SendToChat(Texts.Get("chat.soul_moved", "viewer", entry.Viewer,
                    "creature", LocalizedName(target)));
            }

            _pendingChecks.Add(new PendingCheck { Viewer = entry.Viewer, DueAt = now + DuplicateRecheckSeconds });
            // One move per pass.
            break;
        }

        _wanderList.Clear();
    }

    /// <summary>
    /// Shortly after a name is placed, checks whether it ended up on more than one
    /// creature, keeps the preferred one and clears the others where it may.
    /// </summary>
    private void ResolveDuplicates(float now)
    {
        // Runs backwards because due checks are removed inside the loop.
        for (var p = _pendingChecks.Count - 1; p >= 0; p--)
        {
            if (now < _pendingChecks[p].DueAt) continue;

            var viewer = _pendingChecks[p].Viewer;
            // Removed before it is resolved, so each check runs once.
            _pendingChecks.RemoveAt(p);

            NameStore.FindHolders(viewer, _holders);
            if (_holders.Count < 2) continue;

            var keep = _holders[0];
            var keptId = keep.m_nview.GetZDO().m_uid;
            var keptBound = NameStore.GetBound(keep);
            var keptChannel = NameStore.GetChannel(keep);

            for (var i = 1; i < _holders.Count; i++)
            {
                var cand = _holders[i];
                var id = cand.m_nview.GetZDO().m_uid;
                var bound = NameStore.GetBound(cand);
                var channel = NameStore.GetChannel(cand);

                var sameChannel = string.Equals(channel, keptChannel, StringComparison.OrdinalIgnoreCase);
                // Each further holder replaces the kept one when BindingOrder prefers it over the
                // current pick; the stable id comparison goes in as a tiebreak.
                if (BindingOrder.PrefersFirst(bound, keptBound, sameChannel,
                        NameStore.CompareStable(id, keptId)))
                {
                    keep = cand;
                    keptId = id;
                    keptBound = bound;
                    keptChannel = channel;
                }
            }

            _log.LogInfo($"Name {viewer} ended up on {_holders.Count} creatures; keeping " +
                         $"{DescribeCreature(keep)} ({ZdoIdentity.ToStableString(keptId)}).");

            for (var i = 0; i < _holders.Count; i++)
            {
                var holder = _holders[i];
                if (ReferenceEquals(holder, keep)) continue;

                // A holder this instance may not write keeps the name.
                if (NameStore.TryClear(holder))
                {
                    Debug($"cleared duplicate {viewer} from {DescribeCreature(holder)}");
                }
                else
                {
                    Debug($"left duplicate {viewer} on {DescribeCreature(holder)} (not ours to write)");
                }
            }

            _holders.Clear();
        }
    }

    private void ExpireQueue(float now)
    {
        for (var i = _queue.Count - 1; i >= 0; i--)
        {
            // Only entries strictly older than the limit expire.
            if (now - _queue[i].QueuedAt <= QueueExpireSeconds) continue;

            Debug($"queue entry for {_queue[i].Viewer} expired");
            Drop(i);
        }
    }

    private void Drop(int index)
    {
        var login = _queue[index].Login;
        _asked.Remove(_queue[index].Viewer);
        _queue.RemoveAt(index);

        // Someone still in chat can queue again with their next message.
        if (!string.IsNullOrEmpty(login)) _seenThisSession.Remove(login);
    }

    private void PruneCooldowns(float now)
    {
        if (_cooldownUntil.Count == 0) return;

        // Keys are gathered first because a dictionary cannot change while it is enumerated. No
        // list is made when nothing has expired.
        List<string> expired = null;
        foreach (var kv in _cooldownUntil)
        {
            if (kv.Value <= now)
            {
                expired ??= new List<string>();
                expired.Add(kv.Key);
            }
        }

        if (expired == null) return;
        for (var i = 0; i < expired.Count; i++) _cooldownUntil.Remove(expired[i]);
    }

    public bool IsWandering(string viewer) => _wandering.IsAway(viewer);

    /// <summary>
    /// Takes every name of this channel that this world remembered off its creature,
    /// so the names travel along.
    /// </summary>
    public void CollectSoulsForTravel()
    {
        if (!ModConfig.Enabled.Value) return;

        // With no radius nothing wanders.
        if (ModConfig.WanderRadius.Value <= 0f) return;

        var now = Time.unscaledTime;
        NameStore.CopyRemembered(_remembered);

        for (var i = 0; i < _remembered.Count; i++)
        {
            var entry = _remembered[i];
            if (!IsOwnChannel(entry.Channel)) continue;

            var holder = NameStore.FindHolder(entry.Viewer);
            // A name travels only when its holder is cleared or is not loaded.
            if (holder != null && !NameStore.TryClear(holder, forget: false))
            {
                Debug($"cannot take {entry.Viewer} along from {DescribeCreature(holder)}");
                continue;
            }

            // The name and the record travel together.
            _wandering.Away(entry.Viewer, entry.Token, entry.Channel, now);
        }
        _remembered.Clear();

        if (_wandering.Count > 0) _log.LogInfo($"Travelling with {_wandering.Count} soul(s).");
    }

    /// <summary>
    /// Marks each of this channel's remembered names as near or away, by how far its
    /// creature is from the player. Names of other channels are forgotten.
    /// </summary>
    private void TrackDistance(Player player, float now)
    {
        var radius = ModConfig.WanderRadius.Value;
        // A radius of zero or less ends all wandering at once.
        if (radius <= 0f)
        {
            _wandering.Clear();
            return;
        }

        NameStore.CopyRemembered(_remembered);
        var position = player.transform.position;
        // Squared distances avoid a square root. A radius of 40 compares against 1600.
        var limit = radius * radius;

        for (var i = 0; i < _remembered.Count; i++)
        {
            var entry = _remembered[i];

            if (!IsOwnChannel(entry.Channel))
            {
                _wandering.Forget(entry.Viewer);
                continue;
            }

            var go = ZNetScene.instance.FindInstance(entry.Id);
            // A soul taken off its creature keeps wandering until it is placed.
            var near = go != null && (go.transform.position - position).sqrMagnitude <= limit
                       && string.Equals(NameStore.GetViewer(go.GetComponent<Character>()), entry.Viewer, StringComparison.OrdinalIgnoreCase);

            if (near) _wandering.Near(entry.Viewer);
            else _wandering.Away(entry.Viewer, entry.Token, entry.Channel, now);
        }
        _remembered.Clear();
    }

    private void GatherCandidates(Player player)
    {
        _inRange.Clear();
        _candidates.Clear();

        Character.GetCharactersInRange(player.transform.position, ModConfig.Radius.Value, _inRange);
        for (var i = 0; i < _inRange.Count; i++)
        {
            var c = _inRange[i];
            if (IsEligible(c)) _candidates.Add(c);
        }
    }

    public static bool IsEligible(Character character)
    {
        if (character == null) return false;
        if (character.IsPlayer()) return false;
        if (character.IsDead()) return false;

        var nview = character.m_nview;
        if (nview == null || !nview.IsValid()) return false;

        // Bosses follow IncludeBosses alone, even when tamed.
        if (character.IsBoss())
        {
            if (!ModConfig.IncludeBosses.Value) return false;
        }
        else if (character.IsTamed())
        {
            if (!ModConfig.IncludeTamed.Value) return false;
        }
        else if (!ModConfig.IncludeEnemies.Value)
        {
            return false;
        }

        if (!NameStore.CanWrite(nview)) return false;

        var zdo = nview.GetZDO();
        if (zdo == null) return false;
        // A creature that already carries a name is never a candidate.
        if (zdo.GetString(NameStore.ViewerHash, "").Length > 0) return false;

        // An empty blacklist skips the prefab name lookup.
        if (ModConfig.PrefabBlacklistSet.Count > 0)
        {
            var prefabName = NameStore.GetPrefabName(character, zdo);
            if (ModConfig.PrefabBlacklistSet.Contains(prefabName)) return false;
        }

        return true;
    }

    /// <summary>
    /// Chatter state is kept: seen logins, cooldowns, rebirth waits and logins by viewer.
    /// </summary>
    public void ResetWorldState()
    {
        _queue.Clear();
        _candidates.Clear();
        _inRange.Clear();
        _holders.Clear();
        _pendingChecks.Clear();
        _asked.Clear();
        _wandering.Clear();
        _registry.Reset();
        _nextAssignAt = 0f;
        _nextIndexRebuildAt = 0f;
    }

    /// <summary>
    /// Empties the queue and the pending duplicate checks.
    /// </summary>
    public void ClearQueue()
    {
        _queue.Clear();
        _pendingChecks.Clear();
    }

    /// <summary>
    /// Forgets who has chatted and passed the cooldown, so they pass again next time.
    /// </summary>
    public void ResetChatterState()
    {
        _seenThisSession.Clear();
        _cooldownUntil.Clear();
        _rebirthUntil.Clear();
        _loginByViewer.Clear();
    }

    internal static string NameToken(Character character)
    {
        if (character == null) return "";

        var name = character.m_name;
        // The creature's own name is preferred; the prefab name is the fallback.
        if (!string.IsNullOrEmpty(name)) return name;

        return Utils.GetPrefabName(character.gameObject);
    }

    /// <summary>
    /// What a creature is called in the local language, for chat lines. Falls back
    /// to the name token.
    /// </summary>
    internal static string LocalizedName(Character character)
    {
        var token = NameToken(character);
        if (token.Length == 0) return "";

        try
        {
            if (Localization.instance != null)
                return Localization.instance.Localize(token).RemoveRichTextTags();
        }
        catch
        {
            // The token is the fallback.
        }
        return token;
    }

    internal static string DescribeCreature(Character character)
    {
        if (character == null) return "<gone>";

        var prefabName = Utils.GetPrefabName(character.gameObject);
        var level = character.GetLevel();
        // Level 1 shows the prefab alone; level 3 shows "(2*)".
        if (level <= 1) return prefabName;

        return $"{prefabName} ({level - 1}*)";
    }

    private void Debug(string message)
    {
        if (ModConfig.DebugLogging) _log.LogInfo(message);
    }

    private struct PendingCheck
    {
        public string Viewer;
        public float DueAt;
    }

/// <summary>
/// A struct: change a copy, then write it back into the list.
/// </summary>
private struct PendingName
    {
        public string Viewer;
        public string Login;
        public float QueuedAt;

        /// <summary>
        /// Set when another channel already holds the name. The viewer is skipped
        /// until then.
        /// </summary>
        public float BlockedUntil;

        /// <summary>
        /// Set once the viewer has been told they are waiting; they are then also
        /// told when they get a creature.
        /// </summary>
        public bool Noticed;
    }
}
