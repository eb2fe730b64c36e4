/*
 * Gates saving a SteamID64 ban for a player who is not in the current lobby. CanSave first
 * requires the target to be absent and then defers to CanSaveWithoutLiveRow. That method refuses
 * when any of the three IDs is not a SteamID64 or the target is protected, when the issuer is not
 * the owner, when the target is the owner, or when the target appears in the persisted helper
 * list. Each refusal leaves a reason in the out parameter, and success leaves it empty.
 */
using System;

namespace GalsaVia.QoLTweaks.Core
{
    // The only missing-player action is a saved SteamID64 ban, which only the
    // active host may create.
    internal static class OfflineBanPolicy
    {
        internal static bool IsConfirmedAbsentFromCurrentLobby(int currentLobbyMatches)
        {
            // Only an exact count of zero counts as absent, so a negative count is not treated as
            // confirmed absence.
            return currentLobbyMatches == 0;
        }

        internal static bool CanSave(
            string ownerSteamId,
            string issuerSteamId,
            string targetSteamId,
            string persistedHelpers,
            bool targetIsProtectedVictim,
            bool targetIsAbsent,
            out string reason)
        {
            // The reason is set before the check so that a refusal for a present target, which
            // never reaches the inner method, still reports a message.
            reason = "Offline SteamID64 bans require the active host, an exact absent target, and a valid native ban list.";
            return targetIsAbsent && CanSaveWithoutLiveRow(
                ownerSteamId, issuerSteamId, targetSteamId, persistedHelpers,
                targetIsProtectedVictim, out reason);
        }

        internal static bool CanSaveWithoutLiveRow(
            string ownerSteamId,
            string issuerSteamId,
            string targetSteamId,
            string persistedHelpers,
            bool targetIsProtectedVictim,
            out string reason)
        {
            reason = "Saving a SteamID64 ban without a live row requires the active host and a valid native ban list.";
            if (!ModerationProtocolPolicy.IsSteamId64(ownerSteamId)
                || !ModerationProtocolPolicy.IsSteamId64(issuerSteamId)
                || !ModerationProtocolPolicy.IsSteamId64(targetSteamId)
                || targetIsProtectedVictim)
                return false;
            if (!string.Equals(ownerSteamId, issuerSteamId, StringComparison.Ordinal))
            {
                reason = "Only the active lobby host can save a SteamID64 that is not in the current lobby.";
                return false;
            }
            if (string.Equals(targetSteamId, ownerSteamId, StringComparison.Ordinal))
            {
                reason = "The host's own SteamID64 cannot be added to the host's native ban list.";
                return false;
            }
            if (Array.IndexOf(LobbyPingAuthorizationPolicy.ParseDelegates(persistedHelpers),
                targetSteamId) >= 0)
            {
                reason = "Remove this SteamID64 from Helpers before creating an offline native ban.";
                return false;
            }
            reason = string.Empty;
            return true;
        }
    }
}
