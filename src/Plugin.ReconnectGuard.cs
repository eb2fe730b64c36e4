/*
 * Publishes a companion player-limit plugin's settings into Steam lobby data and drives automatic
 * recovery after the game reports a lost connection. On ConnectionLost, the guard saves the
 * current lobby id, owner and name fingerprint, then asks ReconnectGuardPolicy what to do. It may
 * start one clean-menu reconnect generation: a coroutine that waits for native teardown to reach
 * the menu, holds, joins the saved lobby by code and then waits for a playable scene. If that
 * times out, it returns to the menu and may search for one replacement lobby from the same host.
 * Instance flags such as _cleanMenuReconnectActive, _lastLobbyRejoinInProgress and the generation
 * counter are shared by all these paths, and each loop stops as soon as the counter no longer
 * matches its own generation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using BepInEx;
using GalsaVia.QoLTweaks.Core;
using HarmonyLib;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GalsaVia.QoLTweaks
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Writes the companion's effective cap, default size and shift rate as lobby data, each
        /// only when it has a value. The chat relay flag is written as "true" or "false" only when
        /// known. Nothing is written when the status is null or reports not loaded.
        /// </summary>
        private static void PublishPlayerLimitCompanionMetadata(CSteamID lobbyId, PlayerLimitCompanionStatus playerLimitStatus)
        {
            if (playerLimitStatus == null || !playerLimitStatus.IsLoaded)
            {
                return;
            }

            // A null value skips the SetLobbyData call, so this method never writes an empty
            // string for a missing value and leaves that key as it was.
            SetOptionalLobbyData(lobbyId, "galsavia_playerlimit_cap", playerLimitStatus.EffectiveMaxLobbySize);
            SetOptionalLobbyData(lobbyId, "galsavia_playerlimit_default", playerLimitStatus.EffectiveDefaultLobbySize);
            SetOptionalLobbyData(lobbyId, "galsavia_playerlimit_shift", playerLimitStatus.EffectiveShiftSkipRate);
            if (playerLimitStatus.ChatRelayPatchEnabled.HasValue)
            {
                SteamMatchmaking.SetLobbyData(
                    lobbyId,
                    "galsavia_playerlimit_chat_relay",
                    playerLimitStatus.ChatRelayPatchEnabled.Value ? "true" : "false");
            }
        }

        /// <summary>
        /// The value is written with int.ToString(), so 8 is stored as "8".
        /// </summary>
        private static void SetOptionalLobbyData(CSteamID lobbyId, string key, int? value)
        {
            if (value.HasValue)
            {
                SteamMatchmaking.SetLobbyData(lobbyId, key, value.Value.ToString());
            }
        }

        /// <summary>
        /// Combines the companion probe with the lobby occupancy and capacity that are visible
        /// right now.
        /// </summary>
        internal static PlayerLimitCompanionStatus GetPlayerLimitCompanionStatus()
        {
            return CapturePlayerLimitCompanionStatusWithLobby();
        }

        private static PlayerLimitCompanionStatus CapturePlayerLimitCompanionStatusWithLobby()
        {
            // The lobby counts come from TryGetVisibleLobbyCounts and may be null; they are passed
            // on to WithLobby unchanged.
            var baseStatus = CapturePlayerLimitCompanionStatus();
            int? visibleOccupancy;
            int? visibleCapacity;
            TryGetVisibleLobbyCounts(out visibleOccupancy, out visibleCapacity);
            return baseStatus.WithLobby(visibleOccupancy, visibleCapacity);
        }

        /// <summary>
        /// Returns NotLoaded only when the companion's plugin id is not registered. Otherwise the
        /// result is always a loaded status, with every value null if the type cannot be found or
        /// any reflection step throws. Callers can therefore tell an absent companion from a
        /// present one whose values could not be read.
        /// </summary>
        private static PlayerLimitCompanionStatus CapturePlayerLimitCompanionStatus()
        {
            if (!IsPluginLoaded("com.galsavia.ontogether.playerlimitlift"))
            {
                return PlayerLimitCompanionStatus.NotLoaded();
            }

            try
            {
                // Scans every loaded assembly and takes the first one that defines the type by
                // full name. GetType with false returns null instead of throwing when an assembly
                // lacks the type.
                var type = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(assembly => assembly.GetType("GalsaViaPatched.PlayerLimitLift.Plugin", false))
                    .FirstOrDefault(candidate => candidate != null);
                if (type == null)
                {
                    return PlayerLimitCompanionStatus.FromLoadedValues(null, null, null, null);
                }

                return PlayerLimitCompanionStatus.FromLoadedValues(
                    ReadStaticNullableInt(type, "EffectiveMaxLobbySize"),
                    ReadStaticNullableInt(type, "EffectiveDefaultLobbySize"),
                    ReadStaticNullableInt(type, "EffectiveShiftSkipRate"),
                    ReadStaticConfigEntryBool(type, "EnableChatRelayPatch"));
            }
            catch (Exception ex)
            {
                // The exception is logged with its type name and message and is not rethrown.
                Log.LogWarning("PlayerLimit companion probe failed: " + ex.GetType().Name + ": " + ex.Message);
                return PlayerLimitCompanionStatus.FromLoadedValues(null, null, null, null);
            }
        }

        /// <summary>
        /// Reads a public or non-public static property, using a null target. A missing property,
        /// or a value that is not a boxed int, gives null. A nullable int with a value boxes as
        /// int, so it reads normally; a long value gives null.
        /// </summary>
        private static int? ReadStaticNullableInt(Type type, string propertyName)
        {
            var value = type.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null, null);
            return value is int ? (int)value : (int?)null;
        }

        /// <summary>
        /// Expects a static property that holds an object with its own Value property, such as a
        /// BepInEx ConfigEntry&lt;bool&gt;. That inner Value is returned only when it is a bool;
        /// anything else gives null.
        /// </summary>
        private static bool? ReadStaticConfigEntryBool(Type type, string propertyName)
        {
            var value = type.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null, null);
            var innerValue = value?.GetType().GetProperty("Value")?.GetValue(value, null);
            return innerValue is bool ? (bool)innerValue : (bool?)null;
        }

        /// <summary>
        /// Asks Steam to refresh persona data for each id that parses, passing true so only the
        /// name is required. Ids that do not parse are skipped without a log line. A throw for one
        /// id is logged and the loop moves on. The final count covers only requests that did not
        /// throw, and a null sequence is treated as empty, logging 0.
        /// </summary>
        private static void RequestPersonaRefresh(IEnumerable<string> playerSteamIds)
        {
            int requested = 0;
            foreach (var playerSteamId in playerSteamIds ?? Array.Empty<string>())
            {
                try
                {
                    CSteamID steamId;
                    if (!TryParseSteamId(playerSteamId, out steamId))
                    {
                        continue;
                    }

                    SteamFriends.RequestUserInformation(steamId, true);
                    requested++;
                }
                catch (Exception ex)
                {
                    Log.LogWarning("Host Health H4 persona refresh failed for " + playerSteamId + ": " + ex.GetType().Name + ": " + ex.Message);
                }
            }

            Log.LogInfo(string.Format("Host Health H4: requested Steam persona refresh for {0} player(s).", requested));
        }

        /// <summary>
        /// Accepts only a non-blank string that parses to a nonzero ulong. For example, "123" gives
        /// CSteamID(123), while "0", "", "abc" or "-5" return false and leave steamId at its
        /// default.
        /// </summary>
        private static bool TryParseSteamId(string value, out CSteamID steamId)
        {
            steamId = default(CSteamID);
            ulong parsed;
            if (string.IsNullOrWhiteSpace(value) || !ulong.TryParse(value, out parsed) || parsed == 0UL)
            {
                return false;
            }

            steamId = new CSteamID(parsed);
            return true;
        }

        /// <summary>
        /// Returns true to let the normal disconnect flow run and false to suppress it, matching
        /// the log wording in the instance method. With no plugin instance it always allows the
        /// normal flow.
        /// </summary>
        internal static bool HandleConnectionLostForReconnectGuard(NotificationStatus notificationStatus)
        {
            if (Instance == null)
            {
                return true;
            }

            return Instance.HandleConnectionLostForReconnectGuardInstance(notificationStatus);
        }

        /// <summary>
        /// The checks run in order. A disabled guard and a menu fallback already in progress both
        /// allow the normal flow. An active generation and a saved-lobby rejoin both suppress the
        /// callback, so a second ConnectionLost during recovery cannot start overlapping work. Only
        /// after that are the connection state, lobby state and policy consulted.
        /// </summary>
        private bool HandleConnectionLostForReconnectGuardInstance(NotificationStatus notificationStatus)
        {
            if (!EnableReconnectGuard.Value)
            {
                return true;
            }

            if (_reconnectMenuFallbackInProgress)
            {
                Log.LogInfo("Reconnect Guard: menu fallback is already in progress; allowing normal disconnect flow.");
                return true;
            }

            if (_cleanMenuReconnectActive)
            {
                Log.LogInfo("Reconnect Guard: generation " + _cleanMenuReconnectGeneration + " already owns recovery in phase " + _cleanMenuReconnectPhase + "; suppressing duplicate ConnectionLost callback.");
                return false;
            }

            if (_lastLobbyRejoinInProgress)
            {
                Log.LogInfo("Reconnect Guard: saved-lobby recovery is already in progress; suppressing re-entrant disconnect handling.");
                return false;
            }

            // Only checks whether the other reconnect plugin is registered. The result goes to the
            // policy and decides whether a helper is called before a managed retry.
            var andrewReconnectLoaded = IsPluginLoaded("com.othermod.ontogether.reconnect");
            var hostConnected = false;
            var localClientConnected = false;
            var managedRetryOwnsLobbyId = false;
            // If reading the network state throws, both flags stay false and the guard carries on
            // as if the client were disconnected.
            try
            {
                hostConnected = PurrNet.NetworkManager.main != null && PurrNet.NetworkManager.main.isHost;
                localClientConnected = PurrNet.NetworkManager.main != null
                    && PurrNet.NetworkManager.main.clientState == PurrNet.Transports.ConnectionState.Connected;
            }
            catch
            {
                // Best-effort guard status capture only.
            }
            // A host, or a client that still reports Connected, is not treated as a real loss: any
            // managed reconnect is stopped and the normal flow continues.
            if (hostConnected || localClientConnected)
            {
                StopManagedReconnect("host/local client is already connected");
                return true;
            }

            // Refreshes the saved lobby id, owner and name fingerprint before the policy runs, so
            // any later rejoin targets the lobby in effect when the connection dropped.
            TryCaptureReconnectLobbyCode();
            int? lobbyOccupancy;
            int? lobbyCapacity;
            TryGetVisibleLobbyCounts(out lobbyOccupancy, out lobbyCapacity);
            // _lastLobbyVisibleAt is set here only while it is still negative, the first time a
            // lobby with at least one occupant is seen. A negative value means no lobby has been
            // seen yet.
            if (lobbyOccupancy.HasValue && lobbyOccupancy.Value >= 1 && _lastLobbyVisibleAt < 0f)
            {
                _lastLobbyVisibleAt = Time.unscaledTime;
            }

            // Both ages stay null until their timestamp exists. For example, a lobby first seen at
            // unscaled time 100 with the current time at 130 gives an age of 30 seconds.
            var lastDisconnectAgeSeconds = _lastLobbyVisibleAt < 0f
                ? (float?)null
                : Time.unscaledTime - _lastLobbyVisibleAt;
            var cooldownSeconds = _lastManagedReconnectAttemptAt < 0f
                ? (float?)null
                : Time.unscaledTime - _lastManagedReconnectAttemptAt;
            // Attempt numbers start at 1: a counter of 0 or below gives 1, and a counter of 2
            // gives 3.
            var nextAttempt = Math.Max(1, _managedReconnectAttempt + 1);
            var reconnectGenerationsUsed = GetReconnectGenerationsUsedForLobby(_lastReconnectLobbyCode);
            var reconnectBudgetIdleSeconds = GetSecondsSinceReconnectGuardIdle();
            // All state is passed to the policy by value. The decision carries an action, a reason
            // string and a BudgetSpent flag, and this method acts only on those.
            var decision = ReconnectGuardPolicy.Evaluate(new ReconnectGuardInput(
                EnableReconnectGuard.Value,
                andrewReconnectLoaded,
                true,
                LockedReconnectRequireVisibleLobby,
                LockedReconnectUseLobbyGrace,
                5,
                LockedReconnectLobbyGraceSeconds,
                3,
                hostConnected,
                managedRetryOwnsLobbyId,
                _cleanMenuReconnectActive,
                notificationStatus.ToString(),
                lastDisconnectAgeSeconds,
                cooldownSeconds,
                nextAttempt,
                lobbyOccupancy,
                lobbyCapacity,
                reconnectGenerationsUsed,
                LockedReconnectMaxGenerationsPerLobby,
                reconnectBudgetIdleSeconds,
                LockedReconnectBudgetIdleResetSeconds));

            // Every branch returns true, so once the policy has run the native disconnect flow is
            // never suppressed. The actions differ only in what they log and what they start or
            // stop.
            switch (decision.Action)
            {
                case ReconnectGuardAction.AllowReconnectMod:
                    Log.LogInfo("Reconnect Guard: " + decision.Reason);
                    return true;

                case ReconnectGuardAction.Noop:
                    Log.LogInfo("Reconnect Guard: " + decision.Reason);
                    return true;

                // Stops the managed retry. When the policy reports that the reconnect budget is
                // spent, it also shows the budget notice.
                case ReconnectGuardAction.StopManagedRetry:
                    Log.LogWarning("Reconnect Guard: " + decision.Reason);
                    StopManagedReconnect(decision.Reason);
                    if (decision.BudgetSpent)
                    {
                        AddLocalNotificationWithToast(ReconnectBudgetSpentNotice);
                    }
                    return true;

                case ReconnectGuardAction.WaitForManagedRetryCadence:
                    Log.LogInfo("Reconnect Guard: " + decision.Reason);
                    return true;

                // Both actions start a generation at once. nativeTeardownAlreadyStarting is true
                // because this method returns true and lets the normal disconnect flow run, so the
                // loop skips its own ReturnMenu request and only waits for the menu.
                case ReconnectGuardAction.ScheduleManagedRetry:
                case ReconnectGuardAction.RunManagedRetryNow:
                    Log.LogWarning("Reconnect Guard: " + decision.Reason);
                    if (andrewReconnectLoaded)
                    {
                        MarkAndrewReconnectIntentionalLeave();
                    }
                    StartCleanMenuReconnect("native " + notificationStatus, nativeTeardownAlreadyStarting: true);
                    return true;

                default:
                    Log.LogWarning("Reconnect Guard: unexpected policy action " + decision.Action + "; allowing base reconnect flow.");
                    return true;
            }
        }

        /// <summary>
        /// Only one generation can run at a time. If one is active, or its coroutine handle is
        /// still set, the new request is logged and dropped. Otherwise the success flag and
        /// readiness counters are reset before the loop starts.
        /// </summary>
        private void StartCleanMenuReconnect(string source, bool nativeTeardownAlreadyStarting)
        {
            if (_cleanMenuReconnectActive || _cleanMenuReconnectCoroutine != null)
            {
                Log.LogInfo("Reconnect Guard: existing generation " + _cleanMenuReconnectGeneration + " retained; ignored overlapping start from " + source + ".");
                return;
            }

            _cleanMenuReconnectActive = true;
            NoteReconnectGenerationStarted();
            _managedReconnectSuccessAnnounced = false;
            _reconnectReadySampleCount = 0;
            _reconnectQuorumReadySince = -1f;
            // With the counter at 4, the new loop receives 5, and the field already holds 5 when
            // the loop begins. Unity runs a coroutine up to its first yield inside StartCoroutine,
            // so the phase and the first notice are set before the handle is stored.
            int generation = ++_cleanMenuReconnectGeneration;
            _cleanMenuReconnectCoroutine = StartCoroutine(CleanMenuReconnectLoop(generation, source, nativeTeardownAlreadyStarting));
        }

        /// <summary>
        /// Moves through the phases native-teardown, holding-before-rejoin, joining-saved-lobby and
        /// validating-playable-scene. Every exit calls FinishCleanMenuReconnect, which resets the
        /// shared state. Each wait loop before the timeout cleanup exits quietly as soon as a
        /// different generation owns the counter.
        /// </summary>
        private IEnumerator CleanMenuReconnectLoop(int generation, string source, bool nativeTeardownAlreadyStarting)
        {
            _cleanMenuReconnectPhase = "native-teardown";
            Log.LogWarning("Reconnect Guard generation " + generation + ": " + source + "; native teardown must reach the clean menu before any join attempt.");
            AddLocalNotificationWithToast(ReconnectStartingNotice);

            if (!nativeTeardownAlreadyStarting)
            {
                string menuReason;
                // Checks without the join-idle requirement, and requests ReturnMenu only when the
                // menu is not already clean.
                if (!IsCleanMenuReadyForReconnect(false, out menuReason))
                {
                    RequestNativeReturnToMenuForReconnect();
                }
                else
                {
                    Log.LogWarning("Reconnect Guard generation " + generation + ": initial menu state is already clean; skipped redundant native ReturnMenu (" + menuReason + ").");
                }
            }
            // Needs 3 ready frames in a row within 10 seconds of unscaled time; any frame that is
            // not ready resets the count to 0. For example, ready, ready, not ready, ready leaves
            // the count at 1.
            float menuWaited = 0f;
            int consecutiveMenuReadyFrames = 0;
            while (menuWaited < 10f)
            {
                yield return null;
                // Unscaled delta time keeps the timeouts running even when the game's timeScale is
                // 0.
                menuWaited += Time.unscaledDeltaTime;
                if (generation != _cleanMenuReconnectGeneration)
                {
                    yield break;
                }

                string reason;
                var ready = IsCleanMenuReadyForReconnect(out reason);
                consecutiveMenuReadyFrames = ready ? consecutiveMenuReadyFrames + 1 : 0;
                if (consecutiveMenuReadyFrames >= 3)
                {
                    Log.LogWarning("Reconnect Guard generation " + generation + ": clean menu confirmed after " + menuWaited.ToString("0.0") + "s (" + reason + ").");
                    break;
                }
            }

            if (consecutiveMenuReadyFrames < 3)
            {
                FinishCleanMenuReconnect(generation, "native teardown did not reach a clean menu; no rejoin was attempted");
                AddLocalNotificationWithToast(ReconnectStoppedNotice);
                yield break;
            }

            // A null code becomes empty and fails to parse, as does "0". This exit shows no toast.
            var targetLobbyCode = (_lastReconnectLobbyCode ?? string.Empty).Trim();
            ulong lobbyId;
            if (!ulong.TryParse(targetLobbyCode, out lobbyId) || lobbyId == 0)
            {
                FinishCleanMenuReconnect(generation, "saved lobby id was unavailable after native teardown");
                yield break;
            }

            _cleanMenuReconnectPhase = "holding-before-rejoin";
            // When the ReconnectRejoinHoldSeconds setting is null, the locked lobby grace value is
            // used instead. Either value is clamped by the hold policy.
            var holdSeconds = ReconnectRejoinHoldPolicy.ClampHoldSeconds(
                ReconnectRejoinHoldSeconds != null ? ReconnectRejoinHoldSeconds.Value : LockedReconnectLobbyGraceSeconds);
            Log.LogWarning("Reconnect Guard generation " + generation + ": holding " + holdSeconds + "s before rejoining so the host can clear the old connection.");
            AddLocalNotificationWithToast(ReconnectRejoinHoldPolicy.BuildHoldNotice(holdSeconds));

            float heldSeconds = 0f;
            float notReadyStreakSeconds = 0f;
            // This snapshot is passed to ShouldAbortImmediately together with a fresh reading on
            // every frame, so the policy can compare the join state at the start of the hold with
            // the current one.
            var joinInProgressAtHoldStart = IsPlayerJoinInProgress();
            Log.LogWarning("Reconnect Guard generation " + generation + ": join-in-progress at hold start = " + joinInProgressAtHoldStart + ".");
            while (!ReconnectRejoinHoldPolicy.ShouldJoinNow(heldSeconds, holdSeconds))
            {
                yield return null;
                heldSeconds += Time.unscaledDeltaTime;
                if (generation != _cleanMenuReconnectGeneration)
                {
                    yield break;
                }

                if (ReconnectRejoinHoldPolicy.ShouldAbortImmediately(
                    EnableReconnectGuard.Value,
                    IsPlayerJoinInProgress(),
                    joinInProgressAtHoldStart))
                {
                    // If the guard is still enabled, the abort can only have come from the join
                    // check, so the message names the player's own join.
                    var abortReason = !EnableReconnectGuard.Value
                        ? "Reconnect Guard was turned off"
                        : "you started a join yourself";
                    FinishCleanMenuReconnect(generation, "rejoin hold aborted: " + abortReason + "; no automatic rejoin");
                    AddLocalNotificationWithToast(ReconnectStoppedNotice);
                    yield break;
                }

                // Unlike the 3-frame menu confirmation, a single not-ready frame does not cancel
                // here. UpdateNotReadyStreak carries a running value across frames, and
                // ShouldCancelHold decides when that value is too long.
                string holdMenuReason;
                var holdMenuReady = IsCleanMenuReadyForReconnect(out holdMenuReason);
                notReadyStreakSeconds = ReconnectRejoinHoldPolicy.UpdateNotReadyStreak(
                    notReadyStreakSeconds,
                    holdMenuReady,
                    Time.unscaledDeltaTime);
                if (ReconnectRejoinHoldPolicy.ShouldCancelHold(notReadyStreakSeconds))
                {
                    FinishCleanMenuReconnect(generation, "player left the clean menu during the rejoin hold (" + holdMenuReason + "); no automatic rejoin");
                    AddLocalNotificationWithToast(ReconnectStoppedNotice);
                    yield break;
                }
            }

            // One last combined check runs after the hold, because the guard setting, a join or
            // the menu state could have changed on the final frame.
            string preJoinMenuReason;
            var preJoinMenuReady = IsCleanMenuReadyForReconnect(out preJoinMenuReason);
            if (!ReconnectRejoinHoldPolicy.IsSafeToJoinNow(
                EnableReconnectGuard.Value,
                IsPlayerJoinInProgress(),
                joinInProgressAtHoldStart,
                preJoinMenuReady))
            {
                FinishCleanMenuReconnect(generation, "final pre-join check failed (" + preJoinMenuReason + "); no automatic rejoin");
                AddLocalNotificationWithToast(ReconnectStoppedNotice);
                yield break;
            }

            // _lastLobbyRejoinInProgress is set before JoinByCode. Any ConnectionLost during the
            // join is then suppressed, and the join-idle readiness check reports not idle until
            // FinishCleanMenuReconnect clears the flag.
            _cleanMenuReconnectPhase = "joining-saved-lobby";
            _lastLobbyRejoinInProgress = true;
            // The return target stays recorded after a success. FinishCleanMenuReconnect clears it
            // for every other ending.
            NoteReconnectReturnTarget(targetLobbyCode);
            Log.LogWarning("Reconnect Guard generation " + generation + ": joining saved lobby " + RedactLobbyCode(targetLobbyCode) + " from clean menu with isChangeLobby=false.");
            AddLocalNotificationWithToast(ReconnectJoiningNotice);
            try
            {
                // The saved lobby code is joined with isChangeLobby set to false.
                MonoSingleton<MultiplayerManager>.I.JoinByCode(targetLobbyCode, false);
            }
            catch (Exception ex)
            {
                // If the join throws, the generation finishes without a toast.
                Log.LogWarning("Reconnect Guard generation " + generation + ": clean-menu join could not start: " + ex.GetType().Name + ": " + ex.Message);
                FinishCleanMenuReconnect(generation, "clean-menu join threw before it started");
                yield break;
            }

            _cleanMenuReconnectPhase = "validating-playable-scene";
            // connectedSince holds the unscaled time of the first connected frame in the current
            // run of connected frames and returns to -1 on any disconnected frame. For example,
            // first connected at 50 and checked at 52 means 2 seconds of continuous connection.
            float connectedSince = -1f;
            float validationWaited = 0f;
            while (validationWaited < LockedReconnectJoinValidationTimeoutSeconds)
            {
                yield return null;
                validationWaited += Time.unscaledDeltaTime;
                if (generation != _cleanMenuReconnectGeneration)
                {
                    yield break;
                }

                var connected = IsNetworkClientConnected();
                if (connected && connectedSince < 0f)
                {
                    connectedSince = Time.unscaledTime;
                }
                else if (!connected)
                {
                    connectedSince = -1f;
                }

                // Only ConfirmSuccess ends the wait early; any other runtime action keeps waiting
                // until the timeout.
                var runtimeDecision = EvaluateManagedReconnectRuntime(connectedSince);
                if (runtimeDecision.Action == ReconnectRuntimeHealthAction.ConfirmSuccess)
                {
                    Log.LogWarning("Reconnect Guard generation " + generation + ": playable reconnect confirmed after " + validationWaited.ToString("0.0") + "s: " + runtimeDecision.Reason);
                    AnnounceManagedReconnectSuccess();
                    FinishCleanMenuReconnect(generation, "playable scene confirmed");
                    yield break;
                }
            }

            // Timeout path: return to the menu, then wait up to 10 seconds for 3 ready frames. The
            // join-idle requirement is off here because _lastLobbyRejoinInProgress is still true
            // until FinishCleanMenuReconnect runs. This wait does not check the generation.
            Log.LogWarning("Reconnect Guard generation " + generation + ": saved-lobby join did not produce a playable scene within " + LockedReconnectJoinValidationTimeoutSeconds + "s; returning through native cleanup.");
            AddLocalNotificationWithToast(ReconnectIncompleteNotice);
            string cleanupReason;
            if (!IsCleanMenuReadyForReconnect(false, out cleanupReason))
            {
                RequestNativeReturnToMenuForReconnect();
            }
            else
            {
                Log.LogWarning("Reconnect Guard generation " + generation + ": terminal menu state is already clean; skipped redundant native ReturnMenu (" + cleanupReason + ").");
            }
            float fallbackMenuWaited = 0f;
            int fallbackMenuReadyFrames = 0;
            while (fallbackMenuWaited < 10f)
            {
                yield return null;
                fallbackMenuWaited += Time.unscaledDeltaTime;
                string reason;
                var ready = IsCleanMenuReadyForReconnect(false, out reason);
                fallbackMenuReadyFrames = ready ? fallbackMenuReadyFrames + 1 : 0;
                if (fallbackMenuReadyFrames >= 3)
                {
                    break;
                }
            }

            // Finish runs before discovery. That clears _lastLobbyRejoinInProgress and the active
            // flag, so discovery can set its own flag and a later StartCleanMenuReconnect is not
            // dropped as overlapping.
            FinishCleanMenuReconnect(generation, "saved-lobby validation failed without another same-lobby retry");
            // Discovery is tried only when the menu was confirmed clean. When it starts, its
            // searching notice takes the place of the stopped notice.
            if (fallbackMenuReadyFrames >= 3 && TryStartReplacementLobbyDiscovery())
            {
                yield break;
            }

            AddLocalNotificationWithToast(ReconnectStoppedNotice);
        }

        /// <summary>
        /// Calls from a stale generation are ignored, so an old coroutine cannot reset state that a
        /// newer one owns. For the current generation it marks the guard idle and resets every
        /// shared flag, including the menu-fallback flag.
        /// </summary>
        private void FinishCleanMenuReconnect(int generation, string reason)
        {
            if (generation != _cleanMenuReconnectGeneration)
            {
                return;
            }

            Log.LogWarning("Reconnect Guard generation " + generation + " finished in phase " + _cleanMenuReconnectPhase + ": " + reason + ".");
            // Ordinal comparison with the exact success wording; any other reason clears the
            // return target.
            if (!string.Equals(reason, "playable scene confirmed", StringComparison.Ordinal))
            {
                ClearReconnectReturnTarget();
            }
            MarkReconnectGuardIdle();
            _cleanMenuReconnectActive = false;
            _cleanMenuReconnectPhase = "idle";
            _cleanMenuReconnectCoroutine = null;
            _lastLobbyRejoinInProgress = false;
            _reconnectMenuFallbackInProgress = false;
            _reconnectReadySampleCount = 0;
            _reconnectQuorumReadySince = -1f;
        }

        /// <summary>
        /// Counts either an ongoing connection attempt or an existing lobby as a join in progress.
        /// Any exception is read as no join.
        /// </summary>
        private static bool IsPlayerJoinInProgress()
        {
            try
            {
                var multiplayerManager = MonoSingleton<MultiplayerManager>.I;
                return multiplayerManager != null && (multiplayerManager.IsConnecting || multiplayerManager.LobbyStatus);
            }
            catch
            {
                return false;
            }
        }

        private static bool IsCleanMenuReadyForReconnect(out string reason)
        {
            return IsCleanMenuReadyForReconnect(true, out reason);
        }

        /// <summary>
        /// Gathers the scene, menu controller, transport, lobby and rejoin-flag readings and passes
        /// them to ReconnectTerminalCleanupPolicy. IsReadyForNewJoin is used when join idle is
        /// required, and IsReady otherwise. vanillaIsConnecting appears only in the reason text,
        /// not in the state. reason is always assigned, and the exception path returns false.
        /// </summary>
        private static bool IsCleanMenuReadyForReconnect(bool requireGalsaViaJoinIdle, out string reason)
        {
            try
            {
                var activeScene = SceneManager.GetActiveScene();
                var multiplayerManager = MonoSingleton<MultiplayerManager>.I;
                var mainMenuReady = MonoSingleton<MainMenuUIController>.I != null;
                var transportStopped = !IsNetworkClientConnected();
                var lobbyCleared = multiplayerManager == null || !multiplayerManager.LobbyStatus;
                var vanillaIsConnecting = multiplayerManager != null && multiplayerManager.IsConnecting;
                // With no plugin instance, the join is treated as idle.
                var galsaViaJoinIdle = Instance == null || !Instance._lastLobbyRejoinInProgress;
                var readinessState = new ReconnectMenuReadinessState(
                    activeScene.isLoaded,
                    activeScene.buildIndex,
                    mainMenuReady,
                    transportStopped,
                    lobbyCleared,
                    galsaViaJoinIdle);
                reason = "scene=" + activeScene.buildIndex
                    + ", menu=" + mainMenuReady
                    + ", transportStopped=" + transportStopped
                    + ", lobbyCleared=" + lobbyCleared
                    + ", vanillaIsConnecting=" + vanillaIsConnecting
                    + ", galsaViaJoinIdle=" + galsaViaJoinIdle
                    + ", requireGalsaViaJoinIdle=" + requireGalsaViaJoinIdle;
                return requireGalsaViaJoinIdle
                    ? ReconnectTerminalCleanupPolicy.IsReadyForNewJoin(readinessState)
                    : ReconnectTerminalCleanupPolicy.IsReady(readinessState);
            }
            catch (Exception ex)
            {
                reason = "menu readiness unavailable: " + ex.GetType().Name;
                return false;
            }
        }

        /// <summary>
        /// Saves the lobby only while in a lobby whose code is a nonzero number. A changed code
        /// also clears the rejoin flag and the discovery-attempted flag, so a new lobby gets its
        /// own replacement search. The owner id is updated only when Steam reports a non-Nil owner.
        /// The name fingerprint is overwritten on every successful capture.
        /// </summary>
        private void TryCaptureReconnectLobbyCode()
        {
            try
            {
                var manager = MonoSingleton<MultiplayerManager>.I;
                if (manager == null || !manager.LobbyStatus)
                {
                    return;
                }

                var lobbyCode = manager.LobbyCode;
                if (string.IsNullOrWhiteSpace(lobbyCode))
                {
                    return;
                }

                lobbyCode = lobbyCode.Trim();
                ulong lobbyId;
                if (!ulong.TryParse(lobbyCode, out lobbyId) || lobbyId == 0)
                {
                    return;
                }

                if (!string.Equals(_lastReconnectLobbyCode, lobbyCode, StringComparison.Ordinal))
                {
                    _lastReconnectLobbyCode = lobbyCode;
                    _lastLobbyRejoinInProgress = false;
                    _replacementLobbyDiscoveryAttempted = false;
                    Log.LogInfo("Reconnect Guard saved current lobby id for last-lobby fallback.");
                }

                var steamLobbyId = new CSteamID(lobbyId);
                var owner = SteamMatchmaking.GetLobbyOwner(steamLobbyId);
                if (owner != CSteamID.Nil)
                {
                    _lastReconnectLobbyOwnerSteamId = owner.ToString();
                }

                var lobbyName = SteamMatchmaking.GetLobbyData(steamLobbyId, "Name");
                _lastReconnectLobbyNameFingerprint = GetLobbyNameFingerprint(lobbyName);
            }
            catch (Exception ex)
            {
                Log.LogWarning("Reconnect Guard could not capture current lobby id: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// First tries to redirect into a clean-menu generation. If that is refused, it shows the
        /// not-found notice and returns to the menu.
        /// </summary>
        private void HandleReconnectFailureFallback(string reason)
        {
            if (TryRejoinLastLobbyBeforeMenuFallback(reason))
            {
                return;
            }

            AddLocalNotificationWithToast(ReconnectLobbyNotFoundNotice);
            ReturnToMenuAfterFailedReconnectCore();
        }

        /// <summary>
        /// Returns false while a generation is active, or when the saved code is blank or not a
        /// nonzero number. Otherwise it starts a generation with teardown not yet begun, so the
        /// loop requests ReturnMenu itself.
        /// </summary>
        private bool TryRejoinLastLobbyBeforeMenuFallback(string reason)
        {
            if (_cleanMenuReconnectActive || string.IsNullOrWhiteSpace(_lastReconnectLobbyCode))
            {
                return false;
            }

            ulong lobbyId;
            if (!ulong.TryParse(_lastReconnectLobbyCode, out lobbyId) || lobbyId == 0)
            {
                Log.LogWarning("Reconnect Guard saved lobby id was invalid; skipping last-lobby rejoin fallback.");
                return false;
            }

            Log.LogWarning("Reconnect Guard legacy fallback redirected into one clean-menu generation: " + reason + ".");
            StartCleanMenuReconnect("legacy fallback redirected: " + reason, nativeTeardownAlreadyStarting: false);
            return true;
        }

        /// <summary>
        /// Requires a saved owner id and no running search. _replacementLobbyDiscoveryAttempted is
        /// set here and cleared only in TryCaptureReconnectLobbyCode when the lobby code changes,
        /// so there is one search per saved lobby. The rejoin flag is set so ConnectionLost
        /// callbacks are suppressed while the search runs.
        /// </summary>
        private bool TryStartReplacementLobbyDiscovery()
        {
            if (_replacementLobbyDiscoveryAttempted
                || string.IsNullOrWhiteSpace(_lastReconnectLobbyOwnerSteamId)
                || _replacementLobbyDiscoveryCoroutine != null)
            {
                return false;
            }

            _replacementLobbyDiscoveryAttempted = true;
            _lastLobbyRejoinInProgress = true;
            _replacementLobbyDiscoveryCoroutine = StartCoroutine(ReplacementLobbyDiscoveryLoop());
            AddLocalNotificationWithToast(ReconnectSearchingNotice);
            return true;
        }

        /// <summary>
        /// Before each of up to five rounds it waits 5, 5, 10, 10 and then 15 realtime seconds, 45
        /// in total. Each round searches distances 1 to 3 and collects unique candidates. Exactly
        /// one candidate becomes the saved lobby code and starts a generation. Two or more end the
        /// search. None moves on to the next round. After the last round, or when the result is
        /// ambiguous, it shows not-found and returns to the menu.
        /// </summary>
        private IEnumerator ReplacementLobbyDiscoveryLoop()
        {
            var waits = new[] { 5, 5, 10, 10, 15 };
            var joinInProgressAtStart = IsPlayerJoinInProgress();
            foreach (var wait in waits)
            {
                yield return new WaitForSecondsRealtime(wait);

                var candidates = new List<string>();
                for (var distance = 1; distance <= 3; distance++)
                {
                    var searchTask = StartReplacementLobbySearch(distance);
                    if (searchTask != null)
                    {
                        var taskWaited = 0f;
                        // A search still running after 8 seconds is left behind for this round,
                        // and its results are never read.
                        while (!searchTask.IsCompleted && taskWaited < 8f)
                        {
                            yield return null;
                            taskWaited += Time.unscaledDeltaTime;
                        }

                        if (searchTask.IsCompleted && !searchTask.IsFaulted && !searchTask.IsCanceled)
                        {
                            foreach (var item in ReadTaskResultItems(searchTask))
                            {
                                var candidateId = ReadLobbyString(item, "lobbyId");
                                var candidateName = ReadLobbyString(item, "Name");
                                // IsReplacementLobbyCandidate decides which lobbies qualify. The
                                // Contains check removes a lobby found again at a larger distance.
                                if (IsReplacementLobbyCandidate(candidateId, candidateName) && !candidates.Contains(candidateId))
                                {
                                    candidates.Add(candidateId);
                                }
                            }
                        }
                    }
                }

                // Checked after the searches, so turning off the guard or starting a join during a
                // round ends discovery without a join or a menu return.
                if (ShouldStopReplacementLobbyDiscovery(joinInProgressAtStart))
                {
                    yield break;
                }

                if (candidates.Count == 1)
                {
                    // The rejoin flag is cleared before the new generation starts. While it is
                    // set, the join-idle readiness checks that generation relies on would never
                    // pass.
                    _lastReconnectLobbyCode = candidates[0];
                    _lastLobbyRejoinInProgress = false;
                    _replacementLobbyDiscoveryCoroutine = null;
                    Log.LogWarning("Reconnect Guard found one validated replacement lobby owned by the original host; starting one clean-menu join generation.");
                    AddLocalNotificationWithToast(ReconnectFoundNewLobbyNotice);
                    StartCleanMenuReconnect("validated same-host replacement lobby discovered", nativeTeardownAlreadyStarting: false);
                    yield break;
                }
                if (candidates.Count > 1)
                {
                    Log.LogWarning("Reconnect Guard found multiple same-host replacement candidates; refusing to guess.");
                    break;
                }
            }

            _lastLobbyRejoinInProgress = false;
            _replacementLobbyDiscoveryCoroutine = null;
            AddLocalNotificationWithToast(ReconnectLobbyNotFoundNotice);
            ReturnToMenuAfterFailedReconnectCore();
        }

        /// <summary>
        /// Uses the same abort rule as the rejoin hold. When it fires, it clears the rejoin flag
        /// and the coroutine handle and shows the stopped notice; the caller must then exit.
        /// </summary>
        private bool ShouldStopReplacementLobbyDiscovery(bool joinInProgressAtStart)
        {
            if (!ReconnectRejoinHoldPolicy.ShouldAbortImmediately(
                EnableReconnectGuard.Value,
                IsPlayerJoinInProgress(),
                joinInProgressAtStart))
            {
                return false;
            }

            Log.LogWarning("Reconnect Guard replacement-lobby search stopped: guard turned off or a join was started; no automatic rejoin.");
            _lastLobbyRejoinInProgress = false;
            _replacementLobbyDiscoveryCoroutine = null;
            AddLocalNotificationWithToast(ReconnectStoppedNotice);
            return true;
        }

        /// <summary>
        /// Reaches the lobby provider through the private _lobbyManager field and its
        /// CurrentProvider property, then invokes SearchLobbiesAsync with the distance, 50 and the
        /// filters. A missing link anywhere in the chain, or a return value that is not a Task,
        /// gives null. Exceptions are logged and also give null.
        /// </summary>
        private static Task StartReplacementLobbySearch(int distance)
        {
            try
            {
                var manager = MonoSingleton<MultiplayerManager>.I;
                var lobbyManagerField = HarmonyLib.AccessTools.Field(typeof(MultiplayerManager), "_lobbyManager");
                var lobbyManager = lobbyManagerField?.GetValue(manager);
                var providerProperty = lobbyManager?.GetType().GetProperty("CurrentProvider");
                var provider = providerProperty?.GetValue(lobbyManager, null);
                var searchMethod = provider?.GetType().GetMethod("SearchLobbiesAsync", new[] { typeof(int), typeof(int), typeof(Dictionary<string, string>) });
                // Filters on public set to "t" and on the version, lowercased from
                // ConstData.Version.
                var filters = new Dictionary<string, string>
                {
                    { "public", "t" },
                    { "version", ConstData.Version.ToLowerInvariant() }
                };
                return searchMethod?.Invoke(provider, new object[] { distance, 50, filters }) as Task;
            }
            catch (Exception ex)
            {
                Log?.LogWarning("Reconnect Guard replacement-lobby search could not start: " + ex.GetType().Name + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Reads Result reflectively, which only a generic task type has. A null task, a task
        /// without Result, or a result that is not enumerable yields nothing. As an iterator, this
        /// does its reflection only when enumerated, and the caller enumerates it only after the
        /// task has completed.
        /// </summary>
        private static IEnumerable<object> ReadTaskResultItems(Task task)
        {
            var resultProperty = task?.GetType().GetProperty("Result");
            var result = resultProperty?.GetValue(task, null) as IEnumerable;
            if (result == null)
            {
                yield break;
            }

            foreach (var item in result)
            {
                yield return item;
            }
        }
    }
}
