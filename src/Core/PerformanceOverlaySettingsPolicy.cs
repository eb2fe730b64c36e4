/*
 * Normalizes raw overlay settings into fixed ranges and replaces non-finite values with defaults:
 * refresh time 0.25 to 5 seconds, offsets -2048 to 2048, and width 320 to 1024.
 */
using System;

namespace GalsaVia.QoLTweaks.Core
{
    internal sealed class PerformanceOverlaySettings
    {
        public PerformanceOverlaySettings(
            double refreshSeconds,
            int fontSize,
            double offsetX,
            double offsetY,
            double width)
        {
            RefreshSeconds = refreshSeconds;
            FontSize = fontSize;
            OffsetX = offsetX;
            OffsetY = offsetY;
            Width = width;
        }

        public double RefreshSeconds { get; }
        public int FontSize { get; }
        public double OffsetX { get; }
        public double OffsetY { get; }
        public double Width { get; }
    }

    internal static class PerformanceOverlaySettingsPolicy
    {
        public static PerformanceOverlaySettings Normalize(
            double refreshSeconds,
            int fontSize,
            double offsetX,
            double offsetY,
            double width)
        {
            // A font size of 0 or below falls back to 13, and other sizes clamp to 8 through 32,
            // so 40 becomes 32. A NaN offset Y becomes 174, while an out-of-range finite one is
            // clamped, so -5000 becomes -2048.
            return new PerformanceOverlaySettings(
                ClampFinite(refreshSeconds, 0.25, 5.0, 0.25),
                fontSize <= 0 ? 13 : Math.Max(8, Math.Min(32, fontSize)),
                ClampFinite(offsetX, -2048.0, 2048.0, 12.0),
                ClampFinite(offsetY, -2048.0, 2048.0, 174.0),
                ClampFinite(width, 320.0, 1024.0, 320.0));
        }

        /// <summary>
        /// The fallback applies only to NaN and infinity; finite values, however extreme, are
        /// clamped instead.
        /// </summary>
        private static double ClampFinite(double value, double minimum, double maximum, double fallback)
        {
            return double.IsNaN(value) || double.IsInfinity(value)
                ? fallback
                : Math.Max(minimum, Math.Min(maximum, value));
        }
    }
}
