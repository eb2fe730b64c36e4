/*
 * Places two windows on one screen and checks the rectangles. CreatePair uses a side-by-side
 * layout when the usable width from WindowFitPolicy reaches 1200 and stacks the windows otherwise.
 * Both layouts use a 10-unit margin and a 10-unit gap between the windows. Overlaps and
 * IsFullyVisible then test such rectangles against each other and against the screen edges.
 */
using System;

namespace GalsaVia.QoLTweaks.Core
{
    internal static class SharedWindowLayoutPolicy
    {
        public const float PairGap = 10f;
        public const float SideBySideThreshold = 1200f;

        public static SharedWindowPairLayout CreatePair(float screenWidth, float screenHeight)
        {
            float margin = PairGap;
            float usableWidth = WindowFitPolicy.GetUsableWidth(screenWidth);
            float usableHeight = WindowFitPolicy.GetUsableHeight(screenHeight);

            // Example: a usable width of 1900 gives two windows 945 wide, the first at X 10 and
            // the second at 10 + 945 + 10 = 965. The height is capped at 1210 and centred
            // vertically, but never placed above the margin.
            if (usableWidth >= SideBySideThreshold)
            {
                float width = Math.Max(1f, (usableWidth - PairGap) / 2f);
                float height = Math.Min(
                    1210f,
                    usableHeight);
                float y = Math.Max(margin, (screenHeight - height) / 2f);
                return new SharedWindowPairLayout(
                    new WindowFitResult(margin, y, width, height),
                    new WindowFitResult(margin + width + PairGap, y, width, height));
            }

            float stackedHeight = Math.Max(
                1f,
                (usableHeight - PairGap) / 2f);
            return new SharedWindowPairLayout(
                new WindowFitResult(margin, margin, usableWidth, stackedHeight),
                new WindowFitResult(
                    margin,
                    margin + stackedHeight + PairGap,
                    usableWidth,
                    stackedHeight));
        }

        public static bool Overlaps(WindowFitResult first, WindowFitResult second)
        {
            // The comparisons are strict, so rectangles that only share an edge do not count as
            // overlapping.
            return first.X < second.X + second.Width &&
                first.X + first.Width > second.X &&
                first.Y < second.Y + second.Height &&
                first.Y + first.Height > second.Y;
        }

        public static bool IsFullyVisible(
            WindowFitResult window,
            float screenWidth,
            float screenHeight)
        {
            float margin = PairGap;
            // Allows 0.1 of slack on each side, so float rounding right at the margin still counts
            // as visible.
            return window.X >= margin - 0.1f &&
                window.Y >= margin - 0.1f &&
                window.X + window.Width <= screenWidth - margin + 0.1f &&
                window.Y + window.Height <= screenHeight - margin + 0.1f;
        }
    }
}
