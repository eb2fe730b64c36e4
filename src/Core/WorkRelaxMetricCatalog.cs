/*
 * Describes each native statistic by key, family, unit, additivity, reset scope and optional
 * source metric, and indexes these definitions for lookup. A fixed list of named metrics and seven
 * generated weekday buckets are combined into one ordinal dictionary. Get resolves keys from that
 * dictionary and builds ad hoc count definitions for keys prefixed Mood: or Achievement:, while
 * IsDerived answers only from the dictionary. A derived metric names the total it follows from,
 * and the ledger uses this to drop rows for derived metrics.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace GalsaVia.QoLTweaks.Core;

/// <summary>Measurement stored by a ledger or native statistics metric.</summary>
internal sealed class WorkRelaxMetricDefinition
{
    /// <summary>
    /// Stores its arguments without checks; the catalog's helper methods supply consistent
    /// combinations.
    /// </summary>
    internal WorkRelaxMetricDefinition(
        string key,
        WorkRelaxMetricFamily family,
        WorkRelaxMetricUnit unit,
        bool isAdditive,
        WorkRelaxEpochScope epochScope,
        string? derivedFrom = null)
    {
        Key = key;
        Family = family;
        Unit = unit;
        IsAdditive = isAdditive;
        EpochScope = epochScope;
        DerivedFrom = derivedFrom;
    }

    internal string Key { get; }
    internal WorkRelaxMetricFamily Family { get; }
    internal WorkRelaxMetricUnit Unit { get; }
    internal bool IsAdditive { get; }
    internal WorkRelaxEpochScope EpochScope { get; }
    internal string? DerivedFrom { get; }

    /// <summary>
    /// In this catalog, only the day, week and month session-count and focus-duration entries name
    /// a source metric.
    /// </summary>
    internal bool IsDerived => DerivedFrom is not null;
    /// <summary>
    /// True for the Seconds and Minutes units, which cover pomodoro durations, seconds played and
    /// activity durations; counts, markers and weekday counts return false.
    /// </summary>
    internal bool UsesFloatingTolerance =>
        Unit == WorkRelaxMetricUnit.Seconds || Unit == WorkRelaxMetricUnit.Minutes;
}

/// <summary>Catalog of native Pomodoro statistics.</summary>
internal static class WorkRelaxMetricCatalog
{
    internal static IReadOnlyList<WorkRelaxMetricDefinition> NativeMetrics => Metrics;
    internal static IReadOnlyList<WorkRelaxMetricDefinition> WeekdayBucketMetrics => WeekdayMetrics;

    /// <summary>
    /// Indexes 0 to 6 map to the FocusSessionsPerDay[index] buckets; any other index throws.
    /// </summary>
    internal static WorkRelaxMetricDefinition GetWeekdayBucket(int weekdayIndex)
    {
        if (weekdayIndex < 0 || weekdayIndex >= WeekdayMetrics.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(weekdayIndex));
        }
        return WeekdayMetrics[weekdayIndex];
    }

    internal static WorkRelaxMetricDefinition Get(string key)
    {
        if (key is null)
        {
            throw new ArgumentNullException(nameof(key));
        }
        if (!ByKey.TryGetValue(key, out WorkRelaxMetricDefinition? definition))
        {
            // Unlisted Mood: and Achievement: keys get a new additive lifetime count definition on
            // each call, so two lookups of the same key return distinct objects.
            if (key.StartsWith("Mood:", StringComparison.Ordinal))
            {
                return new WorkRelaxMetricDefinition(key, WorkRelaxMetricFamily.Mood, WorkRelaxMetricUnit.Count, true, WorkRelaxEpochScope.Lifetime);
            }
            if (key.StartsWith("Achievement:", StringComparison.Ordinal))
            {
                return new WorkRelaxMetricDefinition(key, WorkRelaxMetricFamily.AchievementObservation, WorkRelaxMetricUnit.Count, true, WorkRelaxEpochScope.Lifetime);
            }
            // Any other unknown key is an error rather than a default definition.
            throw new KeyNotFoundException($"Unknown native statistics metric: {key}");
        }
        return definition;
    }

    /// <summary>
    /// Dictionary.Add throws on a duplicate key, so a key repeated across either list makes static
    /// initialization of the catalog fail. The bracketed weekday keys do not clash with the
    /// whole-array FocusSessionsPerDay entry.
    /// </summary>
    private static IReadOnlyDictionary<string, WorkRelaxMetricDefinition> BuildIndex()
    {
        var result = new Dictionary<string, WorkRelaxMetricDefinition>(StringComparer.Ordinal);
        foreach (WorkRelaxMetricDefinition metric in Metrics)
        {
            result.Add(metric.Key, metric);
        }
        foreach (WorkRelaxMetricDefinition metric in WeekdayMetrics)
        {
            result.Add(metric.Key, metric);
        }
        return new ReadOnlyDictionary<string, WorkRelaxMetricDefinition>(result);
    }

    /// <summary>
    /// Additive count with the given family and reset scope.
    /// </summary>
    private static WorkRelaxMetricDefinition Count(
        string key,
        WorkRelaxMetricFamily family,
        WorkRelaxEpochScope scope,
        string? derivedFrom = null)
    {
        return new WorkRelaxMetricDefinition(key, family, WorkRelaxMetricUnit.Count, true, scope, derivedFrom);
    }

    private static WorkRelaxMetricDefinition Seconds(string key, WorkRelaxEpochScope scope, string? derivedFrom = null)
    {
        return new WorkRelaxMetricDefinition(
            key,
            WorkRelaxMetricFamily.PomodoroDuration,
            WorkRelaxMetricUnit.Seconds,
            true,
            scope,
            derivedFrom);
    }

    /// <summary>
    /// Null and unlisted keys, including prefixed Mood or Achievement keys, return false instead of
    /// throwing as Get would.
    /// </summary>
    internal static bool IsDerived(string? key) => key is not null && ByKey.TryGetValue(key, out WorkRelaxMetricDefinition? definition) && definition.IsDerived;

    /// <summary>
    /// Source names such as TotalFocusDuration are plain strings, so a derived entry may appear
    /// before its source. The order of entries here is the order NativeMetrics exposes.
    /// </summary>
    private static readonly ReadOnlyCollection<WorkRelaxMetricDefinition> Metrics =
        Array.AsReadOnly(new[]
        {
            Count("TotalSessionCount", WorkRelaxMetricFamily.PomodoroSession, WorkRelaxEpochScope.Lifetime),
            Count("TodaySessionCount", WorkRelaxMetricFamily.PomodoroSession, WorkRelaxEpochScope.Day, "TotalSessionCount"),
            Count("WeekFocusCount", WorkRelaxMetricFamily.PomodoroSession, WorkRelaxEpochScope.Week, "TotalSessionCount"),
            Count("MonthFocusCount", WorkRelaxMetricFamily.PomodoroSession, WorkRelaxEpochScope.Month, "TotalSessionCount"),
            Seconds("TodayFocusDuration", WorkRelaxEpochScope.Day, "TotalFocusDuration"),
            Seconds("WeekFocusDuration", WorkRelaxEpochScope.Week, "TotalFocusDuration"),
            Seconds("MonthFocusDuration", WorkRelaxEpochScope.Month, "TotalFocusDuration"),
            NonAdditive("AverageDailyFocus", WorkRelaxMetricFamily.PomodoroSession, WorkRelaxMetricUnit.Count),
            NonAdditive("TotalDayOfFocus", WorkRelaxMetricFamily.PomodoroSession, WorkRelaxMetricUnit.Count),
            NonAdditive("CurrentStreak", WorkRelaxMetricFamily.PomodoroSession, WorkRelaxMetricUnit.Count),
            new WorkRelaxMetricDefinition(
                "FocusSessionsPerDay",
                WorkRelaxMetricFamily.PomodoroSession,
                WorkRelaxMetricUnit.WeekdayCounts,
                false,
                WorkRelaxEpochScope.Week),
            NonAdditive("SyncedFocus", WorkRelaxMetricFamily.PomodoroSession, WorkRelaxMetricUnit.Count),
            NonAdditive("DailyMaxFocus", WorkRelaxMetricFamily.PomodoroSession, WorkRelaxMetricUnit.Count),
            Marker("DayOfYear"),
            Marker("CurrentWeek"),
            Marker("CurrentMonth"),
            ActivityStart("ArtFocusCount"),
            ActivityStart("ConnectFocusCount"),
            ActivityStart("EatFocusCount"),
            ActivityStart("ExerciseFocusCount"),
            ActivityStart("ListenFocusCount"),
            ActivityStart("MeditateFocusCount"),
            ActivityStart("ReadFocusCount"),
            ActivityStart("WriteFocusCount"),
            ActivityStart("ChoreFocusCount"),
            ActivityStart("PlayFocusCount"),
            ActivityDuration("ArtFocusDuration"),
            ActivityDuration("ConnectFocusDuration"),
            ActivityDuration("EatFocusDuration"),
            ActivityDuration("ExerciseFocusDuration"),
            ActivityDuration("ListenFocusDuration"),
            ActivityDuration("MeditateFocusDuration"),
            ActivityDuration("ReadFocusDuration"),
            ActivityDuration("WriteFocusDuration"),
            ActivityDuration("ChoreFocusDuration"),
            ActivityDuration("PlayFocusDuration"),
            Seconds("TotalFocusDuration", WorkRelaxEpochScope.Lifetime),
            Count("TotalCompleteSessions", WorkRelaxMetricFamily.PomodoroSession, WorkRelaxEpochScope.Lifetime),
            NonAdditive("LongestStreak", WorkRelaxMetricFamily.PomodoroSession, WorkRelaxMetricUnit.Count),
            Count("ToDoCompleted", WorkRelaxMetricFamily.TaskCheck, WorkRelaxEpochScope.Lifetime),
            new WorkRelaxMetricDefinition(
                "SecondsPlayed",
                WorkRelaxMetricFamily.SecondsPlayed,
                WorkRelaxMetricUnit.Seconds,
                true,
                WorkRelaxEpochScope.Lifetime),
        });

    /// <summary>
    /// Seven generated weekday buckets, kept separate from the named list.
    /// </summary>
    private static readonly ReadOnlyCollection<WorkRelaxMetricDefinition> WeekdayMetrics =
        Array.AsReadOnly(CreateWeekdayMetrics());

    /// <summary>
    /// Static initializers run in textual order, and BuildIndex reads Metrics and WeekdayMetrics.
    /// This field must therefore stay declared after both, or the index would be built from null
    /// lists.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, WorkRelaxMetricDefinition> ByKey = BuildIndex();

    /// <summary>
    /// Additive lifetime count in the ActivityStart family.
    /// </summary>
    private static WorkRelaxMetricDefinition ActivityStart(string key)
    {
        return new WorkRelaxMetricDefinition(
            key,
            WorkRelaxMetricFamily.ActivityStart,
            WorkRelaxMetricUnit.Count,
            true,
            WorkRelaxEpochScope.Lifetime);
    }

    /// <summary>
    /// Activity durations use minutes, unlike the pomodoro durations, which use seconds.
    /// </summary>
    private static WorkRelaxMetricDefinition ActivityDuration(string key)
    {
        return new WorkRelaxMetricDefinition(
            key,
            WorkRelaxMetricFamily.ActivityDuration,
            WorkRelaxMetricUnit.Minutes,
            true,
            WorkRelaxEpochScope.Lifetime);
    }

    /// <summary>
    /// A lifetime entry that is not summed as movement.
    /// </summary>
    private static WorkRelaxMetricDefinition NonAdditive(string key, WorkRelaxMetricFamily family, WorkRelaxMetricUnit unit)
    {
        return new WorkRelaxMetricDefinition(key, family, unit, false, WorkRelaxEpochScope.Lifetime);
    }

    /// <summary>
    /// A non-additive marker with no reset scope.
    /// </summary>
    private static WorkRelaxMetricDefinition Marker(string key)
    {
        return new WorkRelaxMetricDefinition(
            key,
            WorkRelaxMetricFamily.PomodoroSession,
            WorkRelaxMetricUnit.Marker,
            false,
            WorkRelaxEpochScope.None);
    }

    /// <summary>
    /// Each bucket is an additive weekly count keyed FocusSessionsPerDay[0] through [6], unlike the
    /// non-additive whole-array entry.
    /// </summary>
    private static WorkRelaxMetricDefinition[] CreateWeekdayMetrics()
    {
        var result = new WorkRelaxMetricDefinition[7];
        for (int index = 0; index < result.Length; index++)
        {
            result[index] = new WorkRelaxMetricDefinition(
                $"FocusSessionsPerDay[{index}]",
                WorkRelaxMetricFamily.PomodoroSession,
                WorkRelaxMetricUnit.Count,
                true,
                WorkRelaxEpochScope.Week);
        }
        return result;
    }
}
