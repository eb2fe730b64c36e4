/*
 * Converts a round-trip time in seconds to whole milliseconds, for example 0.1234 to 123.
 * Non-positive, non-finite and over-60-second readings give null.
 */
using System;

namespace GalsaVia.QoLTweaks.Core
{
    internal static class TickManagerPingPolicy
    {
        public static int? FromRttSeconds(double rttSeconds)
        {
            return rttSeconds <= 0d || rttSeconds > 60d || double.IsNaN(rttSeconds) || double.IsInfinity(rttSeconds)
                ? null
                : new int?((int)Math.Round(rttSeconds * 1000d, MidpointRounding.AwayFromZero));
        }
    }
}
