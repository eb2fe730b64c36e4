namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// Keeps desktop pointer dismissal independent of Unity UI event delivery. A click on
    /// GalsaVia's own controls must not blur their field; clicks elsewhere may.
    /// </summary>
    internal static class TextFocusBlurPolicy
    {
        /// <summary>
        /// Inside a window, any mouse-down blurs; which field is affected is left to the caller.
        /// </summary>
        internal static bool ShouldBlurInsideWindow(bool isMouseDown)
        {
            return isMouseDown;
        }

        /// <summary>
        /// Outside, a click blurs only when the pointer is not over any GalsaVia window.
        /// </summary>
        internal static bool ShouldBlurOutsideWindows(bool isMouseDown, bool pointerOverGalsaViaWindow)
        {
            return isMouseDown && !pointerOverGalsaViaWindow;
        }
    }
}
