using System;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>Post-kick bounded observation and ban-promotion race guard.</summary>
    internal static class KickFollowUpPolicy
    {
        /// <summary>
        /// 20 seconds, which is 200,000,000 ticks.
        /// </summary>
        internal const long TimeoutTicks = TimeSpan.TicksPerSecond * 20L;

        internal const string IncompleteMessage =
            "Kick incomplete: the player is still banned. Unban manually if you want.";

        /// <summary>
        /// A promoted ban takes precedence over everything. Zero live rows unbans. Otherwise it
        /// waits until exactly 20 seconds have passed, then fails toward the ban.
        /// </summary>
        internal static KickFollowUp Decide(int liveRows, long elapsedTicks, bool promotedToBan)
        {
            // A promoted ban owns the roster. Never unban or fail under it.
            if (promotedToBan)
            {
                return KickFollowUp.Cancelled;
            }

            if (liveRows == 0)
            {
                return KickFollowUp.Unban;
            }

            return elapsedTicks < TimeoutTicks ? KickFollowUp.Wait : KickFollowUp.FailTowardBan;
        }
    }

}
