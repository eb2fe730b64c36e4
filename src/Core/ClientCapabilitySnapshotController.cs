/*
 * Builds a short-lived capability snapshot for the current player from an identity record and two
 * heartbeat payloads. The controller turns the payloads into freshness flags and passes raw
 * identity data to the policy. The policy decides whether identity is exact and derives both
 * readiness flags and a status line from that. Only an exact identity yields a snapshot, stamped
 * with the current UTC ticks and marked to expire one tick-second later.
 */
using GalsaVia.QoLTweaks.Contracts;
namespace GalsaVia.QoLTweaks.Core
{
    internal static class ClientCapabilitySnapshotController
    {
        internal static bool TryResolve(GalsaViaIdentityTruthSnapshotV1 identity, ulong lobbyKey, string compatiblePayload, string rescueReceiverPayload, long nowUnixSeconds, out GalsaViaClientCapabilitySnapshotV1 snapshot)
        {
            snapshot = default;
            // The controller requires a nonzero SteamId and PurrNetId and a positive epoch and
            // generation, and the policy adds a nonzero lobby key. Both freshness checks run as
            // arguments, even when identity will then be rejected.
            ClientCapabilitySnapshot resolved=ClientCapabilitySnapshotPolicy.Resolve(identity.SteamId,lobbyKey,identity.LobbyEpoch,identity.EvidenceGeneration,identity.SteamId!=0UL&&identity.PurrNetId!=0UL&&identity.LobbyEpoch>0&&identity.EvidenceGeneration>0,CompatibleClientPresencePolicy.IsFresh(compatiblePayload,nowUnixSeconds),RescueReceiverCapabilityPolicy.IsFreshCompatible(rescueReceiverPayload,nowUnixSeconds));
            if(!resolved.IsCurrentExactIdentity)return false;
            long observed=System.DateTime.UtcNow.Ticks;
            // The expiry is the observed time plus TimeSpan.TicksPerSecond, so each snapshot
            // covers one second.
            snapshot=new GalsaViaClientCapabilitySnapshotV1(resolved.SteamId,resolved.LobbyKey,resolved.LobbyEpoch,resolved.EvidenceGeneration,resolved.CompatibleClientPresent,resolved.RescueReceiverReady,resolved.StatusText,observed,observed+System.TimeSpan.TicksPerSecond);
            return true;
        }
    }
    /// <summary>
    /// Immutable result of the policy. StatusText is replaced with an empty string when null.
    /// </summary>
    internal readonly struct ClientCapabilitySnapshot
    {
        internal ClientCapabilitySnapshot(ulong steamId, ulong lobbyKey, long lobbyEpoch, long evidenceGeneration, bool isCurrentExactIdentity, bool compatibleClientPresent, bool rescueReceiverReady, string statusText)
        {
            SteamId = steamId;
            LobbyKey = lobbyKey;
            LobbyEpoch = lobbyEpoch;
            EvidenceGeneration = evidenceGeneration;
            IsCurrentExactIdentity = isCurrentExactIdentity;
            CompatibleClientPresent = compatibleClientPresent;
            RescueReceiverReady = rescueReceiverReady;
            StatusText = statusText ?? string.Empty;
        }
        internal ulong SteamId { get; }
        internal ulong LobbyKey { get; }
        internal long LobbyEpoch { get; }
        internal long EvidenceGeneration { get; }
        internal bool IsCurrentExactIdentity { get; }
        internal bool CompatibleClientPresent { get; }
        internal bool RescueReceiverReady { get; }
        internal string StatusText { get; }
    }

    internal static class ClientCapabilitySnapshotPolicy
    {
        internal static ClientCapabilitySnapshot Resolve(ulong steamId, ulong lobbyKey, long lobbyEpoch, long evidenceGeneration, bool exactCurrentIdentity, bool compatibleHeartbeatFresh, bool rescueReceiverFresh)
        {
            // When identity is not exact, both heartbeat flags are forced false, so a fresh
            // payload alone never reports readiness.
            bool exact = exactCurrentIdentity && steamId != 0 && lobbyKey != 0
                && lobbyEpoch > 0 && evidenceGeneration > 0;
            bool compatible = exact && compatibleHeartbeatFresh;
            bool receiver = exact && rescueReceiverFresh;
            // Chooses one of five lines by testing exact identity, then both flags, then receiver,
            // then compatible. For example, exact identity with only the receiver fresh gives the
            // rescue-receiver-ready line.
            string status = !exact ? "Exact current player identity is unavailable."
                : compatible && receiver ? "Compatible QoL and rescue receiver ready."
                : receiver ? "Rescue receiver ready; general QoL presence is not current."
                : compatible ? "Compatible QoL present; rescue receiver is not ready."
                : "No fresh compatible QoL heartbeat.";
            return new ClientCapabilitySnapshot(
                steamId,
                lobbyKey,
                lobbyEpoch,
                evidenceGeneration,
                exact,
                compatible,
                receiver,
                status);
        }
    }
}
