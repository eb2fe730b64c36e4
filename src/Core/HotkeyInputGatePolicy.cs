namespace GalsaVia.QoLTweaks.Core
{
    // Keyboard shortcuts must not ride along while anyone is mid-sentence in a text
    // field: pressing a drive key there should type, not move the free-fly camera.
    internal static class HotkeyInputGatePolicy
    {
        // How long a rebind capture stays armed, measured from the first moment no text
        // field is focused.
        internal const float RebindCaptureTimeoutSeconds = 15f;

        // Final backstop, measured from the request, even if the unfocused clock never starts.
        internal const float RebindCaptureHardCapSeconds = 60f;

        internal static bool ShouldDispatchHotkeys(bool textInputFocused)
        {
            return !textInputFocused;
        }

        // Rebind key capture is not evaluated while a text field is focused.
        internal static bool ShouldEvaluateRebindCapture(bool textInputFocused)
        {
            return !textInputFocused;
        }

        // The capture timeout starts once no text field is focused, so time spent typing
        // does not count against it.
        internal static float? AdvanceCaptureClock(float? activeSince, bool textInputFocused, float now)
        {
            if (activeSince.HasValue)
            {
                // Once started, the clock never resets, even if a text field regains focus.
                return activeSince;
            }

            // Stays unset for as long as a text field is focused.
            return textInputFocused ? (float?)null : now;
        }

        internal static bool IsRebindCaptureExpired(float? activeSince, float requestedAt, float now)
        {
            // Checked first, so the 60 s cap applies even when the unfocused clock never starts.
            if (now - requestedAt >= RebindCaptureHardCapSeconds)
            {
                return true;
            }

            // If the capture was requested at 10 and unfocused from 20, it expires at 35. If it is
            // never unfocused, it expires at 70.
            return activeSince.HasValue && now - activeSince.Value >= RebindCaptureTimeoutSeconds;
        }

        // One announcement per pressed key, not one per blocked frame.
        internal static bool ShouldAnnounceRejection(string rejectedKey, string lastAnnouncedKey)
        {
            // Ordinal and case-sensitive. Repeats of the same key stay silent until a different
            // key is rejected.
            return !string.Equals(rejectedKey, lastAnnouncedKey, System.StringComparison.Ordinal);
        }
    }
}
