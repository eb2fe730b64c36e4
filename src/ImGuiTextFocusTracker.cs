using GalsaVia.QoLTweaks.Core;
using UnityEngine;

namespace GalsaVia.QoLTweaks
{
    internal static class ImGuiTextFocusTracker
    {
        /// <summary>
        /// Starting at -10 means IsEditing is false until a window reports focus.
        /// </summary>
        private static int _lastEditingFrame = -10;

        // Move focus out of a text field when the player clicks inside the same
        // window but not on that field.
        //
        // Gated on an actual press (MouseDown): checking keyboardControl on every
        // frame would force focus off each text field right after it had taken it,
        // so in a window with several fields it would be impossible to type into
        // more than one.
        internal static void BlurOnClickInsideWindow()
        {
            var current = Event.current;
            if (current != null && TextFocusBlurPolicy.ShouldBlurInsideWindow(
                    current.type == EventType.MouseDown))
            {
                // Setting keyboardControl to 0 releases whichever control holds keyboard focus.
                GUIUtility.keyboardControl = 0;
            }
        }

        // Drop text-field focus when the player clicks anywhere outside every
        // GalsaVia window. The point is checked against the windows' current
        // layout rects, so a click that lands outside every window clears focus
        // while a click meant for a window is left alone.
        internal static void BlurOnClickOutsideWindows()
        {
            var current = Event.current;
            if (current == null) return;
            // The mouse position is hit-tested on every event, but focus is dropped only on a
            // press.
            var hitsAWindow = GalsaViaWindowHoverScope.IsPointOverAnyWindow(current.mousePosition);
            if (TextFocusBlurPolicy.ShouldBlurOutsideWindows(
                    current.type == EventType.MouseDown,
                    hitsAWindow))
            {
                GUIUtility.keyboardControl = 0;
            }
        }

        // BeginWindows claims the just-clicked window before its window function
        // runs, so once a window has gone back to drawing we know for certain
        // whether a text field owns the keyboard. This is read by the movement
        // patches that run a frame later, when that ownership is settled.
        internal static void ReportWindowDrawn()
        {
            if (GUIUtility.keyboardControl != 0)
            {
                _lastEditingFrame = Time.frameCount;
            }
        }

        internal static bool IsEditing
        {
            // This stays true on the reporting frame and the frame after it. For example, a report
            // at frame 100 is true at frames 100 and 101 and false from frame 102.
            get { return Time.frameCount - _lastEditingFrame <= 1; }
        }
    }
}
