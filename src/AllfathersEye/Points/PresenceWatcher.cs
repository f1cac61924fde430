using System;
using System.Collections.Generic;
using System.Threading;
using AllfathersEye.Twitch;

namespace AllfathersEye.Points
{
    /// <summary>
    /// Reads Helix on a worker thread and remembers the answers, so that nothing on
    /// the game thread ever waits on the network.
    ///
    /// It asks for three things, independently: who is chatting right now, whether
    /// the channel is live, and who has followed since we started asking. Each has
    /// its own cadence, because they go stale at very different rates.
    /// </summary>
    public sealed class PresenceWatcher : IDisposable
    {
        /// <summary>
        /// Each cadence counts from the end of the previous fetch, so two minutes is the longest a
        /// live or chatter answer goes unrefreshed while things are healthy.
        /// </summary>
        private static readonly TimeSpan LiveInterval = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan ChattersInterval = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Any failure, including a missing id or permission, pushes that fetch out by five minutes
        /// instead of its normal interval.
        /// </summary>
        private static readonly TimeSpan ErrorBackoff = TimeSpan.FromMinutes(5);

        /// <summary>
        /// The worker wakes once a second, so this is also roughly how long Dispose waits for a
        /// loop that is sleeping.
        /// </summary>
        private const int TickMs = 1000;

        private readonly TwitchAuth _auth;
        private readonly string _clientId;
        private readonly TlsValidationMode _tls;
        private readonly Action<string> _log;

        private Thread _worker;
        private volatile bool _stopping;

        // What to chase, which is written by the game thread and read by the worker.
        private readonly object _gate = new object();
        /// <summary>
        /// Kept non-null (Sync maps null to empty) because Poll reads Length without a check, and
        /// empty means "nothing to watch".
        /// </summary>
        private string _channel = "";
        private bool _wantChatters;
        private bool _wantLive;
        private bool _wantFollows;

        // Results, also shared with the game thread.
        private List<string> _chatters = new List<string>();
        private DateTime _chattersAtUtc = DateTime.MinValue;
        private bool _live;
        private bool _liveKnown;
        private string _lastError = "";

        private DateTime _nextLiveUtc = DateTime.MinValue;
        private DateTime _nextChattersUtc = DateTime.MinValue;
        private bool _scopeRefused;
        private bool _followErrorLogged;

        // The follower watch. Its own questions, its own state, its own answers.
        private readonly List<Helix.Follower> _newFollowers = new List<Helix.Follower>();
        private DateTime _nextFollowersUtc = DateTime.MinValue;
        /// <summary>
        /// MinValue means no baseline yet. The next successful fetch only sets the baseline and
        /// announces nobody.
        /// </summary>
        private DateTime _followSinceUtc = DateTime.MinValue;
        private DateTime _lastFollowPollUtc = DateTime.MinValue;
        /// <summary>
        /// -1 means never fetched, shown as "?" by DescribeFollows.
        /// </summary>
        private int _lastFollowCount = -1;
        private bool _followScopeRefused;
        /// <summary>
        /// Thirty seconds, against two minutes for the other fetches, so a new follow is announced
        /// soon after it happens.
        /// </summary>
        private static readonly TimeSpan FollowersInterval = TimeSpan.FromSeconds(30);

        public PresenceWatcher(TwitchAuth auth, string clientId, TlsValidationMode tls, Action<string> log)
        {
            _auth = auth;
            _clientId = clientId ?? "";
            _tls = tls;
            // A no-op logger, so every Invoke below can run without a null check.
            _log = log ?? delegate { };
        }

        /// <summary>
        /// Game thread, once a frame. Setting a wanted flag is what starts or stops
        /// the corresponding fetch; everything else is between the two.
        /// </summary>
        public void Sync(string channel, bool wantChatters, bool wantLive, bool wantFollows)
        {
            lock (_gate)
            {
                string c = channel ?? "";

                // A new channel makes every answer about the old one false.
                if (!String.Equals(c, _channel, StringComparison.OrdinalIgnoreCase))
                {
                    _channel = c;
                    _chatters = new List<string>();
                    _chattersAtUtc = DateTime.MinValue;
                    _liveKnown = false;
                    // Zeroing the schedule makes the new channel's fetches run on the worker's
                    // next tick instead of waiting out the old intervals.
                    _nextLiveUtc = DateTime.MinValue;
                    _nextChattersUtc = DateTime.MinValue;
                    _nextFollowersUtc = DateTime.MinValue;
                    _followSinceUtc = DateTime.MinValue;
                    _newFollowers.Clear();
                    _followScopeRefused = false;
                    _scopeRefused = false;
                    _lastError = "";
                }

                // The flags are copied on every call, so turning a fetch off takes effect on the
                // next tick even when the channel is unchanged.
                _wantChatters = wantChatters;
                _wantLive = wantLive;
                _wantFollows = wantFollows;
            }
        }

        /// <summary>The names as of <paramref name="asOfUtc"/>, which stays MinValue until a fetch succeeded.</summary>
        public List<string> Chatters(out DateTime asOfUtc)
        {
            lock (_gate)
            {
                asOfUtc = _chattersAtUtc;
                // Both fetch success and Sync replace this list rather than filling it in place. A
                // caller holding it keeps the snapshot it was given.
                return _chatters;
            }
        }

        /// <summary>Whether the channel is live; <paramref name="known"/> is false until the first answer.</summary>
        public bool IsLive(out bool known)
        {
            lock (_gate)
            {
                known = _liveKnown;
                return _live;
            }
        }

        /// <summary>
        /// Hands over the new followers found since the last call. The first fetch
        /// only establishes what is already there and announces nobody.
        ///
        /// Takes the lot and forgets it — a follow is announced once.
        /// </summary>
        internal void TakeNewFollowers(List<Helix.Follower> into)
        {
            if (into == null) return;
            lock (_gate)
            {
                // With nothing pending, the caller's list is left untouched.
                if (_newFollowers.Count == 0) return;
                into.AddRange(_newFollowers);
                _newFollowers.Clear();
            }
        }

        /// <summary>Whether Twitch refused the follower list for this sign-in.</summary>
        public bool FollowScopeRefused { get { lock (_gate) { return _followScopeRefused; } } }

        public string LastError
        {
            get { lock (_gate) { return _lastError; } }
        }

        /// <summary>True once Twitch has refused the lurker list for this sign-in.</summary>
        public bool ScopeRefused
        {
            get { lock (_gate) { return _scopeRefused; } }
        }

        public void Start()
        {
            // Dispose clears _worker, so Start after Dispose creates a fresh thread.
            if (_worker != null) return;

            _stopping = false;
            // Background, so it cannot keep the game running on its own.
            _worker = new Thread(Run) { IsBackground = true, Name = "AllfathersEye-Presence" };
            _worker.Start();
        }

        public void Dispose()
        {
            _stopping = true;
            Thread thread = _worker;
            _worker = null;
            if (thread == null) return;
            // Waits at most three seconds. A request still in flight can outlast this, and the
            // thread is then left to finish on its own.
            try { thread.Join(TimeSpan.FromSeconds(3)); }
            catch (Exception) { }
        }

        private void Run()
        {
            while (!_stopping)
            {
                try
                {
                    Poll();
                }
                catch (Exception e)
                {
                    // Catching everything keeps the loop alive after one bad tick. The error is
                    // kept for 'ae follows' instead of ending the thread.
                    lock (_gate) { _lastError = e.Message; }
                }

                Thread.Sleep(TickMs);
            }
        }

        private void Poll()
        {
            string channel;
            bool wantChatters, wantLive, wantFollows;
            // The wanted state is copied under the lock, and the network calls below run without
            // it. Sync and the getters on the game thread never wait on a request.
            lock (_gate)
            {
                channel = _channel;
                wantChatters = _wantChatters;
                wantLive = _wantLive;
                wantFollows = _wantFollows;
            }

            if (channel.Length == 0) return;
            if (_auth == null || !_auth.IsConnected) return;

            string token = _auth.GetAccessTokenForApi();
            if (token.Length == 0) return;

            DateTime now = DateTime.UtcNow;

            if (wantLive && now >= NextLive())
            {
                PollLive(channel, token, now);
            }

            if (wantChatters && now >= NextChatters())
            {
                PollChatters(token, now);
            }

            if (wantFollows && now >= NextFollowers())
            {
                PollFollowers(token, now);
            }
        }

        private void PollLive(string channel, string token, DateTime now)
        {
            bool live;
            Helix.Outcome outcome = Helix.TryGetLive(channel, token, _clientId, _tls, out live);

            lock (_gate)
            {
                // The channel changed while the check was out: the answer is about the old one.
                if (!String.Equals(channel, _channel, StringComparison.OrdinalIgnoreCase)) return;
                if (outcome.Ok)
                {
                    _live = live;
                    _liveKnown = true;
                    _nextLiveUtc = now.Add(LiveInterval);
                }
                else
                {
                    _lastError = "live check: " + outcome.Error;
                    _nextLiveUtc = now.Add(ErrorBackoff);
                }
            }
        }

        private void PollChatters(string token, DateTime now)
        {
            string userId = _auth.UserId;
            if (userId.Length == 0)
            {
                // Helix wants our broadcaster_id, and it has not arrived yet. Try
                // again after the back-off.
                lock (_gate) { _nextChattersUtc = now.Add(ErrorBackoff); }
                return;
            }

            if (!_auth.HasScope(TwitchAuth.ChattersScope))
            {
                // The sign-in predates this permission.
                lock (_gate)
                {
                    // Logged once. The flag is cleared only by a successful fetch or a channel
                    // change.
                    if (!_scopeRefused)
                    {
                        _scopeRefused = true;
                        _log.Invoke("Your Twitch sign-in predates the lurker permission. "
                            + "Viewers who only watch will not earn points until you disconnect and connect again under F1.");
                    }
                    _nextChattersUtc = now.Add(ErrorBackoff);
                }
                return;
            }

            var chatters = new List<string>();
            Helix.Outcome outcome = Helix.TryGetChatters(userId, userId, token, _clientId, _tls, chatters);

            lock (_gate)
            {
                if (outcome.Ok)
                {
                    _chatters = chatters;
                    _chattersAtUtc = now;
                    // A success clears the refusal, so a later refusal is logged again.
                    _scopeRefused = false;
                    _nextChattersUtc = now.Add(ChattersInterval);
                }
                else
                {
                    _lastError = "chatters: " + outcome.Error;
                    _nextChattersUtc = now.Add(ErrorBackoff);

                    if (outcome.NeedsReauthorisation && !_scopeRefused)
                    {
                        _scopeRefused = true;
                        _log.Invoke("Twitch refused the lurker list ("
                            + outcome.Error
                            + "). Disconnect and connect again under F1 to grant the new permission.");
                    }
                }
            }
        }

        private void PollFollowers(string token, DateTime now)
        {
            string userId = _auth.UserId;
            if (userId.Length == 0)
            {
                // Helix wants broadcaster_id, and it has not arrived yet - the same
                // wait the chatter list has.
                lock (_gate)
                {
                    // This flag is shared with fetch failures below. Only one of these messages
                    // appears until a fetch succeeds.
                    if (!_followErrorLogged)
                    {
                        _followErrorLogged = true;
                        _log.Invoke("Hugin cannot watch for followers: Twitch has not told us this channel's id yet. "
                            + "It usually arrives a moment after connecting.");
                    }
                    _nextFollowersUtc = now.Add(ErrorBackoff);
                }
                return;
            }

            if (!_auth.HasScope(TwitchAuth.FollowersScope))
            {
                lock (_gate)
                {
                    if (!_followScopeRefused)
                    {
                        _followScopeRefused = true;
                        _log.Invoke("Your Twitch sign-in predates the follower permission. "
                            + "Hugin cannot announce new followers until you disconnect and connect again under F1.");
                    }
                    _nextFollowersUtc = now.Add(ErrorBackoff);
                }
                return;
            }

            var fetched = new List<Helix.Follower>();
            Helix.Outcome outcome = Helix.TryGetFollowers(userId, token, _clientId, _tls, fetched);

            lock (_gate)
            {
                if (!outcome.Ok)
                {
                    _lastError = "followers: " + outcome.Error;
                    _nextFollowersUtc = now.Add(ErrorBackoff);

                    if (outcome.NeedsReauthorisation && !_followScopeRefused)
                    {
                        _followScopeRefused = true;
                        _log.Invoke("Twitch refused the follower list ("
                            + outcome.Error
                            + "). Disconnect and connect again under F1 to grant the new permission.");
                    }
                    else if (!_followErrorLogged)
                    {
                        // Said once per outage, not every five minutes for as long as the page is broken.
                        _followErrorLogged = true;
                        _log.Invoke("Could not read the follower list ("
                            + outcome.Error
                            + "). Trying again in five minutes; 'ae follows' shows the state.");
                    }
                    return;
                }

                _followScopeRefused = false;
                // Re-arms the one-time failure message for the next outage.
                _followErrorLogged = false;
                _nextFollowersUtc = now.Add(FollowersInterval);
                _lastFollowPollUtc = now;
                _lastFollowCount = fetched.Count;

                if (_followSinceUtc == DateTime.MinValue)
                {
                    // The first reading is the backlog, not an event.
                    _followSinceUtc = NewestOf(fetched, now);
                    return;
                }

                // A follow stamped exactly at the mark counts as already seen.
                SelectNewFollowers(fetched, _followSinceUtc, _newFollowers);
                // The clock moves to the newest follow seen, not to "now", so the same
                // follow is never announced twice.
                _followSinceUtc = NewestOf(fetched, _followSinceUtc);
            }
        }

        /// <summary>The state of the follower watch, for 'ae follows'.</summary>
        public string DescribeFollows()
        {
            // Auth is read before taking the lock, so the lock is never held across calls into
            // TwitchAuth.
            bool scope = _auth != null && _auth.HasScope(TwitchAuth.FollowersScope);
            string userId = _auth != null ? _auth.UserId : "";
            bool connected = _auth != null && _auth.IsConnected;
            lock (_gate)
            {
                string last = _lastFollowPollUtc == DateTime.MinValue
                    ? "never"
                    : (int)(DateTime.UtcNow - _lastFollowPollUtc).TotalSeconds + "s ago, " + (_lastFollowCount < 0 ? "?" : _lastFollowCount.ToString()) + " on the page";
                return "watching: " + (_wantFollows ? "yes" : "no")
                    + " | connected: " + (connected ? "yes" : "no")
                    + " | permission: " + (scope ? "yes" : "NO - reconnect under F1")
                    + " | channel id: " + (userId.Length > 0 ? userId : "MISSING")
                    + " | last fetch: " + last
                    + " | counting follows after: " + (_followSinceUtc == DateTime.MinValue ? "not set yet (the first fetch only sets this)" : _followSinceUtc.ToString("u"))
                    + " | last error: " + (_lastError.Length > 0 ? _lastError : "none");
            }
        }

        /// <summary>'ae follows now' fetches at once instead of waiting out the interval.</summary>
        public void PollFollowsNow()
        {
            // The next tick (within a second) fetches, even during an error back-off, provided
            // following is wanted and an id and permission are present.
            lock (_gate) { _nextFollowersUtc = DateTime.MinValue; }
        }

        /// <summary>
        /// The newest followed_at in a fetch, or the fallback if nothing on the page
        /// is newer.
        /// </summary>
        private static DateTime NewestOf(List<Helix.Follower> fetched, DateTime fallback)
        {
            // With an empty page, the fallback comes back unchanged.
            DateTime newest = fallback;
            for (int i = 0; i < fetched.Count; i++)
            {
                if (fetched[i].FollowedAtUtc > newest) newest = fetched[i].FollowedAtUtc;
            }
            return newest;
        }

        /// <summary>
        /// Adds every follower newer than <paramref name="sinceUtc"/>, walking the page
        /// from its end to its start.
        /// </summary>
        internal static void SelectNewFollowers(List<Helix.Follower> fetched, DateTime sinceUtc, List<Helix.Follower> into)
        {
            if (fetched == null || into == null) return;
            // Walking backwards reverses the page order. If the page lists newest first, followers
            // are added oldest first.
            for (int i = fetched.Count - 1; i >= 0; i--)
            {
                if (fetched[i].FollowedAtUtc <= sinceUtc) continue;
                into.Add(fetched[i]);
            }
        }

        private DateTime NextFollowers()
        {
            lock (_gate) { return _nextFollowersUtc; }
        }

        private DateTime NextLive()
        {
            lock (_gate) { return _nextLiveUtc; }
        }

        private DateTime NextChatters()
        {
            lock (_gate) { return _nextChattersUtc; }
        }
    }
}
