/*
 * Holds the player-facing wording for manual and automatic Cleanup. Resolve picks the menu
 * button's enabled state, label and tooltip. The remaining methods pick which status line to show
 * and whether a toast or failure notice appears for a given trigger.
 */
using System;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// Immutable snapshot of how the Cleanup menu entry should look; Resolve builds one.
    /// </summary>
    internal readonly struct SweepMenuActionState
    {
        internal SweepMenuActionState(bool enabled, string label, string tooltip)
        {
            Enabled = enabled;
            Label = label;
            Tooltip = tooltip;
        }
        internal bool Enabled { get; }
        internal string Label { get; }
        internal string Tooltip { get; }
    }

    /// <summary>v0.4.7 manual Cleanup presenter wording. It never disables automatic Cleanup.</summary>
    internal static class SweepMenuActionPolicy
    {
        internal const string StartedMessage = "Cleanup started.";
        internal const string PausedNotice = "Cleanup is resting because another cleanup mod is already doing it.";
        internal const string BusyNotice = "Cleanup is already running.";
        internal const string StartFailedNotice = "Cleanup couldn't start this time. Try again in a moment.";
        internal const string RunFailedNotice = "Cleanup couldn't finish this time. Try again in a moment.";
        internal const string CompletedNotice = "GalsaVia cleanup is done.";
        internal const string GameCleanupToast = "The game is running its own cleanup; a short pause is normal.";
        /// <summary>
        /// When a manual run is not allowed, the entry is disabled and relabelled as standby
        /// instead of being hidden.
        /// </summary>
        internal static SweepMenuActionState Resolve(bool manualSweepAllowed)
        {
            return manualSweepAllowed
                ? new SweepMenuActionState(true, "Run Cleanup Now",
                    "Runs one local unused-asset cleanup now, even when Automatic Cleanup is off. It never deletes files, profiles, or mods and does not change the game's timer.")
                : new SweepMenuActionState(false, "GalsaVia Cleanup: Standby",
                    "Another cleanup mod is already doing this, so GalsaVia cleanup is resting. Automatic Cleanup and the game's own cleanup settings are unchanged.");
        }

        /// <summary>
        /// A successful start always reports the started line. On refusal the caller's own notice
        /// wins, and a null or empty notice falls back to the generic start failure text.
        /// </summary>
        internal static string BuildCompletionMessage(bool started, string refusalNotice)
        {
            if (started)
            {
                return StartedMessage;
            }

            return string.IsNullOrEmpty(refusalNotice) ? StartFailedNotice : refusalNotice;
        }

        /// <summary>
        /// Toasts the game's own cleanup only when notifications are on and this mod did not create
        /// the cleanup routine itself.
        /// </summary>
        internal static bool ShouldToastGameCleanup(bool qolCleanupCreatingRoutine, bool notifyOnCleanup)
        {
            return notifyOnCleanup && !qolCleanupCreatingRoutine;
        }

        /// <summary>
        /// Only the exact, case-sensitive trigger "automatic timer" stays quiet on failure. Any
        /// other trigger, including null, is announced.
        /// </summary>
        internal static bool ShouldAnnounceRunFailure(string trigger)
        {
            return !string.Equals(trigger, "automatic timer", StringComparison.Ordinal);
        }
    }
}
