namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>The Report's view filter; labels and order are GalsaViaReportSurfacePolicy.FilterOrder.</summary>
    internal enum GalsaViaReportFilter
    {
        All,
        Work,
        Relax,
        Unclassified
    }

    internal static class ReportIconPolicy
    {
        internal static bool IsPomodoroMetric(WorkRelaxMetricFamily family)
        {
            return family == WorkRelaxMetricFamily.PomodoroSession || family == WorkRelaxMetricFamily.PomodoroDuration;
        }
    }

    internal static class ReportWindowLayoutPolicy
    {
        /// <summary>
        /// The one-row allocation strip is 140 (label) + 570 (metric grid) + 70 (amount) + 85 + 85
        /// + 100 (buttons) wide plus five 4-pixel gaps; narrower windows stack it.
        /// </summary>
        private const float SingleRowWidth = 1070f;

        internal static bool UseStackedAllocationLayout(float availableWidth)
        {
            return availableWidth < SingleRowWidth;
        }
    }

    internal static class ReportWindowResizePolicy
    {
        /// <summary>
        /// Keeps the position GUI.Window returned after a header drag and, when the grip has a
        /// pending resize, takes that size instead of the returned one.
        /// </summary>
        internal static WindowFitResult MergeGuiWindowResult(
            WindowFitResult guiResult,
            bool hasPendingResize,
            float pendingWidth,
            float pendingHeight)
        {
            return hasPendingResize
                ? new WindowFitResult(guiResult.X, guiResult.Y, pendingWidth, pendingHeight)
                : guiResult;
        }
    }
}
