using System;
using System.Collections.Generic;
using System.Linq;

namespace GalsaVia.QoLTweaks.Core
{
    internal static class WorkRelaxObservationDeltaPolicy
    {
        /// <summary>Seconds and minutes smaller than this are float noise, not movement.</summary>
        internal const double FloatTolerance = 0.0001;
        private const string WeekdayPrefix = "FocusSessionsPerDay[";

        /// <summary>
        /// The positive movement of every additive catalog metric and weekday bucket between two
        /// snapshots, in catalog order. A task-check observation gives TaskCheck rows only; a
        /// focus observation gives every other family.
        /// </summary>
        internal static IReadOnlyList<ObservedNativeMetricDelta> SelectPositive(
            NativeStatisticsSnapshot before,
            NativeStatisticsSnapshot after,
            WorkRelaxObservationKind kind)
        {
            var result = new List<ObservedNativeMetricDelta>();
            int[] beforeDays = before.FocusSessionsPerDay, afterDays = after.FocusSessionsPerDay;
            foreach (WorkRelaxMetricDefinition metric in WorkRelaxMetricCatalog.NativeMetrics.Concat(WorkRelaxMetricCatalog.WeekdayBucketMetrics))
            {
                if (!metric.IsAdditive || (metric.Family == WorkRelaxMetricFamily.TaskCheck) != (kind == WorkRelaxObservationKind.CompletedTaskCheck))
                {
                    continue;
                }
                double delta = metric.Key.StartsWith(WeekdayPrefix, StringComparison.Ordinal)
                    ? WeekdayDelta(metric.Key, beforeDays, afterDays)
                    : after.GetNumber(metric.Key) - before.GetNumber(metric.Key);
                if (delta > (metric.UsesFloatingTolerance ? FloatTolerance : 0d))
                {
                    result.Add(new ObservedNativeMetricDelta(metric, delta));
                }
            }
            return result;
        }

        private static double WeekdayDelta(string key, int[] before, int[] after)
        {
            int index = int.Parse(key.Substring(WeekdayPrefix.Length).TrimEnd(']'));
            return after[index] - before[index];
        }
    }

    /// <summary>
    /// A delta already written to the ledger, waiting for the next reconciliation. Reconciliation
    /// matches by key alone, so the family is not kept.
    /// </summary>
    internal readonly struct AttributedMetricDelta
    {
        internal AttributedMetricDelta(string metricKey, WorkRelaxMetricFamily family, double amount)
        {
            MetricKey = metricKey;
            Amount = amount;
        }

        internal string MetricKey { get; }
        internal double Amount { get; }
    }

    /// <summary>The game's day, week and month counters, which mark its counter resets.</summary>
    internal readonly struct NativeEpochMarkers
    {
        internal NativeEpochMarkers(int dayOfYear, int currentWeek, int currentMonth)
        {
            DayOfYear = dayOfYear;
            CurrentWeek = currentWeek;
            CurrentMonth = currentMonth;
        }

        internal int DayOfYear { get; }
        internal int CurrentWeek { get; }
        internal int CurrentMonth { get; }
    }

    internal enum ReconciliationKind
    {
        /// <summary>Native growth is covered by attributed deltas, or there is none.</summary>
        None,
        UnclassifiedAdjustment,
        EpochReset
    }

    internal readonly struct ReconciliationDecision
    {
        internal ReconciliationDecision(string metricKey, double amount, ReconciliationKind kind)
        {
            MetricKey = metricKey;
            Amount = amount;
            Kind = kind;
        }

        internal string MetricKey { get; }
        internal double Amount { get; }
        internal ReconciliationKind Kind { get; }
    }

    internal static class WorkRelaxReconciliationPolicy
    {
        /// <summary>
        /// Native growth of one metric since the last reconciliation, less what the pending deltas
        /// of that key already attributed, becomes an Unclassified adjustment. When a Day, Week or
        /// Month counter dropped while its epoch marker changed, the game reset it: everything it
        /// counts now is new, so the uncovered part of the current value is an EpochReset. A drop
        /// without an epoch change, or growth the pending deltas cover, gives None.
        /// </summary>
        internal static ReconciliationDecision Reconcile(
            string metricKey,
            double previousValue,
            double currentValue,
            IReadOnlyList<AttributedMetricDelta> pending,
            NativeEpochMarkers previousEpoch,
            NativeEpochMarkers currentEpoch)
        {
            WorkRelaxMetricDefinition metric = WorkRelaxMetricCatalog.Get(metricKey);
            double tolerance = metric.UsesFloatingTolerance ? WorkRelaxObservationDeltaPolicy.FloatTolerance : 0d;
            double attributed = pending
                .Where(item => String.Equals(item.MetricKey, metricKey, StringComparison.Ordinal))
                .Sum(item => item.Amount);
            bool reset = currentValue < previousValue && EpochChanged(metric.EpochScope, previousEpoch, currentEpoch);
            double uncovered = (reset ? currentValue : currentValue - previousValue) - attributed;
            if (uncovered <= tolerance)
            {
                return new ReconciliationDecision(metricKey, 0d, ReconciliationKind.None);
            }
            return new ReconciliationDecision(
                metricKey,
                uncovered,
                reset ? ReconciliationKind.EpochReset : ReconciliationKind.UnclassifiedAdjustment);
        }

        private static bool EpochChanged(WorkRelaxEpochScope scope, NativeEpochMarkers previous, NativeEpochMarkers current)
        {
            switch (scope)
            {
                case WorkRelaxEpochScope.Day: return previous.DayOfYear != current.DayOfYear;
                case WorkRelaxEpochScope.Week: return previous.CurrentWeek != current.CurrentWeek;
                case WorkRelaxEpochScope.Month: return previous.CurrentMonth != current.CurrentMonth;
                default: return false;
            }
        }
    }
}
