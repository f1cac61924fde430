using System;
using System.Collections.Generic;
using UnityEngine;

namespace AllfathersEye.Shop
{
    /// <summary>
    /// Decides which of Valheim's own raids the shop will trigger, and which raids are on offer at all.
    ///
    /// The game keeps a list of random events. A raid is one that is enabled, has a name, spawns
    /// creatures and lasts for a while. Weather-only events are events too, but they spawn nothing
    /// and are not offered.
    ///
    /// Nothing is hardcoded, because raids are new content every Valheim update.
    /// </summary>
    internal static class RaidPicker
    {
        private const float RaidReach = 150f;

        /// <summary>
        /// The name to hand RandEventSystem to start the next raid. Empty means no raid was available.
        /// </summary>
        public static string Choose(RandEventSystem events, List<Player> present, RaidDifficulty difficulty)
        {
            var candidate = Pick(events, present, difficulty);
            return candidate != null ? (candidate.m_name ?? "") : "";
        }

        /// <summary>
        /// A random eligible raid at the biome tier the difficulty asks for.
        /// </summary>
        private static RandomEvent Pick(RandEventSystem events, List<Player> present, RaidDifficulty difficulty)
        {
            // Eligible and Preferred are shared static buffers that every call overwrites.
            Collect(events, present);

            if (Eligible.Count == 0)
            {
                return null;
            }
            if (difficulty == RaidDifficulty.Anything)
            {
                return Eligible[Rng(Eligible.Count)];
            }

            // Find the most advanced tier among the eligible raids. Gentle aims one tier lower and
            // takes the highest tier at or below that; with nothing there it falls back to the top.
            var top = 0;
            for (var i = 0; i < Eligible.Count; i++)
            {
                var rank = RankOf(Eligible[i]);
                if (rank > top)
                {
                    top = rank;
                }
            }

            // Example: eligible ranks 1, 2 and 4 give top 4. Gentle wants 3, finds 2 as the
            // highest rank at or below that, and picks among the rank-2 raids.
            var wanted = difficulty == RaidDifficulty.Gentle ? top - 1 : top;
            if (wanted < 0)
            {
                wanted = 0;
            }

            var tier = -1;
            for (var i = 0; i < Eligible.Count; i++)
            {
                var rank = RankOf(Eligible[i]);
                if (rank <= wanted && rank > tier)
                {
                    tier = rank;
                }
            }
            // Only Gentle can land here. If every eligible raid sits at rank 3, nothing is at or
            // below 2, so it falls back to rank 3.
            if (tier < 0)
            {
                tier = top;
            }

            Preferred.Clear();
            for (var i = 0; i < Eligible.Count; i++)
            {
                if (RankOf(Eligible[i]) == tier)
                {
                    Preferred.Add(Eligible[i]);
                }
            }

            // The tier is always the rank of some eligible raid, so Preferred holds at least one
            // entry here.
            return Preferred.Count > 0 ? Preferred[Rng(Preferred.Count)] : null;
        }

        /// <summary>Fills Eligible with the raids these players could get right now.</summary>
        private static void Collect(RandEventSystem events, List<Player> present)
        {
            Eligible.Clear();
            if (events == null || events.m_events == null)
            {
                return;
            }

            for (var i = 0; i < events.m_events.Count; i++)
            {
                var candidate = events.m_events[i];
                if (IsRaid(candidate) && KeysAllow(candidate) && EveryoneQualifies(events, present, candidate))
                {
                    Eligible.Add(candidate);
                }
            }
        }

        /// <summary>Whether a random-event record is one of the raids.</summary>
        public static bool IsRaid(RandomEvent candidate)
        {
            if (candidate == null)
            {
                return false;
            }
            if (!candidate.m_enabled || candidate.m_devDisabled)
            {
                return false;
            }
            if (string.IsNullOrEmpty(candidate.m_name))
            {
                return false;
            }
            if (candidate.m_spawn == null || candidate.m_spawn.Count == 0)
            {
                // An event that spawns nothing is not a raid.
                return false;
            }
            // Events without a positive duration are set aside as well.
            return candidate.m_duration > 0f;
        }

        /// <summary>
        /// Would RandEventSystem accept this event for these players? A raid the game will not let
        /// them into must not be offered at all.
        ///
        /// With no players to judge, the raid stays available. If the check throws, it is refused.
        /// </summary>
        private static bool EveryoneQualifies(RandEventSystem events, List<Player> present, RandomEvent candidate)
        {
            if (present == null || present.Count == 0)
            {
                return true;
            }

            try
            {
                for (var i = 0; i < present.Count; i++)
                {
                    // A null entry is skipped rather than withholding the raid.
                    if (present[i] == null)
                    {
                        continue;
                    }
                    // One player who is not ready withholds the raid for everyone, so the least
                    // advanced player present decides.
                    if (!events.PlayerIsReadyForEvent(present[i], candidate))
                    {
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>Whether the world's global keys allow this event.</summary>
        private static bool KeysAllow(RandomEvent candidate)
        {
            // Without a zone system the global keys cannot be read, so every raid is refused.
            var zones = ZoneSystem.instance;
            if (zones == null)
            {
                return false;
            }

            try
            {
                if (candidate.m_requiredGlobalKeys != null)
                {
                    for (var i = 0; i < candidate.m_requiredGlobalKeys.Count; i++)
                    {
                        // Every required key must be set.
                        if (!zones.GetGlobalKey(candidate.m_requiredGlobalKeys[i]))
                        {
                            return false;
                        }
                    }
                }
                if (candidate.m_notRequiredGlobalKeys != null)
                {
                    for (var i = 0; i < candidate.m_notRequiredGlobalKeys.Count; i++)
                    {
                        // Any one of these keys being set blocks the raid.
                        if (zones.GetGlobalKey(candidate.m_notRequiredGlobalKeys[i]))
                        {
                            return false;
                        }
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>How far along the biome progression a raid belongs. 0 when it matches none.</summary>
        public static int RankOf(RandomEvent candidate)
        {
            if (candidate == null)
            {
                return 0;
            }

            // m_biome is a flag mask, so the highest matching index wins. A raid flagged Swamp and
            // Mountain ranks 4, not 2. Meadows and unmatched biomes both give 0.
            var highest = 0;
            for (var i = 0; i < Progression.Length; i++)
            {
                if ((candidate.m_biome & Progression[i]) != 0)
                {
                    highest = i;
                }
            }
            return highest;
        }

        /// <summary>The most advanced Progression biome a record covers, else its raw biome; "?" for no record.</summary>
        public static string BiomeOf(RandomEvent candidate)
        {
            if (candidate == null)
            {
                return "?";
            }
            // Searching from the end keeps this in agreement with RankOf.
            for (var i = Progression.Length - 1; i >= 0; i--)
            {
                if ((candidate.m_biome & Progression[i]) != 0)
                {
                    return Progression[i].ToString();
                }
            }
            return candidate.m_biome.ToString();
        }

        /// <summary>
        /// The players a raid cast near them would be targeted at: everyone within reach of the spot,
        /// which falls back to the local player so single-player raids still start.
        /// </summary>
        public static List<Player> PlayersNear(Vector3 position)
        {
            var nearby = new List<Player>(4);
            var all = Player.GetAllPlayers();
            if (all != null)
            {
                for (var i = 0; i < all.Count; i++)
                {
                    if (all[i] == null)
                    {
                        continue;
                    }
                    // Players farther than RaidReach from the spot are left out.
                    if (Vector3.Distance(all[i].transform.position, position) > RaidReach)
                    {
                        continue;
                    }
                    nearby.Add(all[i]);
                }
            }

            var local = Player.m_localPlayer;
            // The local player is added only when nobody else is in reach, even if they stand far
            // away. With no local player either, the list stays empty, and EveryoneQualifies then
            // lets every raid through.
            if (nearby.Count == 0 && local != null)
            {
                nearby.Add(local);
            }
            return nearby;
        }

        /// <summary>How many records were looked at, and why each was set aside. For the command log.</summary>
        public static string Summarise(RandEventSystem events, List<Player> present)
        {
            if (events == null || events.m_events == null)
            {
                return "no event system";
            }

            var total = 0;
            var notRaids = 0;
            var keys = 0;
            var progress = 0;
            for (var i = 0; i < events.m_events.Count; i++)
            {
                var candidate = events.m_events[i];
                total++;
                // The checks run in the same order as Collect, and each record is counted under
                // its first failing reason only.
                if (!IsRaid(candidate))
                {
                    notRaids++;
                }
                else if (!KeysAllow(candidate))
                {
                    keys++;
                }
                else if (!EveryoneQualifies(events, present, candidate))
                {
                    progress++;
                }
            }

            // For the same inputs, this equals the number of raids Collect would put in Eligible.
            var usable = total - notRaids - keys - progress;
            return usable + " usable of " + total + " events (" + notRaids + " not raids, "
                + keys + " blocked by world keys, " + progress + " blocked by player progress, judged against "
                + (present != null ? present.Count : 0) + " player(s))";
        }

        /// <summary>The command log: what is on offer and what would be picked.</summary>
        public static void Describe(RandEventSystem events, List<Player> present, Action<string> report)
        {
            if (events == null || events.m_events == null)
            {
                report("   no event system - load a world first");
                return;
            }

            var total = 0;
            var notRaids = 0;
            for (var i = 0; i < events.m_events.Count; i++)
            {
                total++;
                if (!IsRaid(events.m_events[i]))
                {
                    notRaids++;
                }
            }
            // Overwrites the shared Eligible buffer, which the sort below then reorders in place.
            Collect(events, present);

            report("   " + total + " events, " + notRaids + " of them not raids (boss weather, fimbulvinter)");
            report("   judged against " + (present != null ? present.Count : 0) + " player(s) nearby - the least advanced one decides");
            if (Eligible.Count == 0)
            {
                report("   none available here yet");
                return;
            }

            // Least advanced first.
            Eligible.Sort(delegate(RandomEvent a, RandomEvent b)
            {
                return RankOf(a).CompareTo(RankOf(b));
            });

            for (var i = 0; i < Eligible.Count; i++)
            {
                var candidate = Eligible[i];
                report("   " + BiomeOf(candidate).PadRight(12) + candidate.m_name + "  "
                    + candidate.m_duration.ToString("0") + "s  " + candidate.m_spawn.Count + " spawner(s)"
                    + (candidate.m_nearBaseOnly ? "  (vanilla picks this one only near a base)" : ""));
            }

            // Choose runs Collect again, which discards the sort above. The pick is random, so
            // repeated calls may report different raids.
            var choice = Choose(events, present, ModConfig.RaidDifficultySetting.Value);
            report("   -> " + ModConfig.RaidDifficultySetting.Value + " would pick: " + (choice.Length > 0 ? choice : "nothing"));
        }

        private static int Rng(int count)
        {
            // The upper bound is exclusive for ints, giving 0 to count - 1.
            return UnityEngine.Random.Range(0, count);
        }

        /// <summary>Biomes in the order the game is usually played through.</summary>
        private static readonly Heightmap.Biome[] Progression = new Heightmap.Biome[]
        {
            Heightmap.Biome.Meadows,
            Heightmap.Biome.BlackForest,
            Heightmap.Biome.Swamp,
            Heightmap.Biome.Ocean,
            Heightmap.Biome.Mountain,
            Heightmap.Biome.Plains,
            Heightmap.Biome.Mistlands,
            Heightmap.Biome.AshLands,
            Heightmap.Biome.DeepNorth
        };

        /// <summary>
        /// Reused between calls to avoid allocating. 32 is only the starting capacity.
        /// </summary>
        private static readonly List<RandomEvent> Eligible = new List<RandomEvent>(32);

        private static readonly List<RandomEvent> Preferred = new List<RandomEvent>(32);
    }
}
