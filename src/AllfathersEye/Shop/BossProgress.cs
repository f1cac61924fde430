using UnityEngine;

namespace AllfathersEye.Shop
{
    // Which boss a world has beaten, from the global keys the game sets the
    // moment a boss dies.
    internal static class BossProgress
    {
        /// <summary>
        /// Position i stands for tier value i + 1 in both Read and KeyFor, so reordering or
        /// inserting keys shifts every tier.
        /// </summary>
        private static readonly string[] Keys =
        {
            "defeated_eikthyr",
            "defeated_gdking",
            "defeated_bonemass",
            "defeated_dragon",
            "defeated_goblinking"
        };

        // The keys change rarely, so they are read at most once every ten
        // seconds.
        const float CacheSeconds = 10f;

        private static BossTier _cached = BossTier.None;
        /// <summary>
        /// MinValue makes the first Current call read the world rather than return the empty cache.
        /// </summary>
        private static float _cachedAt = float.MinValue;

        // When set, taken instead of the world's progress.
        public static BossTier? Override { get; set; }

        public static BossTier Current
        {
            get
            {
                if (Override.HasValue)
                {
                    return Override.Value;
                }
                float now = Time.unscaledTime;
                // A None read before the world loads is cached too, so the tier can lag for up to
                // ten seconds after the world appears.
                if (now - _cachedAt < CacheSeconds)
                {
                    return _cached;
                }
                _cachedAt = now;
                _cached = Read();
                return _cached;
            }
        }

        static BossTier Read()
        {
            var zone = ZoneSystem.instance;
            if (zone == null)
            {
                return BossTier.None;
            }

            // The last key that is set in sequence order is the furthest boss
            // beaten.
            var best = BossTier.None;
            for (int i = 0; i < Keys.Length; i++)
            {
                try
                {
                    if (zone.GetGlobalKey(Keys[i]))
                    {
                        // The highest set index wins without needing earlier keys: only
                        // defeated_bonemass set gives tier value 3. A key that throws counts as
                        // unset.
                        best = (BossTier)(i + 1);
                    }
                }
                catch (System.Exception)
                {
                }
            }
            return best;
        }

        public static void Reset()
        {
            _cached = BossTier.None;
            _cachedAt = float.MinValue;
            Override = null;
        }

        // The global key a given tier reads as beaten, or an empty string for
        // None.
        public static string KeyFor(BossTier tier)
        {
            int index = (int)tier - 1;
            return index >= 0 && index < Keys.Length ? Keys[index] : "";
        }

        public static string NameKey(BossTier tier)
        {
            switch (tier)
            {
                case BossTier.Eikthyr: return "shop.boss.eikthyr";
                case BossTier.Elder: return "shop.boss.elder";
                case BossTier.Bonemass: return "shop.boss.bonemass";
                case BossTier.Moder: return "shop.boss.moder";
                case BossTier.Yagluth: return "shop.boss.yagluth";
                default: return "";
            }
        }
    }
}
