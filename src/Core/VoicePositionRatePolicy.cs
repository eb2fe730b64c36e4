/*
 * Throttles voice position updates to one forward per minimum interval, except when a change makes
 * forwarding urgent.
 */
using System;

namespace GalsaVia.QoLTweaks.Core
{
    internal static class VoicePositionRatePolicy
    {
        internal const float DefaultMinimumIntervalSeconds = 0.25f;
        internal static bool ShouldForward(float now, float lastForwardedAt, string channel, string lastChannel, float minimumIntervalSeconds = DefaultMinimumIntervalSeconds)
        {
            // Forwards on first use (negative last time), when the clock moved backwards, on a
            // channel change (null treated as empty), or once the interval, never under 0.05 s,
            // has passed. With last 10.0 s, 10.2 s is held back and 10.25 s is forwarded.
            return lastForwardedAt < 0f
                || now < lastForwardedAt
                || !string.Equals(channel ?? string.Empty, lastChannel ?? string.Empty, StringComparison.Ordinal)
                || now - lastForwardedAt >= Math.Max(0.05f, minimumIntervalSeconds);
        }
    }
}
