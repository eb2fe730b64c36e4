/*
 * Joins a styled base name with optional status and spoon suffixes. Each part is trimmed, parts
 * are separated by single spaces, and null or blank suffixes are skipped.
 */
using System;

namespace GalsaVia.QoLTweaks.Core;

internal static class DisplayNameCompositionPolicy
{
    public static string Compose(string styledBaseName, string statusSuffix, string spoonSuffix)
    {
        // For example, " Ana ", "(away)" and null give "Ana (away)". An empty base with a status
        // gives " (away)", with a leading space.
        var displayName = (styledBaseName ?? string.Empty).Trim();
        var status = (statusSuffix ?? string.Empty).Trim();
        var spoons = (spoonSuffix ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(status))
            displayName = $"{displayName} {status}";
        if (!string.IsNullOrWhiteSpace(spoons))
            displayName = $"{displayName} {spoons}";
        return displayName;
    }
}
