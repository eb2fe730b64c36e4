namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// Classifies a ban target's presence. ABSENT is reported only when neither the Steam lobby
    /// nor the live rows hold the player.
    /// </summary>
    internal static class BanTargetPresencePolicy
    {
        /// <summary>
        /// Steam lobby membership together with one live row means the player is present. Steam
        /// membership without a live row may still be loading; a live row without Steam membership
        /// is a reconnect.
        /// </summary>
        internal static BanTargetPresence Classify(
            int steamLobbyMatches,
            int panelMatches,
            int liveRowMatches,
            bool uniquePlayerId)
        {
            // One lobby match and one live row count as present only if the id is unique or
            // several panel rows match. Otherwise the inputs fall through to the checks below.
            if (steamLobbyMatches == 1 && liveRowMatches == 1 && (uniquePlayerId || panelMatches > 1))
            {
                return BanTargetPresence.Connected;
            }

            if (steamLobbyMatches == 0 && liveRowMatches == 1)
            {
                return BanTargetPresence.Reconnected;
            }

            if (steamLobbyMatches == 0 && liveRowMatches == 0)
            {
                return BanTargetPresence.Absent;
            }

            if (steamLobbyMatches == 1 && liveRowMatches == 0)
            {
                return BanTargetPresence.Loading;
            }

            // This is reached for multiple lobby or live matches, and for a single lobby and live
            // match that fails the uniqueness test.
            return BanTargetPresence.Ambiguous;
        }

        /// <summary>
        /// Classification when no live row count is available; a found row alone cannot prove
        /// the player is still present, so absence rests on the lobby check.
        /// </summary>
        internal static BanTargetPresence ClassifyWithoutLiveness(
            bool targetRowFound,
            int panelMatches,
            bool uniquePlayerId,
            int steamLobbyMatches)
        {
            // All four conditions are needed to report the player as present; any weaker evidence
            // falls through to the lobby check.
            if (targetRowFound && panelMatches == 1 && uniquePlayerId && steamLobbyMatches == 1)
            {
                return BanTargetPresence.Connected;
            }

            // Unless OfflineBanPolicy confirms absence from the lobby count, the result is
            // Ambiguous, never Absent.
            if (!OfflineBanPolicy.IsConfirmedAbsentFromCurrentLobby(steamLobbyMatches))
            {
                return BanTargetPresence.Ambiguous;
            }

            return BanTargetPresence.Absent;
        }
    }
}
