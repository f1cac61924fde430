using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AllfathersEye.Feed;
using AllfathersEye.Twitch;
using TwitchStandIn;
using UnityEngine;
using Xunit;

namespace AllfathersEye.Tests
{
    /// <summary>
    /// What the feed's events say in chat and pay out (issue 4, jobs 3 to 6), with the streamer
    /// "ownchan" signed in to the stand-in Twitch on loopback.
    /// </summary>
    public sealed class FeedChatTests
    {
        /// <summary>Signs the streamer in as a person would (device code) and waits for chat to be joined.</summary>
        private static TwitchServer SignIn(ModHost host)
        {
            TwitchServer twitch = TwitchServer.Start("ownchan");
            twitch.Print = delegate { };
            // A one-second poll interval keeps the wait for the device code to be approved short.
            twitch.PollIntervalSeconds = 1;
            HttpsClient.ConnectTo = "127.0.0.1:" + twitch.HttpsPort;
            TwitchChatClient.ConnectHost = "127.0.0.1";
            TwitchChatClient.ConnectPort = twitch.ChatPort;
            host.Ae("twitch connect");
            // The order matters: wait for the mod to get a user code, activate that code on the
            // server as the person would, then wait until the client reports it is authenticated.
            Until(() => host.Plugin.Auth.UserCode.Length > 0);
            twitch.Handle("activate " + host.Plugin.Auth.UserCode);
            Until(() => host.Plugin.Client != null && host.Plugin.Client.IsAuthenticated);
            return twitch;
        }

        private static void Until(Func<bool> done)
        {
            // The limit is 30 seconds of wall-clock time. Each round sleeps 50 ms and runs one
            // frame, and a timeout fails the test through the assertion.
            DateTime giveUp = DateTime.UtcNow.AddSeconds(30);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < giveUp, "timed out waiting");
                Thread.Sleep(50);
                StandInGame.Frame();
            }
        }

        /// <summary>What the mod said in chat since <paramref name="from"/>, once it has arrived.</summary>
        private static string ChatAfter(TwitchServer twitch, int from, string expected)
        {
            // Waits until a line after index from contains expected. It then returns every line
            // after from, not just the match, so callers can also assert on what is absent.
            Until(() => twitch.ChatLog().Skip(from).Any(line => line.Contains(expected)));
            return string.Join("\n", twitch.ChatLog().Skip(from));
        }

        /// <summary>The game's respawn: a new local player in place of the dead one.</summary>
        private static void Respawn()
        {
            var player = (Player)StandInGame.Spawn("Player", Vector3.zero);
            // The new player is named Streamer, which the chat and screen patterns expect as the
            // killer or victim.
            player.SetPlayerName("Streamer");
            Player.m_localPlayer = player;
        }

        [Fact]
        public void DeathNoticeOnlyForTheOwnChannelWhileSignedIn()
        {
            using (ModHost host = FeedTests.Streaming())
            {
                // Not signed in: the chat client reads anonymously and says nothing.
                FeedTests.Named(host, "early").Kill(Player.m_localPlayer);
                StandInGame.Frame();

                using (TwitchServer twitch = SignIn(host))
                {
                    Character hilda = FeedTests.Named(host, "hilda");
                    // A death on another channel with viewer "guest" must not be announced. Only
                    // ownchan deaths reach chat.
                    host.Plugin.Network.Broadcast(FeedEventKind.Died, "guest", "otherchan", "$enemy_boar", ZDOID.None);
                    hilda.Kill(Player.m_localPlayer);
                    string said = ChatAfter(twitch, 0, "hilda");
                    Assert.Matches("#ownchan ownchan: @hilda, your .+ was slain by Streamer\\.", said);
                    Assert.DoesNotContain("guest", said);
                    Assert.DoesNotContain("early", said);

                    ModConfig.AnnounceDeaths.Value = false;
                    int before = twitch.ChatLog().Length;
                    FeedTests.Named(host, "quiet").Kill();
                    // The marker line is a checkpoint: once it shows up in the chat log, a "quiet"
                    // announcement sent before it would already be there too.
                    host.Ae("fake marker !title");
                    Assert.DoesNotContain("quiet", ChatAfter(twitch, before, "marker"));
                }
            }
        }

        [Fact]
        public void BountyPaysTheKillerOrTheBuyerOncePerCooldown()
        {
            using (ModHost host = FeedTests.Streaming())
            using (TwitchServer twitch = SignIn(host))
            {
                Character hilda = FeedTests.Named(host, "hilda");
                Points.PointService points = host.Plugin.Points;
                int start = points.Balance("hilda");
                // The streamer is slain by hilda's creature, which pays hilda the 100-point
                // bounty.
                Player.m_localPlayer.Kill(hilda);
                Assert.Contains("hilda", ChatAfter(twitch, 0, "100 points"));
                Assert.Equal(start + 100, points.Balance("hilda"));

                // Killed again within the cooldown: nothing more.
                Respawn();
                int before = twitch.ChatLog().Length;
                Player.m_localPlayer.Kill(hilda);
                StandInGame.Frame();
                Assert.Equal(start + 100, points.Balance("hilda"));
                Assert.StartsWith("Bounty: 100 points, 5 min cooldown per viewer, 1 viewer(s)", host.Ae("bounty"));
                Assert.StartsWith("Nothing paid.", host.Ae("bounty test hilda"));
                Assert.Equal("'hilda' may collect the bounty again.", host.Ae("bounty reset hilda"));
                // The reset clears hilda's cooldown, so the test payment succeeds: start + 100 +
                // 100 = start + 200.
                Assert.StartsWith("Paid 100 to 'hilda', now at " + (start + 200) + ".", host.Ae("bounty test hilda"));

                // The epithet the kill earned answers !title.
                host.Chat("hilda", "!title");
                Assert.Contains("Firstblood", ChatAfter(twitch, before, "@hilda, the skalds call you"));

                // A creature bought in the shop that kills the streamer pays its buyer.
                host.Ae("points buyer 500");
                Respawn();
                int asked = twitch.ChatLog().Length;
                // Characters are snapshotted first, so the one new non-player character after the
                // purchase is taken to be the bought boar. If none appears, the failure message
                // carries the chat since the request and the host log.
                var earlier = new HashSet<Character>(Character.GetAllCharacters());
                host.Chat("buyer", "!boar");
                StandInGame.Wait(1f);
                Character boar = Character.GetAllCharacters().FirstOrDefault(c => !earlier.Contains(c) && !c.IsPlayer());
                Assert.True(boar != null, ChatAfter(twitch, asked, "buyer") + host.Log);
                // The balance is read after the purchase, so the +100 check is not affected by
                // what the boar cost.
                int paid = points.Balance("buyer");
                Player.m_localPlayer.Kill(boar);
                StandInGame.Frame();
                Assert.Matches("buyer's .+ killed Streamer!", StandInGame.Screen);
                Assert.Equal(paid + 100, points.Balance("buyer"));
            }
        }

        [Fact]
        public void ASoulMovingInPlaysTheCreaturesAlertedSound()
        {
            using (ModHost host = FeedTests.Streaming())
            {
                AudioSource.Played.Clear();
                FeedTests.Named(host, "hilda");
                // Giving hilda a creature plays exactly one alerted sound.
                Assert.Single(AudioSource.Played);
                Assert.Matches("^sfx_.+_alerted_", AudioSource.Played[0]);

                // A death makes no sound; nor does a move with the setting off.
                Character other = Character.GetAllCharacters().First(c => !c.IsPlayer() && !c.GetHoverName().Contains("hilda"));
                ZDOID id = other.m_nview.GetZDO().m_uid;
                // Waiting out the minimum gap rules the gap out as the reason for the silence
                // checked at 568. That silence must come from the death itself and from the
                // setting being off.
                StandInGame.Wait(ModConfig.SoundMinGapSeconds.Value);
                host.Plugin.Network.Broadcast(FeedEventKind.Died, "x", "ownchan", "$enemy_boar", id);
                ModConfig.SoundOnAssign.Value = false;
                host.Plugin.Network.Broadcast(FeedEventKind.SoulMoved, "x", "ownchan", "$enemy_boar", id);
                Assert.Single(AudioSource.Played);
                ModConfig.SoundOnAssign.Value = true;
                host.Plugin.Network.Broadcast(FeedEventKind.SoulMoved, "x", "ownchan", "$enemy_boar", id);
                // With the setting back on, the same move plays a second sound.
                Assert.Equal(2, AudioSource.Played.Count);
            }
        }
    }
}
