/*
 * Runs before a creature's death is processed and unbinds the creature's viewer before any config
 * check. The viewer is removed from NameStore and the assigner is told, even when the plugin is
 * disabled. The broadcast happens only when the plugin is enabled, this peer owns the creature,
 * and the network object exists. It carries the event kind, viewer, channel, name token, the
 * creature's ZDO id and the killer's name.
 */
using AllfathersEye.Feed;
using AllfathersEye.Naming;
using HarmonyLib;

namespace AllfathersEye.Patches
{
    // Character.OnDeath forgets the viewer a creature carried and, on the
    // creature's owner, broadcasts the death together with the player who
    // landed the last hit, if there was one.
    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    internal static class DeathPatch
    {
        /// <summary>
        /// One-shot flag. After the first logged error, later failures are swallowed silently while
        /// the prefix keeps running on every death.
        /// </summary>
        private static bool _loggedFailure;

        [HarmonyPrefix]
        private static void Prefix(Character __instance)
        {
            try
            {
                if (__instance == null)
                {
                    return;
                }

                // Forget the viewer regardless of the feed toggles.
                string viewer = NameStore.GetViewer(__instance);
                // Creatures with no viewer leave here, so their deaths are neither forgotten nor
                // broadcast.
                if (viewer.Length == 0)
                {
                    return;
                }

                NameStore.Forget(viewer);

                AllfathersEyePlugin plugin = AllfathersEyePlugin.Instance;
                if (plugin != null && plugin.Assigner != null)
                {
                    plugin.Assigner.NoteDeath(viewer);
                }

                if (!ModConfig.Enabled.Value)
                {
                    return;
                }

                // Only the creature's owner broadcasts, so one death is
                // reported once.
                ZNetView view = __instance.m_nview;
                if (view == null || !view.IsValid() || !view.IsOwner())
                {
                    return;
                }

                if (plugin == null || plugin.Network == null)
                {
                    return;
                }

                // An empty killer name selects Died, a player's name selects DiedToPlayer. For
                // example, a named wolf killed by a player yields DiedToPlayer plus that player's
                // name.
                string killer = KillerName(__instance);
                FeedEventKind kind = killer.Length > 0
                    ? FeedEventKind.DiedToPlayer
                    : FeedEventKind.Died;

                // The creature's ZDO id goes along with the event, alongside the viewer and
                // channel.
                plugin.Network.Broadcast(
                    kind,
                    viewer,
                    NameStore.GetChannel(__instance),
                    NameAssigner.NameToken(__instance),
                    view.GetZDO().m_uid,
                    killer);
            }
            catch (System.Exception ex)
            {
                if (!_loggedFailure)
                {
                    _loggedFailure = true;
                    AllfathersEyePlugin.Log.LogError(
                        "DeathPatch failed, deaths will no longer be reported: " + ex);
                }
            }
        }

        private static string KillerName(Character victim)
        {
            HitData hit = victim.m_lastHit;
            if (hit == null)
            {
                return "";
            }

            Character attacker = hit.GetAttacker();
            // A missing last hit, a missing attacker or a non-player attacker all give an empty
            // name. The player's name is stripped of rich-text tags.
            if (attacker == null || !attacker.IsPlayer())
            {
                return "";
            }

            if (!(attacker is Player player))
            {
                return "";
            }

            string name = player.GetPlayerName();
            return string.IsNullOrEmpty(name) ? "" : StringExtensionMethods.RemoveRichTextTags(name);
        }
    }
}
