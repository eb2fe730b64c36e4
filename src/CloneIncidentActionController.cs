/*
 * Runs the user-facing actions for Clone Shield incidents kept in CloneIncidentLedger: listing,
 * copying IDs or a ban-preview command, local dismissal, and resolution for the whole lobby. Each
 * user action first requires Plugin.CanUseLobbySafety; the roster-reconciliation markers and the
 * host and peer polls don't check it. Lobby-wide resolution travels through Steam lobby data. The
 * host writes a value under LobbyDataKey, which PollHostResolutionMetadata reads and applies on
 * each client. A non-host writes a request under its own member-data key, which
 * PollHostMemberDataRequests reads, ProcessResolutionRequest vets, and the host then republishes
 * as a lobby value. The static replay, rate-limit and poll state lasts until ResetLobbyState
 * clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalsaVia.QoLTweaks.Core;
using GalsaVia.QoLTweaks.Patches;
using HarmonyLib;
using PurrNet;
using Steamworks;
using UnityEngine;

namespace GalsaVia.QoLTweaks
{
    internal static class CloneIncidentActionController
    {
        /// <summary>
        /// The member-data poll runs at most once per 1000 ms.
        /// </summary>
        private const int MemberDataPollIntervalMilliseconds = 1000;
        /// <summary>
        /// The set gives fast duplicate checks and the queue keeps insertion order. Together they
        /// form a replay memory that RememberResolutionNonce caps at 128 nonces.
        /// </summary>
        private static readonly HashSet<string> SeenResolutionNonces =
            new HashSet<string>(StringComparer.Ordinal);
        private static readonly Queue<string> ResolutionNonceOrder = new Queue<string>();
        /// <summary>
        /// Maps each sender's Steam ID to the Unix seconds of its last accepted request, for the
        /// two-second rate limit.
        /// </summary>
        private static readonly Dictionary<string, long> LastResolutionRequestByIssuer =
            new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// Nonce of the last lobby value processed, so the same lobby data read on later polls is
        /// skipped.
        /// </summary>
        private static string _lastLobbyResolutionNonce = string.Empty;
        /// <summary>
        /// Zero means the next host poll runs at once, which is the state ResetLobbyState restores.
        /// </summary>
        private static long _nextMemberDataPollUnixMilliseconds;

        internal static void ResetLobbyState()
        {
            SeenResolutionNonces.Clear();
            ResolutionNonceOrder.Clear();
            LastResolutionRequestByIssuer.Clear();
            _lastLobbyResolutionNonce = string.Empty;
            _nextMemberDataPollUnixMilliseconds = 0L;
        }

        /// <summary>
        /// Prunes the ledger at the current time, then returns a copied array ordered
        /// newest-observed first. Callers denied lobby safety get an empty list.
        /// </summary>
        internal static IReadOnlyList<CloneIncident> GetOpenIncidents()
        {
            bool ignoredPrivilegedMode;
            if (!Plugin.CanUseLobbySafety(out ignoredPrivilegedMode))
            {
                return Array.Empty<CloneIncident>();
            }

            CloneIncidentLedger.Prune(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            return CloneIncidentLedger.Snapshot
                .OrderByDescending(item => item.LastObservedUnixSeconds)
                .ToArray();
        }

        /// <summary>
        /// Same as GetOpenIncidents, but over the ledger's closed history.
        /// </summary>
        internal static IReadOnlyList<CloneIncident> GetIncidentHistory()
        {
            bool ignoredPrivilegedMode;
            if (!Plugin.CanUseLobbySafety(out ignoredPrivilegedMode))
            {
                return Array.Empty<CloneIncident>();
            }

            CloneIncidentLedger.Prune(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            return CloneIncidentLedger.HistorySnapshot
                .OrderByDescending(item => item.LastObservedUnixSeconds)
                .ToArray();
        }

        /// <summary>
        /// suspect selects the copier's ID and false selects the original player's. The whole ID
        /// goes to the clipboard, while the message shows only its Suffix.
        /// </summary>
        internal static bool TryCopySteamId(string incidentId, bool suspect, out string message)
        {
            bool ignoredPrivilegedMode;
            if (!Plugin.CanUseLobbySafety(out ignoredPrivilegedMode))
            {
                message = SteamIdModerationController.LobbySafetyDeniedMessage;
                return false;
            }
            CloneIncident incident;
            if (!CloneIncidentLedger.TryResolveIncident(incidentId, out incident))
            {
                message = "That Clone Shield incident is no longer open.";
                return false;
            }

            string value = suspect ? incident.SuspectSteamId : incident.VictimSteamId;
            GUIUtility.systemCopyBuffer = value;
            message = (suspect ? "Copier's" : "Original player's") +
                " Steam ID copied: …" + PlayerIdentityEvidenceController.Suffix(value) + ".";
            return true;
        }

        /// <summary>
        /// Only the text "/sidban " plus the incident ID goes to the clipboard. No ban is issued
        /// here.
        /// </summary>
        internal static bool TryCopyBanPreviewCommand(string incidentId, out string message)
        {
            bool ignoredPrivilegedMode;
            if (!Plugin.CanUseLobbySafety(out ignoredPrivilegedMode))
            {
                message = SteamIdModerationController.LobbySafetyDeniedMessage;
                return false;
            }
            CloneIncident incident;
            if (!CloneIncidentLedger.TryResolveIncident(incidentId, out incident))
            {
                message = "That Clone Shield incident is no longer open.";
                return false;
            }
            GUIUtility.systemCopyBuffer = "/sidban " + incident.Id;
            message = "Ban preview command copied for " + incident.Id +
                " (Steam …" + PlayerIdentityEvidenceController.Suffix(incident.SuspectSteamId) +
                "). Paste it to see a preview; nothing happens until you confirm.";
            return true;
        }

        /// <summary>
        /// A host publishes the resolution at once and closes the incident locally. Anyone else
        /// sends a request through lobby member data and leaves the incident open until the host's
        /// lobby value comes back.
        /// </summary>
        internal static bool TryResolveForLobby(string incidentId, out string message)
        {
            bool privilegedAuthority;
            if (!Plugin.CanUseLobbySafety(out privilegedAuthority))
            {
                message = SteamIdModerationController.LobbySafetyDeniedMessage;
                return false;
            }
            CloneIncident incident;
            if (!CloneIncidentLedger.TryResolveIncident(incidentId, out incident))
            {
                message = "That Clone Shield incident is no longer open.";
                return false;
            }
            bool hostAuthority;
            string authorityReason;
            if (!SteamIdModerationController.CanLocalIssue(out hostAuthority, out authorityReason))
            {
                message = authorityReason;
                return false;
            }

            // The nonce is the first 16 of the 32 hex digits in a GUID's "N" format. Together with
            // the issue time in seconds, it lets receivers reject replays and stale requests.
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var request = new CloneIncidentResolutionRequest(
                incident.VictimSteamId,
                incident.SuspectSteamId,
                incident.StableId,
                now,
                Guid.NewGuid().ToString("N").Substring(0, 16));
            if (hostAuthority)
            {
                if (!TryPublishHostResolution(request, out message))
                {
                    return false;
                }
                // The incident is closed locally only after the publish succeeds. An empty
                // resolver ID is passed when reading the local Steam ID throws.
                CloneIncidentLedger.MarkResolved(incident.Id, TryGetLocalSteamId(), now);
                PlayerIdentityRoleHighlightController.RefreshAll();
                RecordLifecycle("resolved", incident, "host-published", "lobby-safety-host");
                message = incident.Id + " resolved. It clears for everyone with QoL; nothing was posted in chat.";
                return true;
            }

            // A blank payload, a missing rescue lobby or a Nil lobby all return false before Steam
            // is called.
            string payload = CloneIncidentResolutionProtocolPolicy.BuildMemberDataRequest(
                request.VictimSteamId,
                request.SuspectSteamId,
                request.StableId,
                request.IssuedUnixSeconds,
                request.Nonce);
            CSteamID lobby;
            if (string.IsNullOrWhiteSpace(payload) ||
                !Plugin.TryGetRescueLobby(out lobby) || lobby == CSteamID.Nil)
            {
                message = "The request couldn't reach the host, so the incident stays open.";
                return false;
            }

            // Writing member data only puts the request where the host's poll can read it. Success
            // here means the request was sent, not that it was accepted.
            try
            {
                SteamMatchmaking.SetLobbyMemberData(
                    lobby,
                    CloneIncidentResolutionProtocolPolicy.MemberDataKey,
                    payload);
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogWarning(
                    "Clone Shield resolution request could not be published: " +
                    exception.GetType().Name + "; the incident stayed open.");
                message = "The request couldn't be sent, so the incident stays open.";
                return false;
            }

            message = "Sent to the host to check and carry out. " +
                incident.Id + " stays open until the host confirms.";
            return true;
        }

        internal static bool TryDismissLocal(string incidentId, out string message)
        {
            bool ignoredPrivilegedMode;
            if (!Plugin.CanUseLobbySafety(out ignoredPrivilegedMode))
            {
                message = SteamIdModerationController.LobbySafetyDeniedMessage;
                return false;
            }
            CloneIncident incident;
            // Both calls must succeed. The short-circuit means DismissLocal is never tried for an
            // ID that can't be resolved.
            if (!CloneIncidentLedger.TryResolveIncident(incidentId, out incident) ||
                !CloneIncidentLedger.DismissLocal(incidentId, DateTimeOffset.UtcNow.ToUnixTimeSeconds()))
            {
                message = "That Clone Shield incident is no longer open.";
                return false;
            }

            PlayerIdentityRoleHighlightController.RefreshAll();
            message = incidentId.ToUpperInvariant() + " dismissed for you only. Nothing changed for anyone else.";
            RecordLifecycle("dismissed-local", incident, "closed", "lobby-safety-local");
            return true;
        }

        internal static bool TryDismissAllOpenLocal(out string message)
        {
            bool ignoredPrivilegedMode;
            if (!Plugin.CanUseLobbySafety(out ignoredPrivilegedMode))
            {
                message = SteamIdModerationController.LobbySafetyDeniedMessage;
                return false;
            }

            // The open list is copied before dismissal, and a lifecycle record is written for each
            // incident in that copy, whatever count DismissAllOpenLocal returns.
            CloneIncident[] openIncidents = CloneIncidentLedger.Snapshot.ToArray();
            int dismissedCount = CloneIncidentLedger.DismissAllOpenLocal(
                DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            foreach (CloneIncident incident in openIncidents)
            {
                RecordLifecycle("dismissed-local", incident, "bulk-closed", "lobby-safety-local");
            }
            // Highlights refresh only when at least one incident was dismissed.
            if (dismissedCount > 0)
            {
                PlayerIdentityRoleHighlightController.RefreshAll();
            }

            message = dismissedCount == 0
                ? "No open Clone Shield incidents to dismiss."
                : "Dismissed " + dismissedCount + " open Clone Shield " +
                  (dismissedCount == 1 ? "incident" : "incidents") +
                  " for you only. No bans or Helpers changed, and nothing changed for anyone else.";
            return true;
        }

        /// <summary>
        /// Used by roster reconciliation, with no lobby-safety check. When the lookup succeeds but
        /// MarkStaleAbsent fails, the method returns false and incident still holds the entry that
        /// was found.
        /// </summary>
        internal static bool MarkStaleAbsent(string incidentId, out CloneIncident incident)
        {
            if (!CloneIncidentLedger.TryResolveIncident(incidentId, out incident))
            {
                return false;
            }
            if (!CloneIncidentLedger.MarkStaleAbsent(
                    incidentId, DateTimeOffset.UtcNow.ToUnixTimeSeconds()))
            {
                return false;
            }

            RecordLifecycle("stale-absent", incident, "closed", "verified-roster-reconciliation");
            return true;
        }

        /// <summary>
        /// Follows the same pattern as MarkStaleAbsent, but closes the incident as no longer
        /// matching.
        /// </summary>
        internal static bool MarkNoLongerMatching(string incidentId, out CloneIncident incident)
        {
            if (!CloneIncidentLedger.TryResolveIncident(incidentId, out incident))
            {
                return false;
            }
            if (!CloneIncidentLedger.MarkNoLongerMatching(
                    incidentId, DateTimeOffset.UtcNow.ToUnixTimeSeconds()))
            {
                return false;
            }

            RecordLifecycle("no-longer-matching", incident, "closed",
                "verified-roster-reconciliation");
            return true;
        }

        /// <summary>
        /// The Steam ID must first resolve to exact identity evidence. Dismissal is then keyed by
        /// evidence.SteamId, and the refusal status goes to the log only.
        /// </summary>
        internal static bool TryDismissOpenForVerifiedPlayer(string steamId, out string message)
        {
            bool ignoredPrivilegedMode;
            if (!Plugin.CanUseLobbySafety(out ignoredPrivilegedMode))
            {
                message = SteamIdModerationController.LobbySafetyDeniedMessage;
                return false;
            }

            PlayerIdentityEvidence evidence;
            string status;
            if (!PlayerIdentityEvidenceController.TryResolveExact(steamId, out evidence, out status))
            {
                Plugin.Log?.LogInfo("Clone Shield player flag cleanup refused: " + status + ".");
                message = "That player couldn't be matched safely, so nothing happened.";
                return false;
            }

            IReadOnlyList<CloneIncident> dismissed =
                CloneIncidentLedger.DismissOpenForSteamId(
                    evidence.SteamId, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            foreach (CloneIncident incident in dismissed)
            {
                RecordLifecycle("dismissed-local", incident, "player-flags-cleared",
                    "lobby-safety-local");
            }

            if (dismissed.Count > 0)
            {
                PlayerIdentityRoleHighlightController.RefreshAll();
            }
            message = dismissed.Count == 0
                ? "That player has no open Clone Shield flags."
                : "Cleared " + dismissed.Count + " open Clone Shield " +
                  (dismissed.Count == 1 ? "incident" : "incidents") + " involving " +
                  evidence.DisplayName + " for you only. Your log keeps the record; no ban or lobby setting changed.";
            return true;
        }

        /// <summary>
        /// Returns how many closed entries were cleared, or 0 when lobby safety is denied.
        /// </summary>
        internal static int ClearClosedHistory()
        {
            bool ignoredPrivilegedMode;
            return Plugin.CanUseLobbySafety(out ignoredPrivilegedMode)
              ? CloneIncidentLedger.ClearClosed()
              : 0;
        }

        /// <summary>
        /// Writes one audit record and one log line. A null incident is ignored, and a null action,
        /// source or outcome gets a default. The audit detail keeps the full victim ID, while the
        /// log shows only Steam ID suffixes.
        /// </summary>
        internal static void RecordLifecycle(string action, CloneIncident incident,
            string outcome, string source)
        {
            if (incident == null)
            {
                return;
            }
            string detail = "SUSPECT;victim=" + incident.VictimSteamId +
                ";stable=" + incident.StableId + ";match=" + incident.MatchType;
            SessionAuditController.RecordModeration(
                "clone-incident-" + (action ?? "observed"),
                source ?? "clone-shield", outcome ?? string.Empty,
                incident.SuspectSteamId, incident.SuspectLabel,
                string.Empty, string.Empty, incident.Id, detail);
            Plugin.Log?.LogInfo("Clone Shield incident " + incident.Id + " " + action +
                ": victim=…" + PlayerIdentityEvidenceController.Suffix(incident.VictimSteamId) +
                ", suspect=…" + PlayerIdentityEvidenceController.Suffix(incident.SuspectSteamId) +
                ", stable=" + incident.StableId + ", match=" + incident.MatchType + ".");
        }

        internal static void PollHostMemberDataRequests()
        {
            // The next poll time is set before the host and lobby checks, so non-host callers also
            // wait the full interval.
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (now < _nextMemberDataPollUnixMilliseconds)
            {
                return;
            }
            _nextMemberDataPollUnixMilliseconds =
                now + MemberDataPollIntervalMilliseconds;
            try
            {
                CSteamID lobby;
                if (!SteamIdModerationController.IsLocalHost() ||
                    !Plugin.TryGetRescueLobby(out lobby) || lobby == CSteamID.Nil)
                {
                    return;
                }
                string hostSteamId = ((ulong)SteamMatchmaking.GetLobbyOwner(lobby)).ToString();
                int memberCount = SteamMatchmaking.GetNumLobbyMembers(lobby);
                for (int i = 0; i < memberCount; i++)
                {
                    CSteamID member = SteamMatchmaking.GetLobbyMemberByIndex(lobby, i);
                    string senderSteamId = ((ulong)member).ToString();
                    // The owner's own member data is skipped, so only other members' requests are
                    // read.
                    if (string.Equals(senderSteamId, hostSteamId, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    CloneIncidentResolutionRequest request;
                    if (!CloneIncidentResolutionProtocolPolicy.TryParseMemberDataRequest(
                            SteamMatchmaking.GetLobbyMemberData(
                                lobby, member,
                                CloneIncidentResolutionProtocolPolicy.MemberDataKey),
                            out request))
                    {
                        continue;
                    }
                    PlayerIdentityEvidence ignoredEvidence;
                    string ignoredStatus;
                    // A sender whose Steam ID doesn't resolve to exact identity evidence is
                    // skipped before the request is processed.
                    if (!PlayerIdentityEvidenceController.TryResolveExact(
                            senderSteamId, out ignoredEvidence, out ignoredStatus))
                    {
                        continue;
                    }
                    ProcessResolutionRequest(request, senderSteamId);
                }
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogDebug(
                    "Clone Shield non-chat helper request poll failed closed: " +
                    exception.GetType().Name + ": " + exception.Message);
            }
        }

        /// <summary>
        /// Checks run in a fixed order: freshness and nonce, sender authorization, a two-second
        /// per-sender rate limit, then a match against an open incident. The nonce is stored before
        /// the later checks. Member data stays set between polls, so without this the same request
        /// would be re-evaluated every second.
        /// </summary>
        private static void ProcessResolutionRequest(
            CloneIncidentResolutionRequest request,
            string senderSteamId)
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            long nowUnix = now.ToUnixTimeSeconds();
            if (!CloneIncidentResolutionProtocolPolicy.IsFresh(request, nowUnix) ||
                !RememberResolutionNonce(request.Nonce))
            {
                Plugin.Log?.LogWarning("Rejected expired or replayed Clone Shield resolution request.");
                return;
            }
            PlayerIdentityEvidence sender;
            string ignoredStatus;
            if (!PlayerIdentityEvidenceController.TryResolveExact(
                    senderSteamId, out sender, out ignoredStatus) ||
                !SteamIdModerationController.IsAuthorizedCurrentIssuer(senderSteamId))
            {
                Plugin.Log?.LogWarning("Rejected Clone Shield resolution request from a non-helper sender.");
                return;
            }
            long lastRequest;
            // Rate-limit trace: after a request accepted at second 10, one at second 11 gives 11 -
            // 10 = 1, less than 2, and is refused. One at second 12 passes.
            if (LastResolutionRequestByIssuer.TryGetValue(senderSteamId, out lastRequest) &&
                nowUnix - lastRequest < 2L)
            {
                Plugin.Log?.LogWarning("Rate-limited repeated Clone Shield resolution request from Steam …" +
                    PlayerIdentityEvidenceController.Suffix(senderSteamId) + ".");
                return;
            }
            // The stable ID is rebuilt from the victim/suspect pair and must equal the one sent.
            // The same triple must also appear among the host's open incidents.
            if (!string.Equals(
                    CloneIncidentLedger.BuildStableId(request.VictimSteamId, request.SuspectSteamId), request.StableId,
                    StringComparison.Ordinal) ||
                !CloneIncidentLedger.Snapshot.Any(item =>
                    string.Equals(item.StableId, request.StableId, StringComparison.Ordinal) &&
                    string.Equals(item.VictimSteamId, request.VictimSteamId, StringComparison.Ordinal) &&
                    string.Equals(item.SuspectSteamId, request.SuspectSteamId, StringComparison.Ordinal)))
            {
                Plugin.Log?.LogWarning(
                    "Rejected Clone Shield resolution request that did not match an open host incident.");
                return;
            }
            // The timestamp is stored only after every check passes, so refused requests don't
            // restart the sender's rate-limit window.
            LastResolutionRequestByIssuer[senderSteamId] = nowUnix;

            string publishError;
            if (!TryPublishHostResolution(request, out publishError))
            {
                Plugin.Log?.LogWarning(
                    "Clone Shield host resolution publish failed safely: " + publishError);
                return;
            }
            // The pair is marked resolved with the requesting sender as resolver.
            CloneIncidentLedger.MarkResolvedPair(
                request.VictimSteamId, request.SuspectSteamId, senderSteamId, nowUnix);
            PlayerIdentityRoleHighlightController.RefreshAll();
            // Picks the last history entry with this stable ID. If none is found the value is
            // null, and RecordLifecycle ignores it.
            RecordLifecycle("resolved", CloneIncidentLedger.HistorySnapshot.LastOrDefault(item =>
                    string.Equals(item.StableId, request.StableId, StringComparison.Ordinal)),
                "helper-approved", "lobby-safety-host");
            Plugin.AddLocalNotificationWithToast("Helper action done: Clone Shield " +
                request.StableId + " resolved. Nothing was posted in chat.");
        }

        /// <summary>
        /// Reads the host's lobby value and parses it against the lobby owner's ID and the current
        /// time.
        /// </summary>
        internal static void PollHostResolutionMetadata()
        {
            try
            {
                CSteamID lobby;
                if (!Plugin.TryGetRescueLobby(out lobby) || lobby == CSteamID.Nil ||
                    !SteamManager.Initialized)
                {
                    return;
                }
                string hostSteamId = ((ulong)SteamMatchmaking.GetLobbyOwner(lobby)).ToString();
                CloneIncidentResolutionRequest request;
                if (!CloneIncidentResolutionProtocolPolicy.TryParseLobbyValue(
                        SteamMatchmaking.GetLobbyData(lobby,
                            CloneIncidentResolutionProtocolPolicy.LobbyDataKey) ?? string.Empty,
                        hostSteamId, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), out request) ||
                    string.Equals(_lastLobbyResolutionNonce, request.Nonce, StringComparison.Ordinal))
                {
                    return;
                }
                // The nonce is recorded before the stable-ID check, so a mismatched value is
                // dropped once, not on every poll.
                _lastLobbyResolutionNonce = request.Nonce;
                if (!string.Equals(
                        CloneIncidentLedger.BuildStableId(request.VictimSteamId, request.SuspectSteamId), request.StableId,
                        StringComparison.Ordinal))
                {
                    return;
                }
                // The refresh, record and notification follow only when MarkResolvedPair reports a
                // change. The notification also requires lobby safety.
                if (CloneIncidentLedger.MarkResolvedPair(
                        request.VictimSteamId, request.SuspectSteamId, hostSteamId,
                        request.IssuedUnixSeconds))
                {
                    PlayerIdentityRoleHighlightController.RefreshAll();
                    RecordLifecycle("resolved", CloneIncidentLedger.HistorySnapshot.LastOrDefault(item =>
                            string.Equals(item.StableId, request.StableId, StringComparison.Ordinal)),
                        "host-confirmed", "lobby-safety-peer");
                    bool ignoredPrivilegedMode;
                    if (Plugin.CanUseLobbySafety(out ignoredPrivilegedMode))
                    {
                        Plugin.AddLocalNotificationWithToast("Clone Shield " +
                            request.StableId + " was resolved by the host or a Helper.");
                    }
                }
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogDebug(
                    "Clone Shield resolution metadata poll skipped safely: " +
                    exception.GetType().Name + ": " + exception.Message);
            }
        }

        /// <summary>
        /// Publishing needs a rescue lobby, an initialized Steam, a PurrNet host role, and the
        /// Steam lobby owner to be the local user. The default message is returned for any of those
        /// misses.
        /// </summary>
        private static bool TryPublishHostResolution(
            CloneIncidentResolutionRequest request,
            out string message)
        {
            message = "Only the lobby host can close an incident for everyone.";
            try
            {
                CSteamID lobby;
                if (!Plugin.TryGetRescueLobby(out lobby) || lobby == CSteamID.Nil ||
                    !SteamManager.Initialized || NetworkManager.main == null ||
                    !NetworkManager.main.isHost)
                {
                    return false;
                }
                string lobbyHost = ((ulong)SteamMatchmaking.GetLobbyOwner(lobby)).ToString();
                string localHost = ((ulong)SteamUser.GetSteamID()).ToString();
                if (!string.Equals(lobbyHost, localHost, StringComparison.Ordinal))
                {
                    return false;
                }
                string payload = CloneIncidentResolutionProtocolPolicy.BuildLobbyValue(
                    lobbyHost, request);
                // SetLobbyData can return false without throwing, which gets its own message.
                if (!SteamMatchmaking.SetLobbyData(
                        lobby, CloneIncidentResolutionProtocolPolicy.LobbyDataKey, payload))
                {
                    message = "Steam didn't accept the update, so the incident stays open.";
                    return false;
                }
                message = "Incident closed for everyone.";
                return true;
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogWarning("Clone Shield host resolution publish failed: " +
                    exception.GetType().Name + ".");
                message = "The incident couldn't be closed right now, so it stays open.";
                return false;
            }
        }

        /// <summary>
        /// Returns false for a nonce already held. After adding, the oldest nonces are evicted
        /// until 128 remain, so adding the 129th drops the first, which could then be accepted
        /// again.
        /// </summary>
        private static bool RememberResolutionNonce(string nonce)
        {
            if (!SeenResolutionNonces.Add(nonce))
            {
                return false;
            }
            ResolutionNonceOrder.Enqueue(nonce);
            while (ResolutionNonceOrder.Count > 128)
            {
                SeenResolutionNonces.Remove(ResolutionNonceOrder.Dequeue());
            }
            return true;
        }

        /// <summary>
        /// Returns an empty string if reading the local Steam ID throws.
        /// </summary>
        private static string TryGetLocalSteamId()
        {
            try
            {
                return ((ulong)SteamUser.GetSteamID()).ToString();
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
