/*
 * Registers one handler under two console command names and routes each call by its first argument
 * to a private method that reports on or drives the running plugin: naming, points, shop, tier,
 * records, votes, bounty, follows, Twitch sign-in and the raven. Most handlers read
 * `AllfathersEyePlugin.Instance` and `ModConfig` afresh on each call and stop with a console reply
 * when a needed piece is null. `Scratch` is the one piece of state the handlers share.
 * `CollectInRange` fills it around the local player, and each caller empties it once it has read
 * it. All output goes through `Reply`, which writes to the console that ran the command or to the
 * plugin log when there is none.
 */
using System;
using System.Collections.Generic;
using AllfathersEye.Naming;
using UnityEngine;

namespace AllfathersEye
{
    /// <summary>
    /// In-game console commands for checking the mod without touching Twitch.
    /// </summary>
    internal static class ConsoleCommands
    {
        /// <summary>
        /// Buffer reused by every range query so a console command does not allocate a new list.
        /// The 128 is only the starting capacity; the list grows if more characters are in range.
        /// Callers must clear it when done, so no `Character` references stay alive between
        /// commands.
        /// </summary>
        private static readonly List<Character> Scratch = new List<Character>(128);

        /// <summary>
        /// Set on the first `Register` call, so that later calls do not add the two commands again.
        /// </summary>
        private static bool _registered;

        /// <summary>
        /// Both command names share `Execute`. The help text lists only some subcommands; `Execute`
        /// also accepts claims, records, sound, follows, bounty, vote, debug and actions.
        /// </summary>
        public static void Register()
        {
            // A repeated call returns here before any command object is built.
            if (_registered) return;
            _registered = true;

            new Terminal.ConsoleCommand(
                "ae",
                "Allfather's Eye: status | test [name] | fake <login> [message] | nearby | clear [name|all] | points [<login> [amount]] | shop [verify|<command>] | tier [0-5|off] | feed | fonts | raven [sub|resub|gift|gifts|raid|cheer] | twitch [connect|disconnect] | pause | resume | reconnect",
                Execute,
                false, false, false, false, false, false);

            // Long form, so the name still works if "ae" is taken.
            new Terminal.ConsoleCommand(
                "allfatherseye",
                "Allfather's Eye: status | test [name] | fake <login> [message] | nearby | clear [name|all] | points [<login> [amount]] | shop [verify|<command>] | tier [0-5|off] | feed | fonts | raven [sub|resub|gift|gifts|raid|cheer] | twitch [connect|disconnect] | pause | resume | reconnect",
                Execute,
                false, false, false, false, false, false);
        }

        /// <summary>
        /// The subcommand is the first argument, trimmed and lowercased by `Arg`, so "AE Status"
        /// and "ae status" behave alike. Any exception thrown by a handler is caught here. The
        /// console shows only its message and the log gets the full exception, so the error does
        /// not reach the terminal.
        /// </summary>
        private static void Execute(Terminal.ConsoleEventArgs args)
        {
            try
            {
                string sub = Arg(args, 1).ToLowerInvariant();
                // A bare "ae" with no argument falls through to the status report.
                if (sub.Length == 0) sub = "status";

                switch (sub)
                {
                    case "status": Status(args); break;
                    case "test": Test(args); break;
                    case "fake": Fake(args); break;
                    case "nearby": Nearby(args); break;
                    case "claims": Claims(args); break;
                    case "records": Records(args); break;
                    case "clear": Clear(args); break;
                    case "pause": SetPaused(args, true); break;
                    case "resume": SetPaused(args, false); break;
                    case "reconnect": Reconnect(args); break;
                    case "feed": PlayFeedDemo(args); break;
                    case "fonts": ListFonts(args); break;
                    case "sound": TestSound(args); break;
                    case "points": PointsCommand(args); break;
                    case "shop": ShopCommand(args); break;
                    // "actions" is a second name for the shop command and takes the same
                    // arguments.
                    case "actions": ShopCommand(args); break;
                    case "tier": TierCommand(args); break;
                    case "twitch": TwitchAccount(args); break;
                    case "raven": RavenCommand(args); break;
                    case "follows": Follows(args); break;
                    case "bounty": BountyState(args); break;
                    case "vote": VoteNow(args); break;
                    case "debug": ToggleDebug(args); break;
                    // The reply echoes the lowercased word, so the user sees how it was read.
                    default:
                        Reply(args, "Unknown subcommand '" + sub + "'. Try: status, test, fake, nearby, claims, records, clear, points, shop, tier, feed, fonts, follows, bounty, vote, sound, twitch, debug, pause, resume, reconnect");
                        break;
                }
            }
            catch (Exception e)
            {
                Reply(args, "ae failed: " + e.Message);
                AllfathersEyePlugin.Log.LogError("Console command failed: " + e);
            }
        }

        // ------------------------------------------------------------------ //

        private static void Status(Terminal.ConsoleEventArgs args)
        {
            AllfathersEyePlugin plugin = AllfathersEyePlugin.Instance;
            // Every later line dereferences `plugin`, so a missing instance ends the report here.
            if (plugin == null) { Reply(args, "Plugin instance is gone."); return; }

            NameAssigner assigner = plugin.Assigner;
            Twitch.TwitchChatClient client = plugin.Client;
            // An empty normalized channel means no Twitch connection is expected. The report then
            // says so instead of showing client state.
            string channel = ModConfig.NormalizedChannel;

            Reply(args, AllfathersEyePlugin.ModName + " " + AllfathersEyePlugin.ModVersion
                + " | enabled: " + ModConfig.Enabled.Value
                + " | assignment: " + (assigner.Paused ? "PAUSED" : "running")
                + " | feed: " + (ModConfig.FeedEnabled.Value ? "on" : "off") + "/" + ModConfig.FeedScopeSetting.Value
                + (ModConfig.FeedPreview.Value ? " (PREVIEW)" : ""));

            if (channel.Length == 0)
            {
                Reply(args, "Channel: (none) - display only, no Twitch connection.");
            }
            else
            {
                // `client` may still be null when a channel is set; it is then reported as "not
                // started" with zero messages received.
                string conn = client == null ? "not started" : client.State.ToString();
                string auth = client != null && client.IsAuthenticated ? "signed in, can write" : "anonymous, read only";
                long received = client == null ? 0 : client.MessagesReceived;
                Reply(args, "Channel: #" + channel + " | connection: " + conn + " (" + auth + ") | messages received: " + received);
            }

            Reply(args, "Twitch account: " + (plugin != null && plugin.Auth != null ? plugin.Auth.State + (plugin.Auth.Login.Length > 0 ? " (" + plugin.Auth.Login + ")" : "") : "unknown"));
            Reply(args, "Feed RPC: " + (plugin.Network != null && plugin.Network.IsRegistered
                ? "registered (events go to all players)"
                : "not registered (events stay local)"));

            Reply(args, "Trigger: " + ModConfig.Trigger.Value
                + " | radius: " + ModConfig.Radius.Value.ToString("0") + "m"
                + " | names in use nearby: " + NameStore.TrackedCount
                + " | remembered: " + NameStore.RememberedCount
                + " | queued: " + assigner.QueueCount);

            // The waiting list is printed only when something is queued, with names joined by ", "
            // in the order `QueuedNames` yields them.
            if (assigner.QueueCount > 0)
            {
                var sb = new System.Text.StringBuilder("Waiting: ");
                bool first = true;
                foreach (string n in assigner.QueuedNames)
                {
                    if (!first) sb.Append(", ");
                    sb.Append(n);
                    first = false;
                }
                Reply(args, sb.ToString());
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Reply(args, "No local player - assignment is idle.");
                return;
            }

            // `CollectInRange` may return players, the local one included. The "in radius" figure
            // counts them, while "free" counts only those that `NameAssigner.IsEligible` accepts.
            CollectInRange(player);
            int eligible = 0;
            for (int i = 0; i < Scratch.Count; i++)
                if (NameAssigner.IsEligible(Scratch[i])) eligible++;
            Reply(args, "Creatures in radius: " + Scratch.Count + ", free for a name: " + eligible);
            // Emptied after counting, as every `Scratch` user must do.
            Scratch.Clear();
        }

        /// <summary>Gives the nearest free creature a name right now, bypassing chat.</summary>
        private static void Test(Terminal.ConsoleEventArgs args)
        {
            Player player = Player.m_localPlayer;
            if (player == null) { Reply(args, "Not in a world."); return; }

            // With no name argument the test name "TestViewer" is used. A given name must pass
            // `NameSanitizer.TryClean`, and only the cleaned form is used from then on.
            string wanted = args.Length > 2 ? Arg(args, 2) : "TestViewer";
            if (!NameSanitizer.TryClean(wanted, out string cleaned))
            {
                Reply(args, "'" + wanted + "' is not a usable name (allowed: letters, digits, underscore).");
                return;
            }

            // A name already carried by a loaded creature is refused, so one name never sits on
            // two creatures through this path.
            Character already = NameStore.FindHolder(cleaned);
            if (already != null)
            {
                Reply(args, cleaned + " is already on " + NameAssigner.DescribeCreature(already) + ".");
                return;
            }

            // Picks the closest creature that `IsEligible` accepts within the configured radius;
            // see `FindNearestEligible`.
            Character target = FindNearestEligible(player);
            if (target == null)
            {
                Reply(args, "No free creature within " + ModConfig.Radius.Value.ToString("0") + "m. Run 'ae nearby' to see why.");
                return;
            }

            // `TryAssign` can still refuse the creature found above. Its reason is passed straight
            // to the console.
            if (NameStore.TryAssign(target, cleaned, ModConfig.NormalizedChannel, out string reason))
                Reply(args, "Assigned " + cleaned + " to " + NameAssigner.DescribeCreature(target) + ".");
            else
                Reply(args, "Could not assign " + cleaned + ": " + reason);
        }

        /// <summary>
        /// Feeds a synthetic chat message from the given login into the plugin's chat
        /// dispatch, with nothing on the wire. The message is whatever follows the
        /// login, or empty when nothing does.
        /// </summary>
        private static void Fake(Terminal.ConsoleEventArgs args)
        {
            // Needs at least "ae fake <login>": three arguments counting "ae" and "fake".
            if (args.Length < 3)
            {
                Reply(args, "Usage: ae fake <login> [message]");
                return;
            }

            // The login is lowercased before use, so "Bob" and "bob" inject the same sender.
            string login = Arg(args, 2).ToLowerInvariant();

            string message = "";
            // Each remaining argument is trimmed and joined with a single space. For example, "ae
            // fake Bob !join now" gives login "bob" and message "!join now".
            if (args.Length > 3)
            {
                var sb = new System.Text.StringBuilder();
                for (int i = 3; i < args.Length; i++)
                {
                    if (sb.Length > 0) sb.Append(' ');
                    sb.Append(Arg(args, i));
                }
                message = sb.ToString();
            }

            AllfathersEyePlugin plugin = AllfathersEyePlugin.Instance;
            if (plugin == null) { Reply(args, "Plugin instance is gone."); return; }

            // The login fills both of the first two fields, and the message carries no badges. The
            // channel is the configured one, so it matches what real chat would carry.
            var msg = new Twitch.ChatMessage(
                login, login, ModConfig.NormalizedChannel, message,
                Twitch.ChatBadges.None, null, null, 0);
            // Goes through the same dispatch entry the plugin exposes, so queuing and commands
            // react as they would to a real message. The queue count shown afterwards reflects
            // that.
            plugin.DispatchChatMessage(msg);

            Reply(args, "Injected chat message from " + login + (message.Length > 0 ? ": " + message : " (empty)")
                + ". Queued: " + plugin.Assigner.QueueCount);
        }

        /// <summary>"ae points" shows the ledger; with a login it shows or sets one balance.</summary>
        private static void PointsCommand(Terminal.ConsoleEventArgs args)
        {
            AllfathersEyePlugin plugin = AllfathersEyePlugin.Instance;
            Points.PointService points = plugin != null ? plugin.Points : null;
            // The points service may be absent when the plugin instance is gone; both cases get
            // the same reply.
            if (points == null) { Reply(args, "The points service is not running."); return; }

            // With no loaded channel there is no ledger to read or change, so every form of the
            // command stops here.
            if (points.LoadedChannel.Length == 0)
            {
                Reply(args, "No channel is loaded, so there is no ledger. Set a channel or sign in under F1.");
                return;
            }

            // "ae points" alone prints settings, any sign-in problem and the top earners, not a
            // single balance.
            if (args.Length <= 2)
            {
                Reply(args, "Points for " + points.LoadedChannel
                    + " | enabled " + ModConfig.PointsEnabled.Value
                    + " | only when live " + ModConfig.OnlyWhenLive.Value
                    + " | " + points.ViewerCount + " viewer(s)");
                Reply(args, "Earning: " + ModConfig.PresencePoints.Value + " VP / " + ModConfig.PresenceIntervalMinutes.Value
                    + " min present, " + ModConfig.ChatBonusPoints.Value + " VP / " + ModConfig.ChatBonusCooldownMinutes.Value + " min for writing");
                if (points.NeedsReconnectForLurkers)
                    Reply(args, "Lurkers cannot be seen: this sign-in predates that permission. Disconnect and connect again under F1 -> 2 - Twitch.");
                string lastError = points.LastError;
                if (lastError.Length > 0) Reply(args, "Last Twitch problem: " + lastError);
                ListTopViewers(args, points);
                return;
            }

            // The login is used as typed, without lowercasing. Case handling is left to the points
            // service.
            string login = Arg(args, 2);
            if (args.Length <= 3)
            {
                Reply(args, login + ": " + points.Balance(login) + " VP");
                return;
            }

            // A third argument that is not an integer changes nothing, so a typo cannot alter a
            // balance.
            if (!int.TryParse(Arg(args, 3), out int amount))
            {
                Reply(args, "'" + Arg(args, 3) + "' is not a number. Use: ae points <login> [amount]");
                return;
            }

            // Zero or more grants that many points; a negative amount revokes its absolute value.
            // For example, "ae points bob -50" revokes 50 from bob. Either way `now` receives the
            // resulting balance.
            int now;
            if (amount >= 0) now = points.Ledger.Grant(login, amount, DateTime.UtcNow);
            else points.Ledger.Revoke(login, -amount, out now);
            // Saved at once instead of waiting for the service's own save, so a manual change is
            // written right away.
            points.SaveNow();
            Reply(args, login + ": " + now + " VP");
        }

        /// <summary>
        /// Lists at most ten accounts with a positive balance, highest first; zero balances are
        /// left out entirely.
        /// </summary>
        private static void ListTopViewers(Terminal.ConsoleEventArgs args, Points.PointService points)
        {
            var all = new List<Points.ViewerAccount>();
            foreach (Points.ViewerAccount account in points.Ledger.Accounts)
                if (account.Points > 0) all.Add(account);
            if (all.Count == 0) { Reply(args, "Nobody has earned anything yet."); return; }

            // Sorted by points in descending order. `List.Sort` is not stable, so accounts with
            // equal points come out in no fixed order.
            all.Sort((a, b) => b.Points.CompareTo(a.Points));
            // With 14 earners, ten are shown and the line below reports "... and 4 more".
            int shown = Math.Min(10, all.Count);
            for (int i = 0; i < shown; i++)
                Reply(args, "  " + all[i].Login + ": " + all[i].Points + " VP");
            if (all.Count > shown)
                Reply(args, "  ... and " + (all.Count - shown) + " more");
        }

        /// <summary>
        /// The engine without the buyer: "ae shop" lists every action and whether it is
        /// ready, "ae shop &lt;command&gt;" runs one without charging points, and
        /// "ae shop verify" checks the catalog and lists the raids this world qualifies for.
        /// </summary>
        private static void ShopCommand(Terminal.ConsoleEventArgs args)
        {
            // Empty when no argument is given, which selects the listing below.
            string word = Arg(args, 2).ToLowerInvariant();

            if (word == "verify")
            {
                // `ActionRunner.Verify` writes its own lines through the callback, so its output
                // appears in the console as it is produced.
                Shop.ActionRunner.Verify(line => Reply(args, line));

                // The raid list needs the world's event system, which exists only while a world is
                // loaded. Without it the catalog check alone is printed.
                if (RandEventSystem.instance != null)
                {
                    Reply(args, "Raids this world qualifies for:");
                    // Players are gathered around the local player, or around the world origin
                    // when there is none.
                    Shop.RaidPicker.Describe(RandEventSystem.instance,
                        Shop.RaidPicker.PlayersNear(Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero),
                        line => Reply(args, line));
                }
                return;
            }

            // Listing mode: global settings and spawn caps first, then one line per catalog
            // action.
            if (word.Length == 0)
            {
                Reply(args, "Shop: " + (ModConfig.ShopEnabled.Value ? "on" : "off")
                    + " | world tier " + Shop.BossProgress.Current
                    + (Shop.BossProgress.Override != null ? " (forced by 'ae tier')" : "")
                    + " | viewer " + ModConfig.ViewerCooldownSeconds.Value + "s"
                    + " / action " + ModConfig.ActionCooldownSeconds.Value + "s"
                    + " / mischief " + ModConfig.MischiefCooldownSeconds.Value + "s");
                // The two counts cover creatures spawned by the shop that are still alive. They
                // are printed against their configured caps.
                Shop.SpawnRegistry.Count(out int hostile, out int harmless);
                Reply(args, "Alive from the shop: " + hostile + "/" + ModConfig.MaxHostileSpawns.Value + " hostile, "
                    + harmless + "/" + ModConfig.MaxHarmlessSpawns.Value + " harmless");
                Shop.BossTier tier = Shop.BossProgress.Current;
                // Each action is "off" if disabled in config, else "locked" while the current tier
                // is below its unlock tier, else "ready". The tier check therefore never hides a
                // disabled action.
                foreach (Shop.ActionDefinition a in Shop.ShopCatalog.Actions)
                {
                    string state;
                    if (!ModConfig.ShopActionEnabled(a)) state = "off";
                    else if (tier < a.UnlockedAt) state = "locked until " + a.UnlockedAt;
                    else state = "ready";
                    // The command is padded to 11 characters and the price right-aligned in 5, so
                    // the list reads as columns in the console.
                    Reply(args, "  " + Shop.ShopCatalog.PrimaryCommand(a).PadRight(11)
                        + ModConfig.ShopPrice(a).ToString().PadLeft(5) + " VP  " + a.Category + "  " + state);
                }
                Reply(args, "Run one with 'ae shop <command>', e.g. ae shop !wood");
                return;
            }

            // A leading "!" is added when missing, so "wood" and "!wood" find the same action.
            Shop.ActionDefinition action = Shop.ShopCatalog.Match(word.StartsWith("!") ? word : "!" + word);
            if (action == null) { Reply(args, "No shop action matches '" + word + "'. Try 'ae shop' for the list."); return; }

            // Runs with the configured amount for that action, and no points are charged. Failure
            // text goes to `failure` and is reported as the refund chat would have given.
            bool ok = Shop.ActionRunner.Run(action, ModConfig.ShopAmount(action), line => Reply(args, line),
                out string failure, default);
            Reply(args, ok ? "Ran " + action.Id + ". No points were charged." : "Failed: " + failure + " - in chat this would have been refunded.");
        }

        private static void TierCommand(Terminal.ConsoleEventArgs args)
        {
            // Without an argument it only reports the tier and whether an override is in force.
            if (args.Length <= 2)
            {
                Reply(args, "World tier: " + Shop.BossProgress.Current
                    + (Shop.BossProgress.Override != null ? " (forced; 'ae tier off' to read the world again)" : " (from the world)"));
                return;
            }

            string word = Arg(args, 2).ToLowerInvariant();
            // "off" and "auto" both drop the override, so the tier is read from the world again.
            if (word == "off" || word == "auto")
            {
                Shop.BossProgress.Override = null;
                Reply(args, "Reading the world again. Tier: " + Shop.BossProgress.Current);
                return;
            }

            // Only whole numbers 0 to 5 are accepted; anything else leaves the current override as
            // it was.
            if (!int.TryParse(word, out int n) || n < 0 || n > 5)
            {
                Reply(args, "Use a number from 0 (nothing beaten) to 5 (Yagluth), or 'off'.");
                return;
            }

            // The cast relies on `BossTier` values 0 to 5 matching the numbers accepted above.
            // Only `BossProgress.Override` is set.
            Shop.BossProgress.Override = (Shop.BossTier)n;
            Reply(args, "Pretending the world is at tier " + Shop.BossProgress.Override + ". The world itself is untouched.");
        }

        /// <summary>
        /// "ae sound" plays the naming sound effects on the creature nearest the player
        /// and reports what was played.
        /// </summary>
        private static void TestSound(Terminal.ConsoleEventArgs args)
        {
            Player player = Player.m_localPlayer;
            if (player == null) { Reply(args, "Not in a world."); return; }

            // Unlike `Test`, the search here takes any living non-player creature, named or not,
            // not just those eligible for a name.
            CollectInRange(player);

            Vector3 at = player.transform.position;
            Character nearest = null;
            float best = float.MaxValue;
            for (int i = 0; i < Scratch.Count; i++)
            {
                Character c = Scratch[i];
                if (c == null || c.IsPlayer() || c.IsDead()) continue;
                // A true distance, not a squared one, because the value is printed in metres.
                float d = Vector3.Distance(at, c.transform.position);
                if (d < best) { best = d; nearest = c; }
            }
            // Cleared before the sound call; only the local `nearest` reference is kept.
            Scratch.Clear();

            if (nearest == null) { Reply(args, "No creature within " + ModConfig.Radius.Value.ToString("0") + "m."); return; }

            Reply(args, "Nearest: " + NameAssigner.DescribeCreature(nearest) + " at " + best.ToString("0") + "m");
            Reply(args, "SoundOnAssign: " + ModConfig.SoundOnAssign.Value
                + " | min gap " + ModConfig.SoundMinGapSeconds.Value.ToString("0.0") + "s");

            // `Attempt` reports each step through the callback and returns how many effects it
            // played, so zero means every reason was already printed above.
            int played = CreatureSound.Attempt(nearest, line => Reply(args, line));
            Reply(args, played > 0
                ? "Played " + played + " effect(s). If you heard nothing, the game's own sound settings are the next place to look."
                : "Nothing was played - the lines above say why.");
        }

        private static void Nearby(Terminal.ConsoleEventArgs args)
        {
            Player player = Player.m_localPlayer;
            if (player == null) { Reply(args, "Not in a world."); return; }

            CollectInRange(player);
            // An empty result returns without clearing, which is harmless because nothing was
            // added.
            if (Scratch.Count == 0) { Reply(args, "Nothing within " + ModConfig.Radius.Value.ToString("0") + "m."); return; }

            Reply(args, "Creatures within " + ModConfig.Radius.Value.ToString("0") + "m:");
            Vector3 at = player.transform.position;
            int shown = 0;
            // Shows at most 30 creatures. Players are skipped and do not count toward the 30.
            for (int i = 0; i < Scratch.Count && shown < 30; i++)
            {
                Character c = Scratch[i];
                if (c == null || c.IsPlayer()) continue;
                shown++;

                float d = Vector3.Distance(at, c.transform.position);
                // The ownership flags read the creature's network view: "no-zdo" when it is
                // missing or invalid, otherwise "mine", "unowned" or "other-owner".
                ZNetView nv = c.m_nview;
                string flags = " " + CreatureTraits.Describe(c);
                if (c.IsDead()) flags += " dead";
                if (nv == null || !nv.IsValid()) flags += " no-zdo";
                else if (nv.IsOwner()) flags += " mine";
                else if (!nv.HasOwner()) flags += " unowned";
                else flags += " other-owner";

                // A named creature shows its viewer, plus "@channel" when a channel is stored with
                // the name.
                string named = NameStore.GetViewer(c);
                if (named.Length > 0)
                {
                    string chan = NameStore.GetChannel(c);
                    flags += " name=" + named + (chan.Length > 0 ? "@" + chan : "");
                }

                // "FREE" uses the same `IsEligible` test that `Test` uses to pick a target.
                flags += NameAssigner.IsEligible(c) ? " FREE" : " skip";
                Reply(args, "  " + Utils.GetPrefabName(c.gameObject) + " " + d.ToString("0.0") + "m" + flags);
            }
            // Players are in range too but never listed, so they are not counted as more.
            int more = -shown;
            // With 45 non-player creatures in range, `shown` is 30, so `more` ends at 15.
            foreach (Character c in Scratch) { if (c != null && !c.IsPlayer()) more++; }
            if (more > 0)
                Reply(args, "  ... and " + more + " more");
            // Emptied only after the "more" count, which needs the full list.
            Scratch.Clear();
        }

        /// <summary>
        /// "ae records" works the chronicle stone by hand: open the board without
        /// touching anything, put up invented viewers to judge the backdrop,
        /// or read back what the stone will say to the next player who reads it.
        /// </summary>
        private static void Records(Terminal.ConsoleEventArgs args)
        {
            AllfathersEyePlugin plugin = AllfathersEyePlugin.Instance;
            // `Board` and `Records` are both needed by some subcommand, so a missing one stops all
            // of them.
            if (plugin == null || plugin.Board == null || plugin.Records == null)
            {
                Reply(args, "Plugin instance is gone.");
                return;
            }

            // "ae records" alone behaves as "ae records show".
            string word = args.Length > 2 ? Arg(args, 2).ToLowerInvariant() : "show";
            switch (word)
            {
                case "show":
                {
                    AllfathersEye.Records.HallOfFame hall = plugin.Records.Hall;
                    // Opened at the world origin with `anchored: false`, so no stone or place is
                    // needed.
                    plugin.Board.Open(Vector3.zero, anchored: false);
                    Reply(args, "Hall of fame for #" + plugin.Records.Channel + ": "
                        + hall.Count + " viewer(s), " + hall.Living + " on the clock right now.");
                    return;
                }
                case "demo":
                {
                    // A missing, non-numeric or non-positive count falls back to 12 invented
                    // viewers.
                    if (!int.TryParse(Arg(args, 3), out int count) || count <= 0) count = 12;
                    plugin.Board.ShowDemo(count);
                    Reply(args, "Showing " + count + " invented viewers. Nothing is saved. Close it with "
                        + ModConfig.BoardKey.Value.ToString() + " or 'ae records close'.");
                    return;
                }
                case "stone":
                {
                    Reply(args, "Chronicle stone: " + AllfathersEye.Records.ChronicleStonePiece.Describe());
                    return;
                }
                case "sprites":
                {
                    Reply(args, "Panel sprites, best guess first: "
                        + Ui.PanelBackdrop.ListSprites(14));
                    Reply(args, "Put one into 13 - Chronicle / BackgroundSprite to use it.");
                    return;
                }
                case "panel":
                {
                    // Why the panel came out the size it did. "ae records panel" alone
                    // checks ten rows, "ae records panel 20" checks a longer page.
                    if (!int.TryParse(Arg(args, 3), out int count) || count <= 0) count = 10;
                    Reply(args, Ui.PanelBackdrop.DumpPanel(count));
                    return;
                }
                case "clear":
                {
                    // `Clear` empties the hall and `Flush` follows at once.
                    plugin.Records.Hall.Clear();
                    plugin.Records.Flush();
                    Reply(args, "The hall of fame is empty again.");
                    return;
                }
                case "close":
                {
                    plugin.Board.Close();
                    Reply(args, "Closed.");
                    return;
                }
                default:
                    Reply(args, "Usage: ae records [show|demo <count>|stone|sprites|panel <count>|close|clear]");
                    return;
            }
        }

        /// <summary>
        /// "ae vote" describes the round that is running, or opens one now. When no
        /// round can open it says why and when the next one is due.
        /// </summary>
        private static void VoteNow(Terminal.ConsoleEventArgs args)
        {
            AllfathersEyePlugin plugin = AllfathersEyePlugin.Instance;
            if (plugin == null || plugin.Vote == null) { Reply(args, "The vote is not running."); return; }

            // A non-empty description means a round is already running, and no new one is started.
            string running = plugin.Vote.Describe();
            if (running.Length > 0)
            {
                Reply(args, running);
                Reply(args, "Turn on 'ae debug on' to see each vote as it is read.");
                return;
            }

            // `StartNow` returns an empty string when it opened a round and a reason otherwise.
            string why = plugin.Vote.StartNow();
            if (why.Length > 0)
            {
                Reply(args, why);
                float next = plugin.Vote.MinutesUntilNext;
                // A negative value is taken as no known time for the next round, so no estimate is
                // printed.
                if (next >= 0f)
                    Reply(args, "Next round in about " + Mathf.CeilToInt(next) + " min.");
                return;
            }

            Reply(args, "Round open for " + ModConfig.VoteSeconds.Value + " seconds. Chat writes A, B or C.");
        }

        private static void BountyState(Terminal.ConsoleEventArgs args)
        {
            AllfathersEyePlugin plugin = AllfathersEyePlugin.Instance;
            if (plugin == null || plugin.Points == null) { Reply(args, "Points are not running."); return; }

            // With no argument or an unknown word, the current bounty settings are reported.
            string word = args.Length > 2 ? Arg(args, 2).ToLowerInvariant() : "";
            if (word == "reset")
            {
                string login = Arg(args, 3);
                if (login.Length == 0) { Reply(args, "Usage: ae bounty reset <login>"); return; }
                // Clears that login's cooldown, so its next bounty can be paid.
                plugin.Points.Bounty.Forget(login);
                Reply(args, "'" + login + "' may collect the bounty again.");
                return;
            }

            if (word == "test")
            {
                // Answers "does the reward work at all?" without making anyone die,
                // making a creature, or waiting on a stranger. It goes through the one
                // path a death uses, so the cooldown and the broadcaster are the real ones.
                string login = Arg(args, 3);
                if (login.Length == 0) { Reply(args, "Usage: ae bounty test <login>"); return; }

                // Payment is detected by comparing balances before and after the credit call. A
                // zero difference covers every refusal reason, which is why the reply lists them
                // all.
                int before = plugin.Points.Balance(login);
                plugin.Points.CreditBounty(login, ModConfig.NormalizedChannel);
                int after = plugin.Points.Balance(login);

                if (after > before)
                    Reply(args, "Paid " + (after - before) + " to '" + login + "', now at " + after + ".");
                else
                    Reply(args, "Nothing paid. Either the bounty is off, '" + login
                        + "' is still cooling down ('ae bounty reset " + login + "'), "
                        + "or that login is the broadcaster and BroadcasterEarns is off.");
                Reply(args, "This skips working out who killed you. For that, let a named creature do it.");
                return;
            }

            // The bounty counts as off when disabled or when its points are zero or less.
            if (!ModConfig.BountyEnabled.Value || ModConfig.BountyPoints.Value <= 0)
            {
                Reply(args, "Bounty: off. Turn on 7 - Points -> BountyEnabled, and set BountyPoints above 0.");
                return;
            }

            Reply(args, "Bounty: " + ModConfig.BountyPoints.Value + " points, "
                + ModConfig.BountyCooldownMinutes.Value + " min cooldown per viewer, "
                + plugin.Points.Bounty.Tracked + " viewer(s) currently cooling down.");
            if (!ModConfig.BroadcasterEarns.Value)
                Reply(args, "Note: BroadcasterEarns is off, so your own account can never collect. Test with a second account, or turn it on under 7 - Points.");
            Reply(args, "Paid to the viewer whose name the creature carries, or to whoever bought it. 'ae bounty test <login>' pays one without dying, 'ae bounty reset <login>' lets one collect again.");
        }

        /// <summary>
        /// "ae follows" is the offline way to find out what the reward actually needs:
        /// it shows whether the scope is held, whether anyone holds one, and who is
        /// being paid. "ae follows reset <login>" lets one viewer count again.
        /// </summary>
        private static void Follows(Terminal.ConsoleEventArgs args)
        {
            AllfathersEyePlugin plugin = AllfathersEyePlugin.Instance;
            if (plugin == null || plugin.Points == null) { Reply(args, "Points are not running."); return; }

            string word = args.Length > 2 ? Arg(args, 2).ToLowerInvariant() : "";

            if (word == "reset")
            {
                string login = Arg(args, 3);
                if (login.Length == 0) { Reply(args, "Usage: ae follows reset <login>"); return; }
                // `ForgetFollow` returns whether the login had been counted, and the reply uses
                // that to tell a reset from a no-op.
                Reply(args, plugin.Points.ForgetFollow(login)
                    ? "'" + login + "' may count as a new follower again. Unfollow and follow to test."
                    : "'" + login + "' has not been counted as a follower yet - nothing to reset.");
                return;
            }

            // Describes the current state first. The poll below only starts a fetch, so its
            // results show on the next run.
            Reply(args, plugin.Points.DescribeFollows());
            plugin.Points.PollFollowsNow();
            Reply(args, "Fetching the follower list now. Run 'ae follows' again in a few seconds. 'ae follows reset <login>' lets one viewer count again.");
        }

        /// <summary>
        /// "ae claims" lists which viewer is held by which channel, as the claim book
        /// has it. Only the host keeps that book.
        /// </summary>
        private static void Claims(Terminal.ConsoleEventArgs args)
        {
            AllfathersEyePlugin plugin = AllfathersEyePlugin.Instance;
            if (plugin == null || plugin.Assigner == null) { Reply(args, "Plugin instance is gone."); return; }

            var entries = new List<Naming.ClaimBook.Entry>();
            // `CopyClaims` fills `entries` and returns false on a machine that does not keep the
            // claim book.
            if (!plugin.Assigner.Registry.CopyClaims(entries))
            {
                Reply(args, "Only the host keeps the claim book. Run this where the world is hosted.");
                return;
            }

            if (entries.Count == 0)
            {
                Reply(args, "The claim book is empty - no viewer is held by any channel.");
                return;
            }

            // Sorted by channel, then by viewer, so one channel's viewers appear together.
            entries.Sort(CompareClaims);
            Reply(args, "Claim book: " + entries.Count + " viewer(s) held.");
            for (int i = 0; i < entries.Count; i++)
            {
                Naming.ClaimBook.Entry e = entries[i];
                Reply(args, "  " + e.Viewer + " -> #" + e.Channel
                    + (e.ChannelLive ? " (live)" : " (quiet)") + " on " + e.Identity);
            }
        }

        /// <summary>
        /// Both keys compare with case ignored. For example, ("Alpha", "zed") and ("alpha", "Bob")
        /// tie on channel, and then "Bob" sorts before "zed".
        /// </summary>
        private static int CompareClaims(Naming.ClaimBook.Entry a, Naming.ClaimBook.Entry b)
        {
            int c = string.Compare(a.Channel, b.Channel, StringComparison.OrdinalIgnoreCase);
            if (c != 0) return c;
            return string.Compare(a.Viewer, b.Viewer, StringComparison.OrdinalIgnoreCase);
        }

        private static void Clear(Terminal.ConsoleEventArgs args)
        {
            Player player = Player.m_localPlayer;
            if (player == null) { Reply(args, "Not in a world."); return; }

            // No argument means "all". Since "all" is matched with case ignored, a viewer named
            // "all" cannot be cleared by name here.
            string target = args.Length > 2 ? Arg(args, 2) : "all";

            if (!string.Equals(target, "all", StringComparison.OrdinalIgnoreCase))
            {
                Character holder = NameStore.FindHolder(target);
                if (holder == null) { Reply(args, "No loaded creature carries the name " + target + "."); return; }
                // The id is read before clearing. `ForgetIfHolder` then runs only after `TryClear`
                // succeeded, and only with this creature's id.
                ZDOID clearedId = holder.m_nview.GetZDO().m_uid;
                // `forget: false` leaves the remembered name to `ForgetIfHolder` on the next line.
                bool clearedOne = NameStore.TryClear(holder, forget: false);
                if (clearedOne) NameStore.ForgetIfHolder(target, clearedId);
                Reply(args, clearedOne
                    ? "Cleared " + target + " from " + NameAssigner.DescribeCreature(holder) + "."
                    : "Could not clear " + target + " (not ours to write).");
                return;
            }

            AllfathersEyePlugin plugin = AllfathersEyePlugin.Instance;
            if (plugin == null) { Reply(args, "Plugin instance is gone."); return; }

            // `ResetCreatures` returns how many names were cleared. Through `refused` it reports
            // how many could not be written.
            int cleared = plugin.ResetCreatures(out int refused);
            Reply(args, "Cleared " + cleared + " name(s) from every loaded creature"
                + (refused > 0 ? ", " + refused + " refused (owned by another player)" : "")
                + ". Everyone may be given a new one.");
        }

        private static void PlayFeedDemo(Terminal.ConsoleEventArgs args)
        {
            AllfathersEyePlugin plugin = AllfathersEyePlugin.Instance;
            if (plugin == null || plugin.Feed == null) { Reply(args, "Plugin instance is gone."); return; }

            // The sequence plays whether or not the feed is enabled; the reply only warns when it
            // is off.
            plugin.Feed.PlayTestSequence();
            Reply(args, ModConfig.FeedEnabled.Value
                ? "Playing the feed test sequence."
                : "Playing the feed test sequence, but Feed/Enabled is off so nothing will show.");
        }

        private static void ListFonts(Terminal.ConsoleEventArgs args)
        {
            Font[] fonts = Feed.EventFeed.AvailableFonts();
            if (fonts.Length == 0)
            {
                Reply(args, "No usable UnityEngine.Font is loaded; the feed uses the built-in font.");
                return;
            }

            Reply(args, fonts.Length + " font(s) available for Feed/GameFontName:");
            // At most 40 names are listed; with 55 fonts the last line reads "... and 15 more".
            for (int i = 0; i < fonts.Length && i < 40; i++)
                Reply(args, "  " + fonts[i].name);
            if (fonts.Length > 40) Reply(args, "  ... and " + (fonts.Length - 40) + " more");
        }

        private static void TwitchAccount(Terminal.ConsoleEventArgs args)
        {
            AllfathersEyePlugin plugin = AllfathersEyePlugin.Instance;
            if (plugin == null || plugin.Auth == null) { Reply(args, "Plugin instance is gone."); return; }

            Twitch.TwitchAuth auth = plugin.Auth;
            // A missing or unknown word falls to the status report in the default branch.
            string sub = Arg(args, 2).ToLowerInvariant();
            if (sub.Length == 0) sub = "status";

            switch (sub)
            {
                case "connect":
                    // Connecting while connected is refused, so a running sign-in is not
                    // restarted.
                    if (auth.IsConnected)
                    {
                        Reply(args, "Already connected as " + auth.Login + ". Use 'ae twitch disconnect' first.");
                        return;
                    }
                    // `BeginConnect` only starts the sign-in. Its code is shown in the F1 panel
                    // and never echoed here.
                    auth.BeginConnect();
                    Reply(args, "Starting Twitch sign-in. Open F1 -> 2 - Twitch to see the code.");
                    Reply(args, "The code is shown there only, never here: the console can be on stream.");
                    return;

                case "disconnect":
                    auth.Disconnect();
                    Reply(args, "Disconnecting and revoking the token.");
                    return;

                default:
                    Reply(args, "Twitch account: " + auth.State + (auth.Login.Length > 0 ? " (" + auth.Login + ")" : ""));
                    if (auth.StatusDetail.Length > 0) Reply(args, "  " + auth.StatusDetail);

                    if (auth.State == Twitch.AuthState.WaitingForUser)
                        Reply(args, "  Open F1 -> 2 - Twitch for the code.");
                    Reply(args, auth.IsConnected
                        ? "  Chat is read as " + auth.Login + "."
                        : "  Chat is read anonymously, which is all the naming needs.");
                    return;
            }
        }

        /// <summary>
        /// "ae raven" shows the herald's state; with a kind it announces an invented
        /// channel event of that kind, so the announcement can be seen without one.
        /// </summary>
        private static void RavenCommand(Terminal.ConsoleEventArgs args)
        {
            string word = Arg(args, 2).ToLowerInvariant();
            if (word.Length == 0 || word == "status")
            {
                Reply(args, RavenHerald.Describe());
                return;
            }

            // The parse result is ignored. A missing or non-numeric amount leaves `amount` at 0,
            // and the kinds below replace that with a default.
            int.TryParse(Arg(args, 3), out int amount);

            Twitch.ChannelEventKind kind;
            switch (word)
            {
                case "sub":
                    kind = Twitch.ChannelEventKind.Subscription;
                    break;
                case "resub":
                    kind = Twitch.ChannelEventKind.Resubscription;
                    // Defaults are used only when no positive amount was given: 13 for a resub, 20
                    // for gifts, 42 for a raid, the minimum bits for a cheer. "sub" and "follow"
                    // keep whatever was parsed.
                    if (amount <= 0) amount = 13;
                    break;
                case "gift":
                    kind = Twitch.ChannelEventKind.GiftSubscription;
                    // "gift" always means one gift, whatever amount was typed.
                    amount = 1;
                    break;
                case "gifts":
                    kind = Twitch.ChannelEventKind.GiftSubscription;
                    if (amount <= 0) amount = 20;
                    break;
                case "raid":
                    kind = Twitch.ChannelEventKind.Raid;
                    if (amount <= 0) amount = 42;
                    break;
                case "cheer":
                    kind = Twitch.ChannelEventKind.Cheer;
                    if (amount <= 0) amount = ModConfig.RavenMinimumBits.Value;
                    break;
                case "follow":
                    kind = Twitch.ChannelEventKind.Follow;
                    break;
                default:
                    Reply(args, "Usage: ae raven <sub|resub|gift|gifts|raid|cheer|follow> [amount]");
                    return;
            }

            // Checked after the kind is parsed, so a bad kind is reported even outside a world.
            if (Player.m_localPlayer == null)
            {
                Reply(args, "Not in a world - the raven needs somewhere to land.");
                return;
            }

            // The event comes from the configured channel's own name, or from "TestViewer" when no
            // channel is set.
            string login = ModConfig.NormalizedChannel.Length > 0 ? ModConfig.NormalizedChannel : "TestViewer";
            var ev = new Twitch.ChannelEvent(kind, login, login, ModConfig.NormalizedChannel, amount, null, 1);
            // When `Announce` refuses, the checks below try to name the likely reason.
            if (RavenHerald.Announce(ev))
            {
                Reply(args, "Hugin has it: " + ev + ". Anything already waiting goes first, one every "
                    + ModConfig.RavenGapSeconds.Value + "s.");
                return;
            }

            if (!ModConfig.RavenEnabled.Value)
            {
                Reply(args, "12 - Hugin / Enabled is off.");
                return;
            }

            // Reached only when an explicit amount below the minimum was given, since the default
            // cheer amount is the minimum itself.
            if (kind == Twitch.ChannelEventKind.Cheer && amount < ModConfig.RavenMinimumBits.Value)
            {
                Reply(args, amount + " bits is below MinimumBits (" + ModConfig.RavenMinimumBits.Value + ").");
                return;
            }

            // The fallback reply for any refusal the two checks above do not explain.
            Reply(args, "Refused: the switch for this kind is off in 12 - Hugin.");
        }

        private static void ToggleDebug(Terminal.ConsoleEventArgs args)
        {
            if (args.Length > 2)
            {
                string v = Arg(args, 2).ToLowerInvariant();
                // Only "on", "true" or "1" turn logging on; any other word turns it off.
                ModConfig.DebugLogging = v == "on" || v == "true" || v == "1";
            }
            else
            {
                // With no argument the current setting is flipped.
                ModConfig.DebugLogging = !ModConfig.DebugLogging;
            }
            Reply(args, "Verbose logging " + (ModConfig.DebugLogging ? "ON" : "off") + ". Resets when the game restarts.");
        }

        private static void SetPaused(Terminal.ConsoleEventArgs args, bool paused)
        {
            AllfathersEyePlugin plugin = AllfathersEyePlugin.Instance;
            // Returns without a reply when the plugin instance is gone.
            if (plugin == null) return;
            plugin.Assigner.Paused = paused;
            Reply(args, "Name assignment " + (paused ? "paused" : "resumed") + ".");
        }

        private static void Reconnect(Terminal.ConsoleEventArgs args)
        {
            // With no channel there is nothing to reconnect to, so no request is made.
            if (ModConfig.NormalizedChannel.Length == 0) { Reply(args, "No channel configured, nothing to reconnect."); return; }
            AllfathersEyePlugin plugin = AllfathersEyePlugin.Instance;
            if (plugin == null) { Reply(args, "Plugin instance is gone."); return; }
            plugin.RequestReconnect();
            Reply(args, "Reconnecting to #" + ModConfig.NormalizedChannel + ".");
        }

        // ------------------------------------------------------------------ //

        private static string Arg(Terminal.ConsoleEventArgs args, int index)
        {
            // Returns "" for a missing args object, a missing index or a null entry, and trims
            // otherwise. Callers can then lowercase and test `.Length` without null checks.
            if (args == null || args.Length <= index) return "";
            string value = args[index];
            return value != null ? value.Trim() : "";
        }

        private static void CollectInRange(Player player)
        {
            // Cleared first so no characters from an earlier call are mixed into this one.
            Scratch.Clear();
            Character.GetCharactersInRange(player.transform.position, ModConfig.Radius.Value, Scratch);
        }

        /// <summary>
        /// Returns the closest creature that `IsEligible` accepts, or null when none is in the
        /// configured radius.
        /// </summary>
        private static Character FindNearestEligible(Player player)
        {
            CollectInRange(player);
            Vector3 at = player.transform.position;
            Character best = null;
            float bestSq = float.MaxValue;
            for (int i = 0; i < Scratch.Count; i++)
            {
                Character c = Scratch[i];
                if (!NameAssigner.IsEligible(c)) continue;
                // Squared distances are compared, which gives the same order as true distances
                // without a square root.
                float sq = (c.transform.position - at).sqrMagnitude;
                if (sq < bestSq) { bestSq = sq; best = c; }
            }
            // Cleared before returning; only the chosen reference leaves the method.
            Scratch.Clear();
            return best;
        }

        private static void Reply(Terminal.ConsoleEventArgs args, string text)
        {
            // With no console context the text goes to the plugin log, so a command run that way
            // still leaves its output somewhere.
            if (args != null && args.Context != null) args.Context.AddString(text);
            else AllfathersEyePlugin.Log.LogInfo(text);
        }
    }
}
