/*
 * Turns a set of identity-check flags into one short reason why a local identity capture cannot be
 * treated as current. The flags are tested in a fixed order, and only the first one that fails is
 * reported.
 */
using System;

namespace GalsaVia.QoLTweaks.Core;

internal static class CreatorContributionFreshnessPolicy
{
    // Returns a short reason this cannot be treated as current, or empty when
    // it can.
    internal static string Describe(
        bool truthResolved,
        string truthError,
        bool lobbyKeyMatches,
        bool steamIdMatches,
        bool purrNetKnown,
        bool epochCurrent,
        bool generationCurrent,
        bool stillFresh)
    {
        // Order sets priority. An unresolved truth hides every later mismatch. An error that is
        // null or only whitespace is reported as "no detail", and any other error is trimmed.
        if (!truthResolved)
        {
            var detail = string.IsNullOrWhiteSpace(truthError) ? "no detail" : truthError.Trim();
            return $"the local exact identity truth did not resolve ({detail})";
        }
        if (!lobbyKeyMatches)
            return "the identity capture belongs to a different lobby than the one being hosted";
        if (!steamIdMatches)
            return "the resolved truth carries a different Steam id than the local player";
        if (!purrNetKnown)
            return "the local player's PurrNet id is not known to the identity capture yet";
        if (!epochCurrent)
            return "the identity truth is from an earlier lobby epoch";
        if (!generationCurrent)
            return "the identity truth is from an earlier evidence generation (the roster changed since it was captured)";
        if (!stillFresh)
            return "the identity truth lease expired before it was used";
        return string.Empty;
    }
}
