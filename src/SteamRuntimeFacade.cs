/*
 * Keeps the last-known Steam lobby identity so that shutdown code can read it. That identity is
 * the lobby, the local user and whether that user owned the lobby. CaptureLive is called
 * repeatedly and is gated by NativeLookupCooldownPolicy.ShouldScan on CaptureIntervalSeconds of
 * unscaled time. It is skipped during shutdown and replaces the snapshot only when Steam is
 * initialized and it gets a non-nil lobby and user. SnapshotForShutdown returns the latest
 * snapshot under the same lock, or Empty if no capture has succeeded.
 */
using UnityEngine;
using GalsaVia.QoLTweaks.Core;

namespace GalsaVia.QoLTweaks
{
    /// <summary>
    /// Last-known Steam lobby identity, captured while running and read
    /// back during shutdown.
    /// </summary>
    internal sealed class SteamRuntimeSnapshot
    {
        /// <summary>
        /// SteamWasReady is false and both IDs are Nil, so readers can tell that no capture has
        /// succeeded.
        /// </summary>
        internal static readonly SteamRuntimeSnapshot Empty =
            new SteamRuntimeSnapshot(false, Steamworks.CSteamID.Nil, Steamworks.CSteamID.Nil, false);

        internal SteamRuntimeSnapshot(
            bool steamWasReady,
            Steamworks.CSteamID lobby,
            Steamworks.CSteamID localUser,
            bool localWasOwner)
        {
            SteamWasReady = steamWasReady;
            Lobby = lobby;
            LocalUser = localUser;
            LocalWasOwner = localWasOwner;
        }

        internal bool SteamWasReady { get; }
        internal Steamworks.CSteamID Lobby { get; }
        internal Steamworks.CSteamID LocalUser { get; }
        internal bool LocalWasOwner { get; }
    }

    internal static class SteamRuntimeFacade
    {
        internal const float CaptureIntervalSeconds = 1.0f;

        private static readonly object Sync = new object();
        private static SteamRuntimeSnapshot _lastKnown = SteamRuntimeSnapshot.Empty;
        /// <summary>
        /// A value of -1 marks that no capture has been attempted yet.
        /// </summary>
        private static float _lastCaptureAt = -1f;

        internal static void CaptureLive()
        {
            if (PluginShutdownController.IsShuttingDown) return;
            float now = Time.unscaledTime;
            if (!NativeLookupCooldownPolicy.ShouldScan(_lastCaptureAt, now, CaptureIntervalSeconds)) return;
            // The time is stored before the Steam calls, so a failed or early-returning attempt
            // also waits for the next interval.
            _lastCaptureAt = now;
            try
            {
                if (!SteamManager.Initialized
                    || !Plugin.TryGetRescueLobby(out Steamworks.CSteamID lobby)
                    || lobby == Steamworks.CSteamID.Nil) return;
                Steamworks.CSteamID localUser = Steamworks.SteamUser.GetSteamID();
                if (localUser == Steamworks.CSteamID.Nil) return;
                bool localOwner = Steamworks.SteamMatchmaking.GetLobbyOwner(lobby) == localUser;
                // The snapshot is immutable and replaced whole under Sync, so a reader never sees
                // old and new fields mixed.
                lock (Sync)
                    _lastKnown = new SteamRuntimeSnapshot(true, lobby, localUser, localOwner);
            }
            catch
            {
                // The last-known snapshot is kept.
            }
        }

        internal static SteamRuntimeSnapshot SnapshotForShutdown()
        {
            lock (Sync)
                return _lastKnown;
        }
    }
}
