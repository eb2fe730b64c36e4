/*
 * Converts a configured chat height percentage into a bounded scale factor and parses user tokens
 * into that percentage. Reset words give 100, on words give 125, a decimal is read as a fraction
 * times 100, and a whole number is read as a percent; numeric results are clamped to 100..200. The
 * anchored-Y helper moves a stretched window up by its growth times its pivot.
 */
using System;
using System.Globalization;

namespace GalsaVia.QoLTweaks.Core
{
    internal static class ChatWindowHeightPolicy
    {
        public const int MinHeightPercent = 100;
        public const int DefaultHeightPercent = 100;
        public const int EnabledHeightPercent = 125;
        public const int MaxHeightPercent = 200;

        public static int ClampHeightPercent(int configured)
        {
            if (configured < MinHeightPercent)
                return MinHeightPercent;
            return configured > MaxHeightPercent ? MaxHeightPercent : configured;
        }

        public static float NormalizeHeight(int configured)
        {
            // The result is a multiplier: 150 gives 1.5, and 50 is first clamped to 100, giving
            // 1.0.
            return ClampHeightPercent(configured) / 100f;
        }

        public static bool TryParseHeightToken(string token, out int percent)
        {
            // Reset words succeed with this default of 100. Blank, "status" and "?" fail and leave
            // percent at 100.
            percent = MinHeightPercent;
            string value = (token ?? string.Empty).Trim();
            if (string.Equals(value, "reset", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "default", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "off", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "disable", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "disabled", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (string.Equals(value, "on", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "enable", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "enabled", StringComparison.OrdinalIgnoreCase))
            {
                percent = EnabledHeightPercent;
                return true;
            }
            if (string.IsNullOrWhiteSpace(value)
                || string.Equals(value, "status", StringComparison.OrdinalIgnoreCase)
                || value == "?")
            {
                return false;
            }

            // A trailing % is dropped, and a value containing a dot is read as a fraction. "1.5"
            // gives 150, while "0.8" gives 80 and is clamped to 100. "175%" takes the integer path
            // and gives 175, and "300" clamps to 200.
            value = value.TrimEnd('%');
            if (value.Contains(".")
                && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float fraction))
            {
                percent = ClampHeightPercent((int)Math.Round(fraction * 100f));
                return true;
            }
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed))
            {
                percent = ClampHeightPercent(parsed);
                return true;
            }
            return false;
        }

        public static float CalculateAnchoredYForBottomLockedStretch(
            float originalY,
            float originalHeight,
            float newHeight,
            float pivotY)
        {
            // The pivot is clamped to 0..1, and a shrink is treated as zero growth, so Y is
            // unchanged. Example: Y 10, height 200 to 250, pivot 0.5 gives 10 + 50 × 0.5 = 35.
            float clampedPivotY = pivotY < 0f ? 0f : pivotY > 1f ? 1f : pivotY;
            return originalY + Math.Max(0f, newHeight - originalHeight) * clampedPivotY;
        }
    }
}
