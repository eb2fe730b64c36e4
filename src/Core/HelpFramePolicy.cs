/*
 * Splits a window's height into a fixed top part, a content area and a footer. Style Helper
 * windows get a shorter top part, a taller footer and rows of action buttons. The footer is held
 * between the room its lines and rows need and a preferred height, and the content area gets what
 * remains.
 */
using System;

namespace GalsaVia.QoLTweaks.Core;

/// <summary>
/// The heights and row counts produced by HelpFramePolicy.Resolve. FixedChromeHeight carries the
/// fixed top height used in the split.
/// </summary>
internal struct HelpFrameLayout
{
    public HelpFrameLayout(float contentHeight, float footerHeight, float stateLineHeight, float helpLineHeight,
        float fixedChromeHeight, float footerVerticalPadding, int actionRows, float actionRowHeight)
    {
        ContentHeight = contentHeight;
        FooterHeight = footerHeight;
        StateLineHeight = stateLineHeight;
        HelpLineHeight = helpLineHeight;
        FixedChromeHeight = fixedChromeHeight;
        FooterVerticalPadding = footerVerticalPadding;
        ActionRows = actionRows;
        ActionRowHeight = actionRowHeight;
    }

    public float ContentHeight { get; }
    public float FooterHeight { get; }
    public float StateLineHeight { get; }
    public float HelpLineHeight { get; }
    public float FixedChromeHeight { get; }
    public float FooterVerticalPadding { get; }
    public int ActionRows { get; }
    public float ActionRowHeight { get; }
}

internal static class HelpFramePolicy
{
    public static HelpFrameLayout Resolve(GalsaViaPublicWindow kind, float windowWidth, float windowHeight)
    {
        var styleHelper = kind == GalsaViaPublicWindow.StyleHelper;
        // A Style Helper narrower than 1100 wraps its actions onto two rows and prefers a taller
        // footer.
        var styleCompact = styleHelper && windowWidth < 1100f;
        var desiredHeight = styleHelper ? 78f : 152f;
        var preferredContentHeight = styleHelper ? (styleCompact ? 198f : 156f) : 120f;
        var actionRows = styleHelper ? (styleCompact ? 2 : 1) : 0;
        var actionRowHeight = styleHelper ? 40f : 0f;
        var stateLineHeight = 22f;
        var helpLineHeight = 22f;
        var footerVerticalPadding = styleHelper ? 16f : 12f;
        // This is the smallest footer that fits the state line, one help line, the padding and
        // every action row. For a compact Style Helper it is 22+22+16+2*40 = 140.
        var minimumFooterHeight = stateLineHeight + helpLineHeight + footerVerticalPadding + actionRows * actionRowHeight;
        var screenClearance = styleHelper ? 36f : 24f;
        var viewportFooterHeight = Math.Max(minimumFooterHeight, windowHeight - desiredHeight - screenClearance);
        // The footer takes its preferred height unless the window leaves less room, but never
        // drops below the minimum. For other windows at height 400: min(120, max(56, 400-152-24))
        // = 120.
        var footerHeight = Math.Min(preferredContentHeight, viewportFooterHeight);
        footerHeight = Math.Max(minimumFooterHeight, footerHeight);
        // The content area gets what is left, but at least the clearance. At height 400 that is
        // max(24, 400-152-120) = 128. At height 200 the floor of 24 would overflow 200, so the
        // check below lowers it to max(1, -8) = 1.
        var contentHeight = Math.Max(screenClearance, windowHeight - desiredHeight - footerHeight);
        if (contentHeight + footerHeight + desiredHeight > windowHeight)
            contentHeight = Math.Max(1f, windowHeight - desiredHeight - footerHeight);
        // Footer height left over after the padding, state line and action rows goes to the help
        // line, which never shrinks below 22. At height 400 that is 120-12-22 = 86.
        helpLineHeight = Math.Max(helpLineHeight, footerHeight - footerVerticalPadding - stateLineHeight - actionRows * actionRowHeight);
        return new HelpFrameLayout(contentHeight, footerHeight, stateLineHeight, helpLineHeight,
            desiredHeight, footerVerticalPadding, actionRows, actionRowHeight);
    }
}
