using System;
using System.Collections.Generic;
using System.Text;
using AllfathersEye.Twitch;
using AllfathersEye.Records;
using BepInEx.Logging;
using UnityEngine;

namespace AllfathersEye.Points
{
    /// <summary>
    /// Owns the balances, decides who earns what, and answers the viewers.
    /// Everything here runs on the game thread; only the presence watcher waits
    /// on the network, on its own worker thread.
    /// </summary>
    public sealed class PointService : IChatHandler, IDisposable
    {
        private readonly ManualLogSource _log;
        private readonly Func<TwitchChatClient> _client;
        private readonly TwitchAuth _auth;
        private readonly BountyBoard _bounty = new BountyBoard();
        /// <summary>
        /// Replaced whenever the channel changes. A Ledger read earlier then still points at the
        /// old channel's books.
        /// </summary>
        private PointLedger _ledger = new PointLedger();
        private readonly PresenceWatcher _watcher;

        // The channel whose ledger is loaded; empty when none is.
        private string _loadedChannel = "";

        /// <summary>
        /// These are unscaled times starting at zero, so the first Tick pays presence, prunes and
        /// checks for a save straight away.
        /// </summary>
        private float _nextSaveAt;
        private float _nextPresenceAt;
        private float _nextPruneAt;
        private const float AutoSaveSeconds = 60f;
        private const float PresenceTickSeconds = 10f;
        private const float PruneSeconds = 900f;
        private bool _warnedAboutSave;

        // A command can be sent any number of times per window; this is what keeps
        // one viewer from feeding the response into the chat. Keyed login|command.
        private readonly Dictionary<string, float> _answeredUntil =
            new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Once this many login|command keys are held, the whole table is cleared before the next
        /// key is added.
        /// </summary>
        private const int MaxTrackedCommands = 500;

        // Reads the mod settings on the game thread. While the live state is still
        // unknown, earning is allowed.
        private bool IsEarningAllowed()
        {
            if (!ModConfig.Enabled.Value) return false;
            if (!ModConfig.PointsEnabled.Value) return false;
            if (_loadedChannel.Length == 0) return false;

            var client = _client != null ? _client() : null;
            if (client == null || !client.IsAuthenticated) return false;

            if (!ModConfig.OnlyWhenLive.Value) return true;

            bool known;
            bool live = _watcher.IsLive(out known);
            // Unknown: earn. Known and live: earn. Known and offline: no.
            return !known || live;
        }

        public PointService(ManualLogSource log, Func<TwitchChatClient> client,
            TwitchAuth auth, string clientId, TlsValidationMode tls)
        {
            _log = log;
            _client = client;
            _auth = auth;
            _watcher = new PresenceWatcher(auth, clientId, tls,
                delegate(string text) { _log.LogWarning(text); });
            // Started here and stopped in Dispose.
            _watcher.Start();
        }

        public string LoadedChannel
        {
            get { return _loadedChannel; }
        }

        public int ViewerCount
        {
            get { return _ledger.Count; }
        }

        /// <summary>Pauses the shop without touching anyone's balance, from chat or by hand.</summary>
        public bool ShopPaused { get; set; }

        public string LastError
        {
            get { return _watcher.LastError; }
        }

        /// <summary>
        /// True when the current sign-in lacks the permission to read lurkers, so
        /// viewers who only watch would quietly cease to earn.
        /// </summary>
        public bool NeedsReconnectForLurkers
        {
            get
            {
                // Without a connected sign-in nothing is reported. Only a connected sign-in
                // missing ChattersScope asks for a reconnect.
                if (_auth == null || !_auth.IsConnected) return false;
                return !_auth.HasScope(TwitchAuth.ChattersScope);
            }
        }

        public int Balance(string login)
        {
            return _ledger.Balance(login);
        }

        public PointLedger Ledger
        {
            get { return _ledger; }
        }

        /// <summary>The current bounty offer. Reset whenever a loaded book is discarded.</summary>
        public BountyBoard Bounty
        {
            get { return _bounty; }
        }

        public bool ClaimFollow(string login)
        {
            if (String.IsNullOrEmpty(login)) return false;
            // Follows live in the loaded channel's ledger, so nothing is recorded before one is
            // loaded.
            if (_loadedChannel.Length == 0) return false;
            return _ledger.TryClaimFollow(login, DateTime.UtcNow);
        }

        public bool ForgetFollow(string login)
        {
            if (String.IsNullOrEmpty(login) || _loadedChannel.Length == 0) return false;
            return _ledger.ForgetFollow(login);
        }

        public string DescribeFollows()
        {
            return _watcher.DescribeFollows();
        }

        public void PollFollowsNow()
        {
            _watcher.PollFollowsNow();
        }

        /// <summary>
        /// Pays the viewer who just killed a Bounty creature of the mod's. Called
        /// on the game thread; every reason to refuse the payment is checked here.
        /// </summary>
        internal void CreditBounty(string login, string channel)
        {
            // Every refusal goes through Decline with its reason. When several reasons apply, this
            // order decides which one is reported.
            if (!ModConfig.Enabled.Value || !ModConfig.PointsEnabled.Value)
            {
                Decline(login, "the mod or the points are switched off");
                return;
            }
            if (!ModConfig.BountyEnabled.Value)
            {
                Decline(login, "BountyEnabled is off");
                return;
            }
            if (_loadedChannel.Length == 0 || login == null || login.Length == 0)
            {
                Decline(login, "no channel loaded, or no login to pay");
                return;
            }
            // A kill with no channel counts for the loaded one. A kill from another channel is
            // refused.
            if (channel != null && channel.Length > 0
                && !String.Equals(channel, _loadedChannel, StringComparison.OrdinalIgnoreCase))
            {
                Decline(login, "that kill belongs to #" + channel + ", not to #" + _loadedChannel);
                return;
            }
            if (!ModConfig.BroadcasterEarns.Value
                && String.Equals(login, _loadedChannel, StringComparison.OrdinalIgnoreCase))
            {
                Decline(login, "that is the broadcaster, and BroadcasterEarns is off");
                return;
            }

            int amount = _bounty.Claim(login, ModConfig.BountyPoints.Value,
                ModConfig.BountyCooldownMinutes.Value, DateTime.UtcNow);

            // Nothing came back from Claim. The cooldown is asked again here only to say why.
            if (amount <= 0)
            {
                TimeSpan left;
                string why = _bounty.IsCoolingDown(login, DateTime.UtcNow, out left)
                    ? "collected too recently, " + Math.Ceiling(left.TotalSeconds) + "s of cooldown left"
                    : "BountyPoints is 0";
                Decline(login, why);
                return;
            }

            int balance = _ledger.Grant(login, amount, DateTime.UtcNow);
            ViewerAccount account = _ledger.Find(login);
            string name = account != null && account.DisplayName.Length > 0
                ? account.DisplayName : login;

            _log.LogInfo("Bounty: " + name + " collected " + amount + ", now at " + balance + ".");

            TwitchChatClient client = _client != null ? _client() : null;
            // The points are already granted. A missing chat connection only skips the message.
            if (client == null || !client.IsAuthenticated)
            {
                return;
            }
            client.TrySend(Texts.Get("chat.bounty.paid",
                "viewer", name, "amount", amount.ToString(), "balance", balance.ToString()),
                null);
        }

        /// <summary>
        /// A refusal because the killer is the broadcaster is always warned about, since
        /// a streamer testing with their own account needs to know; every other reason
        /// is only logged with debug logging on.
        /// </summary>
        private void Decline(string login, string why)
        {
            // The reason is matched by the word "broadcaster", so any reason text containing that
            // word is warned about as well.
            if (why.IndexOf("broadcaster", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                _log.LogWarning("Bounty not paid to '" + login + "': " + why + ". "
                    + "Testing with your own account will never pay - use a second one, or turn on 7 - Points -> BroadcasterEarns.");
                return;
            }
            if (ModConfig.DebugLogging)
            {
                _log.LogInfo("Bounty not paid to '" + login + "': " + why + ".");
            }
        }

        internal void CreditChannelEvent(ChannelEvent news)
        {
            if (news == null) return;
            if (!ModConfig.Enabled.Value || !ModConfig.PointsEnabled.Value) return;
            if (_loadedChannel.Length == 0) return;
            // An event without a login cannot be credited to anyone.
            if (news.Login.Length == 0) return;

            // An event can still be on its way from the channel we just left.
            if (news.Channel.Length > 0
                && !String.Equals(news.Channel, _loadedChannel, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (!ModConfig.BroadcasterEarns.Value
                && String.Equals(news.Login, _loadedChannel, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Rates are read fresh from the config for each event, so a changed rate applies to
            // the next one.
            int amount = EventPoints.For(news, Rates());
            if (amount <= 0) return;

            int balance = _ledger.Grant(news.Login, amount, DateTime.UtcNow);
            _log.LogInfo("Points: " + news.DisplayName + " earned " + amount
                + " for " + news.Kind + ", now at " + balance + ".");
        }

        internal void TakeNewFollowers(List<Twitch.Helix.Follower> into)
        {
            _watcher.TakeNewFollowers(into);
        }

        private static EventRates Rates()
        {
            return new EventRates
            {
                Follow = ModConfig.PointsPerFollow.Value,
                SubTier1 = ModConfig.PointsPerSubTier1.Value,
                SubTier2 = ModConfig.PointsPerSubTier2.Value,
                SubTier3 = ModConfig.PointsPerSubTier3.Value,
                PerBit = ModConfig.PointsPerBit.Value,
                PerRaider = ModConfig.PointsPerRaider.Value,
                RaidCap = ModConfig.PointsPerRaidCap.Value
            };
        }

        /// <summary>
        /// Called every frame. Decides what the presence watcher is allowed to fetch
        /// and paces its read-back. Everything here touches the ledger, so it stays
        /// on the game thread; only the watcher does anything that waits on the network.
        /// </summary>
        public void Tick()
        {
            // A changed channel: settle the old one, open the new. The ledger is per
            // channel, so nobody is offered a balance they did not earn in this one.
            string channel = ModConfig.NormalizedChannel;
            // Compared ignoring case, so a change of letter case alone does not reload the books.
            if (!String.Equals(channel, _loadedChannel, StringComparison.OrdinalIgnoreCase))
            {
                SwitchChannel(channel);
            }

            bool earning = IsEarningAllowed();
            // Follows are fetched if either the raven or the points want them, even while nothing
            // else is earning.
            bool wantFollows = (ModConfig.RavenEnabled.Value && ModConfig.RavenOnFollow.Value)
                               || (ModConfig.PointsEnabled.Value && ModConfig.PointsPerFollow.Value > 0);
            _watcher.Sync(channel, earning && ModConfig.PointsEnabled.Value,
                          ModConfig.OnlyWhenLive.Value,
                          wantFollows);

            // This comes after Sync, so the watcher learns that the channel is empty before Tick
            // returns here.
            if (_loadedChannel.Length == 0) return;

            float now = Time.unscaledTime;
            // The 10 s tick only reads what the watcher has gathered; PayPresence limits each
            // login to one payment per interval.
            if (earning && now >= _nextPresenceAt)
            {
                _nextPresenceAt = now + PresenceTickSeconds;
                PayPresence();
            }

            // Even whilst not earning, so idle viewers are still forgotten in time.
            if (now >= _nextPruneAt)
            {
                _nextPruneAt = now + PruneSeconds;
                PruneOld();
            }

            // Checked every 60 s, but only written when something changed. SaveSoon brings this
            // forward to 2 s.
            if (now >= _nextSaveAt)
            {
                _nextSaveAt = now + AutoSaveSeconds;
                if (_ledger.IsDirty) SaveNow();
            }
        }

        private void PayPresence()
        {
            int amount = ModConfig.PresencePoints.Value;
            if (amount <= 0) return;

            // Intervals under a minute count as one, so a setting of 0 still pays at most once a
            // minute.
            TimeSpan interval = TimeSpan.FromMinutes(Math.Max(1, ModConfig.PresenceIntervalMinutes.Value));
            DateTime now = DateTime.UtcNow;

            // Pay each login at most once per interval regardless of how often we
            // fetch — the 10 s tick is there to read the cached set out promptly,
            // not to pay out six times a minute.
            DateTime asOf;
            List<string> chatters = _watcher.Chatters(out asOf);
            // MinValue means no chatter list has ever been obtained.
            if (asOf != DateTime.MinValue)
            {
                for (int i = 0; i < chatters.Count; i++)
                {
                    string login = chatters[i];
                    if (!MayEarn(login)) continue;
                    _ledger.NoteSeen(login, now);
                    _ledger.TryPayPresence(login, amount, now, interval);
                }
                return;
            }

            // No lurker list to read, whether because the sign-in predates the
            // permission or Twitch refused it. So only those who have spoken within
            // the presence window are paid.
            TimeSpan window = TimeSpan.FromMinutes(Math.Max(1, ModConfig.PresenceWindowMinutes.Value));
            var recent = new List<string>();
            // Logins are gathered first and paid afterwards, so the ledger is not changed while
            // its Accounts are being walked.
            foreach (ViewerAccount account in _ledger.Accounts)
            {
                if (account.LastMessageUtc == DateTime.MinValue) continue;
                if (now - account.LastMessageUtc > window) continue;
                recent.Add(account.Login);
            }
            for (int i = 0; i < recent.Count; i++)
            {
                if (MayEarn(recent[i])) _ledger.TryPayPresence(recent[i], amount, now, interval);
            }
        }

        private void PruneOld()
        {
            int days = ModConfig.ForgetAfterDays.Value;
            // Zero or less turns forgetting off. With 30, the cutoff is 30 days before now.
            if (days <= 0) return;

            int removed = _ledger.Prune(DateTime.UtcNow.AddDays(-days));
            if (removed > 0 && ModConfig.DebugLogging)
            {
                _log.LogDebug("points: forgot " + removed + " viewer(s) with no points and no recent activity");
            }
        }

        private bool MayEarn(string login)
        {
            // Normalized first, so the ignore list and the broadcaster check both see the same
            // form.
            string normalized = PointLedger.Normalize(login);
            if (normalized.Length == 0) return false;

            if (ModConfig.IgnoredUserSet.Contains(normalized)) return false;

            // The broadcaster earns only when BroadcasterEarns is on.
            if (!ModConfig.BroadcasterEarns.Value
                && String.Equals(normalized, _loadedChannel, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Records the message, pays the chat bonus for ordinary chat, and answers
        /// the points commands, with moderator commands reserved for moderators.
        /// </summary>
        public void HandleChatMessage(ChatMessage message)
        {
            if (!ModConfig.Enabled.Value) return;
            if (message == null) return;

            CommandHit hit;
            // Matched once up front, because it decides both the chat bonus and the reply.
            bool commanded = ModCommands.TryMatch(message.Text, out hit);

            // A command is not therefore chat, and is not paid for as though it were -
            // otherwise a viewer could mint points simply by asking for them.
            if (ModConfig.PointsEnabled.Value && MayEarn(message.Login))
            {
                // Commands are noted as messages too; only the bonus is withheld from them.
                _ledger.NoteMessage(message.Login, message.DisplayName, DateTime.UtcNow);

                if (!commanded && IsEarningAllowed())
                {
                    PayChatBonus(message.Login);
                }
            }

            if (!commanded) return;
            if (!ModCommands.BelongsToPoints(hit.Command)) return;
            if (ModConfig.IgnoredUserSet.Contains(message.Login)) return;

            // Checked before anything is said back: a viewer who cannot run a command
            // is not even told so.
            if (hit.NeedsModerator && !IsModerator(message)) return;

            TwitchChatClient client = _client != null ? _client() : null;
            if (client == null || !client.IsAuthenticated) return;

            // Moderator commands skip the cooldown. For everyone else, a cooldown still running
            // means silence, and a granted one is used up before the answer is built.
            if (!hit.NeedsModerator && !TrySpendCooldown(message.Login, hit.Command)) return;

            string reply = Answer(message, hit);
            if (reply.Length > 0)
            {
                // Sent as a reply to the viewer's message.
                client.TrySend(reply, message.Id);
            }
        }

        private string Title(ChatMessage message, string code)
        {
            var plugin = AllfathersEyePlugin.Instance;
            // Records are looked up by display name, not by login.
            ViewerRecord record = plugin != null && plugin.Records != null
                ? plugin.Records.Hall.Find(message.DisplayName) : null;

            List<Epithet> earned = Epithets.Earned(record, null);
            if (earned.Count == 0)
            {
                return Texts.GetIn(code, "chat.title.none", "viewer", message.DisplayName);
            }

            var all = new StringBuilder();
            for (int i = 0; i < earned.Count; i++)
            {
                if (all.Length > 0) all.Append(", ");
                all.Append(Texts.GetIn(code, Epithets.KeyOf(earned[i].Id)));
            }

            // "title" is the first earned epithet and "all" lists every one, comma-separated.
            return Texts.GetIn(code, "chat.title.has",
                "viewer", message.DisplayName,
                "title", Texts.GetIn(code, Epithets.KeyOf(earned[0].Id)),
                "all", all.ToString());
        }

        private void PayChatBonus(string login)
        {
            int amount = ModConfig.ChatBonusPoints.Value;
            if (amount <= 0) return;

            TimeSpan cooldown = TimeSpan.FromMinutes(
                Math.Max(0, ModConfig.ChatBonusCooldownMinutes.Value));
            _ledger.TryPayChatBonus(login, amount, DateTime.UtcNow, cooldown);
        }

        /// <summary>
        /// Only a moderator or the broadcaster may act; the badge has to say it.
        /// </summary>
        private static bool IsModerator(ChatMessage message)
        {
            // Either badge is enough.
            return (message.Badges & (ChatBadges.Moderator | ChatBadges.Broadcaster)) != 0;
        }

        private string Answer(ChatMessage message, CommandHit hit)
        {
            // A language named in the command is used only if Texts has it; otherwise the active
            // language is used.
            string code = hit.Language.Length > 0 && Texts.Has(hit.Language)
                ? hit.Language : Texts.ActiveCode();

            switch (hit.Command)
            {
            case ChatCommand.Points:
                return Balance(message, code);

            case ChatCommand.Title:
                return Title(message, code);

            case ChatCommand.Give:
                return Transfer(hit.Arguments, code, true);

            case ChatCommand.Take:
                return Transfer(hit.Arguments, code, false);

            case ChatCommand.ShopPause:
                ShopPaused = true;
                _log.LogInfo("The shop was paused from chat.");
                return Texts.GetIn(code, "chat.shop.paused");

            case ChatCommand.ShopResume:
                ShopPaused = false;
                _log.LogInfo("The shop was resumed from chat.");
                return Texts.GetIn(code, "chat.shop.resumed");
            }
            // Commands not handled here get no reply.
            return "";
        }

        private string Balance(ChatMessage message, string code)
        {
            if (!ModConfig.PointsEnabled.Value)
            {
                return Texts.GetIn(code, "chat.points.disabled", "viewer", message.DisplayName);
            }

            int balance = _ledger.Balance(message.Login);
            // A balance of zero or less gets the "none" text.
            return Texts.GetIn(code,
                balance > 0 ? "chat.points.balance" : "chat.points.none",
                "viewer", message.DisplayName,
                "points", balance.ToString());
        }

        /// <summary>
        /// Gives points to, or takes them from, the viewer named in the arguments.
        /// </summary>
        private string Transfer(string arguments, string code, bool giving)
        {
            string login;
            int amount;
            if (!ModCommands.TryParseGift(arguments, out login, out amount))
            {
                return Texts.GetIn(code, "chat.points.usage");
            }

            // Giving registers an unknown viewer. Taking, below, does not.
            string normalized = PointLedger.Normalize(login);

            if (giving)
            {
                int balance = _ledger.Grant(normalized, amount, DateTime.UtcNow);
                SaveSoon();
                return Texts.GetIn(code, "chat.points.given",
                    "viewer", normalized, "amount", amount.ToString(), "points", balance.ToString());
            }

            // Refuse rather than register the viewer just to take nothing from them.
            if (!_ledger.Knows(normalized))
            {
                return Texts.GetIn(code, "chat.points.unknown", "viewer", normalized);
            }

            int left;
            // The reply states what Revoke reports as taken, not the amount that was asked for.
            int taken = _ledger.Revoke(normalized, amount, out left);
            SaveSoon();
            return Texts.GetIn(code, "chat.points.taken",
                "viewer", normalized, "amount", taken.ToString(), "points", left.ToString());
        }

        private bool TrySpendCooldown(string login, ChatCommand command)
        {
            float now = Time.unscaledTime;
            float window = ModConfig.CommandCooldownSeconds.Value;
            // Keyed per viewer and command, so one cooldown holds back neither another viewer nor
            // another command.
            string key = login + "|" + command;

            float until;
            if (_answeredUntil.TryGetValue(key, out until) && now < until)
            {
                return false;
            }

            // Clearing the whole table keeps it bounded.
            if (_answeredUntil.Count >= MaxTrackedCommands)
            {
                // This also lifts every cooldown still running.
                _answeredUntil.Clear();
            }

            // A window of zero or less lets the next request through at once.
            _answeredUntil[key] = now + window;
            return true;
        }

        /// <summary>
        /// Brings the next save forward to two seconds from now after a manual change.
        /// </summary>
        private void SaveSoon()
        {
            _nextSaveAt = Time.unscaledTime + 2f;
        }

        /// <summary>
        /// A different channel is a different world, so its books are too. The
        /// balances of the channel left are saved before the ledger is replaced.
        /// </summary>
        private void SwitchChannel(string channel)
        {
            // Saved before the ledger is replaced, or the old channel's unsaved changes would be
            // lost.
            if (_loadedChannel.Length > 0 && _ledger.IsDirty) SaveNow();

            _loadedChannel = channel ?? "";
            _ledger = _loadedChannel.Length > 0
                ? PointFile.Load(_loadedChannel, delegate(string text) { _log.LogWarning(text); })
                : new PointLedger();
            // The newly loaded channel gets its own first warning if saving fails.
            _warnedAboutSave = false;

            // The bounty does not belong to the channel just left, or someone could
            // collect an offer made for a stream that is gone.
            _bounty.Clear();

            if (_loadedChannel.Length > 0)
            {
                _log.LogInfo("Points for " + _loadedChannel + ": " + _ledger.Count + " viewer(s) loaded.");
            }
        }

        public void SaveNow()
        {
            // No channel is loaded, so there is no file to write to.
            if (_loadedChannel.Length == 0) return;

            try
            {
                PointFile.Save(_loadedChannel, _ledger);
            }
            catch (Exception e)
            {
                // Said once rather than every sixty seconds for as long as it lasts.
                if (!_warnedAboutSave)
                {
                    _warnedAboutSave = true;
                    _log.LogError("Could not save the points for " + _loadedChannel + ": " + e.Message);
                }
            }
        }

        public void Dispose()
        {
            // Unsaved balances are written even if the last autosave was up to 60 s ago.
            if (_ledger.IsDirty) SaveNow();
            _watcher.Dispose();
        }
    }
}
