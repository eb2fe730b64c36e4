/*
 * Harmony hooks on the customization screen, on the PlayerDataZip.CurrentCustomizationDataIDs
 * getter and setter, and on the pet clothing check, each handing control to
 * AvatarStyleSlotsBridge. A prefix that returns the negation of a bridge call skips the game
 * method whenever the bridge reports that it handled the call itself. Scope hooks pair an Enter
 * prefix with an Exit finalizer, so the bridge's scope is open exactly while CloseAvatarPanel,
 * SetLemonadeHat or CheckClothingRequirements runs. Within those scopes the property guards below
 * can take over the native write or answer the native read.
 */
using System;
using HarmonyLib;
using UnityEngine;
using GalsaVia.QoLTweaks.Core;

namespace GalsaVia.QoLTweaks.Patches
{
    /// <summary>
    /// Postfix, so the bridge extends the dropdown only after the game's InitStyleDropdown has
    /// finished building it.
    /// </summary>
    [HarmonyPatch(typeof(CustomizationUIController), "InitStyleDropdown")]
    internal static class AvatarStyleSlotsInitPatch
    {
        [HarmonyPostfix]
        private static void Postfix(CustomizationUIController __instance)
        {
            AvatarStyleSlotsBridge.ExtendDropdown(__instance);
        }
    }

    [HarmonyPatch(typeof(CustomizationUIController), "ButtonOpenCustomizationUI")]
    internal static class AvatarStyleSlotsOpenHintPatch
    {
        [HarmonyPostfix]
        private static void Postfix(CustomizationUIController __instance)
        {
            // Any exception from the bridge is caught and logged as a warning, so the game's
            // open-UI call still completes; if Plugin.Log is null nothing is logged.
            try
            {
                // Only the avatar styles page triggers the notice; other customization pages pass
                // through untouched.
                if (__instance != null && __instance.CustomizationPageType == CustomizationPageType.AvatarStyles)
                {
                    AvatarStyleSlotsBridge.NotifyAvatarScreenOpened();
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"Extra outfit slots note skipped safely: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    [HarmonyPatch(typeof(CustomizationUIController), "ButtonSelectStyle")]
    internal static class AvatarStyleSlotsNativeSelectionPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(CustomizationUIController __instance, int styleIndex)
        {
            // True from the bridge means it handled the selection, and returning false then skips
            // the game's ButtonSelectStyle; false lets the native method run.
            return !AvatarStyleSlotsBridge.SelectNativeFromExtended(__instance, styleIndex);
        }
    }

    [HarmonyPatch(typeof(CustomizationUIController), "CloseAvatarPanel")]
    internal static class AvatarStyleSlotsClosePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(CustomizationUIController __instance, bool notFromStyleChanged)
        {
            // The scope is entered before SaveExtendedClose and before the native close, so writes
            // to CurrentCustomizationDataIDs made during either happen inside it.
            AvatarStyleSlotsBridge.EnterNativeWriterScope();
            return !AvatarStyleSlotsBridge.SaveExtendedClose(__instance, notFromStyleChanged);
        }

        /// <summary>
        /// Harmony finalizers run whether the original ran, was skipped by the prefix or threw, so
        /// the scope opened above is always closed.
        /// </summary>
        [HarmonyFinalizer]
        private static void Finalizer()
        {
            AvatarStyleSlotsBridge.ExitNativeWriterScope();
        }
    }

    /// <summary>
    /// Same scope pattern as the close patch, wrapped around SetLemonadeHat.
    /// </summary>
    [HarmonyPatch(typeof(CustomizationUIController), "SetLemonadeHat")]
    internal static class AvatarStyleSlotsLemonadeScopePatch
    {
        [HarmonyPrefix]
        private static void Prefix()
        {
            AvatarStyleSlotsBridge.EnterNativeWriterScope();
        }

        [HarmonyFinalizer]
        private static void Finalizer()
        {
            AvatarStyleSlotsBridge.ExitNativeWriterScope();
        }
    }

    [HarmonyPatch(typeof(PlayerDataZip), "CurrentCustomizationDataIDs", MethodType.Setter)]
    internal static class AvatarStyleSlotsNativeWriteGuardPatch
    {
        /// <summary>
        /// Runs before the setter with the incoming value; when the bridge takes the write,
        /// returning false drops the native assignment.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(CustomizationDataIDs3 value)
        {
            return !AvatarStyleSlotsBridge.TryRedirectNativeWrite(value);
        }
    }

    /// <summary>
    /// Opens the worn-read scope for the pet clothing check so that getter reads made during it can
    /// be answered by the bridge.
    /// </summary>
    [HarmonyPatch(typeof(PetManager), "CheckClothingRequirements")]
    internal static class AvatarStyleSlotsPetClothingScopePatch
    {
        [HarmonyPrefix]
        private static void Prefix()
        {
            AvatarStyleSlotsBridge.EnterWornReadScope();
        }

        [HarmonyFinalizer]
        private static void Finalizer()
        {
            AvatarStyleSlotsBridge.ExitWornReadScope();
        }
    }

    [HarmonyPatch(typeof(PlayerDataZip), "CurrentCustomizationDataIDs", MethodType.Getter)]
    internal static class AvatarStyleSlotsNativeReadGuardPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(ref CustomizationDataIDs3 __result)
        {
            // When the bridge yields a worn slot, it becomes the getter's result and the native
            // getter is skipped; otherwise the native getter runs.
            if (AvatarStyleSlotsBridge.TryReadWornSlot(out CustomizationDataIDs3 worn))
            {
                __result = worn;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(CustomizationUIController), "OnDeselectStyleInputField")]
    internal static class AvatarStyleSlotsRenamePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(CustomizationUIController __instance, string styleName)
        {
            return !AvatarStyleSlotsBridge.RenameExtended(__instance, styleName);
        }
    }
}
