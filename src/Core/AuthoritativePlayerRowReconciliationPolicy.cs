/*
 * Prunes mod-owned rows that no longer appear among the current rows, but only when the caller
 * reports complete authoritative coverage and the current set is clean. The pruning itself is done
 * by the callback; this method only decides which ids to pass to it and returns how many it
 * passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>Prunes mod-owned rows only after a complete authority reconciliation.</summary>
    internal static class AuthoritativePlayerRowReconciliationPolicy
    {
        internal static int Reconcile(bool authoritativeCoverageComplete, IReadOnlyCollection<int> currentRowInstanceIds,
            IEnumerable<int> ownedRowInstanceIds, Action<int> pruneOwnedRow)
        {
            if (!authoritativeCoverageComplete || currentRowInstanceIds == null || currentRowInstanceIds.Count == 0 ||
                ownedRowInstanceIds == null || pruneOwnedRow == null)
            {
                return 0;
            }

            var currentRows = new HashSet<int>();
            foreach (int rowInstanceId in currentRowInstanceIds)
            {
                // A zero id or a repeated id makes the current set untrustworthy, so the whole
                // pass stops here without pruning anything.
                if (rowInstanceId == 0 || !currentRows.Add(rowInstanceId))
                {
                    return 0;
                }
            }

            int[] missingOwnedIds = ownedRowInstanceIds
                .Where(rowInstanceId => rowInstanceId != 0 && !currentRows.Contains(rowInstanceId))
                .Distinct()
                .ToArray();
            foreach (int rowInstanceId in missingOwnedIds)
            {
                pruneOwnedRow(rowInstanceId);
            }

            return missingOwnedIds.Length;
        }
    }
}
