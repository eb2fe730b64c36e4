/*
 * Harmony prefix that passes the painter instance to
 * ChalkboardSnapshotTransportController.PrepareForFullSnapshot before GetQuadImage_Original_1
 * runs.
 */
using HarmonyLib;

namespace GalsaVia.QoLTweaks.Patches
{
    [HarmonyPatch(typeof(QuadPainterGPU), "GetQuadImage_Original_1")]
    internal static class ChalkboardSnapshotPatch
    {
        [HarmonyPrefix]
        private static void Prefix(QuadPainterGPU __instance)
        {
            ChalkboardSnapshotTransportController.PrepareForFullSnapshot(__instance);
        }
    }
}
