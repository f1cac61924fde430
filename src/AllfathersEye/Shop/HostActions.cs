using System;
using System.Collections.Generic;
using UnityEngine;

namespace AllfathersEye.Shop
{
    // Sends a purchase that changes the world to the host, which carries it
    // out and answers back. The host limits how many requests each peer may
    // send, and can end a raid early after a configured time. A request that
    // gets no answer in time is settled as unanswered.
    internal sealed class HostActions
    {
        /// <summary>
        /// Both names and their argument lists are shared by every peer, so a change here must
        /// reach host and clients together or requests go unheard.
        /// </summary>
        private const string RequestRpc = "AllfathersEye_HostRequest1";
        private const string ResultRpc = "AllfathersEye_HostResult1";

        // How long a client waits for the host's answer.
        const float AnswerTimeoutSeconds = 8f;

        // No more requests than this may wait for an answer at once.
        const int MaxPending = 32;

        // How many requests one peer may send per window.
        const float BudgetWindowSeconds = 60f;
        const int BudgetPerWindow = 10;

        private readonly BepInEx.Logging.ManualLogSource _log;
        /// <summary>
        /// The RPC instance the handlers were registered on. A new instance, such as from a new
        /// session, counts as unregistered until EnsureRegistered runs again.
        /// </summary>
        private ZRoutedRpc _registeredWith;

        // Keyed by the request id the host echoes back, so an answer can never
        // be handed to a request that timed out and was forgotten.
        private readonly Dictionary<string, Pending> _pending = new Dictionary<string, Pending>(StringComparer.Ordinal);
        /// <summary>
        /// Reused by Tick so that settling expired requests allocates nothing. Keys are gathered
        /// here because the dictionary cannot change while it is being enumerated.
        /// </summary>
        private readonly List<string> _expired = new List<string>();

        // Window counting per peer rather than a token bucket.
        private readonly Dictionary<long, Budget> _budgets = new Dictionary<long, Budget>();
        /// <summary>
        /// Makes ids unique within this client. The random suffix keeps two clients from reusing
        /// the same id.
        /// </summary>
        int _sequence;

        // Called with login, display name, message id, action id, price,
        // result and seconds to wait once a request is settled.
        public Action<string, string, string, string, int, PurchaseResult, int> Settled;

        // When the host last started a world event, for the cooldown.
        private System.DateTime _lastWorldEventUtc = System.DateTime.MinValue;

        // When the running raid is ended early, or 0 for never.
        private float _stopRaidAt;

        public HostActions(BepInEx.Logging.ManualLogSource log)
        {
            _log = log;
        }

        public bool IsRegistered
        {
            // Compared with the current instance so that a registration left over from an earlier
            // session reads as false.
            get { return _registeredWith != null && _registeredWith == ZRoutedRpc.instance; }
        }

        // Registered on every machine: a client sends requests and a host
        // answers them.
        public void EnsureRegistered()
        {
            var rpc = ZRoutedRpc.instance;
            if (rpc == null)
            {
                _registeredWith = null;
                return;
            }
            if (_registeredWith == rpc)
            {
                return;
            }

            try
            {
                rpc.Register<string, string, string, string, string, UnityEngine.Vector3>(RequestRpc, OnRequest);
                rpc.Register<string, int, int>(ResultRpc, OnResult);
                _registeredWith = rpc;
                // Requests sent through the old RPC get no answer now: settled as unanswered.
                foreach (var pending in _pending.Values)
                {
                    Announce(pending, PurchaseResult.HostSilent, 0);
                }
                _pending.Clear();
                // Per-peer budgets are dropped along with the old registration.
                _budgets.Clear();
            }
            catch (Exception ex)
            {
                // Recorded even when registration fails, so the per-frame call does not retry and
                // log this error every frame.
                _registeredWith = rpc;
                _log.LogError("Could not register the host-action RPCs: " + ex.Message);
            }
        }

        /// <summary>
        /// Pending requests are dropped without calling Settled.
        /// </summary>
        public void Reset()
        {
            _registeredWith = null;
            _pending.Clear();
            _budgets.Clear();
            _stopRaidAt = 0f;
            _lastWorldEventUtc = System.DateTime.MinValue;
        }

        // Sends one action to the host. False means no request went out - no
        // session, no player, or too many requests already waiting.
        public bool Request(ActionDefinition action, string login, string displayName, string messageId, string channel, int price, string target)
        {
            if (action == null)
            {
                return false;
            }
            var rpc = ZRoutedRpc.instance;
            if (rpc == null || !IsRegistered)
            {
                return false;
            }
            var player = Player.m_localPlayer;
            if (player == null)
            {
                return false;
            }
            // Bounds _pending, for example while the host is silent and answers wait out their
            // full timeout.
            if (_pending.Count >= MaxPending)
            {
                return false;
            }

            // "<seq>:<random>".
            string requestId = _sequence++.ToString() + ":" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Stored before the send so that the answer can always be matched to this entry.
            // Unscaled time keeps pause and time scale from stretching the timeout.
            _pending[requestId] = new Pending
            {
                Login = login ?? "",
                DisplayName = displayName ?? "",
                MessageId = messageId ?? "",
                ActionId = action.Id,
                Price = price,
                DeadlineAt = Time.unscaledTime + AnswerTimeoutSeconds
            };

            // The player's position rides along for actions that need one (a
            // raid is centered there); host and client are in the same world,
            // so it means the same place on both.
            rpc.InvokeRoutedRPC(
                RequestRpc,
                new object[]
                {
                    requestId,
                    action.Id,
                    login ?? "",
                    channel ?? "",
                    target ?? "",
                    player.transform.position
                });
            // True only means the request was sent. The outcome arrives later through Settled,
            // either from the host or from the timeout in Tick.
            return true;
        }

        private void OnResult(long sender, string requestId, int result, int waitSeconds)
        {
            try
            {
                Pending pending;
                if (string.IsNullOrEmpty(requestId) || !_pending.TryGetValue(requestId, out pending))
                {
                    // Timed out already, or never ours.
                    return;
                }
                // Removed before Announce so that each request is settled exactly once.
                _pending.Remove(requestId);

                // A number this build does not define, such as one from a newer host, becomes
                // Failed.
                var outcome = System.Enum.IsDefined(typeof(PurchaseResult), result)
                    ? (PurchaseResult)result
                    : PurchaseResult.Failed;
                // The wait from the wire is bounded, for example -5 becomes 0 and 99999 becomes
                // 3600.
                Announce(pending, outcome, Mathf.Clamp(waitSeconds, 0, 3600));
            }
            catch (Exception ex)
            {
                _log.LogError("Dropped a malformed host answer from peer " + sender + ": " + ex.Message);
            }
        }

        private void Announce(Pending pending, PurchaseResult verdict, int waitSeconds)
        {
            // Copied to a local so the null check and the call see the same delegate.
            var settled = Settled;
            if (settled == null)
            {
                return;
            }
            settled(pending.Login, pending.DisplayName, pending.MessageId, pending.ActionId, pending.Price, verdict, waitSeconds);
        }

        // The host's side. Everything that can be checked cheaply runs before
        // anything is spent, so a peer pushing junk cannot charge the host.
        private void OnRequest(long sender, string requestId, string actionId, string viewer, string channel, string target, Vector3 position)
        {
            try
            {
                // Only the server carries actions out. Any other machine that receives a request
                // ignores it.
                if (ZNet.instance == null || !ZNet.instance.IsServer())
                {
                    return;
                }

                // Without an id, no answer could ever be matched, so nothing is done.
                if (string.IsNullOrEmpty(requestId))
                {
                    return;
                }

                // Every request with an id is charged to the budget, including unknown actions. A
                // request refused here gets no answer, so its client settles it as HostSilent
                // after the timeout.
                if (!SpendBudget(sender))
                {
                    return;
                }

                Vector3 at;
                // A named target replaces the position the client sent. If the name is not found,
                // the client's position is used.
                if (!string.IsNullOrEmpty(target) && RaidTargets.TryFind(target, out at))
                {
                    position = at;
                }
                int waitSeconds;
                var result = Carry(actionId, channel, position, out waitSeconds);
                if (result == PurchaseResult.Ok)
                {
                    _log.LogInfo("shop: carried out '" + actionId + "' for " + viewer + " (#" + channel + ")");
                }

                var rpc = ZRoutedRpc.instance;
                if (rpc != null)
                {
                    // Refusals are answered too, so the buyer does not have to wait out the
                    // timeout. The answer goes only to the peer that asked.
                    rpc.InvokeRoutedRPC(sender, ResultRpc, new object[] { requestId, (int)result, waitSeconds });
                }
            }
            catch (Exception ex)
            {
                _log.LogError("A host action request failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Checks run in this order: catalog, switches, pause, channel, cooldown, and the raid
        /// itself comes last.
        /// </summary>
        private PurchaseResult Carry(string actionId, string channel, Vector3 position, out int waitSeconds)
        {
            waitSeconds = 0;
            ActionDefinition action = ShopCatalog.ById(actionId);
            if (action == null)
            {
                return PurchaseResult.ActionDisabled;
            }
            if (!ModConfig.Enabled.Value || !ModConfig.ShopEnabled.Value)
            {
                return PurchaseResult.ShopDisabled;
            }
            if (!ModConfig.ShopCategoryEnabled(action.Category) || !ModConfig.ShopActionEnabled(action))
            {
                return PurchaseResult.ActionDisabled;
            }
            if (ModConfig.Paused.Value)
            {
                return PurchaseResult.Paused;
            }

            // Defense in depth: a peer that sidesteps its own allow-list still
            // has to come from the channel this host actually joined.
            if (!ModConfig.AllowOtherChannels.Value && !IsOwnChannel(channel))
            {
                return PurchaseResult.ActionDisabled;
            }

            DateTime now = DateTime.UtcNow;
            // Example: with a cooldown of 300 s and 120.4 s passed since the last event, the buyer
            // is told to wait ceil(179.6) = 180 s.
            TimeSpan cooldown = TimeSpan.FromSeconds(ModConfig.WorldEventCooldownSeconds.Value);
            // A last-event time in the future, from a clock set backwards, skips the cooldown
            // check instead of producing a huge wait.
            if (_lastWorldEventUtc != DateTime.MinValue && now >= _lastWorldEventUtc)
            {
                TimeSpan since = now - _lastWorldEventUtc;
                if (since < cooldown)
                {
                    // How long the buyer waits, in seconds.
                    waitSeconds = (int)Math.Ceiling((cooldown - since).TotalSeconds);
                    return PurchaseResult.ActionCooldown;
                }
            }

            if (!StartRaid(position))
            {
                return PurchaseResult.Failed;
            }
            // The cooldown starts only when a raid actually started. A failed start leaves it
            // untouched.
            _lastWorldEventUtc = now;
            return PurchaseResult.Ok;
        }

        // Whether the channel is the one this host's config joins.
        private static bool IsOwnChannel(string channel)
        {
            string own = ModConfig.NormalizedChannel;
            // With no channel configured, nothing counts as own, so every request is refused while
            // AllowOtherChannels is off.
            if (own.Length == 0)
            {
                return false;
            }
            return string.Equals(ColorSpec.NormalizeChannel(channel), own, StringComparison.OrdinalIgnoreCase);
        }

        private bool StartRaid(Vector3 position)
        {
            var eventSystem = RandEventSystem.instance;
            if (eventSystem == null)
            {
                // No world loaded.
                return false;
            }
            // The position may come from another peer, so it is checked before anything is spent
            // on it.
            if (!IsSane(position))
            {
                return false;
            }

            var players = RaidPicker.PlayersNear(position);

            string name = RaidPicker.Choose(eventSystem, players, ModConfig.RaidDifficultySetting.Value);
            if (name.Length == 0)
            {
                // Says what it counted and which names the game reports, so
                // the host can tell "nobody here" from "names that do not
                // match" instead of guessing from a silence.
                _log.LogWarning("shop: no raid could be started here. " + RaidPicker.Summarise(eventSystem, players) + ". Run 'ae shop verify' for the full list.");
                return false;
            }

            try
            {
                eventSystem.SetRandomEventByName(name, position);
            }
            catch (Exception ex)
            {
                _log.LogWarning("Could not start the raid '" + name + "': " + ex.Message);
                return false;
            }

            int seconds = ModConfig.RaidSeconds.Value;
            // A value of 0 or less lets the raid run its full length. A new raid overwrites any
            // earlier stop time.
            _stopRaidAt = seconds > 0 ? Time.unscaledTime + seconds : 0f;
            _log.LogInfo("shop: raid '" + name + "' started" + (seconds > 0 ? ", stopping after " + seconds + "s" : " (full length)"));
            return true;
        }

        // A position arrives off the wire, so it is checked before use.
        private static bool IsSane(Vector3 position)
        {
            if (float.IsNaN(position.x) || float.IsNaN(position.y) || float.IsNaN(position.z))
            {
                return false;
            }
            if (float.IsInfinity(position.x) || float.IsInfinity(position.y) || float.IsInfinity(position.z))
            {
                return false;
            }
            // Height is only checked for NaN and infinity. Only x and z are bounded.
            return Mathf.Abs(position.x) < 20000f && Mathf.Abs(position.z) < 20000f;
        }

        private bool SpendBudget(long sender)
        {
            float now = Time.unscaledTime;
            Budget budget;
            // The window is fixed from the first request and resets once more than 60 s have
            // passed. For example, 10 requests are allowed, and an 11th at 30 s is refused.
            if (!_budgets.TryGetValue(sender, out budget) || now - budget.WindowStart > BudgetWindowSeconds)
            {
                budget = new Budget { WindowStart = now, Count = 0, Warned = false };
            }

            // Refused requests keep counting but do not move the window start.
            budget.Count++;
            if (budget.Count > BudgetPerWindow)
            {
                if (!budget.Warned)
                {
                    // Warns once per peer per window instead of once per refused request.
                    budget.Warned = true;
                    _log.LogWarning("Peer " + sender + " is asking for world events too fast; ignoring the rest of this window.");
                }
                // Budget is a struct, so the changed copy must be written back.
                _budgets[sender] = budget;
                return false;
            }

            _budgets[sender] = budget;
            return true;
        }

        // Called every frame: keeps the RPCs registered, settles requests the
        // host never answered and ends a raid whose time is up.
        public void Tick()
        {
            EnsureRegistered();
            float now = Time.unscaledTime;
            if (_pending.Count > 0)
            {
                _expired.Clear();
                foreach (var entry in _pending)
                {
                    if (now >= entry.Value.DeadlineAt)
                    {
                        _expired.Add(entry.Key);
                    }
                }
                for (int i = 0; i < _expired.Count; i++)
                {
                    var pending = _pending[_expired[i]];
                    _pending.Remove(_expired[i]);
                    Announce(pending, PurchaseResult.HostSilent, 0);
                }
                _expired.Clear();
            }

            if (_stopRaidAt > 0f && now >= _stopRaidAt)
            {
                // Cleared before stopping so that a failed stop is not retried every frame.
                _stopRaidAt = 0f;
                StopRaid();
            }
        }

        private void StopRaid()
        {
            try
            {
                var eventSystem = RandEventSystem.instance;
                if (eventSystem == null)
                {
                    return;
                }
                eventSystem.ResetRandomEvent();
                _log.LogInfo("shop: raid ended early, as configured");
            }
            catch (Exception ex)
            {
                _log.LogWarning("Could not end the raid: " + ex.Message);
            }
        }

        private struct Pending
        {
            public string Login;
            public string DisplayName;
            public string MessageId;
            public string ActionId;
            public int Price;
            public float DeadlineAt;
        }

        private struct Budget
        {
            public float WindowStart;
            public int Count;
            public bool Warned;
        }
    }
}
