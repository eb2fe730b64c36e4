/*
 * Splits a native statistics snapshot into four report views (all, work, relax, not yet labelled)
 * and a grouped history, using a ledger of work/relax events and the correction events that
 * re-label them. Build first folds events and corrections into per-metric balances, then caps each
 * metric's share of work and relax at the native value so no view exceeds the game's own total.
 * Corrections form chains: each one names the event or earlier correction it changes, and
 * ResolveEffectiveEvent replays them in time order to find an event's current mode. The history
 * groups resolved events into sessions, and the remaining types are immutable carriers for these
 * results.
 */
namespace GalsaVia.QoLTweaks.Core;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

internal sealed class GalsaViaReportProjection
{
    private GalsaViaReportProjection(GalsaViaReportView all, GalsaViaReportView work, GalsaViaReportView relax, GalsaViaReportView unclassified, IReadOnlyList<GalsaViaReportHistoryItem> history)
    {
        All = all; Work = work; Relax = relax; Unclassified = unclassified; History = history;
    }
    internal GalsaViaReportView All { get; }
    internal GalsaViaReportView Work { get; }
    internal GalsaViaReportView Relax { get; }
    internal GalsaViaReportView Unclassified { get; }
    internal IReadOnlyList<GalsaViaReportHistoryItem> History { get; }
    /// <summary>
    /// Any filter value other than Work, Relax or Unclassified, including All, returns the unsplit
    /// All view.
    /// </summary>
    internal GalsaViaReportView Select(GalsaViaReportFilter filter)
        => filter switch { GalsaViaReportFilter.Work => Work, GalsaViaReportFilter.Relax => Relax, GalsaViaReportFilter.Unclassified => Unclassified, _ => All };
    /// <summary>
    /// Any null collection or snapshot throws ArgumentNullException before work starts. Each
    /// sequence is read once into an array so later passes don't enumerate it again. Without a
    /// referenceUtc, the current UTC time is used, and any given value is converted with
    /// ToUniversalTime.
    /// </summary>
    internal static GalsaViaReportProjection Build(NativeStatisticsSnapshot native, IEnumerable<WorkRelaxLedgerEvent> events, IEnumerable<WorkRelaxLedgerEvent> corrections, IEnumerable<GalsaViaMoodObservation> moods, IEnumerable<GalsaViaAchievementObservation> achievements, NativeAchievementSummary? achievementSummary = null, DateTime? referenceUtc = null)
    {
        if (native == null) throw new ArgumentNullException("native");
        WorkRelaxLedgerEvent[] eventList = (events ?? throw new ArgumentNullException("events")).ToArray(); WorkRelaxLedgerEvent[] correctionList = (corrections ?? throw new ArgumentNullException("corrections")).ToArray();
        GalsaViaMoodObservation[] moodList = (moods ?? throw new ArgumentNullException("moods")).ToArray(); GalsaViaAchievementObservation[] achievementList = (achievements ?? throw new ArgumentNullException("achievements")).ToArray();
        DateTime reference = (referenceUtc ?? DateTime.UtcNow).ToUniversalTime(); var balances = BuildEffectiveBalances(eventList, correctionList);
        var totals = new List<GalsaViaReportMetric>(); var work = new List<GalsaViaReportMetric>(); var relax = new List<GalsaViaReportMetric>(); var unclassified = new List<GalsaViaReportMetric>();
        foreach (var field in NativeStatisticsSnapshot.FieldNames)
        {
            // FocusSessionsPerDay is handled separately: its total is the sum of seven weekday
            // counts, and those counts also become the metric's buckets.
            var definition = WorkRelaxMetricCatalog.Get(field);
            double value = field == "FocusSessionsPerDay" ? native.FocusSessionsPerDay.Sum() : native.GetNumber(field);
            string unit = UnitLabel(definition.Unit);
            IReadOnlyList<double> buckets = field == "FocusSessionsPerDay" ? native.FocusSessionsPerDay.Select(value => (double)value).ToArray() : Array.Empty<double>();
            totals.Add(new GalsaViaReportMetric(field, value, unit, string.Empty, buckets));
            if (field == "FocusSessionsPerDay")
            {
                // Each weekday is split on its own, using the balance stored under that weekday's
                // catalog bucket key rather than under the field name. Work takes up to the day's
                // count, relax takes up to what remains, and the rest is unclassified. For
                // example, a day with 5 sessions and a balance of Work 3, Relax 4 gives w=3,
                // r=min(2,4)=2, u=0.
                double[] w = new double[7], r = new double[7], u = new double[7]; int[] totalsByDay = native.FocusSessionsPerDay;
                for (int i = 0; i < 7; i++) { string bucket = WorkRelaxMetricCatalog.GetWeekdayBucket(i).Key; ModeAllocation allocation = balances.TryGetValue(bucket, out var found) ? found : new ModeAllocation(); w[i] = Math.Min(totalsByDay[i], Math.Max(0, allocation.Work)); r[i] = Math.Min(totalsByDay[i] - w[i], Math.Max(0, allocation.Relax)); u[i] = Math.Max(0, totalsByDay[i] - w[i] - r[i]); }
                work.Add(new GalsaViaReportMetric(field, w.Sum(), unit, "Attributed", w)); relax.Add(new GalsaViaReportMetric(field, r.Sum(), unit, "Attributed", r)); unclassified.Add(new GalsaViaReportMetric(field, u.Sum(), unit, "not labelled yet", u));
            }
            else if (!definition.IsAdditive) { work.Add(new GalsaViaReportMetric(field, value, unit, "whole game, not split", buckets)); relax.Add(new GalsaViaReportMetric(field, value, unit, "whole game, not split", buckets)); unclassified.Add(new GalsaViaReportMetric(field, value, unit, "whole game, not split", buckets)); }
            else
            {
                // Derived metrics are split by replaying recent ledger events of their source key.
                // Other metrics use the folded balance, or an empty allocation when the ledger has
                // no balance for them.
                ModeAllocation allocation = definition.IsDerived ? DeriveRecentSplit(value, eventList, correctionList, definition.DerivedFrom!) : balances.TryGetValue(field, out var found) ? found : new ModeAllocation();
                // The split is greedy and capped at the native value: work first, then relax from
                // what is left, then the remainder as leftover. With value 10 and balance Work 6,
                // Relax 7, this gives 6, 4 and 0. With Work 2, Relax 3, it gives 2, 3 and 5.
                double first = Math.Min(value, Math.Max(0, allocation.Work)), second = Math.Min(Math.Max(0, value - first), Math.Max(0, allocation.Relax)), leftover = Math.Max(0, value - first - second);
                string attribution = definition.IsDerived ? "From your totals" : "Attributed";
                work.Add(new GalsaViaReportMetric(field, first, unit, attribution, null)); relax.Add(new GalsaViaReportMetric(field, second, unit, attribution, null)); unclassified.Add(new GalsaViaReportMetric(field, leftover, unit, "not labelled yet", null));
            }
        }
        return new GalsaViaReportProjection(View(GalsaViaReportFilter.All, totals, moodList, achievementList, achievementSummary, reference), View(GalsaViaReportFilter.Work, work, moodList, achievementList, achievementSummary, reference), View(GalsaViaReportFilter.Relax, relax, moodList, achievementList, achievementSummary, reference), View(GalsaViaReportFilter.Unclassified, unclassified, moodList, achievementList, achievementSummary, reference), BuildHistory(eventList, correctionList));
    }
    /// <summary>
    /// Walks positive events for sourceKey from newest to oldest, and each consumes up to its
    /// amount from the native value in its effective mode. For example, a native value of 15 with a
    /// newest Work 4 event and an older Relax 8 event yields Work 4, Relax 8, Unclassified 3. A
    /// native value of 10 yields Work 4, Relax 6. A value of zero or less returns an empty
    /// allocation.
    /// </summary>
    internal static ModeAllocation DeriveRecentSplit(double nativeValue, IEnumerable<WorkRelaxLedgerEvent> events, IEnumerable<WorkRelaxLedgerEvent> corrections, string sourceKey)
    {
        // Only corrections for this key that name a target can change an event's mode. When there
        // are none, the event's own mode is parsed directly and chain resolution is skipped.
        double remaining = Math.Max(0, nativeValue); if (remaining <= 0) return new ModeAllocation(); WorkRelaxLedgerEvent[] correctionList = corrections.Where(item => string.Equals(item.MetricKey, sourceKey, StringComparison.Ordinal) && item.TargetEventId != null).ToArray();
        ModeAllocation allocation = new(); foreach (var item in events.Where(item => item.Amount > 0 && string.Equals(item.MetricKey, sourceKey, StringComparison.Ordinal)).OrderByDescending(item => item.UtcTicks))
        { if (remaining <= 0) break; double applied = Math.Min(item.Amount, remaining); var mode = correctionList.Length == 0 ? ParseMode(item.Mode) : ResolveEffectiveEvent(item, correctionList).Mode; allocation = Add(allocation, mode, applied); remaining -= applied; }
        return Add(allocation, WorkRelaxAttributionMode.Unclassified, remaining);
    }
    /// <summary>
    /// Rebuilds every metric's balance just to read one of them, and returns an empty allocation
    /// for keys the ledger doesn't contain.
    /// </summary>
    internal static ModeAllocation EffectiveBalance(string metricKey, IEnumerable<WorkRelaxLedgerEvent> events, IEnumerable<WorkRelaxLedgerEvent> corrections)
        => BuildEffectiveBalances(events, corrections).TryGetValue(metricKey, out var allocation) ? allocation : new ModeAllocation();
    /// <summary>
    /// Replays corrections oldest first. A correction applies only if its target is the primary
    /// event or an earlier applied correction, it parses as a move, and its source mode equals the
    /// current mode. For example, primary A is Work, B targets A with "Move:Work-&gt;Relax", and C
    /// targets B with "Undo:Relax-&gt;Work". The result is Work, with currentEventId C and two
    /// audit lines. Unrelated or mismatched corrections are ignored.
    /// </summary>
    internal static GalsaViaEffectiveEvent ResolveEffectiveEvent(WorkRelaxLedgerEvent primary, IEnumerable<WorkRelaxLedgerEvent> corrections)
    {
        WorkRelaxAttributionMode current = ParseMode(primary.Mode); string currentEventId = primary.EventId; var chainIds = new HashSet<string>(StringComparer.Ordinal) { primary.EventId }; List<string> audit = new();
        foreach (var correction in corrections.OrderBy(item => item.UtcTicks)) { if (correction.TargetEventId == null || !chainIds.Contains(correction.TargetEventId) || !TryParseCorrection(correction, out var from, out var to) || from != current) continue; current = to; currentEventId = correction.EventId; chainIds.Add(correction.EventId); audit.Add((correction.Source ?? "Correction") + " [" + correction.EventId + "]"); }
        return new GalsaViaEffectiveEvent(primary, current, currentEventId, new ReadOnlyCollection<string>(audit));
    }
    /// <summary>
    /// The All view keeps all moods and achievements and uses the native unlocked/total counts when
    /// a summary is given. Filtered views keep only matching items, and their progress is the
    /// matching count with a total of 0, flagged as non-native. The All view without a summary
    /// reports 0, because the count predicate excludes All.
    /// </summary>
    private static GalsaViaReportView View(GalsaViaReportFilter filter, IEnumerable<GalsaViaReportMetric> metrics, IEnumerable<GalsaViaMoodObservation> moods, IEnumerable<GalsaViaAchievementObservation> achievements, NativeAchievementSummary? achievementSummary, DateTime referenceUtc)
        => new(filter, metrics, filter == GalsaViaReportFilter.All ? moods : moods.Where(mood => Matches(filter, mood.Mode)), filter == GalsaViaReportFilter.All ? achievements : achievements.Where(item => Matches(filter, item.Mode)),
            filter == GalsaViaReportFilter.All && achievementSummary.HasValue ? new GalsaViaAchievementProgress(achievementSummary.Value.Unlocked, achievementSummary.Value.Total, true) : new GalsaViaAchievementProgress(achievements.Count(item => filter != GalsaViaReportFilter.All && Matches(filter, item.Mode)), 0, false), referenceUtc);
    /// <summary>
    /// Returns false for the All filter, so callers must handle All before filtering.
    /// </summary>
    private static bool Matches(GalsaViaReportFilter filter, WorkRelaxAttributionMode mode)
        => filter == GalsaViaReportFilter.Work && mode == WorkRelaxAttributionMode.Work || filter == GalsaViaReportFilter.Relax && mode == WorkRelaxAttributionMode.Relax || filter == GalsaViaReportFilter.Unclassified && mode == WorkRelaxAttributionMode.Unclassified;
    /// <summary>
    /// First sums each positive event with a non-blank key into its metric in time order. Then it
    /// applies parsable corrections in time order through WorkRelaxCorrectionPolicy. A correction
    /// that the policy rejects with ArgumentException is skipped, and that metric's balance stays
    /// as it was.
    /// </summary>
    private static Dictionary<string, ModeAllocation> BuildEffectiveBalances(IEnumerable<WorkRelaxLedgerEvent> events, IEnumerable<WorkRelaxLedgerEvent> corrections)
    {
        Dictionary<string, ModeAllocation> balances = new(StringComparer.Ordinal);
        foreach (var item in events.OrderBy(item => item.UtcTicks).Where(item => item.Amount > 0 && !string.IsNullOrWhiteSpace(item.MetricKey))) balances[item.MetricKey] = Add(balances.TryGetValue(item.MetricKey, out var old) ? old : new ModeAllocation(), ParseMode(item.Mode), item.Amount);
        foreach (var correction in corrections.OrderBy(item => item.UtcTicks)) if (TryParseCorrection(correction, out var from, out var to)) { if (!balances.TryGetValue(correction.MetricKey, out var allocation)) allocation = new ModeAllocation(); try { balances[correction.MetricKey] = WorkRelaxCorrectionPolicy.Reclassify(correction.MetricKey, allocation, from, to, correction.Amount, correction.TargetEventId ?? string.Empty).Balance; } catch (ArgumentException) { } }
        return balances;
    }
    /// <summary>
    /// Returns a new allocation rather than mutating, and anything not Work or Relax lands in
    /// Unclassified.
    /// </summary>
    private static ModeAllocation Add(ModeAllocation value, WorkRelaxAttributionMode mode, double amount) => mode switch { WorkRelaxAttributionMode.Work => new(value.Work + amount, value.Relax, value.Unclassified), WorkRelaxAttributionMode.Relax => new(value.Work, value.Relax + amount, value.Unclassified), _ => new(value.Work, value.Relax, value.Unclassified + amount) };
    /// <summary>
    /// Parses case-insensitively, and text that doesn't parse becomes Unclassified rather than
    /// failing.
    /// </summary>
    private static WorkRelaxAttributionMode ParseMode(string mode) => Enum.TryParse<WorkRelaxAttributionMode>(mode, true, out var parsed) ? parsed : WorkRelaxAttributionMode.Unclassified;
    /// <summary>
    /// Only sources that start with "Move:" or "Undo:" count as corrections. The text after the
    /// colon must split on "-&gt;" into exactly two mode names, so "Move:Work-&gt;Relax" gives Work
    /// to Relax and "Move:Work" is rejected.
    /// </summary>
    private static bool TryParseCorrection(WorkRelaxLedgerEvent item, out WorkRelaxAttributionMode from, out WorkRelaxAttributionMode to)
    { from = WorkRelaxAttributionMode.Unclassified; to = WorkRelaxAttributionMode.Unclassified; string marker = item.Source ?? string.Empty; if (!marker.StartsWith("Move:", StringComparison.Ordinal) && !marker.StartsWith("Undo:", StringComparison.Ordinal)) return false; string[] parts = marker.Substring(marker.IndexOf(':') + 1).Split(new[] { "->" }, StringSplitOptions.None); return parts.Length == 2 && Enum.TryParse(parts[0], true, out from) && Enum.TryParse(parts[1], true, out to); }
    /// <summary>
    /// Resolves each event's effective mode, orders newest first, and groups by correlation id,
    /// source and effective mode. Events without a correlation id fall back to a key built from the
    /// whole minute of their timestamp plus their source. GroupBy keeps first-seen order, so
    /// sessions come out by their newest member. A group reports a metric key only if all members
    /// share one, and sums amounts only when all members share a unit and family. Otherwise the
    /// amount is 0, for example "Work session (3 tracked values)" spanning seconds and counts.
    /// </summary>
    private static IReadOnlyList<GalsaViaReportHistoryItem> BuildHistory(IEnumerable<WorkRelaxLedgerEvent> events, IEnumerable<WorkRelaxLedgerEvent> corrections)
    { var correctionList = corrections.ToArray(); return new ReadOnlyCollection<GalsaViaReportHistoryItem>(events.Select(item => ResolveEffectiveEvent(item, correctionList)).OrderByDescending(item => item.Primary.UtcTicks).GroupBy(item => new { Correlation = string.IsNullOrWhiteSpace(item.Primary.CorrelationId) ? "legacy:" + (item.Primary.UtcTicks / TimeSpan.TicksPerMinute) + ":" + item.Primary.Source : item.Primary.CorrelationId, item.Primary.Source, item.Mode }).Select(group => { string ids = string.Join(",", group.Select(item => item.Primary.EventId)); string summary = group.Key.Mode + " session (" + group.Count() + " tracked value" + (group.Count() == 1 ? string.Empty : "s") + ")"; long latest = group.Max(item => item.Primary.UtcTicks); string primaryMetric = group.Select(item => item.Primary.MetricKey).Distinct(StringComparer.Ordinal).Count() == 1 ? group.First().Primary.MetricKey : string.Empty; double sharedAmount = group.Select(item => WorkRelaxMetricCatalog.Get(item.Primary.MetricKey).Unit).Distinct().Count() == 1 && group.Select(item => WorkRelaxMetricCatalog.Get(item.Primary.MetricKey).Family).Distinct().Count() == 1 ? group.Sum(item => item.Primary.Amount) : 0; return new GalsaViaReportHistoryItem(ids, summary, latest, primaryMetric, sharedAmount, group.Key.Mode, group.Select(item => new GalsaViaReportHistoryMember(item.Primary.EventId, item.Primary.MetricKey, item.Primary.Amount, item.Mode, item.TargetEventId)).ToArray(), group.Select(item => GalsaViaMetricPresentation.FriendlyLabel(item.Primary.MetricKey) + ": " + item.Primary.Amount.ToString("0.##") + " " + GalsaViaMetricPresentation.UnitLabel(item.Primary.MetricKey)).ToArray(), group.SelectMany(item => item.AuditLines).ToArray()); }).ToList());
    }
    /// <summary>
    /// Units without a specific label, including any added later, are shown as "count".
    /// </summary>
    private static string UnitLabel(WorkRelaxMetricUnit unit) => unit switch { WorkRelaxMetricUnit.Seconds => "seconds", WorkRelaxMetricUnit.Minutes => "minutes", WorkRelaxMetricUnit.WeekdayCounts => "sessions by weekday", WorkRelaxMetricUnit.Marker => "game counter", _ => "count" };
}

/// <summary>
/// One history row, which may stand for several ledger events. EventId holds their ids joined by
/// commas, and null strings or lists become empty values.
/// </summary>
internal sealed class GalsaViaReportHistoryItem
{
    /// <summary>
    /// Builds a bare row with no metric, a zero amount, Unclassified mode and no members.
    /// </summary>
    internal GalsaViaReportHistoryItem(string eventId, string summary, long utcTicks) : this(eventId, summary, utcTicks, string.Empty, 0, WorkRelaxAttributionMode.Unclassified, Array.Empty<GalsaViaReportHistoryMember>()) { }
    internal GalsaViaReportHistoryItem(string eventId, string summary, long utcTicks, string metricKey, double amount, WorkRelaxAttributionMode mode, IReadOnlyList<GalsaViaReportHistoryMember>? members = null, IReadOnlyList<string>? displayLines = null, IReadOnlyList<string>? auditLines = null)
    {
        EventId = eventId ?? string.Empty; Summary = summary ?? string.Empty; UtcTicks = utcTicks; MetricKey = metricKey ?? string.Empty; Amount = amount; Mode = mode; Members = members ?? Array.Empty<GalsaViaReportHistoryMember>(); DisplayLines = displayLines ?? Array.Empty<string>(); AuditLines = auditLines ?? Array.Empty<string>();
    }
    internal string EventId { get; }
    internal string Summary { get; }
    internal long UtcTicks { get; }
    internal string MetricKey { get; }
    internal double Amount { get; }
    internal WorkRelaxAttributionMode Mode { get; }
    internal IReadOnlyList<GalsaViaReportHistoryMember> Members { get; }
    internal IReadOnlyList<string> DisplayLines { get; }
    internal IReadOnlyList<string> AuditLines { get; }
    /// <summary>
    /// The collapsed form shows only the summary. The expanded form appends the ids and, if any,
    /// the audit lines joined by semicolons.
    /// </summary>
    internal string Render(bool detailsExpanded) => detailsExpanded ? Summary + " | " + EventId + (AuditLines.Count == 0 ? string.Empty : " | " + string.Join("; ", AuditLines)) : Summary;
}

/// <summary>
/// The result of replaying corrections over one ledger event. TargetEventId is the id of the last
/// applied correction, or the event's own id when none applied.
/// </summary>
internal sealed class GalsaViaEffectiveEvent
{
    internal GalsaViaEffectiveEvent(WorkRelaxLedgerEvent primary, WorkRelaxAttributionMode mode, string targetEventId, IReadOnlyList<string> auditLines)
    {
        Primary = primary; Mode = mode; TargetEventId = targetEventId; AuditLines = auditLines;
    }
    internal WorkRelaxLedgerEvent Primary { get; }
    internal WorkRelaxAttributionMode Mode { get; }
    internal string TargetEventId { get; }
    internal IReadOnlyList<string> AuditLines { get; }
}
/// <summary>
/// One ledger event within a history row. When no target is given, TargetEventId falls back to the
/// event's own id.
/// </summary>
internal readonly struct GalsaViaReportHistoryMember
{ internal GalsaViaReportHistoryMember(string eventId, string metricKey, double amount, WorkRelaxAttributionMode mode, string? targetEventId = null) { EventId = eventId; MetricKey = metricKey; Amount = amount; Mode = mode; TargetEventId = targetEventId ?? eventId; } internal string EventId { get; } internal string MetricKey { get; } internal double Amount { get; } internal WorkRelaxAttributionMode Mode { get; } internal string TargetEventId { get; } }

/// <summary>
/// Holds a set of corrections together with the resulting per-metric balances under one batch id,
/// storing the references it is given.
/// </summary>
internal sealed class GalsaViaReportCorrectionBatch
{
    internal GalsaViaReportCorrectionBatch(IReadOnlyList<WorkRelaxCorrection> corrections, IReadOnlyDictionary<string, ModeAllocation> balances, string batchId)
    { Corrections = corrections; Balances = balances; BatchId = batchId; }
    internal IReadOnlyList<WorkRelaxCorrection> Corrections { get; }
    internal IReadOnlyDictionary<string, ModeAllocation> Balances { get; }
    internal string BatchId { get; }
}
