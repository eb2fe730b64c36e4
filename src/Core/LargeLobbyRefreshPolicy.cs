/*
 * Sets the badge poll interval from the roster size: 2 s below 24 active rows, 4 s from 24 rows,
 * and 6 s from 48 rows. Roster snapshots last 2 s.
 */
using System;

namespace GalsaVia.QoLTweaks.Core
{
    internal static class LargeLobbyRefreshPolicy
    {
        internal const float BadgePollIntervalSeconds = 2f;

        internal static float BadgePollIntervalSecondsForRoster(int activeRowCount)
        {
            return activeRowCount >= 48
                ? 6f
                : activeRowCount >= 24 ? 4f : BadgePollIntervalSeconds;
        }

        internal static readonly TimeSpan RosterSnapshotLifetime =
            TimeSpan.FromSeconds(2);
    }

}
