using System;
using System.Collections.Generic;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>Finds the open stretch a new duration row extends.</summary>
    internal static class WorkRelaxLedgerCoalescingPolicy
    {
        /// <summary>
        /// Only time rows (Pomodoro time, activity time, time in app) form stretches. Counts and
        /// observations stay one row each: mood check-ins are deduplicated by their own EventId.
        /// The newest row of the same metric, mode, source and family decides: it is extended when
        /// it ended at most gapTicks before the incoming row and no correction targets it;
        /// otherwise -1.
        /// </summary>
        internal static int FindMergeIndex(
            List<WorkRelaxLedgerEvent> rows,
            WorkRelaxLedgerEvent incoming,
            Func<string, bool> isTargetedByCorrection,
            long gapTicks)
        {
            if (!IsTimeFamily(incoming.MetricFamily)) return -1;
            for (int index = rows.Count - 1; index >= 0; index--)
            {
                WorkRelaxLedgerEvent row = rows[index];
                if (!String.Equals(row.MetricKey, incoming.MetricKey, StringComparison.Ordinal)
                    || !String.Equals(row.Mode, incoming.Mode, StringComparison.Ordinal)
                    || !String.Equals(row.Source, incoming.Source, StringComparison.Ordinal)
                    || !String.Equals(row.MetricFamily, incoming.MetricFamily, StringComparison.Ordinal))
                {
                    continue;
                }
                long gap = incoming.UtcTicks - row.UtcTicks;
                return gap >= 0 && gap <= gapTicks && !isTargetedByCorrection(row.EventId) ? index : -1;
            }
            return -1;
        }

        private static bool IsTimeFamily(string family)
        {
            return family == WorkRelaxMetricFamily.PomodoroDuration.ToString()
                || family == WorkRelaxMetricFamily.ActivityDuration.ToString()
                || family == WorkRelaxMetricFamily.SecondsPlayed.ToString();
        }
    }

    internal static class WorkRelaxLedgerCompactionPolicy
    {
        /// <summary>
        /// Rows older than retentionDays are folded into one row per UTC day, metric, family, mode
        /// and source, keeping the first row's id and the latest timestamp, so totals do not
        /// change. Rows a correction targets, and mood and achievement observations (whose ids
        /// and timestamps are the observations themselves), are kept as they are. Order follows
        /// the first row of each group.
        /// </summary>
        internal static List<WorkRelaxLedgerEvent> Compact(
            List<WorkRelaxLedgerEvent> events,
            HashSet<string> targetedIds,
            long nowUtcTicks,
            int retentionDays)
        {
            long cutoff = nowUtcTicks - retentionDays * TimeSpan.TicksPerDay;
            var result = new List<WorkRelaxLedgerEvent>(events.Count);
            var daily = new Dictionary<string, WorkRelaxLedgerEvent>(StringComparer.Ordinal);
            foreach (WorkRelaxLedgerEvent item in events)
            {
                if (item.UtcTicks >= cutoff
                    || targetedIds.Contains(item.EventId)
                    || item.MetricFamily == WorkRelaxMetricFamily.Mood.ToString()
                    || item.MetricFamily == WorkRelaxMetricFamily.AchievementObservation.ToString())
                {
                    result.Add(item);
                    continue;
                }
                string key = WorkRelaxLedgerCompactionSchedulePolicy.UtcDay(item.UtcTicks) + "\n" + item.MetricKey
                    + "\n" + item.MetricFamily + "\n" + item.Mode + "\n" + item.Source;
                if (daily.TryGetValue(key, out WorkRelaxLedgerEvent row))
                {
                    row.Amount += item.Amount;
                    row.UtcTicks = Math.Max(row.UtcTicks, item.UtcTicks);
                    continue;
                }
                row = item.Clone();
                daily.Add(key, row);
                result.Add(row);
            }
            return result;
        }
    }

    internal static class WorkRelaxLedgerCompactionSchedulePolicy
    {
        internal static long UtcDay(long utcTicks) => utcTicks / TimeSpan.TicksPerDay;

        /// <summary>Compaction runs once per UTC day.</summary>
        internal static bool IsDue(long lastCompactionUtcDay, long nowUtcTicks) => UtcDay(nowUtcTicks) != lastCompactionUtcDay;
    }
}
