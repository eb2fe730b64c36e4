/*
 * Fishes by pressing the game's own left-mouse input at chosen moments and reading FishingManager
 * state. A prefix on FishingManager.Update runs DriveFishingLoop, which tracks the rod, bait and
 * fishing state. It presses to cast after idle time and aims through reflection at the last
 * hand-cast sway or at candidate offsets. It then releases, answers bites after a reaction delay,
 * and releases shown fish after a delay. PlayMiniGame runs after the mini-game update and clicks
 * in the zone or at a rate. FishingAidInput stamps the frame and calls the input setters, and
 * getter postfixes report the press that frame. All state is static and shared.
 */
using GalsaVia.QoLTweaks.Core;
using HarmonyLib;
using UnityEngine;

namespace GalsaVia.QoLTweaks.Patches
{
    /// <summary>
    /// Lets the game do the fishing. Everything here only PRESSES the game's own input
    /// and only READS the game's own state.
    /// </summary>
    internal static class FishingAidRuntime
    {
        /// <summary>
        /// A missing config entry counts as off.
        /// </summary>
        internal static bool Enabled => Plugin.EnableFishingAid?.Value ?? false;

        /// <summary>
        /// Full reset: forgets the recorded hand cast and the fish-shown and rod-out tracking, then
        /// clears the session.
        /// </summary>
        internal static void Reset()
        {
            _hasRecordedCast = false;
            _fishShownSince = -1f;
            _fishReleased = false;
            _rodWasOut = false;
            ResetSession();
        }

        /// <summary>
        /// Keeps the recorded cast, the refusal back-off time, the last attempt time and the last
        /// click time. It is also called when the rod is put away.
        /// </summary>
        private static void ResetSession()
        {
            _aidCasting = false;
            _idleSince = -1f;
            _biteSince = -1f;
            _biteAnswered = false;
            _announcedTakeover = false;
            _announcedNoBait = false;
            _lastAttemptFoundNoWater = false;
            _announcedNoWater = false;
            _castAttemptPending = false;
            _refusedCasts = 0;
            _announcedRefused = false;
        }

        internal static string Status()
        {
            if (!Enabled)
            {
                return "Fishing Aid: off. Turn it on in Toggles (Accessibility) or with /fishaid on.";
            }

            if (!_hasRecordedCast)
            {
                return "Fishing Aid: on. Take out your rod with your fishing key (H) near water and stand still; it finds the water and fishes for you.";
            }

            return "Fishing Aid: on, casting at the spot you last cast by hand. Press your fishing key (H) to put the rod away and stop.";
        }

        /// <summary>
        /// Records the aim and position of a cast made by hand; a cast the aid started
        /// is not recorded.
        /// </summary>
        internal static void RecordHandCast(FishingManager manager)
        {
            // A press from the aid also reaches this prefix through CastFishingRod. While
            // _aidCasting is set, that call clears the flag and records nothing.
            if (_aidCasting)
            {
                _aidCasting = false;
                return;
            }

            // Both the sway and the player position are needed, or the earlier recording stays in
            // place.
            if (!FishingAidAccess.TryGetSway(manager, out Vector3 sway) || !TryGetPlayerPosition(out Vector3 position))
            {
                return;
            }

            _recordedSway = sway;
            _recordedSpot = position;
            _hasRecordedCast = true;
            // A fresh hand cast clears the no-water flags, so the next aid cast tries again and
            // can warn again.
            _lastAttemptFoundNoWater = false;
            _announcedNoWater = false;
        }

        /// <summary>
        /// Runs before each fishing manager update. The game does everything itself; this
        /// only decides WHEN to press.
        /// </summary>
        internal static void DriveFishingLoop(FishingManager manager)
        {
            if (!Enabled || manager == null || !TryGetPlayerPosition(out Vector3 position))
            {
                return;
            }

            // Uses unscaledTime, so all aid timers ignore the game's time scale.
            float now = Time.unscaledTime;
            // Horizontal distance only, with height ignored. For example, a player at (3, 10, 4)
            // and a spot at (0, 0, 0) are 5 apart.
            float spotDistance = Vector3.Distance(
                new Vector3(position.x, 0f, position.z),
                new Vector3(_recordedSpot.x, 0f, _recordedSpot.z));
            if (FishingAidPolicy.ShouldForgetCast(_hasRecordedCast, spotDistance))
            {
                _hasRecordedCast = false;
            }

            // A shown fish is released once after the configured delay.
            if (manager.IsFishShow)
            {
                // On the first frame a fish is shown, its timer starts and the release flag is
                // cleared.
                if (_fishShownSince < 0f)
                {
                    _fishShownSince = now;
                    _fishReleased = false;
                }

                // The elapsed show time and the configured release seconds go to the policy, with
                // its default used when the config entry is missing. _fishReleased stops a second
                // release for the same fish.
                if (FishingAidPolicy.ShouldAutoRelease(true, true, _fishReleased, now - _fishShownSince, Plugin.FishingAidReleaseSeconds?.Value ?? FishingAidPolicy.DefaultReleaseSeconds))
                {
                    _fishReleased = true;
                    manager.ButtonReleaseFish();
                }
            }
            else
            {
                // Once no fish is shown, the timer resets, so the next fish is timed from zero.
                _fishShownSince = -1f;
                _fishReleased = false;
            }

            // The rod counts as out only when the manager is active and the controller and its rod
            // object exist and are active.
            bool rodOut = manager.IsActive && manager.FishingCont != null && manager.FishingCont.FishingRod != null && manager.FishingCont.FishingRod.activeSelf;
            // ResetSession runs when the policy sees a put-away. _rodWasOut is updated after this
            // check, so the previous frame's value is always the one compared.
            if (FishingAidPolicy.IsRodPutAway(_rodWasOut, rodOut))
            {
                ResetSession();
            }

            _rodWasOut = rodOut;

            // Having bait re-arms the no-bait toast for the next time bait runs out.
            bool hasBait = manager.CurrentBait != BaitType.None;
            if (hasBait)
            {
                _announcedNoBait = false;
            }
            switch (manager.FishingState)
            {
                case FishingState.None:
                    _biteSince = -1f;
                    _biteAnswered = false;
                    // Idle time starts on the first None frame, and _aidCasting is cleared there
                    // because no cast is in progress.
                    if (_idleSince < 0f)
                    {
                        _idleSince = now;
                        _aidCasting = false;
                    }

                    if (!hasBait && rodOut && !_announcedNoBait)
                    {
                        _announcedNoBait = true;
                        Plugin.Instance?.ShowToast("Fishing Aid is waiting: no bait equipped. Get some bait first (with Reusable Consumables on it never runs out).");
                    }

                    // A cast attempt the game refuses leaves the state at None; the aid
                    // tries again after a back-off and tells the player once repeated
                    // refusals say fishing cannot start right now.
                    if (_castAttemptPending && now - _castAttemptAt >= CastRefusedAfterSeconds)
                    {
                        _castAttemptPending = false;
                        _aidCasting = false;
                        _refusedBackoffUntil = now + 3f;
                        _refusedCasts++;
                        if (_refusedCasts >= RefusalsBeforeNotice && !_announcedRefused)
                        {
                            _announcedRefused = true;
                            Plugin.Instance?.ShowToast("Fishing Aid can't cast right now (a menu is open, you're in the air, or in desk view). It keeps trying.");
                        }
                    }

                    // No press while one is pending or during back-off. Pressing restarts
                    // _idleSince, so the idle time given to ShouldStartCast is measured from this
                    // press.
                    if (!_castAttemptPending && now >= _refusedBackoffUntil && IsCastAllowedNow() && FishingAidPolicy.ShouldStartCast(
                        true, rodOut,
                        true,
                        manager.IsFishShow,
                        IsPlayerIdle(),
                        hasBait,
                        now - _idleSince,
                        _lastAttemptFoundNoWater))
                    {
                        _aidCasting = true;
                        _castAttemptPending = true;
                        _castAttemptAt = now;
                        _idleSince = now;
                        FishingAidInput.Press();
                    }

                    break;

                // Reaching the cast state shows the attempt was accepted, so the pending flag and
                // refusal count are cleared.
                case FishingState.FishingCast:
                    _idleSince = -1f;
                    _castAttemptPending = false;
                    _refusedCasts = 0;
                    _announcedRefused = false;
                    if (_aidCasting)
                    {
                        // The remembered hand cast is tried first, then candidates
                        // around the player's facing.
                        bool foundWater = (_hasRecordedCast && FishingAidAccess.TryAimRecordedCast(manager, _recordedSway))
                            || FishingAidAccess.TryAimAtWater(manager, PlayerForward());
                        // This result is passed to ShouldStartCast on the next idle state.
                        _lastAttemptFoundNoWater = !foundWater;
                        if (foundWater)
                        {
                            _announcedNoWater = false;
                            if (!_announcedTakeover)
                            {
                                _announcedTakeover = true;
                                Plugin.Instance?.ShowToast("Fishing Aid is fishing for you. Press your fishing key (H) to put the rod away and stop.");
                            }
                        }
                        else if (!_announcedNoWater)
                        {
                            _announcedNoWater = true;
                            Plugin.Instance?.ShowToast("Fishing Aid: no water found nearby. Try again (put the rod away and take it out), or cast once by hand and it takes over from there.");
                        }

                        // The release is reported in this frame whether or not water was found.
                        FishingAidInput.Release();
                    }

                    break;

                case FishingState.FishingReeling:
                    _idleSince = -1f;
                    if (manager.FishingCont != null && manager.FishingCont.GetAlert())
                    {
                        // The bite timer starts on the first frame the alert shows. _biteAnswered
                        // keeps it to one press per alert.
                        if (_biteSince < 0f)
                        {
                            _biteSince = now;
                        }

                        if (!_biteAnswered && FishingAidPolicy.ShouldAnswerBite(
                            true, true, true,
                            now - _biteSince,
                            Plugin.FishingAidReactionSeconds?.Value ?? FishingAidPolicy.DefaultReactionSeconds))
                        {
                            _biteAnswered = true;
                            FishingAidInput.Press();
                        }
                    }
                    else
                    {
                        // The alert was lost before the aid answered it; the next bite
                        // is judged fresh.
                        _biteSince = -1f;
                        _biteAnswered = false;
                    }

                    break;

                // Any other state only stops the idle timer.
                default:
                    _idleSince = -1f;
                    break;
            }
        }

        /// <summary>
        /// Clicks once when the fish sits inside the zone, or at the configured rate in
        /// the last round.
        /// </summary>
        internal static void PlayMiniGame(FishingManager manager)
        {
            // Nothing happens unless all mini-game fields can be read.
            if (!Enabled || !FishingAidAccess.TryReadMiniGame(
                manager,
                out int counter,
                out float fishDegrees,
                out float zoneDegrees,
                out float zoneDegree))
            {
                return;
            }

            float now = Time.unscaledTime;
            // _lastClickAt starts at -10, so the first reading of the time since the last click is
            // large. Both click rules share this one timer.
            float sinceLastClick = now - _lastClickAt;

            if (FishingAidPolicy.ShouldClickReelRound(
                    true,
                    counter,
                    FishingAidPolicy.IsFishInZone(fishDegrees, zoneDegrees, zoneDegree),
                    sinceLastClick) ||
                FishingAidPolicy.ShouldClickLastRound(
                    true,
                    counter,
                    sinceLastClick,
                    Plugin.FishingAidClicksPerSecond?.Value ?? FishingAidPolicy.DefaultClicksPerSecond))
            {
                _lastClickAt = now;
                FishingAidInput.Press();
            }
        }

        /// <summary>
        /// The cast press is allowed only while the mouse is off the game UI, the task manager
        /// reports fishing can continue, and the overlay is not in Focus mode. Any exception counts
        /// as not allowed.
        /// </summary>
        private static bool IsCastAllowedNow()
        {
            // No press while the mouse is over game UI, fishing cannot continue, or the
            // desk view is on.
            try
            {
                InputManager input = MonoSingleton<InputManager>.I;
                return input != null
                    && input.MouseOverUIObject == null
                    && MonoSingleton<TaskManager>.I.IsReadyForContinueFishing()
                    && MonoSingleton<OverlayManager>.I.ResolutionMode != ResolutionMode.Focus;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Idle means the main movement controller exists and is in NORMAL state. A missing
        /// controller or any exception gives false.
        /// </summary>
        private static bool IsPlayerIdle()
        {
            try
            {
                PlayerMovementController movement = NetworkSingleton<TextChannelManager>.I?.MainMovementController;
                return movement != null && movement.MovementState == MovementState.NORMAL;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Falls back to world forward when there is no player or the lookup throws.
        /// </summary>
        private static Vector3 PlayerForward()
        {
            try
            {
                Transform player = NetworkSingleton<TextChannelManager>.I?.MainPlayer;
                return player != null ? player.forward : Vector3.forward;
            }
            catch (System.Exception)
            {
                return Vector3.forward;
            }
        }

        /// <summary>
        /// Position is zero and the result false when there is no main player or the lookup throws.
        /// </summary>
        private static bool TryGetPlayerPosition(out Vector3 position)
        {
            position = Vector3.zero;
            try
            {
                Transform player = NetworkSingleton<TextChannelManager>.I?.MainPlayer;
                if (player == null)
                {
                    return false;
                }

                position = player.position;
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        // Frames in which a simulated press or release is reported to the game's input reads.
        internal static int FakeClickFrame = -1;
        internal static int FakeReleaseFrame = -1;

        /// <summary>
        /// A cast attempt still in None after this many seconds is counted as refused.
        /// </summary>
        private const float CastRefusedAfterSeconds = 0.5f;
        /// <summary>
        /// The refusal toast appears on the third refusal in a session.
        /// </summary>
        private const int RefusalsBeforeNotice = 3;
        private static bool _hasRecordedCast;
        private static Vector3 _recordedSway;
        private static Vector3 _recordedSpot;
        private static bool _aidCasting;
        private static bool _biteAnswered;
        private static bool _fishReleased;
        private static bool _announcedTakeover;
        private static bool _announcedNoBait;
        private static bool _lastAttemptFoundNoWater;
        private static bool _announcedNoWater;
        private static bool _castAttemptPending;
        private static float _castAttemptAt;
        private static int _refusedCasts;
        private static bool _announcedRefused;
        private static float _refusedBackoffUntil;
        private static bool _rodWasOut;
        /// <summary>
        /// Timers use -1 to mean not running.
        /// </summary>
        private static float _idleSince = -1f;
        private static float _biteSince = -1f;
        private static float _fishShownSince = -1f;
        private static float _lastClickAt = -10f;
    }

    /// <summary>
    /// Reads and writes private FishingManager fields and calls its private CastingRay. Accessors
    /// are resolved once, and the first reflection failure switches the aid off.
    /// </summary>
    internal static class FishingAidAccess
    {
        internal static bool TryGetSway(FishingManager manager, out Vector3 sway)
        {
            sway = Vector3.zero;
            if (manager == null || !EnsureInitialized())
            {
                return false;
            }

            // No try here: an access exception reaches the caller, whose patch catches it.
            sway = _castSway(manager);
            return true;
        }

        internal static bool TryAimRecordedCast(FishingManager manager, Vector3 sway)
        {
            if (manager == null || !EnsureInitialized())
            {
                return false;
            }

            try
            {
                // Writes the sway, lets the game's own ray decide whether there is water, and
                // stores that result in the game's water flag.
                _castSway(manager) = sway;
                bool foundWater = (bool)_castingRay.Invoke(manager, null);
                _isWater(manager) = foundWater;
                return foundWater;
            }
            catch (System.Exception exception)
            {
                Disable(exception);
                return false;
            }
        }

        internal static bool TryAimAtWater(FishingManager manager, Vector3 forward)
        {
            if (manager == null || !EnsureInitialized())
            {
                return false;
            }

            try
            {
                float castRange = manager.FishingRodSettings.CastRange;
                float maxReelDistance = ScriptableSingleton<FishingSettings>.I.HookReelDistanceCancel;
                // Candidates are tried in the order the policy yields them, and the first hit wins
                // with its sway left in place. If none hits, _isWater is set false and the last
                // candidate's sway remains.
                foreach (var (offsetX, offsetZ) in FishingAidPolicy.CandidateCastOffsets(forward.x, forward.z, castRange, maxReelDistance))
                {
                    _castSway(manager) = new Vector3(offsetX, 0f, offsetZ);
                    if ((bool)_castingRay.Invoke(manager, null))
                    {
                        _isWater(manager) = true;
                        return true;
                    }
                }

                _isWater(manager) = false;
                return false;
            }
            catch (System.Exception exception)
            {
                Disable(exception);
                return false;
            }
        }

        internal static bool TryReadMiniGame(
            FishingManager manager,
            out int counter,
            out float fishDegrees,
            out float zoneDegrees,
            out float zoneDegree)
        {
            counter = 0;
            fishDegrees = zoneDegrees = zoneDegree = 0f;
            if (manager == null || !EnsureInitialized())
            {
                return false;
            }

            try
            {
                counter = _counter(manager);
                // The fish and zone angles are Unity Euler z angles, from 0 to 360 degrees.
                fishDegrees = _fishIcon(manager).rotation.eulerAngles.z;
                zoneDegrees = _clickZone(manager).rotation.eulerAngles.z;
                zoneDegree = _clickZoneDegree(manager);
                return true;
            }
            catch (System.Exception exception)
            {
                Disable(exception);
                return false;
            }
        }

        /// <summary>
        /// Resolves accessors only on the first call and marks itself initialized first, so a
        /// failure is not retried. Later calls return the cached result, which also turns false
        /// once any runtime error has called Disable.
        /// </summary>
        private static bool EnsureInitialized()
        {
            if (_initialized)
            {
                return !_disabled;
            }

            _initialized = true;
            try
            {
                _castSway = AccessTools.FieldRefAccess<FishingManager, Vector3>("_castSway");
                _isWater = AccessTools.FieldRefAccess<FishingManager, bool>("_isWater");
                _counter = AccessTools.FieldRefAccess<FishingManager, System.Int32>("_counter");
                _fishIcon = AccessTools.FieldRefAccess<FishingManager, RectTransform>("_fishIcon");
                _clickZone = AccessTools.FieldRefAccess<FishingManager, RectTransform>("_clickZone");
                _clickZoneDegree = AccessTools.FieldRefAccess<FishingManager, System.Single>("_clickZoneDegree");
                // A missing method is turned into an exception, so it disables the aid the same
                // way a missing field does.
                _castingRay = AccessTools.Method(typeof(FishingManager), "CastingRay")
                    ?? throw new System.MissingMethodException("FishingManager.CastingRay");
            }
            catch (System.Exception exception)
            {
                Disable(exception);
            }

            return !_disabled;
        }

        /// <summary>
        /// The off switch has no reset path and stays on for the rest of the process.
        /// </summary>
        private static void Disable(System.Exception ex)
        {
            _disabled = true;
            Plugin.Log?.LogWarning("Fishing Aid disabled (game fishing code changed): " + ex.GetType().Name + ". Normal fishing is unaffected.");
        }

        private static AccessTools.FieldRef<FishingManager, Vector3> _castSway;
        private static AccessTools.FieldRef<FishingManager, bool> _isWater;
        private static AccessTools.FieldRef<FishingManager, int> _counter;
        private static AccessTools.FieldRef<FishingManager, RectTransform> _fishIcon;
        private static AccessTools.FieldRef<FishingManager, RectTransform> _clickZone;
        private static AccessTools.FieldRef<FishingManager, float> _clickZoneDegree;
        private static System.Reflection.MethodInfo _castingRay;
        private static bool _initialized;
        private static bool _disabled;
    }

    /// <summary>
    /// Simulates a mouse press or release for the current frame through the input
    /// manager's own properties.
    /// </summary>
    internal static class FishingAidInput
    {
        internal static void Press()
        {
            // The frame is stamped before the setter call, so the getter postfixes report the
            // press this frame even if the setter is missing or throws.
            FishingAidRuntime.FakeClickFrame = Time.frameCount;
            Set(DownSetter);
        }

        internal static void Release()
        {
            FishingAidRuntime.FakeReleaseFrame = Time.frameCount;
            Set(UpSetter);
        }

        private static void Set(System.Reflection.MethodInfo setter)
        {
            try
            {
                InputManager input = MonoSingleton<InputManager>.I;
                if (input != null && setter != null)
                {
                    setter.Invoke(input, new object[] { true });
                }
            }
            catch (System.Exception)
            {
                // No input this frame; the game behaves as with no press at all.
            }
        }

        /// <summary>
        /// Setters are looked up once when the type initializes. If either is null, Set does
        /// nothing and only the frame stamp acts.
        /// </summary>
        private static readonly System.Reflection.MethodInfo DownSetter =
            AccessTools.PropertySetter(typeof(InputManager), "IsMouseButton0Down");
        private static readonly System.Reflection.MethodInfo UpSetter =
            AccessTools.PropertySetter(typeof(InputManager), "IsMouseButton0Up");
    }

    [HarmonyPatch(typeof(FishingManager), nameof(FishingManager.CastFishingRod))]
    internal static class FishingAidRecordCastPatch
    {
        /// <summary>
        /// Runs before the game's cast, so a hand cast is recorded from the sway in place when
        /// CastFishingRod starts. Errors are logged at debug level only.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(FishingManager __instance)
        {
            try
            {
                FishingAidRuntime.RecordHandCast(__instance);
            }
            catch (System.Exception exception)
            {
                Plugin.Log?.LogDebug("Fishing Aid cast record skipped: " + exception.GetType().Name + ".");
            }
        }
    }

    [HarmonyPatch(typeof(FishingManager), "Update")]
    internal static class FishingAidLoopPatch
    {
        /// <summary>
        /// A prefix, so presses made here are already stamped when the game's Update reads input
        /// this frame.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(FishingManager __instance)
        {
            try
            {
                FishingAidRuntime.DriveFishingLoop(__instance);
            }
            catch (System.Exception exception)
            {
                Plugin.Log?.LogDebug("Fishing Aid step skipped: " + exception.GetType().Name + ".");
            }
        }
    }

    [HarmonyPatch(typeof(FishingManager), "FishMiniGameUpdate")]
    internal static class FishingAidMiniGamePatch
    {
        /// <summary>
        /// A postfix, so it reads the angles and counter as the mini-game update left them.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(FishingManager __instance)
        {
            try
            {
                FishingAidRuntime.PlayMiniGame(__instance);
            }
            catch (System.Exception exception)
            {
                Plugin.Log?.LogDebug("Fishing Aid mini-game step skipped: " + exception.GetType().Name + ".");
            }
        }
    }

    /// <summary>
    /// Reports a simulated press to the game's own input reads during its frame.
    /// </summary>
    [HarmonyPatch(typeof(InputManager), "IsMouseButton0Down", MethodType.Getter)]
    internal static class FishingAidClickInputPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ref bool __result)
        {
            // OR keeps real presses. The frame test makes the fake press true only during the
            // frame it was stamped.
            __result |= FishingAidRuntime.FakeClickFrame == Time.frameCount;
        }
    }

    [HarmonyPatch(typeof(InputManager), "IsMouseButton0Up", MethodType.Getter)]
    internal static class FishingAidReleaseInputPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ref bool __result)
        {
            __result |= FishingAidRuntime.FakeReleaseFrame == Time.frameCount;
        }
    }
}
