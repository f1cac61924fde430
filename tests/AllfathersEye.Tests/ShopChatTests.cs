/*
 * Runs the chat shop, raids, votes and the overlay against a signed-in TwitchRun. Viewers write
 * through 'ae fake' or run.Say, and each step waits for the mod's chat reply with Said before
 * checking balances, inventory or screen text. Said turns every language variant of a text key
 * into one regex and fills in only the chosen placeholders, so the checks don't depend on which
 * variant was picked. Per-action settings are switched by section and key on the plugin's Config;
 * global ones through ModConfig.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.RegularExpressions;
using TwitchStandIn;
using UnityEngine;
using Xunit;

namespace AllfathersEye.Tests
{
    /// <summary>
    /// The shop in chat, raids, votes and the overlay (issue 5, jobs 1, 2, 3, 5 and 6): the streamer signed in to
    /// the stand-in Twitch, viewers writing through 'ae fake' (or the stand-in's chat where a user id matters).
    /// </summary>
    public sealed class ShopChatTests
    {
        private static TwitchRun SignedIn()
        {
            var run = new TwitchRun();
            run.SignIn();
            ModConfig.ChatBonusPoints.Value = 0; // writing in chat earns nothing, so the sums stay the shop's
            return run;
        }

        /// <summary>Waits until the mod said a line matching the pattern in chat; returns it.</summary>
        private static string Said(TwitchRun run, string pattern)
        {
            // Takes the latest matching line; it is re-run after the wait so it returns the line
            // that ended it.
            Func<string> find = () => run.Said.LastOrDefault(l => Regex.IsMatch(l, pattern));
            Assert.True(TwitchRun.Until(() => find() != null), "never said /" + pattern + "/:\n" + string.Join("\n", run.Said) + "\n" + run.Host.Log);
            return find();
        }

        /// <summary>Waits for a line of that text (any variant) with the given placeholder values; the rest may be anything.</summary>
        private static string Said(TwitchRun run, string code, string key, params string[] values)
        {
            // Each variant is regex-escaped first, so its own text matches literally.
            var variants = Texts.VariantsOf(code, key).Select(v =>
            {
                string pattern = Regex.Escape(v);
                // Values come as name/value pairs: ("viewer", "alice") turns the escaped
                // "{viewer}" into "alice"; a trailing odd value is ignored.
                for (int i = 0; i + 1 < values.Length; i += 2) pattern = pattern.Replace(Regex.Escape("{" + values[i] + "}"), Regex.Escape(values[i + 1]));
                // Regex.Escape escapes '{' but not '}', so each unfilled placeholder looks like
                // "\{price}" and becomes ".*".
                return Regex.Replace(pattern, @"\\\{\w+}", ".*");
            });
            // Anchored at the start, so the reply must begin with one of the variants.
            return Said(run, "^(" + string.Join("|", variants) + ")");
        }

        /// <summary>
        /// The Config indexer returns an untyped entry, hence the cast to a bool entry.
        /// </summary>
        private static void Enable(TwitchRun run, string section, string key, bool on)
        {
            ((BepInEx.Configuration.ConfigEntry<bool>)run.Plugin.Config[section, key]).Value = on;
        }

        [Fact]
        public void AViewerBuysOneOfEachKindAndEveryRefusalTakesNothing()
        {
            using (TwitchRun run = SignedIn())
            {
                // Both cooldowns are zeroed so alice can buy several things in a row.
                ModConfig.ViewerCooldownSeconds.Value = 0;
                ModConfig.MischiefCooldownSeconds.Value = 0;
                run.Host.Ae("points alice 1000");
                run.Host.Ae("points bob 10");
                Player player = Player.m_localPlayer;
                Inventory bag = player.GetInventory();
                // Takes 10 health so the heal has something to restore; at full health it fails,
                // as the next test shows.
                player.Damage(new HitData { m_damage = 10f });

                run.Host.Chat("alice", "!wood");
                // 1000 − 50 = 950.
                Said(run, "en", "shop.bought", "viewer", "alice", "action", "Wood", "price", "50", "balance", "950");
                Assert.Equal(20, bag.CountItems("$item_wood"));
                run.Host.Chat("alice", "!heilen");
                // The German command word is answered with the German text.
                Said(run, "de", "shop.bought", "viewer", "alice", "action", "Heilung", "price", "150");
                Assert.Equal(player.GetMaxHealth(), player.GetHealth());
                run.Host.Chat("alice", "!rested");
                Said(run, "en", "shop.bought", "viewer", "alice", "action", "Rested", "price", "100");
                Assert.True(player.GetSEMan().HaveStatusEffect("Rested".GetStableHashCode()));
                run.Host.Chat("alice", "!stones");
                // 950 − 150 (heal) − 100 (rested) − 150 (stones) = 550.
                Said(run, "en", "shop.bought", "viewer", "alice", "price", "150", "balance", "550");
                Assert.True(bag.CountItems("$item_stone") >= 50);
                run.Host.Chat("alice", "!boar");
                // 550 − 75 = 475.
                Said(run, "en", "shop.bought", "viewer", "alice", "price", "75", "balance", "475");
                // Counts the hover lines naming alice as sender, so one purchase must place three
                // boars.
                Assert.Equal(3, Regex.Matches(StandInGame.Hover(), @"Boar \(sent by (<[^>]+>)?alice").Count);
                Assert.Equal(1000 - 50 - 150 - 100 - 150 - 75, run.Balance("alice"));
                Assert.Contains("alice bought Wood", StandInGame.Screen);

                run.Host.Chat("bob", "!food");
                // bob's 10 points are short of the 75 price.
                Said(run, "en", "shop.too_poor", "viewer", "bob", "price", "75", "balance", "10");
                run.Host.Chat("alice", "!wood");
                // The per-viewer and mischief cooldowns are zero, but the action's own one-minute
                // wait still applies.
                Said(run, "en", "shop.cooldown.action", "viewer", "alice", "action", "Wood", "wait", "1 min");
                run.Host.Chat("alice", "!copper");
                Said(run, "en", "shop.locked", "viewer", "alice", "boss", "Eikthyr");
                Enable(run, "9 - Odins Blessing", "food.Enabled", false);
                run.Host.Chat("alice", "!food");
                Said(run, "en", "shop.action_off", "viewer", "alice");
                // A moderator command through the chat path, which carries a real user.
                run.Say("say mia mod !shoppause");
                Said(run, "en", "chat.shop.paused");
                run.Host.Chat("alice", "!wet");
                Said(run, "en", "shop.paused", "viewer", "alice");
                // None of the refusals took points: alice keeps 475 and bob keeps 10.
                Assert.Equal(475, run.Balance("alice"));
                Assert.Equal(10, run.Balance("bob"));
            }
        }

        [Fact]
        public void WrathWaitsForSafetyCapsAndSharedCooldownsHoldAndFailuresAndFreeActionsSettleRight()
        {
            using (TwitchRun run = SignedIn())
            {
                ModConfig.ViewerCooldownSeconds.Value = 0;
                ModConfig.MaxHostileSpawns.Value = 3;
                run.Host.Ae("points alice 1000");
                Player player = Player.m_localPlayer;

                // At full health a heal fails: the points come back.
                run.Host.Chat("alice", "!heal");
                // The failed heal returns its price, so the balance stays at 1000.
                Said(run, "en", "shop.failed", "viewer", "alice", "action", "Healing");
                Assert.Equal(1000, run.Balance("alice"));

                // A free action needs no points, and TrySpend refuses to take nothing.
                ((BepInEx.Configuration.ConfigEntry<int>)run.Plugin.Config["9 - Odins Blessing", "wood.Price"]).Value = 0;
                run.Host.Chat("nils", "!wood");
                Said(run, "en", "shop.bought", "viewer", "nils", "price", "0", "balance", "0");

                run.Host.Chat("alice", "!necks");
                // With the cap at three hostile spawns, the necks are refused.
                Said(run, "en", "shop.too_many", "viewer", "alice", "action", "Necks");
                // A boss 20 m away blocks hostile purchases.
                Character boss = StandInGame.Spawn("Eikthyr", player.transform.position + new Vector3(20f, 0f, 0f));
                run.Host.Chat("alice", "!boar");
                Said(run, "en", "shop.boss_nearby", "viewer", "alice");
                boss.Kill();
                // 70 % of max health taken counts as unsafe for a hostile spawn.
                player.Damage(new HitData { m_damage = player.GetMaxHealth() * 0.7f });
                run.Host.Chat("alice", "!boar");
                Said(run, "en", "shop.unsafe", "viewer", "alice");

                // Loki's Mischief shares one cooldown across the category; other categories do not.
                run.Host.Chat("alice", "!hares");
                Said(run, "en", "shop.bought", "viewer", "alice", "action", "Hares");
                run.Host.Chat("alice", "!chickens");
                // Chickens share Loki's Mischief with the hares, and the mischief cooldown is not
                // zeroed here.
                Said(run, "en", "shop.cooldown.category", "viewer", "alice", "wait", "2 min");
                run.Host.Chat("alice", "!rested");
                Said(run, "en", "shop.bought", "viewer", "alice", "action", "Rested");
                // Only the hares (25) and rested (100) were charged.
                Assert.Equal(1000 - 25 - 100, run.Balance("alice"));
            }
        }

        [Fact]
        public void ShopListsTheCategoriesAndWhatOneSellsLeavingOutWhatIsOff()
        {
            using (TwitchRun run = SignedIn())
            {
                run.Host.Chat("alice", "!shop");
                Said(run, "en", "shop.list.hint", "viewer", "alice", "categories", "Odin's Blessing (!shop blessing), Odin's Wrath (!shop wrath), Loki's Mischief (!shop mischief)");

                Enable(run, "10 - Odins Wrath", "boar.Enabled", false);
                run.Host.Chat("alice", "!shop wrath");
                string wrath = Said(run, "en", "shop.list", "category", "Odin's Wrath");
                Assert.Contains("!necks 50, !greylings 60", wrath);
                Assert.Contains("!raid 500", wrath);
                Assert.DoesNotContain("!boar", wrath);

                Enable(run, "11 - Lokis Mischief", "Enabled", false);
                run.Host.Chat("bob", "!laden");
                string hint = Said(run, "de", "shop.list.hint", "viewer", "bob");
                Assert.Contains("(!laden zorn)", hint);
                Assert.DoesNotContain("schabernack", hint);
            }
        }

        [Fact]
        public void ARaidAsksForItsTargetRunsThroughTheHostAndIsRefundedWhenRefusedOrUnanswered()
        {
            using (TwitchRun run = SignedIn())
            {
                ModConfig.ViewerCooldownSeconds.Value = 0;
                ModConfig.ActionCooldownSeconds.Value = 0;
                ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
                StandInGame.Wait(10.5f); // the world's keys are read at most every ten seconds
                // A second player gives the raid two targets.
                Player ragnar = StandInGame.AddPlayer("Ragnar", new Vector3(40f, 0f, 30f));
                foreach (string viewer in new[] { "alice", "bob", "carol" }) run.Host.Ae("points " + viewer + " 2000");
                // Opens a vote so the test can show a raid answer is not counted as a vote.
                run.Host.Ae("vote");

                run.Host.Chat("alice", "!raid");
                Said(run, "en", "shop.raid.ask", "viewer", "alice", "targets", "A) Ragnar  B) Streamer");
                // Asking for the target charges nothing yet.
                Assert.Equal(2000, run.Balance("alice"));
                run.Host.Chat("alice", "A");
                RandomEvent raid = RandEventSystem.instance.GetCurrentRandomEvent();
                Assert.NotNull(raid);
                // The answer "A" places the raid at Ragnar's position.
                Assert.Equal(ragnar.transform.position, raid.m_pos);
                Said(run, "en", "shop.bought", "viewer", "alice", "action", "Raid", "price", "500", "balance", "1500");
                Assert.Equal(1500, run.Balance("alice"));
                // The letter answered the shop; the vote open at the same time did not count it.
                Assert.Contains("0 voter(s)", run.Host.Ae("vote"));

                run.Host.Chat("bob", "!raid");
                run.Host.Chat("bob", "b");
                Said(run, "en", "shop.cooldown.action", "viewer", "bob", "action", "Raid", "wait", "10 min");
                // bob is refused with the raid's ten-minute wait and keeps his 2000.
                Assert.Equal(2000, run.Balance("bob"));

                // A host that never answers: the points come back once the wait is over.
                ZNet.instance.m_isServer = false;
                run.Host.Chat("carol", "!raid");
                run.Host.Chat("carol", "B");
                Assert.Equal(1500, run.Balance("carol"));
                StandInGame.Wait(9f);
                // After about nine seconds the wait runs out and the price comes back.
                Said(run, "en", "shop.host_silent", "viewer", "carol", "action", "Raid");
                Assert.Equal(2000, run.Balance("carol"));

                // No answer comes through an RPC that was replaced while the request waited: settled at once.
                run.Host.Chat("bob", "!raid");
                run.Host.Chat("bob", "B");
                Assert.Equal(1500, run.Balance("bob"));
                // A fresh ZRoutedRpc with the same id replaces the instance the pending request
                // used; the next frame settles it.
                new ZRoutedRpc(true, ZRoutedRpc.instance.m_id);
                StandInGame.Frame();
                Said(run, "en", "shop.host_silent", "viewer", "bob", "action", "Raid");
                Assert.Equal(2000, run.Balance("bob"));
                // Restores host mode for the rest of the run.
                ZNet.instance.m_isServer = true;
            }
        }

        [Fact]
        public void EveryIntervalChatVotesByLetterThePanelCountsAndTheWinnerRuns()
        {
            using (TwitchRun run = SignedIn())
            {
                Player.m_localPlayer.Damage(new HitData { m_damage = 10f });
                ModConfig.VoteIntervalMinutes.Value = 5;
                // Switching the vote off, running a frame and switching it on restarts the
                // interval from now.
                ModConfig.VoteEnabled.Value = false;
                StandInGame.Frame();
                ModConfig.VoteEnabled.Value = true;
                StandInGame.Wait(299f);
                // At 299 s of the 300 s interval no round has opened yet.
                Assert.DoesNotContain(run.Said, l => l.Contains("30 seconds"));
                StandInGame.Wait(2f);
                string open = Said(run, "en", "vote.open", "seconds", "30");
                Assert.Matches(@"A\) .+  B\) .+  C\) .+", open);

                run.Host.Chat("alice", "A");
                // "!a" counts as A, while "hello" is no vote, so there are three voters.
                run.Host.Chat("bob", "!a");
                run.Host.Chat("carol", "B");
                run.Host.Chat("dora", "hello");
                Assert.Contains("3 voter(s)", run.Host.Ae("vote"));
                // The panel lists each option with its count: A 2, B 1, C 0.
                Assert.Matches(@"A  .+\n2\nB  .+\n1\nC  .+\n0", StandInGame.Screen);

                StandInGame.Wait(31f);
                // After the 30 s round the winner is announced with 2 of 3 votes.
                Said(run, "en", "vote.result", "votes", "2", "total", "3");
                Assert.Contains(Texts.Get("vote.done"), StandInGame.Screen);

                StandInGame.Wait(10f);
                // Ten seconds later 'ae vote' again describes a round open for 30 seconds.
                Assert.Contains("Round open for 30 seconds. Chat writes A, B or C.", run.Host.Ae("vote"));
            }
        }

        [Fact]
        public void TheOverlayGetsCatalogAndBalancesWhileWatchedAndItsPurchasesAreBoughtAndReported()
        {
            using (TwitchRun run = SignedIn())
            {
                var printed = new ConcurrentQueue<string>();
                var backend = new OverlayBackend(run.Twitch.Https, printed.Enqueue);
                // Waits up to 20 for a backend line matching the pattern and returns the latest
                // one.
                Func<string, string> seen = pattern =>
                {
                    Assert.True(TwitchRun.Until(() => printed.Any(l => Regex.IsMatch(l, pattern)), 20), "backend never printed /" + pattern + "/:\n" + string.Join("\n", printed));
                    return printed.Last(l => Regex.IsMatch(l, pattern));
                };
                Assert.True(TwitchRun.Until(() => run.Host.Log.Contains("Overlay backend reached."), 20));
                Assert.Contains("Ready: nobody is looking at the shop", StandInGame.DrawConfig());

                // Simulates a viewer opening the shop, which starts the catalog and balance
                // uploads.
                backend.HandleLine("overlay open");
                seen(@"catalog received, 32 action\(s\): wood 50");
                Assert.Contains("Active: somebody has the shop open", StandInGame.DrawConfig());
                run.Host.Ae("points alice 300");
                run.Say("say alice hello");
                // The balance line keys alice by a number, which the purchase below has to use.
                string id = Regex.Match(seen(@"balances received: \d+ alice=300"), @"(\d+) alice=").Groups[1].Value;

                backend.HandleLine("overlay buy " + id + " wood");
                // The backend is down when the result is due: the result waits for it.
                Assert.True(TwitchRun.Until(() => run.Host.Log.Contains("alice bought wood")));
                // The backend goes down right after the purchase; the 503 shows the result was
                // tried and kept.
                backend.HandleLine("overlay down");
                Assert.True(TwitchRun.Until(() => run.Host.Log.Contains("the backend answered 503"), 20));
                backend.HandleLine("overlay up");
                // Once the backend is back, the result gets through: 300 − 50 = 250 and 20 wood.
                seen(@"purchase p1 done");
                Assert.Equal(250, run.Balance("alice"));
                Assert.Equal(20, Player.m_localPlayer.GetInventory().CountItems("$item_wood"));
                backend.HandleLine("overlay buy " + id + " wood");
                // The second wood purchase is refused with a cooldown of fifty-odd seconds.
                seen(@"purchase p2 refused: cooldown.action, wait 5\ds");
                backend.HandleLine("overlay buy 4242 heal");
                seen(@"purchase p3 refused: unknown_viewer");
                // Refused overlay purchases take nothing.
                Assert.Equal(250, run.Balance("alice"));
            }
        }
    }
}
