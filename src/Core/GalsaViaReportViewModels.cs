/*
 * Turns raw report data into read-only, display-ready pieces for a report screen.
 * GalsaViaReportView copies metrics, mood observations and achievement observations into read-only
 * lists, indexes the metrics by key, and computes mood statistics against a reference time, all at
 * construction. GalsaViaMoodUiModel.Build then turns those statistics into sorted text lines,
 * using GalsaViaJournalMoodPresentation to map mood numbers to labels. Achievement observations
 * record their unlock state and the work or relax mode they were seen in.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace GalsaVia.QoLTweaks.Core
{
internal sealed class GalsaViaMoodUiModel
{
    private GalsaViaMoodUiModel(IReadOnlyList<string> overview, IReadOnlyList<string> month, IReadOnlyList<string> year)
    {
        OverviewLines = overview;
        MonthLines = month;
        YearLines = year;
    }

    internal IReadOnlyList<string> OverviewLines { get; }
    internal IReadOnlyList<string> MonthLines { get; }
    internal IReadOnlyList<string> YearLines { get; }

    /// <summary>
    /// Each list is sorted by key so the lines come out in a stable order. Only the month list gets
    /// a placeholder line when empty, so an empty overview or year list yields an empty array.
    /// </summary>
    internal static GalsaViaMoodUiModel Build(GalsaViaMoodStats stats)
    {
        var overview = stats.OverviewCounts
            .OrderBy(item => item.Key)
            .Select(item => GalsaViaJournalMoodPresentation.Label(item.Key) + ": " + item.Value.ToString())
            .ToArray();
        var month = stats.MonthCounts.Count == 0
            ? new[] { "No check-ins this month." }
            : stats.MonthCounts
                .OrderBy(item => item.Key)
                .Select(item => GalsaViaJournalMoodPresentation.Label(item.Key) + ": " + item.Value.ToString())
                .ToArray();
        var year = stats.YearDailyCounts
            .OrderBy(item => item.Key)
            .Select(item =>
            {
                // Year keys are split as "day|mood". For example, a key "X|2" with count 3 becomes
                // "X - Okay (blue face): 3". A key without '|' makes parts[1] out of range, and a
                // non-integer second part makes int.Parse throw.
                string[] parts = item.Key.Split('|');
                return parts[0] + " - " + GalsaViaJournalMoodPresentation.Label(int.Parse(parts[1])) + ": " + item.Value.ToString();
            })
            .ToArray();
        return new GalsaViaMoodUiModel(overview, month, year);
    }
}

internal static class GalsaViaJournalMoodPresentation
{
    /// <summary>
    /// Values 0 to 4 map to fixed labels. Any other value, including a negative one, falls back to
    /// a generic label, so 7 gives "Journal mood 7".
    /// </summary>
    internal static string Label(int feel)
    {
        switch (feel)
        {
            case 0:
                return "Great (green face)";
            case 1:
                return "Good (orange face)";
            case 2:
                return "Okay (blue face)";
            case 3:
                return "Low (purple face)";
            case 4:
                return "Rough (red face)";
            default:
                return "Journal mood " + feel;
        }
    }
}

internal readonly struct GalsaViaAchievementProgress
{
    internal GalsaViaAchievementProgress(int unlocked, int total, bool isOverallNative)
    {
        Unlocked = unlocked;
        Total = total;
        IsOverallNative = isOverallNative;
    }

    internal int Unlocked { get; }
    internal int Total { get; }
    internal bool IsOverallNative { get; }
}

internal sealed class GalsaViaAchievementObservation
{
    internal GalsaViaAchievementObservation(string key, bool unlocked, WorkRelaxAttributionMode mode, long utcTicks)
    {
        // A null key is stored as an empty string, so Key is never null.
        Key = key ?? string.Empty;
        Unlocked = unlocked;
        Mode = mode;
        UtcTicks = utcTicks;
    }

    internal string Key { get; }
    internal bool Unlocked { get; }
    internal WorkRelaxAttributionMode Mode { get; }
    internal long UtcTicks { get; }

    internal string ObservationLabel
    {
        get
        {
            switch (Mode)
            {
                case WorkRelaxAttributionMode.Work:
                    return "During Work";
                case WorkRelaxAttributionMode.Relax:
                    return "During Relax";
                // Any mode other than Work or Relax gets this fallback label.
                default:
                    return "Before Work / Relax labels";
            }
        }
    }
}

internal sealed class GalsaViaReportView
{
    private readonly IReadOnlyDictionary<string, GalsaViaReportMetric> _byKey;

    internal GalsaViaReportView(
        GalsaViaReportFilter filter,
        IEnumerable<GalsaViaReportMetric> metrics,
        IEnumerable<GalsaViaMoodObservation> moods,
        IEnumerable<GalsaViaAchievementObservation> achievements,
        GalsaViaAchievementProgress achievementProgress,
        DateTime referenceUtc)
    {
        Filter = filter;
        // ToList enumerates each input sequence once into a new list, so the view keeps its own
        // snapshot.
        Metrics = new ReadOnlyCollection<GalsaViaReportMetric>(metrics.ToList());
        // ToDictionary throws when two metrics share a key under ordinal, case-sensitive
        // comparison, so duplicate keys fail at construction.
        _byKey = Metrics.ToDictionary(metric => metric.Key, StringComparer.Ordinal);
        Moods = new ReadOnlyCollection<GalsaViaMoodObservation>(moods.ToList());
        Achievements = new ReadOnlyCollection<GalsaViaAchievementObservation>(achievements.ToList());
        // The statistics are built from the copied Moods list, so this step must run after Moods
        // is assigned.
        MoodStats = new GalsaViaMoodStats(Moods, referenceUtc);
        AchievementProgress = achievementProgress;
    }

    internal GalsaViaReportFilter Filter { get; }
    internal IReadOnlyList<GalsaViaReportMetric> Metrics { get; }
    internal IReadOnlyList<GalsaViaMoodObservation> Moods { get; }
    internal IReadOnlyList<GalsaViaAchievementObservation> Achievements { get; }
    internal GalsaViaMoodStats MoodStats { get; }
    internal GalsaViaAchievementProgress AchievementProgress { get; }

    internal GalsaViaReportMetric Get(string key)
    {
        // An unknown key throws KeyNotFoundException. There is no fallback value.
        return _byKey[key];
    }
}
}
