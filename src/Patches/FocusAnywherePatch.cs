/*
 * When Plugin.ShouldApplyFocusAnywhere is true, these postfixes force free-focus readiness,
 * area-focus readiness and PlayerFocusController.IsFocusable to true, and the IsLake getter to
 * false. When the toggle is off, the original results pass through untouched. The toggle is read
 * on every call, so changing it takes effect on the next check.
 */
using System.Reflection;
using HarmonyLib;

namespace GalsaVia.QoLTweaks.Patches
{
    [HarmonyPatch(typeof(TaskManager), nameof(TaskManager.IsReadyForFreeFocus))]
    internal static class FocusAnywhereFreeFocusPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ref bool __result)
        {
            if (Plugin.ShouldApplyFocusAnywhere)
            {
                __result = true;
            }
        }
    }

    [HarmonyPatch(typeof(TaskManager), nameof(TaskManager.IsReadyForAreaFocus))]
    internal static class FocusAnywhereAreaFocusPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ref bool __result)
        {
            if (Plugin.ShouldApplyFocusAnywhere)
            {
                __result = true;
            }
        }
    }

    [HarmonyPatch]
    internal static class FocusAnywhereIsFocusablePatch
    {
        [HarmonyTargetMethod]
        private static MethodBase TargetMethod()
        {
            // Found by name with AccessTools.Method, which also finds non-public methods.
            return AccessTools.Method(typeof(PlayerFocusController), "IsFocusable");
        }

        [HarmonyPostfix]
        private static void Postfix(ref bool __result)
        {
            if (Plugin.ShouldApplyFocusAnywhere)
            {
                __result = true;
            }
        }
    }

    [HarmonyPatch(typeof(PlayerMovementController), nameof(PlayerMovementController.IsLake), MethodType.Getter)]
    internal static class FocusAnywhereLakePatch
    {
        [HarmonyPostfix]
        private static void Postfix(ref bool __result)
        {
            if (Plugin.ShouldApplyFocusAnywhere)
            {
                // Forced false, so code reading IsLake treats the player as not at a lake while
                // the feature is on.
                __result = false;
            }
        }
    }
}
