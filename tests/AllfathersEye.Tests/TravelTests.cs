/*
 * Follows named creatures while the player moves. A long teleport turns each held name into a
 * wandering soul. The soul settles on a nearby creature of the same prefab, or on any kind once
 * SameSpeciesMinutes pass, and it comes back to the old creatures on return. Short hops, or
 * WanderRadius at zero, leave names in place. Further tests cover map pins capped by MapPinLimit
 * that track their creatures, and the periodic alerted sound. Each test builds a fresh ModHost and
 * advances game time with Wait and Frame.
 */
using System.Linq;
using AllfathersEye.Naming;
using UnityEngine;
using Xunit;

namespace AllfathersEye.Tests
{
    // Issue 2, jobs 3 to 5: souls travelling with the streamer, map pins and call-outs.
    public class TravelTests
    {
        /// <summary>
        /// 500 units along x counts as a far trip in these tests, while the 20-unit hop below does
        /// not.
        /// </summary>
        private static readonly Vector3 Far = new Vector3(500f, 0f, 0f);

        private static string PrefabOf(string viewer)
        {
            Character holder = NameStore.FindHolder(viewer);
            // Returns "" when nobody holds the name, so callers can compare strings without a null
            // check.
            return holder == null ? "" : Utils.GetPrefabName(holder.gameObject);
        }

        private static void Teleport(Vector3 to)
        {
            // TeleportTo reports whether the move happened. The frame after it lets the plugin see
            // the new position before anything is asserted.
            Assert.True(Player.m_localPlayer.TeleportTo(to, Quaternion.identity, true));
            StandInGame.Frame();
        }

        [Fact]
        public void Teleporting_far_takes_names_along_onto_the_same_species()
        {
            using (var host = new ModHost())
            {
                // The blacklist steers the first naming away from these prefabs. The later check
                // that the soul lands on the Boar and not the Neck relies on that first holder
                // being a Boar.
                ModConfig.PrefabBlacklist.Value = "Greyling,Neck,Deer,Greydwarf,Skeleton";
                host.Chat("alice", "hi");
                StandInGame.Wait(1f);
                Character before = NameStore.FindHolder("alice");

                Teleport(Far);
                Assert.True(host.Plugin.Assigner.IsWandering("alice"));
                // The old holder is cleared at once, so GetViewer on it gives "".
                Assert.Equal("", NameStore.GetViewer(before));

                StandInGame.Spawn("Neck", Far + new Vector3(2f, 0f, 0f));
                StandInGame.Spawn("Boar", Far + new Vector3(4f, 0f, 0f));
                // With the blacklist cleared the Neck is eligible as well, so the soul picking the
                // Boar shows that it prefers the same species.
                ModConfig.PrefabBlacklist.Value = "";
                StandInGame.Wait(2f);
                Assert.Equal("Boar", PrefabOf("alice"));
                Assert.True(Vector3.Distance(NameStore.FindHolder("alice").transform.position, Far) < 10f);
                Assert.False(host.Plugin.Assigner.IsWandering("alice"));
            }
        }

        [Fact]
        public void A_wandering_soul_takes_another_kind_only_after_SameSpeciesMinutes()
        {
            using (var host = new ModHost())
            {
                // With one minute set, the soul must stay unheld while only a Neck is near, then
                // take it after 5 + 60 seconds.
                ModConfig.SameSpeciesMinutes.Value = 1;
                ModConfig.PrefabBlacklist.Value = "Greyling,Neck,Deer,Greydwarf,Skeleton";
                host.Chat("alice", "hi");
                StandInGame.Wait(1f);
                // The blacklist is cleared only after the first naming, so the Neck spawned later
                // is not excluded.
                ModConfig.PrefabBlacklist.Value = "";

                Teleport(Far);
                StandInGame.Spawn("Neck", Far + new Vector3(2f, 0f, 0f));
                StandInGame.Wait(5f);
                // Five seconds in, a Neck of another kind is nearby, but the soul still has no
                // body.
                Assert.Null(NameStore.FindHolder("alice"));

                StandInGame.Wait(60f);
                Assert.Equal("Neck", PrefabOf("alice"));
                Assert.Contains("alice followed the streamer into a new body: Neck", StandInGame.Screen);
            }
        }

        [Fact]
        public void Every_soul_taken_along_comes_home_to_the_creatures_left_behind()
        {
            using (var host = new ModHost())
            {
                string[] viewers = { "Ann", "Bo", "Cy", "Di", "Ed", "Flo" };
                // Six names go onto creatures through the console. After eight seconds away and
                // eight seconds back, every one of them must have a holder again.
                foreach (string viewer in viewers) host.Ae("test " + viewer);
                StandInGame.Wait(1f);

                Teleport(Far);
                StandInGame.Wait(8f);
                Teleport(Vector3.zero);
                StandInGame.Wait(8f);
                Assert.All(viewers, viewer => Assert.NotNull(NameStore.FindHolder(viewer)));
            }
        }

        [Fact]
        public void Short_hops_and_WanderRadius_zero_leave_names_where_they_are()
        {
            using (var host = new ModHost())
            {
                host.Chat("alice", "hi");
                StandInGame.Wait(1f);
                Character holder = NameStore.FindHolder("alice");

                // A 20-unit hop does not start wandering. With WanderRadius at 0, even the far
                // teleport keeps the name on the same creature.
                Teleport(new Vector3(20f, 0f, 0f));
                Assert.False(host.Plugin.Assigner.IsWandering("alice"));
                ModConfig.WanderRadius.Value = 0f;
                Teleport(Far);
                Assert.False(host.Plugin.Assigner.IsWandering("alice"));
                Assert.Equal("alice", NameStore.GetViewer(holder));
            }
        }

        [Fact]
        public void Named_creatures_get_map_pins_up_to_MapPinLimit()
        {
            using (var host = new ModHost())
            {
                // Three named creatures against a limit of 2 give exactly two pins.
                ModConfig.MapPinLimit.Value = 2;
                host.Ae("test Ann");
                host.Ae("test Bo");
                host.Ae("test Cy");
                StandInGame.Wait(1f);
                var pins = Minimap.instance.m_pins;
                Assert.Equal(2, pins.Count);

                // A pin follows its creature, and a dead creature's pin makes room.
                Minimap.PinData first = pins[0];
                // A pin carries the viewer's name, so FindHolder finds the creature behind it.
                Character holder = NameStore.FindHolder(first.m_name);
                holder.transform.position += new Vector3(5f, 0f, 0f);
                StandInGame.Wait(1f);
                // One second after the creature moves, the pin sits exactly on its new position.
                Assert.Equal(holder.transform.position, first.m_pos);
                holder.Kill();
                StandInGame.Wait(1f);
                // After the death there are still two pins: the freed slot goes to the third named
                // creature, and the dead one's pin is gone.
                Assert.Equal(2, pins.Count);
                Assert.DoesNotContain(pins, p => p.m_name == first.m_name);

                ModConfig.MapPins.Value = false;
                StandInGame.Frame();
                // Turning MapPins off removes every pin within one frame.
                Assert.Empty(pins);
            }
        }

        [Fact]
        public void A_named_creature_calls_out_every_CallOutMinutes()
        {
            using (var host = new ModHost())
            {
                ModConfig.CallOutMinutes.Value = 1;
                // The sound command plays one effect, which confirms audio works before the
                // call-out is timed.
                Assert.Contains("Played 1 effect(s)", host.Ae("sound"));

                host.Ae("test Tess");
                Character holder = NameStore.FindHolder("Tess");
                // The expected clip prefix comes from the prefab name in lower case, e.g. a Boar
                // gives "sfx_boar_alerted".
                string alerted = "sfx_" + Utils.GetPrefabName(holder.gameObject).ToLowerInvariant() + "_alerted";
                AudioSource.Played.Clear();
                StandInGame.Wait(50f);
                // With a one-minute interval, nothing plays at 50 seconds, and the call-out has
                // come by 65 seconds.
                Assert.Empty(AudioSource.Played);
                StandInGame.Wait(15f);
                Assert.Contains(AudioSource.Played, clip => clip.StartsWith(alerted));
                AudioSource.Played.Clear();

                // A value of 0 turns call-outs off, so a further 65 seconds stay silent.
                ModConfig.CallOutMinutes.Value = 0;
                StandInGame.Wait(65f);
                Assert.Empty(AudioSource.Played);
            }
        }
    }
}
