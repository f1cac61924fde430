using AllfathersEye.Records;
using HarmonyLib;

namespace AllfathersEye.Patches
{
    // Swallows the tutorial the game raises right after the chronicle stone
    // has been placed.
    [HarmonyPatch(typeof(Player), nameof(Player.ShowTutorial))]
    internal static class TutorialPatch
    {
        private const float Window = 3f;

        [HarmonyPrefix]
        private static bool Prefix(string name)
        {
            // Any tutorial within three seconds of placing the stone is swallowed, whatever its
            // name.
            if (!ChronicleStonePiece.JustPlaced(Window))
            {
                return true;
            }

            AllfathersEyePlugin.Log.LogInfo(
                "Swallowed the base object's '" + name + "' tutorial - that was "
                + "our tablet, not a ward.");
            // False skips the game's ShowTutorial.
            return false;
        }
    }
}
