/*
 * Admits a request that arrived over the game connection only when the sender matches exactly one
 * live roster row, that row's claimed SteamID64 is valid and is carried by exactly one live row,
 * and the transport Steam ID, when known, agrees with it. Checks run in a fixed order and the
 * first failure returns a refusal with an empty surface and a reason. Success returns an empty
 * reason and one of two surface labels, chosen by whether the sender is in the Steam lobby list.
 */
using System;

namespace GalsaVia.QoLTweaks.Core
{
    internal static class NetworkCarriedRequestPolicy
    {
        internal const string Surface = "helper relay (game connection)";
        internal const string ReconnectedIssuerSurface = "helper relay (game connection, issuer not in Steam list)";
        internal const string RefusedSurface = "helper relay (game connection) refused";

        // Admits a message delivered by the game's own connection, carrying its
        // own canonical issuer.
        internal static NetworkCarriedRequestDecision Decide(
            int senderRowMatches,
            string claimedSteamId,
            int claimedSteamIdLiveRows,
            ulong transportSteamId,
            bool senderInSteamLobby)
        {
            if (senderRowMatches <= 0)
            {
                return new NetworkCarriedRequestDecision(false, string.Empty,
                    "the network sender has no live roster row");
            }
            if (senderRowMatches > 1)
            {
                return new NetworkCarriedRequestDecision(false, string.Empty,
                    "the network sender matches more than one roster row");
            }
            if (!ModerationProtocolPolicy.IsSteamId64(claimedSteamId))
            {
                return new NetworkCarriedRequestDecision(false, string.Empty,
                    "the sender's roster row has no SteamID64");
            }
            if (claimedSteamIdLiveRows <= 0)
            {
                return new NetworkCarriedRequestDecision(false, string.Empty,
                    "no live row carries the sender's Steam ID");
            }
            if (claimedSteamIdLiveRows > 1)
            {
                return new NetworkCarriedRequestDecision(false, string.Empty,
                    "more than one live row carries the sender's Steam ID");
            }
            // A transport Steam ID of zero skips this comparison, so admission then rests on the
            // roster checks alone; otherwise the ulong's decimal text must equal the claimed
            // string exactly, so a claimed ID with a leading zero or a space fails.
            if (transportSteamId != 0UL
                && !string.Equals(transportSteamId.ToString(), claimedSteamId, StringComparison.Ordinal))
            {
                return new NetworkCarriedRequestDecision(false, string.Empty,
                    "the transport Steam ID does not match the sender's roster row");
            }
            return new NetworkCarriedRequestDecision(true, senderInSteamLobby
                ? Surface
                : ReconnectedIssuerSurface, string.Empty);
        }
    }
}
