/*
 * Keeps only the published helper Steam ids that belong to someone in the current lobby, and
 * returns them without duplicates in ordinal order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalsaVia.QoLTweaks.Core;

internal static class CurrentLobbyHelperPolicy
{
    internal static string[] FilterCurrent(IReadOnlyCollection<string> publishedHelperSteamIds, IReadOnlyCollection<string> currentLobbyMemberSteamIds)
    {
        // A null collection counts as empty. Matching is ordinal, so ids that differ only in case
        // do not match.
        var members = new HashSet<string>(currentLobbyMemberSteamIds ?? Array.Empty<string>(), StringComparer.Ordinal);
        // Blank ids are dropped, and sorting makes the result independent of input order. For
        // example, {"b","a","b"} with members {"a","b"} gives ["a","b"].
        return (publishedHelperSteamIds ?? Array.Empty<string>())
            .Where(value => !string.IsNullOrWhiteSpace(value) && members.Contains(value))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(value => value, StringComparer.Ordinal)
            .ToArray();
    }
}
