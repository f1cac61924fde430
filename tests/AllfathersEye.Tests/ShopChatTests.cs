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
            Func<string> find = () => run.Said.LastOrDefault(l => Regex.IsMatch(l, pattern));
            Assert.True(TwitchRun.Until(() => find() != null), "never said /" + pattern + "/:\n" + string.Join("\n", run.Said) + "\n" + run.Host.Log);
            return find();
        }

        private static void Enable(TwitchRun run, string section, string key, bool on)
        {
            ((BepInEx.Configuration.ConfigEntry<bool>)run.Plugin.Config[section, key]).Value = on;
        }

        [Fact]
        public void AViewerBuysOneOfEachKindAndEveryRefusalTakesNothing()
        {
            using (TwitchRun run = SignedIn())
            {
                ModConfig.ViewerCooldownSeconds.Value = 0;
                ModConfig.MischiefCooldownSeconds.Value = 0;
                run.Host.Ae("points alice 1000");
                run.Host.Ae("points bob 10");
                Player player = Player.m_localPlayer;
                Inventory bag = player.GetInventory();
                player.Damage(new HitData { m_damage = 10f });

                run.Host.Chat("alice", "!wood");
                Said(run, "@alice, .*Wood.*50 points");
                Assert.Equal(20, bag.CountItems("$item_wood"));
                run.Host.Chat("alice", "!heilen");
                Said(run, "@alice, .*Heilung.*150 Punkte");
                Assert.Equal(player.GetMaxHealth(), player.GetHealth());
                run.Host.Chat("alice", "!rested");
                Said(run, "@alice, .*Rested.*100 points");
                Assert.True(player.GetSEMan().HaveStatusEffect("Rested".GetStableHashCode()));
                run.Host.Chat("alice", "!stones");
                Said(run, "@alice, .*Pockets full of stones.*150 points");
                Assert.True(bag.CountItems("$item_stone") >= 50);
                run.Host.Chat("alice", "!boar");
                Said(run, "@alice, .*Boars.*75 points");
                Assert.Equal(3, Regex.Matches(StandInGame.Hover(), @"Boar \(sent by (<[^>]+>)?alice").Count);
                Assert.Equal(1000 - 50 - 150 - 100 - 150 - 75, run.Balance("alice"));
                Assert.Contains("alice bought Wood", StandInGame.Screen);

                run.Host.Chat("bob", "!food");
                Said(run, "@bob, Food .* costs 75 points and you hold 10");
                run.Host.Chat("alice", "!wood");
                Said(run, "@alice, Wood was bought just now. It is ready again in 1 min");
                run.Host.Chat("alice", "!copper");
                Said(run, "@alice, Copper.* unlocks once Eikthyr");
                Enable(run, "9 - Odins Blessing", "food.Enabled", false);
                run.Host.Chat("alice", "!food");
                Said(run, "@alice, Food .*is not on offer");
                run.Say("say mia mod !shoppause");
                Said(run, "The shop is paused");
                run.Host.Chat("alice", "!wet");
                Said(run, "@alice, the shop is paused");
                Assert.Equal(475, run.Balance("alice"));
                Assert.Equal(10, run.Balance("bob"));
            }
        }

        [Fact]
        public void ShopListsTheCategoriesAndWhatOneSellsLeavingOutWhatIsOff()
        {
            using (TwitchRun run = SignedIn())
            {
                run.Host.Chat("alice", "!shop");
                Said(run, @"@alice, the shop offers Odin's Blessing \(!shop blessing\), Odin's Wrath \(!shop wrath\), Loki's Mischief \(!shop mischief\)");

                Enable(run, "10 - Odins Wrath", "boar.Enabled", false);
                run.Host.Chat("alice", "!shop wrath");
                string wrath = Said(run, "^Odin's Wrath - prices in points: ");
                Assert.Contains("!necks 50, !greylings 60", wrath);
                Assert.Contains("!raid 500", wrath);
                Assert.DoesNotContain("!boar", wrath);

                Enable(run, "11 - Lokis Mischief", "Enabled", false);
                run.Host.Chat("bob", "!laden");
                string hint = Said(run, "@bob, ");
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
                Player ragnar = StandInGame.AddPlayer("Ragnar", new Vector3(40f, 0f, 30f));
                foreach (string viewer in new[] { "alice", "bob", "carol" }) run.Host.Ae("points " + viewer + " 2000");
                run.Host.Ae("vote");

                run.Host.Chat("alice", "!raid");
                Said(run, @"@alice, whom shall the raid fall upon\? Answer with the letter: A\) Ragnar  B\) Streamer");
                Assert.Equal(2000, run.Balance("alice"));
                run.Host.Chat("alice", "A");
                RandomEvent raid = RandEventSystem.instance.GetCurrentRandomEvent();
                Assert.NotNull(raid);
                Assert.Equal(ragnar.transform.position, raid.m_pos);
                Said(run, "@alice, .*Raid.*500 points");
                Assert.Equal(1500, run.Balance("alice"));
                // The letter answered the shop; the vote open at the same time did not count it.
                Assert.Contains("0 voter(s)", run.Host.Ae("vote"));

                run.Host.Chat("bob", "!raid");
                run.Host.Chat("bob", "b");
                Said(run, "@bob, Raid was bought just now. It is ready again in 10 min");
                Assert.Equal(2000, run.Balance("bob"));

                // A host that never answers: the points come back once the wait is over.
                ZNet.instance.m_isServer = false;
                run.Host.Chat("carol", "!raid");
                run.Host.Chat("carol", "B");
                Assert.Equal(1500, run.Balance("carol"));
                StandInGame.Wait(9f);
                Said(run, "@carol, the host of this world never answered, so Raid did not happen. Your points are back.");
                Assert.Equal(2000, run.Balance("carol"));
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
                ModConfig.VoteEnabled.Value = false;
                StandInGame.Frame();
                ModConfig.VoteEnabled.Value = true;
                StandInGame.Wait(299f);
                Assert.DoesNotContain(run.Said, l => l.Contains("Write the letter"));
                StandInGame.Wait(2f);
                string open = Said(run, "Write the letter");
                Assert.Matches(@"A\) .+  B\) .+  C\) .+ - 30 seconds", open);

                run.Host.Chat("alice", "A");
                run.Host.Chat("bob", "!a");
                run.Host.Chat("carol", "B");
                run.Host.Chat("dora", "hello");
                Assert.Contains("3 voter(s)", run.Host.Ae("vote"));
                Assert.Matches(@"A  .+\n2\nB  .+\n1\nC  .+\n0", StandInGame.Screen);

                StandInGame.Wait(31f);
                Said(run, "2 of 3 votes");
                Assert.Contains("It is done.", StandInGame.Screen);

                StandInGame.Wait(10f);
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
                Func<string, string> seen = pattern =>
                {
                    Assert.True(TwitchRun.Until(() => printed.Any(l => Regex.IsMatch(l, pattern)), 20), "backend never printed /" + pattern + "/:\n" + string.Join("\n", printed));
                    return printed.Last(l => Regex.IsMatch(l, pattern));
                };
                Assert.True(TwitchRun.Until(() => run.Host.Log.Contains("Overlay backend reached."), 20));
                Assert.Contains("Ready: nobody is looking at the shop", StandInGame.DrawConfig());

                backend.HandleLine("overlay open");
                seen(@"catalog received, 32 action\(s\): wood 50");
                Assert.Contains("Active: somebody has the shop open", StandInGame.DrawConfig());
                run.Host.Ae("points alice 300");
                run.Say("say alice hello");
                string id = Regex.Match(seen(@"balances received: \d+ alice=300"), @"(\d+) alice=").Groups[1].Value;

                backend.HandleLine("overlay buy " + id + " wood");
                seen(@"purchase p1 done");
                Assert.Equal(250, run.Balance("alice"));
                Assert.Equal(20, Player.m_localPlayer.GetInventory().CountItems("$item_wood"));
                backend.HandleLine("overlay buy " + id + " wood");
                seen(@"purchase p2 refused: cooldown.action, wait 5\ds");
                backend.HandleLine("overlay buy 4242 heal");
                seen(@"purchase p3 refused: unknown_viewer");
                Assert.Equal(250, run.Balance("alice"));
            }
        }
    }
}
