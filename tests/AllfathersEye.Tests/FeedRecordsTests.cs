/*
 * Checks the hall of fame across two game runs. The first run uses the FeedTests helpers to name
 * two viewers, plays one streamer kill and two creature deaths, and waits out the rebirth cooldown
 * so one viewer returns with an epithet. It then opens the tablet and quits, which writes the
 * channel's records file. The second run copies that text into a fresh config folder before any
 * world or channel exists, then joins the channel and expects the records and the tablet line to
 * come back.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace AllfathersEye.Tests
{
    /// <summary>The hall of fame as the feed's events build it (issue 4, job 3).</summary>
    public sealed class FeedRecordsTests
    {
        /// <summary>
        /// The channel part of this name has to match the channel both runs read, since the second
        /// run puts the saved text back under this exact name.
        /// </summary>
        private const string RecordsFile = "quabevan.AllfathersEye.records.ownchan.json";

        [Fact]
        public void LivesDeathsAndKillsAreKeptPerChannelAndShownOnTheTablet()
        {
            string saved;
            using (ModHost host = FeedTests.Streaming())
            {
                Character hilda = FeedTests.Named(host, "hilda");
                Character odd = FeedTests.Named(host, "oddvar");
                Assert.Equal(2, host.Plugin.Records.Hall.Living);

                // A kill of the streamer counts for the viewer; each death ends a life.
                Player.m_localPlayer.Kill(hilda);
                // Kill takes the killer as its argument: the line above lets hilda kill the
                // streamer, and these two let the streamer kill both creatures, so Living drops
                // from 2 to 0 after one frame.
                hilda.Kill(Player.m_localPlayer);
                odd.Kill(Player.m_localPlayer);
                StandInGame.Frame();
                Assert.Equal(0, host.Plugin.Records.Hall.Living);
                Assert.Equal(1, host.Plugin.Records.Hall.Find("hilda").StreamerKills);

                // Back after the rebirth wait, the next creature carries the epithet she earned.
                StandInGame.Wait(ModConfig.RebirthCooldownSeconds.Value + 1f);
                FeedTests.Named(host, "hilda");
                // The expected epithet is built through the same Best, KeyOf and Texts chain, so
                // the test fixes no wording; it only needs a non-empty text shown after the name.
                string epithet = Texts.Get(Records.Epithets.KeyOf(Records.Epithets.Best(host.Plugin.Records.Hall.Find("hilda"))));
                Assert.NotEqual("", epithet);
                Assert.Contains("hilda " + epithet, StandInGame.Hover());

                StandInGame.PressKey(KeyCode.F7);
                StandInGame.Frame();
                Assert.Contains("HALL OF FAME", StandInGame.Screen);
                Assert.Contains("1.  hilda " + epithet, StandInGame.Screen);
                // Two viewers are remembered and only hilda has a creature again, so one is
                // walking.
                Assert.Contains("2 souls remembered, 1 walking now", StandInGame.Screen);

                // Quitting the game writes the channel's records file.
                StandInGame.Quit();
                // Read before Dispose deletes the folder, so the second run can reuse it.
                saved = File.ReadAllText(Path.Combine(host.Folder, RecordsFile));
                Assert.Contains("hilda", saved);
            }

            // No world yet, so the records file is already in place when the world and channel
            // arrive.
            using (var host = new ModHost(enterWorld: false))
            {
                File.WriteAllText(Path.Combine(host.Folder, RecordsFile), saved);
                TwitchChannel(host);
                // Nobody has chatted in this run, so none of the two remembered viewers is on a
                // creature.
                Assert.Equal("Hall of fame for #ownchan: 2 viewer(s), 0 on the clock right now.",
                    host.Ae("records").Split('\n')[0]);
                StandInGame.Frame();
                Assert.Contains("1.  hilda", StandInGame.Screen);
            }
        }

        /// <summary>
        /// The world is entered before the channel is set, and one frame lets the plugin see the
        /// channel.
        /// </summary>
        private static void TwitchChannel(ModHost host)
        {
            AllfathersEye.Twitch.TwitchChatClient.ConnectHost = "127.0.0.1";
            AllfathersEye.Twitch.TwitchChatClient.ConnectPort = 9;
            host.EnterWorld();
            ModConfig.Channel.Value = "ownchan";
            StandInGame.Frame();
        }
    }
}
