/*
 * Decides whether the host's periodic identity recovery should run now, and returns the last-run
 * timestamp the caller must store for the next call.
 */
using System;

namespace GalsaVia.QoLTweaks.Core
{
    internal static class IdentityAutoRefreshPolicy
    {
        // Automatic recovery is host-owned and runs at most once every 15 minutes.
        internal const long IntervalTicks = TimeSpan.TicksPerMinute * 15L;

        internal static bool ShouldRun(
            bool isNetworkHost,
            long lastRunUtcTicks,
            long nowUtcTicks,
            out long nextLastRunUtcTicks)
        {
            // Non-hosts, an unset timestamp (zero or less) and a clock that went backwards all
            // restart the timer at now without running, so the first run comes one full interval
            // later.
            if (!isNetworkHost || lastRunUtcTicks <= 0L || nowUtcTicks < lastRunUtcTicks)
            {
                nextLastRunUtcTicks = nowUtcTicks;
                return false;
            }

            // Example: last run at minute 0 and now minute 14 gives 14 < 15, so the old stamp is
            // kept; at minute 15 it runs and the stamp becomes now.
            if (nowUtcTicks - lastRunUtcTicks < IntervalTicks)
            {
                nextLastRunUtcTicks = lastRunUtcTicks;
                return false;
            }

            nextLastRunUtcTicks = nowUtcTicks;
            return true;
        }
    }
}
