/*
 * Turns byte counts into MiB text for cleanup audit lines, with "n/a" for any non-positive
 * reading.
 */
namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>Deterministic v0.4.6 Cleanup audit formatting; no Unity memory APIs are called here.</summary>
    internal static class SweepMemoryReadingPolicy
    {
        internal static string FormatMiB(long bytes)
        {
            return bytes <= 0L ? "n/a" : (bytes / (double)(1024L * 1024L)).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
        }

        internal static string FormatDeltaMiB(long beforeBytes, long afterBytes)
        {
            // With 1 MiB = 1048576 bytes, readings of 100 MiB before and 90 MiB after give
            // "-10.0". Growth gets a "+" sign, and no change gives "0.0".
            return beforeBytes <= 0L || afterBytes <= 0L ? "n/a" : ((afterBytes - beforeBytes) / (double)(1024L * 1024L)).ToString("+0.0;-0.0;0.0", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
