using System;
using UnityEngine;

namespace AllfathersEye.Shop
{
    // Finding a spot for a shop spawn. Near the player, on level ground, not in a monster-free zone, not inside a
    // place somebody built to out-live the monsters, and never on top of someone's roof. The last clause is not
    // decoration: a harmless spawn comes with its own lifetime, so dropping one onto a roof means it walks off the
    // edge and despawns while someone watches a shop they paid for. A boss is worse, it falls.
    internal static class SpawnPlacement
    {
        // Ground placement: ZoneSystem.FindFloor on x,z.
        private const int MaxAttempts = 10;
        private const float MinDistance = 8f;
        private const float MaxDistance = 15f;

        private const float RoofProbeHeight = 10f;
        private const float BaseCheckRadius = 0.5f;

        /// <summary>
        /// Returns false with a reason when nothing fits, and position is then left at the input
        /// point. It tries up to ten random points on a ring 8 to 15 m from the input point.
        /// </summary>
        public static bool TryFind(Vector3 around, out Vector3 position, out string reason)
        {
            position = around;
            reason = "";
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null) { reason = "no ZoneSystem"; return false; }

            int blockedBase = 0;
            int blockedRoof = 0;
            int noGround = 0;

            for (int attempt = 0; attempt < MaxAttempts; attempt++)
            {
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float radius = UnityEngine.Random.Range(MinDistance, MaxDistance);
                // Only x and z move here; y comes from the floor probe. For example, angle 0 and
                // radius 10 gives the input point plus (10, 0, 0).
                Vector3 candidate = around + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);

                float y;
                // The floor probe starts 10 m above the candidate so it finds ground higher than
                // the player. It may land on a roof, which IsUnderRoof then catches.
                if (!zones.FindFloor(candidate + Vector3.up * RoofProbeHeight, out y)) { noGround++; continue; }
                candidate.y = y;

                if (EffectArea.IsPointInsideNoMonsterArea(candidate) != null) { blockedBase++; continue; }
                // Player bases only: cart-ruin and Odin's Mist flags cover stretches of open ground that a monster
                // is perfectly at home on, which is most of ruins. The 0.5 m circle rule that keeps the flag's
                // painted edge from trapping the spawn survives, scoped to the base flag alone, where it belongs.
                if (EffectArea.IsPointInsideArea(candidate, EffectArea.Type.PlayerBase, BaseCheckRadius) != null) { blockedBase++; continue; }
                if (IsUnderRoof(candidate)) { blockedRoof++; continue; }

                position = candidate;
                return true;
            }

            // The counters show which rule rejected the tries, e.g. "base 4, roof 3, ground 3"
            // adds up to the ten attempts.
            reason = "no spot in " + MaxAttempts + " tries (base " + blockedBase + ", roof " + blockedRoof + ", ground " + noGround + ")";
            return false;
        }

        // Whether something sits just above the point. A raycast for the mask rather than Physics.OverlapSphere with a
        // Collider[] array: the latter allocates on every probe, this does not. It starts a metre below the point: the
        // floor probe comes down from above and may have landed on the roof itself, which this then hits from below.
        private static bool IsUnderRoof(Vector3 point)
        {
            int mask = RoofMask();
            // A mask of 0 means the layer lookup failed, and the point is treated as open sky.
            if (mask == 0) { return false; }
            try
            {
                // An 11 m ray, from 1 m below the point to the 10 m probe height, so a roof the
                // floor probe stood on is included.
                return Physics.Raycast(point + Vector3.down, Vector3.up, RoofProbeHeight + 1f, mask);
            }
            catch (Exception)
            {
                // If the probe cannot be made, let the spawn through rather than refusing forever.
                return false;
            }
        }

        // The layers Character.m_onlyCheckStaticGroundContactMask is built from, plus the piece mask this depends on,
        // resolved once. 0 means the lookup failed and the check reports clear.
        private static int _roofMask = -1;

        private static int RoofMask()
        {
            // -1 means not resolved yet. A failed lookup caches 0, so it is not retried every
            // probe.
            if (_roofMask >= 0) { return _roofMask; }
            try
            {
                _roofMask = LayerMask.GetMask("piece", "static_solid", "Default_small");
            }
            catch (Exception)
            {
                _roofMask = 0;
            }
            return _roofMask;
        }

        /// <summary>
        /// Forces the layer mask to be looked up again on the next probe.
        /// </summary>
        public static void Reset()
        {
            _roofMask = -1;
        }
    }
}
