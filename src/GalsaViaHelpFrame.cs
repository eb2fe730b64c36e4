using UnityEngine;
using GalsaVia.QoLTweaks.Core;

namespace GalsaVia.QoLTweaks
{
    /// <summary>
    /// Runtime side of <see cref="HelpFramePolicy"/>: resolves a help window's
    /// frame layout and draws its footer through Unity immediate-mode IMGUI,
    /// with the footer and each of its lines pinned to the resolved heights.
    /// </summary>
    internal static class GalsaViaHelpFrame
    {
        internal static HelpFrameLayout Resolve(GalsaViaPublicWindow kind, Rect window)
        {
            return HelpFramePolicy.Resolve(kind, window.width, window.height);
        }

        /// <summary>
        /// Setting both Height and MaxHeight pins the footer to the resolved height whatever its
        /// content. Each call must be paired with EndFooter.
        /// </summary>
        internal static void BeginFooter(GUIStyle footerStyle, HelpFrameLayout layout)
        {
            GUILayout.BeginVertical(footerStyle,
                GUILayout.Height(layout.FooterHeight),
                GUILayout.MaxHeight(layout.FooterHeight));
        }

        internal static void DrawStateAndHelp(GUIStyle textStyle, HelpFrameLayout layout, string stateLine, string helpLine)
        {
            // A null line is drawn empty, so its row keeps its height and the footer layout does
            // not shift.
            GUILayout.Label(stateLine ?? string.Empty, textStyle,
                GUILayout.Height(layout.StateLineHeight), GUILayout.MaxHeight(layout.StateLineHeight));
            GUILayout.Label(helpLine ?? string.Empty, textStyle,
                GUILayout.Height(layout.HelpLineHeight), GUILayout.MaxHeight(layout.HelpLineHeight));
        }

        internal static void EndFooter()
        {
            GUILayout.EndVertical();
        }
    }
}
