/*
 * Keeps player-list identities in step with the live lobby and lets the host recheck player
 * matches, either by command or at a Helper's request. Tick runs three 500 ms timers. The first
 * captures a runtime shape (lobby, owner, panel rows, Steam members, PurrNet players) and feeds it
 * to the shared Coordinator. The second redraws the player list when the auto-refresh policy
 * allows it. The third has the host scan Steam lobby-member data for Helper requests. A Helper's
 * request carries scope, generation, capability fingerprint, time and nonce, and the host
 * re-derives each of these before calling TryExecuteRepair. TryExecuteRepair takes a Coordinator
 * lease, rechecks the lobby before and after the row refresh, and reports, logs and audits from
 * its finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using GalsaVia.QoLTweaks.Core;
using GalsaVia.QoLTweaks.Patches;
using HarmonyLib;
using Steamworks;
using UnityEngine;

namespace GalsaVia.QoLTweaks
{
    /// <summary>
    /// All state is static and shared by the command path, the timer path and the repair path.
    /// Reset returns the coordinator, nonce memory, last shape and request timing to their starting
    /// values.
    /// </summary>
    internal static class IdentityResyncController
    {
        /// <summary>
        /// Spacing between runtime-shape observations. Tick reuses it as the spacing for
        /// auto-refresh checks.
        /// </summary>
        private const long RuntimePollIntervalMilliseconds = 500;
        /// <summary>
        /// Spacing between host scans of lobby-member data for Helper requests.
        /// </summary>
        private const long RequestPollIntervalMilliseconds = 500;
        /// <summary>
        /// Cap on remembered request nonces. Once it is exceeded, RememberNonce forgets the oldest
        /// one.
        /// </summary>
        private const int MaximumRememberedNonces = 128;

        /// <summary>
        /// Holds the current scope, generation and in-flight lease. Shape observation updates it,
        /// and the command, request and repair paths read it.
        /// </summary>
        private static readonly IdentityResyncCoordinator Coordinator = new IdentityResyncCoordinator();
        /// <summary>
        /// SeenNonces gives fast duplicate lookups while NonceOrder keeps insertion order for
        /// eviction. Every method here that changes one also changes the other.
        /// </summary>
        private static readonly HashSet<string> SeenNonces = new HashSet<string>(StringComparer.Ordinal);
        private static readonly Queue<string> NonceOrder = new Queue<string>();
        /// <summary>
        /// Previous shape, compared with the next capture to classify a trigger. It only counts
        /// while _hasLastShape is true.
        /// </summary>
        private static IdentityResyncRuntimeShape _lastShape;
        private static bool _hasLastShape;
        /// <summary>
        /// Due times in Unix milliseconds. A value of zero makes the first Tick run the job at
        /// once.
        /// </summary>
        private static long _nextRuntimePollMilliseconds;
        private static long _nextRequestPollMilliseconds;
        /// <summary>
        /// Host scope that the remembered nonces belong to.
        /// </summary>
        private static string _nonceScope = string.Empty;
        /// <summary>
        /// Next auto-refresh check in Unix milliseconds. The field below holds the last refresh
        /// time in DateTime ticks, written back through ShouldRun's out parameter.
        /// </summary>
        private static long _nextAutoRefreshCheckMilliseconds;
        private static long _lastAutoRefreshUtcTicks;
        /// <summary>
        /// One-line record of the last refresh, request or repair, shown by BuildStatus.
        /// </summary>
        private static string _lastTransaction = "none";

        /// <summary>
        /// Each job's due time is moved forward before the job runs, so a throwing job waits a full
        /// interval before the next try. Shape observation runs first, so request polling in the
        /// same Tick sees an up-to-date Coordinator scope.
        /// </summary>
        internal static void Tick()
        {
            var nowMilliseconds = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (nowMilliseconds >= _nextRuntimePollMilliseconds)
            {
                _nextRuntimePollMilliseconds = nowMilliseconds + RuntimePollIntervalMilliseconds;
                ObserveRuntimeShape(nowMilliseconds);
            }

            if (nowMilliseconds >= _nextAutoRefreshCheckMilliseconds)
            {
                _nextAutoRefreshCheckMilliseconds = nowMilliseconds + RuntimePollIntervalMilliseconds;
                RunAutomaticRefreshIfDue(nowMilliseconds);
            }

            if (nowMilliseconds >= _nextRequestPollMilliseconds)
            {
                _nextRequestPollMilliseconds = nowMilliseconds + RequestPollIntervalMilliseconds;
                PollHostRequests(nowMilliseconds);
            }
        }

        /// <summary>
        /// Observes the shape first so CurrentScope and CurrentGeneration reflect the lobby as it
        /// is now. A null context falls back to command "idsync" with no arguments.
        /// </summary>
        internal static GalsaViaCommandResult HandleCommand(GalsaViaCommandContext context)
        {
            var nowMilliseconds = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            ObserveRuntimeShape(nowMilliseconds);
            // Record the state of play this command acted on.
            Plugin.Log?.LogInfo("[GalsaViaIdentityResync] command status: " + BuildStatus());
            // Only the access state is used here; the lobby and owner outputs are discarded.
            var accessState = SteamIdModerationController.GetLocalAccessState(out _, out _);
            var plan = IdentityResyncPlanPolicy.Plan(
                context?.CommandName ?? "idsync",
                context?.Arguments ?? string.Empty,
                MapAccess(accessState));
            // A refused plan still counts as handled and returns the policy's reason plus the
            // plain status line.
            if (!plan.Allowed) return GalsaViaCommandResult.HandledWithMessages(plan.Reason, BuildPlainStatus());

            switch (plan.Action)
            {
                case IdentityResyncAction.Status:
                    // Resync is host-side. /status acknowledges the command without
                    // touching host-only state; Helpers get a plain-language note
                    // rather than an error.
                    return GalsaViaCommandResult.HandledWithMessages(
                        BuildPlainStatus(),
                        "/idsync refresh redraws the player list. The host can use /idsync repair to recheck player matches; an assigned Helper can use /idsync request to ask the host.");
                case IdentityResyncAction.RefreshLocalSurfaces:
                    return RefreshLocalSurfaces();
                case IdentityResyncAction.RepairIncompleteRows:
                    return ExecuteRepairFromCommand(nowMilliseconds);
                case IdentityResyncAction.PublishHostRequest:
                    return PublishHelperRequest(nowMilliseconds);
                // An action with no case here just echoes the plan's reason.
                default:
                    return GalsaViaCommandResult.HandledWithMessages(plan.Reason);
            }
        }

        /// <summary>
        /// Refreshes the shape before building the detailed status, so generation and scope are not
        /// stale.
        /// </summary>
        internal static string StatusText()
        {
            ObserveRuntimeShape(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            return BuildStatus();
        }

        /// <summary>
        /// Sends menu buttons through the same command path as chat, so both get the same access
        /// checks. For example, " Repair " becomes "repair", and the context text becomes "/idsync
        /// repair".
        /// </summary>
        internal static string ExecuteMenuAction(string action)
        {
            var normalized = (action ?? string.Empty).Trim().ToLowerInvariant();
            var result = HandleCommand(new GalsaViaCommandContext("/idsync " + normalized, "idsync", normalized));
            // Joins all result messages into one line with single spaces.
            return string.Join(" ", result.Messages.ToArray());
        }

        /// <summary>
        /// Clears the coordinator, nonce memory, last shape, request and shape timers, nonce scope
        /// and transaction record.
        /// </summary>
        internal static void Reset()
        {
            Coordinator.Reset();
            SeenNonces.Clear();
            NonceOrder.Clear();
            _lastShape = default(IdentityResyncRuntimeShape);
            _hasLastShape = false;
            _nextRuntimePollMilliseconds = 0;
            _nextRequestPollMilliseconds = 0;
            _nonceScope = string.Empty;
            _lastTransaction = "none";
        }

        // Checks the player list on a short, cheap timer. It never runs the repair
        // itself (no capture, no readiness promotion) and never contacts anyone.
        // The actual problem repair stays gated by the explicit host repair action.
        private static void RunAutomaticRefreshIfDue(long nowMilliseconds)
        {
            // ShouldRun works in DateTime ticks, not the Unix milliseconds that Tick passes in.
            var nowTicks = DateTime.UtcNow.Ticks;

            bool isHost;
            try
            {
                // Any exception while reading PurrNet counts as "not host", so the policy is asked
                // with isHost false.
                isHost = PurrNet.NetworkManager.main != null && PurrNet.NetworkManager.main.isHost;
            }
            catch (Exception)
            {
                isHost = false;
            }

            // The policy decides from the host flag and the elapsed ticks, and hands back the
            // timestamp to store straight into the field.
            if (!IdentityAutoRefreshPolicy.ShouldRun(isHost, _lastAutoRefreshUtcTicks, nowTicks, out _lastAutoRefreshUtcTicks)) return;

            try
            {
                RefreshLocalSurfaces();
            }
            catch (Exception exception)
            {
                // Cosmetic-only. A failure here must never escalate into
                // repairing other players' identities or ending a session.
                Plugin.Log?.LogWarning("Automatic identity refresh skipped this round: " + exception.GetType().Name + ": " + exception.Message);
            }
        }

        /// <summary>
        /// Redraws rows from the cached target list only; no evidence is captured and nobody is
        /// contacted. Both /idsync refresh and the automatic refresh use it.
        /// </summary>
        private static GalsaViaCommandResult RefreshLocalSurfaces()
        {
            var targets = PlayerIdentityEvidenceController.GetCachedIdentityResyncSurfaceTargets();
            // With an empty cache it returns a message and leaves _lastTransaction unchanged.
            if (targets.Count == 0)
            {
                return GalsaViaCommandResult.HandledWithMessages(
                    "The player list hasn't loaded yet, so there was nothing to refresh. No player action was taken.",
                    BuildPlainStatus());
            }

            PlayerIdentityRoleHighlightController.RefreshRowsFromAlreadyAvailableSnapshot(targets);
            _lastTransaction = "local-refresh: rows=" + targets.Count;
            return GalsaViaCommandResult.HandledWithMessages(
                "Player list refreshed. No player action was taken.",
                BuildPlainStatus());
        }

        /// <summary>
        /// Passing empty sender, capability and nonce marks this as a host command.
        /// TryExecuteRepair then skips the Helper rechecks and nonce bookkeeping.
        /// </summary>
        private static GalsaViaCommandResult ExecuteRepairFromCommand(long nowMilliseconds)
        {
            if (!TryGetCurrentHostScope(out _, out var ownerSteamId, out var scope))
            {
                return GalsaViaCommandResult.HandledWithMessages("Only the lobby host can recheck player matches. Nothing changed.");
            }

            // TryExecuteRepair refuses if the Coordinator generation differs from this snapshot
            // when it starts or finishes.
            var generation = Coordinator.CurrentGeneration;
            TryExecuteRepair("host-command", scope, generation, nowMilliseconds, string.Empty, string.Empty, string.Empty, out var result);
            return GalsaViaCommandResult.HandledWithMessages(result, BuildPlainStatus());
        }

        /// <summary>
        /// Helper side. It only writes the local user's own lobby-member data and never runs a
        /// repair itself.
        /// </summary>
        private static GalsaViaCommandResult PublishHelperRequest(long nowMilliseconds)
        {
            if (SteamIdModerationController.GetLocalAccessState(out _, out _) != LobbySafetyAccessState.HelperReady ||
                !SteamIdModerationController.TryGetFreshCurrentCapability(out var lobby, out var owner, out var capability))
            {
                // Refused locally before any Helper network write or repair.
                return GalsaViaCommandResult.HandledWithMessages("Your Helper access isn't ready yet, so the request wasn't sent. Try again in a few seconds.");
            }

            // Built with the same FingerprintScope call as TryGetCurrentHostScope, so host and
            // Helper scope strings can match with an ordinal comparison.
            var scope = IdentityResyncRequestProtocol.FingerprintScope(((ulong)lobby).ToString(), owner);
            var generation = Coordinator.CurrentGeneration;
            // The live runtime shape is polled twice a second by a separate read-only
            // path. Until that cache matches the current lobby/owner, a request would
            // not pass the host scope check; wait rather than publishing a known no-op.
            if (!string.Equals(scope, Coordinator.CurrentScope, StringComparison.Ordinal) || generation <= 0)
            {
                return GalsaViaCommandResult.HandledWithMessages("The lobby is still settling, so the request wasn't sent. Try again in a few seconds.");
            }

            // Format "N" gives 32 hex digits with no hyphens; the first 16 become the nonce.
            var nonce = Guid.NewGuid().ToString("N").Substring(0, 16);
            // The request carries only the capability fingerprint, not the capability itself. The
            // time is in Unix seconds, matching the freshness check the host runs.
            if (!IdentityResyncRequestProtocol.TryBuild(
                    scope,
                    generation,
                    IdentityResyncRequestProtocol.FingerprintCapability(capability),
                    DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    nonce,
                    out var value,
                    out var invalidReason))
            {
                Plugin.Log?.LogWarning("[GalsaViaIdentityResync] helper request not built: " + SafeReason(invalidReason));
                return GalsaViaCommandResult.HandledWithMessages("The request couldn't be sent right now. Nothing changed.");
            }

            try
            {
                // Steam member data is per user, so this sets the local user's value. The host
                // reads it back under the same key in PollHostRequests.
                SteamMatchmaking.SetLobbyMemberData(lobby, IdentityResyncRequestProtocol.MemberDataKey, value);
                _lastTransaction = "helper-request-published: generation=" + generation;
                return GalsaViaCommandResult.HandledWithMessages("Asked the host to recheck player matches. They'll double-check everything first. No player action was taken.");
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogWarning("[GalsaViaIdentityResync] helper request failed safely: " + exception.GetType().Name + "; no repair or identity mutation ran.");
                return GalsaViaCommandResult.HandledWithMessages("The request couldn't be sent right now. Nothing changed.");
            }
        }

        /// <summary>
        /// Host side. It runs every request poll and does nothing unless this client is host and
        /// the Coordinator's scope equals the host's current scope.
        /// </summary>
        private static void PollHostRequests(long nowMilliseconds)
        {
            // A request reaches the host only through ordinary Steam lobby-member
            // data. The host first proves it is currently in the exact same lobby,
            // still owns it and holds a fresh capability, then checks the request
            // and its sender before doing any work.
            if (!TryGetCurrentHostScope(out var hostLobby, out var hostOwner, out var scope) ||
                !SteamIdModerationController.TryGetFreshCurrentCapability(out var capabilityLobby, out var capabilityOwner, out var hostCapability) ||
                capabilityLobby != hostLobby ||
                !string.Equals(capabilityOwner, hostOwner, StringComparison.Ordinal) ||
                !string.Equals(scope, Coordinator.CurrentScope, StringComparison.Ordinal))
            {
                return;
            }

            // Nonce memory is tied to one host scope. Moving to another lobby or owner empties it
            // before any request is checked.
            ReconcileNonceScope(scope);
            var generation = Coordinator.CurrentGeneration;
            // Computed once per poll. Each request must carry exactly this fingerprint.
            var capabilityFingerprint = IdentityResyncRequestProtocol.FingerprintCapability(hostCapability);
            var memberCount = SteamMatchmaking.GetNumLobbyMembers(hostLobby);
            for (var index = 0; index < memberCount; index++)
            {
                var member = SteamMatchmaking.GetLobbyMemberByIndex(hostLobby, index);
                var memberValue = ((ulong)member).ToString();
                // The host's own member entry is never treated as a request.
                if (string.Equals(memberValue, hostOwner, StringComparison.Ordinal)) continue;

                var raw = SteamMatchmaking.GetLobbyMemberData(hostLobby, member, IdentityResyncRequestProtocol.MemberDataKey) ?? string.Empty;
                // Entries that are missing or unparseable are skipped without a log line.
                if (!IdentityResyncRequestProtocol.TryParse(raw, out var request, out _)) continue;
                // A request stays in member data after it has been handled. The nonce check keeps
                // an accepted request from running again on every 500 ms poll while it is still
                // fresh and the scope and generation still match.
                if (!IdentityResyncRequestProtocol.IsFresh(request, DateTimeOffset.UtcNow.ToUnixTimeSeconds()) ||
                    !string.Equals(request.LobbyFingerprint, scope, StringComparison.Ordinal) ||
                    request.Generation != generation ||
                    !string.Equals(request.CapabilityFingerprint, capabilityFingerprint, StringComparison.Ordinal) ||
                    !SteamIdModerationController.IsUniqueCurrentLobbyMember(hostLobby, memberValue) ||
                    !SteamIdModerationController.IsAuthorizedCurrentIssuer(memberValue) ||
                    IsNonceRemembered(request.Nonce))
                {
                    continue;
                }

                // TryExecuteRepair records the nonce. The toast shows the result whether the
                // recheck finished or was refused.
                TryExecuteRepair("helper-request", scope, generation, nowMilliseconds, memberValue, capabilityFingerprint, request.Nonce, out var result);
                Plugin.AddLocalNotificationWithToast("A Helper asked for a player recheck. " + result);
            }
        }

        /// <summary>
        /// Returns true only when the refresh ran and lobby, owner, scope and generation were
        /// unchanged afterwards; for Helper requests the sender and capability must be unchanged
        /// too. Every exit sets a player-facing message in result.
        /// </summary>
        private static bool TryExecuteRepair(
            string source,
            string expectedScope,
            long expectedGeneration,
            long nowMilliseconds,
            string helperSenderSteamId,
            string expectedCapabilityFingerprint,
            string requestNonce,
            out string result)
        {
            result = "The player recheck didn't run. Nothing changed.";
            // First gate: this client must still be host of the same scope, at the generation the
            // caller captured.
            if (!TryGetCurrentHostScope(out var startLobby, out var startOwner, out var currentScope) ||
                !string.Equals(expectedScope, currentScope, StringComparison.Ordinal) ||
                expectedGeneration != Coordinator.CurrentGeneration)
            {
                result = "The lobby changed before the recheck could start, so it stopped. Nothing changed.";
                return false;
            }

            // The Coordinator may refuse, for example during a quiet window or cooldown. The
            // decision becomes a message with a retry time.
            if (!Coordinator.TryBegin(expectedScope, expectedGeneration, nowMilliseconds, out var lease, out var decision))
            {
                result = FormatBeginRefusal(decision);
                return false;
            }

            // The nonce is remembered only after a lease is granted. A request refused by the
            // Coordinator can therefore pass on a later poll with the same nonce. A duplicate
            // gives the lease back with Abandon and returns before the try, so nothing is logged
            // or audited.
            if (!string.IsNullOrWhiteSpace(requestNonce) && !RememberNonce(requestNonce))
            {
                Coordinator.Abandon(lease);
                result = "That request was already handled. Nothing changed.";
                return false;
            }

            var stopwatch = Stopwatch.StartNew();
            var targetedRows = 0;
            var healedRows = 0;
            var capturePerformed = false;
            // Stays "refused" when the try block returns early because the lobby changed or the
            // Helper could not be confirmed.
            var outcome = "refused";
            // Read before the refresh so the finally block has counts even if the refresh throws.
            var coverage = PlayerIdentityEvidenceController.GetCachedIdentityResyncCoverage();
            try
            {
                // Of this call's outputs, only the target list, healed count and capture flag are
                // used here.
                PlayerIdentityEvidenceController.ForceRefreshIncompleteRosterRowsOnce(
                    out _,
                    out _,
                    out var performed,
                    out var targets,
                    out healedRows,
                    out capturePerformed);
                targetedRows = targets.Count;
                // Read again so the report and outcome describe coverage after the refresh.
                coverage = PlayerIdentityEvidenceController.GetCachedIdentityResyncCoverage();
                // Second gate: lobby and owner are compared with the values from the start, not
                // only through the scope fingerprint.
                if (!TryGetCurrentHostScope(out var finishLobby, out var finishOwner, out var finishScope) ||
                    finishLobby != startLobby ||
                    !string.Equals(finishOwner, startOwner, StringComparison.Ordinal) ||
                    !string.Equals(finishScope, expectedScope, StringComparison.Ordinal) ||
                    expectedGeneration != Coordinator.CurrentGeneration)
                {
                    result = "The lobby changed during the recheck, so it stopped. Nothing changed.";
                    return false;
                }

                // Helper requests are rechecked after the work. The capability fingerprint must be
                // unchanged. The sender must still be a single current member, still authorized,
                // and resolvable in the cached evidence.
                if (!string.IsNullOrWhiteSpace(helperSenderSteamId))
                {
                    if (!SteamIdModerationController.TryGetFreshCurrentCapability(out var currentLobby, out var currentOwner, out var finishCapability) ||
                        currentLobby != startLobby ||
                        !string.Equals(currentOwner, startOwner, StringComparison.Ordinal) ||
                        !string.Equals(IdentityResyncRequestProtocol.FingerprintCapability(finishCapability), expectedCapabilityFingerprint, StringComparison.Ordinal) ||
                        !SteamIdModerationController.IsUniqueCurrentLobbyMember(startLobby, helperSenderSteamId) ||
                        !SteamIdModerationController.IsAuthorizedCurrentIssuer(helperSenderSteamId) ||
                        !PlayerIdentityEvidenceController.TryResolveExactCached(helperSenderSteamId, out _, out _))
                    {
                        result = "The Helper's request couldn't be confirmed, so the recheck stopped. Nothing changed.";
                        return false;
                    }
                }
                // Rows are redrawn only after every recheck has passed.
                PlayerIdentityRoleHighlightController.RefreshRows(targets);
                // Outcome is "ready" when post-refresh coverage is ready and "locked" otherwise;
                // both count as a finished recheck.
                outcome = coverage.Ready ? "ready" : "locked";
                result = "Player matching recheck finished. " +
                         (coverage.Ready ? "Every visible player is matched safely." : "Some players are still settling, so actions on them stay paused.") +
                         " No player action was taken.";
                return true;
            }
            catch (Exception exception)
            {
                // Only the exception type name goes into the outcome, so its message never reaches
                // the log line or the audit.
                outcome = "failed-" + exception.GetType().Name;
                result = "The recheck hit a problem and stopped safely. Actions on unmatched players stay paused. No player action was taken.";
                return false;
            }
            finally
            {
                stopwatch.Stop();
                // Runs for every path that reached the try, releasing the lease with the finish
                // time.
                Coordinator.Complete(lease, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                _lastTransaction = source +
                    ": outcome=" + outcome +
                    ", targetedRows=" + targetedRows +
                    ", healedRows=" + healedRows +
                    ", lockedRows=" + coverage.LockedRows +
                    ", durationMs=" + stopwatch.ElapsedMilliseconds;
                // Counts only; reason text is reduced to a single safe line.
                var reason = SafeReason(coverage.Reason);
                Plugin.Log?.LogInfo("[GalsaViaIdentityResync] source=" + source + "; outcome=" + outcome +
                    "; targetedRows=" + targetedRows + "; healedRows=" + healedRows +
                    "; lockedRows=" + coverage.LockedRows +
                    "; capturePerformed=" + capturePerformed +
                    "; durationMs=" + stopwatch.ElapsedMilliseconds + "; reason=" + reason + ".");
                // The audit receives the same counts, duration and sanitized reason as the log
                // line.
                SessionAuditController.RecordIdentityResync(source, outcome, targetedRows, healedRows, coverage.LockedRows, stopwatch.ElapsedMilliseconds, reason);
            }
        }

        /// <summary>
        /// When the shape is unavailable, the Coordinator is given an empty scope and the last
        /// shape is forgotten. The next successful capture then counts as an Incomplete trigger.
        /// </summary>
        private static void ObserveRuntimeShape(long nowMilliseconds)
        {
            if (!TryCaptureRuntimeShape(out var shape))
            {
                Coordinator.ObserveScope(string.Empty, string.Empty, nowMilliseconds);
                _lastShape = default(IdentityResyncRuntimeShape);
                _hasLastShape = false;
                return;
            }

            // With no previous shape (after start, Reset or a failed capture), the first shape is
            // always classified Incomplete.
            var trigger = _hasLastShape
                ? IdentityResyncTriggerPolicy.Classify(_lastShape, shape)
                : IdentityResyncTrigger.Incomplete;
            // An unchanged shape only keeps the scope current; any classified change is passed on
            // as a trigger.
            if (trigger == IdentityResyncTrigger.None) Coordinator.ObserveScope(shape.LobbyFingerprint, shape.OwnerFingerprint, nowMilliseconds);
            else Coordinator.ObserveTrigger(shape.LobbyFingerprint, shape.OwnerFingerprint, trigger, nowMilliseconds);
            _lastShape = shape;
            _hasLastShape = true;
        }

        /// <summary>
        /// Returns false, never throws, when Steam, the lobby, its owner or PurrNet's player module
        /// is unavailable.
        /// </summary>
        private static bool TryCaptureRuntimeShape(out IdentityResyncRuntimeShape shape)
        {
            shape = default(IdentityResyncRuntimeShape);
            try
            {
                if (!SteamManager.Initialized ||
                    !Plugin.TryGetRescueLobby(out var lobby) ||
                    lobby == CSteamID.Nil)
                {
                    return false;
                }

                var owner = SteamMatchmaking.GetLobbyOwner(lobby);
                if (owner == CSteamID.Nil) return false;
                var lobbyText = ((ulong)lobby).ToString();
                var ownerText = ((ulong)owner).ToString();

                var panel = NetworkSingleton<PlayerPanelController>.I;
                // 0 when no panel instance exists, so the panel's appearance or replacement
                // changes the shape.
                var panelInstanceId = panel != null ? panel.GetInstanceID() : 0;

                // This hash folds in every active player-panel row's instance id and
                // the panel's player keys, so a panel rebuild changes the shape and
                // is picked up by trigger detection.
                var activeRowCount = 0;
                // FNV-1a 64-bit offset basis; both Mix overloads multiply by the matching FNV
                // prime.
                var rowSignature = 1469598103934665603L;
                if (panel?.PlayerItemControllers != null)
                {
                    foreach (var item in panel.PlayerItemControllers)
                    {
                        if (item == null || item.gameObject == null || !item.gameObject.activeSelf) continue;
                        activeRowCount++;
                        rowSignature = Mix(rowSignature, item.GetInstanceID());
                    }
                }
                // Steam ids, player ids and transforms are folded in after the active rows, in
                // that fixed order. Null strings count as empty and null transforms as 0.
                if (panel?.PlayerSteamIDs != null) foreach (var value in panel.PlayerSteamIDs) rowSignature = Mix(rowSignature, value ?? string.Empty);
                if (panel?.PlayerIDs != null) foreach (var value in panel.PlayerIDs) rowSignature = Mix(rowSignature, value.GetHashCode());
                if (panel?.PlayerTransforms != null) foreach (var value in panel.PlayerTransforms) rowSignature = Mix(rowSignature, value != null ? value.GetInstanceID() : 0);

                var steamMembers = new List<string>();
                var memberCount = SteamMatchmaking.GetNumLobbyMembers(lobby);
                // Invariant culture keeps the member id text the same on every machine.
                for (var index = 0; index < memberCount; index++) steamMembers.Add(((ulong)SteamMatchmaking.GetLobbyMemberByIndex(lobby, index)).ToString(CultureInfo.InvariantCulture));
                var networkAuthorities = new List<string>();
                var manager = PurrNet.NetworkManager.main;
                // Without a player module the whole shape is treated as unavailable.
                if (manager?.playerModule == null || manager.playerModule.players == null) return false;
                foreach (var player in manager.playerModule.players)
                {
                    if (!manager.playerModule.IsValidPlayer(player)) continue;
                    // On the server only connected players count; on a client every valid player
                    // counts.
                    if (!manager.isServer || manager.playerModule.IsPlayerConnected(player)) networkAuthorities.Add(((ulong)player.id).ToString(CultureInfo.InvariantCulture));
                }

                shape = new IdentityResyncRuntimeShape(
                    IdentityResyncRequestProtocol.FingerprintScope(lobbyText, ownerText),
                    IdentityResyncRequestProtocol.FingerprintCapability("owner|" + ownerText),
                    panelInstanceId,
                    activeRowCount,
                    rowSignature,
                    IdentityAuthorityFingerprintPolicy.Build(steamMembers),
                    IdentityAuthorityFingerprintPolicy.Build(networkAuthorities));
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// On failure scope is empty, and lobby and owner are whatever TryGetOwnedHostLobby left in
        /// them.
        /// </summary>
        private static bool TryGetCurrentHostScope(out CSteamID lobby, out string ownerSteamId, out string scope)
        {
            scope = string.Empty;
            if (!SteamIdModerationController.TryGetOwnedHostLobby(out lobby, out ownerSteamId)) return false;
            scope = IdentityResyncRequestProtocol.FingerprintScope(((ulong)lobby).ToString(), ownerSteamId);
            return true;
        }

        /// <summary>
        /// Clears both nonce collections only when the scope actually changes.
        /// </summary>
        private static void ReconcileNonceScope(string scope)
        {
            if (string.Equals(_nonceScope, scope, StringComparison.Ordinal)) return;
            _nonceScope = scope;
            SeenNonces.Clear();
            NonceOrder.Clear();
        }

        /// <summary>
        /// Returns false for a nonce already held. For example, with 128 nonces remembered, adding
        /// a 129th dequeues the oldest and removes it from the set.
        /// </summary>
        private static bool RememberNonce(string nonce)
        {
            if (!SeenNonces.Add(nonce)) return false;
            NonceOrder.Enqueue(nonce);
            while (NonceOrder.Count > MaximumRememberedNonces) SeenNonces.Remove(NonceOrder.Dequeue());
            return true;
        }

        private static bool IsNonceRemembered(string nonce)
        {
            // A null nonce is looked up as the empty string.
            return SeenNonces.Contains(nonce ?? string.Empty);
        }

        /// <summary>
        /// Diagnostic line for logs and StatusText. The free-text reason goes through SafeReason so
        /// it stays on one line.
        /// </summary>
        private static string BuildStatus()
        {
            var c = PlayerIdentityEvidenceController.GetCachedIdentityResyncCoverage();
            return "Identity resync status: coverage=" + (c.Ready ? "READY" : "LOCKED") +
                "; verifiedRows=" + c.VerifiedRows +
                "; nativeRows=" + c.RawNativeRows + "; activeNativeRows=" + c.NativeRows +
                "; purrNetPlayers=" + c.PurrNetRows + "; steamMembers=" + c.SteamMembers +
                "; lockedRows=" + c.LockedRows + "; excludedStaleRows=" + c.ExcludedNativeRows +
                "; generation=" + Coordinator.CurrentGeneration + "; inFlight=" + Coordinator.IsInFlight +
                "; why=" + SafeReason(c.Reason) + "; lastTransaction=" + _lastTransaction + ".";
        }

        /// <summary>
        /// Two-state summary shown to players alongside command results.
        /// </summary>
        private static string BuildPlainStatus()
        {
            return PlayerIdentityEvidenceController.GetCachedIdentityResyncCoverage().Ready
                ? "Player matching: healthy."
                : "Player matching: still settling.";
        }

        /// <summary>
        /// Logs the raw refusal reason, then turns it into a short player-facing sentence.
        /// </summary>
        private static string FormatBeginRefusal(IdentityResyncBeginDecision decision)
        {
            Plugin.Log?.LogInfo("[GalsaViaIdentityResync] repair not started: reason=" +
                decision.Reason + "; retryAfterMs=" + decision.RetryAfterMilliseconds + ".");
            if (decision.Reason == IdentityResyncBeginReason.QuietWindow) return "The player list is still settling. Try again in a second. Nothing changed.";
            if (decision.Reason == IdentityResyncBeginReason.GlobalCooldown)
            {
                // Answer with the wait instead of an opaque English reason.
                var seconds = Math.Max(1L, (decision.RetryAfterMilliseconds + 999L) / 1000L);
                return "Player matches were just rechecked. Try again in " + seconds + (seconds == 1 ? " second." : " seconds.") + " Nothing changed.";
            }
            return "The recheck couldn't start right now. Nothing changed.";
        }

        /// <summary>
        /// Translates the moderation access state into the planner's access level.
        /// </summary>
        private static IdentityResyncAccess MapAccess(LobbySafetyAccessState state)
        {
            switch (state)
            {
                case LobbySafetyAccessState.Host: return IdentityResyncAccess.Host;
                case LobbySafetyAccessState.HelperReady: return IdentityResyncAccess.HelperReady;
                case LobbySafetyAccessState.HelperWaitingForHost: return IdentityResyncAccess.HelperWaitingForHost;
                // Any other access state is treated as Denied.
                default: return IdentityResyncAccess.Denied;
            }
        }

        /// <summary>
        /// Turns a free-text reason into a single log-safe line. Null or blank becomes "none", line
        /// breaks become spaces, semicolons become commas so the "key=value;" fields stay
        /// separable, and the result is cut to 160 characters.
        /// </summary>
        private static string SafeReason(string value)
        {
            var normalized = string.IsNullOrWhiteSpace(value) ? "none" : value.Replace("\r", " ").Replace("\n", " ").Replace(";", ",").Trim();
            return normalized.Length <= 160 ? normalized : normalized.Substring(0, 160);
        }

        /// <summary>
        /// Folds a whole int in with one XOR rather than byte by byte. The multiply relies on C#'s
        /// default unchecked wraparound.
        /// </summary>
        private static long Mix(long hash, int value) => (hash ^ value) * 1099511628211L;
        private static long Mix(long hash, string value)
        {
            var text = value ?? string.Empty;
            // Folds in each UTF-16 character in turn, so order and length both affect the hash.
            for (var index = 0; index < text.Length; index++) hash = (hash ^ text[index]) * 1099511628211L;
            return hash;
        }
    }
}
