/*
 * Remaps movement keys for the locally owned player: Shift turns on turbo running, and Control
 * without Shift turns on a slow walk. The Update prefix recomputes the static IsSlowWalkActive
 * flag on every Update call, and the MovePlayer and SetWalk hooks read it. Each of those two
 * methods is bracketed by a prefix that sets PlayerFXController.IsPopsicleDouble to true and a
 * postfix that sets it back to false, so the popsicle state is only visible to the game while
 * those calls run. The SetPopsicle prefix meanwhile skips the game's own SetPopsicle for the local
 * player.
 */
using HarmonyLib;
using PurrNet;
using UnityEngine;

namespace GalsaVia.QoLTweaks.Patches
{
    internal static class BetterMoveState
    {
        /// <summary>
        /// A single static flag shared by every player instance; any Update call with the feature
        /// off or on a non-owned instance clears it.
        /// </summary>
        internal static bool IsSlowWalkActive { get; set; }
    }

    [HarmonyPatch(typeof(PlayerMovementController))]
    internal static class BetterMoveMovementPatch
    {
        [HarmonyPrefix]
        [HarmonyPatch("Update")]
        private static void Update_Prefix(PlayerMovementController __instance)
        {
            // When the feature is off or this instance is not locally owned, IsTurbo is left as
            // the game set it.
            if (!Plugin.ShouldApplyBetterMove || !IsLocalOwner(__instance))
            {
                BetterMoveState.IsSlowWalkActive = false;
                return;
            }

            // If the InputManager singleton is missing, Shift counts as not held.
            bool shiftHeld = MonoSingleton<InputManager>.I != null && MonoSingleton<InputManager>.I.IsShiftKey;
            bool controlHeld = UnityEngine.Input.GetKey(KeyCode.LeftControl) || UnityEngine.Input.GetKey(KeyCode.RightControl);

            // Override Shift to be Run, and Control to be Slow (Popsicle)
            __instance.IsTurbo = shiftHeld;
            // Holding both keys runs: Shift and Control together give IsTurbo true and slow walk
            // false.
            BetterMoveState.IsSlowWalkActive = controlHeld && !shiftHeld;
        }

        [HarmonyPrefix]
        [HarmonyPatch("MovePlayer")]
        private static void MovePlayer_Prefix(PlayerMovementController __instance)
        {
            // The prefix and postfix use identical checks, and the flag only changes in Update, so
            // a flag raised here is lowered again after MovePlayer returns.
            if (!Plugin.ShouldApplyBetterMove || !BetterMoveState.IsSlowWalkActive || !IsLocalOwner(__instance))
            {
                return;
            }

            SetLocalPopsicle(__instance, true);
        }

        [HarmonyPostfix]
        [HarmonyPatch("MovePlayer")]
        private static void MovePlayer_Postfix(PlayerMovementController __instance)
        {
            if (!Plugin.ShouldApplyBetterMove || !BetterMoveState.IsSlowWalkActive || !IsLocalOwner(__instance))
            {
                return;
            }

            SetLocalPopsicle(__instance, false);
        }

        /// <summary>
        /// Only a component that is itself a PurrNet NetworkIdentity can count as owned; any other
        /// component gives false. ReferenceEquals skips Unity's overloaded null check, and an
        /// exception from isOwner is logged at debug level and treated as not owned.
        /// </summary>
        internal static bool IsLocalOwner(Component component)
        {
            try
            {
                var networkIdentity = component as NetworkIdentity;
                return !ReferenceEquals(networkIdentity, null) && networkIdentity.isOwner;
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogDebug($"BetterMove owner check skipped: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Looks up the FX controller on the same GameObject; if it has none, nothing changes.
        /// </summary>
        private static void SetLocalPopsicle(Component component, bool active)
        {
            try
            {
                var fxController = component.GetComponent<PlayerFXController>();
                if (fxController == null)
                {
                    return;
                }

                fxController.IsPopsicleDouble = active;
                // IsFreeze is cleared both when the flag is raised and when it is lowered.
                fxController.IsFreeze = false;
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogDebug($"BetterMove MovePlayer visual guard skipped: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Brackets the walk animation the same way MovePlayer is bracketed, using the same ownership
    /// and slow-walk checks.
    /// </summary>
    [HarmonyPatch(typeof(PlayerAnimationController), "SetWalk")]
    internal static class BetterMoveAnimationPatch
    {
        [HarmonyPrefix]
        private static void Prefix(PlayerAnimationController __instance)
        {
            if (!Plugin.ShouldApplyBetterMove || !BetterMoveState.IsSlowWalkActive || !BetterMoveMovementPatch.IsLocalOwner(__instance))
            {
                return;
            }

            SetAnimationPopsicle(__instance, true);
        }

        [HarmonyPostfix]
        private static void Postfix(PlayerAnimationController __instance)
        {
            if (!Plugin.ShouldApplyBetterMove || !BetterMoveState.IsSlowWalkActive || !BetterMoveMovementPatch.IsLocalOwner(__instance))
            {
                return;
            }

            SetAnimationPopsicle(__instance, false);
        }

        /// <summary>
        /// Reads the private _playerFXController field by reflection on every call; if the field is
        /// missing or holds no PlayerFXController, nothing changes.
        /// </summary>
        private static void SetAnimationPopsicle(PlayerAnimationController instance, bool active)
        {
            try
            {
                var field = HarmonyLib.AccessTools.Field(typeof(PlayerAnimationController), "_playerFXController");
                if (field == null)
                {
                    return;
                }

                var fxController = field.GetValue(instance) as PlayerFXController;
                if (fxController == null)
                {
                    return;
                }

                fxController.IsPopsicleDouble = active;
                fxController.IsFreeze = false;
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogDebug($"BetterMove SetWalk visual guard skipped: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// If the FX object has no PlayerMovementController, IsLocalOwner gets null and returns false,
    /// so the game's SetPopsicle runs as usual.
    /// </summary>
    [HarmonyPatch(typeof(PlayerFXController), "SetPopsicle")]
    internal static class BetterMovePopsiclePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(PlayerFXController __instance)
        {
            // Returning false skips the game's own SetPopsicle on the local player while slow walk
            // is active, so it cannot change the flag raised around MovePlayer and SetWalk.
            return !Plugin.ShouldApplyBetterMove || !BetterMoveState.IsSlowWalkActive || !BetterMoveMovementPatch.IsLocalOwner(__instance.GetComponent<PlayerMovementController>());
        }
    }
}
