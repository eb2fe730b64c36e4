/*
 * Carries one report value with its key, unit label, qualifier and optional per-weekday values,
 * all stored as given.
 */
using System;
using System.Collections.Generic;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>One centered Report value and its independent detail qualifier.</summary>
    internal sealed class GalsaViaReportMetric
    {
        internal GalsaViaReportMetric(string key, double value, string unitLabel, string qualifier, IReadOnlyList<double> weekdayValues = null)
        {
            Key = key;
            Value = value;
            UnitLabel = unitLabel;
            Qualifier = qualifier;
            // A missing weekday list becomes an empty one, so readers can iterate it without a
            // null check.
            WeekdayValues = weekdayValues ?? Array.Empty<double>();
        }

        internal string Key { get; }
        internal double Value { get; }
        internal string UnitLabel { get; }
        internal string Qualifier { get; }
        internal IReadOnlyList<double> WeekdayValues { get; }
    }
}
