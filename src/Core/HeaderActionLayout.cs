/*
 * Computes where a window header places its title, drag strip and five buttons for a given width.
 * The buttons are Website, Thunderstore, Kofi, Discord and Close. They are packed left to right in
 * one block whose right end sits a margin from the window's right edge, and the title fills the
 * space to their left. Windows below a width threshold use compact mode, with narrower buttons,
 * tighter gaps and shorter labels.
 */
using System;

namespace GalsaVia.QoLTweaks.Core;

/// <summary>
/// An immutable x, y, width, height rectangle. Right is derived as X + Width.
/// </summary>
internal readonly struct HeaderActionRect
{
    public HeaderActionRect(float x, float y, float width, float height)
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
    public float Right => X + Width;
}

/// <summary>
/// The resolved header rectangles together with the label each button shows.
/// </summary>
internal readonly struct HeaderActionLayout
{
    public HeaderActionLayout(
        HeaderActionRect drag, HeaderActionRect title,
        HeaderActionRect website, HeaderActionRect thunderstore,
        HeaderActionRect kofi, HeaderActionRect discord, HeaderActionRect close,
        string websiteLabel, string thunderstoreLabel, string kofiLabel, string discordLabel, string closeLabel)
    {
        Drag = drag; Title = title;
        Website = website; Thunderstore = thunderstore;
        Kofi = kofi; Discord = discord; Close = close;
        WebsiteLabel = websiteLabel; ThunderstoreLabel = thunderstoreLabel;
        KofiLabel = kofiLabel; DiscordLabel = discordLabel; CloseLabel = closeLabel;
    }

    public HeaderActionRect Drag { get; }
    public HeaderActionRect Title { get; }
    public HeaderActionRect Website { get; }
    public HeaderActionRect Thunderstore { get; }
    public HeaderActionRect Kofi { get; }
    public HeaderActionRect Discord { get; }
    public HeaderActionRect Close { get; }
    public string WebsiteLabel { get; }
    public string ThunderstoreLabel { get; }
    public string KofiLabel { get; }
    public string DiscordLabel { get; }
    public string CloseLabel { get; }
}

internal static class HeaderActionLayoutPolicy
{
    // Website address and its "Coming Soon" texts.
    public const string WebsiteUrl = "https://studio-site.example/";
    public const string WebsiteTooltip = "Our website, studio-site.example, is Coming Soon.";
    public const string WebsiteComingSoonNotice =
        "studio-site.example is Coming Soon ♥ The Discord button has everything for now.";

    // Thunderstore destination.
    public const string ThunderstoreUrl =
        "https://thunderstore.io/c/on-together/p/ModAuthor/DravoMex/";

    /// <summary>
    /// Only a width strictly below this value selects the compact sizes and labels.
    /// </summary>
    private const float FullLayoutMinimumWidth = 410f;
    private const float RightMargin = 12f;
    private const float Gap = 8f;
    private const float ButtonY = 5f;
    private const float ButtonHeight = 28f;
    private const float WebsiteWidth = 76f;
    private const float ThunderstoreWidth = 108f;
    private const float KofiWidth = 58f;
    private const float DiscordWidth = 76f;
    private const float CloseWidth = 30f;
    private const float TitleX = 18f;
    private const float TitleY = 7f;
    private const float TitleHeight = 28f;
    private const float TitleRightGap = 12f;
    private const float CompactRightMargin = 6f;
    private const float CompactGap = 5f;
    private const float CompactWebsiteWidth = 44f;
    private const float CompactThunderstoreWidth = 48f;
    private const float CompactKofiWidth = 46f;
    private const float CompactDiscordWidth = 46f;
    private const float CompactTitleRightGap = 8f;

    public static HeaderActionLayout Resolve(float windowWidth)
    {
        // A negative width is treated as 0, which always selects compact mode.
        var width = Math.Max(0f, windowWidth);
        var compact = width < FullLayoutMinimumWidth;
        var rightMargin = compact ? CompactRightMargin : RightMargin;
        var gap = compact ? CompactGap : Gap;
        var websiteWidth = compact ? CompactWebsiteWidth : WebsiteWidth;
        var thunderstoreWidth = compact ? CompactThunderstoreWidth : ThunderstoreWidth;
        var kofiWidth = compact ? CompactKofiWidth : KofiWidth;
        var discordWidth = compact ? CompactDiscordWidth : DiscordWidth;
        var titleRightGap = compact ? CompactTitleRightGap : TitleRightGap;
        // The block holds five buttons and four gaps, because Close has no trailing gap. In full
        // mode that is 76+108+58+76+30+32 = 380. In compact mode it is 44+48+46+46+30+20 = 234.
        var actionsWidth = websiteWidth + thunderstoreWidth + kofiWidth + discordWidth + CloseWidth + gap * 4f;
        // This is the block's left edge. At width 500 it is 500-12-380 = 108. At a compact width
        // of 200 it would be -40, so it is clamped to 0 and the block extends past the right edge.
        var x = Math.Max(0f, width - rightMargin - actionsWidth);
        // Each call places one button at the running x and then advances x, so the order of these
        // calls is the left-to-right order of the buttons.
        var website = NewAction(ref x, websiteWidth, gap);
        var thunderstore = NewAction(ref x, thunderstoreWidth, gap);
        var kofi = NewAction(ref x, kofiWidth, gap);
        var discord = NewAction(ref x, discordWidth, gap);
        var close = NewAction(ref x, CloseWidth, 0f);
        // The title runs from its fixed left inset to a gap before the first button, and its width
        // is never negative. At width 500 the width is 108-12-18 = 78.
        var title = new HeaderActionRect(TitleX, TitleY, Math.Max(0f, website.X - titleRightGap - TitleX), TitleHeight);
        // The drag strip starts at the top-left corner, ends at the title's right edge and has a
        // fixed height of 34.
        return new HeaderActionLayout(
            new HeaderActionRect(0f, 0f, title.Right, 34f), title, website, thunderstore, kofi, discord, close,
            compact ? "Web" : "Website",
            compact ? "Mods" : "Thunderstore",
            "Ko-fi",
            compact ? "Chat" : "Discord",
            "X");
    }

    /// <summary>
    /// Returns a rectangle at the current x, then moves x past its width and gap. All buttons share
    /// the same top and height.
    /// </summary>
    private static HeaderActionRect NewAction(ref float x, float width, float gap)
    {
        var rect = new HeaderActionRect(x, ButtonY, width, ButtonHeight);
        x += width + gap;
        return rect;
    }
}
