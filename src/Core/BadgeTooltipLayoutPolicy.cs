/*
 * Computes a tooltip rectangle beside the pointer that stays inside the screen margins. Width and
 * height are first clamped to the usable screen area. The position then prefers left of and below
 * the pointer, flipping to the other side when that candidate would cross a margin, and a final
 * clamp keeps the corner in range.
 */
using System;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// Immutable geometry chosen before Unity draws the rounded background. The
    /// coordinates and size are final; no layout hook or renderer pass moves them.
    /// </summary>
    internal struct BadgeTooltipLayout
    {
        public BadgeTooltipLayout(float x, float y, float width, float height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public float X { get; }
        public float Y { get; }
        public float Width { get; }
        public float Height { get; }
    }

    /// <summary>
    /// Pure, deterministic placement for one generic tooltip frame. The pointer and screen
    /// dimensions are caller-owned data; no UnityEngine.Screen/Input dependency is used here.
    /// </summary>
    internal static class BadgeTooltipLayoutPolicy
    {
        private const float ScreenMargin = 8f;
        private const float PointerGap = 14f;
        private const float MaximumContentHeight = 240f;

        public static BadgeTooltipLayout Resolve(
            float screenWidth,
            float screenHeight,
            float pointerX,
            float pointerY,
            float requestedWidth,
            float measuredHeight,
            float scale)
        {
            // Margins shrink to half the screen size on tiny screens, so usable space never goes
            // negative; for example, a 10-unit-high screen gets margins of 5.
            float margin = GetMargin(screenHeight);
            float availableHeight = Math.Max(0f, screenHeight - (margin * 2f));
            float horizontalMargin = GetMargin(screenWidth);
            float width = ResolveWidth(screenWidth, requestedWidth);
            // Height is capped at 240 times the scale (360 at scale 1.5) and also by the space
            // between the margins.
            float maximumMeasuredHeight = MaximumContentHeight * Math.Max(0f, scale);
            float height = Clamp(measuredHeight, 0f, Math.Min(maximumMeasuredHeight, availableHeight));

            float minimumX = horizontalMargin;
            // maximumX is raised to minimumX when the tooltip fills the screen, so the final clamp
            // never gets an inverted range.
            float maximumX = Math.Max(minimumX, screenWidth - width - horizontalMargin);
            float leftCandidate = pointerX - width - PointerGap;
            // Example: a pointer at 100 with width 200 gives a left candidate of -114, which is
            // below the margin, so the tooltip goes to 114 on the right.
            float chosenX = leftCandidate >= minimumX ? leftCandidate : pointerX + PointerGap;

            float minimumY = margin;
            float maximumY = Math.Max(minimumY, screenHeight - height - margin);
            float belowCandidate = pointerY + PointerGap;
            // Vertically the tooltip prefers below the pointer and flips above it only when below
            // would cross the bottom margin.
            float chosenY = belowCandidate <= maximumY ? belowCandidate : pointerY - height - PointerGap;

            return new BadgeTooltipLayout(
                Clamp(chosenX, minimumX, maximumX),
                Clamp(chosenY, minimumY, maximumY),
                width,
                height);
        }

        public static float ResolveWidth(float screenWidth, float requestedWidth)
        {
            float horizontalMargin = GetMargin(screenWidth);
            float availableWidth = Math.Max(0f, screenWidth - (horizontalMargin * 2f));
            return Clamp(requestedWidth, 0f, availableWidth);
        }

        private static float GetMargin(float screenSize)
        {
            return Math.Min(ScreenMargin, Math.Max(0f, screenSize) / 2f);
        }

        private static float Clamp(float value, float minimum, float maximum)
        {
            if (value < minimum)
            {
                return minimum;
            }

            if (value > maximum)
            {
                return maximum;
            }

            return value;
        }
    }
}
