/*
 * Holds a profile's serializable record of native statistics baselines, primary movement rows and
 * separate correction rows, together with the rules for scheduling saves. Rows enter through
 * AppendEvent, which may extend an existing stretch through the coalescing policy. They can also
 * enter through AppendReconciliationEvent, which first tries to fold movement into a same-day
 * reconciliation row and otherwise falls back to AppendEvent. Corrections live in their own list,
 * and the merge, strip and compaction methods first collect the ids that corrections target and
 * then check or pass on that set. CoalesceHistory, StripDerivedRows and CompactHistory rewrite the
 * stored rows and return how many disappeared. NormalizeAfterDeserialize replaces null members
 * after loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Collections.ObjectModel;

namespace GalsaVia.QoLTweaks.Core;

/// <summary>
/// In-memory representation of the data-contract ledger read and written by the plugin.
/// </summary>
[DataContract]
internal sealed class WorkRelaxLedger
{
    /// <summary>
    /// Marks reconciliation rows. AppendReconciliationEvent accepts only rows with this exact
    /// Source, compared ordinally, and only merges into rows that carry it.
    /// </summary>
    public const string ReconciliationSource = "Native reconciliation";

    /// <summary>
    /// The Name and Order values fix the serialized layout, so renaming a Name stops previously
    /// written ledgers from filling that member.
    /// </summary>
    [DataMember(Name = "schema", Order = 1, IsRequired = true)]
    public int SchemaVersion { get; set; } = 1;
    [DataMember(Name = "profile", Order = 2, IsRequired = true)]
    public string ProfileKey { get; set; } = String.Empty;
    [DataMember(Name = "mode", Order = 3)]
    public string LastMode { get; set; } = "Work";
    [DataMember(Name = "baseline", Order = 4)]
    public WorkRelaxLedgerStatistics Baseline { get; set; } = new WorkRelaxLedgerStatistics();
    [DataMember(Name = "reconciled", Order = 5)]
    public WorkRelaxLedgerStatistics LastReconciled { get; set; } = new WorkRelaxLedgerStatistics();
    /// <summary>
    /// Order 8 places recovery after events and corrections (Orders 6 and 7) in the written form,
    /// even though it is declared earlier.
    /// </summary>
    [DataMember(Name = "recovery", Order = 8)]
    public WorkRelaxLedgerRecovery Recovery { get; set; } = new WorkRelaxLedgerRecovery();
    /// <summary>
    /// The backing lists are private, so rows change only through the append and rewrite methods,
    /// while the public views hand out clones.
    /// </summary>
    private List<WorkRelaxLedgerEvent> _events = new List<WorkRelaxLedgerEvent>();
    private List<WorkRelaxLedgerEvent> _corrections = new List<WorkRelaxLedgerEvent>();

    /// <summary>
    /// This private property gives the serializer access to the list; the setter turns a missing or
    /// null list into an empty one.
    /// </summary>
    [DataMember(Name = "events", Order = 6)]
    private List<WorkRelaxLedgerEvent> SerializedEvents
    {
        get => _events;
        set => _events = value ?? new List<WorkRelaxLedgerEvent>();
    }

    [DataMember(Name = "corrections", Order = 7)]
    private List<WorkRelaxLedgerEvent> SerializedCorrections
    {
        get => _corrections;
        set => _corrections = value ?? new List<WorkRelaxLedgerEvent>();
    }

    /// <summary>
    /// Builds a new list of cloned rows on every access, so callers can edit what they get without
    /// touching the ledger; each read allocates.
    /// </summary>
    public IReadOnlyList<WorkRelaxLedgerEvent> Events => new ReadOnlyCollection<WorkRelaxLedgerEvent>(
        _events.Select(ledgerEvent => ledgerEvent.Clone()).ToList());
    public IReadOnlyList<WorkRelaxLedgerEvent> Corrections => new ReadOnlyCollection<WorkRelaxLedgerEvent>(
        _corrections.Select(correction => correction.Clone()).ToList());

    public static WorkRelaxLedger Create(string profileKey, NativeStatisticsSnapshot baseline, WorkRelaxMode mode)
    {
        if (baseline is null)
        {
            throw new ArgumentNullException(nameof(baseline));
        }
        // Baseline and LastReconciled start from the same numbers. LastReconciled gets its own
        // clone so that later updates to one do not alter the other.
        WorkRelaxLedgerStatistics statistics = WorkRelaxLedgerStatistics.FromNativeSnapshot(baseline);
        return new WorkRelaxLedger
        {
            SchemaVersion = 1,
            ProfileKey = profileKey ?? throw new ArgumentNullException(nameof(profileKey)),
            LastMode = mode == WorkRelaxMode.Relax ? "Relax" : "Work",
            Baseline = statistics,
            LastReconciled = statistics.Clone()
        };
    }

    /// <summary>
    /// Appends a primary event, extending an open stretch where the coalescing policy
    /// finds one within ten minutes.
    /// </summary>
    public void AppendEvent(WorkRelaxLedgerEvent ledgerEvent)
    {
        if (ledgerEvent is null)
        {
            throw new ArgumentNullException(nameof(ledgerEvent));
        }
        // A row with a target is a correction and belongs in AppendCorrection; primary rows must
        // leave the target empty.
        if (!String.IsNullOrEmpty(ledgerEvent.TargetEventId))
        {
            throw new ArgumentException("A primary event cannot target another event.", nameof(ledgerEvent));
        }

        // The policy receives the stored rows, the new row, a check for corrected ids and a
        // ten-minute gap in ticks. It returns a negative index when no stored row can absorb the
        // new amount.
        int mergeIndex = WorkRelaxLedgerCoalescingPolicy.FindMergeIndex(
            _events,
            ledgerEvent,
            IsTargetedByCorrection,
            10L * TimeSpan.TicksPerMinute);
        if (mergeIndex >= 0)
        {
            JoinStretch(_events, mergeIndex, ledgerEvent);
            return;
        }
        // The row is stored as a clone, so the caller keeps no reference into the ledger.
        _events.Add(ledgerEvent.Clone());
    }

    /// <summary>
    /// Adds the incoming amount to the row at index and sets that row's timestamp to the incoming
    /// one. It then moves the row to the end, so list order follows the latest activity. Example:
    /// rows A(t=0, amount 2) and B(t=5, amount 1), with an incoming row for A at t=8 and amount 3,
    /// end as B followed by A(t=8, amount 5).
    /// </summary>
    private static void JoinStretch(
        List<WorkRelaxLedgerEvent> events,
        int index,
        WorkRelaxLedgerEvent incoming)
    {
        WorkRelaxLedgerEvent target = events[index];
        target.Amount += incoming.Amount;
        target.UtcTicks = incoming.UtcTicks;
        if (index != events.Count - 1)
        {
            events.RemoveAt(index);
            events.Add(target);
        }
    }

    /// <summary>
    /// Merges contiguous stretches across the whole history.
    /// Corrected rows are never joined, so edit history stays auditable.
    /// </summary>
    public int CoalesceHistory(long gapTicks =
        10L * TimeSpan.TicksPerMinute)
    {
        // Collects the ids that corrections target, compared ordinally; the policy treats rows
        // with these ids as corrected.
        var corrected = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        foreach (WorkRelaxLedgerEvent correction in _corrections)
        {
            if (!String.IsNullOrEmpty(correction.TargetEventId)) corrected.Add(correction.TargetEventId);
        }
        // Offline catch-up arrives after foreground rows. Combine each contiguous stretch
        // irrespective of append order, but still join only one metric/mode/source group.
        var merged = new List<WorkRelaxLedgerEvent>(_events.Count);
        // Sorting by time lets a catch-up row appended late join the stretch it belongs to in
        // time. LINQ OrderBy is stable, so rows with equal timestamps keep their stored order.
        foreach (WorkRelaxLedgerEvent ledgerEvent in _events.OrderBy(ledgerEvent => ledgerEvent.UtcTicks))
        {
            int mergeIndex = WorkRelaxLedgerCoalescingPolicy.FindMergeIndex(
                merged,
                ledgerEvent,
                corrected.Contains,
                gapTicks);
            if (mergeIndex >= 0)
            {
                JoinStretch(merged, mergeIndex, ledgerEvent);
            }
            else
            {
                // Rows move into the new list without cloning because the old list is dropped
                // afterwards.
                merged.Add(ledgerEvent);
            }
        }
        // The count of rows absorbed by joins is the difference in length. _events is replaced
        // only after the full pass, so an exception thrown midway leaves the history unchanged.
        int removed = _events.Count - merged.Count;
        _events = merged;
        return removed;
    }

    /// <summary>
    /// Removes rows of derived metrics, whose values follow from their source metrics.
    /// Rows targeted by a correction are kept.
    /// </summary>
    public int StripDerivedRows()
    {
        var targeted = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        foreach (WorkRelaxLedgerEvent correction in _corrections)
        {
            if (!String.IsNullOrEmpty(correction.TargetEventId)) targeted.Add(correction.TargetEventId);
        }
        // Removes rows whose key the catalog marks as derived, such as TodaySessionCount, which is
        // derived from TotalSessionCount. Null keys, unlisted keys and prefixed Mood or
        // Achievement keys are never derived, so those rows stay. Returns the number of rows
        // removed.
        return _events.RemoveAll(item =>
            WorkRelaxMetricCatalog.IsDerived(item.MetricKey) && !targeted.Contains(item.EventId));
    }

    /// <summary>
    /// Folds reconciliation movement into the same day's row for that metric and mode.
    /// A row targeted by a correction is never extended.
    /// </summary>
    public void AppendReconciliationEvent(WorkRelaxLedgerEvent ledgerEvent)
    {
        if (ledgerEvent is null) throw new ArgumentNullException(nameof(ledgerEvent));
        if (!String.Equals(ledgerEvent.Source, ReconciliationSource, StringComparison.Ordinal))
        {
            throw new ArgumentException("Only reconciliation rows merge.", nameof(ledgerEvent));
        }
        // Whole-day bucket of the incoming row; only rows in the same bucket can absorb it.
        long day = UtcDay(ledgerEvent.UtcTicks);
        // Scans newest first, so the latest matching reconciliation row is the one that decides.
        for (int index = _events.Count - 1; index >= 0; index--)
        {
            WorkRelaxLedgerEvent item = _events[index];
            if (String.Equals(item.Source, ReconciliationSource, StringComparison.Ordinal)
                && String.Equals(item.MetricKey, ledgerEvent.MetricKey, StringComparison.Ordinal)
                && String.Equals(item.Mode, ledgerEvent.Mode, StringComparison.Ordinal)
                && UtcDay(item.UtcTicks) == day)
            {
                // If a correction targets the matching row, the search stops and the movement
                // becomes a separate row instead of changing the corrected one.
                if (IsTargetedByCorrection(item.EventId))
                {
                    break;
                }
                item.Amount += ledgerEvent.Amount;
                // Max keeps the row's time from moving backwards when an older reconciliation
                // arrives after a newer one.
                item.UtcTicks = Math.Max(item.UtcTicks, ledgerEvent.UtcTicks);
                return;
            }
        }
        // With no usable same-day row, the row takes the primary path and may still join a nearby
        // stretch under the ten-minute gap.
        AppendEvent(ledgerEvent);
    }

    /// <summary>
    /// Hands the rows, the corrected ids, the current time and a retention window (two days unless
    /// given) to the compaction policy. It adopts the list the policy returns and reports how many
    /// rows fewer there are.
    /// </summary>
    public int CompactHistory(long nowUtcTicks, int retentionDays = 2)
    {
        var targeted = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        foreach (WorkRelaxLedgerEvent correction in _corrections)
        {
            if (!String.IsNullOrEmpty(correction.TargetEventId)) targeted.Add(correction.TargetEventId);
        }
        int original = _events.Count;
        _events = WorkRelaxLedgerCompactionPolicy.Compact(_events, targeted, nowUtcTicks, retentionDays);
        return original - _events.Count;
    }

    /// <summary>
    /// Makes a deep copy: statistics, recovery fields and every row and correction are duplicated,
    /// so merges or edits on the clone do not reach this ledger.
    /// </summary>
    public WorkRelaxLedger Clone()
    {
        return new WorkRelaxLedger
        {
            SchemaVersion = SchemaVersion,
            ProfileKey = ProfileKey,
            LastMode = LastMode,
            Baseline = Baseline.Clone(),
            LastReconciled = LastReconciled.Clone(),
            Recovery = new WorkRelaxLedgerRecovery
            {
                LastSuccessfulSaveUtcTicks = Recovery.LastSuccessfulSaveUtcTicks,
                RecoveryCount = Recovery.RecoveryCount,
                MoodBaselineInitialized = Recovery.MoodBaselineInitialized,
                AchievementBaselineInitialized = Recovery.AchievementBaselineInitialized
            },
            _events = _events.Select(item => item.Clone()).ToList(),
            _corrections = _corrections.Select(item => item.Clone()).ToList()
        };
    }

    /// <summary>
    /// Makes a linear ordinal scan over the corrections; it runs once per candidate row, so its
    /// cost grows with the number of corrections.
    /// </summary>
    private bool IsTargetedByCorrection(string eventId)
    {
        foreach (WorkRelaxLedgerEvent correction in _corrections)
        {
            if (String.Equals(correction.TargetEventId, eventId, StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Integer division by TicksPerDay (864,000,000,000). For example, ticks 864,000,000,001 and
    /// 1,727,999,999,999 both fall on day 1.
    /// </summary>
    private static long UtcDay(long utcTicks) => utcTicks / TimeSpan.TicksPerDay;

    /// <summary>
    /// Corrections are stored separately so an edit can be distinguished from the original
    /// native delta when reconcilers recompute or append native movement.
    /// </summary>
    public void AppendCorrection(WorkRelaxLedgerEvent correction)
    {
        if (correction is null)
        {
            throw new ArgumentNullException(nameof(correction));
        }
        // A target may name an event or another correction; this method checks only that a target
        // is present.
        if (String.IsNullOrWhiteSpace(correction.TargetEventId))
        {
            throw new ArgumentException("A correction must target an existing event or correction.", nameof(correction));
        }

        // Corrections are appended without any coalescing, so every edit remains its own row.
        _corrections.Add(correction.Clone());
    }

    /// <summary>
    /// Members can be null after deserialization, because data contract deserialization does not
    /// run constructors or field initializers. Call this after reading a ledger and before using
    /// it.
    /// </summary>
    internal void NormalizeAfterDeserialize()
    {
        if (_events is null) _events = new List<WorkRelaxLedgerEvent>();
        if (_corrections is null) _corrections = new List<WorkRelaxLedgerEvent>();
        if (Baseline is null) Baseline = new WorkRelaxLedgerStatistics();
        if (LastReconciled is null) LastReconciled = new WorkRelaxLedgerStatistics();
        if (Recovery is null) Recovery = new WorkRelaxLedgerRecovery();
    }
}

/// <summary>Native statistics: named numbers and the per-weekday session counts.</summary>
[DataContract]
internal sealed class WorkRelaxLedgerStatistics
{
    [DataMember(Name = "numbers", Order = 1)]
    public List<WorkRelaxLedgerMetric> Numbers { get; set; } = new List<WorkRelaxLedgerMetric>();

    /// <summary>
    /// Seven weekday slots, matching the catalog's FocusSessionsPerDay[0] to [6] bucket metrics.
    /// </summary>
    [DataMember(Name = "weekdays", Order = 2)]
    public int[] FocusSessionsPerDay { get; set; } = new int[7];

    public static WorkRelaxLedgerStatistics FromNativeSnapshot(NativeStatisticsSnapshot snapshot)
    {
        var result = new WorkRelaxLedgerStatistics
        {
            FocusSessionsPerDay = snapshot.FocusSessionsPerDay
        };
        // Every snapshot field except the weekday array becomes a key/value entry, in the order
        // the snapshot lists its fields.
        foreach (string name in NativeStatisticsSnapshot.FieldNames.Where(name => name != nameof(NativeStatisticsSnapshot.FocusSessionsPerDay)))
        {
            result.Numbers.Add(new WorkRelaxLedgerMetric
            {
                Key = name,
                Value = snapshot.GetNumber(name)
            });
        }
        return result;
    }

    public WorkRelaxLedgerStatistics Clone()
    {
        return new WorkRelaxLedgerStatistics
        {
            Numbers = Numbers
                .Select(metric => new WorkRelaxLedgerMetric { Key = metric.Key, Value = metric.Value })
                .ToList(),
            FocusSessionsPerDay = (int[])FocusSessionsPerDay.Clone()
        };
    }
}

[DataContract]
internal sealed class WorkRelaxLedgerMetric
{
    [DataMember(Name = "key", Order = 1)]
    public string Key { get; set; } = String.Empty;

    [DataMember(Name = "value", Order = 2)]
    public double Value { get; set; }
}

[DataContract]
internal sealed class WorkRelaxLedgerEvent
{
    [DataMember(Name = "id", Order = 1)]
    public string EventId { get; set; } = String.Empty;

    [DataMember(Name = "utc", Order = 2)]
    public long UtcTicks { get; set; }

    [DataMember(Name = "family", Order = 3)]
    public string MetricFamily { get; set; } = String.Empty;

    [DataMember(Name = "metric", Order = 4)]
    public string MetricKey { get; set; } = String.Empty;

    [DataMember(Name = "amount", Order = 5)]
    public double Amount { get; set; }

    [DataMember(Name = "mode", Order = 6)]
    public string Mode { get; set; } = String.Empty;

    [DataMember(Name = "source", Order = 7)]
    public string Source { get; set; } = String.Empty;

    /// <summary>
    /// EmitDefaultValue=false leaves null optional ids out of the written form; a missing value
    /// reads back as null.
    /// </summary>
    [DataMember(Name = "target", Order = 8, EmitDefaultValue = false)]
    public string? TargetEventId { get; set; }

    [DataMember(Name = "correlation", Order = 9, EmitDefaultValue = false)]
    public string? CorrelationId { get; set; }

    [DataMember(Name = "batch", Order = 10, EmitDefaultValue = false)]
    public string? BatchId { get; set; }

    [DataMember(Name = "targetBatch", Order = 11, EmitDefaultValue = false)]
    public string? TargetBatchId { get; set; }

    internal WorkRelaxLedgerEvent Clone()
    {
        return new WorkRelaxLedgerEvent
        {
            EventId = EventId,
            UtcTicks = UtcTicks,
            MetricFamily = MetricFamily,
            MetricKey = MetricKey,
            Amount = Amount,
            Mode = Mode,
            Source = Source,
            TargetEventId = TargetEventId,
            CorrelationId = CorrelationId,
            BatchId = BatchId,
            TargetBatchId = TargetBatchId
        };
    }
}

[DataContract]
internal sealed class WorkRelaxLedgerRecovery
{
    [DataMember(Name = "savedUtc", Order = 1)]
    public long LastSuccessfulSaveUtcTicks { get; set; }
    [DataMember(Name = "recoveries", Order = 2)]
    public int RecoveryCount { get; set; }
    [DataMember(Name = "moodBaseline", Order = 3)]
    public bool MoodBaselineInitialized { get; set; }
    [DataMember(Name = "achievementBaseline", Order = 4)]
    public bool AchievementBaselineInitialized { get; set; }
}

/// <summary>
/// Pure scheduling rules for the save. Routine writes are coarse; a prompt request
/// writes one second after the ledger became dirty.
/// </summary>
internal static class WorkRelaxLedgerSavePolicy
{
    /// <summary>
    /// Five minutes in ticks between routine writes.
    /// </summary>
    internal const long RoutineIntervalTicks = 5L * TimeSpan.TicksPerMinute;
    internal const long PromptDelayTicks = 1L * TimeSpan.TicksPerSecond;

    /// <summary>
    /// Decides whether a save should start now. Nothing is due while the ledger is clean, while a
    /// write is running, or before the clock has passed the dirty stamp. Example: dirty at 0 s with
    /// prompt set and now at 1.5 s gives true. Without prompt, a last write 3 minutes ago gives
    /// false and one 5 minutes ago gives true.
    /// </summary>
    internal static bool IsDue(
        bool dirty,
        bool prompt,
        long dirtySinceTicks,
        long lastWriteTicks,
        long nowTicks,
        bool writeInFlight)
    {
        if (!dirty || writeInFlight || nowTicks <= dirtySinceTicks)
        {
            return false;
        }
        if (prompt && nowTicks - dirtySinceTicks >= PromptDelayTicks)
        {
            return true;
        }
        // A last write stamped in the future is not trusted; the write is treated as due.
        return lastWriteTicks > nowTicks || nowTicks - lastWriteTicks >= RoutineIntervalTicks;
    }
}
