/*
 * Lets the lobby host and host-assigned Helpers ban, unban, kick and mute players by SteamID. The
 * host publishes capability, helper-list, identity-attestation and message-of-the-day values into
 * Steam lobby data and blanks them again when it stops. A Helper's request reaches the host in one
 * of two ways: as Steam lobby member data, which the host polls at most once a second, or, when
 * the Helper is missing from Steam's member list, as a packet over the game connection. Both paths
 * check freshness, issuer authorization, a replay nonce and a two-second per-issuer gap before
 * calling TryExecuteHostAction. Host actions edit the game's saved ban list and roll back when the
 * save fails, and a kick is a ban that TickPendingKicks lifts once the player has gone. The nonce
 * memory, per-issuer timestamps, mute set and pending kicks are static and are cleared together
 * when the host's lobby changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalsaVia.QoLTweaks.Core;
using GalsaVia.QoLTweaks.Patches;
using PurrNet;
using Steamworks;
using UnityEngine;

namespace GalsaVia.QoLTweaks;

internal static class SteamIdModerationController
{
    /// <summary>
    /// Nonces already accepted from any path. A repeat is turned away as a replay, and
    /// RememberNonce keeps the set at 128 entries using NonceOrder.
    /// </summary>
    private static readonly HashSet<string> SeenNonces = new(StringComparer.Ordinal);
    /// <summary>
    /// Insertion order of SeenNonces, so RememberNonce can evict the oldest entry first.
    /// </summary>
    private static readonly Queue<string> NonceOrder = new();
    /// <summary>
    /// Issuer SteamID mapped to the unix second of that issuer's last accepted request. Both the
    /// member-data path and the game-connection path read and write this one dictionary, so
    /// switching paths does not reset the two-second gap.
    /// </summary>
    private static readonly Dictionary<string, long> LastIssuerRequest = new(StringComparer.Ordinal);
    /// <summary>
    /// Lobby ID string that the static request state belongs to. It starts empty, so the first poll
    /// as host always takes the reset branch.
    /// </summary>
    private static string _memberDataLobbyKey = string.Empty;
    private const int MemberDataPollIntervalMilliseconds = 1000;
    /// <summary>
    /// Starts at zero, so the first call to PollHostMemberDataRequests always scans.
    /// </summary>
    private static long _nextMemberDataPollUnixMilliseconds;

    internal const string LobbySafetyDeniedMessage = "Lobby Safety is available only to the current host or a Helper assigned by that host. No player or incident details were shown.";
    /// <summary>
    /// Lobby-data key for the value ModerationCapabilityPolicy builds. Clients treat a fresh value
    /// here as the host's game confirming that Helper tools may be used.
    /// </summary>
    private const string CapabilityKey = "galsavia_qol_moderation";

    // Second, host-published channel for requests carried over the game's own connection to the host.
    // Used when a Helper is absent from Steam's lobby-member list; the host still verifies issuer,
    // freshness and nonce before acting.
    internal const string NetworkTransportKey = "galsavia_qol_moderation_net";

    /// <summary>
    /// The three helper keys all receive the same "owner|delegates" value. GetPublishedHelpers
    /// reads HelpersKey and falls back to LegacyHelpersKey when it is blank.
    /// </summary>
    private const string HelpersKey = "galsavia_helpers";
    private const string LegacyHelpersKey = "galsavia_mod_helpers";
    private const string RescueHelpersKey = "galsavia_rescue_helpers";
    internal const string SteamIdTruthKey = "galsavia_sidtruth";
    internal const string MotdKey = "galsavia_motd";

    /// <summary>
    /// Does nothing unless the local player both owns the Steam lobby and is the network host. The
    /// capability and the network transport are stamped with the same unix second. The helper list,
    /// host heartbeat and SteamID attestation are written next, with the message of the day last.
    /// An exception outside the attestation block stops the remaining writes and is logged only at
    /// debug level.
    /// </summary>
    internal static void PublishHostCapability()
    {
        // During plugin shutdown this is skipped; ClearHostCapabilityForShutdown works from a
        // snapshot instead.
        if (PluginShutdownController.IsShuttingDown)
        {
            return;
        }

        try
        {
            if (!TryGetOwnedHostLobby(out CSteamID lobby, out string owner))
            {
                return;
            }
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            SteamMatchmaking.SetLobbyData(lobby, CapabilityKey, ModerationCapabilityPolicy.Build(owner, now));
            SteamMatchmaking.SetLobbyData(lobby, NetworkTransportKey, ModerationCapabilityPolicy.BuildNetworkTransport(owner, now));
            // importLegacy: true asks for legacy helper entries to be merged in for this owner
            // before serializing.
            string helperWire = LobbyPingAuthorizationPolicy.SerializeDelegates(Plugin.GetUnifiedHelpersForOwner(owner, importLegacy: true));
            // The owner's SteamID is prefixed so readers can reject a list left by an earlier
            // owner. For example, owner "111" and wire "222,333" give "111|222,333".
            string helperValue = owner + "|" + helperWire;
            SteamMatchmaking.SetLobbyData(lobby, HelpersKey, helperValue);
            SteamMatchmaking.SetLobbyData(lobby, LegacyHelpersKey, helperValue);
            SteamMatchmaking.SetLobbyData(lobby, RescueHelpersKey, helperValue);
            PlayerRoleLabelController.PublishHostHeartbeat();
            // Kept in its own try so a failed attestation only loses that one value and the
            // message of the day is still written.
            try
            {
                string? attestation = PlayerIdentityEvidenceController.BuildHostSteamIdTruthAttestation(owner, now);
                // A null attestation writes nothing, so whatever the key held before stays in
                // place.
                if (attestation != null)
                {
                    SteamMatchmaking.SetLobbyData(lobby, SteamIdTruthKey, attestation);
                }
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogDebug("SteamID truth attestation publish skipped: " + exception.GetType().Name + ": " + exception.Message);
            }
            SteamMatchmaking.SetLobbyData(lobby, MotdKey, LobbyMotdPolicy.Build(owner, Plugin.HostMotd?.Value));
        }
        catch (Exception exception)
        {
            Plugin.Log?.LogDebug("Moderation capability publish skipped: " + exception.GetType().Name + ": " + exception.Message);
        }
    }

    /// <summary>
    /// Blanks the published keys and the host label, but only while the local player is still the
    /// owning network host. Every exception is swallowed, so a failed clear leaves the remaining
    /// keys as they were.
    /// </summary>
    internal static void ClearHostCapability()
    {
        if (PluginShutdownController.IsShuttingDown)
        {
            return;
        }

        try
        {
            if (!TryGetOwnedHostLobby(out CSteamID lobby, out _))
            {
                return;
            }
            SteamMatchmaking.SetLobbyData(lobby, CapabilityKey, string.Empty);
            SteamMatchmaking.SetLobbyData(lobby, HelpersKey, string.Empty);
            SteamMatchmaking.SetLobbyData(lobby, LegacyHelpersKey, string.Empty);
            SteamMatchmaking.SetLobbyData(lobby, RescueHelpersKey, string.Empty);
            SteamMatchmaking.SetLobbyData(lobby, SteamIdTruthKey, string.Empty);
            SteamMatchmaking.SetLobbyData(lobby, MotdKey, string.Empty);
            PlayerRoleLabelController.ClearPublishedHostLabel();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Shutdown path. It uses the ownership and lobby captured in the snapshot rather than asking
    /// Steam or the network now, and does nothing unless Steam was ready, the local player owned
    /// the lobby and the lobby is set. Unlike ClearHostCapability it does not clear the host label.
    /// Any exception is swallowed.
    /// </summary>
    internal static void ClearHostCapabilityForShutdown(SteamRuntimeSnapshot snapshot)
    {
        if (snapshot == null || !snapshot.SteamWasReady || !snapshot.LocalWasOwner || snapshot.Lobby == CSteamID.Nil)
        {
            return;
        }

        try
        {
            SteamMatchmaking.SetLobbyData(snapshot.Lobby, CapabilityKey, string.Empty);
            SteamMatchmaking.SetLobbyData(snapshot.Lobby, HelpersKey, string.Empty);
            SteamMatchmaking.SetLobbyData(snapshot.Lobby, LegacyHelpersKey, string.Empty);
            SteamMatchmaking.SetLobbyData(snapshot.Lobby, RescueHelpersKey, string.Empty);
            SteamMatchmaking.SetLobbyData(snapshot.Lobby, SteamIdTruthKey, string.Empty);
            SteamMatchmaking.SetLobbyData(snapshot.Lobby, MotdKey, string.Empty);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Only the Host and HelperReady states may issue. A Helper still waiting for the host's
    /// capability is refused here even though ShouldShowLocalSurface lets them see the tools.
    /// </summary>
    internal static bool CanLocalIssue(out bool isHost, out string reason)
    {
        LobbySafetyAccessState state = GetLocalAccessState(out isHost, out reason);
        return state is LobbySafetyAccessState.Host or LobbySafetyAccessState.HelperReady;
    }

    /// <summary>
    /// Every state except Denied shows the surface, so a Helper waiting for the host sees the
    /// explanation held in reason.
    /// </summary>
    internal static bool ShouldShowLocalSurface(out LobbySafetyAccessState state, out string reason)
    {
        state = GetLocalAccessState(out _, out reason);
        return state != LobbySafetyAccessState.Denied;
    }

    /// <summary>
    /// Decides in this order: lobby and Steam available, then host, then a published Helper, then a
    /// fresh host capability. reason starts as the denial text, so every early Denied return
    /// carries it. Any exception ends in Denied ("fails closed").
    /// </summary>
    internal static LobbySafetyAccessState GetLocalAccessState(out bool isHost, out string reason)
    {
        isHost = false;
        reason = LobbySafetyDeniedMessage;
        try
        {
            if (!Plugin.TryGetRescueLobby(out CSteamID lobby) || lobby == CSteamID.Nil || !SteamManager.Initialized)
            {
                return LobbySafetyAccessState.Denied;
            }
            string owner = SteamMatchmaking.GetLobbyOwner(lobby).ToString();
            string local = SteamUser.GetSteamID().ToString();
            // Owning the Steam lobby is not enough. The local player must also be the network
            // host, otherwise they are judged by the Helper checks below.
            isHost = string.Equals(owner, local, StringComparison.Ordinal)
                     && NetworkManager.main != null
                     && NetworkManager.main.isHost;
            if (isHost)
            {
                reason = "You're the lobby host.";
                return LobbySafetyAccessState.Host;
            }
            // Membership comes from the owner-prefixed list in lobby data (see
            // GetPublishedHelpers), not from local configuration.
            if (!IsPublishedHelper(lobby, owner, local))
            {
                return LobbySafetyAccessState.Denied;
            }
            // A listed Helper stays locked until the host's game publishes a capability that is
            // still fresh at the current unix second.
            if (!ModerationCapabilityPolicy.IsFresh(
                    SteamMatchmaking.GetLobbyData(lobby, CapabilityKey),
                    owner,
                    DateTimeOffset.UtcNow.ToUnixTimeSeconds()))
            {
                reason = "The host made you a Helper, but their game hasn't confirmed it yet (they may need QoL 0.2.0 or newer). Helper tools stay locked and nothing is sent until it does.";
                return LobbySafetyAccessState.HelperWaitingForHost;
            }
            reason = "You're an assigned Helper in this lobby.";
            return LobbySafetyAccessState.HelperReady;
        }
        catch (Exception exception)
        {
            Plugin.Log?.LogDebug("Lobby Safety access check failed closed: " + exception.GetType().Name + ": " + exception.Message);
            reason = LobbySafetyDeniedMessage;
            return LobbySafetyAccessState.Denied;
        }
    }

    /// <summary>
    /// host is only true in the Host state, so this is true exactly when GetLocalAccessState
    /// returns Host.
    /// </summary>
    internal static bool IsLocalHost()
    {
        return CanLocalIssue(out bool host, out _) && host;
    }

    /// <summary>
    /// Answers whether a SteamID may currently issue requests. The lobby owner always may. When the
    /// local player is both network host and owner, the answer comes from the host's own helper
    /// configuration. Any other client relies on a fresh published capability plus the published
    /// helper list. A value that fails IsSteamId64, a missing lobby, Steam not initialized or any
    /// exception all give false.
    /// </summary>
    internal static bool IsAuthorizedCurrentIssuer(string steamId)
    {
        try
        {
            if (!ModerationProtocolPolicy.IsSteamId64(steamId) || !Plugin.TryGetRescueLobby(out CSteamID lobby) || lobby == CSteamID.Nil || !SteamManager.Initialized)
            {
                return false;
            }
            string owner = SteamMatchmaking.GetLobbyOwner(lobby).ToString();
            if (string.Equals(owner, steamId, StringComparison.Ordinal))
            {
                return true;
            }
            // Compares CSteamID values directly, so only the owning host reads its private helper
            // settings rather than lobby data.
            if (NetworkManager.main != null && NetworkManager.main.isHost && SteamUser.GetSteamID() == SteamMatchmaking.GetLobbyOwner(lobby))
            {
                return ModerationAuthorizationPolicy.IsAuthorizedIssuer(steamId, owner, Plugin.LobbyHelpers?.Value ?? string.Empty, Plugin.LobbyHelperOwnerSteamId?.Value ?? string.Empty, hasLobby: true);
            }
            return ModerationCapabilityPolicy.IsFresh(SteamMatchmaking.GetLobbyData(lobby, CapabilityKey), owner, DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                   && IsPublishedHelper(lobby, owner, steamId);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Builds a new set from lobby data on each call; see GetPublishedHelpers for the owner check.
    /// </summary>
    internal static bool IsPublishedHelper(CSteamID lobby, string ownerSteamId, string steamId)
    {
        return GetPublishedHelpers(lobby, ownerSteamId).Contains(steamId);
    }

    /// <summary>
    /// Reads the current lobby, owner and capability, and returns whether the capability is fresh.
    /// When it returns false only because the value is stale, the three outputs still hold what was
    /// read. An exception resets all three.
    /// </summary>
    internal static bool TryGetFreshCurrentCapability(out CSteamID lobby, out string ownerSteamId, out string capability)
    {
        lobby = CSteamID.Nil;
        ownerSteamId = string.Empty;
        capability = string.Empty;
        try
        {
            if (!SteamManager.Initialized || !Plugin.TryGetRescueLobby(out lobby) || lobby == CSteamID.Nil)
            {
                return false;
            }
            CSteamID owner = SteamMatchmaking.GetLobbyOwner(lobby);
            if (owner == CSteamID.Nil)
            {
                return false;
            }
            ownerSteamId = owner.ToString();
            // A null lobby-data value becomes empty, so IsFresh never sees null.
            capability = SteamMatchmaking.GetLobbyData(lobby, CapabilityKey) ?? string.Empty;
            return ModerationCapabilityPolicy.IsFresh(capability, ownerSteamId, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        }
        catch
        {
            lobby = CSteamID.Nil;
            ownerSteamId = string.Empty;
            capability = string.Empty;
            return false;
        }
    }

    /// <summary>
    /// True only when the SteamID appears exactly once in Steam's member list; zero or duplicate
    /// entries give false.
    /// </summary>
    internal static bool IsUniqueCurrentLobbyMember(CSteamID lobby, string steamId)
    {
        return lobby != CSteamID.Nil && IsUniqueSteamLobbyMember(lobby, steamId);
    }

    /// <summary>
    /// Parses the published helper list into an ordinal set. Blank HelpersKey falls back to
    /// LegacyHelpersKey. If the owner prefix does not equal ownerSteamId, or there is no '|', an
    /// empty set is returned, so a list left by a previous owner grants nothing.
    /// </summary>
    internal static HashSet<string> GetPublishedHelpers(CSteamID lobby, string ownerSteamId)
    {
        string value = SteamMatchmaking.GetLobbyData(lobby, HelpersKey);
        if (string.IsNullOrWhiteSpace(value))
        {
            value = SteamMatchmaking.GetLobbyData(lobby, LegacyHelpersKey);
        }
        // The split count of 2 splits only at the first '|'. For example, "111|a|b" gives "111"
        // and "a|b", and the delegate parser receives the rest intact.
        string[] fields = (value ?? string.Empty).Split(['|'], 2);
        if (fields.Length != 2 || !string.Equals(fields[0], ownerSteamId, StringComparison.Ordinal))
        {
            return new HashSet<string>(StringComparer.Ordinal);
        }
        return new HashSet<string>(LobbyPingAuthorizationPolicy.ParseDelegates(fields[1]), StringComparer.Ordinal);
    }

    internal const string HelperNetworkPathMessage = "You're not in Steam's lobby list (usually after an automatic reconnect), so the request went over the game connection instead. The host checks it against your live connection and acts or refuses it in their journal; you won't get a reply here either way.";
    internal const string HelperNotInSteamLobbyMessage = "You're in the game but dropped out of Steam's lobby list (this often happens after an automatic reconnect), so the host can't receive Helper requests from you. Leave and rejoin the lobby to moderate again. No action was taken.";

    // Refusals are rate-limited per sender so repeated requests don't flood the log and the journal.
    private const int NetworkRefusalIntervalSeconds = 10;
    /// <summary>
    /// Keyed by the network sender's string form, not the claimed SteamID, so a sender whose
    /// SteamID cannot be resolved is still rate-limited.
    /// </summary>
    private static readonly Dictionary<string, long> LastNetworkRefusal = new(StringComparer.Ordinal);

    /// <summary>
    /// Returns true when the request was carried out (host) or handed off (Helper). For a Helper,
    /// true only means it was sent; the host's checks decide later. A Helper with no entry in
    /// Steam's member list uses the game-connection channel. Any other Helper writes lobby member
    /// data.
    /// </summary>
    internal static bool TrySendHelperRequest(string action, string targetSteamId, string incidentId, out string message)
    {
        if (!CanLocalIssue(out bool host, out message))
        {
            return false;
        }
        if (host)
        {
            string local = SteamUser.GetSteamID().ToString();
            // The host skips the wire entirely and acts as its own issuer.
            return TryExecuteHostAction(action, targetSteamId, incidentId, local, out message);
        }

        // Format "N" gives 32 hex digits with no hyphens, and the first 16 become the nonce. The
        // host remembers it so the same request acts only once.
        string nonce = Guid.NewGuid().ToString("N").Substring(0, 16);
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        string value = ModerationProtocolPolicy.BuildMemberData(action, targetSteamId, incidentId, now, nonce);
        if (string.IsNullOrWhiteSpace(value) || !Plugin.TryGetRescueLobby(out CSteamID lobby) || lobby == CSteamID.Nil)
        {
            message = "The request couldn't reach the host. Nothing happened.";
            return false;
        }

        string localSteamId = SteamUser.GetSteamID().ToString();
        // Zero entries sends the request over the network path. One or more entries, duplicates
        // included, uses member data.
        if (CountSteamLobbyMembers(lobby, localSteamId) == 0)
        {
            // Not in Steam's member list: send the request over the game's chat connection instead,
            // provided the host publishes a fresh network transport.
            string owner = SteamMatchmaking.GetLobbyOwner(lobby).ToString();
            // Only when the host advertises a fresh network transport. Otherwise the Helper gets
            // the rejoin message and nothing is sent.
            if (ModerationCapabilityPolicy.IsNetworkTransportFresh(SteamMatchmaking.GetLobbyData(lobby, NetworkTransportKey), owner, DateTimeOffset.UtcNow.ToUnixTimeSeconds()))
            {
                // Uses Build rather than BuildMemberData, with a new timestamp but the same nonce
                // created above.
                if (Plugin.TrySendLobbyChatMessage(ModerationProtocolPolicy.Build(action, targetSteamId, incidentId, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), nonce)))
                {
                    message = HelperNetworkPathMessage;
                    return true;
                }
            }
            message = HelperNotInSteamLobbyMessage;
            return false;
        }
        try
        {
            // The member data stays in place after this write, so the host re-reads it on each
            // poll. Its nonce memory makes the request act at most once, and its freshness check
            // later stops the old value from being considered.
            SteamMatchmaking.SetLobbyMemberData(lobby, ModerationProtocolPolicy.MemberDataKey, value);
        }
        catch (Exception exception)
        {
            Plugin.Log?.LogWarning("Helper moderation request could not be published: " + exception.GetType().Name + "; no action was taken.");
            message = "The request couldn't be sent. Nothing happened.";
            return false;
        }
        message = "Sent to the host to check and carry out.";
        return true;
    }

    /// <summary>
    /// Host-side scan of every non-owner member's request slot. It is throttled to one pass per
    /// MemberDataPollIntervalMilliseconds and runs only while the local player is the owning
    /// network host.
    /// </summary>
    internal static void PollHostMemberDataRequests()
    {
        long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The host scans lobby member data at most once a second.
        if (nowMs < _nextMemberDataPollUnixMilliseconds)
        {
            return;
        }
        // The next allowed time is set before the ownership check, so callers that are not hosting
        // are throttled as well.
        _nextMemberDataPollUnixMilliseconds = nowMs + MemberDataPollIntervalMilliseconds;
        if (!TryGetOwnedHostLobby(out CSteamID lobby, out string ownerSteamId))
        {
            return;
        }
        string lobbyKey = lobby.ToString();
        // Entering a different lobby forgets nonces, rate-limit times, mutes and pending kicks.
        // Bans saved by those kicks stay on the ban list because no follow-up unban will run for
        // them.
        if (!string.Equals(_memberDataLobbyKey, lobbyKey, StringComparison.Ordinal))
        {
            _memberDataLobbyKey = lobbyKey;
            SeenNonces.Clear();
            NonceOrder.Clear();
            LastIssuerRequest.Clear();
            LobbyMutedSteamIds.Clear();
            PendingKicks.Clear();
        }
        {
            var members = SteamMatchmaking.GetNumLobbyMembers(lobby);
            for (int index = 0; index < members; index++)
            {
                var member = SteamMatchmaking.GetLobbyMemberByIndex(lobby, index);
                string senderSteamId = member.ToString();
                // The owner's own slot is skipped; the host's actions go straight through
                // TryExecuteHostAction.
                if (string.Equals(senderSteamId, ownerSteamId, StringComparison.Ordinal))
                {
                    continue;
                }
                string value = SteamMatchmaking.GetLobbyMemberData(lobby, member, ModerationProtocolPolicy.MemberDataKey);
                // Members with no request, or data that does not parse, are passed over without
                // logging.
                if (!ModerationProtocolPolicy.TryParseMemberData(value, out ModerationRequest request))
                {
                    continue;
                }
                ProcessMemberDataRequest(lobby, ownerSteamId, senderSteamId, request);
            }
        }
    }

    /// <summary>
    /// Checks run in this order: request freshness, exact identity resolution of the sender, a
    /// single Steam lobby entry, then Helper authorization. Because of short-circuiting, the nonce
    /// is recorded only when all of these pass. A request that fails an earlier check is therefore
    /// re-examined on later polls until it goes stale.
    /// </summary>
    private static void ProcessMemberDataRequest(CSteamID lobby, string ownerSteamId, string senderSteamId, ModerationRequest request)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (!ModerationProtocolPolicy.IsFresh(request, now)
            || !PlayerIdentityEvidenceController.TryResolveExact(senderSteamId, out _, out string rejection)
            || !IsUniqueSteamLobbyMember(lobby, senderSteamId)
            || !ModerationAuthorizationPolicy.IsAuthorizedIssuer(senderSteamId, ownerSteamId, Plugin.LobbyHelpers?.Value ?? string.Empty, Plugin.LobbyHelperOwnerSteamId?.Value ?? string.Empty, hasLobby: true)
            || !RememberNonce(request.Nonce))
        {
            return;
        }
        // The nonce is already consumed at this point, so a request dropped by the gap is gone for
        // good. Example: last accepted at 100, now 101 gives a difference of 1, which is dropped;
        // at 102 the request is allowed.
        if (LastIssuerRequest.TryGetValue(senderSteamId, out long lastIssuerRequest) && now - lastIssuerRequest < 2)
        {
            return;
        }
        LastIssuerRequest[senderSteamId] = now;
        // The action is bracketed in a journal surface named "helper relay". The finally makes
        // sure EndSurface runs even when the action throws.
        HostJournalController.BeginSurface("helper relay");
        bool accepted;
        string message;
        try
        {
            accepted = TryExecuteHostAction(request.Action, request.TargetSteamId, request.IncidentId, senderSteamId, out message);
        }
        finally
        {
            HostJournalController.EndSurface();
        }
        // The log shows only the last six characters of the sender's SteamID (see Suffix).
        Plugin.Log?.LogInfo($"Host non-chat moderation request from Steam …{Suffix(senderSteamId)}: {message}");

        // The host also sees the result in-game.
        Plugin.AddLocalNotificationWithToast((accepted ? "Helper action done: " : "Helper request not carried out: ") + message);
    }

    // Host side of the game-connection channel. Returns false when this client isn't the owning host or the
    // request is stale; otherwise the packet is consumed (handled or refused) and true is returned.
    internal static bool TryAcceptNetworkCarriedRequest(RPCInfo info, ModerationRequest request)
    {
        try
        {
            // Returning false leaves the packet unconsumed for the caller when this client is not
            // the owning host.
            if (!TryGetOwnedHostLobby(out CSteamID lobby, out string ownerSteamId))
            {
                return false;
            }
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // A stale request is neither journaled nor counted against the sender.
            if (!ModerationProtocolPolicy.IsFresh(request, now))
            {
                return false;
            }
            string senderKey = info.sender.ToString();
            // The SteamID is taken from the sender's roster row, not from anything inside the
            // request.
            int senderRowCount = CountSenderRows(info.sender, out string claimedSteamId);

            // The sender's roster rows, its live connections, the transport's SteamID and its Steam lobby
            // membership are handed to the policy, which decides whether the request may be carried out.
            PlayerPanelController netPanel = NetworkSingleton<PlayerPanelController>.I;
            // Live rows are counted for the claimed SteamID. A missing panel or unreadable
            // connection state counts as zero.
            int liveRows = netPanel != null && TryCountLiveTargetRows(netPanel, claimedSteamId, out int liveRowCount, out _) ? liveRowCount : 0;
            ulong transportSteamId = SteamIdTruthReader.ReadTransportSteamId(info.sender);
            // Both conditions must hold: exactly one roster row for the sender and exactly one
            // Steam lobby entry for the SteamID it claims.
            bool steamLobbyMemberSafe = senderRowCount == 1 && CountSteamLobbyMembers(lobby, claimedSteamId) == 1;
            NetworkCarriedRequestDecision decoded = NetworkCarriedRequestPolicy.Decide(senderRowCount, claimedSteamId, liveRows, transportSteamId, steamLobbyMemberSafe);
            if (!decoded.Accepted)
            {
                RecordNetworkRefusal(senderKey, claimedSteamId, request.TargetSteamId, decoded.Reason);
                // A refusal still returns true: the packet was consumed and journaled (subject to
                // the refusal rate limit).
                return true;
            }
            if (!ModerationAuthorizationPolicy.IsAuthorizedIssuer(claimedSteamId, ownerSteamId, Plugin.LobbyHelpers?.Value ?? string.Empty, Plugin.LobbyHelperOwnerSteamId?.Value ?? string.Empty, hasLobby: true))
            {
                RecordNetworkRefusal(senderKey, claimedSteamId, request.TargetSteamId, "not on this host's Helper list");
                return true;
            }
            // A replayed nonce is consumed silently, with no journal entry.
            if (!RememberNonce(request.Nonce))
            {
                return true;
            }
            // Same two-second gap as the member-data path, using the shared LastIssuerRequest
            // dictionary.
            if (LastIssuerRequest.TryGetValue(claimedSteamId, out long lastIssuerRequest) && now - lastIssuerRequest < 2)
            {
                return true;
            }
            LastIssuerRequest[claimedSteamId] = now;

            // The surface name comes from the policy decision, so the journal can tell which path
            // and case produced the action.
            HostJournalController.BeginSurface(decoded.Surface);
            bool accepted;
            string message;
            try
            {
                accepted = TryExecuteHostAction(request.Action, request.TargetSteamId, request.IncidentId, claimedSteamId, out message);
            }
            finally
            {
                HostJournalController.EndSurface();
            }
            Plugin.Log?.LogInfo($"Host game-connection moderation request from Steam …{Suffix(claimedSteamId)}: {message}");
            Plugin.AddLocalNotificationWithToast((accepted ? "Helper action done: " : "Helper request not carried out: ") + message);
            return true;
        }
        catch (Exception exception)
        {
            // The packet is still reported as consumed, so the caller does not handle it a second
            // time.
            Plugin.Log?.LogWarning("Game-connection moderation request failed closed: " + exception.GetType().Name + ": " + exception.Message);
            return true;
        }
    }

    /// <summary>
    /// Logs and journals a refused game-connection request, at most once per sender key every
    /// NetworkRefusalIntervalSeconds. Example: a refusal at second 100 is recorded, one at 105 is
    /// skipped and one at 110 is recorded.
    /// </summary>
    private static void RecordNetworkRefusal(string senderKey, string claimedSteamId, string targetSteamId, string reason)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (LastNetworkRefusal.TryGetValue(senderKey, out long last) && now - last < NetworkRefusalIntervalSeconds)
        {
            return;
        }
        LastNetworkRefusal[senderKey] = now;
        // Keeps the dictionary bounded. The clear also drops the entry just written, so every
        // sender, including this one, can be logged again at once.
        if (LastNetworkRefusal.Count > 256)
        {
            LastNetworkRefusal.Clear();
        }
        // The claimed SteamID is shown only if it passes IsSteamId64; otherwise the network sender
        // key is shown.
        string who = ModerationProtocolPolicy.IsSteamId64(claimedSteamId) ? claimedSteamId : "unknown sender " + senderKey;
        Plugin.Log?.LogWarning("Game-connection moderation request from " + who + " refused: " + reason + ". No action was taken.");

        HostJournalController.BeginSurface(NetworkCarriedRequestPolicy.RefusedSurface);
        try
        {
            // Recorded as a failed "request" with an empty owner field, inside the refusal surface
            // so it is tagged apart from carried-out actions.
            HostJournalController.RecordAction("request", who, string.Empty, targetSteamId ?? string.Empty, false, "Refused: " + reason + ".");
        }
        finally
        {
            HostJournalController.EndSurface();
        }
    }

    // Asks Steam for fresh lobby data when the local player isn't in Steam's member list (the reconnect state).
    internal static void RefreshLobbyDataIfNotMember()
    {
        try
        {
            if (!SteamManager.Initialized || !Plugin.TryGetRescueLobby(out CSteamID lobby) || lobby == CSteamID.Nil)
            {
                return;
            }
            string local = SteamUser.GetSteamID().ToString();
            // Exactly one entry means the local player is listed. Zero or duplicate entries both
            // trigger a data request.
            if (CountSteamLobbyMembers(lobby, local) == 1)
            {
                return;
            }
            SteamMatchmaking.RequestLobbyData(lobby);
        }
        catch (Exception exception)
        {
            Plugin.Log?.LogDebug("Lobby data refresh for a non-member skipped: " + exception.GetType().Name + ": " + exception.Message);
        }
    }

    // PlayerSteamIDs is parallel to PlayerIDs: require both lists to line up, then count the sender's rows
    // and report the SteamID of its row.
    private static int CountSenderRows(PlayerID sender, out string claimedSteamId)
    {
        claimedSteamId = string.Empty;
        PlayerPanelController panel = NetworkSingleton<PlayerPanelController>.I;
        if (panel?.PlayerSteamIDs == null || panel.PlayerIDs == null || panel.PlayerSteamIDs.Count != panel.PlayerIDs.Count)
        {
            // Mismatched or missing lists count as zero rows, which NetworkCarriedRequestPolicy
            // receives like an unknown sender.
            return 0;
        }
        int count = 0;
        for (int index = 0; index < panel.PlayerIDs.Count; index++)
        {
            if (panel.PlayerIDs[index].Equals(sender))
            {
                count++;
                // When several rows match, the SteamID from the last one is kept. The count
                // returned lets the caller reject that case.
                claimedSteamId = (panel.PlayerSteamIDs[index] ?? string.Empty);
            }
        }
        return count;
    }

    /// <summary>
    /// Entry point shared by the host's own commands and both Helper paths. It re-checks owned-host
    /// status and issuer authorization on every call, rewrites the incident ID for Helper issuers,
    /// then dispatches on the exact action string. Every dispatched action, including an
    /// unrecognized one, is journaled with its result, but the two refusals above the dispatch
    /// return before the journal write.
    /// </summary>
    internal static bool TryExecuteHostAction(string action, string targetSteamId, string incidentId, string issuerSteamId, out string message)
    {
        message = "Nothing happened.";
        if (!TryGetOwnedHostLobby(out CSteamID lobby, out string ownerSteamId))
        {
            message = "Only the lobby host can do that. Nothing happened.";
            return false;
        }
        if (!ModerationAuthorizationPolicy.IsAuthorizedIssuer(issuerSteamId, ownerSteamId, Plugin.LobbyHelpers?.Value ?? string.Empty, Plugin.LobbyHelperOwnerSteamId?.Value ?? string.Empty, hasLobby: true))
        {
            message = "The person asking isn't an assigned Helper in this lobby. Nothing happened.";
            return false;
        }
        // Marks incident IDs that came from a Helper's own view. Example: a Helper sends "abc" and
        // the ledger gets "issuer-local:abc". A host-issued ID, or "none" in any letter case, is
        // passed through unchanged.
        string ledgerIncidentId = !string.Equals(issuerSteamId, ownerSteamId, StringComparison.Ordinal) && !string.Equals(incidentId, "none", StringComparison.OrdinalIgnoreCase)
            ? "issuer-local:" + incidentId
            : incidentId;
        bool ok;
        // Matching is exact and case-sensitive; "Ban" falls through to the unrecognized branch.
        if (action == "ban")
        {
            // A direct ban supersedes a pending kick for the same SteamID (otherwise the watcher would
            // silently strip this ban when the kick expires).
            CancelPendingKick(targetSteamId);
            ok = TryBan(lobby, ownerSteamId, issuerSteamId, targetSteamId, ledgerIncidentId, out message);
        }
        else if (action == "unban")
        {
            ok = TryUnban(targetSteamId, issuerSteamId, ledgerIncidentId, out message);
        }
        else if (action == "kick")
        {
            ok = TryKick(lobby, ownerSteamId, issuerSteamId, targetSteamId, ledgerIncidentId, out message);
        }
        else if (action == "mute")
        {
            // Mute and unmute take no incident ID; their state lives only in LobbyMutedSteamIds.
            ok = TryMute(ownerSteamId, issuerSteamId, targetSteamId, out message);
        }
        else if (action == "unmute")
        {
            ok = TryUnmute(targetSteamId, out message);
        }
        else
        {
            message = "That action isn't recognized. Nothing happened.";
            ok = false;
        }

        HostJournalController.RecordAction(action, issuerSteamId, ownerSteamId, targetSteamId, ok, message);
        return ok;
    }

    internal static string[] GetCurrentPlayerSteamIds()
    {
        // Only SteamIDs the identity evidence controller counts as verified; its extra output is
        // discarded.
        return PlayerIdentityEvidenceController
            .GetVerifiedCurrentSteamIds(out _)
            .ToArray();
    }

    /// <summary>
    /// Saved ban IDs that pass IsSteamId64, with duplicates removed. A missing DataManager or ban
    /// data, or any exception, gives an empty array. Unlike TryGetNativeBanRecords it performs no
    /// host check.
    /// </summary>
    internal static string[] GetBannedSteamIds()
    {
        try
        {
            return MonoSingleton<DataManager>.I?.BanData?.BanServerPlayers?
                .Where(ModerationProtocolPolicy.IsSteamId64)
                .Distinct(StringComparer.Ordinal)
                .ToArray() ?? Array.Empty<string>();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    // Saved bans as SteamID/nickname pairs read from one snapshot. Host-only; on failure an empty list
    // is returned. The nickname is untrusted game data.
    internal static IReadOnlyList<NativeBanRecord> GetNativeBanRecords()
    {
        return TryGetNativeBanRecords(out IReadOnlyList<NativeBanRecord> records, out _)
            ? records
            : Array.Empty<NativeBanRecord>();
    }

    /// <summary>
    /// Host-only read of the saved bans as pairs. The ID and nickname lists are parallel, so index
    /// i of one belongs to index i of the other, and unequal lengths fail. Entries that fail
    /// IsSteamId64 are skipped. A repeated valid ID fails the whole read rather than returning a
    /// partial list.
    /// </summary>
    internal static bool TryGetNativeBanRecords(out IReadOnlyList<NativeBanRecord> records, out string error)
    {
        records = Array.Empty<NativeBanRecord>();
        error = string.Empty;
        if (!Plugin.CanManageHelpers())
        {
            error = "only the lobby host can see the ban list";
            return false;
        }
        try
        {
            BanData data = MonoSingleton<DataManager>.I?.BanData;
            if (data?.BanServerPlayers == null || data.BanServerPlayerNicks == null
                || data.BanServerPlayers.Count != data.BanServerPlayerNicks.Count)
            {
                error = "the ban list couldn't be read right now";
                return false;
            }
            var list = new List<NativeBanRecord>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (int index = 0; index < data.BanServerPlayers.Count; index++)
            {
                string steamId = data.BanServerPlayers[index] ?? string.Empty;
                if (ModerationProtocolPolicy.IsSteamId64(steamId))
                {
                    if (!seen.Add(steamId))
                    {
                        error = "the ban list has a repeated entry, so it can't be shown right now";
                        return false;
                    }
                    // A null nickname becomes empty, so every record has a non-null name.
                    list.Add(new NativeBanRecord(steamId, data.BanServerPlayerNicks[index] ?? string.Empty));
                }
            }
            records = list;
            return true;
        }
        catch (Exception exception)
        {
            error = "the ban list couldn't be read right now (" + exception.GetType().Name + ")";
            return false;
        }
    }

    /// <summary>
    /// Adds a SteamID to the game's saved ban list and, for a player in the game, removes them at
    /// once. It checks the roster, picks the target row, classifies presence, applies the policy
    /// for that presence, appends the ID and nickname pair, arms the audit and saves. A failed save
    /// rolls everything back. The ban is saved before the live removal, so a failed removal still
    /// leaves the ban in force.
    /// </summary>
    private static bool TryBan(
        CSteamID lobby,
        string ownerSteamId,
        string issuerSteamId,
        string targetSteamId,
        string incidentId,
        out string message)
    {
        message = "No ban was made.";
        PlayerPanelController panel = NetworkSingleton<PlayerPanelController>.I;
        if (panel?.PlayerSteamIDs == null
            || panel.PlayerIDs == null
            || panel.PlayerSteamIDs.Count != panel.PlayerIDs.Count)
        {
            message = "The game's player list isn't ready yet. Nothing happened.";
            return false;
        }

        // Match the target by SteamID and prefer the single row the network still holds a connection for.
        // The presence policy classifies the evidence; ambiguous matches fail closed.
        int targetIndex = panel.PlayerSteamIDs.FindIndex(id => string.Equals(id, targetSteamId, StringComparison.Ordinal));
        int matches = panel.PlayerSteamIDs.Count(id => string.Equals(id, targetSteamId, StringComparison.Ordinal));
        int steamMatches = CountSteamLobbyMembers(lobby, targetSteamId);
        // When the connection state can't be read, networkState is false and classification uses
        // ClassifyWithoutLiveness instead.
        bool networkState = TryCountLiveTargetRows(panel, targetSteamId, out int liveMatches, out int liveIndex);
        // A single live row replaces the first textual match, so a stale duplicate row earlier in
        // the list is not the one acted on.
        if (networkState && liveMatches == 1)
        {
            targetIndex = liveIndex;
        }
        // The chosen row counts as safe only if its PlayerID occurs exactly once in the roster.
        // For example, two rows sharing one PlayerID make it unsafe. The bounds check keeps a -1
        // index from being read.
        bool safeRow = targetIndex >= 0 && targetIndex < panel.PlayerIDs.Count
            && panel.PlayerIDs.Count(id => id.Equals(panel.PlayerIDs[targetIndex])) == 1;
        BanTargetPresence presence = networkState
            ? BanTargetPresencePolicy.Classify(steamMatches, matches, liveMatches, safeRow)
            : BanTargetPresencePolicy.ClassifyWithoutLiveness(targetIndex >= 0, matches, safeRow, steamMatches);

        // Connected or reconnected players, players absent from the game and players still loading may be
        // banned; anything else is refused.
        bool present = presence is BanTargetPresence.Connected or BanTargetPresence.Reconnected;
        bool absent = presence == BanTargetPresence.Absent;
        bool loading = presence == BanTargetPresence.Loading;
        bool protectedVictim = CloneIncidentLedger.IsProtectedVictim(targetSteamId);
        // This runs before any refusal below, so the target's PurrNet ID and presence class are
        // noted whether or not the ban goes ahead.
        HostJournalController.NoteTarget(name: string.Empty, purrNetId: targetIndex >= 0 && targetIndex < panel.PlayerIDs.Count ? panel.PlayerIDs[targetIndex].ToString() : string.Empty, presence.ToString().ToUpperInvariant());
        // Any presence other than Connected, Reconnected, Absent or Loading is refused.
        if (!present && !absent && !loading)
        {
            message = "That player couldn't be matched safely, so nothing happened.";
            return false;
        }
        // Each presence has its own rule. Present players go through CanBanTarget. Loading players
        // go through CanSaveWithoutLiveRow. Absent players go through CanSave, which fills message
        // when it refuses.
        if (present)
        {
            if (!ModerationAuthorizationPolicy.CanBanTarget(targetSteamId, ownerSteamId, Plugin.LobbyHelpers?.Value ?? string.Empty, issuerSteamId, protectedVictim, targetIsPresent: present))
            {
                message = "That player can't be banned from here (they're the host, a Helper, you, someone being copied, or couldn't be matched safely). Nothing happened.";
                return false;
            }
        }
        else if (loading)
        {
            if (!OfflineBanPolicy.CanSaveWithoutLiveRow(ownerSteamId, issuerSteamId, targetSteamId, Plugin.LobbyHelpers?.Value ?? string.Empty, protectedVictim, out message))
            {
                return false;
            }
        }
        else
        {
            if (!OfflineBanPolicy.CanSave(ownerSteamId, issuerSteamId, targetSteamId, Plugin.LobbyHelpers?.Value ?? string.Empty, protectedVictim, targetIsAbsent: absent, out message))
            {
                return false;
            }
        }

        DataManager data = MonoSingleton<DataManager>.I;
        BanData banData = data?.BanData;
        if (banData?.BanServerPlayers == null
            || banData.BanServerPlayerNicks == null
            || banData.BanServerPlayers.Count != banData.BanServerPlayerNicks.Count)
        {
            message = "The ban list couldn't be read right now. Nothing happened.";
            return false;
        }
        // Already listed counts as success and adds no second pair. Because this returns early, a
        // present player is not removed by this call.
        if (banData.BanServerPlayers.Contains(targetSteamId))
        {
            message = $"Steam …{Suffix(targetSteamId)} is already on the game's ban list.";
            return true;
        }

        // Absent players are saved with an "(offline)" nickname; for present players a resolved identity
        // supplies the journal and audit labels.
        string nickname = absent ? SafeOfflinePersona(targetSteamId) : SafePersona(targetSteamId);
        string targetDisplayName = nickname;
        string targetPersona = nickname;
        string targetRole = absent ? "ABSENT" : loading ? "LOADING" : presence == BanTargetPresence.Reconnected ? "RECONNECTED" : "PLAYER";
        // Only a present player's exactly resolved identity replaces the labels for the journal
        // and the audit; the stored nickname stays as chosen above.
        if (present && PlayerIdentityEvidenceController.TryResolveExact(targetSteamId, out PlayerIdentityEvidence identity, out _))
        {
            targetDisplayName = identity.DisplayNameRaw;
            targetPersona = identity.SteamPersona;
            targetRole = identity.Role;
        }
        HostJournalController.NoteTarget(targetDisplayName, targetIndex >= 0 && targetIndex < panel.PlayerIDs.Count ? panel.PlayerIDs[targetIndex].ToString() : string.Empty, targetRole);
        // The pair is appended to the end of both lists, which is what lets the rollback below
        // remove the last element of each.
        banData.BanServerPlayers.Add(targetSteamId);
        banData.BanServerPlayerNicks.Add(nickname);
        // Armed before the save so the audit matches a persisted change. It is cancelled if the
        // save throws.
        SessionAuditController.ArmPersistedModerationAudit(
            "ban-added",
            absent ? "galsavia-sidban-offline" : loading ? "galsavia-sidban-loading" : "galsavia-sidban-live",
            targetSteamId,
            targetDisplayName,
            targetPersona,
            issuerSteamId,
            incidentId,
            targetRole);
        try
        {
            data.SaveBanData();
        }
        catch (Exception exception)
        {
            SessionAuditController.CancelPersistedModerationAudit();
            banData.BanServerPlayers.RemoveAt(banData.BanServerPlayers.Count - 1);
            banData.BanServerPlayerNicks.RemoveAt(banData.BanServerPlayerNicks.Count - 1);
            Plugin.Log?.LogWarning("Ban save failed and was rolled back: " + exception.GetType().Name + ".");
            message = "The ban couldn't be saved, so it was undone. Nothing changed.";
            return false;
        }
        // Absent and loading players are not removed; the message tells the issuer how to undo the
        // ban.
        if (!present)
        {
            message = absent
                ? $"Ban saved for Steam ID {targetSteamId}. They weren't in the lobby, so nobody was kicked. Use /sidunban {targetSteamId} to undo it."
                : $"Ban saved for Steam ID {targetSteamId}. They're in the Steam lobby but haven't connected to the game yet, so the game will turn them away when they connect and on any later join. Use /sidunban {targetSteamId} to undo it.";
            return true;
        }

        ChalkboardPersistenceController.NotifyModerationBoardReview(targetSteamId);
        PlayerController host = NetworkSingleton<TextChannelManager>.I?.MainPlayerController;
        if (host == null)
        {
            message = $"Ban saved for Steam …{Suffix(targetSteamId)}, but removing them from the lobby right now couldn't be confirmed.";
            return true;
        }
        try
        {
            // Removes the player through the game's own ban call, using the row chosen above.
            host.BanRPC(panel.PlayerIDs[targetIndex], true);
            // With incident "none" the message ends at the SteamID; otherwise the incident ID is
            // added in parentheses, plus a note when the player had reconnected.
            message = $"Banned Steam …{Suffix(targetSteamId)}{(incidentId == "none" ? "." : $" ({incidentId}). The player being copied was not touched.")}{(presence == BanTargetPresence.Reconnected ? " They had reconnected, so they were in the game but not in Steam's lobby list." : string.Empty)}";
            return true;
        }
        catch (Exception exception)
        {
            // Ban already persisted above, so it still protects a reconnect; only the eager kick failed.
            Plugin.Log?.LogWarning($"Ban saved but the live kick raised {exception.GetType().Name} for Steam …{Suffix(targetSteamId)}.");
            message = $"Ban saved for Steam …{Suffix(targetSteamId)}, but removing them from the lobby right now didn't work.";
            return true;
        }
    }

    /// <summary>
    /// Removes a SteamID and its nickname from the saved ban list at the first exact match and
    /// saves. If the save throws, both entries are re-inserted at the same index, so the parallel
    /// lists keep their order. An ID that is not listed returns false. TickPendingKicks also uses
    /// this to lift a kick's temporary ban.
    /// </summary>
    private static bool TryUnban(string targetSteamId, string issuerSteamId, string incidentId, out string message)
    {
        message = "No unban was made.";
        DataManager data = MonoSingleton<DataManager>.I;
        BanData banData = data?.BanData;
        if (banData?.BanServerPlayers == null
            || banData.BanServerPlayerNicks == null
            || banData.BanServerPlayers.Count != banData.BanServerPlayerNicks.Count)
        {
            message = "The ban list couldn't be read right now. Nothing happened.";
            return false;
        }

        int index = banData.BanServerPlayers.FindIndex(id => string.Equals(id, targetSteamId, StringComparison.Ordinal));
        if (index < 0)
        {
            message = $"Steam …{Suffix(targetSteamId)} isn't on the game's ban list.";
            return false;
        }

        string removedId = banData.BanServerPlayers[index];
        string removedNick = banData.BanServerPlayerNicks[index];
        // The saved pair is the only readable label for a banned SteamID; record it before removal.
        HostJournalController.NoteTarget(name: removedNick, purrNetId: string.Empty, label: "SAVED BAN");
        banData.BanServerPlayers.RemoveAt(index);
        banData.BanServerPlayerNicks.RemoveAt(index);
        // The audit stores the removed nickname as the display name and the current persona
        // separately.
        SessionAuditController.ArmPersistedModerationAudit("ban-removed", "galsavia-sidunban", targetSteamId, removedNick, SafePersona(targetSteamId), issuerSteamId, incidentId, "SAVED BAN");
        try
        {
            data.SaveBanData();
            message = $"Ban lifted for Steam …{Suffix(targetSteamId)}.";
            return true;
        }
        catch (Exception exception)
        {
            SessionAuditController.CancelPersistedModerationAudit();
            banData.BanServerPlayers.Insert(index, removedId);
            banData.BanServerPlayerNicks.Insert(index, removedNick);
            Plugin.Log?.LogWarning("Unban save failed and was rolled back: " + exception.GetType().Name + ".");
            message = "The ban couldn't be lifted, so nothing changed.";
            return false;
        }
    }

    /// <summary>
    /// Carries out a kick as a temporary ban. It refuses when the target is already banned, when
    /// connection state can't be read, or when the target is not Connected or Reconnected. It then
    /// bans through TryBan and queues a PendingKick so TickPendingKicks can lift the ban after the
    /// player leaves. TryBan's own message goes only to the log; the issuer sees the kick message.
    /// </summary>
    private static bool TryKick(
        CSteamID lobby,
        string ownerSteamId,
        string issuerSteamId,
        string targetSteamId,
        string incidentId,
        out string message)
    {
        message = "No kick was made.";
        PlayerPanelController panel = NetworkSingleton<PlayerPanelController>.I;
        if (panel?.PlayerSteamIDs == null
            || panel.PlayerIDs == null
            || panel.PlayerSteamIDs.Count != panel.PlayerIDs.Count)
        {
            message = "The game's player list isn't ready yet. Nothing happened.";
            return false;
        }
        // Already banned means an earlier ban holds this SteamID, and the kick's follow-up unban would lift it.
        if (MonoSingleton<DataManager>.I?.BanData?.BanServerPlayers?.Contains(targetSteamId) == true)
        {
            message = $"Steam …{Suffix(targetSteamId)} is already banned; a kick would lift that ban. Use /sidunban {targetSteamId} if that's what you want.";
            return false;
        }

        // Without liveness the later unban could not confirm the player left, so the kick is
        // refused outright.
        if (!TryCountLiveTargetRows(panel, targetSteamId, out int liveRows, out int liveIndex))
        {
            message = "The game couldn't say who is connected right now, so a kick can't confirm the player left. Use ban if you want them kept out.";
            return false;
        }
        // Prefers the sole live row; otherwise it falls back to the first row with that SteamID.
        int targetIndex = liveRows == 1 ? liveIndex : panel.PlayerSteamIDs.FindIndex(id => string.Equals(id, targetSteamId, StringComparison.Ordinal));
        int matches = panel.PlayerSteamIDs.Count(id => string.Equals(id, targetSteamId, StringComparison.Ordinal));
        bool safeRow = targetIndex >= 0 && targetIndex < panel.PlayerIDs.Count
            && panel.PlayerIDs.Count(id => id.Equals(panel.PlayerIDs[targetIndex])) == 1;
        BanTargetPresence presence = BanTargetPresencePolicy.Classify(CountSteamLobbyMembers(lobby, targetSteamId), matches, liveRows, safeRow);
        if (presence != BanTargetPresence.Connected && presence != BanTargetPresence.Reconnected)
        {
            Plugin.Log?.LogInfo($"Kick skipped for Steam …{Suffix(targetSteamId)}: presence={presence}.");
            message = $"Nothing to kick: Steam …{Suffix(targetSteamId)} isn't connected right now. Use ban if you want them kept out.";
            return false;
        }

        // A kick is a ban that is lifted again once the player has left.
        if (!TryBan(lobby, ownerSteamId, issuerSteamId, targetSteamId, incidentId, out message))
        {
            return false;
        }

        // The start time is in DateTime ticks of 100 ns, so 1 second equals 10,000,000 ticks when
        // TickPendingKicks measures elapsed time.
        PendingKicks.Add(new PendingKick { TargetSteamId = targetSteamId, IssuerSteamId = issuerSteamId, IncidentId = incidentId, StartedUtcTicks = DateTime.UtcNow.Ticks });
        Plugin.Log?.LogInfo($"Kick started for Steam …{Suffix(targetSteamId)} via the game's ban flow; ban step: {message}");
        message = "Kick started: the player is removed and their ban lifts by itself within 20 s.";
        return true;
    }

    /// <summary>
    /// Flags matching pending kicks in place rather than removing them. TickPendingKicks then
    /// passes PromotedToBan to KickFollowUpPolicy and removes the entry.
    /// </summary>
    private static void CancelPendingKick(string targetSteamId)
    {
        foreach (PendingKick kick in PendingKicks)
        {
            if (string.Equals(kick.TargetSteamId, targetSteamId, StringComparison.Ordinal))
            {
                kick.PromotedToBan = true;
            }
        }
    }

    // Resolves pending kicks: the ban is lifted once the player has left; on timeout, on cancellation by an
    // explicit ban, or when hosting ends, the ban stays.
    internal static void TickPendingKicks()
    {
        // Nothing is pending, so Steam and the network are not touched.
        if (PendingKicks.Count == 0)
        {
            return;
        }
        bool host;
        try
        {
            // An exception while reading host state counts as not hosting.
            host = NetworkManager.main != null && NetworkManager.main.isHost;
        }
        catch (Exception)
        {
            host = false;
        }
        string local;
        try
        {
            local = SteamUser.GetSteamID().ToString();
        }
        catch (Exception)
        {
            local = string.Empty;
        }
        // Once hosting has ended, every pending kick is journaled as incomplete and dropped. Their
        // bans stay on the list.
        if (!host)
        {
            foreach (PendingKick kick in PendingKicks)
            {
                HostJournalController.BeginSurface("kick follow-up");
                try
                {
                    HostJournalController.RecordAction("kick-timeout", local, local, kick.TargetSteamId, false,
                        "Kick incomplete: the player is still banned. Unban manually if you want. (hosting ended while the kick was pending; requested by Steam " + kick.IssuerSteamId + ")");
                }
                finally
                {
                    HostJournalController.EndSurface();
                }
            }
            PendingKicks.Clear();
            return;
        }
        // Hosting but unable to read the local SteamID: kicks are kept for a later tick instead of
        // being resolved with an empty issuer.
        if (local.Length == 0)
        {
            return;
        }
        PlayerPanelController panel = NetworkSingleton<PlayerPanelController>.I;
        long now = DateTime.UtcNow.Ticks;
        // Walks backwards so RemoveAt does not shift entries that have not been visited yet.
        for (int index = PendingKicks.Count - 1; index >= 0; index--)
        {
            PendingKick kick = PendingKicks[index];
            // When live rows can't be counted, the policy is told the player still holds one row,
            // so an unreadable state never reads as "left".
            int rows = 1;
            if (panel?.PlayerSteamIDs != null && panel.PlayerIDs != null && TryCountLiveTargetRows(panel, kick.TargetSteamId, out int liveRows, out _))
            {
                rows = liveRows;
            }
            KickFollowUp follow = KickFollowUpPolicy.Decide(rows, now - kick.StartedUtcTicks, kick.PromotedToBan);
            if (follow == KickFollowUp.Wait)
            {
                continue;
            }
            // Removed before acting, so a follow-up that throws is not retried; the catch reports
            // that the ban remains.
            PendingKicks.RemoveAt(index);
            HostJournalController.BeginSurface("kick follow-up");
            try
            {
                if (follow == KickFollowUp.Unban)
                {
                    // The follow-up unban runs with the local host as issuer; the original
                    // requester appears only in the journal text.
                    bool ok = TryUnban(kick.TargetSteamId, local, kick.IncidentId, out string unbanMessage);
                    HostJournalController.RecordAction("unban", local, local, kick.TargetSteamId, ok, "Kick complete (requested by Steam " + kick.IssuerSteamId + "): " + unbanMessage);
                    Plugin.AddLocalNotificationWithToast(Plugin.FormatGalsaViaAction("Kick", (ok ? "complete: the player left and the ban was lifted. " : "the player left but the ban could not be lifted: ") + unbanMessage, warning: !ok));
                }
                else if (follow == KickFollowUp.FailTowardBan)
                {
                    HostJournalController.RecordAction("kick-timeout", local, local, kick.TargetSteamId, false,
                        "Kick incomplete: the player is still banned. Unban manually if you want. (requested by Steam " + kick.IssuerSteamId + ")");
                    Plugin.AddLocalNotificationWithToast(Plugin.FormatGalsaViaAction("Kick", "Kick incomplete: the player is still banned. Unban manually if you want.", warning: true));
                }
                else
                {
                    HostJournalController.RecordAction("kick-cancelled", local, local, kick.TargetSteamId, true,
                        "An explicit ban was issued while the kick was pending; the ban stays.");
                }
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogWarning("Kick follow-up failed safely for Steam …" + Suffix(kick.TargetSteamId) + ": " + exception.GetType().Name + ": " + exception.Message + ". Kick incomplete: the player is still banned. Unban manually if you want.");
                Plugin.AddLocalNotificationWithToast(Plugin.FormatGalsaViaAction("Kick", "Kick incomplete: the player is still banned. Unban manually if you want.", warning: true));
            }
            finally
            {
                HostJournalController.EndSurface();
            }
        }
    }

    // -------- Lobby-wide mute ----------

    private static readonly HashSet<string> LobbyMutedSteamIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Kicks waiting for their follow-up, in the order they were started; added by TryKick and
    /// resolved by TickPendingKicks.
    /// </summary>
    private static readonly List<PendingKick> PendingKicks = new();
    /// <summary>
    /// A mutable class, so CancelPendingKick can set PromotedToBan on the entry already in the
    /// list.
    /// </summary>
    private sealed class PendingKick
    {
        public string TargetSteamId;
        public string IssuerSteamId;
        public string IncidentId;
        /// <summary>
        /// DateTime.UtcNow.Ticks at the moment the kick's ban was saved.
        /// </summary>
        public long StartedUtcTicks;
        public bool PromotedToBan;
    }
    /// <summary>
    /// Set after the first unresolvable chat sender; nothing in this class clears it.
    /// </summary>
    private static bool _muteResolveWarningLogged;

    // Mute = the host stops relaying that player's chat to everyone. Host-local state for this hosting session.
    private static bool TryMute(string ownerSteamId, string issuerSteamId, string targetSteamId, out string message)
    {
        message = "No mute was made.";
        PlayerPanelController panel = NetworkSingleton<PlayerPanelController>.I;
        if (panel?.PlayerSteamIDs == null || panel.PlayerIDs == null || panel.PlayerSteamIDs.Count != panel.PlayerIDs.Count)
        {
            message = "The game's player list isn't ready yet. Nothing happened.";
            return false;
        }
        // Requires exactly one connected row for the SteamID; unreadable liveness also refuses.
        if (!TryCountLiveTargetRows(panel, targetSteamId, out int liveMatches, out int liveIndex) || liveMatches != 1)
        {
            message = "That player couldn't be matched safely, so nothing happened.";
            return false;
        }
        // Uses the same protection rule as banning a present player, so the host, Helpers, the
        // issuer and protected victims cannot be muted.
        if (!ModerationAuthorizationPolicy.CanBanTarget(targetSteamId, ownerSteamId, Plugin.LobbyHelpers?.Value ?? string.Empty, issuerSteamId, CloneIncidentLedger.IsProtectedVictim(targetSteamId), targetIsPresent: true))
        {
            message = "That player can't be muted from here (they're the host, a Helper, you, or someone being copied). Nothing happened.";
            return false;
        }
        // Muting twice still returns true, with an "Already muted" message.
        bool added = LobbyMutedSteamIds.Add(targetSteamId);
        HostJournalController.NoteTarget(SafePersona(targetSteamId), panel.PlayerIDs[liveIndex].ToString(), "PLAYER");
        message = (added ? "Lobby-wide mute on: " : "Already muted lobby-wide: ")
                  + $"the host no longer relays chat from Steam …{Suffix(targetSteamId)} to anyone, including you. Their own messages stop appearing for them as well, so they will notice. Voice is unaffected. Lasts for this hosting session; /sidunmute {targetSteamId} reverses it.";
        return true;
    }

    /// <summary>
    /// Returns false when the SteamID was not muted, so the journal records that unmute as
    /// unsuccessful.
    /// </summary>
    private static bool TryUnmute(string targetSteamId, out string message)
    {
        bool removed = LobbyMutedSteamIds.Remove(targetSteamId);
        HostJournalController.NoteTarget(SafePersona(targetSteamId), string.Empty, "PLAYER");
        message = removed ? $"Lobby-wide mute off for Steam …{Suffix(targetSteamId)}; the host relays their chat again." : $"Steam …{Suffix(targetSteamId)} was not muted lobby-wide.";
        return removed;
    }

    // Host-side check before relaying a chat message. The sender is resolved through the game's own
    // PlayerPanelController rows; an unresolvable sender is let through. The empty-set path keeps the
    // check free when no one is muted.
    internal static bool ShouldDropChatFromSender(PlayerID sender)
    {
        if (LobbyMutedSteamIds.Count == 0)
        {
            return false;
        }
        try
        {
            PlayerPanelController panel = NetworkSingleton<PlayerPanelController>.I;
            if (panel?.PlayerSteamIDs == null || panel.PlayerIDs == null || panel.PlayerSteamIDs.Count != panel.PlayerIDs.Count)
            {
                return false;
            }
            // Counts every roster row with the sender's PlayerID and keeps the SteamID of the last
            // one; LobbyMutePolicy then decides whether that count identifies the sender.
            int matches = 0;
            string senderId = string.Empty;
            for (int index = 0; index < panel.PlayerIDs.Count; index++)
            {
                if (panel.PlayerIDs[index].Equals(sender))
                {
                    matches++;
                    senderId = panel.PlayerSteamIDs[index] ?? string.Empty;
                }
            }
            if (!LobbyMutePolicy.TryResolveSender(matches))
            {
                // Fail open (never block lobby chat) but warn once per session so an ineffective mute is
                // diagnosable from the log.
                if (!_muteResolveWarningLogged)
                {
                    _muteResolveWarningLogged = true;
                    Plugin.Log?.LogWarning("Lobby-wide mute: a chat sender could not be mapped to exactly one roster row (" + matches + " matches); the message was let through. Logged once per session.");
                }
                return false;
            }
            // The drop decision is made on the resolved SteamID, not on the network PlayerID.
            return LobbyMutePolicy.ShouldDrop(senderId, LobbyMutedSteamIds);
        }
        catch (Exception exception)
        {
            Plugin.Log?.LogWarning("Lobby-wide mute check failed open: " + exception.GetType().Name + ": " + exception.Message);
            return false;
        }
    }

    // True only when the local player owns the current Steam lobby and is the network host.
    internal static bool TryGetOwnedHostLobby(out CSteamID lobby, out string ownerSteamId)
    {
        lobby = CSteamID.Nil;
        ownerSteamId = string.Empty;
        if (!Plugin.TryGetRescueLobby(out lobby) || lobby == CSteamID.Nil
            || !SteamManager.Initialized || NetworkManager.main == null || !NetworkManager.main.isHost)
        {
            return false;
        }
        CSteamID owner = SteamMatchmaking.GetLobbyOwner(lobby);
        CSteamID local = SteamUser.GetSteamID();
        // An owner of Nil, or any owner other than the local Steam user, gives false.
        if (owner == CSteamID.Nil || owner != local)
        {
            return false;
        }
        ownerSteamId = owner.ToString();
        return true;
    }

    /// <summary>
    /// Exactly one entry; zero or duplicate entries both give false.
    /// </summary>
    private static bool IsUniqueSteamLobbyMember(CSteamID lobby, string steamId)
    {
        return CountSteamLobbyMembers(lobby, steamId) == 1;
    }

    // Counts only the target's rows the network still holds a connection for. Returns false (0, -1) when
    // the connection state can't be read.
    private static bool TryCountLiveTargetRows(PlayerPanelController panel, string steamId, out int liveRows, out int liveIndex)
    {
        liveRows = 0;
        liveIndex = -1;
        try
        {
            NetworkManager manager = NetworkManager.main;
            // Connection state is only read on the server; clients get false.
            if (manager == null || !manager.isServer || manager.playerModule == null)
            {
                return false;
            }
            // Bounded by both list lengths, so mismatched lists are not indexed past either end.
            // liveIndex ends on the last connected matching row.
            for (int index = 0; index < panel.PlayerSteamIDs.Count && index < panel.PlayerIDs.Count; index++)
            {
                if (!string.Equals(panel.PlayerSteamIDs[index], steamId, StringComparison.Ordinal))
                {
                    continue;
                }
                if (manager.playerModule.IsPlayerConnected(panel.PlayerIDs[index]))
                {
                    liveRows++;
                    liveIndex = index;
                }
            }
            return true;
        }
        catch (Exception)
        {
            liveRows = 0;
            liveIndex = -1;
            return false;
        }
    }

    /// <summary>
    /// Counts how many Steam lobby member entries have this SteamID string. Exceptions are left to
    /// the caller's handler. For example, 0 means not listed and 2 means a duplicate entry.
    /// </summary>
    private static int CountSteamLobbyMembers(CSteamID lobby, string steamId)
    {
        int members = SteamMatchmaking.GetNumLobbyMembers(lobby);
        int count = 0;
        for (int index = 0; index < members; index++)
        {
            CSteamID member = SteamMatchmaking.GetLobbyMemberByIndex(lobby, index);
            if (string.Equals(member.ToString(), steamId, StringComparison.Ordinal))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Returns false for a nonce seen within the last 128 accepted ones. When a 129th distinct
    /// nonce is added, the oldest is evicted and would be accepted again, leaving the request
    /// freshness check that runs earlier to turn it away.
    /// </summary>
    private static bool RememberNonce(string nonce)
    {
        if (!SeenNonces.Add(nonce))
        {
            return false;
        }
        NonceOrder.Enqueue(nonce);
        while (NonceOrder.Count > 128)
        {
            SeenNonces.Remove(NonceOrder.Dequeue());
        }
        return true;
    }

    /// <summary>
    /// Returns a one-line label of at most 48 characters. A SteamID that doesn't parse as ulong, or
    /// a blank persona name, falls back to "Steam …" plus the last six characters. Carriage returns
    /// and line feeds become spaces so a name cannot break journal or log lines.
    /// </summary>
    private static string SafePersona(string steamId)
    {
        if (!ulong.TryParse(steamId, out ulong raw))
        {
            return "Steam …" + Suffix(steamId);
        }

        string text = SteamFriends.GetFriendPersonaName(new CSteamID(raw)) ?? string.Empty;
        text = text.Replace("\r", " ").Replace("\n", " ").Trim();
        return string.IsNullOrWhiteSpace(text)
            ? "Steam …" + Suffix(steamId)
            : (text.Length <= 48 ? text : text.Substring(0, 48));
    }

    // The "(offline)" variant for players who aren't in the game; capped at 48 characters.
    private static string SafeOfflinePersona(string steamId)
    {
        // The cap applies after the marker is added. For example, a 45-character name plus "
        // (offline)" is 55 characters and is cut to 48, losing part of the marker.
        string withSuffix = SafePersona(steamId) + " (offline)";
        return withSuffix.Length <= 48 ? withSuffix : withSuffix.Substring(0, 48);
    }

    /// <summary>
    /// Shows at most the last six characters of a SteamID. For example, "12345678" gives "345678".
    /// Shorter strings are returned whole, and null gives "unknown".
    /// </summary>
    private static string Suffix(string steamId)
    {
        if (steamId == null)
        {
            return "unknown";
        }
        return steamId.Length <= 6 ? steamId : steamId.Substring(steamId.Length - 6);
    }
}
