/*
 * Turns raw game statistics into display-ready values for a summary panel. The native overload
 * reads five numbers by key and hands them to the numeric overload. That overload rejects bad
 * focus time, formats it as hours and minutes, clamps counts to zero or above and builds an
 * achievements label. Instances are immutable; WithAchievementProgress returns a copy with only
 * the achievements label replaced.
 */
using System;

namespace GalsaVia.QoLTweaks.Core
{
    internal sealed class StatisticsPulseSnapshot
    {
        private StatisticsPulseSnapshot(
            string totalFocusLabel,
            int todaySessions,
            int currentStreak,
            int longestStreak,
            int taskChecks,
            string achievementsLabel)
        {
            TotalFocusLabel = totalFocusLabel;
            TodaySessions = todaySessions;
            CurrentStreak = currentStreak;
            LongestStreak = longestStreak;
            TaskChecks = taskChecks;
            AchievementsLabel = achievementsLabel;
        }

        public string TotalFocusLabel { get; }
        public int TodaySessions { get; }
        public int CurrentStreak { get; }
        public int LongestStreak { get; }
        public int TaskChecks { get; }
        public string AchievementsLabel { get; }

        /// <summary>
        /// Used to fill in achievement counts on an existing snapshot; negative counts show as 0,
        /// e.g. (-1, 30) gives "0 / 30".
        /// </summary>
        public StatisticsPulseSnapshot WithAchievementProgress(int unlocked, int total)
        {
            return new StatisticsPulseSnapshot(
                TotalFocusLabel,
                TodaySessions,
                CurrentStreak,
                LongestStreak,
                TaskChecks,
                $"{Math.Max(0, unlocked)} / {Math.Max(0, total)}"
            );
        }

        public static bool TryCreate(
            NativeStatisticsSnapshot nativeSnapshot,
            int? achievementsUnlocked,
            int? achievementsTotal,
            out StatisticsPulseSnapshot snapshot)
        {
            // The out value is null on every false return.
            snapshot = null;
            if (nativeSnapshot == null)
            {
                return false;
            }

            return TryCreate(
                (float)nativeSnapshot.GetNumber("TotalFocusDuration"),
                (int)nativeSnapshot.GetNumber("TodaySessionCount"),
                (int)nativeSnapshot.GetNumber("CurrentStreak"),
                (int)nativeSnapshot.GetNumber("LongestStreak"),
                (int)nativeSnapshot.GetNumber("ToDoCompleted"),
                achievementsUnlocked,
                achievementsTotal,
                out snapshot);
        }

        public static bool TryCreate(
            float totalFocusSeconds,
            int todaySessions,
            int currentStreak,
            int longestStreak,
            int taskChecks,
            int? achievementsUnlocked,
            int? achievementsTotal,
            out StatisticsPulseSnapshot snapshot)
        {
            snapshot = null;
            // NaN, infinite or negative focus time fails the whole snapshot, rather than being
            // clamped like the counts below.
            if (float.IsNaN(totalFocusSeconds) ||
                float.IsInfinity(totalFocusSeconds) ||
                totalFocusSeconds < 0f)
            {
                return false;
            }

            // Example: 3725 seconds floor to 62 minutes, formatted below as "1h 02m". The minutes
            // part is always padded to two digits; the hours part is not.
            int minutes = (int)Math.Floor(totalFocusSeconds / 60f);
            // Both counts must be present for a numeric label; if either is missing, the label
            // asks the user to refresh instead.
            string achievementsLabel = achievementsUnlocked.HasValue && achievementsTotal.HasValue
                ? $"{Math.Max(0, achievementsUnlocked.Value)} / {Math.Max(0, achievementsTotal.Value)}"
                : "Press Refresh to count";

            snapshot = new StatisticsPulseSnapshot(
                $"{minutes / 60}h {minutes % 60:00}m",
                Math.Max(0, todaySessions),
                Math.Max(0, currentStreak),
                Math.Max(0, longestStreak),
                Math.Max(0, taskChecks),
                achievementsLabel);
            return true;
        }
    }
}
