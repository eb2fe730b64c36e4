using System;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// Pure status-suffix grammar. Empty status cannot receive a wrapper; otherwise the status is
    /// wrapped in its delimiters and accent colour, falling back to defaults.
    /// </summary>
    internal static class StatusSuffixPolicy
    {
        internal static string Build(string statusMessage, string statusColor, string statusBrackets)
        {
            string status = (statusMessage ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(status))
            {
                return string.Empty;
            }

            // Null or one-character brackets become "()", and only the first two characters are
            // used. Example: "[]>" gives "[busy]". An invalid colour falls back to "FFD45D".
            string brackets = statusBrackets ?? "()";
            if (brackets.Length < 2)
            {
                brackets = "()";
            }

            string text = brackets.Substring(0, 1) + status + brackets.Substring(1, 1);
            string color = RichTextStyleBuilder.TryNormalizeHex(statusColor, out string normalized)
                ? normalized
                : "FFD45D";
            return RichTextStyleBuilder.BuildColorTag(color, text);
        }
    }
}
