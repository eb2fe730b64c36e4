/*
 * Captures a point-in-time reading of four Unity profiler memory counters, in bytes, into plain
 * fields. Any counter whose read throws is stored as 0 rather than failing the whole capture.
 */
using System;

namespace GalsaVia.QoLTweaks
{
    internal sealed class SweepMemoryProbe
    {
        internal long AllocatedBytes;
        internal long ReservedBytes;
        internal long MonoHeapBytes;
        internal long MonoUsedBytes;
        internal static SweepMemoryProbe Capture()
        {
            return new SweepMemoryProbe
            {
                AllocatedBytes = SafeRead(UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong),
                ReservedBytes = SafeRead(UnityEngine.Profiling.Profiler.GetTotalReservedMemoryLong),
                MonoHeapBytes = SafeRead(UnityEngine.Profiling.Profiler.GetMonoHeapSizeLong),
                MonoUsedBytes = SafeRead(UnityEngine.Profiling.Profiler.GetMonoUsedSizeLong)
            };
        }
        /// <summary>
        /// A returned 0 is ambiguous: it is either a real zero reading or a read that threw.
        /// </summary>
        private static long SafeRead(Func<long> read)
        {
            try { return read(); } catch (Exception) { return 0L; }
        }
    }
}
