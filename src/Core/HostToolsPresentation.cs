/*
 * Holds two policies. HostModerationSurfacePolicy decides which player-removal controls are
 * enabled. HostToolsPresentationPolicy.Resolve turns a host console snapshot and the player-limit
 * companion status into a tone, heading, meaning, advice and per-feature summary lines. Resolve
 * builds every summary and the technical details first, so they are identical whatever state is
 * chosen. It then returns the first matching state in fixed order: not host, cleanup failing,
 * reconnect failing, player limit failing, roster still converging, then ready.
 */
namespace GalsaVia.QoLTweaks.Core
{
    internal readonly struct HostModerationSurfaceDecision
    {
        internal HostModerationSurfaceDecision(
            bool canInspectNativeActions,
            bool canArmHostRemove,
            bool canExecuteHostRemove)
        {
            CanInspectNativeActions = canInspectNativeActions;
            CanArmHostRemove = canArmHostRemove;
            CanExecuteHostRemove = canExecuteHostRemove;
        }

        internal bool CanInspectNativeActions { get; }
        internal bool CanArmHostRemove { get; }
        internal bool CanExecuteHostRemove { get; }
    }

    internal static class HostModerationSurfacePolicy
    {
        /// <summary>
        /// Inspection depends only on a ready target, even for a non-host. Arming needs host, a
        /// ready target and a target that is not self. Execution also needs confirmation armed, so
        /// it is never allowed unless arming is. For example, a host targeting self gets inspect
        /// true, arm false and execute false.
        /// </summary>
        internal static HostModerationSurfaceDecision Evaluate(
            bool isHost,
            bool exactTargetReady,
            bool isSelf,
            bool confirmationArmed)
        {
            var usableTarget = isHost && exactTargetReady && !isSelf;
            return new HostModerationSurfaceDecision(
                exactTargetReady,
                usableTarget,
                usableTarget && confirmationArmed);
        }
    }

    /// <summary>
    /// Resolve uses Unavailable for non-hosts, Attention for a failing enabled feature, Checking
    /// while the roster is converging, and Ready otherwise.
    /// </summary>
    internal enum HostToolsTone
    {
        Ready,
        Checking,
        Attention,
        Unavailable
    }

    internal sealed class HostToolsPresentation
    {
        internal HostToolsPresentation(
            HostToolsTone tone,
            string heading,
            string meaning,
            string advice,
            string playerSummary,
            string cleanupSummary,
            string reconnectSummary,
            string largeLobbySummary,
            string largeLobbyChatSummary,
            string technicalDetails)
        {
            Tone = tone;
            Heading = heading;
            Meaning = meaning;
            Advice = advice;
            PlayerSummary = playerSummary;
            CleanupSummary = cleanupSummary;
            ReconnectSummary = reconnectSummary;
            LargeLobbySummary = largeLobbySummary;
            LargeLobbyChatSummary = largeLobbyChatSummary;
            TechnicalDetails = technicalDetails;
        }

        internal HostToolsTone Tone { get; }
        internal string Heading { get; }
        internal string Meaning { get; }
        internal string Advice { get; }
        internal string PlayerSummary { get; }
        internal string CleanupSummary { get; }
        internal string ReconnectSummary { get; }
        internal string LargeLobbySummary { get; }
        internal string LargeLobbyChatSummary { get; }
        internal string TechnicalDetails { get; }
    }

    internal static class HostToolsPresentationPolicy
    {
        internal static HostToolsPresentation Resolve(
            HostConsoleSnapshot snapshot,
            int verifiedRosterCount,
            PlayerLimitCompanionStatus playerLimit,
            bool autoCleanupEnabled,
            bool manualCleanupAvailable,
            bool reconnectEnabled)
        {
            var playerSummary =
                "Players matched safely: " + verifiedRosterCount
                + (snapshot.RosterConverged ? string.Empty : " - checking for updates");
            // When cleanup is off, the line only reports whether manual cleanup is available. When
            // it is on, it reflects CleanupHealthy.
            var cleanupSummary = !autoCleanupEnabled
                ? "Automatic cleanup: Off by choice" + (manualCleanupAvailable ? " - Run Cleanup Now remains available" : string.Empty)
                : "Automatic cleanup: " + (snapshot.CleanupHealthy ? "Ready" : "Needs attention");
            var reconnectSummary = reconnectEnabled
                ? "Reconnect protection: " + (snapshot.ReconnectHealthy ? "Ready" : "Needs attention")
                : "Reconnect protection: Off by choice";
            var largeLobbySummary = ResolveLargeLobbySummary(snapshot, playerLimit);
            var largeLobbyChatSummary = ResolveLargeLobbyChatSummary(playerLimit);
            // This raw state string is added to every outcome, including the non-host one.
            var technicalDetails =
                "Host=" + snapshot.HostState
                + "; Roster=" + snapshot.RosterState
                + "; Cleanup=" + snapshot.CleanupState
                + "; Reconnect=" + snapshot.ReconnectState
                + "; " + playerLimit.ToDiagnosticText();
            // Checked first, so a non-host never sees Attention or Checking, whatever the
            // snapshot's health flags say.
            if (!snapshot.IsHost)
            {
                return New(
                    HostToolsTone.Unavailable,
                    "Host tools are available to the lobby host",
                    "These controls are hidden because this client is not the verified lobby host.",
                    "Join or create a lobby as host to use Host Tools.",
                    playerSummary, cleanupSummary, reconnectSummary, largeLobbySummary, largeLobbyChatSummary, technicalDetails);
            }

            // A failing feature raises Attention only while it is enabled. Turning it off clears
            // the warning, and its summary then reads "Off by choice".
            if (autoCleanupEnabled && !snapshot.CleanupHealthy)
            {
                return New(
                    HostToolsTone.Attention,
                    "Some host tools need attention",
                    "Automatic cleanup is unavailable. This does not close the lobby.",
                    "Use Run Cleanup Now. If this warning returns, turn Automatic Cleanup off and continue with manual cleanup.",
                    playerSummary, cleanupSummary, reconnectSummary, largeLobbySummary, largeLobbyChatSummary, technicalDetails);
            }

            if (reconnectEnabled && !snapshot.ReconnectHealthy)
            {
                return New(
                    HostToolsTone.Attention,
                    "Some host tools need attention",
                    "Reconnect protection is unavailable. Normal hosting can continue.",
                    "Return to the main menu before retrying a failed join; restart the game if repeated reconnect attempts stall.",
                    playerSummary, cleanupSummary, reconnectSummary, largeLobbySummary, largeLobbyChatSummary, technicalDetails);
            }

            // Player-limit health counts only when the companion is loaded. Without it, standard
            // hosting is treated as normal.
            if (playerLimit.IsLoaded && !snapshot.PlayerLimitHealthy)
            {
                return New(
                    HostToolsTone.Attention,
                    "Some host tools need attention",
                    "Large-lobby capacity could not be confirmed. Ordinary hosting remains available.",
                    "Check that only one big-lobby mod is installed, then restart the game.",
                    playerSummary, cleanupSummary, reconnectSummary, largeLobbySummary, largeLobbyChatSummary, technicalDetails);
            }

            // Placed after the failure checks, so any Attention state takes precedence over
            // Checking.
            if (!snapshot.RosterConverged)
            {
                return New(
                    HostToolsTone.Checking,
                    "Checking this lobby...",
                    "GalsaVia is matching visible player rows to the current lobby.",
                    "Wait a few seconds. If checking does not finish, close and reopen the player list. Players already matched can still be managed; anyone still being matched stays protected until they are.",
                    playerSummary, cleanupSummary, reconnectSummary, largeLobbySummary, largeLobbyChatSummary, technicalDetails);
            }

            // Reached only when the machine is host, every enabled feature is healthy and the
            // roster has converged.
            return New(
                HostToolsTone.Ready,
                "Host tools are ready",
                "GalsaVia's public host checks are healthy for this lobby.",
                "No action needed. Keep hosting and have fun.",
                playerSummary, cleanupSummary, reconnectSummary, largeLobbySummary, largeLobbyChatSummary, technicalDetails);
        }

        private static HostToolsPresentation New(
            HostToolsTone tone,
            string heading,
            string meaning,
            string advice,
            string playerSummary,
            string cleanupSummary,
            string reconnectSummary,
            string largeLobbySummary,
            string largeLobbyChatSummary,
            string technicalDetails)
        {
            return new HostToolsPresentation(tone, heading, meaning, advice, playerSummary, cleanupSummary, reconnectSummary, largeLobbySummary, largeLobbyChatSummary, technicalDetails);
        }

        /// <summary>
        /// A loaded companion shows Needs attention when the snapshot reports it unhealthy, and
        /// also when it is healthy but reports no effective lobby size.
        /// </summary>
        private static string ResolveLargeLobbySummary(HostConsoleSnapshot snapshot, PlayerLimitCompanionStatus playerLimit)
        {
            if (!playerLimit.IsLoaded)
                return "Large-lobby support: Not installed - standard lobby hosting is available";
            if (!snapshot.PlayerLimitHealthy || !playerLimit.EffectiveMaxLobbySize.HasValue)
                return "Large-lobby support: Needs attention";
            return "Large-lobby support: Ready - up to " + playerLimit.EffectiveMaxLobbySize.Value + " players";
        }

        // Mirrors the large-lobby summary rules above. "Off by choice" is a deliberate
        // state, not a fault, exactly like Cleanup/Reconnect above.
        private static string ResolveLargeLobbyChatSummary(PlayerLimitCompanionStatus playerLimit)
        {
            if (!playerLimit.IsLoaded)
                return "In-game large-lobby chat: Standard game behavior";
            if (!playerLimit.ChatRelayPatchEnabled.HasValue)
                return "In-game large-lobby chat: Needs attention";
            if (!playerLimit.ChatRelayPatchEnabled.Value)
                return "In-game large-lobby chat: Off by choice";
            return "In-game large-lobby chat: Ready";
        }
    }
}
