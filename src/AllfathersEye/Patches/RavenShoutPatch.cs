using AllfathersEye.Naming;
using HarmonyLib;

namespace AllfathersEye.Patches
{
    // A pending shout replaces the text of a raven line that has no topic.
    [HarmonyPatch(typeof(Raven), nameof(Raven.Say))]
    internal static class RavenShoutPatch
    {
        [HarmonyPrefix]
        private static void Prefix(string topic, ref string text)
        {
            // Lines with a topic are left to the game.
            if (!string.IsNullOrEmpty(topic))
            {
                return;
            }

            string shout = RavenHerald.PendingShout;
            if (shout.Length == 0)
            {
                return;
            }

            text = shout;
            // Noted only when the text was actually replaced.
            RavenHerald.NoteShouted();
        }
    }
}
