/*
 * Covers naming from chat. NamingTests drive a loaded plugin with fake chat and read a holder's
 * ZDO back through NameStore. ClaimBookTests call ClaimBook directly with explicit times to check
 * which channel may hold a viewer. ColorSpecTests check how typed channel names and colours are
 * cleaned. The host-based tests always let game time pass after chat before looking for a holder.
 */
using AllfathersEye.Naming;
using AllfathersEye.Twitch;
using Xunit;

namespace AllfathersEye.Tests
{
    // Issue 2, job 2: names from chat onto creatures, and the rules that decide who is named.
    public class NamingTests
    {
        /// <summary>
        /// Returns the viewer stored in the holder's ZDO under ViewerHash, or "" if no creature
        /// holds the viewer, so one Assert.Equal checks both the lookup and the stored name.
        /// </summary>
        private static string Holder(string viewer)
        {
            Character holder = NameStore.FindHolder(viewer);
            return holder == null ? "" : holder.m_nview.GetZDO().GetString(NameStore.ViewerHash, "");
        }

        [Fact]
        public void Chat_names_a_creature_shown_on_hover_and_death_or_clear_frees_it()
        {
            using (var host = new ModHost())
            {
                host.Chat("alice", "hi");
                host.Chat("bob", "hello");
                StandInGame.Wait(2f);
                Assert.Equal("alice", Holder("alice"));
                Assert.Equal("bob", Holder("bob"));
                // Two viewers must end up on two different creatures.
                Assert.NotSame(NameStore.FindHolder("alice"), NameStore.FindHolder("bob"));
                // Default format and colour: the name in brackets after the creature.
                Assert.Contains(" (<color=#FFCB52>alice</color>)", StandInGame.Hover());

                ModConfig.NameFormat.Value = "{viewer} the {creature}";
                ModConfig.ViewerColor.Value = "#00ff00";
                // The typed lowercase colour comes out upper-cased, and the format places the
                // viewer before the creature.
                Assert.Contains("<color=#00FF00>alice</color> the ", StandInGame.Hover());

                Assert.Contains("name=alice", host.Ae("nearby"));
                Assert.Contains("queued: 0", host.Ae("status"));
                Assert.Contains("remembered: 2", host.Ae("status"));
                Assert.Contains("Cleared alice", host.Ae("clear alice"));
                Assert.Null(NameStore.FindHolder("alice"));
                // Clearing also drops the viewer from the remembered count, 2 to 1.
                Assert.Contains("remembered: 1", host.Ae("status"));

                // Dying by the player's hand frees the name, so hover no longer shows it.
                NameStore.FindHolder("bob").Kill(Player.m_localPlayer);
                StandInGame.Frame();
                Assert.Null(NameStore.FindHolder("bob"));
                Assert.DoesNotContain("bob", StandInGame.Hover());

                Assert.Contains("Assigned Tess", host.Ae("test Tess"));
                // A second test naming for the same viewer is refused.
                Assert.Contains("Tess is already on", host.Ae("test Tess"));
                Assert.Contains("claim book", host.Ae("claims"));

                host.Ae("pause");
                host.Chat("carol", "hey");
                StandInGame.Wait(2f);
                // A message written while paused names nobody.
                Assert.Null(NameStore.FindHolder("carol"));
                host.Ae("resume");
                host.Chat("carol", "hey");
                StandInGame.Wait(2f);
                // The paused message did not use up carol's first message: after resume her next
                // one names her.
                Assert.Equal("carol", Holder("carol"));
            }
        }

        [Fact]
        public void Triggers_decide_which_messages_name_a_viewer()
        {
            using (var host = new ModHost())
            {
                // FirstMessage: once a session; a cleared viewer needs no second chance from chat.
                host.Chat("alice", "hi");
                StandInGame.Wait(1f);
                host.Ae("clear alice");
                host.Chat("alice", "again");
                StandInGame.Wait(1f);
                // Under FirstMessage, a viewer cleared earlier in the session is not named again
                // by writing.
                Assert.Null(NameStore.FindHolder("alice"));

                // Bots, viewer commands and non-subscribers (when asked for) are never named.
                host.Chat("nightbot", "hi");
                host.Chat("dan", "!soul");
                ModConfig.OnlySubsAndVips.Value = true;
                host.Chat("erik", "hi");
                // Goes straight to the dispatcher so the message can carry the Vip badge.
                host.Plugin.DispatchChatMessage(new ChatMessage("vip", "Vip", "", "hi", ChatBadges.Vip, "", "", 0));
                StandInGame.Wait(1f);
                // None of the refused messages even reaches the queue.
                Assert.Equal(0, host.Plugin.Assigner.QueueCount);
                Assert.Null(NameStore.FindHolder("nightbot"));
                Assert.Null(NameStore.FindHolder("dan"));
                Assert.Null(NameStore.FindHolder("erik"));
                Assert.NotNull(NameStore.FindHolder("Vip"));
                ModConfig.OnlySubsAndVips.Value = false;

                // Command: only the configured word, then the cooldown.
                ModConfig.Trigger.Value = TriggerMode.Command;
                host.Chat("finn", "hello");
                // "hello" is ignored, while "!VIKING please" counts: the command matches
                // regardless of case and may be followed by more words.
                host.Chat("finn", "!VIKING please");
                StandInGame.Wait(1f);
                Assert.NotNull(NameStore.FindHolder("finn"));
                host.Ae("clear finn");
                host.Chat("finn", "!viking");
                StandInGame.Wait(1f);
                // Right after clearing, the same command is held back by the cooldown.
                Assert.Null(NameStore.FindHolder("finn"));
            }
        }

        [Fact]
        public void Only_eligible_creatures_are_named_and_the_rest_wait_in_the_queue()
        {
            using (var host = new ModHost())
            {
                // Blocking these kinds leaves only a Boar eligible near the player.
                ModConfig.PrefabBlacklist.Value = "Greyling,Neck,Deer,Greydwarf,Skeleton";
                host.Chat("alice", "hi");
                host.Chat("bob", "hi");
                StandInGame.Wait(2f);
                Assert.Equal("Boar", Utils.GetPrefabName(NameStore.FindHolder("alice").gameObject));
                Assert.Null(NameStore.FindHolder("bob"));
                // bob has no eligible creature, so he waits in the queue instead of being dropped.
                Assert.Contains("Waiting: bob", host.Ae("status"));

                // A creature that comes into range takes the one waiting.
                StandInGame.Spawn("Boar", new UnityEngine.Vector3(3f, 0f, 3f));
                StandInGame.Wait(2f);
                Assert.NotNull(NameStore.FindHolder("bob"));
            }
        }

        [Fact]
        public void A_dead_viewer_is_reborn_only_after_a_new_message_and_the_cooldown()
        {
            using (var host = new ModHost())
            {
                ModConfig.RebirthCooldownSeconds.Value = 5;
                host.Chat("alice", "hi");
                StandInGame.Wait(1f);
                NameStore.FindHolder("alice").Kill();
                StandInGame.Wait(1f);
                // A death puts nothing back in the queue.
                Assert.Equal(0, host.Plugin.Assigner.QueueCount);

                host.Chat("alice", "back");
                StandInGame.Wait(2f);
                // Timeline: death about 1 s after the chat, the new message 1 s later, then 2 s
                // more gives about 3 s since death, under the 5 s cooldown, so she is still
                // waiting.
                Assert.Null(NameStore.FindHolder("alice"));
                Assert.True(host.Plugin.Assigner.IsWaitingForRebirth("alice"));
                StandInGame.Wait(4f);
                // Four more seconds makes about 7 s since death, past 5 s, so she is reborn.
                Assert.NotNull(NameStore.FindHolder("alice"));
            }
        }
    }

    // The claim book the server keeps: one viewer, one creature, one channel at a time.
    public class ClaimBookTests
    {
        [Fact]
        public void A_viewer_held_by_another_live_channel_waits_until_it_is_quiet()
        {
            using (var host = new ModHost())
            {
                ModConfig.Channel.Value = "streamer";
                StandInGame.Frame();

                // Another player's mod, reading channel "other", tells the host it put alice on a creature.
                ZRoutedRpc.instance.InvokeRoutedRPC("AllfathersEye_Claim1", "", "alice", "other", "99:1", 5L);
                host.Chat("alice", "hi");
                StandInGame.Wait(5f);
                // Five seconds is not long enough for the other channel to count as quiet.
                Assert.Null(NameStore.FindHolder("alice"));
                Assert.Contains("alice -> #other (live)", host.Ae("claims"));

                // Channel "other" has fallen quiet; the retry a minute later takes her over.
                StandInGame.Wait(60f);
                Assert.NotNull(NameStore.FindHolder("alice"));
                Assert.Contains("alice -> #streamer", host.Ae("claims"));
            }
        }

        [Fact]
        public void A_live_channel_keeps_its_viewer_until_it_falls_quiet()
        {
            var book = new ClaimBook();
            string previous;
            Assert.Equal(ClaimVerdict.Granted, book.Judge("alice", "one", "1:1", 10, 0f, out previous));
            // Viewer names match regardless of case: "Alice" is the same viewer, held by channel
            // one.
            Assert.Equal(ClaimVerdict.HeldByOtherChannel, book.Judge("Alice", "two", "2:1", 20, 5f, out previous));

            // The same channel moving the name hands back the old body to clear.
            Assert.Equal(ClaimVerdict.Granted, book.Judge("alice", "ONE", "1:2", 30, 6f, out previous));
            Assert.Equal("1:1", previous);

            // Once channel one has not been heard of for its lifetime, two may take over.
            float later = 6f + ClaimBook.ChannelLifetimeSeconds + 1f;
            Assert.Equal(ClaimVerdict.Granted, book.Judge("alice", "two", "2:1", 40, later, out previous));
            Assert.Equal("1:2", previous);
        }

        [Fact]
        public void Only_the_holding_channel_releases_and_restore_keeps_the_newer_bind()
        {
            var book = new ClaimBook();
            string previous;
            book.Judge("alice", "one", "1:1", 10, 0f, out previous);
            // Release succeeds only for the channel that holds the viewer.
            Assert.False(book.Release("alice", "two"));
            Assert.True(book.Release("alice", "one"));
            Assert.Equal(0, book.Count);

            book.Restore("bob", "one", "1:5", 50);
            // The lower bind number arrives second but does not replace the entry with 50.
            book.Restore("bob", "two", "2:5", 40);
            var entries = new System.Collections.Generic.List<ClaimBook.Entry>();
            book.CopyTo(entries, 0f);
            Assert.Equal("one", Assert.Single(entries).Channel);
        }
    }

    // Channel names and colours as typed into the settings.
    public class ColorSpecTests
    {
        [Theory]
        [InlineData(" #MyChan ", "mychan")]
        [InlineData("", "")]
        [InlineData(null, "")]
        public void NormalizeChannel_drops_hash_and_case(string typed, string expected)
        {
            // Trims spaces, drops '#', lower-cases; null and empty both give "".
            Assert.Equal(expected, ColorSpec.NormalizeChannel(typed));
        }

        [Theory]
        [InlineData("ffcb52", "#FFCB52")]
        [InlineData(" #9146ff ", "#9146FF")]
        [InlineData("#FFCB52><b", "")]
        [InlineData("red", "")]
        [InlineData("#FFF", "")]
        [InlineData(null, "")]
        public void Sanitize_lets_only_a_full_hex_colour_through(string typed, string expected)
        {
            // Only exactly six hex digits pass, trimmed, with an optional '#' and upper-cased;
            // three digits, names and trailing text all give "".
            Assert.Equal(expected, ColorSpec.Sanitize(typed));
        }

        [Fact]
        public void ParseMap_keeps_good_pairs_and_skips_bad_ones()
        {
            // Pairs are split on commas and colons; "broken", a non-hex colour and an empty key
            // are skipped, leaving 2.
            var map = ColorSpec.ParseMap("a:#112233, #B:445566,broken,c:#zz0000,:#000000");
            Assert.Equal(2, map.Count);
            // Keys are looked up ignoring case, and "#B" was stored without its '#'.
            Assert.Equal("#112233", map["A"]);
            Assert.Equal("#445566", map["b"]);
            Assert.Empty(ColorSpec.ParseMap(null));
        }

        [Fact]
        public void A_channel_colour_wins_over_the_default_on_hover()
        {
            using (var host = new ModHost())
            {
                // "#Streamer" is normalised, so it matches the map key "streamer".
                ModConfig.Channel.Value = "#Streamer";
                ModConfig.ColorPerChannel.Value = "streamer:#112233";
                host.Chat("alice", "hi");
                StandInGame.Wait(1f);
                Assert.Contains("<color=#112233>alice</color>", StandInGame.Hover());
            }
        }
    }
}
