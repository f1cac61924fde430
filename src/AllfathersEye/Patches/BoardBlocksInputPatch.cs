using HarmonyLib;
using UnityEngine;
using AllfathersEye.Records;

namespace AllfathersEye.Patches
{
    // While the board holds input, the inventory reports itself visible.
    [HarmonyPatch(typeof(InventoryGui), "IsVisible")]
    internal static class BoardBlocksInputPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ref bool __result)
        {
            // Only overrides to true; when the board lets go, the game's own visibility result
            // stands unchanged.
            if (HallBoard.HoldsInput) __result = true;
        }
    }

    // While the board holds input, the player takes none.
    [HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class TakeInputPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ref bool __result)
        {
            // Postfix runs after the original, so this false wins over whatever the game computed.
            if (HallBoard.HoldsInput) __result = false;
        }
    }
}
