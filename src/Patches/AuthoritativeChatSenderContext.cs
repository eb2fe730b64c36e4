/*
 * Records who sent a chat payload for the length of one
 * TextChannelManager.SendMessageAsync_Original_0 call. The prefix saves the thread's previous
 * sender context in Harmony's __state and clears it. It fills a new context only when the payload
 * passes the size checks and every lookup against the player panel and fresh identity evidence
 * agrees. The finalizer puts the saved context back even when the original throws, so nested or
 * failed sends leave no stray sender. Other code reads CurrentSenderContext or
 * CurrentSenderSteamId during the call. A random per-session scope feeds the row correlator and is
 * renewed whenever the lobby, lobby owner or panel instance changes.
 */
using HarmonyLib;
using Steamworks;
using UnityEngine;
using PurrNet;
using GalsaVia.QoLTweaks.Core;

namespace GalsaVia.QoLTweaks.Patches
{
    /// <summary>
    /// One resolved sender row. Its defaults are empty strings, -1 and null, so an object that was
    /// never filled fails ExactTupleCaptured.
    /// </summary>
    internal sealed class AuthoritativeChatSenderContext
    {
        internal string SteamId = string.Empty;
        internal string PlayerId = string.Empty;
        internal int NativeRowIndex = -1;
        internal PlayerItemController Row;
        internal NetworkTransform NetworkTransform;
        internal string SessionRowCorrelator = string.Empty;
        internal string RosterNameRaw = string.Empty;
        internal string SteamPersona = string.Empty;
        internal string Role = string.Empty;
        /// <summary>
        /// True only when every identity part is set: a Steam ID of exactly 17 characters, a
        /// non-blank player ID and correlator, a row index of at least 0, and both the row and
        /// transform references.
        /// </summary>
        internal bool ExactTupleCaptured =>
            SteamId.Length == 17 && !string.IsNullOrWhiteSpace(PlayerId) && NativeRowIndex >= 0 && Row != null && NetworkTransform != null && !string.IsNullOrWhiteSpace(SessionRowCorrelator);
    }

    [HarmonyPatch(typeof(TextChannelManager), "SendMessageAsync_Original_0", new System.Type[] { typeof(byte[]), typeof(byte[]), typeof(bool), typeof(Vector3), typeof(string), typeof(RPCInfo) })]
    internal static class ChatSenderContextPatch
    {
        // Largest payload byte count that is still considered for capture.
        private const int MaximumChatPayloadBytes = 8000;
        // Keeps the capture-failure debug line to a single log entry per process.
        private static bool _captureFailureLogged;
        // This field and the next three form the cache key and value for TryGetSessionScope. They
        // are compared on each call to decide whether to reuse or renew the scope.
        private static ulong _sessionLobby;
        private static ulong _sessionOwner;
        private static PlayerPanelController _sessionPanel;
        private static string _sessionScope = string.Empty;
        // ThreadStatic, so a send running on one thread never sees the sender captured on another.
        [System.ThreadStatic] private static AuthoritativeChatSenderContext _currentSenderContext;

        internal static AuthoritativeChatSenderContext CurrentSenderContext => _currentSenderContext;
        internal static string CurrentSenderSteamId => _currentSenderContext?.SteamId ?? string.Empty;

        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static void Prefix(byte[] __0, RPCInfo info, out AuthoritativeChatSenderContext __state)
        {
            // The outer value is kept for the finalizer. Clearing it first means a rejected
            // payload or a failed capture leaves CurrentSenderContext null rather than stale.
            __state = _currentSenderContext;
            _currentSenderContext = null;
            // Null, empty, over-8000 and odd-length payloads are skipped. For example, 7 bytes
            // fails because 7 & 1 is 1, 8000 passes, and 8001 fails.
            if (__0 == null || __0.Length == 0 || __0.Length > MaximumChatPayloadBytes || (__0.Length & 1) != 0)
            {
                return;
            }

            _currentSenderContext = TryCaptureAuthoritativeSender(info, out AuthoritativeChatSenderContext sender) ? sender : null;
        }

        // Runs last among finalizers and restores the saved context. Returning __exception
        // unchanged lets any exception from the original continue as before.
        [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
        private static System.Exception Finalizer(System.Exception __exception, AuthoritativeChatSenderContext __state)
        {
            _currentSenderContext = __state;
            return __exception;
        }

        // The chain short-circuits left to right. The unique index is resolved from the RPC sender
        // first, then bounds-checked against all four parallel panel lists before any of them is
        // indexed. The row objects must be non-null, the fresh evidence's Steam ID and formatted
        // player ID must match the panel entries by ordinal comparison, and a session scope and
        // correlator must be created. Any miss returns false.
        private static bool TryCaptureAuthoritativeSender(RPCInfo info, out AuthoritativeChatSenderContext sender)
        {
            sender = null;
            try
            {
                PlayerPanelController controller = NetworkSingleton<PlayerPanelController>.I;
                if (info.manager == null
                    || controller?.PlayerSteamIDs == null
                    || controller.PlayerIDs == null
                    || controller.PlayerTransforms == null
                    || controller.PlayerItemControllers == null
                    || !AuthoritativeChatSenderPolicy.TryResolveUniqueIndex(info.sender, controller.PlayerIDs, out int displayedIndex)
                    || displayedIndex < 0
                    || displayedIndex >= controller.PlayerSteamIDs.Count
                    || displayedIndex >= controller.PlayerIDs.Count
                    || displayedIndex >= controller.PlayerTransforms.Count
                    || displayedIndex >= controller.PlayerItemControllers.Count
                    || controller.PlayerTransforms[displayedIndex] == null
                    || controller.PlayerItemControllers[displayedIndex] == null
                    || !PlayerIdentityEvidenceController.TryResolveRosterIndexFresh(displayedIndex, out PlayerIdentityEvidence evidence, out string resolveFailure)
                    || !string.Equals(controller.PlayerSteamIDs[displayedIndex], evidence.SteamId, System.StringComparison.Ordinal)
                    || !string.Equals(PurrNetPlayerIdPolicy.Format((ulong)controller.PlayerIDs[displayedIndex].id), evidence.NetworkPlayerId, System.StringComparison.Ordinal)
                    || !TryGetSessionScope(out string scope)
                    || !SessionRowCorrelatorPolicy.TryCreate(scope, evidence.SteamId, evidence.NetworkPlayerId, displayedIndex, out string correlator))
                {
                    return false;
                }

                sender = new AuthoritativeChatSenderContext
                {
                    SteamId = evidence.SteamId,
                    PlayerId = evidence.NetworkPlayerId,
                    NativeRowIndex = displayedIndex,
                    Row = controller.PlayerItemControllers[displayedIndex],
                    NetworkTransform = controller.PlayerTransforms[displayedIndex],
                    SessionRowCorrelator = correlator,
                    RosterNameRaw = evidence.DisplayNameRaw,
                    SteamPersona = evidence.SteamPersona,
                    Role = evidence.Role
                };
                // The assembled tuple is checked again, so a blank field coming from the evidence
                // still yields false. In that case sender is non-null, but the prefix discards it.
                return sender.ExactTupleCaptured;
            }
            catch (System.Exception exception)
            {
                // Any exception makes capture fail with false. Only the first exception type is
                // logged, as a debug line.
                if (!_captureFailureLogged)
                {
                    _captureFailureLogged = true;
                    Plugin.Log?.LogDebug("Authoritative chat sender capture failed closed once: " + exception.GetType().Name + ".");
                }

                return false;
            }
        }

        // Returns false and wipes the cache when Steam is not initialized or there is no lobby.
        // Otherwise a new 32-hex-digit GUID scope is made when the lobby, its owner or the panel
        // instance differs from the cached one, or when the cached scope is blank. For example, if
        // the same lobby gets a new owner, the scope changes, so correlators created afterward
        // differ from the earlier ones.
        private static bool TryGetSessionScope(out string sessionScope)
        {
            sessionScope = string.Empty;
            if (!SteamManager.Initialized || !Plugin.TryGetRescueLobby(out CSteamID lobby) || lobby == CSteamID.Nil)
            {
                _sessionLobby = 0;
                _sessionOwner = 0;
                _sessionPanel = null;
                _sessionScope = string.Empty;
                return false;
            }

            ulong lobbyValue = (ulong)lobby;
            ulong ownerValue = (ulong)SteamMatchmaking.GetLobbyOwner(lobby);
            PlayerPanelController panel = NetworkSingleton<PlayerPanelController>.I;
            if (_sessionLobby != lobbyValue || _sessionOwner != ownerValue || !ReferenceEquals(_sessionPanel, panel) || string.IsNullOrWhiteSpace(_sessionScope))
            {
                _sessionLobby = lobbyValue;
                _sessionOwner = ownerValue;
                _sessionPanel = panel;
                _sessionScope = System.Guid.NewGuid().ToString("N");
            }

            sessionScope = _sessionScope;
            return true;
        }
    }
}
