/*
 * Tracks when the next automatic cleanup is due. Start anchors a countdown at the current time
 * plus the clamped interval. IsDue is polled against that deadline, and after each automatic
 * attempt the countdown is re-anchored. Until Start runs, or after Reset, nothing is ever due.
 */
using System;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// Deterministic v0.2.4+ automatic-cleanup decision state.
    /// </summary>
    internal sealed class SweepSchedulePolicy
    {
        internal bool IsInitialized { get; private set; }
        internal double AnchorSeconds { get; private set; }
        internal double DueSeconds { get; private set; }
        internal int ConfiguredIntervalMinutes { get; private set; }

        internal void Start(double nowSeconds, int configuredMinutes)
        {
            var interval = SweepSettingsPolicy.ClampIntervalMinutes(configuredMinutes);
            IsInitialized = true;
            AnchorSeconds = NormalizeNow(nowSeconds);
            DueSeconds = AnchorSeconds + interval * 60d;
            ConfiguredIntervalMinutes = interval;
        }

        internal void ReconcileInterval(double nowSeconds, int configuredMinutes)
        {
            var interval = SweepSettingsPolicy.ClampIntervalMinutes(configuredMinutes);
            if (!IsInitialized)
            {
                Start(nowSeconds, interval);
                return;
            }

            // Shortening the interval can only pull the deadline earlier, measured from the
            // original anchor. With anchor 100 s and 40 min, the deadline is 2500 s; switching to
            // 10 min moves it to 700 s, which may already be past. Lengthening the interval keeps
            // the existing deadline.
            if (interval < ConfiguredIntervalMinutes)
            {
                var proposedDue = AnchorSeconds + interval * 60d;
                DueSeconds = Math.Min(DueSeconds, proposedDue);
            }
            ConfiguredIntervalMinutes = interval;
        }

        internal bool IsDue(double nowSeconds)
        {
            return IsInitialized && NormalizeNow(nowSeconds) >= DueSeconds;
        }

        /// <summary>
        /// The next countdown starts from when the attempt finished, whether or not it succeeded.
        /// </summary>
        internal void MarkAutomaticAttemptFinished(double nowSeconds, int configuredMinutes)
        {
            Start(nowSeconds, configuredMinutes);
        }

        internal void Reset()
        {
            IsInitialized = false;
            AnchorSeconds = 0d;
            DueSeconds = 0d;
            ConfiguredIntervalMinutes = 0;
        }

        /// <summary>
        /// NaN, infinite or negative clock readings count as 0, so a bad clock never makes the
        /// deadline unreachable or triggers a run early.
        /// </summary>
        private static double NormalizeNow(double nowSeconds)
        {
            return double.IsNaN(nowSeconds) || double.IsInfinity(nowSeconds) || nowSeconds < 0d ? 0d : nowSeconds;
        }
    }
}
