/*
 * Computes where the stats bar's six parts sit, left to right, for a given screen width and bar
 * height, and packs them with the bar's total width into a WorkRelaxOverlayLayout. A running x is
 * advanced by a local function, one part at a time, so every position is measured from the bar's
 * own left edge.
 */
using System;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>The stats bar's size and its parts, each relative to the bar's corner.</summary>
    internal readonly struct WorkRelaxOverlayLayout
    {
        internal WorkRelaxOverlayLayout(
            float width,
            float height,
            WindowFitResult qolMenu,
            WindowFitResult styleMenu,
            WindowFitResult metrics,
            WindowFitResult work,
            WindowFitResult relax,
            WindowFitResult close)
        {
            Width = width;
            Height = height;
            QolMenu = qolMenu;
            StyleMenu = styleMenu;
            Metrics = metrics;
            Work = work;
            Relax = relax;
            Close = close;
        }

        internal float Width { get; }
        internal float Height { get; }
        internal WindowFitResult QolMenu { get; }
        internal WindowFitResult StyleMenu { get; }
        internal WindowFitResult Metrics { get; }
        internal WindowFitResult Work { get; }
        internal WindowFitResult Relax { get; }
        internal WindowFitResult Close { get; }
    }

    internal static class WorkRelaxOverlayLayoutPolicy
    {
        private const float Gap = 4f;
        private const float QolMenuWidth = 80f;
        private const float StyleMenuWidth = 92f;
        private const float WorkWidth = 58f;
        private const float RelaxWidth = 62f;
        private const float CloseWidth = 26f;
        private const float ButtonInset = 2f;

        /// <summary>
        /// Left to right: QoL Menu, Style Helper, the metrics label, WORK, RELAX and ×. The
        /// configured width is the metrics label's; it shrinks so the bar fits the screen width,
        /// down to nothing when the buttons alone fill it.
        /// </summary>
        internal static WorkRelaxOverlayLayout ResolveForViewport(float configuredWidth, int screenWidth, float overlayHeight)
        {
            // Five fixed widths sum to 318. Seven gaps (one before each of the six parts and one
            // after the last) add 28, giving 346.
            const float fixedWidth = QolMenuWidth + StyleMenuWidth + WorkWidth + RelaxWidth + CloseWidth + 7f * Gap;
            // A configured 320 on a 1920-wide screen stays 320. On a 600-wide screen it becomes
            // 600 - 346 = 254, and on any screen narrower than 346 it is 0, as is a negative
            // configured width. The bar's total width therefore never drops below 346.
            float metricsWidth = Math.Max(0f, Math.Min(configuredWidth, screenWidth - fixedWidth));
            // Buttons sit 2 in from the top and the bottom, so a 24-high bar gives 20-high buttons
            // at y 2. The metrics label uses the full height at y 0.
            float buttonHeight = Math.Max(0f, overlayHeight - 2f * ButtonInset);
            float x = Gap;
            WindowFitResult Next(float width, bool button)
            {
                var part = button
                    ? new WindowFitResult(x, ButtonInset, width, buttonHeight)
                    : new WindowFitResult(x, 0f, width, overlayHeight);
                // Next captures and advances x, so the order of the calls below is the
                // left-to-right order. After the last part, x is the bar's total width: with a 320
                // label it is 346 + 320 = 666.
                x += width + Gap;
                return part;
            }

            WindowFitResult qolMenu = Next(QolMenuWidth, true);
            WindowFitResult styleMenu = Next(StyleMenuWidth, true);
            WindowFitResult metrics = Next(metricsWidth, false);
            WindowFitResult work = Next(WorkWidth, true);
            WindowFitResult relax = Next(RelaxWidth, true);
            WindowFitResult close = Next(CloseWidth, true);
            return new WorkRelaxOverlayLayout(x, overlayHeight, qolMenu, styleMenu, metrics, work, relax, close);
        }
    }
}
