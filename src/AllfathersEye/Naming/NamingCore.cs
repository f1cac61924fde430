/*
 * Holds small helpers for naming viewer creatures and announcing channel news. ZdoIdentity orders
 * ZDOIDs and round-trips them through "peer:number" text. RavenHerald filters channel events by
 * config and channel and keeps at most five in a queue. On each Tick it hands one at a time to the
 * game's raven as a temporary text, then tracks the news topic as a shout until it is shouted,
 * read or expired, or the raven leaves. SoulWandering keeps one away entry per viewer, and
 * ViewerCreatures gathers the living characters that NameStore links to a viewer.
 */
using System;
using System.Collections.Generic;
using AllfathersEye.Twitch;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace AllfathersEye.Naming
{
    /// <summary>
    /// Pure static helpers; ToStableString and TryParse are inverses, so an id written out can be
    /// read back unchanged.
    /// </summary>
    public static class ZdoIdentity
    {
        // Total order: by peer first, then by the number within that peer.
        public static int Compare(ZDOID a, ZDOID b)
        {
            // The peer decides alone when it differs: (peer 5, number 9) sorts before (peer 6,
            // number 1) because 5 < 6, whatever the numbers.
            int byPeer = a.UserID.CompareTo(b.UserID);
            if (byPeer != 0)
            {
                return byPeer;
            }

            return a.ID.CompareTo(b.ID);
        }

        public static string ToStableString(ZDOID id)
        {
            // Peer 42 with number 7 becomes "42:7"; a negative peer gives "-42:7", which TryParse
            // still reads because the sign comes before the colon.
            return id.UserID.ToString() + ":" + id.ID.ToString();
        }

        // Takes back exactly what ToStableString wrote, and refuses anything
        // that is not a whole id instead of inventing one.
        public static bool TryParse(string text, out ZDOID id)
        {
            // Set first so that every false return below leaves id as ZDOID.None.
            id = ZDOID.None;
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            // Splits at the first colon. ":7" (split 0) and "42:" (colon last) are rejected, and
            // "1:2:3" fails later because "2:3" is not a uint.
            int split = text.IndexOf(':');
            if (split <= 0 || split == text.Length - 1)
            {
                return false;
            }

            if (!long.TryParse(text.Substring(0, split), out long peer))
            {
                return false;
            }

            // The number half must fit a uint, matching the type written by ToStableString.
            if (!uint.TryParse(text.Substring(split + 1), out uint number))
            {
                return false;
            }

            id = new ZDOID(peer, number);
            return true;
        }
    }

    // Announces channel news through the raven while the player is in the
    // world.
    internal static class RavenHerald
    {
        // At most this many news wait in line; the oldest are dropped.
        private const int MaxQueued = 5;

        // How long to wait for the raven to land before giving up.
        private const float LandingPatience = 30f;

        // How long a shout is kept at most.
        private const float ShoutLifetime = 180f;

        /// <summary>
        /// News accepted by Announce but not yet sent; index 0 is the oldest.
        /// </summary>
        private static readonly List<ChannelEvent> Waiting = new List<ChannelEvent>();

        // The raven texts we added ourselves.
        private static readonly List<Raven.RavenText> Mine = new List<Raven.RavenText>();

        /// <summary>
        /// Topic offered through PendingShout; empty means no shout is active.
        /// </summary>
        private static string _shout = "";
        /// <summary>
        /// Set together with _flyingText when a text is handed to the raven and cleared by Deliver.
        /// </summary>
        private static string _flyingTopic = "";
        /// <summary>
        /// Non-empty while our text waits for the raven to land; while set, Tick sends nothing new.
        /// </summary>
        private static string _flyingText = "";
        /// <summary>
        /// Unscaled time after which ExpireShout retires the shout regardless of the raven.
        /// </summary>
        private static float _shoutUntil;
        /// <summary>
        /// Set once the raven has been seen spawned for the current shout, so that its later
        /// departure ends the shout.
        /// </summary>
        private static bool _delivered;
        private static bool _shouted;
        /// <summary>
        /// Earliest unscaled time the next news may be sent, spaced by RavenGapSeconds.
        /// </summary>
        private static float _nextAt;
        /// <summary>
        /// Unscaled time after which Deliver stops waiting for the raven to land.
        /// </summary>
        private static float _giveUpAt;

        /// <summary>
        /// Withdraw runs before Waiting is cleared so our texts also leave the game's raven queue,
        /// not just our own state.
        /// </summary>
        public static void Reset()
        {
            _nextAt = 0f;
            _flyingTopic = "";
            _flyingText = "";
            _shout = "";
            _shoutUntil = 0f;
            _delivered = false;
            _shouted = false;
            Withdraw();
            Waiting.Clear();
        }

        // Queues the news if it is wanted, belongs to the configured channel
        // and a player is in the world.
        public static bool Announce(ChannelEvent news)
        {
            // Checks run in order: null, raven switched off, kind not wanted, other channel, no
            // local player; any of them drops the news.
            if (news == null)
            {
                return false;
            }

            if (!ModConfig.RavenEnabled.Value)
            {
                return false;
            }

            if (!Wanted(news))
            {
                return false;
            }

            // Filters only when both sides name a channel: config "foo" with news "FOO" passes,
            // and news with an empty channel always passes.
            string channel = ModConfig.NormalizedChannel;
            if (channel.Length > 0 && news.Channel.Length > 0
                && !string.Equals(channel, news.Channel,
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (Player.m_localPlayer == null)
            {
                return false;
            }

            Waiting.Add(news);
            // Adding a sixth item removes index 0, keeping the newest five.
            while (Waiting.Count > MaxQueued)
            {
                Waiting.RemoveAt(0);
            }

            return true;
        }

        public static void Tick()
        {
            // These run on every tick, even with nothing waiting, so a pending landing and an
            // active shout are still resolved.
            Deliver();
            ExpireShout();

            // Nothing to say, or one still in the air.
            if (_flyingText.Length > 0 || Waiting.Count == 0)
            {
                return;
            }

            // Unscaled time keeps the gap and timeouts running when the game's time scale changes.
            float now = Time.unscaledTime;
            if (now < _nextAt)
            {
                return;
            }

            // With no player in the world the backlog is dropped rather than kept for later.
            if (Player.m_localPlayer == null)
            {
                Waiting.Clear();
                return;
            }

            ChannelEvent news = Waiting[0];
            Waiting.RemoveAt(0);
            // An empty line consumes the news without setting any timer, so the next one can go on
            // the following tick.
            string text = Line(news);
            if (text.Length == 0)
            {
                return;
            }

            // A negative gap is clamped to 0; with a gap of 10 at now = 100, nothing new is sent
            // before 110, and not before this text has landed or been abandoned.
            _nextAt = now + Mathf.Max(0, ModConfig.RavenGapSeconds.Value);
            _flyingTopic = Texts.Get(KindKey(news.Kind));
            _flyingText = text;
            _giveUpAt = now + LandingPatience;
            // The shout carries the kind topic and lives at most 180 seconds from dispatch.
            _shout = _flyingTopic;
            _shoutUntil = now + ShoutLifetime;
            _delivered = false;
            _shouted = false;
            // The raven's own headline is the shared "raven.topic"; the kind-specific topic goes
            // only to the shout.
            string topic = Texts.Get("raven.topic");
            Enqueue(topic, text);
        }

        private static void Deliver()
        {
            if (_flyingText.Length == 0)
            {
                return;
            }

            // Until the raven is spawned we keep waiting, up to 30 seconds after dispatch; after
            // that the flying text is dropped so Tick can move on, while the shout stays until
            // ExpireShout ends it.
            if (!Raven.IsInstantiated() || !Raven.m_instance.IsSpawned())
            {
                if (Time.unscaledTime < _giveUpAt)
                {
                    return;
                }
                // Never landed in time: stop waiting for it.
                _flyingTopic = "";
                _flyingText = "";
                return;
            }

            // Make the newest queued text the one the raven speaks.
            Raven raven = Raven.m_instance;
            // Takes the last entry of the game's queue, where Enqueue appended ours unless
            // something was added since, and makes it the text the raven speaks.
            List<Raven.RavenText> queued = Raven.m_tempTexts;
            if (queued != null && queued.Count > 0)
            {
                raven.m_currentText = queued[queued.Count - 1];
            }

            // Clearing these unblocks Tick for the next news.
            _flyingTopic = "";
            _flyingText = "";
        }

        /// <summary>
        /// Non-empty while a shout is active; after NoteShouted, the next ExpireShout retires it.
        /// </summary>
        public static string PendingShout
        {
            get { return _shout; }
        }

        public static void NoteShouted()
        {
            _shouted = true;
        }

        /// <summary>
        /// Withdrawing first keeps at most one of our texts in the game's queue.
        /// </summary>
        private static void Enqueue(string headline, string text)
        {
            // One at a time.
            Withdraw();

            // Raven.AddTempText(key, topic, text, label, munin)
            Raven.AddTempText("", headline, text, "", false);

            // Whatever AddTempText left at the end of the list is remembered as ours so Withdraw
            // can remove it later.
            List<Raven.RavenText> queued = Raven.m_tempTexts;
            if (queued != null && queued.Count > 0)
            {
                Mine.Add(queued[queued.Count - 1]);
            }

            if (ModConfig.DebugLogging)
            {
                AllfathersEyePlugin.Log.LogInfo("raven queued '" + headline
                    + "'; " + (queued == null ? -1 : queued.Count)
                    + " text(s) waiting, " + Mine.Count + " of them ours.");
            }
        }

        // A summary of the raven's queue and state, for debugging.
        public static string Describe()
        {
            // -1 stands for a missing game queue.
            List<Raven.RavenText> queued = Raven.m_tempTexts;
            int count = queued == null ? -1 : queued.Count;

            string raven = "no raven";
            if (Raven.IsInstantiated() && Raven.m_instance != null)
            {
                Raven bird = Raven.m_instance;
                raven = (bird.IsSpawned() ? "spawned" : "away")
                    + ", read: " + (bird.m_dialogShown ? "yes" : "no")
                    + ", talked: " + (bird.m_hasTalked ? "yes" : "no")
                    + ", current: " + (bird.m_currentText == null
                        ? "none" : "'" + bird.m_currentText.m_topic + "'");
            }

            return "queued texts: " + count
                + " (ours " + Mine.Count + ") | waiting news: "
                + Waiting.Count
                + " | shout: " + (_shout.Length > 0 ? "'" + _shout + "'" : "none")
                + " | shouted: " + (_shouted ? "yes" : "no")
                + " | in the air: " + (_flyingText.Length > 0 ? "yes" : "no")
                + " | raven: " + raven;
        }

        // End of this news: clears the shout and takes back our texts.
        private static void Retire()
        {
            // The flying state is left alone, so a text still waiting for the raven is delivered
            // by Deliver as usual.
            _shout = "";
            _delivered = false;
            _shouted = false;
            Withdraw();
        }

        // Takes back only what is still there.
        private static void Withdraw()
        {
            // With nothing of ours recorded there is nothing to remove and nothing to log.
            if (Mine.Count == 0)
            {
                return;
            }

            List<Raven.RavenText> queued = Raven.m_tempTexts;
            if (queued != null)
            {
                // List.Remove on an entry that is no longer there just returns false, so texts the
                // game already consumed are skipped.
                for (int i = 0; i < Mine.Count; i++)
                {
                    queued.Remove(Mine[i]);
                }
            }

            // Cleared even when the game queue is null, so no stale texts are held onto.
            Mine.Clear();
            if (ModConfig.DebugLogging)
            {
                AllfathersEyePlugin.Log.LogInfo("raven queue cleared of ours; "
                    + (queued == null ? -1 : queued.Count) + " text(s) left.");
            }
        }

        // Ends the shout once it was shouted, has expired, was read, or the
        // raven has flown away again after landing.
        private static void ExpireShout()
        {
            // Order matters: shouted and expired are checked before any raven state, so both end
            // the shout even when no raven exists.
            if (_shout.Length == 0)
            {
                return;
            }

            if (_shouted)
            {
                Retire();
                return;
            }

            if (Time.unscaledTime > _shoutUntil)
            {
                Retire();
                return;
            }

            if (!Raven.IsInstantiated())
            {
                return;
            }

            Raven raven = Raven.m_instance;
            if (raven == null)
            {
                return;
            }

            // The announcement has been read.
            if (raven.m_dialogShown)
            {
                Retire();
                return;
            }

            // The raven is there; remember that it landed.
            if (raven.IsSpawned())
            {
                _delivered = true;
                return;
            }

            // It has flown back after landing.
            if (_delivered)
            {
                Retire();
            }
        }

        /// <summary>
        /// The default covers Subscription as well as any other kind.
        /// </summary>
        private static string KindKey(ChannelEventKind kind)
        {
            switch (kind)
            {
                case ChannelEventKind.Resubscription:
                    return "raven.kind.resub";
                case ChannelEventKind.GiftSubscription:
                    return "raven.kind.gift";
                case ChannelEventKind.Raid:
                    return "raven.kind.raid";
                case ChannelEventKind.Cheer:
                    return "raven.kind.cheer";
                case ChannelEventKind.Follow:
                    return "raven.kind.follow";
                default:
                    return "raven.kind.sub";
            }
        }

        /// <summary>
        /// Subscriptions and resubscriptions share one switch. Cheers also need enough bits: with a
        /// minimum of 100, a cheer of 99 is refused. Unknown kinds are never wanted.
        /// </summary>
        private static bool Wanted(ChannelEvent news)
        {
            switch (news.Kind)
            {
                case ChannelEventKind.Subscription:
                case ChannelEventKind.Resubscription:
                    return ModConfig.RavenOnSubscription.Value;
                case ChannelEventKind.GiftSubscription:
                    return ModConfig.RavenOnGift.Value;
                case ChannelEventKind.Raid:
                    return ModConfig.RavenOnRaid.Value;
                case ChannelEventKind.Cheer:
                    return ModConfig.RavenOnCheer.Value
                        && news.Amount >= ModConfig.RavenMinimumBits.Value;
                case ChannelEventKind.Follow:
                    return ModConfig.RavenOnFollow.Value;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Amount means months for resubscriptions, the count for gifts and raids, and bits for
        /// cheers. A resubscription with Amount 1 reads as a new subscription, while 6 uses
        /// "raven.resub" with months "6"; a single gift uses the singular text.
        /// </summary>
        private static string Line(ChannelEvent news)
        {
            string who = news.DisplayName;
            string amount = news.Amount.ToString();

            switch (news.Kind)
            {
                case ChannelEventKind.Subscription:
                    return Texts.Get("raven.sub", "viewer", who);
                case ChannelEventKind.Resubscription:
                    return news.Amount <= 1
                        ? Texts.Get("raven.sub", "viewer", who)
                        : Texts.Get("raven.resub", "viewer", who, "months",
                            amount);
                case ChannelEventKind.GiftSubscription:
                    return news.Amount <= 1
                        ? Texts.Get("raven.gift", "viewer", who)
                        : Texts.Get("raven.gifts", "viewer", who, "count",
                            amount);
                case ChannelEventKind.Raid:
                    return Texts.Get("raven.raid", "viewer", who, "count",
                        amount);
                case ChannelEventKind.Cheer:
                    return Texts.Get("raven.cheer", "viewer", who, "bits",
                        amount);
                case ChannelEventKind.Follow:
                    return Texts.Get("raven.follow", "viewer", who);
                default:
                    return "";
            }
        }
    }

    // Viewers whose creature is away, matched case-insensitively. Holds at
    // most one entry per viewer.
    public sealed class SoulWandering
    {
        /// <summary>
        /// One departure: who left, the token to match on return, the channel and when it left.
        /// </summary>
        public struct Entry
        {
            public string Viewer;
            public string Token;
            public string Channel;
            /// <summary>
            /// On the same clock as the now values passed to Away and Accepts.
            /// </summary>
            public float AwaySince;
        }

        /// <summary>
        /// A plain list searched linearly; IndexOf keeps viewers unique.
        /// </summary>
        private readonly List<Entry> _entries = new List<Entry>();

        public int Count { get { return _entries.Count; } }

        // Records a departure. The first entry for a viewer wins: a second
        // one while the first is still waiting is ignored.
        public void Away(string viewer, string token, string channel, float now)
        {
            // Entries without a viewer are ignored; a null token or channel is stored as "".
            if (string.IsNullOrEmpty(viewer))
            {
                return;
            }

            // Keeping the first entry also keeps its original AwaySince, so the waiting time is
            // not reset.
            if (IndexOf(viewer) >= 0)
            {
                return;
            }

            _entries.Add(new Entry
            {
                Viewer = viewer,
                Token = token ?? "",
                Channel = channel ?? "",
                AwaySince = now
            });
        }

        /// <summary>
        /// Near and Forget behave identically: both remove the viewer's entry and report whether
        /// one was there.
        /// </summary>
        public bool Near(string viewer)
        {
            return Take(viewer);
        }

        public bool Forget(string viewer)
        {
            return Take(viewer);
        }

        public bool IsAway(string viewer)
        {
            return IndexOf(viewer) >= 0;
        }

        // True for the same token, or once the viewer has been away longer
        // than sameSpeciesSeconds.
        public bool Accepts(string viewer, string candidateToken, float now,
            float sameSpeciesSeconds)
        {
            // An unknown viewer is refused. Tokens match case-sensitively, unlike viewer names.
            // Away at 10 with 60 seconds: now = 71 gives 61 > 60 and accepts, while now = 70 does
            // not.
            int found = IndexOf(viewer);
            if (found < 0)
            {
                return false;
            }

            if (string.Equals(_entries[found].Token, candidateToken, StringComparison.Ordinal))
            {
                return true;
            }

            return now - _entries[found].AwaySince > sameSpeciesSeconds;
        }

        // Copied out rather than handed over, longest waiting first.
        public void CopyTo(List<Entry> into)
        {
            // The target is emptied first. Ascending AwaySince puts the earliest departure first;
            // List.Sort is not stable, so equal times may come in any order.
            into.Clear();
            for (int i = 0; i < _entries.Count; i++)
            {
                into.Add(_entries[i]);
            }

            into.Sort(CompareByWait);
        }

        public int CountForChannel(string channel)
        {
            // No channel means all entries are counted.
            if (string.IsNullOrEmpty(channel))
            {
                return _entries.Count;
            }

            int n = 0;
            for (int i = 0; i < _entries.Count; i++)
            {
                if (string.Equals(_entries[i].Channel, channel, StringComparison.OrdinalIgnoreCase))
                {
                    n++;
                }
            }

            return n;
        }

        public void Clear()
        {
            _entries.Clear();
        }

        /// <summary>
        /// Earlier departure sorts first.
        /// </summary>
        private static int CompareByWait(Entry left, Entry right)
        {
            return left.AwaySince.CompareTo(right.AwaySince);
        }

        private bool Take(string viewer)
        {
            int found = IndexOf(viewer);
            if (found < 0)
            {
                return false;
            }

            _entries.RemoveAt(found);
            return true;
        }

        /// <summary>
        /// Ordinal, case-insensitive match; a null viewer finds nothing, since Away never stores
        /// one.
        /// </summary>
        private int IndexOf(string viewer)
        {
            for (int i = 0; i < _entries.Count; i++)
            {
                if (string.Equals(_entries[i].Viewer, viewer, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return -1;
        }
    }

    // The creatures that belong to a viewer. Ours only: never one we have not
    // marked, and never one that is dead.
    internal static class ViewerCreatures
    {
        /// <summary>
        /// Reused buffer; Collect walks a copy of the game's list rather than the list itself.
        /// </summary>
        private static readonly List<Character> Scratch = new List<Character>(128);

        public static void Collect(List<Character> into)
        {
            into.Clear();

            // With no character list the target stays empty.
            List<Character> all = Character.GetAllCharacters();
            if (all == null)
            {
                return;
            }

            Scratch.Clear();
            Scratch.AddRange(all);
            for (int i = 0; i < Scratch.Count; i++)
            {
                Character creature = Scratch[i];
                if (creature == null || creature.IsDead())
                {
                    continue;
                }

                // An empty viewer name marks a creature that is not ours, so it is skipped.
                if (NameStore.GetViewer(creature).Length == 0)
                {
                    continue;
                }

                into.Add(creature);
            }

            // Emptied after use so the buffer keeps no characters between calls.
            Scratch.Clear();
        }
    }
}
