/*
 * Supplies the plugin's data holders and shared fields, the reconnect-guard probes and budget, and
 * a once-only shutdown sequence. A candidate replacement lobby is filtered using Steam lobby
 * metadata and a normalized name fingerprint. Runtime health samples PurrNet client state, Steam
 * lobby membership, the scene and player roster, and voice. It keeps a consecutive-ready counter
 * and a ready-since timestamp on Instance and passes them to ReconnectRuntimeHealthPolicy.
 * Stopping a run marks the guard idle, which starts the clock that later clears the per-lobby
 * generation budget. Menu fallbacks raise _reconnectMenuFallbackInProgress while tearing the
 * session down, and PluginShutdownController runs Steam cleanup before local cleanup.
 */
namespace GalsaVia.QoLTweaks
{
    using GalsaVia.QoLTweaks.Core;
    using BepInEx;
    using BepInEx.Bootstrap;
    using HarmonyLib;
    using PurrNet;
    using PurrNet.Steam;
    using PurrNet.Transports;
    using Steamworks;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.RegularExpressions;
    using Unity.Collections;
    using UnityEngine;
    using UnityEngine.SceneManagement;
    using TMPro;
    using Color = UnityEngine.Color;
    using Component = UnityEngine.Component;
    using GameObject = UnityEngine.GameObject;
    using CapsuleCollider = UnityEngine.CapsuleCollider;
    using BoxCollider = UnityEngine.BoxCollider;
    using Collider = UnityEngine.Collider;
    using Cursor = UnityEngine.Cursor;
    using Light = UnityEngine.Light;
    using LightType = UnityEngine.LightType;
    using Object = UnityEngine.Object;
    using Quaternion = UnityEngine.Quaternion;
    using Random = UnityEngine.Random;
    using Rect = UnityEngine.Rect;
    using Resources = UnityEngine.Resources;
    using RuntimeAnimatorController = UnityEngine.RuntimeAnimatorController;
    using AudioClip = UnityEngine.AudioClip;
    using AudioSource = UnityEngine.AudioSource;
    using ScriptableObject = UnityEngine.ScriptableObject;
    using Sprite = UnityEngine.Sprite;
    using Time = UnityEngine.Time;
    using Texture = UnityEngine.Texture;
    using Texture2D = UnityEngine.Texture2D;
    using TextMeshProUGUI = TMPro.TextMeshProUGUI;
    using Transform = UnityEngine.Transform;
    using Vector2 = UnityEngine.Vector2;
    using Vector3 = UnityEngine.Vector3;

    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Mutable holder for a base display name with optional status text, color and bracket
        /// style, plus a spoon toggle, count, label and update time. The nullable fields mark the
        /// parts that may be absent.
        /// </summary>
        private sealed class DisplayNameDraft
        {
            public string BaseName;
            public string? StatusMessage;
            public string? StatusColor;
            public string? StatusBrackets;
            public bool SpoonsEnabled;
            public int SpoonCount;
            public string SpoonLabel;
            public string? SpoonsUpdatedUtc;
        }

        /// <summary>
        /// Starts at CSteamID.Nil, the Steam value for no lobby.
        /// </summary>
        private CSteamID _rescueReceiverCapabilityLobby = CSteamID.Nil;

        /// <summary>
        /// Plain record of one moderation action: its target, incident and lobby, whether the
        /// target was offline, and an absolute expiry in Unix seconds.
        /// </summary>
        private sealed class PendingModerationAction
        {
            public string Action;
            public string TargetSteamId;
            public string IncidentId;
            public string LobbyCode;
            public bool TargetWasOffline;
            public long ExpiresUnixSeconds;
        }

        /// <summary>
        /// Each value is pinned explicitly, so reordering the members does not change the integer
        /// behind a target.
        /// </summary>
        internal enum HotkeyBindTarget
        {
            QolMenu = 0,
            StyleMenu = 1,
            NoclipFly = 2,
            ManualSweep = 3,
        }

        /// <summary>
        /// Harmony patches registered through this instance are grouped under the plugin's GUID.
        /// </summary>
        private readonly Harmony _harmony = new(PluginGuid);
        private readonly SweepOperationGate _sweepOperationGate = new();
        private readonly SweepSchedulePolicy _sweepSchedule = new();
        /// <summary>
        /// Time fields here use -1f to mean "not set"; a set value is a Time.unscaledTime reading.
        /// </summary>
        private float _lastLobbyVisibleAt = -1f;
        private float _lastManagedReconnectAttemptAt = -1f;
        /// <summary>
        /// Start of the current unbroken run of ready samples, kept up to date by
        /// EvaluateManagedReconnectRuntime.
        /// </summary>
        private float _reconnectQuorumReadySince = -1f;
        private string _lastReconnectLobbyCode = string.Empty;
        private string _lastReconnectLobbyOwnerSteamId = string.Empty;
        /// <summary>
        /// An empty fingerprint makes IsReplacementLobbyCandidate accept any lobby name.
        /// </summary>
        private string _lastReconnectLobbyNameFingerprint = string.Empty;
        /// <summary>
        /// Phase label that appears in the stop log; StopManagedReconnect sets it back to "idle".
        /// </summary>
        private string _cleanMenuReconnectPhase = "idle";
        /// <summary>
        /// Lobby whose generations _reconnectBudgetGenerationsUsed counts; a different saved lobby
        /// restarts the count.
        /// </summary>
        private string _reconnectBudgetLobbyCode = string.Empty;
        /// <summary>
        /// Time the guard last went idle, or -1f while a generation is running.
        /// </summary>
        private float _reconnectBudgetIdleSince = -1f;
        private float _hostHealthStartedAt = -1f;
        private readonly List<string> _pendingHotkeyRepairNotices = [];
        private readonly List<ToastEntry> _toasts = [];
        private string _welcomeOverlayOfferedVisitKey = string.Empty;
        private string _welcomeOverlayBody = string.Empty;
        private string _welcomeVoiceStateLogKey = string.Empty;
        private string _welcomeLobbyKey = string.Empty;
        private string _lastStatusBeforePreset = string.Empty;
        private string _lastManualSweepRefusalNotice = string.Empty;

        /// <summary>
        /// Built once. It holds every KeyCode whose name does not start with "Mouse" or "Joystick",
        /// compared ordinally, which leaves keyboard and other keys available for binding capture.
        /// </summary>
        private static readonly KeyCode[] CapturableKeyCodes = [.. System.Enum.GetValues(typeof(KeyCode)).Cast<KeyCode>().Where(static code =>
            !code.ToString().StartsWith("Mouse", System.StringComparison.Ordinal) &&
            !code.ToString().StartsWith("Joystick", System.StringComparison.Ordinal))];

        /// <summary>
        /// These fields are static, so all Plugin instances share them instead of each holding its
        /// own copy.
        /// </summary>
        private static string _quietTrackedVisitKey = string.Empty;
        private static string _lastVisitLobbyId = string.Empty;
        private static string _reconnectReturnTargetLobbyId = string.Empty;
        private static string _reconnectReturnLobbyIdBeforeDrop = string.Empty;
        private static string _reconnectReturnNotedVisitKey = string.Empty;
        private static string _lastHostHealthHeartbeatLogKey = string.Empty;

        /// <summary>
        /// Decides whether a listed lobby can replace the one that was lost. It checks in order:
        /// parseable id, same owner, listing flags, free space, then name. The first failed check
        /// returns false.
        /// </summary>
        private bool IsReplacementLobbyCandidate(string candidateId, string candidateName)
        {
            // A non-numeric id, a zero id, or the lobby just lost is never a replacement.
            if (!ulong.TryParse(candidateId, out ulong candidate) ||
                candidate == 0 ||
                string.Equals(candidateId, _lastReconnectLobbyCode, System.StringComparison.Ordinal))
            {
                return false;
            }

            var steamLobby = new CSteamID(candidate);
            // Owners are compared as the string form of the CSteamID against the saved owner id
            // string.
            if (!string.Equals(SteamMatchmaking.GetLobbyOwner(steamLobby).ToString(),
                _lastReconnectLobbyOwnerSteamId, System.StringComparison.Ordinal))
            {
                return false;
            }

            // Requires "public" to be "t", rejects "request" equal to "t", and requires "version"
            // to match the lowercased ConstData.Version. All three comparisons ignore case.
            if (!string.Equals(SteamMatchmaking.GetLobbyData(steamLobby, "public"), "t", System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(SteamMatchmaking.GetLobbyData(steamLobby, "request"), "t", System.StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(SteamMatchmaking.GetLobbyData(steamLobby, "version"),
                    ConstData.Version.ToLowerInvariant(), System.StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            int members = SteamMatchmaking.GetNumLobbyMembers(steamLobby);
            int limit = SteamMatchmaking.GetLobbyMemberLimit(steamLobby);
            // Needs at least one member and room for two more. With a limit of 8, up to 6 members
            // pass and 7 is rejected. A limit of 1 or less always fails.
            if (members < 1 || limit < 1 || members >= limit - 1)
            {
                return false;
            }

            string candidateFingerprint = GetLobbyNameFingerprint(candidateName);
            // With no saved fingerprint any name passes; otherwise the two normalized fingerprints
            // must match exactly.
            return string.IsNullOrEmpty(_lastReconnectLobbyNameFingerprint) ||
                string.Equals(candidateFingerprint, _lastReconnectLobbyNameFingerprint,
                    System.StringComparison.Ordinal);
        }

        /// <summary>
        /// Reads a public property and falls back to a public field of the same name. A null lobby,
        /// a missing member, or a null value all give an empty string.
        /// </summary>
        private static string ReadLobbyString(object? lobby, string memberName)
        {
            if (lobby == null) return string.Empty;
            return (lobby.GetType().GetProperty(memberName)?.GetValue(lobby) ??
                lobby.GetType().GetField(memberName)?.GetValue(lobby)) is { } member ?
                member.ToString() ?? string.Empty : string.Empty;
        }

        /// <summary>
        /// Removes everything from '&lt;' to the next '&gt;', drops all whitespace and lowercases
        /// the rest. For example, "&lt;b&gt;My Lobby&lt;/b&gt;" becomes "mylobby". A name that
        /// contains the fixed marker collapses to the marker alone, so names that differ only
        /// around it compare equal.
        /// </summary>
        private static string GetLobbyNameFingerprint(string lobbyName)
        {
            string compact = new(Regex.Replace(lobbyName ?? string.Empty, "<[^>]*>", string.Empty)
                .Where(static character => !char.IsWhiteSpace(character)).ToArray());
            string normalized = compact.ToLowerInvariant();
            return normalized.Contains("♪blues♪")
                ? "♪blues♪"
                : normalized;
        }

        /// <summary>
        /// If PurrNet state throws, the exception is logged and counted as not connected, so the
        /// probe never throws to its caller.
        /// </summary>
        private static bool IsNetworkClientConnected()
        {
            try
            {
                return NetworkManager.main != null &&
                    NetworkManager.main.clientState == ConnectionState.Connected;
            }
            catch (System.Exception ex)
            {
                Log?.LogWarning("Reconnect Guard could not read PurrNet client state: " +
                    ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Collects every readiness signal, updates Instance's consecutive-ready counter and
        /// ready-since timestamp, and returns the policy's decision. Any decision other than
        /// success carries extra probe detail for the logs.
        /// </summary>
        private static ReconnectRuntimeHealthDecision EvaluateManagedReconnectRuntime(
            float connectedSince)
        {
            bool networkConnected = IsNetworkClientConnected();
            bool authoritativeLobbyRead = TryGetAuthoritativeLobbyState(
                out int? authoritativeMembers,
                out int? authoritativeMaximum,
                out bool authoritativeMembership);
            // This only means the Steam read worked and found at least one member. Whether the
            // local user is a member is checked separately.
            bool lobbyAlignedToSavedTarget = authoritativeLobbyRead &&
                authoritativeMembers.HasValue &&
                authoritativeMembers.Value >= 1;
            bool gameRuntimeReady = IsGameRuntimeUsableForReconnect(out string gameRuntimeReason);
            bool voiceRuntimeReady = IsVoiceRuntimeReadyForReconnect();
            // Voice readiness is left out of the raw ready flag. It reaches the policy only as its
            // own input.
            bool rawRuntimeReady = networkConnected &&
                lobbyAlignedToSavedTarget &&
                authoritativeMembership &&
                gameRuntimeReady;

            float requiredQuorumSeconds = 0f;
            if (Instance != null)
            {
                // Any sample that is not ready resets the counter to zero, so it counts
                // consecutive ready samples. For example, ready, ready, not ready gives 1, 2, 0.
                Instance._reconnectReadySampleCount =
                    rawRuntimeReady ? Instance._reconnectReadySampleCount + 1 : 0;
                if (rawRuntimeReady)
                {
                    if (Instance._reconnectQuorumReadySince < 0f)
                    {
                        Instance._reconnectQuorumReadySince = Time.unscaledTime;
                    }
                    // Passes how long readiness has held without a break. Ready since 10.0 and now
                    // 13.5 gives 3.5. Without an Instance, this value and the sample count both
                    // stay 0.
                    requiredQuorumSeconds = Time.unscaledTime -
                        Instance._reconnectQuorumReadySince;
                }
                else
                {
                    Instance._reconnectQuorumReadySince = -1f;
                }
            }

            // Null when the client is disconnected or connectedSince is the unset -1f.
            float? connectedAge = networkConnected && connectedSince >= 0f
                ? Time.unscaledTime - connectedSince
                : null;
            ReconnectRuntimeHealthDecision decision =
                ReconnectRuntimeHealthPolicy.Evaluate(new ReconnectRuntimeHealthInput(
                    networkConnected, true, lobbyAlignedToSavedTarget,
                    authoritativeMembership, gameRuntimeReady, voiceRuntimeReady,
                    Instance?._reconnectReadySampleCount ?? 0, connectedAge,
                    8, requiredQuorumSeconds,
                    2));
            if (decision.Action == ReconnectRuntimeHealthAction.ConfirmSuccess)
            {
                return decision;
            }
            // Appends the game-runtime reason and the voice flag to the policy's reason, keeping
            // the same action.
            return new ReconnectRuntimeHealthDecision(decision.Action,
                decision.Reason + " Runtime probe: " + gameRuntimeReason +
                "; voiceReady=" + voiceRuntimeReady + ".");
        }

        /// <summary>
        /// Reads member count, member limit and local membership directly from Steam for the lobby
        /// code held by MultiplayerManager. It returns true whenever the read succeeds, even if the
        /// local user is absent from the lobby.
        /// </summary>
        private static bool TryGetAuthoritativeLobbyState(
            out int? memberCount,
            out int? maxPlayers,
            out bool localUserIsMember)
        {
            // Outputs start as unknown and not a member, so every false return leaves them in that
            // state.
            memberCount = null;
            maxPlayers = null;
            localUserIsMember = false;
            try
            {
                string? lobbyCode = MonoSingleton<MultiplayerManager>.I?.LobbyCode;
                // Returns false when the lobby code is not a nonzero number or Steam is not
                // initialized.
                if (!ulong.TryParse(lobbyCode, out ulong rawLobby) || rawLobby == 0 ||
                    !SteamManager.Initialized)
                {
                    return false;
                }
                CSteamID lobby = new(rawLobby);
                CSteamID local = SteamUser.GetSteamID();
                int count = SteamMatchmaking.GetNumLobbyMembers(lobby);
                memberCount = count;
                maxPlayers = SteamMatchmaking.GetLobbyMemberLimit(lobby);
                // Walks members by index and stops at the first match with the local Steam id.
                for (int index = 0; index < count; index++)
                {
                    if (SteamMatchmaking.GetLobbyMemberByIndex(lobby, index) == local)
                    {
                        localUserIsMember = true;
                        break;
                    }
                }
                return true;
            }
            catch (System.Exception ex)
            {
                Log?.LogWarning("Reconnect Guard could not read authoritative Steam lobby membership: " +
                    ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Treats voice as ready when the lobby's "voice" data is "f" (any case). Otherwise
        /// VoiceManager must be joined to a channel whose name equals the lobby code exactly. A
        /// missing or zero lobby code, or an exception, gives false.
        /// </summary>
        private static bool IsVoiceRuntimeReadyForReconnect()
        {
            try
            {
                string? lobbyCode = MonoSingleton<MultiplayerManager>.I?.LobbyCode;
                if (!ulong.TryParse(lobbyCode, out ulong rawLobby) || rawLobby == 0)
                {
                    return false;
                }
                CSteamID lobby = new(rawLobby);
                if (string.Equals(SteamMatchmaking.GetLobbyData(lobby, "voice"),
                    "f", System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                VoiceManager? voice = MonoSingleton<VoiceManager>.I;
                return voice != null && voice.IsJoined &&
                    string.Equals(voice.LobbyIDName, lobbyCode, System.StringComparison.Ordinal);
            }
            catch (System.Exception ex)
            {
                Log?.LogWarning("Reconnect Guard could not verify Vivox lobby alignment: " +
                    ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Runs the checks in order and stops at the first failure, putting a short diagnostic in
        /// reason. The scene must be loaded at build index 2, and MultiplayerManager must report
        /// LobbyStatus. A saved reconnect target, if any, must match the active lobby. Chat's main
        /// player and controller must be active, and the roster must be consistent.
        /// </summary>
        private static bool IsGameRuntimeUsableForReconnect(out string reason)
        {
            reason = "unknown";
            try
            {
                Scene scene = SceneManager.GetActiveScene();
                if (!scene.isLoaded || scene.buildIndex != 2)
                {
                    reason = "scene=" + scene.buildIndex + ", loaded=" + scene.isLoaded;
                    return false;
                }

                MultiplayerManager? multiplayer = MonoSingleton<MultiplayerManager>.I;
                if (multiplayer == null || !multiplayer.LobbyStatus)
                {
                    reason = "multiplayer=" + (multiplayer == null ? "missing" : "present") +
                        ", lobbyStatus=" + multiplayer?.LobbyStatus;
                    return false;
                }
                // If no reconnect target has been saved, any active lobby passes this step.
                string expectedLobby = Instance?._lastReconnectLobbyCode ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(expectedLobby) &&
                    !string.Equals(multiplayer.LobbyCode, expectedLobby, System.StringComparison.Ordinal))
                {
                    reason = "active lobby does not match the reconnect target";
                    return false;
                }

                TextChannelManager? chat = NetworkSingleton<TextChannelManager>.I;
                if (chat == null || chat.MainPlayer == null || chat.MainPlayerController == null ||
                    !chat.MainPlayer.gameObject.activeInHierarchy ||
                    !chat.MainPlayerController.gameObject.activeInHierarchy)
                {
                    reason = "chat=" + (chat == null ? "missing" : "present") +
                        ", player=" + (chat?.MainPlayer != null) +
                        ", controller=" + (chat?.MainPlayerController != null);
                    return false;
                }

                PlayerPanelController? panel = NetworkSingleton<PlayerPanelController>.I;
                if (panel == null || panel.PlayerSteamIDs == null ||
                    panel.PlayerControllers == null || panel.PlayerTransforms == null ||
                    !SteamManager.Initialized)
                {
                    reason = "panel=" + (panel == null ? "missing" : "present") +
                        ", steamInitialized=" + SteamManager.Initialized;
                    return false;
                }
                string localSteamId = SteamUser.GetSteamID().ToString();
                // The local id must appear exactly once in PlayerSteamIDs. Its index must also
                // hold non-null entries in both PlayerControllers and PlayerTransforms. An id
                // listed twice fails even if the first index is valid.
                int occurrences = panel.PlayerSteamIDs.Count(value =>
                    string.Equals(value, localSteamId, System.StringComparison.Ordinal));
                int index = panel.PlayerSteamIDs.FindIndex(value =>
                    string.Equals(value, localSteamId, System.StringComparison.Ordinal));
                bool controllerAndTransformReady = occurrences == 1 && index >= 0 &&
                    index < panel.PlayerControllers.Count &&
                    index < panel.PlayerTransforms.Count &&
                    panel.PlayerControllers[index] != null &&
                    panel.PlayerTransforms[index] != null;
                reason = controllerAndTransformReady
                    ? "scene, lobby, chat/player controller, and unique local roster entry are playable"
                    : "localRosterOccurrences=" + occurrences +
                      ", localIndex=" + index +
                      ", controllers=" + panel.PlayerControllers.Count +
                      ", transforms=" + panel.PlayerTransforms.Count;
                return controllerAndTransformReady;
            }
            catch (System.Exception ex)
            {
                // An exception still leaves a reason, so callers always get a non-empty string.
                reason = "probe exception " + ex.GetType().Name;
                Log?.LogWarning("Reconnect Guard could not read local runtime readiness: " +
                    ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Stops both reconnect coroutines and puts all guard state back to idle. Each warning is
        /// logged only if its run was active, so calling this while idle is quiet.
        /// </summary>
        private void StopManagedReconnect(string reason)
        {
            if (_cleanMenuReconnectCoroutine != null)
            {
                StopCoroutine(_cleanMenuReconnectCoroutine);
                _cleanMenuReconnectCoroutine = null;
                // The clean-menu generation counter advances only when a running coroutine was
                // actually stopped.
                _cleanMenuReconnectGeneration++;
            }
            if (_cleanMenuReconnectActive)
            {
                Log.LogWarning("Reconnect Guard stopped generation in phase " +
                    _cleanMenuReconnectPhase + ": " + reason + ".");
            }
            _cleanMenuReconnectActive = false;
            _cleanMenuReconnectPhase = "idle";

            if (_managedReconnectCoroutine != null)
            {
                StopCoroutine(_managedReconnectCoroutine);
                _managedReconnectCoroutine = null;
            }
            if (_managedReconnectActive)
            {
                Log.LogWarning("Reconnect Guard stopped: " + reason + ".");
            }
            // Starts the idle clock that GetReconnectGenerationsUsedForLobby uses to clear the
            // budget later.
            MarkReconnectGuardIdle();
            _managedReconnectActive = false;
            _managedReconnectAttempt = 0;
            _lastManagedReconnectAttemptAt = -1f;
            _reconnectReadySampleCount = 0;
            _reconnectQuorumReadySince = -1f;
        }

        /// <summary>
        /// Counts one more generation against the saved lobby. A different saved lobby first resets
        /// the count, so its first generation logs as 1.
        /// </summary>
        private void NoteReconnectGenerationStarted()
        {
            if (!string.Equals(_reconnectBudgetLobbyCode, _lastReconnectLobbyCode,
                System.StringComparison.Ordinal))
            {
                _reconnectBudgetLobbyCode = _lastReconnectLobbyCode;
                _reconnectBudgetGenerationsUsed = 0;
            }
            _reconnectBudgetGenerationsUsed++;
            // Clearing the idle timestamp keeps the budget from being reset by idle time while a
            // generation runs.
            _reconnectBudgetIdleSince = -1f;
            Log.LogInfo("Reconnect Guard budget: generation " +
                _reconnectBudgetGenerationsUsed + "/" + LockedReconnectMaxGenerationsPerLobby +
                " for the saved lobby.");
        }

        private void MarkReconnectGuardIdle()
        {
            _reconnectBudgetIdleSince = Time.unscaledTime;
        }

        /// <summary>
        /// Null while the guard is running or was never marked idle.
        /// </summary>
        private float? GetSecondsSinceReconnectGuardIdle()
        {
            return _reconnectBudgetIdleSince >= 0f
                ? Time.unscaledTime - _reconnectBudgetIdleSince
                : null;
        }

        /// <summary>
        /// Returns zero for an empty code or a lobby other than the budget's lobby. Before
        /// returning the stored count, it resets the budget once ReconnectGuardPolicy says the
        /// guard has been idle long enough.
        /// </summary>
        private int GetReconnectGenerationsUsedForLobby(string lobbyCode)
        {
            if (string.IsNullOrEmpty(lobbyCode) ||
                !string.Equals(_reconnectBudgetLobbyCode, lobbyCode,
                    System.StringComparison.Ordinal))
            {
                return 0;
            }
            float? idle = GetSecondsSinceReconnectGuardIdle();
            if (_reconnectBudgetGenerationsUsed > 0 &&
                ReconnectGuardPolicy.BudgetClearsAfterIdle(
                    idle, LockedReconnectBudgetIdleResetSeconds))
            {
                ResetReconnectBudget("guard idle for " +
                    idle!.Value.ToString("0") + "s");
            }
            return _reconnectBudgetGenerationsUsed;
        }

        /// <summary>
        /// Logs only when there was something to reset; the count always ends at zero.
        /// </summary>
        private void ResetReconnectBudget(string reason)
        {
            if (_reconnectBudgetGenerationsUsed > 0)
            {
                Log.LogInfo("Reconnect Guard budget reset after " +
                    _reconnectBudgetGenerationsUsed + " generation(s): " + reason + ".");
            }
            _reconnectBudgetGenerationsUsed = 0;
        }

        /// <summary>
        /// The flag makes this run at most once until the flag is cleared elsewhere. The toast
        /// always appears; the chat announcement also needs the config option and a non-blank
        /// trimmed message.
        /// </summary>
        private void AnnounceManagedReconnectSuccess()
        {
            if (_managedReconnectSuccessAnnounced)
            {
                return;
            }

            _managedReconnectSuccessAnnounced = true;

            ShowToast(ReconnectBackInNotice);

            if (!EnableReconnectAnnouncement.Value)
            {
                return;
            }

            string message = LockedReconnectAnnouncementMessage.Trim();
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            // The coroutine handle is stored so it can be referred to while the delayed send is
            // pending.
            _reconnectAnnouncementCoroutine = StartCoroutine(DelayedReconnectAnnouncement(message));
        }

        /// <summary>
        /// Waits in real time, so Time.timeScale does not affect the delay, and a delay of zero or
        /// less sends at once. If chat sending fails, the message is shown only locally.
        /// </summary>
        private IEnumerator DelayedReconnectAnnouncement(string message)
        {
            int delaySeconds = LockedReconnectAnnouncementDelaySeconds;
            if (delaySeconds > 0)
            {
                yield return new WaitForSecondsRealtime(delaySeconds);
            }

            if (!TrySendLobbyChatMessage(message))
            {
                AddLocalNotification(message);
            }

            _reconnectAnnouncementCoroutine = null;
        }

        internal bool TrySendDoNotPressLobbyMessage()
        {
            return TrySendLobbyChatMessage("@Blue I found the tiny GalsaVia lobby joke :3");
        }

        /// <summary>
        /// Sends text through the game's TextChannelManager. Message and user name are encoded as
        /// UTF-16 (Encoding.Unicode). The private _playerId field is read by reflection and becomes
        /// empty if it is missing. Position is the main player's, or the origin. Returns true once
        /// the async send is started, not when it is delivered; a missing manager or an exception
        /// gives false.
        /// </summary>
        internal static bool TrySendLobbyChatMessage(string message)
        {
            try
            {
                TextChannelManager? manager = NetworkSingleton<TextChannelManager>.I;
                if (manager == null)
                {
                    return false;
                }

                string userName = manager.UserName ?? "GalsaVia QoL";
                string playerId = AccessTools.Field(typeof(TextChannelManager), "_playerId")?.GetValue(manager) as string ?? string.Empty;
                Vector3 position = manager.MainPlayer != null ? manager.MainPlayer.position : Vector3.zero;
                manager.SendMessageAsync(
                    Encoding.Unicode.GetBytes(message),
                    Encoding.Unicode.GetBytes(userName),
                    false,
                    position,
                    playerId);
                return true;
            }
            catch (Exception ex)
            {
                Log.LogWarning("Lobby chat send failed: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Clamp(5, 1, 3) gives 3. When min exceeds max, values below min return min and all others
        /// return max.
        /// </summary>
        private static int Clamp(int value, int min, int max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Compares against the GUIDs of every BepInEx-loaded plugin, ignoring case.
        /// </summary>
        internal static bool IsPluginLoaded(string pluginGuid)
        {
            return Chainloader.PluginInfos.Keys.Any(key =>
                string.Equals(key, pluginGuid, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Raises the menu-fallback flag before any teardown and marks the notification state as
        /// DISCONNECTED. It prefers MainSceneManager.ReturnMenu(false) and calls QuitSession only
        /// when no MainSceneManager exists.
        /// </summary>
        private static void RequestNativeReturnToMenuForReconnect()
        {
            Plugin? plugin = Instance;
            if (plugin != null)
            {
                plugin._reconnectMenuFallbackInProgress = true;
            }
            try
            {
                MultiplayerManager? multiplayer = MonoSingleton<MultiplayerManager>.I;
                if (multiplayer != null)
                {
                    multiplayer._notificationState = NotificationStatus.DISCONNECTED;
                }
                MainSceneManager? mainScene = MonoSingleton<MainSceneManager>.I;
                if (mainScene != null)
                {
                    mainScene.ReturnMenu(false);
                    return;
                }
                multiplayer?.QuitSession();
            }
            catch (System.Exception ex)
            {
                Log.LogWarning("Reconnect Guard could not request native menu teardown: " +
                    ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Quits the session inside its own try, so a failure there still lets the menu return run.
        /// It then clears MainSceneManager's private _returnMenuStarted field by reflection, sets
        /// DISCONNECTED and calls ReturnMenu(false).
        /// </summary>
        private static void ReturnToMenuAfterFailedReconnectCore()
        {
            Plugin? plugin = Instance;
            if (plugin != null)
            {
                plugin._reconnectMenuFallbackInProgress = true;
            }
            try
            {
                try
                {
                    MonoSingleton<MultiplayerManager>.I?.QuitSession();
                }
                catch (System.Exception ex)
                {
                    Log.LogWarning("Reconnect Guard could not quit unhealthy session before menu fallback: " +
                        ex.GetType().Name + ": " + ex.Message);
                }

                MainSceneManager? mainScene = MonoSingleton<MainSceneManager>.I;
                if (mainScene == null)
                {
                    return;
                }
                // If the field is not found, the null-conditional skips the write and ReturnMenu
                // is still called.
                AccessTools.Field(typeof(MainSceneManager), "_returnMenuStarted")?.SetValue(mainScene, false);
                MultiplayerManager? multiplayer = MonoSingleton<MultiplayerManager>.I;
                if (multiplayer != null)
                {
                    multiplayer._notificationState = NotificationStatus.DISCONNECTED;
                }
                mainScene.ReturnMenu(false);
            }
            catch (System.Exception ex)
            {
                Log.LogWarning("Reconnect Guard fallback to menu failed: " +
                    ex.GetType().Name + ": " + ex.Message);
            }
            finally
            {
                // The finally block schedules the flag reset even after an exception or the early
                // return when MainSceneManager is missing.
                if (plugin != null)
                {
                    plugin.StartCoroutine(plugin.ClearReconnectMenuFallbackFlagSoon());
                }
            }
        }

        /// <summary>
        /// Waits two frames before lowering the flag, so code running in the frames right after
        /// teardown still sees the fallback as in progress.
        /// </summary>
        private IEnumerator ClearReconnectMenuFallbackFlagSoon()
        {
            yield return null;
            yield return null;
            _reconnectMenuFallbackInProgress = false;
        }

        /// <summary>
        /// Keeps only the last four characters of a trimmed code; "12345678" becomes
        /// "[redacted:5678]". Blank input gives "[none]", and four characters or fewer give
        /// "[redacted]".
        /// </summary>
        private static string RedactLobbyCode(string lobbyCode)
        {
            if (string.IsNullOrWhiteSpace(lobbyCode))
            {
                return "[none]";
            }

            lobbyCode = lobbyCode.Trim();
            if (lobbyCode.Length <= 4)
            {
                return "[redacted]";
            }

            return "[redacted:" + lobbyCode.Substring(lobbyCode.Length - 4) + "]";
        }

        /// <summary>
        /// Searches every loaded assembly for a type with the full name
        /// "Reconnect.ReconnectPlugin". It sets that type's public static IsIntentionalLeave
        /// property to true if the property is writable. When the type or property is absent it
        /// does nothing silently; exceptions are logged.
        /// </summary>
        private static void MarkAndrewReconnectIntentionalLeave()
        {
            try
            {
                System.Type? type = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(assembly => assembly.GetType("Reconnect.ReconnectPlugin", throwOnError: false))
                    .FirstOrDefault(candidate => candidate != null);
                PropertyInfo? property = type?.GetProperty("IsIntentionalLeave",
                    BindingFlags.Static | BindingFlags.Public);
                if (property != null && property.CanWrite)
                {
                    property.SetValue(null, true);
                    Log.LogInfo("Reconnect Guard marked RiverOak Reconnect intentional-leave flag to prevent immediate retry.");
                }
            }
            catch (System.Exception ex)
            {
                Log.LogWarning("Reconnect Guard could not mark RiverOak Reconnect intentional leave: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Reads counts from the game's own lobby object by reflection: MultiplayerManager's
        /// private _lobbyManager field, then its CurrentLobby property, then Members.Count and
        /// MaxPlayers. It returns true if either count was read, leaving the other null.
        /// </summary>
        private static bool TryGetVisibleLobbyCounts(out int? memberCount, out int? maxPlayers)
        {
            memberCount = null;
            maxPlayers = null;

            try
            {
                MultiplayerManager? multiplayer = MonoSingleton<MultiplayerManager>.I;
                object? lobbyManager = AccessTools.Field(typeof(MultiplayerManager), "_lobbyManager")?.GetValue(multiplayer);
                object? lobby = lobbyManager?.GetType().GetProperty("CurrentLobby")?.GetValue(lobbyManager);
                if (lobby == null)
                {
                    return false;
                }

                ReflectedMember.TryRead(lobby, "Members", out object? membersObject);
                ReflectedMember.TryRead(lobby, "MaxPlayers", out object? max);
                if (ReflectedMember.TryRead(membersObject, "Count", out object? membersCount) &&
                    membersCount != null)
                {
                    // Convert.ToInt32 accepts any numeric type the reflected member returns.
                    memberCount = System.Convert.ToInt32(membersCount);
                }

                if (max != null)
                {
                    maxPlayers = System.Convert.ToInt32(max);
                }

                return memberCount.HasValue || maxPlayers.HasValue;
            }
            catch (System.Exception ex)
            {
                Log?.LogWarning("Reconnect Guard could not read visible lobby counts: " +
                    ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// Runs shutdown cleanup through one shared static policy, so every trigger passes through the
    /// same begin and claim gates.
    /// </summary>
    internal static class PluginShutdownController
    {
        private static readonly PluginShutdownPolicy Policy = new();

        internal static bool IsShuttingDown => Policy.IsShuttingDown;

        internal static void Begin(
            string trigger,
            System.Action<SteamRuntimeSnapshot>? steamCleanup,
            System.Action? localCleanup)
        {
            // When the policy refuses to begin, neither cleanup runs and no Steam snapshot is
            // taken.
            if (!Policy.TryBegin(trigger))
            {
                return;
            }

            // Read identity before any cleanup side effect.
            SteamRuntimeSnapshot steam = SteamRuntimeFacade.SnapshotForShutdown();
            // Each cleanup block is claimed separately, and its Finish call sits in a finally so
            // it runs even when the block throws.
            if (Policy.TryClaimSteamCleanup())
            {
                try
                {
                    // An exception here is logged, and the local cleanup block still runs for that
                    // call.
                    steamCleanup?.Invoke(steam);
                }
                catch (System.Exception ex)
                {
                    Plugin.Log?.LogWarning("Steam shutdown cleanup failed: " +
                        ex.GetType().Name + ": " + ex.Message);
                }
                finally
                {
                    Policy.FinishSteamCleanup();
                }
            }
            // Flush runs before localCleanup. This block has no catch, so an exception from either
            // call propagates to the caller after FinishLocalCleanup runs.
            if (Policy.TryClaimLocalCleanup())
            {
                try
                {
                    WorkRelaxRuntimeController.Flush();
                    localCleanup?.Invoke();
                }
                finally
                {
                    Policy.FinishLocalCleanup();
                }
            }
        }
    }
}
