/*
 * Runs after Player.TeleportTo and acts only on a successful jump by the local player. The target
 * must lie farther than the configured wander radius from the player's current transform position.
 * It then asks the assigner to collect the named creatures for travel. A radius of zero or less
 * turns the feature off. Any exception is logged once and then swallowed.
 */
using HarmonyLib;
using UnityEngine;

namespace AllfathersEye.Patches
{
    // A successful teleport further than the wander radius takes the named
    // creatures along.
    [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
    internal static class TeleportPatch
    {
        private static bool _loggedFailure;

        [HarmonyPostfix]
        private static void Postfix(Player __instance, Vector3 pos, bool __result)
        {
            try
            {
                if (!__result)
                {
                    return;
                }

                // Only the local player's travel concerns the plugin.
                if (__instance == null || __instance != Player.m_localPlayer)
                {
                    return;
                }

                float wander = ModConfig.WanderRadius.Value;
                if (wander <= 0f)
                {
                    return;
                }

                // Squared distances avoid a square root. Example: a radius of 20 gives 400, so a
                // target 15 away (225) is ignored and one 25 away (625) triggers collection.
                if ((pos - __instance.transform.position).sqrMagnitude <= wander * wander)
                {
                    return;
                }

                AllfathersEyePlugin plugin = AllfathersEyePlugin.Instance;
                if (plugin == null || plugin.Assigner == null)
                {
                    return;
                }

                plugin.Assigner.CollectSoulsForTravel();
            }
            catch (System.Exception ex)
            {
                if (!_loggedFailure)
                {
                    _loggedFailure = true;
                    AllfathersEyePlugin.Log.LogError(
                        "TeleportPatch failed, souls will no longer travel with you: " + ex);
                }
            }
        }
    }
}
