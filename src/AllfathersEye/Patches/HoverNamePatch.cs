/*
 * Decorates every character's hover name with its viewer, or with the shopper who sent it, after
 * other postfixes have produced the base name. It looks up the viewer and channel, and falls back
 * to the shop buyer mark when the option is on. It composes the label from an optional epithet, a
 * channel color tag and the configured layout. Results are cached per instance and reused while
 * the generation, viewer, channel, base name and sent flag all still match. InvalidateCache and
 * Reset move the generation on, and Prune drops entries for destroyed instances.
 */
using System.Collections.Generic;
using AllfathersEye.Naming;
using AllfathersEye.Records;
using HarmonyLib;

namespace AllfathersEye.Patches
{
    // GetHoverName gets the viewer's name, or the name of the shopper who
    // sent the creature, folded into the creature's own name.
    [HarmonyPatch(typeof(Character), nameof(Character.GetHoverName))]
    internal static class HoverNamePatch
    {
        /// <summary>
        /// One-shot log flag; after the first error, failures stay silent and the base name is left
        /// as it was.
        /// </summary>
        private static bool _loggedFailure;

        // The hover name is read every frame, so composed labels are cached
        // per instance until the generation moves on.
        private static readonly Dictionary<Character, Entry> Cache =
            new Dictionary<Character, Entry>(64);
        /// <summary>
        /// Scratch dictionary reused by Prune, so a pass allocates no new dictionary.
        /// </summary>
        private static readonly Dictionary<Character, Entry> Survivors =
            new Dictionary<Character, Entry>(64);

        /// <summary>
        /// Entries are stamped with this value, so bumping it marks every entry stale without
        /// touching the dictionary.
        /// </summary>
        private static int _generation = 1;

        /// <summary>
        /// Mutable, so a stale entry is refreshed in place rather than replaced.
        /// </summary>
        private sealed class Entry
        {
            public string Viewer;
            public string Channel;
            public string BaseName;
            public string Result;
            public bool Sent;
            public int Generation;
        }

        /// <summary>
        /// Drops cached labels so the next hover read recomposes.
        /// </summary>
        public static void InvalidateCache()
        {
            // Entries stay in the cache but fail the generation check, so each recomposes on its
            // next read.
            _generation++;
        }

        /// <summary>
        /// Running last among postfixes means __result already holds every other patch's changes to
        /// the name.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Character __instance, ref string __result)
        {
            try
            {
                if (!ModConfig.Enabled.Value)
                {
                    return;
                }

                if (__instance == null)
                {
                    return;
                }

                // A creature without a viewer may still carry the name of
                // the shopper who sent it.
                bool sent = false;
                string viewer = NameStore.GetViewer(__instance);
                string channel = NameStore.GetChannel(__instance);
                if (viewer.Length == 0)
                {
                    if (!ModConfig.ShowShopSender.Value)
                    {
                        return;
                    }

                    if (!Shop.SpawnRegistry.BuyerOf(__instance,
                            out AllfathersEye.Shop.BuyerMark mark))
                    {
                        return;
                    }

                    // The buyer mark's Name is what the label shows.
                    viewer = mark.Name;
                    channel = mark.Channel;
                    sent = true;
                }

                if (viewer.Length == 0)
                {
                    return;
                }

                string baseName = __result ?? "";
                // Example: if another mod alters the base name, the BaseName check fails and the
                // label is recomposed around the new text.
                if (Cache.TryGetValue(__instance, out Entry entry)
                    && entry.Generation == _generation
                    && entry.Sent == sent
                    && string.Equals(entry.Viewer, viewer, System.StringComparison.Ordinal)
                    && string.Equals(entry.Channel, channel, System.StringComparison.Ordinal)
                    && string.Equals(entry.BaseName, baseName, System.StringComparison.Ordinal))
                {
                    __result = entry.Result;
                    return;
                }

                // A stale entry is reused in place, and a new one is created only for an uncached
                // instance.
                string composed = Compose(baseName, viewer, channel, sent);
                if (entry == null)
                {
                    entry = new Entry();
                    Cache[__instance] = entry;
                }

                entry.Viewer = viewer;
                entry.Channel = channel;
                entry.BaseName = baseName;
                entry.Result = composed;
                entry.Sent = sent;
                entry.Generation = _generation;
                __result = composed;
            }
            catch (System.Exception ex)
            {
                if (!_loggedFailure)
                {
                    _loggedFailure = true;
                    AllfathersEyePlugin.Log.LogError(
                        "HoverNamePatch failed, names will not be decorated: " + ex);
                }
            }
        }

        internal static string Compose(
            string baseName, string viewer, string channel, bool sent = false)
        {
            // Shop-sent labels never get an epithet.
            string tail = sent ? "" : EpithetFor(viewer);
            string bare = viewer + tail;
            // An empty color leaves the name without a color tag.
            string color = ModConfig.ColorForChannel(channel);
            string shown = color.Length > 0
                ? "<color=" + color + ">" + bare + "</color>"
                : bare;

            // A shopper's unit reads through its own localized line.
            if (sent)
            {
                // The sent path ignores NameFormat entirely.
                return Texts.Get("hover.sent_by", "creature", baseName, "viewer", shown);
            }

            string layout = ModConfig.NameFormat.Value;
            if (string.IsNullOrEmpty(layout))
            {
                // Example: base "Greyling", viewer "viewer1", color "#ff0" gives "Greyling
                // (<color=#ff0>viewer1</color>)".
                layout = "{creature} ({viewer})";
            }

            // Replace swaps every occurrence, so a layout that has no {viewer} placeholder shows
            // no viewer at all.
            return layout.Replace("{creature}", baseName).Replace("{viewer}", shown);
        }

        private static string EpithetFor(string viewer)
        {
            // Epithets need both the epithet toggle and the records toggle.
            if (!ModConfig.ShowEpithets.Value || !ModConfig.RecordsEnabled.Value)
            {
                return "";
            }

            try
            {
                AllfathersEyePlugin plugin = AllfathersEyePlugin.Instance;
                if (plugin == null || plugin.Records == null)
                {
                    return "";
                }

                ViewerRecord record = plugin.Records.Hall.Find(viewer);
                if (record == null)
                {
                    return "";
                }

                string id = Epithets.Best(record);
                if (id.Length == 0)
                {
                    return "";
                }

                string epithet = Texts.Get(Epithets.KeyOf(id));
                // The leading space separates the epithet from the viewer name.
                return epithet.Length > 0 ? " " + epithet : "";
            }
            catch (System.Exception)
            {
                // Any failure here just drops the epithet, so it never reaches the outer one-shot
                // logger and stops decoration.
                return "";
            }
        }

        /// <summary>Drops the cache entries whose instance has gone.</summary>
        public static void Prune()
        {
            // An empty cache skips the scan and the clearing of Survivors.
            if (Cache.Count == 0)
            {
                return;
            }

            Survivors.Clear();
            foreach (KeyValuePair<Character, Entry> pair in Cache)
            {
                // Unity's null check catches destroyed-but-referenced
                // instances, not only the null ones.
                if (pair.Key == null)
                {
                    continue;
                }

                Survivors[pair.Key] = pair.Value;
            }

            if (Survivors.Count == Cache.Count)
            {
                // Nothing died: clear and refill would be two passes for
                // the same dictionary.
                Survivors.Clear();
                return;
            }

            // Rebuilds the cache from the survivors. This avoids removing entries from the
            // dictionary while it is being enumerated.
            Cache.Clear();
            foreach (KeyValuePair<Character, Entry> kept in Survivors)
            {
                Cache[kept.Key] = kept.Value;
            }

            Survivors.Clear();
        }

        /// <summary>
        /// Zone unload: drops every cached label so the next reads recompose.
        /// </summary>
        public static void Reset()
        {
            // Clearing frees the entries, and the bump also stales any entry added before the next
            // read.
            Cache.Clear();
            _generation++;
        }
    }
}
