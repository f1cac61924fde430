/*
 * Runs before the player's death is processed and reports it only for the local player while the
 * plugin is enabled. The last hit's attacker must carry a viewer, or else a shop buyer mark, and
 * the buyer's Login is used then. The broadcast carries the kind, the viewer, channel and name
 * token of the attacker, the dying player's ZDO id, and the victim's name without rich-text tags.
 * Any exception is logged once and then swallowed.
 */
using AllfathersEye.Feed;
using AllfathersEye.Naming;
using HarmonyLib;

namespace AllfathersEye.Patches
{
    // Announces the local player's death when the last hit came from a
    // viewer's creature or from a creature a shopper sent.
    [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
    internal static class PlayerDeathPatch
    {
        /// <summary>
        /// One-shot log flag, set after the first logged error.
        /// </summary>
        private static bool _loggedFailure;

        [HarmonyPrefix]
        private static void Prefix(Player __instance)
        {
            try
            {
                if (__instance == null || !ModConfig.Enabled.Value)
                {
                    return;
                }

                // Only the local player reports.
                if (__instance != Player.m_localPlayer)
                {
                    return;
                }

                // The type pattern also rejects a null last hit.
                if (!(__instance.m_lastHit is HitData hit))
                {
                    return;
                }

                Character attacker = hit.GetAttacker();
                if (attacker == null)
                {
                    return;
                }

                // Killed by a viewer's creature by default. This switches to the shop-spawn kind
                // only when the attacker has no viewer but has a buyer mark.
                FeedEventKind kind = FeedEventKind.PlayerKilled;
                string viewer = NameStore.GetViewer(attacker);
                string channel = NameStore.GetChannel(attacker);
                if (viewer.Length == 0)
                {
                    // A shop spawn carries its buyer instead.
                    if (!AllfathersEye.Shop.SpawnRegistry.BuyerOf(
                            attacker, out AllfathersEye.Shop.BuyerMark mark))
                    {
                        return;
                    }

                    kind = FeedEventKind.PlayerKilledByShopSpawn;
                    // The buyer's Login is used here, where the hover label shows the mark's Name.
                    viewer = mark.Login;
                    channel = mark.Channel;
                }

                AllfathersEyePlugin plugin = AllfathersEyePlugin.Instance;
                if (plugin == null || plugin.Network == null)
                {
                    return;
                }

                // The view checked here is the dying player's, and its ZDO id is what gets
                // broadcast, not the attacker's.
                ZNetView view = __instance.m_nview;
                if (view == null || !view.IsValid())
                {
                    return;
                }

                string victim = __instance.GetPlayerName();
                plugin.Network.Broadcast(
                    kind,
            viewer,
                    channel,
                    NameAssigner.NameToken(attacker),
                    view.GetZDO().m_uid,
                    string.IsNullOrEmpty(victim) ? "" : StringExtensionMethods.RemoveRichTextTags(victim));
            }
            catch (System.Exception ex)
            {
                if (!_loggedFailure)
                {
                    _loggedFailure = true;
                    AllfathersEyePlugin.Log.LogError(
                        "PlayerDeathPatch failed, player deaths will no longer be "
                        + "reported: " + ex);
                }
            }
        }
    }
}
