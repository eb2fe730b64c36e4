/*
 * Recognises text lines that begin with Marker after any leading whitespace, so these lines can be
 * told apart from ordinary text.
 */
using System;

namespace GalsaVia.QoLTweaks.Core;

internal static class HiddenControlLinePolicy
{
    public const string Marker = "<size=0>GT1|";

    public static bool IsHiddenControlLine(string text)
    {
        if (string.IsNullOrEmpty(text))
            return false;
        return text.TrimStart().StartsWith(Marker, StringComparison.Ordinal);
    }
}
