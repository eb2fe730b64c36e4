using System;

namespace GalsaVia.QoLTweaks.Core;

// Pure math for the fly camera: precision multiplier, zoom limits and the rotate button.
internal static class FlyCameraPolicy
{
    internal const int DefaultPrecisionPercent = 15;
    internal const int MinPrecisionPercent = 5;
    internal const int MaxPrecisionPercent = 50;

    // Fly zoom reaches past the vanilla limits: in to 1/5 of the close limit, out to 4x the
    // far limit.
    internal const float ZoomInFactor = 0.2f;
    internal const float ZoomOutFactor = 4f;

    /// <summary>
    /// Clamps to 5 to 50, so the multiplier runs from 0.05 to 0.5. The default 15 gives 0.15.
    /// </summary>
    internal static int ClampPrecisionPercent(int percent) => Math.Max(MinPrecisionPercent, Math.Min(MaxPrecisionPercent, percent));
    internal static float PrecisionMultiplier(int percent) => ClampPrecisionPercent(percent) / 100f;

    /// <summary>
    /// Example: vanilla limits 2 and 10 give fly limits 0.4 and 40.
    /// </summary>
    internal static float MinFlyZoom(float vanillaMin) => vanillaMin * ZoomInFactor;
    internal static float MaxFlyZoom(float vanillaMax) => vanillaMax * ZoomOutFactor;

    // Pure step math; the caller owns the current zoom and write-back. Each scroll notch
    // moves further once the zoom is past the vanilla far limit. Holding Shift leaves the
    // zoom unchanged.
    internal static float ComputeFlyZoom(float current, float scrollY, float zoomSpeed, float vanillaMin, float vanillaMax, bool shiftHeld)
    {
        if (shiftHeld)
            return current;

        // Example: with vanillaMax 10 and current 20, the factor is 2, so each notch moves twice
        // as far. Below the far limit the factor stays 1. The 0.0001 floor avoids dividing by a
        // zero far limit.
        var factor = Math.Max(1f, current / Math.Max(0.0001f, vanillaMax));
        var step = current - scrollY * zoomSpeed * factor;
        return Math.Max(MinFlyZoom(vanillaMin), Math.Min(MaxFlyZoom(vanillaMax), step));
    }

    // Back into normal first/third person: clamp a widened zoom value into the vanilla range.
    internal static float ClampToVanilla(float current, float vanillaMin, float vanillaMax) => Math.Max(vanillaMin, Math.Min(vanillaMax, current));

    // Rotate button choices in cycle order. Right mouse is kept as an option but never
    // drives the rotation.
    private static readonly string[] RotateButtons = { "Mouse2", "Mouse3", "Mouse4", "Mouse1" };
    internal const string DefaultRotateButton = "Mouse2";

    internal static string NextRotateButton(string current)
    {
        // An unknown or null value restarts at the default, Mouse2. Mouse1 wraps back to Mouse2.
        var index = Array.IndexOf(RotateButtons, current ?? string.Empty);
        return index < 0 ? DefaultRotateButton : RotateButtons[(index + 1) % RotateButtons.Length];
    }

    // Saved values outside the known set fall back to the default.
    internal static string NormalizeRotateButton(string button) => Array.IndexOf(RotateButtons, button ?? string.Empty) < 0 ? DefaultRotateButton : button;

    /// <summary>
    /// Unknown names show as Middle Mouse, matching the default button.
    /// </summary>
    internal static string FriendlyRotateButtonName(string button) => button switch
    {
        "Mouse1" => "Right Mouse",
        "Mouse2" => "Middle Mouse",
        "Mouse3" => "Mouse 4 (back)",
        "Mouse4" => "Mouse 5 (forward)",
        _ => "Middle Mouse"
    };

    // True while the chosen mouse button should drive camera rotation this frame.
    internal static bool ShouldDriveRotation(bool flying, bool buttonHeld, string button)
        => flying && buttonHeld && !string.Equals(button, "Mouse1", StringComparison.Ordinal);
}
