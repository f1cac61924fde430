using System;
using System.Collections.Generic;

namespace AllfathersEye.Naming
{
    /// <summary>
    /// The handful of facts about a creature that several features need, in
    /// one place so they never disagree.
    /// </summary>
    internal static class CreatureTraits
    {
        /// <summary>
        /// A creature is harmless when it is not a boss and is either driven
        /// by an AnimalAI or on the list of harmless prefabs below.
        /// </summary>
        public static bool IsHarmless(Character character)
        {
            // A missing creature is never counted as harmless.
            if (character == null)
            {
                return false;
            }

            // A boss is never harmless; this goes by what the creature
            // declares about itself.
            if (character.IsBoss())
            {
                return false;
            }

            // If the AI cannot be read, the prefab list below still decides.
            try
            {
                if (character.GetBaseAI() is AnimalAI)
                {
                    return true;
                }
            }
            catch
            {
            }

            // The prefab name is compared without regard to case.
            return HarmlessPrefabs.Contains(NameStore.GetPrefabName(character, null));
        }

        public static string Describe(Character character)
        {
            if (character == null)
            {
                return "gone";
            }
            // Order matters: a boss reads "boss" even if tamed, and a tamed creature reads "tamed"
            // even if it would otherwise be hostile.
            if (character.IsBoss())
            {
                return "boss";
            }
            if (character.IsTamed())
            {
                return "tamed";
            }
            if (!IsHarmless(character))
            {
                return "hostile";
            }
            return "harmless";
        }

        /// <summary>
        /// Prefabs counted as harmless whatever AI drives them.
        /// </summary>
        private static readonly HashSet<string> HarmlessPrefabs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Deer",
            "Hare",
            "Hen",
            "Chicken",
            "Seagal",
            "Crow",

            "Fish1",
            "Fish2",
            "Fish3",
            "Fish4_cave",
            "Fish5",

            "Boar_piggy",
            "Lox_Calf",
            "Wolf_cub",
            "Asksvin_hatchling"
        };
    }
}
