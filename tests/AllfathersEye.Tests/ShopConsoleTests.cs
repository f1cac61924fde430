using System;
using System.Linq;
using Xunit;

namespace AllfathersEye.Tests
{
    /// <summary>The shop without a buyer (issue 5, jobs 4 and 7), through the plugin in the stand-in world.</summary>
    public sealed class ShopConsoleTests
    {
        /// <summary>
        /// Only living creatures count, and the "(" after the prefab name keeps a longer prefab
        /// that merely starts with the same letters from being counted.
        /// </summary>
        private static int Count(string prefab)
        {
            return Character.GetAllCharacters().Count(c => c != null && !c.IsDead() && c.gameObject.name.StartsWith(prefab + "(", StringComparison.Ordinal));
        }

        [Fact]
        public void AeShopListsVerifiesRunsAndTierUnlocks()
        {
            using (var host = new ModHost())
            {
                string list = host.Ae("shop");
                Assert.Contains("Shop: on | world tier None", list);
                Assert.Contains("!wood", list);
                Assert.Matches(@"!raid\s+500 VP  Wrath  locked until Eikthyr", list);

                string verify = host.Ae("shop verify");
                Assert.Contains("All 32 actions check out against this installation.", verify);
                Assert.Contains("Raids this world qualifies for:", verify);

                int boars = Count("Boar");
                // The boar action adds exactly three boars, as the count below shows.
                Assert.Contains("Ran boar. No points were charged.", host.Ae("shop boar"));
                Assert.Equal(boars + 3, Count("Boar"));
                Assert.Contains("Failed: already at full health", host.Ae("shop !heal"));
                Assert.Contains("No shop action matches 'unicorn'", host.Ae("shop unicorn"));

                // A forced tier unlocks tier-gated entries, so !iron turns from locked to ready.
                Assert.Contains("Pretending the world is at tier Elder", host.Ae("tier 2"));
                Assert.Matches(@"!iron\s+200 VP  Blessing  ready", host.Ae("shop"));
                Assert.Contains("Use a number from 0", host.Ae("tier 9"));
                ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
                StandInGame.Wait(10.5f); // the world's keys are read at most every ten seconds
                Assert.Contains("Reading the world again. Tier: Eikthyr", host.Ae("tier off"));

                // Leaving the world forgets the forced tier with the rest of the shop's world state.
                host.Ae("tier 5");
                host.LeaveWorld();
                host.EnterWorld();
                Assert.Contains("World tier: None (from the world)", host.Ae("tier"));
            }
        }

        [Fact]
        public void ShopSpawnsAreRemovedAfterTheirLifetimeUnlessTamedOrFighting()
        {
            using (var host = new ModHost())
            {
                // Five minutes, so a birth stamp eleven minutes old is past the lifetime.
                ModConfig.SpawnLifetimeMinutes.Value = 5;
                host.Ae("shop hares");
                host.Ae("shop boar");
                // The hares action gives six hares here.
                Assert.Equal(6, Count("Hare"));

                // Born eleven minutes ago: older than the lifetime. The boars are set on the player, so they stay.
                long old = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 11 * 60;
                foreach (Character c in Character.GetAllCharacters())
                {
                    ZDO zdo = c.GetComponent<ZNetView>().GetZDO();
                    // Only shop spawns carry a birth stamp above zero, so backdating touches no
                    // other creature.
                    if (zdo.GetLong("quabevan_ae_shop_born", 0L) > 0L) zdo.Set("quabevan_ae_shop_born", old);
                }
                Character tame = Character.GetAllCharacters().First(c => c.gameObject.name.StartsWith("Hare(", StringComparison.Ordinal));
                // A tamed spawn is kept past its lifetime: one hare must remain.
                tame.SetTamed(true);

                StandInGame.Wait(21f);
                Assert.Equal(1, Count("Hare"));
                int boars = Count("Boar");
                // The three shop boars are still fighting, so at least they remain.
                Assert.True(boars >= 3);
                // With the tamed hare's name taken out, the hover text may name no hare, so
                // removed hares leave no label behind.
                Assert.DoesNotContain("Hare", StandInGame.Hover().Replace(tame.GetHoverName(), ""));

                // Once the streamer is far away, the boars forget the fight and go too.
                Assert.True(Player.m_localPlayer.TeleportTo(new UnityEngine.Vector3(500f, 0f, 0f), UnityEngine.Quaternion.identity, true));
                StandInGame.Wait(21f);
                // Exactly the three shop boars go; any other boars stay.
                Assert.Equal(boars - 3, Count("Boar"));
            }
        }
    }
}
