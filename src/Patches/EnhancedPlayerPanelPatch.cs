/*
 * After each PlayerItemController.Init, passes the row, its Steam ID and self flag to
 * PlayerPanelSurfaceController.RefreshRow. The feature toggle is passed as an argument rather than
 * checked here, so RefreshRow runs even when the enhanced panel is off.
 */
using HarmonyLib;

namespace GalsaVia.QoLTweaks.Patches
{
    [HarmonyPatch(typeof(PlayerItemController), nameof(PlayerItemController.Init))]
    internal static class EnhancedPlayerPanelPatch
    {
        [HarmonyPostfix]
        private static void Postfix(PlayerItemController __instance, string playerSteamId, bool isSelf)
        {
            PlayerPanelSurfaceController.RefreshRow(
                __instance,
                playerSteamId,
                isSelf,
                Plugin.ShouldApplyEnhancedPlayerPanel);
        }
    }
}
