using System;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>The outcome of one rescue request; only Deferred is read again later.</summary>
    internal enum RescueApplyResult
    {
        Applied,
        Deferred,
        Rejected
    }

    /// <summary>
    /// The lobby, owner and issuer that started a rescue follow, and whether it was a long haul.
    /// The default lease is empty and never current.
    /// </summary>
    internal readonly struct RescueFollowLease
    {
        internal RescueFollowLease(string lobbyId, string ownerSteamId, string issuerSteamId, bool longHaul)
        {
            LobbyId = lobbyId ?? string.Empty;
            OwnerSteamId = ownerSteamId ?? string.Empty;
            IssuerSteamId = issuerSteamId ?? string.Empty;
            LongHaul = longHaul;
        }

        internal string LobbyId { get; }
        internal string OwnerSteamId { get; }
        internal string IssuerSteamId { get; }
        internal bool LongHaul { get; }
    }

    internal static class RescueFollowLeasePolicy
    {
        /// <summary>
        /// A follow stays current only in the same lobby under the same owner, while its issuer is
        /// still a member and still delegated, and, for a long haul, while the lobby still allows
        /// long hauls.
        /// </summary>
        internal static bool IsCurrent(
            RescueFollowLease lease,
            string currentLobbyId,
            string currentOwnerSteamId,
            bool issuerStillMember,
            bool delegationCurrent,
            bool longHaulCurrent)
        {
            if (string.IsNullOrEmpty(lease.LobbyId)
                || string.IsNullOrEmpty(lease.OwnerSteamId)
                || string.IsNullOrEmpty(lease.IssuerSteamId))
            {
                return false;
            }

            return string.Equals(lease.LobbyId, currentLobbyId, StringComparison.Ordinal)
                && string.Equals(lease.OwnerSteamId, currentOwnerSteamId, StringComparison.Ordinal)
                && issuerStillMember
                && delegationCurrent
                && (!lease.LongHaul || longHaulCurrent);
        }
    }
}
