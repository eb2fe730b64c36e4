/*
 * Pairs a metric definition with an amount of native movement; the constructor rejects a null
 * metric and stores the amount as given.
 */
using System;
using System.Linq;

namespace GalsaVia.QoLTweaks.Core;

/// <summary>Normalized positive native movement from one reconciliation pass.</summary>
internal sealed class ObservedNativeMetricDelta
{
    internal ObservedNativeMetricDelta(WorkRelaxMetricDefinition metric, double amount)
    {
        Metric = metric ?? throw new ArgumentNullException(nameof(metric));
        Amount = amount;
    }

    internal WorkRelaxMetricDefinition Metric { get; }
    internal double Amount { get; }
}
