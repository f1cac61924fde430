using System;
using System.Collections.Generic;
using AllfathersEye.Twitch;
using BepInEx.Logging;
using UnityEngine;

namespace AllfathersEye.Shop
{
    // ============================ the vote ============================
    //
    // Every so often the chat is handed a short menu of shop actions and votes on one
    // by its letter. The winning action runs when the round closes.
    //
    // A round does not start without a living player and an authenticated chat, and it
    // waits while a boss is nearby if VotePauseAtBoss is on. A menu with fewer than two
    // options does not run at all and tries again after the interval.
    public sealed class VoteService : IChatHandler
    {
        private const float ResultSeconds = 8f;
        private const float RetrySeconds = 30f;

        private readonly ManualLogSource _log;
        private readonly Func<TwitchChatClient> _client;
        private readonly ShopService _shop;

        private VoteRound _round;
        private float _nextAt;

        // The winner stays on screen a moment, and so does "nobody voted" - both are news
        // that would otherwise be a menu that silently vanished.
        private float _resultUntil;
        private string _resultLetter = "";
        private string _resultActionId = "";

        private readonly System.Random _luck = new System.Random();
        private readonly List<VoteOption> _options = new List<VoteOption>(VoteRound.OptionCount);

        public VoteService(ManualLogSource log, Func<TwitchChatClient> client, ShopService shop)
        {
            _log = log;
            _client = client;
            _shop = shop;
        }

        public VoteRound Round { get { return _round; } }
        /// <summary>
        /// Once the window has passed, these read as empty, so callers need not check the clock.
        /// </summary>
        public string ResultLetter { get { return Time.unscaledTime < _resultUntil ? _resultLetter : ""; } }
        public string ResultActionId { get { return Time.unscaledTime < _resultUntil ? _resultActionId : ""; } }
        public bool ShowingResult { get { return Time.unscaledTime < _resultUntil; } }

        // True while there is anything worth drawing - an open round, or the tail end of one.
        public bool HasSomethingToShow { get { return _round != null || ShowingResult; } }

        // The open round with its time left and the tally per option.
        public string Describe()
        {
            if (_round == null) return "";
            var sb = new System.Text.StringBuilder();
            sb.Append("Round open, ").Append(Mathf.CeilToInt(_round.Remaining(Time.unscaledTime)))
              .Append("s left, ").Append(_round.Total).Append(" voter(s):");
            for (int i = 0; i < _round.Options.Count; i++)
            {
                var option = _round.Options[i];
                sb.Append("  ").Append(option.Letter).Append(") ").Append(option.ActionId)
                  .Append(" = ").Append(_round.CountFor(option.Letter));
            }
            return sb.ToString();
        }

        // Minutes until the next round is scheduled - -1 when the vote cannot run at all,
        // 0 while one is open. Fractions are kept.
        public float MinutesUntilNext
        {
            get
            {
                if (!Enabled) return -1f;
                if (_round != null) return 0f;
                // 90 s left reads as 1.5.
                return Mathf.Max(0f, (_nextAt - Time.unscaledTime) / 60f);
            }
        }

        static bool Enabled
        {
            get { return ModConfig.Enabled.Value && !ModConfig.Paused.Value && ModConfig.VoteEnabled.Value && ModConfig.ShopEnabled.Value; }
        }

        // ---------------------------- timer ----------------------------

        public void Tick()
        {
            if (!Enabled)
            {
                // Switching off drops an open round without running its winner. Clearing _nextAt
                // means switching back on waits a full interval.
                _round = null;
                _resultUntil = 0f;
                _nextAt = 0f;
                return;
            }

            var now = Time.unscaledTime;
            if (_round != null)
            {
                // Only Tick closes a round, so a round ends on the first tick after its deadline.
                if (_round.IsOver(now)) Close();
                return;
            }

            // The first tick after start or Reset only schedules. With a 10-minute interval, the
            // first round comes 600 s later.
            if (_nextAt <= 0f) { _nextAt = now + ModConfig.VoteIntervalMinutes.Value * 60f; return; }
            if (now < _nextAt) return;

            string why;
            // A failed precondition retries after 30 s rather than a full interval.
            if (!CanStart(out why)) { _nextAt = now + RetrySeconds; return; }
            Start();
        }

        // "ae vote" - run one now. Returns "" on success or the reason it could not.
        public string StartNow()
        {
            if (!Enabled) return "The vote is off. Turn on 14 - Vote -> Enabled.";
            if (_round != null) return "A round is already running.";
            string why;
            if (!CanStart(out why)) return why;
            // A failed Start has already pushed the next round a full interval away.
            if (!Start()) return "Nothing to offer: every action is either switched off, too expensive for MaxPrice, or behind a boss nobody has beaten.";
            return "";
        }

        public void Reset()
        {
            _round = null;
            _nextAt = 0f;
            _resultUntil = 0f;
            _resultLetter = "";
            _resultActionId = "";
        }

        // ---------------------------- chat ----------------------------

        public void HandleChatMessage(ChatMessage message)
        {
            if (_round == null || message == null) return;
            if (!Enabled) return;

            string channel = ModConfig.NormalizedChannel;
            // The channel filter applies only when both the configured channel and the message's
            // channel are non-empty.
            if (channel.Length > 0 && message.Channel.Length > 0 && !string.Equals(channel, message.Channel, StringComparison.OrdinalIgnoreCase)) return;

            // A shopper asked a question and this is the answer; a vote does not also eat it.
            if (_shop != null && _shop.HasOpenQuestion(message.Login)) return;

            string letter = RaidAnswer.Read(message.Text);
            if (letter.Length == 0) return;
            // Cast reports false for letters this round does not offer.
            bool fresh = _round.Cast(message.Login, letter);
            if (ModConfig.DebugLogging) _log.LogInfo("vote: " + message.Login + " wrote '" + message.Text.Trim() + "' -> " + (fresh ? letter + ", now " + _round.Total + " voter(s)" : "not one of this round's letters"));
        }

        // ---------------------------- round ----------------------------

        private bool CanStart(out string why)
        {
            why = "";
            var player = Player.m_localPlayer;
            if (player == null || player.IsDead()) { why = "No player, or you are dead."; return false; }
            var client = _client != null ? _client() : null;
            if (client == null || !client.IsAuthenticated) { why = "Not connected to chat, so nobody could vote."; return false; }
            if (ModConfig.VotePauseAtBoss.Value && _shop != null && _shop.BossNearby(player)) { why = "A boss is nearby. The round waits."; return false; }
            return true;
        }

        private bool Start()
        {
            // One generator serves the mood, the pick and the tie-break in Winner.
            var mood = VotePicker.Roll(_luck);
            VotePicker.Pick(mood, BossProgress.Current, ModConfig.VoteMaxPrice.Value, ModConfig.ShopPrice, ModConfig.ShopActionEnabled, _luck, _options);
            if (_options.Count < 2)
            {
                _nextAt = Time.unscaledTime + ModConfig.VoteIntervalMinutes.Value * 60f;
                return false;
            }

            _round = new VoteRound(_options, mood, Time.unscaledTime + ModConfig.VoteSeconds.Value, Texts.Get(MoodKey(mood)));
            // A new round hides whatever result was still showing.
            _resultUntil = 0f;

            var menu = new System.Text.StringBuilder();
            for (int i = 0; i < _round.Options.Count; i++)
            {
                if (menu.Length > 0) menu.Append(", ");
                menu.Append(_round.Options[i].Letter).Append('=').Append(_round.Options[i].ActionId);
            }
            _log.LogInfo("Vote: round open for " + ModConfig.VoteSeconds.Value + "s - " + menu);
            Announce();
            return true;
        }

        // One line, and it says everything the poll says about itself: what is on offer,
        // in which letters, and for how long.
        private void Announce()
        {
            var client = _client != null ? _client() : null;
            if (client == null || !client.IsAuthenticated) return;
            var chat = Texts.ActiveCode();
            var options = new System.Text.StringBuilder();
            for (int i = 0; i < _round.Options.Count; i++)
            {
                if (options.Length > 0) options.Append("  ");
                options.Append(_round.Options[i].Letter).Append(") ").Append(NameOf(chat, _round.Options[i].ActionId));
            }
            client.TrySend(Texts.GetIn(chat, "vote.open", "options", options.ToString(), "seconds", ModConfig.VoteSeconds.Value.ToString()));
        }

        private void Close()
        {
            var round = _round;
            // The round is cleared and the next time is set before the action runs. An exception
            // from the action cannot make Tick close the same round twice.
            _round = null;
            // An empty letter means nobody voted.
            string letter = round.Winner(_luck);
            if (letter.Length == 0)
            {
                _resultLetter = "";
                _resultActionId = "";
                _resultUntil = Time.unscaledTime + ResultSeconds;
                _nextAt = Time.unscaledTime + ModConfig.VoteIntervalMinutes.Value * 60f;
                _log.LogInfo("Vote: round closed with no votes.");
                return;
            }

            string id = round.ActionFor(letter);
            var action = ShopCatalog.ById(id);
            _resultLetter = letter;
            _resultActionId = id;
            _resultUntil = Time.unscaledTime + ResultSeconds;
            _nextAt = Time.unscaledTime + ModConfig.VoteIntervalMinutes.Value * 60f;

            var chat = Texts.ActiveCode();
            var client = _client != null ? _client() : null;

            string detail = "";
            // An id missing from the catalog counts as a failure, and the detail then reads
            // "unknown".
            bool did = action != null && ActionRunner.Run(action, ModConfig.ShopAmount(action), null, out detail);
            if (!did)
            {
                _log.LogWarning("Vote: '" + id + "' won but did not happen (" + (detail.Length > 0 ? detail : "unknown") + ").");
                if (client != null && client.IsAuthenticated) client.TrySend(Texts.GetIn(chat, "vote.failed", "action", NameOf(chat, id)));
                return;
            }

            // The log always uses the "en" name, whatever language the chat uses.
            _log.LogInfo("Vote: " + NameOf("en", id) + " won with " + round.CountFor(letter) + " of " + round.Total + " vote(s).");
            if (client == null || !client.IsAuthenticated) return;
            client.TrySend(Texts.GetIn(chat, "vote.result", "action", NameOf(chat, id), "votes", round.CountFor(letter).ToString(), "total", round.Total.ToString()));
        }

        static string MoodKey(VoteMood mood)
        {
            switch (mood)
            {
                case VoteMood.Blessing: return "vote.mood.blessing";
                case VoteMood.Wrath: return "vote.mood.wrath";
                case VoteMood.Mischief: return "vote.mood.mischief";
                // Any other mood, Mixed included, uses the mixed text.
                default: return "vote.mood.mixed";
            }
        }

        // The action's display name, falling back to its Id for anything without one.
        internal static string NameOf(string code, string actionId)
        {
            var def = ShopCatalog.ById(actionId);
            if (def == null) return actionId ?? "";
            string name = Texts.GetIn(code, def.NameKey);
            // An empty translation falls back to the action's Id.
            return name.Length > 0 ? name : def.Id;
        }
    }
}
