/*
 * Harmony patches on PlayerMovementController that act only when the instance is the local main
 * movement controller held by TextChannelManager; for any other instance the stock code runs
 * unchanged. A queued teleport from QueueTeleport is picked up by the next MovePlayer prefix,
 * which applies it and skips that stock move. The MovePlayer prefix also skips the stock move
 * while noclip fly is on, because the Update postfix then moves the player itself. With fly off,
 * the MovePlayer postfix adds the speed, jump and gravity adjustments on top of the stock result.
 * The patches share static state: the pending teleport, the flag recording whether fly rotation
 * locked the cursor, and the cached rotate key.
 */
using System;
using BepInEx.Logging;
using GalsaVia.QoLTweaks.Core;
using HarmonyLib;
using PurrNet;
using PurrNet.Pooling;
using UnityEngine;

namespace GalsaVia.QoLTweaks.Patches
{
    /// <summary>
    /// Adds movement options for the local player only.
    ///
    /// The postfixes are intentional: Unity Update remains owned by the game code, while this
    /// class applies only the speed, jump and gravity deltas and the fly movement on each
    /// frame. The Zoom prefix declines native zoom while the pointer is over UI controls.
    /// A queued saved-position teleport replaces one movement tick and then asks the owner's
    /// network transform to sync.
    /// </summary>
    [HarmonyPatch(typeof(PlayerMovementController))]
    internal static class SelfMovementPatch
    {
        /// <summary>
        /// Target that the next local MovePlayerPrefix consumes exactly once; null means no
        /// teleport is waiting, and a newer QueueTeleport call overwrites an older target that has
        /// not been applied yet.
        /// </summary>
        private static Vector3? _pendingTeleport;
        /// <summary>
        /// True only after ApplyFlyRotation has locked the cursor itself, so ReleaseFlyRotateCursor
        /// unlocks only a lock this class created and leaves other cursor locks alone.
        /// </summary>
        private static bool _flyRotateLockedCursor;

        /// <summary>
        /// Stops the rescue feature and zeroes SpeedY before storing the target, so any fall speed
        /// built up before the jump does not carry over to the new position.
        /// </summary>
        internal static void QueueTeleport(Vector3 target)
        {
            OptInRescuePatch.Stop();
            ResetVerticalVelocity();
            _pendingTeleport = target;
        }

        /// <summary>
        /// Drops any queued teleport, clears the slow-walk latch and zeroes vertical velocity,
        /// leaving none of this class's movement effects pending.
        /// </summary>
        internal static void CleanupRuntimeState()
        {
            _pendingTeleport = null;
            BetterMoveState.IsSlowWalkActive = false;
            ResetVerticalVelocity();
        }

        internal static void ResetVerticalVelocity()
        {
            // The empty catch swallows every exception, so a missing singleton or controller
            // simply leaves the velocity unchanged.
            try
            {
                PlayerMovementController controller =
                    NetworkSingleton<TextChannelManager>.I?.MainMovementController;
                if (controller != null)
                    controller.SpeedY = 0f;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returning true lets the stock MovePlayer run. Other controllers always get true; a
        /// pending teleport returns false; otherwise the result is false only while noclip fly is
        /// active.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch("MovePlayer")]
        private static bool MovePlayerPrefix(
            PlayerMovementController __instance,
            ref CharacterController ____characterController)
        {
            if (!IsLocalMainMovement(__instance))
                return true;

            // Saved-position teleport must completely replace the authoritative result of
            // this movement tick.
            if (_pendingTeleport.HasValue)
            {
                // The target is read and cleared before it is applied, so it is consumed on this
                // tick and cannot be applied again on the next one.
                Vector3 target = _pendingTeleport.Value;
                _pendingTeleport = null;
                ApplyPosition(__instance, ____characterController, target);
                // Forces the owner's network transform to send the new position now instead of
                // waiting for its regular update.
                TryForceSyncLocalOwner();
                Plugin.Log?.LogInfo(
                    "Self movement: saved-position teleport applied to " +
                    SelfMovementPolicy.FormatPosition(target) + ".");
                return false;
            }

            return !Plugin.ShouldApplyNoclipFly;
        }

        /// <summary>
        /// A failed ForceSync is logged at debug level and ignored; the position then goes out with
        /// the normal network tick, as the log message says.
        /// </summary>
        private static void TryForceSyncLocalOwner()
        {
            try
            {
                NetworkSingleton<TextChannelManager>.I?.MainNetTransform?.ForceSync();
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogDebug(
                    "Self movement: owner transform sync will fall back to the normal network tick: " +
                    ex.GetType().Name + ".");
            }
        }

        /// <summary>
        /// Runs after the stock MovePlayer, so the tuning adds to whatever the game has already
        /// moved or set for this tick.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch("MovePlayer")]
        private static void MovePlayerPostfix(
            PlayerMovementController __instance,
            ref CharacterController ____characterController)
        {
            if (IsLocalMainMovement(__instance))
                ApplyMovementTuning(__instance, ____characterController);
        }

        /// <summary>
        /// Fly movement builds a direction from the input axes on the flattened forward and right
        /// vectors, plus Space or E for up and Ctrl or Q for down. That sum is normalized only at
        /// the end, so a diagonal is no faster than a single key.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch("Update")]
        private static void UpdatePostfix(PlayerMovementController __instance)
        {
            if (!Plugin.ShouldApplyNoclipFly || !IsLocalMainMovement(__instance))
                return;
            try
            {
                // Never let the stock player-movement controller keep Better Move's slow-walk
                // upload latch alive after either feature is toggled.
                BetterMoveState.IsSlowWalkActive = false;
                Vector3 direction = Vector3.zero;
                InputManager input = MonoSingleton<InputManager>.I;
                ApplyFlyRotation(__instance, input);

                if (input != null)
                {
                    direction += Flatten(__instance.transform.forward) * input.Vertical;
                    direction += Flatten(__instance.transform.right) * input.Horizontal;
                }
                if (Input.GetKey(KeyCode.Space) || Input.GetKey(KeyCode.E))
                    direction += Vector3.up;
                if (Input.GetKey(KeyCode.LeftControl) ||
                    Input.GetKey(KeyCode.RightControl) ||
                    Input.GetKey(KeyCode.Q))
                {
                    direction += Vector3.down;
                }
                // Near-zero input counts as idle, and the player is not moved this frame.
                if (direction.sqrMagnitude <= 0.0001f)
                    return;

                // Shift takes precedence over Alt; with neither key held the speed stays unscaled.
                float boost = 1f;
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                {
                    boost = 2.5f;
                }
                else if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
                {
                    boost = FlyCameraPolicy.PrecisionMultiplier(Plugin.FlyPrecisionPercent?.Value ?? FlyCameraPolicy.DefaultPrecisionPercent);
                }

                // Base fly speed is 8 units per second times the locked speed multiplier. With a
                // multiplier of 1, Shift (2.5) and a deltaTime of 0.02, the player moves 8 × 2.5 ×
                // 0.02 = 0.4 units this frame.
                float speed = 8f * Plugin.LockedSelfSpeedMultiplier;
                Vector3 target = __instance.transform.position +
                                 direction.normalized * speed * boost * Time.deltaTime;
                // A null CharacterController makes ApplyPosition set the transforms directly, with
                // no collision test from CharacterController.Move.
                ApplyPosition(__instance, null, target);
            }
            catch (Exception ex)
            {
                // Any exception skips only this frame's fly step and is logged with its type and
                // message.
                Plugin.Log?.LogWarning("Self movement fly update skipped: " + ex.GetType().Name +
                                       ": " + ex.Message);
            }
        }

        /// <summary>
        /// The configured button name is cached and parsed into a KeyCode only when the string
        /// changes, so Enum.Parse does not run every frame.
        /// </summary>
        private static void ApplyFlyRotation(PlayerMovementController instance, InputManager input)
        {
            string configured = Plugin.FlyRotateButton?.Value ?? FlyCameraPolicy.DefaultRotateButton;
            if (!string.Equals(configured, _cachedRotateButtonName, StringComparison.Ordinal))
            {
                _cachedRotateButtonName = configured;
                _cachedRotateKey = (KeyCode)Enum.Parse(
                    typeof(KeyCode),
                    FlyCameraPolicy.NormalizeRotateButton(configured));
            }
            bool rotationRequested = Input.GetKey(_cachedRotateKey);
            // Rotation is driven only while the input manager reports IsMouseButton1 false and
            // FlyCameraPolicy.ShouldDriveRotation agrees; in every other case the cursor lock this
            // class made is released.
            if (input != null && !input.IsMouseButton1 &&
                FlyCameraPolicy.ShouldDriveRotation(true, rotationRequested, configured))
            {
                instance.SetCameraRotation(new Vector2(input.MouseX, input.MouseY));
                // The overlay can still hide the cursor when it closes. Keep enabled free-look
                // active without ever re-locking the cursor when rotation is disabled.
                Cursor.lockState = CursorLockMode.Locked;
                _flyRotateLockedCursor = true;
                return;
            }
            ReleaseFlyRotateCursor(input);
        }

        /// <summary>
        /// Overload for callers that have no InputManager reference; it fetches the singleton and
        /// applies the same release rule.
        /// </summary>
        internal static void ReleaseFlyRotateCursor()
        {
            ReleaseFlyRotateCursor(MonoSingleton<InputManager>.I);
        }

        /// <summary>
        /// The cursor is unlocked only if this class locked it and the input manager is absent or
        /// does not report IsMouseButton1, and only then is the flag cleared.
        /// </summary>
        private static void ReleaseFlyRotateCursor(InputManager input)
        {
            if (_flyRotateLockedCursor &&
                (input == null || !input.IsMouseButton1))
            {
                Cursor.lockState = CursorLockMode.None;
                _flyRotateLockedCursor = false;
            }
        }

        /// <summary>
        /// Returning false skips the stock Zoom. The checks run in order: another controller gets
        /// vanilla; a pointer over a mod window blocks zoom entirely; with extended zoom off or in
        /// phone resolution mode, vanilla runs.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch("Zoom")]
        private static bool ZoomPrefix(PlayerMovementController __instance)
        {
            if (!IsLocalMainMovement(__instance))
                return true;
            if (GalsaViaWindowHoverScope.IsScreenMouseOverAnyWindow())
                return false;
            if (Plugin.EnableExtendedZoom?.Value != true)
                return true;

            try
            {
                InputManager input = MonoSingleton<InputManager>.I;
                if (input == null || MonoSingleton<OverlayManager>.I.ResolutionMode == ResolutionMode.Phone)
                    return true;
                if (input.MouseOverUIObject != null &&
                    !MonoSingleton<UIManager>.I.OverlayMasks.Contains(input.MouseOverUIObject.transform))
                {
                    // Decline before FindZoomableCamera() can move the game's camera when the
                    // pointer is over ordinary 2D controls. Normal world/overlay zoom still uses
                    // the vanilla camera traversal below.
                    return false;
                }
                // If the zoom value cannot be read, the stock Zoom handles this scroll.
                if (!FlyZoomAccess.TryGetZoom(__instance, out float current))
                    return true;

                GameSettings settings = ScriptableSingleton<GameSettings>.I;
                float next = FlyCameraPolicy.ComputeFlyZoom(
                    current, Input.mouseScrollDelta.y, settings.ZoomSpeed,
                    settings.ZoomMin, settings.ZoomMax, input.IsShiftKey);
                // A successful write returns false, so the stock Zoom does not apply the same
                // scroll a second time; a failed write falls back to vanilla.
                return !FlyZoomAccess.TrySetZoom(__instance, next);
            }
            catch (Exception ex)
            {
                // Any exception hands this scroll to the stock Zoom.
                Plugin.Log?.LogDebug("Fly zoom fell back to vanilla: " + ex.GetType().Name + ".");
                return true;
            }
        }

        /// <summary>
        /// Releases any cursor lock made by fly rotation and passes the current zoom through
        /// FlyCameraPolicy.ClampToVanilla with the game's ZoomMin and ZoomMax. All errors are
        /// swallowed, so a missing controller or zoom value leaves the camera as it is.
        /// </summary>
        internal static void RestoreVanillaCamera()
        {
            try
            {
                ReleaseFlyRotateCursor(MonoSingleton<InputManager>.I);
                PlayerMovementController controller =
                    NetworkSingleton<TextChannelManager>.I?.MainMovementController;
                if (controller == null || !FlyZoomAccess.TryGetZoom(controller, out float current))
                    return;
                GameSettings settings = ScriptableSingleton<GameSettings>.I;
                FlyZoomAccess.TrySetZoom(
                    controller,
                    FlyCameraPolicy.ClampToVanilla(
                        current, settings.ZoomMin, settings.ZoomMax));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Adds the extra speed, jump and gravity on top of the stock movement. This does nothing
        /// while fly is active, because MovePlayerPrefix has already skipped the stock move.
        /// </summary>
        private static void ApplyMovementTuning(
            PlayerMovementController instance,
            CharacterController controller)
        {
            if (!Plugin.ShouldApplySelfMovementTuning || Plugin.ShouldApplyNoclipFly)
                return;

            try
            {
                InputManager input = MonoSingleton<InputManager>.I;
                if (input == null)
                    return;

                float speed = Plugin.LockedSelfSpeedMultiplier;
                // Multipliers within 0.001 of 1 count as stock. The extra step is WalkSpeed ×
                // (speed − 1) × deltaTime along the input direction; for example, WalkSpeed 4,
                // speed 1.5 and a deltaTime of 0.02 give 0.04 extra units. A multiplier below 1
                // gives a negative step, which pulls back against the stock motion.
                if (Math.Abs(speed - 1f) > 0.001f)
                {
                    Vector3 stockDirection =
                        Flatten(instance.transform.forward) * input.Vertical +
                        Flatten(instance.transform.right) * input.Horizontal;
                    if (stockDirection.sqrMagnitude > 0.0001f)
                    {
                        float baseWalk = ScriptableSingleton<GameSettings>.I.WalkSpeed;
                        Vector3 extra = stockDirection.normalized *
                                        (baseWalk * (speed - 1f) * Time.deltaTime);
                        ApplyDelta(instance, controller, extra);
                    }
                }

                float jump = Plugin.LockedSelfJumpMultiplier;
                // This applies only on the frame Space goes down and only after the stock code has
                // set an upward SpeedY. Mathf.Max only ever raises SpeedY, so a product below the
                // current SpeedY leaves the jump unchanged.
                if (Math.Abs(jump - 1f) > 0.001f && Input.GetKeyDown(KeyCode.Space) && instance.SpeedY > 0f)
                    instance.SpeedY = Mathf.Max(instance.SpeedY,
                        ScriptableSingleton<GameSettings>.I.JumpSpeed * jump);

                float gravity = Plugin.LockedSelfGravityMultiplier;
                // This applies only while falling. With FallAcceleration 20, gravity 1.5 and a
                // deltaTime of 0.02, SpeedY drops by an extra 20 × 0.5 × 0.02 = 0.2; a multiplier
                // below 1 adds speed back instead.
                if (Math.Abs(gravity - 1f) > 0.001f && instance.SpeedY < 0f)
                {
                    float extraAcceleration =
                        ScriptableSingleton<GameSettings>.I.FallAcceleration * (gravity - 1f);
                    instance.SpeedY -= extraAcceleration * Time.deltaTime;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("Self movement tuning skipped: " + ex.GetType().Name +
                                       ": " + ex.Message);
            }
        }

        /// <summary>
        /// Moves by the offset through CharacterController.Move when a controller is given, and
        /// through the instance transform otherwise. MainPlayer is then shifted as well, unless it
        /// is the controller's own transform, so the same transform is not moved twice.
        /// </summary>
        private static void ApplyDelta(PlayerMovementController instance,
                                       CharacterController controller,
                                       Vector3 delta)
        {
            if (controller != null)
                controller.Move(delta);
            else if (instance != null)
                instance.transform.position += delta;

            TextChannelManager channel = NetworkSingleton<TextChannelManager>.I;
            if (channel?.MainPlayer != null &&
                (controller == null || channel.MainPlayer != controller.transform))
            {
                channel.MainPlayer.position += delta;
            }
        }

        /// <summary>
        /// Any exception reads as not local, which makes every patch fall back to the stock
        /// behaviour.
        /// </summary>
        private static bool IsLocalMainMovement(PlayerMovementController instance)
        {
            try
            {
                return instance != null &&
                       instance == NetworkSingleton<TextChannelManager>.I?.MainMovementController;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sets the controller, instance and MainPlayer transforms to the same absolute target.
        /// Assignment is idempotent, so two of them sharing one transform is harmless.
        /// </summary>
        private static void ApplyPosition(PlayerMovementController instance,
                                          CharacterController controller,
                                          Vector3 target)
        {
            if (controller != null)
                controller.transform.position = target;
            if (instance != null)
                instance.transform.position = target;
            TextChannelManager channel = NetworkSingleton<TextChannelManager>.I;
            if (channel?.MainPlayer != null)
                channel.MainPlayer.position = target;
        }

        /// <summary>
        /// Drops the vertical part and renormalizes, so pitching the view up or down does not slow
        /// horizontal movement. A vector pointing almost straight up flattens to near zero and
        /// becomes zero.
        /// </summary>
        private static Vector3 Flatten(Vector3 value)
        {
            value.y = 0f;
            return value.sqrMagnitude > 0.0001f ? value.normalized : Vector3.zero;
        }

        /// <summary>
        /// Starts as null, so the first ApplyFlyRotation call with a non-null configured name fails
        /// the equality check and parses the key.
        /// </summary>
        private static string _cachedRotateButtonName;
        private static KeyCode _cachedRotateKey = KeyCode.Mouse2;
    }
}
