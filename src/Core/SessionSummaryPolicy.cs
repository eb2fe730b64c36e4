using System;
using System.Globalization;

namespace GalsaVia.QoLTweaks.Core
{
    internal static class SessionSummaryPolicy
    {
        internal static readonly long IntervalTicks = TimeSpan.FromHours(6).Ticks;

        /// <summary>
        /// Due once six hours have passed since the last summary. A clock that moved back is not
        /// due until it passes the last write again by six hours.
        /// </summary>
        internal static bool IsDue(long lastWriteUtcTicks, long nowUtcTicks)
        {
            return nowUtcTicks - lastWriteUtcTicks >= IntervalTicks;
        }

        /// <summary>
        /// One log line of semicolon-separated key=value fields, like the [GalsaViaSweep] lines.
        /// </summary>
        internal static string Format(string trigger, double uptimeMinutes, bool hosted, int peakPlayers,
            int joins, int sweeps, long ledgerLastWrittenBytes, int ledgerWriteCount, int journalActions,
            int journalStatus, double heapStartMiB, double heapNowMiB, int warnings, int errors,
            long journalBytes, long modFolderBytes)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "[GalsaViaSession] trigger={0}; uptimeMin={1:0.0}; hosted={2}; peakPlayers={3}; joins={4}; sweeps={5}; " +
                "ledgerLastBytes={6}; ledgerWrites={7}; journalActions={8}; journalStatus={9}; heapStartMiB={10:0.0}; " +
                "heapNowMiB={11:0.0}; warnings={12}; errors={13}; journalBytes={14}; modFolderBytes={15}",
                trigger ?? string.Empty, uptimeMinutes, hosted ? "true" : "false", peakPlayers, joins, sweeps,
                ledgerLastWrittenBytes, ledgerWriteCount, journalActions, journalStatus, heapStartMiB,
                heapNowMiB, warnings, errors, journalBytes, modFolderBytes);
        }
    }
}
