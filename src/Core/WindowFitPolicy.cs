using System;

namespace GalsaVia.QoLTweaks.Core
{
    internal struct WindowFitResult
    {
        public WindowFitResult(float x, float y, float width, float height)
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

    /// <summary>The two windows SharedWindowLayoutPolicy.CreatePair lays out side by side.</summary>
    internal readonly struct SharedWindowPairLayout
    {
        public SharedWindowPairLayout(WindowFitResult first, WindowFitResult second)
        {
            First = first;
            Second = second;
        }

        public WindowFitResult First { get; }
        public WindowFitResult Second { get; }
    }

    /// <summary>
    /// Keeps IMGUI windows inside the screen with a PairGap margin on every side, the same margin
    /// SharedWindowLayoutPolicy.IsFullyVisible checks. A minimum size gives way to a screen that
    /// is smaller than it.
    /// </summary>
    internal static class WindowFitPolicy
    {
        private const float Margin = SharedWindowLayoutPolicy.PairGap;

        public static float GetUsableWidth(float screenWidth)
        {
            // 1920 wide leaves 1900.
            return Math.Max(1f, screenWidth - Margin * 2f);
        }

        public static float GetUsableHeight(float screenHeight)
        {
            return Math.Max(1f, screenHeight - Margin * 2f);
        }

        /// <summary>
        /// Grows the size to the minimum, shrinks it to the usable area, then moves the window so
        /// it lies inside the margins. With center the window is centred on the screen instead.
        /// </summary>
        public static WindowFitResult FitToScreen(
            float x,
            float y,
            float width,
            float height,
            float minWidth,
            float minHeight,
            float screenWidth,
            float screenHeight,
            bool center = false)
        {
            float fittedWidth = Math.Min(GetUsableWidth(screenWidth), Math.Max(minWidth, width));
            float fittedHeight = Math.Min(GetUsableHeight(screenHeight), Math.Max(minHeight, height));
            float fittedX = center
                ? (screenWidth - fittedWidth) / 2f
                : Math.Max(Margin, Math.Min(screenWidth - Margin - fittedWidth, x));
            float fittedY = center
                ? (screenHeight - fittedHeight) / 2f
                : Math.Max(Margin, Math.Min(screenHeight - Margin - fittedHeight, y));
            return new WindowFitResult(fittedX, fittedY, fittedWidth, fittedHeight);
        }

        /// <summary>
        /// The first open of a window takes its comfort size, centred. Later opens keep the rect
        /// the window had, fitted to the current screen.
        /// </summary>
        public static WindowFitResult FitForOpen(
            GalsaViaPublicWindow window,
            bool hasOpened,
            float x,
            float y,
            float width,
            float height,
            float minWidth,
            float minHeight,
            float screenWidth,
            float screenHeight)
        {
            if (hasOpened)
            {
                return FitToScreen(x, y, width, height, minWidth, minHeight, screenWidth, screenHeight);
            }

            MenuComfortSize comfort = MenuDisplayScalePolicy.GetComfortSize(window);
            return FitToScreen(
                x, y, comfort.Width, comfort.Height, minWidth, minHeight, screenWidth, screenHeight, center: true);
        }
    }
}
