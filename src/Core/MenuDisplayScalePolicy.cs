/*
 * Resolves the menu scale as a whole percentage, either from a manual setting or from the DPI the
 * system reports, and supplies a fixed comfort size for each window surface.
 */
using System;

namespace GalsaVia.QoLTweaks.Core;

internal readonly struct MenuComfortSize
{
    internal MenuComfortSize(float width, float height)
    {
        Width = width;
        Height = height;
    }

    internal float Width { get; }
    internal float Height { get; }
}
internal readonly struct MenuDisplayScaleResult
{
    internal MenuDisplayScaleResult(int percent, MenuDisplayScaleSource source)
    {
        Percent = percent;
        Source = source;
    }
    internal int Percent { get; }
    internal MenuDisplayScaleSource Source { get; }
    internal float Scale => Percent / 100f;
    /// <summary>
    /// Divides by the resolved scale, so 300 physical pixels at 150% give 200 logical pixels.
    /// </summary>
    internal float ToLogicalPixels(float physicalPixels) => physicalPixels / Scale;
}
internal static class MenuDisplayScalePolicy
{
    internal const int AutoScalePercent = 0;
    internal const int MinimumManualScalePercent = 75;
    internal const int MaximumScalePercent = 200;
    private const float BaselineDpi = 96f;

    internal static MenuDisplayScaleResult Resolve(int configuredPercent, float reportedDpi)
    {
        // Any nonzero setting is manual and is clamped to 75–200, so 50 becomes 75 and 300 becomes
        // 200.
        if (configuredPercent != AutoScalePercent)
            return new MenuDisplayScaleResult(Clamp(configuredPercent, MinimumManualScalePercent, MaximumScalePercent), MenuDisplayScaleSource.Manual);
        // NaN, infinite, zero or negative DPI falls back to 100%.
        if (float.IsNaN(reportedDpi) || float.IsInfinity(reportedDpi) || reportedDpi <= 0f)
            return new MenuDisplayScaleResult(100, MenuDisplayScaleSource.Fallback);
        // The DPI ratio is rounded to the nearest 5% and clamped to 100–200. For example, 144 DPI
        // gives 144/96×20 = 30, which is 150%. 100 DPI gives 20.83, rounded to 21, which is 105%.
        // Auto scaling never goes below 100%.
        return new MenuDisplayScaleResult(Clamp((int)Math.Round(reportedDpi / BaselineDpi * 20f) * 5, 100, MaximumScalePercent), MenuDisplayScaleSource.ReportedDpi);
    }

    /// <summary>
    /// StyleHelper gets one fixed size, and every other surface shares the other.
    /// </summary>
    internal static MenuComfortSize GetComfortSize(GalsaViaPublicWindow surface) =>
        surface == GalsaViaPublicWindow.StyleHelper
            ? new MenuComfortSize(1220f, 1310f)
            : new MenuComfortSize(1390f, 1210f);

    private static int Clamp(int value, int minimum, int maximum) =>
        Math.Max(minimum, Math.Min(maximum, value));
}
