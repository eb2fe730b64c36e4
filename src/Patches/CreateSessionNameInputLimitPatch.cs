/*
 * Resets the create-session name field's character limit after the main menu's Start and after
 * each ButtonPlay. The current limit and Plugin.LockedMaxSessionNameCharacters go to
 * InputFieldLimitPolicy, and its answer is written back. A missing controller or field is skipped.
 */
using GalsaVia.QoLTweaks.Core;
using HarmonyLib;

namespace GalsaVia.QoLTweaks.Patches
{
    [HarmonyPatch(typeof(MainMenuUIController))]
    internal static class CreateSessionNameInputLimitPatch
    {
        [HarmonyPatch("Start")]
        [HarmonyPostfix]
        private static void StartPostfix(MainMenuUIController __instance)
        {
            Apply(__instance);
        }

        [HarmonyPatch(nameof(MainMenuUIController.ButtonPlay))]
        [HarmonyPostfix]
        private static void ButtonPlayPostfix(MainMenuUIController __instance)
        {
            Apply(__instance);
        }

        private static void Apply(MainMenuUIController controller)
        {
            var input = controller?.CreateSessionNameInputField;
            if (input == null)
            {
                return;
            }

            input.characterLimit = InputFieldLimitPolicy.ResolveCreateSessionNameLimit(
                input.characterLimit,
                Plugin.LockedMaxSessionNameCharacters);
        }
    }
}
