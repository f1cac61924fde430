using System;
using System.Collections.Generic;
using UnityEngine;

namespace AllfathersEye.Shop
{
    // Shop spawns are stamped and swept on the real roster, not living as an object the mod holds a reference to. A cached
    // reference is dead after a zone clear, and "cleared" must cover everything this mod brought in.
    internal static class SpawnRegistry
    {
        /// <summary>
        /// These names are what spawns already in the world carry on their ZDO. Renaming one leaves
        /// those spawns unrecognised by Count, Sweep and BuyerOf.
        /// </summary>
        private const string BornKey = "quabevan_ae_shop_born";
        private const string HostileKey = "quabevan_ae_shop_hostile";

        private const string BuyerKey = "quabevan_ae_shop_buyer";
        private const string BuyerChannelKey = "quabevan_ae_shop_buyer_chan";
        private const string BuyerNameKey = "quabevan_ae_shop_buyer_name";

        private const float SweepIntervalSeconds = 20f;
        private const float CountCacheSeconds = 2f;

        private static float _nextSweepAt;

        // Who bought the thing standing here, when somebody did. Empty login means nobody did; the channel name rides
        // along for the pin, which has no other way back to "Twitch (bit)".
        public static void Mark(Character creature, bool hostile, BuyerMark buyer)
        {
            // A null or unnetworked creature is left unmarked, so it is never counted or swept.
            if (creature == null) { return; }
            ZNetView zNet = creature.GetComponent<ZNetView>();
            if (zNet == null || !zNet.IsValid()) { return; }
            try
            {
                // Wall-clock Unix seconds rather than game time, so the lifetime also runs while
                // the world is not loaded.
                zNet.GetZDO().Set(BornKey, NowUnix());
                zNet.GetZDO().Set(HostileKey, hostile);
                // Buyer keys are written only for a paid spawn; BuyerOf treats an empty login as
                // unpaid.
                if (buyer.IsSome)
                {
                    zNet.GetZDO().Set(BuyerKey, buyer.Login);
                    zNet.GetZDO().Set(BuyerNameKey, buyer.Name);
                    zNet.GetZDO().Set(BuyerChannelKey, buyer.Channel);
                }
            }
            catch (Exception) { }
            // The cap has to see a spawn the moment it exists, not two seconds later.
            _countedAt = float.MinValue;
        }

        public static bool IsShopSpawn(Character creature)
        {
            // A born stamp of 0 means not a shop spawn. Any failure to read it also gives 0.
            return BornAt(creature) > 0L;
        }

        // Who paid for this shop spawn. False for one nobody paid for, which is most of them and including the spawns
        // made before this existed.
        public static bool BuyerOf(Character creature, out BuyerMark buyer)
        {
            buyer = default(BuyerMark);
            if (creature == null) { return false; }
            try
            {
                ZNetView zNet = creature.GetComponent<ZNetView>();
                if (zNet == null || !zNet.IsValid()) { return false; }
                ZDO zdo = zNet.GetZDO();
                string login = zdo.GetString(BuyerKey, "");
                if (login.Length == 0) { return false; }
                buyer = new BuyerMark(login, zdo.GetString(BuyerNameKey, ""), zdo.GetString(BuyerChannelKey, ""));
                return true;
            }
            catch (Exception) { return false; }
        }

        // The alive shop spawns, split by what the player bought.
        public static void Count(out int hostile, out int harmless)
        {
            float now = Time.unscaledTime;
            // Within two seconds the cached counts are returned. Mark and Sweep set _countedAt to
            // the lowest float to force a recount.
            if (now - _countedAt < CountCacheSeconds) { hostile = _aliveHostile; harmless = _aliveHarmless; return; }
            _countedAt = now;
            _aliveHostile = 0;
            _aliveHarmless = 0;

            List<Character> all = Character.GetAllCharacters();
            if (all != null)
            {
                for (int i = 0; i < all.Count; i++)
                {
                    Character c = all[i];
                    if (c == null || c.IsDead()) { continue; }
                    if (!IsShopSpawn(c)) { continue; }
                    if (WasHostile(c)) { _aliveHostile++; } else { _aliveHarmless++; }
                }
            }
            hostile = _aliveHostile;
            harmless = _aliveHarmless;
        }

        public static void Sweep(int lifetimeMinutes)
        {
            float now = Time.unscaledTime;
            // Runs at most once every 20 s. The timer advances even when lifetime is 0 or there is
            // no scene.
            if (now < _nextSweepAt) { return; }
            _nextSweepAt = now + SweepIntervalSeconds;

            // A lifetime of zero or less turns expiry off.
            if (lifetimeMinutes <= 0) { return; }
            if (ZNetScene.instance == null) { return; }

            // With a 30 minute lifetime the cutoff is now minus 1800 s, so a spawn born 1801 s ago
            // goes and one born 1799 s ago stays.
            long cutoff = NowUnix() - lifetimeMinutes * 60L;
            List<Character> all = Character.GetAllCharacters();
            if (all == null) { return; }

            // Removal happens after the walk, so the roster is not changed while it is being
            // iterated.
            Scratch.Clear();
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null || c.IsDead()) { continue; }
                long born = BornAt(c);
                if (born <= 0L || born > cutoff) { continue; }
                // Tamed or fighting spawns outlive their lifetime. They are looked at again on
                // each later sweep.
                if (IsTamed(c) || IsFighting(c)) { continue; }
                Scratch.Add(c);
            }
            for (int i = 0; i < Scratch.Count; i++) { Remove(Scratch[i]); }
            if (Scratch.Count > 0)
            {
                _countedAt = float.MinValue;
                if (ModConfig.DebugLogging) { AllfathersEyePlugin.Log.LogDebug("shop: removed " + Scratch.Count + " expired spawn(s)"); }
            }
            Scratch.Clear();
        }

        private static void Remove(Character creature)
        {
            try
            {
                ZNetView zNet = creature.GetComponent<ZNetView>();
                if (zNet == null || !zNet.IsValid()) { return; }
                // The destroy is made as owner, and ownership is claimed first when another peer
                // holds it.
                if (!zNet.IsOwner()) { zNet.ClaimOwnership(); }
                ZNetScene.instance.Destroy(creature.gameObject);
            }
            catch (Exception e)
            {
                if (ModConfig.DebugLogging) { AllfathersEyePlugin.Log.LogDebug("shop: could not remove a spawn: " + e.Message); }
            }
        }

        private static long BornAt(Character creature)
        {
            if (creature == null) { return 0L; }
            try
            {
                ZNetView zNet = creature.GetComponent<ZNetView>();
                if (zNet == null || !zNet.IsValid()) { return 0L; }
                return zNet.GetZDO().GetLong(BornKey, 0L);
            }
            catch (Exception) { return 0L; }
        }

        private static bool WasHostile(Character creature)
        {
            try
            {
                ZNetView zNet = creature.GetComponent<ZNetView>();
                if (zNet == null || !zNet.IsValid()) { return false; }
                return zNet.GetZDO().GetBool(HostileKey, false);
            }
            catch (Exception) { return false; }
        }

        private static bool IsTamed(Character creature)
        {
            try
            {
                // Either the character's own flag or a Tameable component counts as tamed.
                if (creature.IsTamed()) { return true; }
                Tameable tameable = creature.GetComponent<Tameable>();
                return tameable != null && tameable.IsTamed();
            }
            catch (Exception) { return false; }
        }

        private static bool IsFighting(Character creature)
        {
            try
            {
                MonsterAI ai = creature.GetBaseAI() as MonsterAI;
                // Only a MonsterAI with a target creature counts as fighting; any other AI never
                // does.
                return ai != null && ai.GetTargetCreature() != null;
            }
            catch (Exception) { return false; }
        }

        private static long NowUnix()
        {
            // Seconds since the Unix epoch in UTC, the same scale the born stamp is written in.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        public static void Reset()
        {
            // Clears the throttle and the cache so the next Count and Sweep both run at once.
            _nextSweepAt = 0f;
            _countedAt = float.MinValue;
            _aliveHostile = 0;
            _aliveHarmless = 0;
            Scratch.Clear();
        }

        // The count the caps read, cached because they are checked on actions arriving by the hundred. The lowest
        // float, not zero: a float is initialised to zero, which would make the very first count read two seconds
        // stale and say "0" while a purchased boss stood in the room.
        private static float _countedAt = float.MinValue;
        private static int _aliveHostile;
        private static int _aliveHarmless;

        /// <summary>
        /// Reused by every sweep so a sweep does not allocate a new list.
        /// </summary>
        private static readonly List<Character> Scratch = new List<Character>(128);
    }
}
