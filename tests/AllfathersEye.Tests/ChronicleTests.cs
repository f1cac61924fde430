/*
 * Each test opens its own ModHost, drives the mod with console commands through host.Ae, key
 * presses and StandInGame.Wait or Frame, and then reads what the game shows. The raven tests check
 * the NPC lines that Chat.instance collects. The tablet tests check StandInGame.Screen, the
 * Board's open and demo flags, and whether HallBoard holds the player's input. Config values are
 * set inside a host before the step they are meant to affect.
 */
using System.Linq;
using AllfathersEye.Records;
using UnityEngine;
using Xunit;

namespace AllfathersEye.Tests
{
    // Issue 2, jobs 6 to 8: Hugin's news, the Chronicle stone and the hall of fame tablet.
    public class ChronicleTests
    {
        /// <summary>
        /// Joins every NPC line the chat holds into one newline-separated string, so a Contains
        /// check matches no matter which line carried the text.
        /// </summary>
        private static string Said()
        {
            return string.Join("\n", Chat.instance.m_npcTexts.Select(t => t.m_text));
        }

        [Fact]
        public void Raven_news_is_queued_then_said_and_shouted_over_chatter()
        {
            using (var host = new ModHost())
            {
                Assert.Contains("Hugin has it", host.Ae("raven sub"));
                // Three seconds give the queued news time to be said before Said() reads the chat.
                StandInGame.Wait(3f);
                Assert.Contains("News from the stream", Said());
                Assert.Contains("TestViewer", Said());

                // The raven's next idle line is replaced by the headline.
                Chat.instance.m_npcTexts.Clear();
                // The chat was cleared just before this wait, so First() is the raven's next line
                // after it, and that line must be the headline.
                StandInGame.Wait(9f);
                Assert.Equal("A new subscriber!", Chat.instance.m_npcTexts.First().m_text);

                // A burst is said in full, one piece of news after another.
                foreach (string kind in new[] { "resub", "gift", "gifts" })
                {
                    host.Ae("raven " + kind);
                }
                // The sub news was said before the clear, so the count of exactly 3 covers only
                // this burst: each of the three items is said once, none dropped or repeated.
                StandInGame.Wait(40f);
                Assert.Equal(3, Chat.instance.m_npcTexts.Count(t => t.m_text.Contains("News from the stream")));

                foreach (string kind in new[] { "raid", "cheer", "follow" })
                {
                    // With the default switches, each of these kinds is accepted as well.
                    Assert.Contains("Hugin has it", host.Ae("raven " + kind));
                }
            }
        }

        [Fact]
        public void Raven_keeps_the_newest_five_and_refuses_unwanted_news()
        {
            using (var host = new ModHost())
            {
                // A 600-second gap lets the first news out on the next frame and then holds
                // everything back. Of the seven raids that follow, five stay waiting.
                ModConfig.RavenGapSeconds.Value = 600;
                host.Ae("raven sub");
                StandInGame.Frame();
                for (int i = 0; i < 7; i++)
                {
                    host.Ae("raven raid " + (i + 1));
                }
                Assert.Contains("waiting news: 5", host.Ae("raven"));

                Assert.Contains("below MinimumBits", host.Ae("raven cheer 99"));
                ModConfig.RavenOnFollow.Value = false;
                Assert.Contains("switch for this kind is off", host.Ae("raven follow"));
                ModConfig.RavenEnabled.Value = false;
                Assert.Contains("Enabled is off", host.Ae("raven sub"));
                // Turning Enabled off refuses new news but leaves the five already queued in
                // place.
                Assert.Contains("waiting news: 5", host.Ae("raven"));
            }

            // The game leaves the world before it closes, so the news went with it.
            using (var host = new ModHost())
            {
                // A fresh host after the first was disposed reports an empty queue, so disposing
                // the host dropped the waiting news.
                Assert.Contains("waiting news: 0", host.Ae("raven"));
            }
        }

        [Fact]
        public void Stone_is_buildable_its_tutorial_is_swallowed_and_using_it_opens_the_tablet()
        {
            using (var host = new ModHost())
            {
                StandInGame.Wait(3f);
                Player player = Player.m_localPlayer;
                Piece stone = player.m_buildPieces.m_pieces.Select(p => p.GetComponent<Piece>())
                    .FirstOrDefault(p => p != null && p.name == "AllfathersEye_Chronicle");
                Assert.NotNull(stone);

                // Ten Stone go into the inventory before the placement. PlacePiece must return the
                // placed object, and the placement must raise no tutorial.
                player.GetInventory().AddItem("Stone", 10, 1, 0, 0L, "", new Vector2i(1, 0), false, false, false);
                Assert.NotNull(player.PlacePiece(stone, new Vector3(0f, 0f, 2f), Quaternion.identity));
                Assert.Empty(player.GetRaisedTutorials());

                // The player stands at the origin, 2 units from the stone, when E is pressed.
                StandInGame.PressKey(KeyCode.E);
                StandInGame.Frame();
                Assert.True(host.Plugin.Board.IsOpen);

                // Opened at the stone, it closes once the player walks out of reach.
                player.transform.position = new Vector3(0f, 0f, 20f);
                StandInGame.Frame();
                Assert.False(host.Plugin.Board.IsOpen);
            }
        }

        [Fact]
        public void Tablet_opens_with_F7_shows_standings_holds_input_and_Escape_closes_it()
        {
            using (var host = new ModHost())
            {
                ModConfig.Channel.Value = "streamer";
                host.Chat("alice", "hi");
                // Five seconds after alice chats, she counts as one soul remembered and one
                // walking, which the standings line below checks.
                StandInGame.Wait(5f);

                StandInGame.PressKey(KeyCode.F7);
                StandInGame.Frame();
                Assert.True(host.Plugin.Board.IsOpen);
                Assert.Contains("HALL OF FAME", StandInGame.Screen);
                Assert.Contains("alice", StandInGame.Screen);
                Assert.Contains("1 souls remembered, 1 walking now", StandInGame.Screen);
                Assert.True(InventoryGui.IsVisible());
                // While the tablet is open, the inventory GUI counts as visible and the player
                // takes no input.
                Assert.False(Player.m_localPlayer.TakeInput());

                StandInGame.PressKey(KeyCode.Escape);
                StandInGame.Frame();
                Assert.False(host.Plugin.Board.IsOpen);
                // The hold on input outlasts the close: it is still held right after Escape and
                // released within half a second.
                Assert.True(HallBoard.HoldsInput);
                StandInGame.Wait(0.5f);
                Assert.False(HallBoard.HoldsInput);
                Assert.True(Player.m_localPlayer.TakeInput());

                // F7 toggles it shut again; typing in the console does not toggle it.
                StandInGame.PressKey(KeyCode.F7);
                StandInGame.Frame();
                // Two presses in a row, open then shut, leave the tablet closed.
                StandInGame.PressKey(KeyCode.F7);
                StandInGame.Frame();
                Assert.False(host.Plugin.Board.IsOpen);
                global::Console.instance.SetVisible(true);
                StandInGame.PressKey(KeyCode.F7);
                StandInGame.Frame();
                Assert.False(host.Plugin.Board.IsOpen);
                // The console is hidden again because the tests share one process and its statics.
                global::Console.instance.SetVisible(false);
            }
        }

        [Fact]
        public void Records_subcommands_work_the_tablet()
        {
            using (var host = new ModHost())
            {
                // With BoardTakesInput off, records show opens the tablet without holding input.
                ModConfig.BoardTakesInput.Value = false;
                Assert.Contains("Hall of fame for #", host.Ae("records show"));
                Assert.True(host.Plugin.Board.IsOpen);
                Assert.False(HallBoard.HoldsInput);
                host.Ae("records demo 4");
                StandInGame.Frame();
                Assert.True(host.Plugin.Board.IsDemo);
                Assert.Contains("Example entries", StandInGame.Screen);
                // At the largest scale the tablet still fits the screen, so a long list scrolls.
                ModConfig.BoardScale.Value = 1.6f;
                host.Ae("records demo 20");
                StandInGame.Frame();
                Assert.Contains(Texts.Get("board.scroll"), StandInGame.Screen);
                Assert.Contains("Closed.", host.Ae("records close"));
                Assert.False(host.Plugin.Board.IsOpen);
                Assert.Contains("in hammer list: yes", host.Ae("records stone"));
                Assert.Contains("empty again", host.Ae("records clear"));
                // After records clear the hall holds no entries.
                Assert.Equal(0, host.Plugin.Records.Hall.Count);
            }
        }
    }
}
