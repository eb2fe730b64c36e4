/*
 * Decides whether a reconnect has really succeeded or must keep waiting. On each probe the caller
 * samples connection, lobby, membership and scene readiness into a ReconnectRuntimeHealthInput,
 * along with its count of ready probes and the length of the ready streak. Evaluate returns
 * KeepWaiting or ConfirmSuccess with a reason for the log. The policy keeps no history, so
 * counting probes and restarting the streak are left to the caller.
 */
using System.Globalization;

namespace GalsaVia.QoLTweaks.Core
{
    internal enum ReconnectRuntimeHealthAction
    {
        KeepWaiting,
        ConfirmSuccess
    }

    internal sealed class ReconnectRuntimeHealthInput
    {
        internal ReconnectRuntimeHealthInput(
            bool networkConnected,
            bool requireLobbyAlignment,
            bool lobbyAlignedToSavedTarget,
            bool authoritativeMembership,
            bool gameRuntimeReady,
            bool voiceRuntimeReady,
            int readySampleCount,
            float? connectedAgeSeconds,
            int requiredSamples,
            float readyStreakSeconds,
            float requiredStreakSeconds)
        {
            NetworkConnected = networkConnected;
            RequireLobbyAlignment = requireLobbyAlignment;
            LobbyAlignedToSavedTarget = lobbyAlignedToSavedTarget;
            AuthoritativeMembership = authoritativeMembership;
            GameRuntimeReady = gameRuntimeReady;
            VoiceRuntimeReady = voiceRuntimeReady;
            ReadySampleCount = readySampleCount;
            ConnectedAgeSeconds = connectedAgeSeconds;
            RequiredSamples = requiredSamples;
            ReadyStreakSeconds = readyStreakSeconds;
            RequiredStreakSeconds = requiredStreakSeconds;
        }

        internal bool NetworkConnected { get; }
        internal bool RequireLobbyAlignment { get; }
        internal bool LobbyAlignedToSavedTarget { get; }
        internal bool AuthoritativeMembership { get; }
        internal bool GameRuntimeReady { get; }
        internal bool VoiceRuntimeReady { get; }
        internal int ReadySampleCount { get; }
        internal float? ConnectedAgeSeconds { get; }
        /// <summary>
        /// With RequiredSamples and RequiredStreakSeconds both 0, the quorum check passes on the
        /// first probe that clears the earlier checks.
        /// </summary>
        internal int RequiredSamples { get; }
        internal float ReadyStreakSeconds { get; }
        internal float RequiredStreakSeconds { get; }
    }

    internal readonly struct ReconnectRuntimeHealthDecision
    {
        internal ReconnectRuntimeHealthDecision(ReconnectRuntimeHealthAction action, string reason)
        {
            Action = action;
            Reason = reason ?? string.Empty;
        }

        internal ReconnectRuntimeHealthAction Action { get; }
        internal string Reason { get; }
    }

    internal static class ReconnectRuntimeHealthPolicy
    {
        /// <summary>
        /// Success needs a connected client and a sustained quorum of ready probes. Voice is
        /// reported but never holds back success.
        /// </summary>
        internal static ReconnectRuntimeHealthDecision Evaluate(ReconnectRuntimeHealthInput input)
        {
            // Only the first unmet condition is reported, so the log names one cause even when
            // several fail. A missing connected age counts as not connected even if
            // NetworkConnected is true.
            if (input == null || !input.NetworkConnected || !input.ConnectedAgeSeconds.HasValue)
                return Wait("Network client is not connected yet.");
            // When alignment is not required, a client whose lobby differs from the saved target
            // can still reach success.
            if (input.RequireLobbyAlignment && !input.LobbyAlignedToSavedTarget)
                return Wait("Lobby is not readable yet.");
            if (!input.AuthoritativeMembership)
                return Wait("Steam does not list this client in the lobby yet.");
            if (!input.GameRuntimeReady)
                return Wait("Playable scene is not ready yet.");
            // Both thresholds must hold. For example, 5 of 5 ready probes over only 2.0s of a
            // required 3s streak still waits, reporting "Ready 5/5 probes over 2.0s."
            if (input.ReadySampleCount < input.RequiredSamples || input.ReadyStreakSeconds < input.RequiredStreakSeconds)
                return Wait("Ready " + input.ReadySampleCount + "/" + input.RequiredSamples + " probes over "
                    + input.ReadyStreakSeconds.ToString("0.0", CultureInfo.InvariantCulture) + "s.");
            return new ReconnectRuntimeHealthDecision(
                ReconnectRuntimeHealthAction.ConfirmSuccess,
                input.ReadySampleCount + " ready probes over " + input.ReadyStreakSeconds.ToString("0.0", CultureInfo.InvariantCulture)
                + "s; voice " + (input.VoiceRuntimeReady ? "ready." : "still joining."));
        }

        /// <summary>
        /// All waits share this helper, so they differ only in their reason text.
        /// </summary>
        private static ReconnectRuntimeHealthDecision Wait(string reason)
        {
            return new ReconnectRuntimeHealthDecision(ReconnectRuntimeHealthAction.KeepWaiting, reason);
        }
    }
}
