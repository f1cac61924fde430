/*
 * Checks the loaded plugin as a whole. After loading, the config file, both languages and the
 * Harmony patches must exist. Leaving the world must drop the world's state and write the records,
 * and quitting must remove the patches. Every 'ae' subcommand must give a non-blank answer. The
 * settings window's custom drawers must draw and react to clicks. Each fact gets its own ModHost,
 * so config, folder and logs start fresh.
 */
using System.IO;
using AllfathersEye.Naming;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace AllfathersEye.Tests
{
    // Issue 2, jobs 1, 9 and 10: the plugin as the game loads it, its console and its settings window.
    public class LoadingTests
    {
        [Fact]
        public void Loading_binds_patches_registers_and_quitting_unpatches_and_flushes()
        {
            using (var host = new ModHost())
            {
                // The config file is written while the plugin loads, with numbered section
                // headers.
                string cfg = File.ReadAllText(host.CfgPath);
                Assert.Contains("[1 - General]", cfg);
                Assert.Contains("[14 - Vote]", cfg);
                Assert.True(Texts.Has("en") && Texts.Has("de"));
                // The patches are grouped under the plugin's ModGuid, which the check after Quit
                // relies on.
                Assert.True(Harmony.HasAnyPatches(AllfathersEyePlugin.ModGuid));
                Assert.DoesNotContain("[Error", host.Log);
                Assert.Contains("Allfather's Eye 0.27.4", host.Ae("status"));
                // The long console name reaches the same command as "ae".
                Assert.Contains("Allfather's Eye 0.27.4", StandInGame.Console("allfatherseye status"));

                // Leaving the world takes the world's names, queue and forced tier with it and
                // writes the hall of fame.
                ModConfig.Channel.Value = "streamer";
                host.Chat("alice", "hi");
                // Forces tier 3; after re-entering, "(from the world)" shows the forced tier did
                // not survive the world change.
                host.Ae("tier 3");
                StandInGame.Wait(1f);
                // The wait lets the chat message become a tracked name before the world is left.
                Assert.Equal(1, NameStore.TrackedCount);
                host.LeaveWorld();
                Assert.Equal(0, NameStore.TrackedCount);
                Assert.Equal(0, host.Plugin.Assigner.QueueCount);
                // The records file name carries the channel set above.
                string records = Path.Combine(host.Folder, "quabevan.AllfathersEye.records.streamer.json");
                Assert.Contains("alice", File.ReadAllText(records));
                host.EnterWorld();
                Assert.Contains("(from the world)", host.Ae("tier"));

                StandInGame.Quit();
                // Quitting removes every patch under the plugin's id.
                Assert.False(Harmony.HasAnyPatches(AllfathersEyePlugin.ModGuid));
                Assert.Empty(StandInRuntime.Errors);
            }
        }

        [Fact]
        public void Every_ae_subcommand_answers()
        {
            using (var host = new ModHost())
            {
                // "nonsense" is included on purpose: even an unknown subcommand must answer with
                // text.
                string[] lines =
                {
                    "status", "test Tess", "fake bob hello", "nearby", "claims", "records", "records demo 3",
                    "records stone", "records sprites", "records panel", "records close", "records clear", "clear Tess",
                    "clear all", "pause", "resume", "reconnect", "feed", "fonts", "sound", "points", "points bob 5",
                    "shop", "shop verify", "shop !wood", "actions", "tier 2", "tier off", "twitch", "raven", "raven sub",
                    "follows", "bounty", "vote", "debug on", "debug off", "nonsense"
                };
                foreach (string line in lines)
                {
                    string answer = host.Ae(line);
                    // Any non-blank answer passes, as long as the command did not report "ae
                    // failed".
                    Assert.False(answer.Trim().Length == 0, "no answer to 'ae " + line + "'");
                    Assert.DoesNotContain("ae failed", answer);
                }
                Assert.Contains("Unknown subcommand 'nonsense'", host.Ae("nonsense"));
                Assert.DoesNotContain("[Error", host.Log);
            }
        }

        [Fact]
        public void Settings_window_custom_drawers_draw_and_act()
        {
            using (var host = new ModHost())
            {
                // Names one creature first, so the reset has something to clear.
                host.Ae("test Tess");
                string window = StandInGame.DrawConfig();
                Assert.Contains("Not connected / Nicht verbunden", window);
                Assert.Contains("How it works / Wie es funktioniert", window);

                // Reset button: every name comes off.
                Assert.True(StandInGame.Click("Reset all creatures / Alle Kreaturen zuruecksetzen"));
                // The result appears on the next draw of the window.
                Assert.Contains("1 name(s) cleared", StandInGame.DrawConfig());
                Assert.Equal(0, NameStore.TrackedCount);

                // Percent slider: a long fraction is written back to a tenth.
                ModConfig.FeedPositionX.Value = 12.345f;
                Assert.Contains("12.3 %", StandInGame.DrawConfig());
                Assert.Equal(12.3f, ModConfig.FeedPositionX.Value, 3);

                // Overlay status links out; the Twitch account button starts a sign-in.
                StandInGame.Click("How it works / Wie es funktioniert");
                StandInGame.DrawConfig();
                Assert.Contains("https://allfatherseye.example", Application.OpenedUrls);
                StandInGame.Click("Connect Twitch / Mit Twitch verbinden");
                StandInGame.DrawConfig();
                Twitch.TwitchAuth auth = host.Plugin.Auth;
                // Polls up to 200 × 50 ms = 10 s while sign-in proceeds, and stops once the state
                // leaves NotConnected or a status detail appears.
                for (int i = 0; i < 200 && auth.State == Twitch.AuthState.NotConnected && auth.StatusDetail.Length == 0; i++)
                {
                    System.Threading.Thread.Sleep(50);
                }
                Assert.DoesNotContain("Not connected / Nicht verbunden", StandInGame.DrawConfig());

                // Preview animation: the feed plays its three test lines.
                StandInGame.Click("Play test sequence / Testsequenz abspielen");
                StandInGame.DrawConfig();
                // Three seconds of game time is enough for the sequence's lines to show up.
                StandInGame.Wait(3f);
                Assert.Contains("Hrafnhildr", StandInGame.Screen);
            }
        }
    }
}
