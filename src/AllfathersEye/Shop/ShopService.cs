using System;
using System.Collections.Generic;
using System.Text;
using AllfathersEye.Feed;
using AllfathersEye.Points;
using AllfathersEye.Twitch;
using BepInEx.Logging;
using UnityEngine;

namespace AllfathersEye.Shop
{
    // ============================ the shop ============================
    //
    // Viewers spend their points in chat, or in the overlay, on what the catalog
    // offers. Every purchase takes the same road: the rules decide, the points are
    // taken, the cooldowns noted, the action runs, and a failure gives the points
    // back. A raid changes the whole world, so the host carries it out and its
    // answer settles the purchase.
    public sealed class ShopService : IChatHandler
    {
        // A raid target question is forgotten after this long unanswered; nothing
        // has been taken for it yet.
        private const float QuestionSeconds = 60f;

        // A living boss this close to the player counts as a boss fight.
        private const float BossRadius = 60f;

        private readonly ManualLogSource _log;
        private readonly Func<TwitchChatClient> _client;
        private readonly PointService _points;
        private readonly FeedNetwork _network;
        private readonly ShopCooldowns _cooldowns = new ShopCooldowns();
        private readonly HostActions _host;

        // Who owes the shop a raid target letter, by login.
        private readonly Dictionary<string, Question> _questions =
            new Dictionary<string, Question>(StringComparer.OrdinalIgnoreCase);

        // Logins whose letter answered a question in this frame. The vote reads the
        // same message after the shop, so the mark outlives the answer by one frame.
        private readonly HashSet<string> _answered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Raids waiting for the host, by the key handed to it.
        private readonly Dictionary<string, Order> _orders = new Dictionary<string, Order>(StringComparer.Ordinal);
        private int _orderSequence;

        private readonly List<string> _expired = new List<string>();
        private readonly List<Character> _nearby = new List<Character>(64);

        // Called with purchase id, ok, reason and seconds to wait once an overlay
        // purchase is settled.
        public Action<string, bool, string, int> OverlayReport;

        public ShopService(ManualLogSource log, Func<TwitchChatClient> client, PointService points, FeedNetwork network)
        {
            _log = log;
            _client = client;
            _points = points;
            _network = network;
            _host = new HostActions(log);
            _host.Settled = OnHostSettled;
        }

        // ---------------------------- chat ----------------------------

        public void HandleChatMessage(ChatMessage message)
        {
            if (message == null || !ModConfig.Enabled.Value) return;

            string channel = ModConfig.NormalizedChannel;
            if (channel.Length > 0 && message.Channel.Length > 0 && !string.Equals(channel, message.Channel, StringComparison.OrdinalIgnoreCase)) return;

            // Every purchase is answered in chat, so without a sign-in there is no shop.
            var client = _client != null ? _client() : null;
            if (client == null || !client.IsAuthenticated) return;

            if (ShopCatalog.IsListing(message.Text))
            {
                client.TrySend(Listing(message), message.Id);
                return;
            }

            if (TryAnswer(message)) return;

            var action = ShopCatalog.Match(message.Text);
            if (action == null) return;

            Buy(new Order
            {
                Login = message.Login,
                DisplayName = message.DisplayName,
                Channel = message.Channel.Length > 0 ? message.Channel : channel,
                MessageId = message.Id,
                Code = LanguageOf(message.Text, action.Commands),
                Action = action,
                PurchaseId = ""
            }, "", true);
        }

        // The overlay's purchase goes the same road as one from chat; its answer
        // goes back to the overlay instead. There is nobody to ask for a raid
        // target there, so a raid lands on the streamer.
        public void BuyFromOverlay(string login, string displayName, string actionId, string purchaseId)
        {
            var order = new Order
            {
                Login = login ?? "",
                DisplayName = string.IsNullOrEmpty(displayName) ? (login ?? "") : displayName,
                Channel = ModConfig.NormalizedChannel,
                MessageId = "",
                Code = Texts.ActiveCode(),
                Action = ShopCatalog.ById(actionId),
                PurchaseId = purchaseId ?? ""
            };
            if (order.Action == null || !ModConfig.Enabled.Value)
            {
                Answer(order, order.Action == null ? PurchaseResult.ActionDisabled : PurchaseResult.ShopDisabled, TimeSpan.Zero);
                return;
            }
            Buy(order, "", false);
        }

        // True while the viewer owes a raid target letter, and for the rest of the
        // frame in which it came.
        public bool HasOpenQuestion(string login)
        {
            if (string.IsNullOrEmpty(login)) return false;
            return _questions.ContainsKey(login) || _answered.Contains(login);
        }

        public bool BossNearby(Player player)
        {
            if (player == null) return false;
            _nearby.Clear();
            Character.GetCharactersInRange(player.transform.position, BossRadius, _nearby);
            bool found = false;
            for (int i = 0; i < _nearby.Count && !found; i++)
            {
                found = _nearby[i] != null && _nearby[i].IsBoss() && !_nearby[i].IsDead();
            }
            _nearby.Clear();
            return found;
        }

        // When the action is next ready for anybody, in unix milliseconds; 0 when
        // it is ready now. The viewer's own cooldown is not shared, so not here.
        public long SharedReadyAtUtcMs(ActionDefinition action)
        {
            if (action == null) return 0L;
            DateTime now = DateTime.UtcNow;
            TimeSpan wait = _cooldowns.ActionWait(action.Id, now, TimeSpan.FromSeconds(ModConfig.ActionCooldownSeconds.Value));
            TimeSpan shared = CategoryWait(action.Category, now);
            if (shared > wait) wait = shared;
            if (wait <= TimeSpan.Zero) return 0L;
            return (long)((now + wait) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        // ---------------------------- frame ----------------------------

        public void Tick()
        {
            _answered.Clear();
            _host.Tick();
            SpawnRegistry.Sweep(ModConfig.SpawnLifetimeMinutes.Value);

            if (_questions.Count == 0) return;
            float now = Time.unscaledTime;
            _expired.Clear();
            foreach (var entry in _questions)
            {
                if (now >= entry.Value.Until) _expired.Add(entry.Key);
            }
            for (int i = 0; i < _expired.Count; i++) _questions.Remove(_expired[i]);
            _expired.Clear();
        }

        public void ResetWorldState()
        {
            // A raid the host can no longer answer is given back here; the host
            // forgets it below.
            foreach (var order in _orders.Values)
            {
                _points.Ledger.Refund(order.Login, order.Price, DateTime.UtcNow);
            }
            _orders.Clear();
            _questions.Clear();
            _answered.Clear();
            _host.Reset();
            SpawnRegistry.Reset();
            SpawnPlacement.Reset();
        }

        // ---------------------------- purchase ----------------------------

        private void Buy(Order order, string target, bool mayAsk)
        {
            TimeSpan wait;
            var result = ShopRules.Evaluate(order.Action, Context(order), out wait);
            if (result != PurchaseResult.Ok)
            {
                Answer(order, result, wait);
                return;
            }

            // Several players to choose from: nothing is taken until the buyer
            // has named one, and then the rules are asked again.
            if (mayAsk && order.Action.Handler == ActionHandler.Raid)
            {
                var targets = RaidTargets.List();
                if (targets.Count >= 2)
                {
                    Ask(order, targets);
                    return;
                }
            }

            order.Price = ModConfig.ShopPrice(order.Action);
            int left;
            // A free action has nothing to take, and TrySpend refuses nothing.
            if (order.Price > 0 && !_points.Ledger.TrySpend(order.Login, order.Price, out left))
            {
                Answer(order, PurchaseResult.NotEnoughPoints, TimeSpan.Zero);
                return;
            }
            _cooldowns.Note(order.Login, order.Action.Id, order.Action.Category, DateTime.UtcNow);

            if (order.Action.Handler == ActionHandler.Raid)
            {
                string key = "order" + (++_orderSequence);
                _orders[key] = order;
                if (!_host.Request(order.Action, order.Login, order.DisplayName, key, order.Channel, order.Price, target))
                {
                    _orders.Remove(key);
                    _log.LogWarning("shop: could not send '" + order.Action.Id + "' to the host.");
                    Settle(order, PurchaseResult.Failed, TimeSpan.Zero);
                }
                return;
            }

            string failure;
            bool done = ActionRunner.Run(order.Action, ModConfig.ShopAmount(order.Action), null, out failure,
                new BuyerMark(order.Login, order.DisplayName, order.Channel));
            if (!done)
            {
                _log.LogWarning("shop: '" + order.Action.Id + "' for " + order.Login + " failed (" + failure + "), refunded.");
            }
            Settle(order, done ? PurchaseResult.Ok : PurchaseResult.Failed, TimeSpan.Zero);
        }

        private PurchaseContext Context(Order order)
        {
            var action = order.Action;
            var player = Player.m_localPlayer;
            bool ready = player != null && !player.IsDead();
            DateTime now = DateTime.UtcNow;

            var context = new PurchaseContext
            {
                ShopEnabled = ModConfig.ShopEnabled.Value && ModConfig.PointsEnabled.Value,
                CategoryEnabled = ModConfig.ShopCategoryEnabled(action.Category),
                ActionEnabled = ModConfig.ShopActionEnabled(action),
                Paused = ModConfig.Paused.Value || _points.ShopPaused,
                PlayerReady = ready,
                BossNearby = ready && ModConfig.PauseWrathNearBoss.Value && BossNearby(player),
                Vulnerable = ready && IsVulnerable(player),
                WorldTier = BossProgress.Current,
                Balance = _points.Ledger.Balance(order.Login),
                Price = ModConfig.ShopPrice(action),
                ViewerWait = _cooldowns.ViewerWait(order.Login, now, TimeSpan.FromSeconds(ModConfig.ViewerCooldownSeconds.Value)),
                ActionWait = _cooldowns.ActionWait(action.Id, now, TimeSpan.FromSeconds(ModConfig.ActionCooldownSeconds.Value)),
                CategoryWait = CategoryWait(action.Category, now)
            };

            // Hostile and harmless spawns have caps of their own.
            if (action.Handler == ActionHandler.SpawnCreatures)
            {
                int hostile;
                int harmless;
                SpawnRegistry.Count(out hostile, out harmless);
                context.SpawnLimit = action.Hostile ? ModConfig.MaxHostileSpawns.Value : ModConfig.MaxHarmlessSpawns.Value;
                context.AliveSpawns = action.Hostile ? hostile : harmless;
            }
            return context;
        }

        // Only Loki's Mischief shares a cooldown across its category.
        private TimeSpan CategoryWait(ShopCategory category, DateTime now)
        {
            int seconds = category == ShopCategory.Mischief ? ModConfig.MischiefCooldownSeconds.Value : 0;
            return _cooldowns.CategoryWait(category, now, TimeSpan.FromSeconds(seconds));
        }

        // Low on health, swimming or in the air.
        private static bool IsVulnerable(Player player)
        {
            int percent = ModConfig.WrathMinHealthPercent.Value;
            if (percent > 0 && player.GetMaxHealth() > 0f && player.GetHealth() * 100f < player.GetMaxHealth() * percent)
            {
                return true;
            }
            return player.IsSwimming() || !player.IsOnGround();
        }

        // ---------------------------- raids ----------------------------

        private void Ask(Order order, List<RaidTarget> targets)
        {
            _questions[order.Login] = new Question
            {
                Order = order,
                Targets = targets,
                Until = Time.unscaledTime + QuestionSeconds
            };
            Reply(order, Texts.GetIn(order.Code, "shop.raid.ask",
                "viewer", order.DisplayName,
                "action", ActionName(order),
                "targets", RaidTargets.Describe(targets)));
        }

        // A letter from a viewer who owes one. Anything else is not an answer.
        private bool TryAnswer(ChatMessage message)
        {
            Question question;
            if (!_questions.TryGetValue(message.Login, out question)) return false;

            string letter = RaidAnswer.Read(message.Text);
            if (letter.Length == 0) return false;
            for (int i = 0; i < question.Targets.Count; i++)
            {
                if (question.Targets[i].Letter != letter) continue;
                _questions.Remove(message.Login);
                _answered.Add(message.Login);
                Buy(question.Order, question.Targets[i].Name, false);
                return true;
            }
            return false;
        }

        private void OnHostSettled(string login, string displayName, string key, string actionId, int price, PurchaseResult result, int waitSeconds)
        {
            Order order;
            if (!_orders.TryGetValue(key ?? "", out order)) return;
            _orders.Remove(key);
            if (result != PurchaseResult.Ok)
            {
                _log.LogInfo("shop: the host answered " + result + " for '" + actionId + "' of " + login + ", refunded.");
            }
            Settle(order, result, TimeSpan.FromSeconds(waitSeconds));
        }

        // ---------------------------- answers ----------------------------

        // The end of a purchase that took the points: given back unless it
        // happened, reported in the feed when it did.
        private void Settle(Order order, PurchaseResult result, TimeSpan wait)
        {
            if (result != PurchaseResult.Ok)
            {
                _points.Ledger.Refund(order.Login, order.Price, DateTime.UtcNow);
            }
            else
            {
                _log.LogInfo("shop: " + order.DisplayName + " bought " + order.Action.Id + " for " + order.Price + ".");
                if (ModConfig.FeedShowShopActions.Value && _network != null)
                {
                    _network.Broadcast(FeedEventKind.Purchase, order.DisplayName, order.Channel, order.Action.NameKey, ZDOID.None);
                }
            }
            Answer(order, result, wait);
        }

        private void Answer(Order order, PurchaseResult result, TimeSpan wait)
        {
            string key = ShopRules.TextKey(result);
            if (order.PurchaseId.Length > 0)
            {
                var report = OverlayReport;
                if (report != null)
                {
                    report(order.PurchaseId, result == PurchaseResult.Ok, key.Substring("shop.".Length), (int)Math.Ceiling(wait.TotalSeconds));
                }
                return;
            }

            var action = order.Action;
            Reply(order, Texts.GetIn(order.Code, key,
                "viewer", order.DisplayName,
                "action", ActionName(order),
                "price", ModConfig.ShopPrice(action).ToString(),
                "balance", _points.Ledger.Balance(order.Login).ToString(),
                "wait", ShopRules.Humanise(wait, Texts.GetIn(order.Code, "shop.unit.seconds"), Texts.GetIn(order.Code, "shop.unit.minutes")),
                "boss", Texts.GetIn(order.Code, BossProgress.NameKey(action.UnlockedAt))));
        }

        private void Reply(Order order, string text)
        {
            var client = _client != null ? _client() : null;
            if (client == null || !client.IsAuthenticated) return;
            client.TrySend(text, order.MessageId);
        }

        private static string ActionName(Order order)
        {
            return VoteService.NameOf(order.Code, order.Action.Id);
        }

        // ---------------------------- listing ----------------------------

        // "!shop" names the categories on offer, "!shop wrath" what one of them
        // sells and for how much. What is switched off is not shown.
        private string Listing(ChatMessage message)
        {
            string code = LanguageOf(message.Text, ShopCatalog.ListingCommands);
            if (!ModConfig.ShopEnabled.Value || !ModConfig.PointsEnabled.Value)
            {
                return Texts.GetIn(code, "shop.closed", "viewer", message.DisplayName);
            }

            string[] words = message.Text.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            ShopCategory category;
            var line = new StringBuilder();
            if (words.Length > 1 && ShopCatalog.TryParseCategory(words[1], out category) && ModConfig.ShopCategoryEnabled(category))
            {
                foreach (var action in ShopCatalog.InCategory(category))
                {
                    if (!ModConfig.ShopActionEnabled(action)) continue;
                    if (line.Length > 0) line.Append(", ");
                    line.Append(ShopCatalog.PrimaryCommand(action)).Append(' ').Append(ModConfig.ShopPrice(action));
                }
                return Texts.GetIn(code, "shop.list",
                    "viewer", message.DisplayName,
                    "category", Texts.GetIn(code, ShopCatalog.NameKey(category)),
                    "items", line.ToString());
            }

            foreach (ShopCategory each in Enum.GetValues(typeof(ShopCategory)))
            {
                if (!ModConfig.ShopCategoryEnabled(each)) continue;
                if (line.Length > 0) line.Append(", ");
                line.Append(Texts.GetIn(code, ShopCatalog.NameKey(each)))
                    .Append(" (").Append(words[0].ToLowerInvariant()).Append(' ').Append(CategoryWord(code, each)).Append(')');
            }
            return Texts.GetIn(code, "shop.list.hint", "viewer", message.DisplayName, "categories", line.ToString());
        }

        // A word ShopCatalog.TryParseCategory reads, in the viewer's language.
        private static string CategoryWord(string code, ShopCategory category)
        {
            if (code != "de") return category.ToString().ToLowerInvariant();
            switch (category)
            {
                case ShopCategory.Wrath: return "zorn";
                case ShopCategory.Mischief: return "schabernack";
                default: return "segen";
            }
        }

        // The first word of each action is English and the others German, so the
        // answer comes in the language the viewer asked in; a word that is both
        // gets the language in force.
        private static string LanguageOf(string text, string[] commands)
        {
            if (commands.Length > 1)
            {
                for (int i = 0; i < commands.Length; i++)
                {
                    if (!CommandMatcher.StartsWithCommand(text, commands[i])) continue;
                    string code = i == 0 ? "en" : "de";
                    if (Texts.Has(code)) return code;
                }
            }
            return Texts.ActiveCode();
        }

        private sealed class Order
        {
            public string Login;
            public string DisplayName;
            public string Channel;
            public string MessageId;
            public string Code;
            public ActionDefinition Action;

            // Set for a purchase from the overlay, which is answered there.
            public string PurchaseId;
            public int Price;
        }

        private sealed class Question
        {
            public Order Order;
            public List<RaidTarget> Targets;
            public float Until;
        }
    }
}
