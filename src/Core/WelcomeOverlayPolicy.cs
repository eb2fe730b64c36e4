/*
 * Decides when to show the first-visit welcome window and supplies its size and text. The offer is
 * made once per visit key from WelcomeLobbyKeyPolicy. The window height adds the margins IMGUI
 * leaves out. The body text names each action's hotkey, or its slash command when no key is bound.
 */
using System;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>First-visit offer policy and IMGUI window model for v0.6.0 onboarding.</summary>
    internal static class WelcomeOverlayPolicy
    {
        internal const float TitleGap = 6f;
        internal const float BodyGap = 10f;
        internal const float ButtonGap = 6f;

        /// <summary>
        /// Needs the feature enabled and a non-empty visit key. A null last-offered key never
        /// counts as the same visit, so the first lobby always gets an offer.
        /// </summary>
        internal static bool ShouldOffer(bool enabled, string currentVisitKey, string lastOfferedVisitKey)
        {
            return enabled && !string.IsNullOrEmpty(currentVisitKey)
                && !WelcomeLobbyKeyPolicy.IsSameVisit(currentVisitKey, lastOfferedVisitKey);
        }

        /// <summary>
        /// IMGUI MeasureHeight returns a style's content height only; border, padding, and margins
        /// must be added explicitly or the lower actions can overflow the Unity window rectangle.
        /// </summary>
        internal static float WindowHeight(float paddingVertical, float titleHeight, float bodyHeight,
            int buttonCount, float buttonHeight, float labelMarginVertical, float buttonMarginVertical)
        {
            var count = Math.Max(0, buttonCount);
            var buttonHeights = count * (buttonHeight + buttonMarginVertical);
            var buttonSpacing = Math.Max(0, count - 1) * ButtonGap;
            // The label margin is added twice, once after the title and once after the body. With
            // padding 20, title 24, body 100, label margin 4 and three 30 px buttons with 4 px
            // margins, the height is 20+24+4+6+100+4+10+102+12 = 282. A negative button count is
            // treated as zero.
            return paddingVertical + titleHeight + labelMarginVertical + TitleGap + bodyHeight + labelMarginVertical
                + BodyGap + buttonHeights + buttonSpacing;
        }

        /// <summary>
        /// Each sentence uses the bound key's name when HotkeyLabelPolicy reports a binding, and
        /// otherwise points to the matching slash command or to /rebind.
        /// </summary>
        internal static string BuildBody(string version, string qolMenuKeyName, string styleKeyName,
            string flyKeyName, string sweepKeyName)
        {
            var menu = HotkeyLabelPolicy.IsUnbound(qolMenuKeyName)
                ? "/qolmenu opens the QoL menu."
                : qolMenuKeyName + " opens the QoL menu.";
            var style = HotkeyLabelPolicy.IsUnbound(styleKeyName)
                ? "/styleui opens Style Helper."
                : styleKeyName + " opens Style Helper.";
            var fly = HotkeyLabelPolicy.IsUnbound(flyKeyName)
                ? "Fly has no key yet; pick one with /rebind fly."
                : flyKeyName + " toggles fly, just for you.";
            var sweep = HotkeyLabelPolicy.IsUnbound(sweepKeyName)
                ? "/sweep now runs a cleanup right away."
                : sweepKeyName + " runs a cleanup right away.";

            return "GalsaVia QoL v" + version + " -- quick start:\n\n"
                + menu + " " + style + "\n"
                + fly + " " + sweep
                + "\n\nAll four are rebindable right here, in the menu's Hotkeys section, or with /rebind.\n\n"
                + "Type / in chat to browse every command; Tab completes it.\n"
                + "/qol status shows what's on. The README has the full FAQ and feature list.";
        }
    }
}
