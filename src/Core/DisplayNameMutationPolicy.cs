/*
 * Builds the final display name only when every part passes. A blank base name is rejected, each
 * part's rich text is checked for balance through RichTextDraftPolicy, and the parts are joined by
 * DisplayNameCompositionPolicy. The result is refused if it is longer than the allowed character
 * count. On failure, a player-facing message comes back in error and displayName is empty.
 */
using System;

namespace GalsaVia.QoLTweaks.Core;

internal static class DisplayNameMutationPolicy
{
    public static bool TryCompose(
        string styledBaseName,
        string statusSuffix,
        string spoonSuffix,
        int maxCharacters,
        out string displayName,
        out string error)
    {
        var visibleBase = styledBaseName ?? string.Empty;
        // A null name counts as empty, and a name of only spaces is treated as not ready yet.
        if (string.IsNullOrWhiteSpace(visibleBase.Trim()))
        {
            displayName = string.Empty;
            error = "Status Helper: player name is not ready yet.";
            return false;
        }

        // The checks short-circuit, so error holds the message of the first part that fails, in
        // the order name, status, Spoons.
        if (!TryValidateComponent(visibleBase, "name", out error)
            || !TryValidateComponent(statusSuffix, "status", out error)
            || !TryValidateComponent(spoonSuffix, "Spoons", out error))
        {
            displayName = string.Empty;
            return false;
        }

        displayName = DisplayNameCompositionPolicy.Compose(visibleBase, statusSuffix, spoonSuffix);
        // The limit applies to the whole composed string, including the separating spaces and any
        // rich-text tags, not just the visible letters.
        if (displayName.Length > maxCharacters)
        {
            error = $"Status Helper: display name is too long ({displayName.Length}/{maxCharacters}). Shorten your name or status.";
            return false;
        }

        error = string.Empty;
        return true;
    }

    private static bool TryValidateComponent(string value, string label, out string error)
    {
        // Null or empty parts pass without validation, since an absent suffix has nothing to
        // balance.
        if (string.IsNullOrEmpty(value) || RichTextDraftPolicy.TryValidate(value, out var componentError))
        {
            error = string.Empty;
            return true;
        }

        error = $"Status Helper: {label} rich text is not balanced. {componentError}";
        return false;
    }
}
