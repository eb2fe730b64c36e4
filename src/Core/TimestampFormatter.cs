/*
 * Builds the small coloured time prefix put in front of chat lines, as a TextMeshPro-style size
 * and colour tag around the clock text.
 */
using System;
using System.Text.RegularExpressions;

namespace GalsaVia.QoLTweaks.Core
{
    internal static class TimestampFormatter
    {
        private static readonly Regex HexColorRegex = new Regex("^[0-9A-Fa-f]{6}$", RegexOptions.Compiled);

        public static string BuildPrefix(DateTime now, bool use24HourTime, int sizePercent, string colorHex)
        {
            var clampedSize = Clamp(sizePercent, 40, 100);
            var sanitizedColor = SanitizeColor(colorHex);
            // No culture is passed, so the 12-hour AM/PM marker follows the current culture. With
            // size 120 and colour "#ff8800", the result is
            // "<size=100%><color=#FF8800>14:05</color></size> ".
            var stamp = now.ToString(use24HourTime ? "HH:mm" : "h:mm tt");

            return string.Format(
                "<size={0}%><color=#{1}>{2}</color></size> ",
                clampedSize,
                sanitizedColor,
                stamp);
        }

        private static string SanitizeColor(string colorHex)
        {
            var candidate = (colorHex ?? string.Empty).Trim().TrimStart('#');
            return HexColorRegex.IsMatch(candidate)
                ? candidate.ToUpperInvariant()
                : "F5EDE1"; // Fall back to the chat body color when the configured hex is invalid.
        }

        private static int Clamp(int value, int min, int max)
        {
            return value < min ? min : value > max ? max : value;
        }
    }
}
