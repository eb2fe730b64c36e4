/*
 * Tracks the current Work or Relax mode and the wall-clock and monotonic stamps of when it began.
 * The controller starts from restored values. SetMode replaces all three only when the mode
 * actually changes, and returns a value reporting the previous mode, the current mode and the
 * stamps now in effect.
 */
using System;

namespace GalsaVia.QoLTweaks.Core;

/// <summary>Result of applying a committed mode command.</summary>
internal readonly struct WorkRelaxModeChange
{
    internal WorkRelaxModeChange(
        bool changed,
        WorkRelaxMode previous,
        WorkRelaxMode current,
        long utcTicks,
        double monotonicSeconds)
    {
        Changed = changed;
        Previous = previous;
        Current = current;
        UtcTicks = utcTicks;
        MonotonicSeconds = monotonicSeconds;
    }

    public bool Changed { get; }
    public WorkRelaxMode Previous { get; }
    public WorkRelaxMode Current { get; }
    public long UtcTicks { get; }
    public double MonotonicSeconds { get; }
}

internal sealed class WorkRelaxModeController
{
    public WorkRelaxModeController(WorkRelaxMode restoredMode, long restoredUtcTicks, double restoredMonotonicSeconds)
    {
        // Restored values go through the same check, so an out-of-range stored mode fails at
        // construction; the stamps are accepted as given.
        EnsureValid(restoredMode, nameof(restoredMode));
        CurrentMode = restoredMode;
        CurrentSinceUtcTicks = restoredUtcTicks;
        CurrentSinceMonotonicSeconds = restoredMonotonicSeconds;
    }

    public WorkRelaxMode CurrentMode { get; private set; }
    public long CurrentSinceUtcTicks { get; private set; }
    public double CurrentSinceMonotonicSeconds { get; private set; }

    public WorkRelaxModeChange SetMode(WorkRelaxMode mode, long utcTicks, double monotonicSeconds)
    {
        EnsureValid(mode, nameof(mode));
        WorkRelaxMode previous = CurrentMode;
        // Repeating the current mode changes nothing: the result reports Changed as false with the
        // existing since-stamps, not the ones passed in.
        if (mode == previous)
        {
            return new WorkRelaxModeChange(
                false,
                previous,
                previous,
                CurrentSinceUtcTicks,
                CurrentSinceMonotonicSeconds);
        }

        CurrentMode = mode;
        CurrentSinceUtcTicks = utcTicks;
        CurrentSinceMonotonicSeconds = monotonicSeconds;
        return new WorkRelaxModeChange(true, previous, mode, utcTicks, monotonicSeconds);
    }

    private static void EnsureValid(WorkRelaxMode mode, string parameterName)
    {
        // C# does not range-check enum values, so integers cast to WorkRelaxMode that are neither
        // Work nor Relax are rejected here.
        if (mode != WorkRelaxMode.Work && mode != WorkRelaxMode.Relax)
        {
            throw new ArgumentOutOfRangeException(parameterName, mode, "Mode must be Work or Relax.");
        }
    }
}
