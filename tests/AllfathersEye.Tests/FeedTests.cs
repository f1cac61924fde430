/*
 * Drives the on-screen feed through a loaded plugin. Streaming builds a host that reads a channel.
 * Named makes a viewer chat and returns the creature that took the name. The facts use both to
 * check each event's line, the order of lines and their fading, the preview and test sequence, the
 * font choice, and which channels' events are shown. Screen text is read only after
 * StandInGame.Frame or Wait, so every check comes at least one frame after the action it tests.
 */
using System;
using AllfathersEye.Feed;
using AllfathersEye.Twitch;
using UnityEngine;
using Xunit;

namespace AllfathersEye.Tests
{
    /// <summary>The on-screen feed (issue 4, jobs 1 and 2), through the plugin in the stand-in world.</summary>
    public sealed class FeedTests
    {
        /// <summary>
        /// A world with the mod reading a channel. Chat goes to a closed loopback port, so the
        /// client never reaches a real host; viewers speak through 'ae fake'.
        /// </summary>
        internal static ModHost Streaming(string channel = "ownchan")
        {
            // Set before the ModHost is built, because the plugin loads inside its constructor.
            TwitchChatClient.ConnectHost = "127.0.0.1";
            TwitchChatClient.ConnectPort = 9;
            var host = new ModHost();
            // Set after loading; the frame lets the plugin pick up the new channel.
            ModConfig.Channel.Value = channel;
            StandInGame.Frame();
            return host;
        }

        /// <summary>A viewer writes once and is given a creature; returns that creature.</summary>
        internal static Character Named(ModHost host, string login)
        {
            host.Chat(login, "hello");
            // Game time passes so the queued name can land on a creature before the search.
            StandInGame.Wait(1.5f);
            foreach (Character character in Character.GetAllCharacters())
            {
                // The player is skipped; a creature counts when its hover name contains the login.
                if (!character.IsPlayer() && character.GetHoverName().Contains(login))
                {
                    return character;
                }
            }
            // The failure carries the mod's log so a missing assignment can be traced.
            throw new Xunit.Sdk.XunitException("nobody was named for " + login + ":\n" + host.Log);
        }

        [Fact]
        public void EachEventIsALineThatFadesAfterItsLifetime()
        {
            using (ModHost host = Streaming())
            {
                Character hilda = Named(host, "hilda");
                // A hostile creature and a harmless one (the deer) have lines of their own.
                Assert.Matches("hilda (now lives in a|is now a harmless) " + hilda.GetHoverName().Split(' ')[0], StandInGame.Screen);
                Assert.Contains("Souls: 1 in creatures, 0 wandering, 0 waiting", StandInGame.Screen);

                Character odd = Named(host, "oddvar");
                // The argument is the killer: oddvar kills the streamer here.
                Player.m_localPlayer.Kill(odd);
                StandInGame.Frame();
                Assert.Matches("oddvar \\(.+\\) killed Streamer!", StandInGame.Screen);

                hilda.Kill(Player.m_localPlayer);
                // With no killer the line reads "died as" rather than naming a slayer.
                odd.Kill();
                StandInGame.Frame();
                Assert.Matches("Streamer slew hilda \\(.+\\)", StandInGame.Screen);
                Assert.Matches("oddvar died as a .+", StandInGame.Screen);

                // Newest last: lines come in at the bottom and the older ones move up.
                string screen = StandInGame.Screen;
                // Compares the first hilda line with the later death line, so it checks that the
                // newest line is lower.
                Assert.True(screen.IndexOf("hilda ") < screen.IndexOf("oddvar died as"), screen);

                // Half a second past the lifetime, so every line shown so far has faded.
                StandInGame.Wait(ModConfig.FeedLifetimeSeconds.Value + 0.5f);
                Assert.DoesNotContain("hilda", StandInGame.Screen);
                Assert.DoesNotContain("oddvar", StandInGame.Screen);
            }
        }

        [Fact]
        public void PreviewTestSequenceAndFonts()
        {
            using (ModHost host = Streaming())
            {
                // The preview's example lines stay on screen past any lifetime.
                ModConfig.FeedPreview.Value = true;
                // Waiting a full lifetime plus one second shows that preview lines do not fade.
                StandInGame.Wait(ModConfig.FeedLifetimeSeconds.Value + 1f);
                Assert.Contains("Hrafnhildr now lives in a", StandInGame.Screen);
                Assert.Contains("SigurdTheLoud (", StandInGame.Screen);
                ModConfig.FeedPreview.Value = false;
                StandInGame.Frame();
                // Switching the preview off removes its lines on the next frame.
                Assert.DoesNotContain("Hrafnhildr", StandInGame.Screen);

                // The settings button plays three events, one after another.
                StandInGame.DrawConfig();
                // Click returns true only if a button with that label was drawn.
                Assert.True(StandInGame.Click("Play test sequence"));
                StandInGame.DrawConfig();
                StandInGame.Frame();
                Assert.Contains("Hrafnhildr now lives in a", StandInGame.Screen);
                // Only the first event is out yet; the next ones follow at intervals that the 3.2
                // s wait covers.
                Assert.DoesNotContain("bjorn_plays", StandInGame.Screen);
                StandInGame.Wait(3.2f);
                Assert.Contains("bjorn_plays", StandInGame.Screen);
                Assert.Contains("SigurdTheLoud", StandInGame.Screen);
                // A lifetime later the first line has faded even though later ones came after it.
                StandInGame.Wait(ModConfig.FeedLifetimeSeconds.Value);
                Assert.DoesNotContain("Hrafnhildr", StandInGame.Screen);

                // The console command replays the same sequence as the settings button.
                Assert.Equal("Playing the feed test sequence.", host.Ae("feed"));
                StandInGame.Wait(0.2f);
                Assert.Contains("Hrafnhildr now lives in a", StandInGame.Screen);

                // The game's own faces: the readable one for lines, the Norse one for titles.
                Assert.Equal("4 font(s) available for Feed/GameFontName:\n  AveriaSerifLibre-Bold\n  AveriaSerifLibre-Regular\n  Norse\n  Norsebold",
                    host.Ae("fonts"));
                // By default lines use the bold readable face and titles the bold Norse face.
                Assert.Equal("AveriaSerifLibre-Bold", host.Plugin.Feed.ChosenFont.name);
                Assert.Equal("Norsebold", host.Plugin.Feed.ChosenTitleFont.name);
                // Lower-case "norse" still selects "Norse", so the match ignores case.
                ModConfig.FeedGameFontName.Value = "norse";
                Assert.Equal("Norse", host.Plugin.Feed.ChosenFont.name);
                ModConfig.FeedUseGameFont.Value = false;
                // With game fonts off, no font is chosen.
                Assert.Null(host.Plugin.Feed.ChosenFont);
            }
        }

        [Fact]
        public void OwnOnlyShowsNoOtherChannelAndNothingWithoutAChannel()
        {
            using (ModHost host = Streaming())
            {
                // OwnOnly shows only events whose channel equals the configured one.
                ModConfig.FeedScopeSetting.Value = FeedScope.OwnOnly;
                host.Plugin.Network.Broadcast(FeedEventKind.Died, "guest", "otherchan", "$enemy_boar", ZDOID.None);
                host.Plugin.Network.Broadcast(FeedEventKind.Died, "mine", "ownchan", "$enemy_boar", ZDOID.None);
                StandInGame.Frame();
                Assert.Contains("mine died as a", StandInGame.Screen);
                Assert.DoesNotContain("guest", StandInGame.Screen);

                // With no channel set, OwnOnly shows nothing, not even an event that also has an
                // empty channel.
                ModConfig.Channel.Value = "";
                host.Plugin.Network.Broadcast(FeedEventKind.Died, "nobody", "", "$enemy_boar", ZDOID.None);
                StandInGame.Frame();
                Assert.DoesNotContain("nobody", StandInGame.Screen);

                // All lets in events from other channels as well.
                ModConfig.FeedScopeSetting.Value = FeedScope.All;
                host.Plugin.Network.Broadcast(FeedEventKind.Died, "guest", "otherchan", "$enemy_boar", ZDOID.None);
                StandInGame.Frame();
                Assert.Contains("guest died as a", StandInGame.Screen);
            }
        }
    }
}
