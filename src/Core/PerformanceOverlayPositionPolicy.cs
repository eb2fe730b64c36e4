/*
 * Keeps the overlay's offset on screen. On each axis, the largest allowed offset is the screen
 * size minus the overlay size, never below zero, and the offset is clamped between zero and that
 * maximum.
 */
using System;

namespace GalsaVia.QoLTweaks.Core
{
    internal sealed class PerformanceOverlayPosition
    {
        public PerformanceOverlayPosition(double offsetX, double offsetY)
        {
            OffsetX = offsetX;
            OffsetY = offsetY;
        }

        public double OffsetX { get; }
        public double OffsetY { get; }
    }

    internal static class PerformanceOverlayPositionPolicy
    {
        public static PerformanceOverlayPosition ClampToScreen(
            double offsetX,
            double offsetY,
            double overlayWidth,
            double overlayHeight,
            double screenWidth,
            double screenHeight)
        {
            // Non-finite or non-positive sizes count as zero, so an overlay 400 wide on a 300 wide
            // screen gets a maximum of 0, which pins its offset to the left edge.
            double maximumX = Math.Max(0.0, PositiveFiniteOrZero(screenWidth)
                - PositiveFiniteOrZero(overlayWidth));
            double maximumY = Math.Max(0.0, PositiveFiniteOrZero(screenHeight)
                - PositiveFiniteOrZero(overlayHeight));
            return new PerformanceOverlayPosition(
                ClampFinite(offsetX, maximumX),
                ClampFinite(offsetY, maximumY));
        }

        private static double PositiveFiniteOrZero(double value)
        {
            return double.IsNaN(value) || double.IsInfinity(value) || value <= 0.0
                ? 0.0
                : value;
        }

        /// <summary>
        /// A NaN or infinite offset resets to 0 rather than to the maximum.
        /// </summary>
        private static double ClampFinite(double value, double maximum)
        {
            return double.IsNaN(value) || double.IsInfinity(value)
                ? 0.0
                : Math.Max(0.0, Math.Min(maximum, value));
        }
    }
}
