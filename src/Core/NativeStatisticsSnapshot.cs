/*
 * Builds an immutable copy of the player's Habit Hub statistics from a caller-supplied dictionary
 * of numbers and a separate list of seven weekday session counts. TryCreate checks every listed
 * field, clamps counts at zero, and rejects non-finite values and negative non-count values. On
 * failure it returns a reason string instead of throwing. A snapshot holds only the listed fields
 * in a read-only dictionary plus its own weekday array. GetNumber and TryGetNumber read that
 * dictionary, and FocusSessionsPerDay hands out a new copy on each call.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// One coherent copy of the player's own Habit Hub records, read once and then
    /// handed by reference. Nothing here writes to the game's save.
    /// </summary>
    internal sealed class NativeStatisticsSnapshot
    {
        // The native fields copied into a snapshot.
        private static readonly ReadOnlyCollection<string> NativeFieldNames = Array.AsReadOnly(new[]
        {
            "TotalSessionCount",
            "TodaySessionCount",
            "WeekFocusCount",
            "MonthFocusCount",
            "TodayFocusDuration",
            "WeekFocusDuration",
            "MonthFocusDuration",
            "AverageDailyFocus",
            "TotalDayOfFocus",
            "CurrentStreak",
            "FocusSessionsPerDay",
            "SyncedFocus",
            "DailyMaxFocus",
            "DayOfYear",
            "CurrentWeek",
            "CurrentMonth",
            "ArtFocusCount",
            "ConnectFocusCount",
            "EatFocusCount",
            "ExerciseFocusCount",
            "ListenFocusCount",
            "MeditateFocusCount",
            "ReadFocusCount",
            "WriteFocusCount",
            "ChoreFocusCount",
            "PlayFocusCount",
            "ArtFocusDuration",
            "ConnectFocusDuration",
            "EatFocusDuration",
            "ExerciseFocusDuration",
            "ListenFocusDuration",
            "MeditateFocusDuration",
            "ReadFocusDuration",
            "WriteFocusDuration",
            "ChoreFocusDuration",
            "PlayFocusDuration",
            "TotalFocusDuration",
            "TotalCompleteSessions",
            "LongestStreak",
            "ToDoCompleted",
            "SecondsPlayed",
        });

        /// <summary>
        /// Negative values in these count fields are clamped to 0. Any listed field not here, such
        /// as AverageDailyFocus or SecondsPlayed, is treated as a duration and must not be
        /// negative.
        /// </summary>
        private static readonly HashSet<string> CountFieldNames = new HashSet<string>(StringComparer.Ordinal)
        {
            "TotalSessionCount", "TodaySessionCount", "WeekFocusCount", "MonthFocusCount",
            "TotalDayOfFocus", "CurrentStreak", "SyncedFocus", "DailyMaxFocus",
            "DayOfYear", "CurrentWeek", "CurrentMonth", "ArtFocusCount", "ConnectFocusCount",
            "EatFocusCount", "ExerciseFocusCount", "ListenFocusCount", "MeditateFocusCount",
            "ReadFocusCount", "WriteFocusCount", "ChoreFocusCount", "PlayFocusCount",
            "TotalCompleteSessions", "LongestStreak", "ToDoCompleted",
        };

        /// <summary>
        /// This name is in the field list but its data arrives through the weekday list, so it is
        /// never a key in the numbers dictionary.
        /// </summary>
        private const string WeekdayFieldName = "FocusSessionsPerDay";
        private readonly IReadOnlyDictionary<string, double> _numbers;
        private readonly int[] _focusSessionsPerDay;

        private NativeStatisticsSnapshot(
            IReadOnlyDictionary<string, double> numbers,
            int[] focusSessionsPerDay)
        {
            _numbers = numbers;
            _focusSessionsPerDay = focusSessionsPerDay;
        }

        public static IReadOnlyList<string> FieldNames { get => NativeFieldNames; }

        /// <summary>
        /// Returns a clone so callers cannot change the snapshot's buckets.
        /// </summary>
        public int[] FocusSessionsPerDay { get => (int[])_focusSessionsPerDay.Clone(); }

        /// <summary>
        /// Throws KeyNotFoundException for a field the snapshot lacks, including
        /// FocusSessionsPerDay; TryGetNumber is the non-throwing form and also returns false for
        /// null.
        /// </summary>
        public double GetNumber(string fieldName)
        {
            double value;
            if (!_numbers.TryGetValue(fieldName, out value))
            {
                throw new KeyNotFoundException("Native statistics field is unavailable: " + fieldName);
            }

            return value;
        }

        public bool TryGetNumber(string fieldName, out double value)
        {
            if (fieldName == null)
            {
                value = 0;
                return false;
            }

            return _numbers.TryGetValue(fieldName, out value);
        }

        /// <summary>
        /// Only the listed fields are copied, so extra keys in numbers are ignored. The first
        /// missing, non-finite or negative duration field stops creation with a reason and a null
        /// snapshot. Example: CurrentStreak -2 is stored as 0, while TodayFocusDuration -1 fails.
        /// </summary>
        public static bool TryCreate(
            IReadOnlyDictionary<string, double> numbers,
            IReadOnlyList<int> focusSessionsPerDay,
            out NativeStatisticsSnapshot snapshot,
            out string reason)
        {
            snapshot = null;
            reason = string.Empty;
            if (numbers == null)
            {
                reason = "Native statistics numbers are unavailable.";
                return false;
            }

            // Exactly seven entries are required; a list of 6 or 8 fails rather than being padded
            // or cut.
            if (focusSessionsPerDay == null || focusSessionsPerDay.Count != 7)
            {
                reason = WeekdayFieldName + " must contain exactly seven weekday buckets.";
                return false;
            }

            var copy = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (string fieldName in NativeFieldNames)
            {
                if (fieldName == WeekdayFieldName)
                {
                    continue;
                }

                double value;
                if (!numbers.TryGetValue(fieldName, out value))
                {
                    reason = "Native statistics field is unavailable: " + fieldName;
                    return false;
                }

                if (double.IsNaN(value) || double.IsInfinity(value))
                {
                    reason = "Native statistics field is not finite: " + fieldName;
                    return false;
                }

                if (CountFieldNames.Contains(fieldName))
                {
                    value = Math.Max(0, value);
                }
                else if (value < 0)
                {
                    // A negative duration is corrupt save data, so it fails closed
                    // instead of being clamped.
                    reason = "Native statistics duration is negative: " + fieldName;
                    return false;
                }

                copy.Add(fieldName, value);
            }

            // Negative buckets are clamped to 0, so [3, -1, ...] becomes [3, 0, ...]; the new
            // array keeps the snapshot independent of the caller's list.
            var weekday = new int[7];
            for (int i = 0; i < weekday.Length; i++)
            {
                weekday[i] = Math.Max(0, focusSessionsPerDay[i]);
            }

            snapshot = new NativeStatisticsSnapshot(
                new ReadOnlyDictionary<string, double>(copy),
                weekday);
            return true;
        }
    }
}
