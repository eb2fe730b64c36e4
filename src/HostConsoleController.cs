/*
 * Builds a host-readiness snapshot from local host access, verified roster coverage, the optional
 * PlayerLimit companion and an extension-provided host capability, and passes them to
 * HostConsoleReadinessPolicy. Results are cached for one second, and each rebuild also refreshes
 * the static roster, PlayerLimit and capability properties that CapturePresentation reads.
 * TryExecuteCapability re-checks host access before running an action through the extension
 * registry, draws from the same nonce counter and forces the next Capture to rebuild.
 * AuditNativeModerationUi only looks up the game's moderation button methods by reflection.
 */
using System;
using System.Threading;
using HarmonyLib;
using PurrNet;
using UnityEngine;
using GalsaVia.QoLTweaks.Core;
using GalsaVia.QoLTweaks.Contracts;

namespace GalsaVia.QoLTweaks
{
    internal static class HostConsoleController
    {
        private static Core.HostConsoleSnapshot _lastSnapshot;
        private static long _lastCaptureUtcTicks;
        /// <summary>
        /// Shared by Capture and TryExecuteCapability and advanced with Interlocked, so each
        /// registry call receives a new value.
        /// </summary>
        private static long _capabilityNonce;
        internal static GalsaViaHostCapabilitySnapshotV1 LastCapabilitySnapshot { get; private set; }
        internal static bool HasCapabilitySnapshot { get; private set; }
        internal static int LastVerifiedRosterCount { get; private set; }

        /// <summary>
        /// Returns the cached snapshot when the last build is under one second old: built at T, a
        /// call at T+0.4s reuses it and one at T+1s rebuilds. A negative elapsed value, from a
        /// clock moved backwards, also forces a rebuild.
        /// </summary>
        internal static Core.HostConsoleSnapshot Capture()
        {
            long ticks = DateTime.UtcNow.Ticks;
            long elapsed = ticks - _lastCaptureUtcTicks;
            if (_lastSnapshot != null && elapsed >= 0L && elapsed < RefreshIntervalTicks)
                return _lastSnapshot;

            var access = SteamIdModerationController.GetLocalAccessState(out bool isHost, out _);
            string roster;
            PlayerIdentityEvidenceController.GetVerifiedRoster(out roster);
            var identityCoverage = PlayerIdentityEvidenceController.GetCachedIdentityResyncCoverage();
            var playerLimitStatus = Plugin.GetPlayerLimitCompanionStatus();
            // Taken from the coverage counts, not from the roster text read above.
            LastVerifiedRosterCount = identityCoverage.VerifiedRows;
            LastRosterSummary = roster;
            LastPlayerLimitSummary = playerLimitStatus.ToDiagnosticText();
            LastPlayerLimitStatus = playerLimitStatus;
            // A loaded PlayerLimit counts as ready only when all three sizes and rates are
            // positive and the relay flag has a value.
            bool playerLimitCeilingReady = playerLimitStatus.IsLoaded
                && playerLimitStatus.EffectiveMaxLobbySize.GetValueOrDefault() > 0
                && playerLimitStatus.EffectiveDefaultLobbySize.GetValueOrDefault() > 0
                && playerLimitStatus.EffectiveShiftSkipRate.GetValueOrDefault() > 0
                && playerLimitStatus.ChatRelayPatchEnabled.HasValue;
            // Absent optional PlayerLimit is a normal controlled host state, but a loaded
            // replacement surface must be complete before GalsaVia reports a healthy host.
            bool playerLimitsReady = !playerLimitStatus.IsLoaded || playerLimitCeilingReady;
            bool hostCapabilityProviderLive = GalsaViaExtensionRegistry.HasLiveHostCapabilityProvider();
            long nonce = Interlocked.Increment(ref _capabilityNonce);
            // After long.MaxValue, Increment wraps to long.MinValue, so the counter is reset to 1
            // to keep nonces positive.
            if (nonce <= 0L)
            {
                Interlocked.Exchange(ref _capabilityNonce, 1L);
                nonce = 1L;
            }
            GalsaViaHostCapabilitySnapshotV1 capability = default(GalsaViaHostCapabilitySnapshotV1);
            // Short-circuit: TryReadHostCapability is called only when a live provider exists.
            HasCapabilitySnapshot = hostCapabilityProviderLive && GalsaViaExtensionRegistry.TryReadHostCapability(isHost, nonce, ticks, out capability);
            // Clears any previous snapshot when the read fails, so stale capability data is not
            // reported.
            LastCapabilitySnapshot = HasCapabilitySnapshot ? capability : default(GalsaViaHostCapabilitySnapshotV1);
            _lastSnapshot = HostConsoleReadinessPolicy.Resolve(
                access == LobbySafetyAccessState.Host && isHost,
                identityCoverage.Ready,
                Plugin.HostCleanupLaneHealthy,
                Plugin.HostReconnectLaneHealthy,
                playerLimitsReady,
                hostCapabilityProviderLive,
                HasCapabilitySnapshot && capability.State == GalsaViaHostCapabilityStateV1.Ready,
                false,
                false);
            // Stamped after the build, so the one-second window starts at this capture.
            _lastCaptureUtcTicks = ticks;
            return _lastSnapshot;
        }

        internal static Core.HostToolsPresentation CapturePresentation()
        {
            // Capture() is the first argument and C# evaluates arguments left to right, so the
            // LastVerifiedRosterCount and LastPlayerLimitStatus passed after it are already
            // refreshed; moving it later would pass older values.
            return Core.HostToolsPresentationPolicy.Resolve(
                Capture(),
                LastVerifiedRosterCount,
                LastPlayerLimitStatus,
                Plugin.EnableAutoSweep?.Value ?? false,
                Plugin.ManualSweepAllowed,
                Plugin.EnableReconnectGuard?.Value ?? false);
        }

        internal static bool TryExecuteCapability(GalsaViaHostCapabilityActionV1 action, out string message)
        {
            bool isHost;
            string hostReason;
            var access = SteamIdModerationController.GetLocalAccessState(out isHost, out hostReason);
            long ticks = DateTime.UtcNow.Ticks;
            long nonce = Interlocked.Increment(ref _capabilityNonce);
            GalsaViaHostCapabilityReceiptV1 receipt;
            // Unlike Capture, a non-positive nonce is not reset here; the action is simply
            // refused.
            if (access != LobbySafetyAccessState.Host || !isHost || nonce <= 0L ||
                !GalsaViaExtensionRegistry.TryExecuteHostCapability(
                    action,
                    true,
                    nonce,
                    ticks,
                    out receipt))
            {
                message = "Private host action unavailable; live host and provider checks failed closed.";
                return false;
            }
            message = receipt.Message;
            // Zeroing the stamp makes the next Capture see a huge elapsed time and rebuild,
            // whether or not the receipt reports success.
            _lastCaptureUtcTicks = 0L;
            return receipt.Succeeded;
        }


        /// <summary>
        /// Checks only that the instance methods exist, public or not, and never invokes them;
        /// "Host Remove" reports the ButtonBan method.
        /// </summary>
        internal static string AuditNativeModerationUi()
        {
            Type type = typeof(PlayerItemController);
            bool mute = type.GetMethod("ButtonMutePlayer", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic) != null;
            bool ignore = type.GetMethod("ButtonIgnorePlayer", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic) != null;
            bool report = type.GetMethod("ButtonReport", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic) != null;
            bool remove = type.GetMethod("ButtonBan", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic) != null;
            return "Game moderation buttons: Mute=" + ReadyOrUnavailable(mute) +
                ", Ignore=" + ReadyOrUnavailable(ignore) +
                ", Report=" + ReadyOrUnavailable(report) +
                ", Host Remove=" + ReadyOrUnavailable(remove) +
                ". Read-only check complete; no player action was taken.";
        }

        private static string ReadyOrUnavailable(bool value)
        {
            return value ? "ready" : "unavailable";
        }

        /// <summary>
        /// One second, i.e. 10,000,000 ticks.
        /// </summary>
        private static readonly long RefreshIntervalTicks = TimeSpan.FromSeconds(1).Ticks;
        /// <summary>
        /// These defaults are what callers see before the first Capture rebuild.
        /// </summary>
        internal static string LastRosterSummary { get; private set; } = "Roster has not been checked yet.";
        internal static string LastPlayerLimitSummary { get; private set; } = "PlayerLimit not checked.";
        internal static Core.PlayerLimitCompanionStatus LastPlayerLimitStatus { get; private set; }
            = Core.PlayerLimitCompanionStatus.NotLoaded();
    }
}
