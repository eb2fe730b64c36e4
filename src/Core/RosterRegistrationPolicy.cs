using System;
using System.Collections.Generic;
using PurrNet;

namespace GalsaVia.QoLTweaks.Core
{
    internal enum RosterRegistrationAction
    {
        RejectInvalid,
        IgnoreExactDuplicate,
        ReplaceStableIdentity,
        Append
    }

    internal readonly struct RosterRegistrationDecision
    {
        internal RosterRegistrationDecision(RosterRegistrationAction action, int existingIndex)
        {
            Action = action;
            ExistingIndex = existingIndex;
        }

        internal RosterRegistrationAction Action { get; }

        /// <summary>The row that is duplicated or replaced, or -1.</summary>
        internal int ExistingIndex { get; }
    }

    /// <summary>Screens a new player-panel registration against the rows already there.</summary>
    internal static class RosterRegistrationPolicy
    {
        /// <summary>
        /// A registration without a SteamID64 or a transform is rejected. A row with the same
        /// SteamID64, Vivox id and transform is an exact duplicate and ignored. A row with the
        /// same SteamID64 but another transform or Vivox id is the stale row of a rejoin and is
        /// replaced. Anything else is appended. Rows past the end of any of the three lists are
        /// not compared.
        /// </summary>
        internal static RosterRegistrationDecision Evaluate(
            string playerSteamId,
            string vivoxId,
            NetworkTransform networkTransform,
            IList<string> panelSteamIds,
            IList<string> panelVivoxIds,
            IList<NetworkTransform> panelTransforms)
        {
            if (!ModerationProtocolPolicy.IsSteamId64(playerSteamId) || networkTransform == null)
            {
                return new RosterRegistrationDecision(RosterRegistrationAction.RejectInvalid, -1);
            }

            int rows = Math.Min(panelSteamIds?.Count ?? 0, Math.Min(panelVivoxIds?.Count ?? 0, panelTransforms?.Count ?? 0));
            int staleIndex = -1;
            for (int index = 0; index < rows; index++)
            {
                if (!string.Equals(panelSteamIds[index], playerSteamId, StringComparison.Ordinal))
                {
                    continue;
                }
                if (ReferenceEquals(panelTransforms[index], networkTransform)
                    && string.Equals(panelVivoxIds[index] ?? string.Empty, vivoxId ?? string.Empty, StringComparison.Ordinal))
                {
                    return new RosterRegistrationDecision(RosterRegistrationAction.IgnoreExactDuplicate, index);
                }
                if (staleIndex < 0)
                {
                    staleIndex = index;
                }
            }

            return staleIndex >= 0
                ? new RosterRegistrationDecision(RosterRegistrationAction.ReplaceStableIdentity, staleIndex)
                : new RosterRegistrationDecision(RosterRegistrationAction.Append, -1);
        }
    }
}
