/*
 * Acts as a one-at-a-time latch for cleanup runs. TryStart hands out an increasing sequence
 * number, and only Complete called with that same number releases the latch. Callers must pair
 * each successful TryStart with a Complete. As the summary states, there is no locking.
 */
using System;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>Main-thread-only latch that permits at most one manual or automatic cleanup invocation at a time.</summary>
    internal sealed class SweepOperationGate
    {
        private int _lastSequence;

        internal bool IsRunning { get; private set; }
        internal int ActiveSequence { get; private set; }
        internal string ActiveReason { get; private set; } = string.Empty;

        internal bool TryStart(string reason, out int sequence)
        {
            if (IsRunning)
            {
                // When refused, the caller gets the sequence of the run already in progress, so it
                // can report what is busy.
                sequence = ActiveSequence;
                return false;
            }
            _lastSequence++;
            ActiveSequence = _lastSequence;
            ActiveReason = string.IsNullOrWhiteSpace(reason) ? "unspecified" : reason.Trim();
            IsRunning = true;
            sequence = ActiveSequence;
            return true;
        }

        internal void Complete(int sequence)
        {
            // A stale or mismatched sequence is ignored, so a late completion from an earlier run
            // can't release a newer one. ActiveSequence keeps its last value after release.
            if (!IsRunning || sequence != ActiveSequence)
            {
                return;
            }
            IsRunning = false;
            ActiveReason = string.Empty;
        }
    }
}
