using GalsaVia.QoLTweaks.Core;
using HarmonyLib;

namespace GalsaVia.QoLTweaks.Patches
{
    /// <summary>
    /// Reports only a native cleanup routine that was deliberately started by the QoL sweep
    /// action. A user's vanilla keyboard, quit, or interaction request never enters that precise
    /// owned-call scope. This therefore keeps one truthful message without treating unrelated
    /// native cleanup as an acknowledged button action.
    /// </summary>
    [HarmonyPatch(typeof(MainSceneManager), "SweepRoutine")]
    internal static class VanillaSweepToastPatch
    {
        /// <summary>
        /// Shown at most once per native sweep call that passes the policy check.
        /// </summary>
        internal const string VanillaSweepToastText =
            "The game is running its own cleanup; a short pause is normal.";

        [HarmonyPostfix]
        private static void Postfix()
        {
            // Toasts only when the plugin flag marks this call as started by the QoL sweep and
            // notifications are on. A missing config entry means no toast.
            if (!SweepMenuActionPolicy.ShouldToastGameCleanup(
                    Plugin.IsQolSweepCreatingNativeRoutine,
                    Plugin.NotifyOnSweep?.Value ?? false))
            {
                return;
            }
            try
            {
                // A failed toast is logged at debug level and never reaches the game's cleanup.
                Plugin.Instance?.ShowToast(VanillaSweepToastText);
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogDebug(
                    "Vanilla sweep notice skipped: " + ex.GetType().Name + ".");
            }
        }
    }
}
