/*
 * Holds mood and achievement observation values and aggregates mood observations into frequency
 * tables. GalsaViaMoodStats counts feels over all observations, over the calendar month of a
 * reference time, and per day and feel over that reference year. The month and year tests read
 * each tick value as UTC and compare its calendar parts with those of referenceUtc.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>Original side and stamp required for overview credit without inferring a renamed mode.</summary>
    internal readonly struct GalsaViaMoodObservation
    {
        /// <summary>
        /// Stores the feel, tick stamp and attribution mode exactly as given, without validating
        /// them.
        /// </summary>
        internal GalsaViaMoodObservation(int feel, long utcTicks, WorkRelaxAttributionMode mode)
        {
            Feel = feel;
            UtcTicks = utcTicks;
            Mode = mode;
        }

        internal int Feel { get; }
        internal long UtcTicks { get; }
        internal WorkRelaxAttributionMode Mode { get; }
    }


    /// <summary>One native mood value with its UTC timestamp.</summary>
    internal readonly struct NativeMoodObservation
    {
        internal NativeMoodObservation(int feel, long utcTicks)
        {
            Feel = feel;
            UtcTicks = utcTicks;
        }

        internal int Feel { get; }
        internal long UtcTicks { get; }
    }

    /// <summary>One native achievement key and whether it is unlocked.</summary>
    internal readonly struct NativeAchievementObservation
    {
        internal NativeAchievementObservation(string key, bool unlocked)
        {
            Key = key ?? string.Empty;
            Unlocked = unlocked;
        }

        internal string Key { get; }
        internal bool Unlocked { get; }
    }

    /// <summary>Bounded whole-save achievement numerator and denominator.</summary>
    internal readonly struct NativeAchievementSummary
    {
        internal NativeAchievementSummary(int unlocked, int total)
        {
            // Negative counts become zero and the total is raised to at least the unlocked count;
            // for example, (5, 3) gives 5 of 5 and (-2, 4) gives 0 of 4.
            Unlocked = Math.Max(0, unlocked);
            Total = Math.Max(Unlocked, total);
        }

        internal int Unlocked { get; }
        internal int Total { get; }
    }

    /// <summary>Read-only lifetime/current-month/current-year frequencies for native final moods.</summary>
    internal sealed class GalsaViaMoodStats
    {
        internal GalsaViaMoodStats(IEnumerable<GalsaViaMoodObservation> observations, DateTime referenceUtc)
        {
            // The observations are materialized once, so a null sequence throws here and a lazy
            // source is enumerated only once.
            GalsaViaMoodObservation[] items = observations.ToArray();
            Total = items.Length;
            OverviewCounts = CountFeels(items);
            // With no observations, every table is empty and the reference time is never examined.
            if (items.Length == 0)
            {
                MonthCounts = CountFeels(items);
                YearDailyCounts = new ReadOnlyDictionary<string, int>(new Dictionary<string, int>());
                return;
            }

            MonthCounts = CountFeels(items.Where(item =>
            {
                DateTime utc = new DateTime(item.UtcTicks, DateTimeKind.Utc);
                return utc.Year == referenceUtc.Year && utc.Month == referenceUtc.Month;
            }));
            // Keys join the yyyy-MM-dd UTC date and the feel with a vertical bar, so each key
            // counts one feel on one day.
            YearDailyCounts = new ReadOnlyDictionary<string, int>(items
                .Where(item => new DateTime(item.UtcTicks, DateTimeKind.Utc).Year == referenceUtc.Year)
                .GroupBy(item => new DateTime(item.UtcTicks, DateTimeKind.Utc).ToString("yyyy-MM-dd") + "|" + item.Feel.ToString())
                .ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal));
        }

        internal int Total { get; }
        internal IReadOnlyDictionary<int, int> OverviewCounts { get; }
        internal IReadOnlyDictionary<int, int> MonthCounts { get; }
        internal IReadOnlyDictionary<string, int> YearDailyCounts { get; }

        private static IReadOnlyDictionary<int, int> CountFeels(IEnumerable<GalsaViaMoodObservation> items)
        {
            var result = new Dictionary<int, int>();
            foreach (GalsaViaMoodObservation item in items)
            {
                // Each distinct feel gets one entry counting its occurrences; feels never seen
                // have no key.
                result[item.Feel] = result.TryGetValue(item.Feel, out int count) ? count + 1 : 1;
            }

            return new ReadOnlyDictionary<int, int>(result);
        }
    }
}
