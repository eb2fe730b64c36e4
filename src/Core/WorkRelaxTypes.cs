namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>The player's current label for new activity.</summary>
    internal enum WorkRelaxMode
    {
        Work,
        Relax
    }

    /// <summary>
    /// The label of one ledger row. Names are stored with ToString() and parsed back
    /// case-insensitively, so they must not be renamed.
    /// </summary>
    internal enum WorkRelaxAttributionMode
    {
        Unclassified,
        Work,
        Relax
    }

    internal enum WorkRelaxMetricFamily
    {
        PomodoroSession,
        PomodoroDuration,
        ActivityStart,
        ActivityDuration,
        TaskCheck,
        SecondsPlayed,
        Mood,
        AchievementObservation
    }

    internal enum WorkRelaxMetricUnit
    {
        Count,
        Seconds,
        Minutes,
        Marker,
        WeekdayCounts
    }

    /// <summary>The period after which the game resets a counter.</summary>
    internal enum WorkRelaxEpochScope
    {
        None,
        Lifetime,
        Day,
        Week,
        Month
    }

    internal enum WorkRelaxObservationKind
    {
        /// <summary>A StatisticManager focus target: sessions, durations and activity counts.</summary>
        DurationDelta,
        /// <summary>TodoController.ToggleTodo: only task checks are taken.</summary>
        CompletedTaskCheck
    }

    /// <summary>The Work / Relax / Unclassified split of one amount. The default is all zero.</summary>
    internal readonly struct ModeAllocation
    {
        internal ModeAllocation(double work, double relax, double unclassified)
        {
            Work = work;
            Relax = relax;
            Unclassified = unclassified;
        }

        internal double Work { get; }
        internal double Relax { get; }
        internal double Unclassified { get; }
    }

    internal static class WorkRelaxIntervalAllocator
    {
        /// <summary>The whole amount, unlabelled, for when no duration cursor can split it.</summary>
        internal static ModeAllocation Unclassified(double amount)
        {
            return new ModeAllocation(0d, 0d, amount);
        }
    }
}
