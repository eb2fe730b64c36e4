using System;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// The wait on the clean menu before the saved-lobby rejoin, so the host can drop the old
    /// connection first.
    /// </summary>
    internal static class ReconnectRejoinHoldPolicy
    {
        internal const int MinimumHoldSeconds = 10;
        internal const int MaximumHoldSeconds = 120;
        /// <summary>
        /// The menu must stay not-ready this long before the hold is cancelled, so one bad frame
        /// does not end it.
        /// </summary>
        internal const float NotReadyCancelSeconds = 2f;

        internal static int ClampHoldSeconds(int seconds)
        {
            return Math.Min(MaximumHoldSeconds, Math.Max(MinimumHoldSeconds, seconds));
        }

        internal static string BuildHoldNotice(int holdSeconds)
        {
            return "Waiting " + ClampHoldSeconds(holdSeconds) + " seconds so the host can clear your old connection, then rejoining.";
        }

        internal static bool ShouldJoinNow(float heldSeconds, int holdSeconds)
        {
            return heldSeconds >= holdSeconds;
        }

        /// <summary>
        /// A join that was not running when the hold began was started by the player.
        /// </summary>
        internal static bool ShouldAbortImmediately(bool guardEnabled, bool joinInProgressNow, bool joinInProgressAtHoldStart)
        {
            return !guardEnabled || (joinInProgressNow && !joinInProgressAtHoldStart);
        }

        internal static float UpdateNotReadyStreak(float streakSeconds, bool menuReady, float deltaSeconds)
        {
            return menuReady ? 0f : streakSeconds + Math.Max(0f, deltaSeconds);
        }

        internal static bool ShouldCancelHold(float notReadyStreakSeconds)
        {
            return notReadyStreakSeconds >= NotReadyCancelSeconds;
        }

        internal static bool IsSafeToJoinNow(bool guardEnabled, bool joinInProgressNow, bool joinInProgressAtHoldStart, bool menuReady)
        {
            return menuReady && !ShouldAbortImmediately(guardEnabled, joinInProgressNow, joinInProgressAtHoldStart);
        }
    }

    internal readonly struct ReconnectMenuReadinessState
    {
        internal ReconnectMenuReadinessState(bool sceneLoaded, int sceneBuildIndex, bool mainMenuReady, bool transportStopped, bool lobbyCleared, bool galsaViaJoinIdle)
        {
            SceneLoaded = sceneLoaded;
            SceneBuildIndex = sceneBuildIndex;
            MainMenuReady = mainMenuReady;
            TransportStopped = transportStopped;
            LobbyCleared = lobbyCleared;
            GalsaViaJoinIdle = galsaViaJoinIdle;
        }

        internal bool SceneLoaded { get; }
        internal int SceneBuildIndex { get; }
        internal bool MainMenuReady { get; }
        internal bool TransportStopped { get; }
        internal bool LobbyCleared { get; }
        internal bool GalsaViaJoinIdle { get; }
    }

    internal static class ReconnectTerminalCleanupPolicy
    {
        /// <summary>
        /// Build index 2 is the playable scene (see IsGameRuntimeUsableForReconnect), so the menu
        /// is any other loaded scene.
        /// </summary>
        internal const int PlayableSceneBuildIndex = 2;

        internal static bool IsReady(ReconnectMenuReadinessState state)
        {
            return state.SceneLoaded
                && state.SceneBuildIndex != PlayableSceneBuildIndex
                && state.MainMenuReady
                && state.TransportStopped
                && state.LobbyCleared;
        }

        internal static bool IsReadyForNewJoin(ReconnectMenuReadinessState state)
        {
            return IsReady(state) && state.GalsaViaJoinIdle;
        }
    }
}
