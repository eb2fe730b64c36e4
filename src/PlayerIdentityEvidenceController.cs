/*
 * Builds a cached snapshot of who is really in the current lobby. It compares the game's native
 * player panel lists (Steam IDs, PurrNet player IDs, transforms, identity infos) with the PurrNet
 * connected-player set and the Steam lobby member list. Each native row becomes verified,
 * identity-confirmed only, or unresolved (live outside the lobby, left/stale, or ambiguous).
 * CaptureRosterSnapshot is the only code that builds a snapshot; every accessor either reuses the
 * snapshot that Cache installed or forces a fresh capture. After walking the rows, the capture
 * re-reads every source and empties Verified if anything moved. InvalidateRosterCache marks the
 * cache dirty so the next cache-accepting call recaptures.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using GalsaVia.QoLTweaks.Core;
using HarmonyLib;
using Steamworks;
using UnityEngine;
using PurrNet;

namespace GalsaVia.QoLTweaks
{
    /// <summary>
    /// All state is held in static fields with no lock around them. The capture reads Unity objects
    /// and Time.frameCount, which ties these calls to Unity's main thread.
    /// </summary>
    internal static class PlayerIdentityEvidenceController
    {
        /// <summary>
        /// Reflection handle to the private Steam ID string on each player item controller. If the
        /// field cannot be found this is null, so every read below yields null and row alignment
        /// fails instead of throwing.
        /// </summary>
        private static readonly FieldInfo PlayerSteamIdField =
            AccessTools.Field(typeof(PlayerItemController), "_playerSteamId");
        /// <summary>
        /// One lifetime value serves two checks: it decides when a cache-accepting capture must
        /// re-walk the roster, and when the cached status accessors report the snapshot as stale.
        /// </summary>
        private static readonly long SnapshotLifetimeTicks =
            LargeLobbyRefreshPolicy.RosterSnapshotLifetime.Ticks;
        /// <summary>
        /// Latest snapshot installed by Cache, including failed captures that carry an Error. The
        /// cheap accessors read it directly and never trigger a capture.
        /// </summary>
        private static RosterSnapshot _cachedSnapshot;
        /// <summary>
        /// Set by InvalidateRosterCache and cleared by Cache. While it is set, a cache-accepting
        /// capture re-walks the roster unless the cached snapshot was taken in the same frame.
        /// </summary>
        private static bool _snapshotDirty = true;
        /// <summary>
        /// Capture count and last/max capture times, updated by Cache and reported only in the
        /// diagnostic summary string.
        /// </summary>
        private static long _snapshotCaptureCount;
        private static double _lastSnapshotCaptureMilliseconds;
        private static double _maxSnapshotCaptureMilliseconds;
        /// <summary>
        /// Passed by reference to StableStateLogPolicy, which uses it to decide whether a coverage
        /// state change or reminder is logged.
        /// </summary>
        private static StableStateLogState _coverageLogState;
        /// <summary>
        /// Mismatch count from the previous capture. It is reset to zero when the lobby ID differs
        /// from the one recorded alongside it.
        /// </summary>
        private static int _lastSteamIdMismatchCount;
        private static ulong _lastSteamIdMismatchLobbyId;
        /// <summary>
        /// Raised by a capture when SteamIdTruthAlertPolicy.ShouldAlert approves the change in
        /// mismatch count. It stays raised until ConsumeSteamIdMismatchAlert reads it.
        /// </summary>
        private static bool _steamIdMismatchAlertPending;
        /// <summary>
        /// Last key sent to the host journal. Coverage is journaled only when this composite key
        /// changes, so repeated identical captures write nothing.
        /// </summary>
        private static string _lastCoverageJournalKey = string.Empty;

        /// <summary>
        /// Read-and-clear: the first call after an alerting capture returns true, and later calls
        /// return false until another capture raises the flag again.
        /// </summary>
        internal static bool ConsumeSteamIdMismatchAlert()
        {
            bool pending = _steamIdMismatchAlertPending;
            _steamIdMismatchAlertPending = false;
            return pending;
        }

        /// <summary>
        /// Keeps the cached snapshot in place. Only the dirty flag is set, so the cached status
        /// accessors start reporting staleness and the next cache-accepting capture in a later
        /// frame re-walks the roster.
        /// </summary>
        internal static void InvalidateRosterCache()
        {
            _snapshotDirty = true;
        }

        /// <summary>
        /// Always recaptures. A verified row needs a SteamID that appears exactly once in the
        /// native list, so SingleOrDefault finds at most one row. Every capture path that sets
        /// Error also leaves Verified empty, so a successful match returns with an empty error.
        /// </summary>
        internal static bool TryResolveExact(string steamId, out PlayerIdentityEvidence evidence, out string error)
        {
            var snapshot = CaptureRosterSnapshot(acceptCached: false);
            error = snapshot.Error;
            evidence = snapshot.Verified.SingleOrDefault(candidate =>
                string.Equals(candidate.SteamId, steamId, StringComparison.Ordinal));
            if (evidence != null) return true;

            // Replaces the plain snapshot error with a per-row explanation of which condition
            // (native duplicates, player binding, transform, PurrNet connection, lobby membership)
            // kept this SteamID out.
            error = DescribeUnresolvedExactRow(steamId, snapshot);
            return false;
        }

        /// <summary>
        /// Same as the exact lookup but searches IdentityConfirmed. That list also holds rows that
        /// passed the structural and SteamID truth checks while their SteamID is not in the current
        /// Steam lobby member list.
        /// </summary>
        internal static bool TryResolveConfirmed(string steamId, out PlayerIdentityEvidence evidence, out string error)
        {
            var snapshot = CaptureRosterSnapshot(acceptCached: false);
            error = snapshot.Error;
            evidence = snapshot.IdentityConfirmed.SingleOrDefault(candidate =>
                string.Equals(candidate.SteamId, steamId, StringComparison.Ordinal));
            if (evidence != null) return true;

            error = DescribeUnresolvedExactRow(steamId, snapshot);
            return false;
        }

        /// <summary>
        /// Accepts the cached snapshot. TruthRows holds every structurally verified row with its
        /// truth state, including untrusted states, so the attestation can describe mismatches as
        /// well as confirmations. Returns null when the capture failed.
        /// </summary>
        internal static string BuildHostSteamIdTruthAttestation(
            string ownerSteamId,
            long issuedUnixSeconds
        )
        {
            var snapshot = CaptureRosterSnapshot();
            if (!string.IsNullOrWhiteSpace(snapshot.Error)) return null;

            return SteamIdTruthAttestationPolicy.Build(
                ownerSteamId,
                issuedUnixSeconds,
                snapshot.TruthRows);
        }

        /// <summary>
        /// Returns null unless the local state is HelperReady and the lobby data under
        /// galsavia_sidtruth parses for the current owner at the current time.
        /// </summary>
        private static Dictionary<string, SteamIdTruthAttestationEntry> ReadHelperAttestation(
            CSteamID lobby
        )
        {
            string helperReason;
            bool isHost;
            if (SteamIdModerationController.GetLocalAccessState(
                    out isHost,
                    out helperReason
                ) != LobbySafetyAccessState.HelperReady)
                return null;

            // Reached only from the capture, and only when the Steam transport reader reports no
            // transport truth. A null result sends every row to SteamIdTruthPolicy.Classify
            // instead of the host-attested classification.
            string owner = ((ulong)SteamMatchmaking.GetLobbyOwner(lobby)).ToString(
                CultureInfo.InvariantCulture);
            Dictionary<string, SteamIdTruthAttestationEntry> entries;
            return SteamIdTruthAttestationPolicy.TryParse(
                    SteamMatchmaking.GetLobbyData(lobby, SteamIdModerationController.SteamIdTruthKey),
                    owner,
                    DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    out entries
                )
                ? entries
                : null;
        }

        /// <summary>
        /// Uses the cached snapshot. A fingerprint is built only when the capture has no Error and
        /// its lobby equals the expected lobby. Rows are matched only inside that valid context, so
        /// a match always comes with a fingerprint of the same snapshot.
        /// </summary>
        internal static bool TryResolveExactWithAuthorityFingerprint(
            string steamId,
            ulong expectedLobbyId,
            out PlayerIdentityEvidence evidence,
            out string fingerprint,
            out bool contextValid,
            out string error
        )
        {
            fingerprint = string.Empty;
            var snapshot = CaptureRosterSnapshot();
            contextValid = TryBuildAuthorityFingerprint(snapshot, expectedLobbyId, out fingerprint);
            error = snapshot.Error;
            // When the context is invalid but the capture itself succeeded, the failure is a lobby
            // mismatch or a policy rejection. The coverage issue is offered as the most specific
            // available explanation.
            if (!contextValid && string.IsNullOrWhiteSpace(error))
                error = !string.IsNullOrWhiteSpace(snapshot.CoverageIssue)
                    ? snapshot.CoverageIssue
                    : "the bounded current roster snapshot is incomplete";
            evidence = contextValid
                ? snapshot.Verified.SingleOrDefault(candidate =>
                    string.Equals(candidate.SteamId, steamId, StringComparison.Ordinal))
                : null;
            if (evidence != null) return true;
            // The per-row description is used only when the context was valid. Otherwise the
            // context error stays, since the row could not be judged at all.
            if (contextValid) error = DescribeUnresolvedExactRow(steamId, snapshot);
            return false;
        }

        /// <summary>
        /// Thin wrapper over the companion context capture. It returns early with that capture's
        /// error, then searches only the verified rows that fed the companion fingerprint.
        /// </summary>
        internal static bool TryResolveExactWithCompanionFingerprint(
            string steamId,
            ulong expectedLobbyId,
            out PlayerIdentityEvidence evidence,
            out string fingerprint,
            out bool contextValid,
            out string error
        )
        {
            evidence = null;
            PlayerIdentityEvidence[] verified;
            if (!TryCaptureCompanionIdentityContextCached(
                    expectedLobbyId,
                    out verified,
                    out fingerprint,
                    out contextValid,
                    out error)) return false;
            evidence = contextValid
                ? verified.SingleOrDefault(candidate =>
                    string.Equals(candidate.SteamId, steamId, StringComparison.Ordinal))
                : null;
            if (evidence != null) return true;
            if (contextValid)
                error = "the requested exact row is absent from the cached companion identity context";
            return false;
        }

        /// <summary>
        /// Builds the companion fingerprint from the lobby, owner, local and member IDs, the
        /// published helpers, and three parallel arrays taken from Verified in ascending roster
        /// index. For example, replacing one verified row's transform changes the transform array
        /// passed in. That array is also handed back, so callers match against exactly the rows
        /// that were fingerprinted.
        /// </summary>
        internal static bool TryCaptureCompanionIdentityContextCached(
            ulong expectedLobbyId,
            out PlayerIdentityEvidence[] verified,
            out string fingerprint,
            out bool contextValid,
            out string error
        )
        {
            verified = Array.Empty<PlayerIdentityEvidence>();
            fingerprint = string.Empty;
            error = string.Empty;
            string rejection = string.Empty;
            var snapshot = CaptureRosterSnapshot();
            contextValid = snapshot != null &&
                string.IsNullOrWhiteSpace(snapshot.Error) &&
                snapshot.LobbyId == expectedLobbyId &&
                CompanionExactIdentityFingerprintPolicy.TryBuildFingerprint(
                    snapshot.LobbyId,
                    snapshot.LobbyOwnerSteamId,
                    snapshot.LocalSteamId,
                    snapshot.LobbyMemberSteamIds,
                    snapshot.PublishedHelperSteamIds,
                    snapshot.Verified.Select(candidate => candidate.SteamId).ToArray(),
                    snapshot.Verified.Select(candidate => candidate.PurrNetId).ToArray(),
                    snapshot.Verified.Select(candidate => candidate.TransformInstanceId).ToArray(),
                    out fingerprint,
                    out rejection);
            // The snapshot error is copied even on success. On the success path it is empty,
            // because a set Error makes the context invalid.
            error = snapshot?.Error ?? "the bounded current roster snapshot is unavailable";
            if (!contextValid)
            {
                // A policy rejection reason is used only when the capture error is empty;
                // otherwise the capture error is the more basic cause and is kept.
                if (string.IsNullOrWhiteSpace(error))
                    error = string.IsNullOrWhiteSpace(rejection)
                        ? "the bounded exact-row companion identity context is invalid"
                        : rejection;
                return false;
            }
            verified = snapshot.Verified ?? Array.Empty<PlayerIdentityEvidence>();
            return true;
        }

        /// <summary>
        /// Fresh-capture form; the cached form below differs only in allowing the snapshot to be
        /// reused within its frame or lifetime.
        /// </summary>
        internal static bool TryCaptureAuthorityEvidenceFingerprint(
            ulong expectedLobbyId,
            out string fingerprint
        )
        {
            var snapshot = CaptureRosterSnapshot(acceptCached: false);
            return TryBuildAuthorityFingerprint(snapshot, expectedLobbyId, out fingerprint);
        }

        internal static bool TryCaptureAuthorityEvidenceFingerprintCached(
            ulong expectedLobbyId,
            out string fingerprint
        )
        {
            var snapshot = CaptureRosterSnapshot();
            return TryBuildAuthorityFingerprint(snapshot, expectedLobbyId, out fingerprint);
        }

        /// <summary>
        /// Stricter than the plain fingerprint: coverage must also be complete, and every verified
        /// row must then map to the live controller at its roster index.
        /// </summary>
        internal static bool TryCaptureCompleteAuthorityEvidenceAndRowsCached(
            ulong expectedLobbyId,
            out string fingerprint,
            out HashSet<PlayerItemController> currentRows
        )
        {
            fingerprint = string.Empty;
            currentRows = new HashSet<PlayerItemController>();
            var snapshot = CaptureRosterSnapshot();
            if (snapshot == null || !snapshot.CoverageComplete ||
                !TryBuildAuthorityFingerprint(snapshot, expectedLobbyId, out fingerprint))
                return false;
            return TryCaptureAlignedCurrentRows(snapshot, out currentRows);
        }

        /// <summary>
        /// Maps each verified row to the PlayerItemController at its RosterIndex and checks that
        /// the controller's private Steam ID equals the row's SteamID. Verified must be non-empty
        /// and exactly as long as the Steam lobby member list, for example 4 lobby members with 4
        /// verified rows giving 4 controllers. The live panel lists are compared with the snapshot
        /// before and after the loop, so a roster change during the loop returns false.
        /// </summary>
        private static bool TryCaptureAlignedCurrentRows(
            RosterSnapshot snapshot,
            out HashSet<PlayerItemController> currentRows
        )
        {
            currentRows = new HashSet<PlayerItemController>();
            PlayerPanelController panel = NetworkSingleton<PlayerPanelController>.I;
            if (snapshot == null || panel == null ||
                panel.PlayerSteamIDs == null || panel.PlayerIDs == null ||
                panel.PlayerTransforms == null || panel.IDInfos == null ||
                panel.PlayerItemControllers == null ||
                !NativeRosterShapePolicy.HasAlignedActivePrefix(
                    panel.PlayerSteamIDs.Count,
                    panel.PlayerIDs.Count,
                    panel.PlayerTransforms.Count,
                    panel.IDInfos.Count,
                    panel.PlayerItemControllers.Count) ||
                snapshot.Verified == null || snapshot.Verified.Length == 0 ||
                snapshot.Verified.Length != snapshot.LobbyMemberCount ||
                !PanelAuthorityTupleMatchesSnapshot(panel, snapshot)) return false;

            var indexedRows = new Dictionary<int, PlayerItemController>();
            foreach (var candidate in snapshot.Verified)
            {
                int index = candidate != null ? candidate.RosterIndex : -1;
                // An index outside the controller list means the snapshot no longer fits the live
                // panel.
                if (index < 0 || index >= panel.PlayerItemControllers.Count) return false;
                PlayerItemController row = panel.PlayerItemControllers[index];
                if (row == null || row.gameObject == null ||
                    !string.Equals(
                        PlayerSteamIdField?.GetValue(row) as string,
                        candidate.SteamId,
                        StringComparison.Ordinal) ||
                    !currentRows.Add(row)) return false;
                indexedRows[index] = row;
            }
            // The singleton is checked by reference so that a panel replaced during the loop is
            // caught, even if its lists happen to match.
            if (currentRows.Count != snapshot.Verified.Length ||
                !ReferenceEquals(NetworkSingleton<PlayerPanelController>.I, panel) ||
                !PanelAuthorityTupleMatchesSnapshot(panel, snapshot))
            {
                currentRows.Clear();
                return false;
            }
            // Every selected index must still hold the same native array element.
            foreach (var indexed in indexedRows)
            {
                if (indexed.Key < 0 || indexed.Key >= panel.PlayerItemControllers.Count ||
                    !ReferenceEquals(panel.PlayerItemControllers[indexed.Key], indexed.Value) ||
                    !string.Equals(
                        PlayerSteamIdField?.GetValue(indexed.Value) as string,
                        snapshot.NativeSteamIds[indexed.Key],
                        StringComparison.Ordinal))
                {
                    currentRows.Clear();
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Compares the live Steam ID, PurrNet ID and transform lists element by element with the
        /// copies in the snapshot. The PurrNet ID formatting and the mapping of null transforms to
        /// 0 must match how the capture built those arrays, or every comparison fails. IDInfos and
        /// the controller list are checked only for shape, not content.
        /// </summary>
        private static bool PanelAuthorityTupleMatchesSnapshot(
            PlayerPanelController panel,
            RosterSnapshot snapshot
        )
        {
            return panel != null && snapshot != null &&
                   panel.PlayerSteamIDs != null && panel.PlayerIDs != null &&
                   panel.PlayerTransforms != null && panel.IDInfos != null &&
                   panel.PlayerItemControllers != null &&
                   NativeRosterShapePolicy.HasAlignedActivePrefix(
                       panel.PlayerSteamIDs.Count,
                       panel.PlayerIDs.Count,
                       panel.PlayerTransforms.Count,
                       panel.IDInfos.Count,
                       panel.PlayerItemControllers.Count) &&
                   panel.PlayerSteamIDs.SequenceEqual(snapshot.NativeSteamIds) &&
                   panel.PlayerIDs.Select(id => ((ulong)id.id).ToString(CultureInfo.InvariantCulture))
                       .SequenceEqual(snapshot.NativePurrNetIds) &&
                   panel.PlayerTransforms.Select(transform => transform == null ? 0 : transform.GetInstanceID())
                       .SequenceEqual(snapshot.TransformInstanceIds);
        }

        /// <summary>
        /// Cache-accepting form of the exact lookup; it may answer from a snapshot taken earlier in
        /// the same frame or within the lifetime.
        /// </summary>
        internal static bool TryResolveExactCached(string steamId, out PlayerIdentityEvidence evidence, out string error)
        {
            var snapshot = CaptureRosterSnapshot();
            error = snapshot.Error;
            evidence = snapshot.Verified.SingleOrDefault(candidate =>
                string.Equals(candidate.SteamId, steamId, StringComparison.Ordinal));
            if (evidence != null) return true;

            error = DescribeUnresolvedExactRow(steamId, snapshot);
            return false;
        }

        /// <summary>
        /// Resolves a sender by roster index against the cached snapshot. Each evidence row has its
        /// own index because the capture visits each native index once.
        /// </summary>
        internal static bool TryResolveRosterIndex(
            int senderIndex,
            out PlayerIdentityEvidence evidence,
            out string error
        )
        {
            return TryResolveRosterIndex(CaptureRosterSnapshot(), senderIndex, out evidence, out error);
        }

        internal static bool TryResolveRosterIndexFresh(
            int senderIndex,
            out PlayerIdentityEvidence evidence,
            out string error
        )
        {
            return TryResolveRosterIndex(
                CaptureRosterSnapshot(acceptCached: false),
                senderIndex,
                out evidence,
                out error
            );
        }

        /// <summary>
        /// On success the error is the snapshot error, which is empty whenever any verified row
        /// exists.
        /// </summary>
        private static bool TryResolveRosterIndex(
            RosterSnapshot snapshot,
            int senderIndex,
            out PlayerIdentityEvidence evidence,
            out string error
        )
        {
            error = snapshot.Error;
            evidence = snapshot.Verified.SingleOrDefault(candidate => candidate.RosterIndex == senderIndex);
            if (evidence != null) return true;

            if (string.IsNullOrWhiteSpace(error))
                error = "the sender index is not a verified current player row";
            return false;
        }

        /// <summary>
        /// Succeeds only on exactly one match. Two or more matches produce a count message asking
        /// for more detail. Zero matches keep the error that the lookup produced.
        /// </summary>
        internal static bool TryResolveLookup(string query, out PlayerIdentityEvidence evidence, out string error)
        {
            evidence = null;
            var matches = ResolveLookupMatches(query, out error);
            if (matches.Count == 1)
            {
                evidence = matches[0];
                error = string.Empty;
                return true;
            }

            if (matches.Count > 1)
                error = "That query matches " + matches.Count +
                        " verified current players. Select the exact row or use more name/SteamID detail.";
            return false;
        }

        /// <summary>
        /// Lookup order after the access check and a fresh capture: a clone incident ID comes
        /// first, then an exact SteamID64, then fuzzy matching through PlayerLookupPolicy. Because
        /// incidents are tried first, a query that is both an incident ID and a SteamID64 resolves
        /// as the incident.
        /// </summary>
        internal static IReadOnlyList<PlayerIdentityEvidence> ResolveLookupMatches(string query, out string error)
        {
            if (!Plugin.CanUseLobbySafety(out _))
            {
                error = SteamIdModerationController.LobbySafetyDeniedMessage;
                return Array.Empty<PlayerIdentityEvidence>();
            }

            string clean = (query ?? string.Empty).Trim();
            var snapshot = CaptureRosterSnapshot(acceptCached: false);
            IReadOnlyList<PlayerIdentityEvidence> verified = snapshot.Verified;
            string rosterError = snapshot.Error;
            // In the capture shown, every path that sets Error leaves Verified empty, so this
            // branch returns whenever the capture failed.
            if (!string.IsNullOrWhiteSpace(rosterError) && verified.Count == 0)
            {
                error = rosterError;
                return Array.Empty<PlayerIdentityEvidence>();
            }

            // A clone incident resolves only to its recorded suspect's exact
            // SteamID64 among the verified current rows.
            if (CloneIncidentLedger.TryResolveIncident(clean, out CloneIncident incident))
            {
                var incidentMatch = verified.SingleOrDefault(item =>
                    string.Equals(item.SteamId, incident.SuspectSteamId, StringComparison.Ordinal));
                error = incidentMatch == null
                    ? !string.IsNullOrWhiteSpace(rosterError)
                        ? rosterError
                        : "The incident suspect is no longer a verified current player."
                    : string.Empty;
                return incidentMatch == null
                    ? Array.Empty<PlayerIdentityEvidence>()
                    : new[] { incidentMatch };
            }

            if (ModerationProtocolPolicy.IsSteamId64(clean))
            {
                var exact = verified.SingleOrDefault(item =>
                    string.Equals(item.SteamId, clean, StringComparison.Ordinal));
                error = exact == null
                    ? !string.IsNullOrWhiteSpace(rosterError)
                        ? rosterError
                        : "That exact SteamID64 is not a verified current player."
                    : string.Empty;
                return exact == null
                    ? Array.Empty<PlayerIdentityEvidence>()
                    : new[] { exact };
            }

            // The candidates carry only the fields the lookup policy matches on. Results are
            // mapped back by SteamID so callers get the original evidence objects.
            var candidates = verified.Select(item => new PlayerLookupCandidate
            {
                SteamId = item.SteamId,
                DisplayNameRaw = item.DisplayNameRaw,
                DisplayNamePlain = item.DisplayName,
                SteamPersona = item.SteamPersona,
                Role = item.Role,
                IsLocal = item.IsLocal
            }).ToArray();
            var matchedCandidates = PlayerLookupPolicy.FindMatches(clean, candidates, out error);
            var matchedIds = new HashSet<string>(
                matchedCandidates.Select(item => item.SteamId),
                StringComparer.Ordinal);
            // Filtering Verified, rather than the policy's result, keeps roster-index order
            // whatever order the policy returns.
            var matches = verified.Where(item => matchedIds.Contains(item.SteamId)).ToArray();
            if (matches.Length == 0 && !string.IsNullOrWhiteSpace(rosterError))
                error = rosterError +
                        " Verified rows remain usable, but Clone Shield and absence-sensitive actions wait for complete coverage.";
            return matches;
        }

        /// <summary>
        /// Filters a roster the caller already holds. There is no capture and no access check. A
        /// blank query returns the roster unchanged, and a null roster becomes empty.
        /// </summary>
        internal static IReadOnlyList<PlayerIdentityEvidence> FilterVerifiedRoster(
            IReadOnlyList<PlayerIdentityEvidence> roster,
            string query,
            out string error
        )
        {
            if (string.IsNullOrWhiteSpace(query))
            {
                error = string.Empty;
                return roster ?? Array.Empty<PlayerIdentityEvidence>();
            }

            var candidates = (roster ?? Array.Empty<PlayerIdentityEvidence>()).Select(item =>
                new PlayerLookupCandidate
                {
                    SteamId = item.SteamId,
                    DisplayNameRaw = item.DisplayNameRaw,
                    DisplayNamePlain = item.DisplayName,
                    SteamPersona = item.SteamPersona,
                    Role = item.Role,
                    IsLocal = item.IsLocal
                }).ToArray();
            var matched = PlayerLookupPolicy.FindMatches(query, candidates, out error);
            var ids = new HashSet<string>(
                matched.Select(item => item.SteamId),
                StringComparer.Ordinal);
            return (roster ?? Array.Empty<PlayerIdentityEvidence>())
                .Where(item => ids.Contains(item.SteamId))
                .ToArray();
        }

        /// <summary>
        /// Empty when lobby safety is denied; otherwise the verified rows of the cached or newly
        /// captured snapshot.
        /// </summary>
        internal static IReadOnlyList<PlayerIdentityEvidence> GetVerifiedRoster()
        {
            if (!Plugin.CanUseLobbySafety(out _))
                return Array.Empty<PlayerIdentityEvidence>();

            return CaptureRosterSnapshot().Verified;
        }

        /// <summary>
        /// Builds the user-facing status line. With 3 verified rows, 5 native rows, 4 PurrNet
        /// players and 4 lobby members, it reads "3 active verified • 5 player-list rows • 4
        /// connected PurrNet players • 4 Steam lobby members • 2 non-actionable." The excluded
        /// count is Math.Max(0, 5 - 3) = 2 and never goes negative.
        /// </summary>
        internal static IReadOnlyList<PlayerIdentityEvidence> GetVerifiedRoster(out string status)
        {
            if (!Plugin.CanUseLobbySafety(out _))
            {
                status = SteamIdModerationController.LobbySafetyDeniedMessage;
                return Array.Empty<PlayerIdentityEvidence>();
            }

            var snapshot = CaptureRosterSnapshot();
            IReadOnlyList<PlayerIdentityEvidence> verified = snapshot.Verified;
            string error = snapshot.Error;
            string coverageIssue = snapshot.CoverageIssue;
            int nativeRows = snapshot.NativeRowCount;
            int steamMembers = snapshot.LobbyMemberCount;
            int excluded = Math.Max(0, nativeRows - verified.Count);

            // Total failure with no usable rows returns immediately, so none of the count details
            // below are shown.
            if (!string.IsNullOrWhiteSpace(error) && verified.Count == 0)
            {
                status = "Verification paused: " + error + ". No hidden or guessed row is actionable.";
                return verified;
            }

            status = verified.Count + " active verified • " +
                     nativeRows + " player-list rows • " +
                     snapshot.PurrNetRowCount + " connected PurrNet players • " +
                     steamMembers + " Steam lobby members • " +
                     excluded + " non-actionable.";
            if (snapshot.LeftStaleCount > 0)
                status += " " + snapshot.LeftStaleCount + " left/stale native-history " +
                          (snapshot.LeftStaleCount == 1 ? "row is" : "rows are") +
                          " excluded pending game cleanup.";
            if (snapshot.AmbiguousCount > 0)
                status += " " + snapshot.AmbiguousCount + " ambiguous/syncing " +
                          (snapshot.AmbiguousCount == 1 ? "row is" : "rows are") + " locked.";
            // A coverage issue takes precedence over the error text, so at most one of the two is
            // appended.
            if (!string.IsNullOrWhiteSpace(coverageIssue))
                status += " " + coverageIssue +
                          " Exact verified rows remain usable; Clone Shield and absence-sensitive actions wait for complete coverage.";
            else if (!string.IsNullOrWhiteSpace(error))
                status += " " + error;
            status += " Mod installation is not part of identity verification.";
            return verified;
        }

        /// <summary>
        /// Without lobby safety access it falls back to the cached accessor, so no capture runs.
        /// With access, a capture may run if the cache is dirty or expired.
        /// </summary>
        internal static IdentityResyncCoverage GetIdentityResyncCoverage()
        {
            // Only the already-bounded game and Steam roster state is observed.
            if (!Plugin.CanUseLobbySafety(out _))
                return GetCachedIdentityResyncCoverage();

            var snapshot = CaptureRosterSnapshot();
            return new IdentityResyncCoverage(
                snapshot.Verified.Length,
                snapshot.ActiveNativeRowCount,
                snapshot.NativeRowCount,
                snapshot.PurrNetRowCount,
                snapshot.LobbyMemberCount,
                snapshot.LiveSteamCheckCount,
                snapshot.LeftStaleCount,
                snapshot.AmbiguousCount,
                captureAvailable: true,
                errorReason: snapshot.Error
            );
        }

        // Status polling must stay cheap. This accessor never enumerates
        // PlayerPanelController or the Steam lobby; it only returns the latest
        // cached snapshot.
        internal static IdentityResyncCoverage GetCachedIdentityResyncCoverage()
        {
            var cached = _cachedSnapshot;
            if (cached == null)
                return IdentityResyncCoverage.Unavailable("no authoritative identity snapshot is available yet");

            // A negative age means the clock moved backwards since capture; it is treated like an
            // expired snapshot. The counts are still returned, and the stale message is added only
            // when there is no capture error to report.
            long age = DateTime.UtcNow.Ticks - cached.CapturedUtcTicks;
            string error = cached.Error;
            if (_snapshotDirty || age < 0 || age > SnapshotLifetimeTicks)
            {
                if (string.IsNullOrWhiteSpace(error))
                    error = "the cached identity snapshot is stale; status remains fail-closed";
            }

            return new IdentityResyncCoverage(
                cached.Verified.Length,
                cached.ActiveNativeRowCount,
                cached.NativeRowCount,
                cached.PurrNetRowCount,
                cached.LobbyMemberCount,
                cached.LiveSteamCheckCount,
                cached.LeftStaleCount,
                cached.AmbiguousCount,
                captureAvailable: true,
                errorReason: error
            );
        }

        /// <summary>
        /// Returns distinct valid SteamID64 values from every native row of the cached snapshot,
        /// unverified rows included. Freshness is not checked, and the result is empty before the
        /// first capture.
        /// </summary>
        internal static IReadOnlyList<string> GetCachedIdentityResyncSurfaceTargets()
        {
            var cached = _cachedSnapshot;
            if (cached == null) return Array.Empty<string>();
            return cached.NativeSteamIds
                .Where(ModerationProtocolPolicy.IsSteamId64)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
        }

        /// <summary>
        /// Never captures. It builds a new set each call, so callers may change it. The set may
        /// come from a stale snapshot, and it is empty before the first capture.
        /// </summary>
        internal static HashSet<string> GetVerifiedCurrentSteamIdSetAlreadyCached()
        {
            var cached = _cachedSnapshot;
            return new HashSet<string>(
                cached == null
                    ? Enumerable.Empty<string>()
                    : cached.Verified.Select(item => item.SteamId),
                StringComparer.Ordinal);
        }

        /// <summary>
        /// With no snapshot yet, it captures once and reports its targets with no healing possible.
        /// Otherwise it selects the pending resync targets from the cached snapshot first, so the
        /// targets reflect the state being repaired. For example, targets {A, B} before and {B}
        /// after a refresh that verified A give targeted {A, B} and healedRowCount 1.
        /// </summary>
        internal static void ForceRefreshIncompleteRosterRowsOnce(
            out string before,
            out string after,
            out bool coverageComplete,
            out IReadOnlyList<string> targetedSteamIds,
            out int healedRowCount,
            out bool capturePerformed
        )
        {
            var cached = _cachedSnapshot;
            if (cached == null)
            {
                before = "not-yet-captured";
                var captured = CaptureRosterSnapshot(acceptCached: false);
                targetedSteamIds = PlayerIdentityEvidencePolicy.SelectManualResyncTargets(
                    captured.NativeSteamIds,
                    captured.LobbyMemberSteamIds,
                    captured.Verified.Select(item => item.SteamId).ToArray());
                after = FormatDiagnosticRosterSummary(captured);
                coverageComplete = captured.CoverageComplete;
                healedRowCount = 0;
                capturePerformed = true;
                return;
            }

            // Select the pending targets before any invalidation. A complete,
            // fresh roster with no pending target is a cheap no-op.
            before = FormatDiagnosticRosterSummary(cached);
            var requestedBefore = PlayerIdentityEvidencePolicy.SelectManualResyncTargets(
                cached.NativeSteamIds,
                cached.LobbyMemberSteamIds,
                cached.Verified.Select(item => item.SteamId).ToArray());
            long capturedTicks = DateTime.UtcNow.Ticks;
            // A clock that moved backwards counts as an expired lifetime, matching the cached
            // status accessor.
            bool lifetimeExpired = capturedTicks < cached.CapturedUtcTicks ||
                (capturedTicks - cached.CapturedUtcTicks) > SnapshotLifetimeTicks;
            bool mustRecapture = _snapshotDirty || lifetimeExpired ||
                !cached.CoverageComplete || !string.IsNullOrWhiteSpace(cached.Error);
            // A fresh, complete, error-free snapshot with no pending targets returns without
            // touching the roster, and capturePerformed is false.
            if (requestedBefore.Count == 0 && !mustRecapture)
            {
                targetedSteamIds = requestedBefore;
                after = before;
                coverageComplete = cached.CoverageComplete;
                healedRowCount = 0;
                capturePerformed = false;
                return;
            }

            // The fresh capture below ignores the cache. Cache clears the dirty flag again when it
            // installs the result.
            InvalidateRosterCache();
            var refreshed = CaptureRosterSnapshot(acceptCached: false);
            after = FormatDiagnosticRosterSummary(refreshed);
            coverageComplete = refreshed.CoverageComplete;
            var verifiedAfter = new HashSet<string>(
                refreshed.Verified.Select(item => item.SteamId),
                StringComparer.Ordinal);
            var requestedAfter = PlayerIdentityEvidencePolicy.SelectManualResyncTargets(
                refreshed.NativeSteamIds,
                refreshed.LobbyMemberSteamIds,
                refreshed.Verified.Select(item => item.SteamId).ToArray());
            // The union keeps targets that were healed by this refresh as well as any that
            // appeared only after it.
            targetedSteamIds = requestedBefore.Concat(requestedAfter).Distinct(StringComparer.Ordinal).ToArray();
            healedRowCount = requestedBefore.Count(verifiedAfter.Contains);
            capturePerformed = true;
        }

        /// <summary>
        /// Produces one comma-separated key=value line. Error and coverage text pass through
        /// DiagnosticValue so their commas and line breaks cannot split fields.
        /// </summary>
        private static string FormatDiagnosticRosterSummary(RosterSnapshot snapshot)
        {
            IReadOnlyList<PlayerIdentityEvidence> verified = snapshot.Verified;
            int nativeRows = snapshot.NativeRowCount;
            int steamMembers = snapshot.LobbyMemberCount;
            int excluded = Math.Max(0, nativeRows - verified.Count);
            return "verified=" + verified.Count +
                   ",native=" + nativeRows +
                   ",activeNative=" + snapshot.ActiveNativeRowCount +
                   ",purrNetActive=" + snapshot.PurrNetRowCount +
                   ",steam=" + steamMembers +
                   ",excluded=" + excluded +
                   ",liveSteamCheck=" + snapshot.LiveSteamCheckCount +
                   ",leftStale=" + snapshot.LeftStaleCount +
                   ",ambiguous=" + snapshot.AmbiguousCount +
                   ",complete=" + snapshot.CoverageComplete +
                   ",snapshotCaptures=" + _snapshotCaptureCount +
                   ",snapshotLastMs=" + _lastSnapshotCaptureMilliseconds.ToString("0.0") +
                   ",snapshotMaxMs=" + _maxSnapshotCaptureMilliseconds.ToString("0.0") +
                   ",error=" + DiagnosticValue(snapshot.Error) +
                   ",coverageIssue=" + DiagnosticValue(snapshot.CoverageIssue);
        }

        /// <summary>
        /// Commas become semicolons and CR/LF become spaces; blank or null input reads as "none".
        /// </summary>
        private static string DiagnosticValue(string value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? "none"
                : value.Replace(",", ";").Replace("\r", " ").Replace("\n", " ").Trim();
        }

        internal static IReadOnlyList<string> GetVerifiedCurrentSteamIds(out string error)
        {
            return GetVerifiedCurrentSteamIds(out error, out _);
        }

        /// <summary>
        /// The error prefers the capture error and otherwise reports the coverage issue. The second
        /// output lets callers tell a successful but incomplete roster from a complete one.
        /// </summary>
        internal static IReadOnlyList<string> GetVerifiedCurrentSteamIds(
            out string error,
            out bool coverageComplete
        )
        {
            var snapshot = CaptureRosterSnapshot();
            coverageComplete = snapshot.CoverageComplete;
            error = !string.IsNullOrWhiteSpace(snapshot.Error)
                ? snapshot.Error
                : snapshot.CoverageIssue;
            return snapshot.Verified
                .Select(item => item.SteamId)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
        }

        /// <summary>
        /// Cache-accepting counterpart of the already-cached set. It may capture when the cache is
        /// dirty or expired.
        /// </summary>
        internal static HashSet<string> GetVerifiedCurrentSteamIdSetCached()
        {
            return new HashSet<string>(
                CaptureRosterSnapshot().Verified.Select(item => item.SteamId),
                StringComparer.Ordinal);
        }

        /// <summary>
        /// Suggestion order: "list", then the last 12 clone incident ledger entries with the last
        /// one first, then up to 64 verified SteamIDs. Each SteamID is shortened to its 6-character
        /// suffix when no other verified ID ends with it. For example, two IDs both ending "345678"
        /// are both listed in full.
        /// </summary>
        internal static IReadOnlyList<string> GetLookupSuggestions()
        {
            if (!Plugin.CanUseLobbySafety(out _))
                return Array.Empty<string>();

            var suggestions = new List<string> { "list" };
            suggestions.AddRange(Enumerable.Reverse(CloneIncidentLedger.Snapshot)
                .Take(12).Select(item => item.Id));
            string rosterError;
            string[] ids = GetVerifiedCurrentSteamIds(out rosterError).Distinct(StringComparer.Ordinal).ToArray();
            foreach (string steamId in ids.Take(64))
            {
                string suffix = Suffix(steamId);
                // Suffix uniqueness is checked against all verified IDs, not only the first 64
                // shown.
                suggestions.Add(ids.Count(other => other.EndsWith(suffix, StringComparison.Ordinal)) == 1
                    ? suffix
                    : steamId);
            }

            // The final de-duplication ignores case, so an incident ID that differs only in case
            // from an earlier entry is dropped.
            return suggestions.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// Returns the last six characters, for example "12345678" gives "345678". IDs of six or
        /// fewer characters are returned whole, and null becomes "unknown".
        /// </summary>
        internal static string Suffix(string steamId)
        {
            return steamId != null && steamId.Length > 6
                ? steamId.Substring(steamId.Length - 6)
                : steamId ?? "unknown";
        }

        /// <summary>
        /// Multi-line text for copying. The roster index is shown one-based, and RecordValue
        /// escapes CR/LF inside values so each field stays on its own line.
        /// </summary>
        internal static string BuildCopyableEvidence(PlayerIdentityEvidence evidence)
        {
            if (evidence == null) return string.Empty;
            return "GalsaVia verified live identity" +
                   "\nDisplayed name: " + RecordValue(evidence.DisplayName) +
                   "\nRaw rendered name/TMP: " + RecordValue(evidence.DisplayNameRaw) +
                   "\nSteam persona: " + RecordValue(string.IsNullOrWhiteSpace(evidence.SteamPersona)
                       ? "not cached"
                       : evidence.SteamPersona) +
                   "\nSteamID64: " + evidence.SteamId +
                   "\nVerified live row: #" + (evidence.RosterIndex + 1) +
                   "\nPlayerID: " + RecordValue(evidence.NetworkPlayerId) +
                   "\nCurrent role: " + RecordValue(evidence.Role);
        }

        private static string RecordValue(string value)
        {
            return (value ?? string.Empty).Replace("\r", "\\r").Replace("\n", "\\n").Trim();
        }

        /// <summary>
        /// Requires an error-free capture of the expected lobby. The native lists, lobby facts,
        /// helper list, coverage flag and unresolved counts are all passed on, and
        /// IdentityEvidenceGenerationPolicy decides whether a fingerprint is produced.
        /// </summary>
        private static bool TryBuildAuthorityFingerprint(
            RosterSnapshot snapshot,
            ulong expectedLobbyId,
            out string fingerprint
        )
        {
            fingerprint = string.Empty;
            return snapshot != null &&
                string.IsNullOrWhiteSpace(snapshot.Error) &&
                snapshot.LobbyId == expectedLobbyId &&
                IdentityEvidenceGenerationPolicy.TryBuildFingerprint(
                    snapshot.LobbyId,
                    snapshot.LobbyOwnerSteamId,
                    snapshot.NativeSteamIds,
                    snapshot.NativePurrNetIds,
                    snapshot.TransformInstanceIds,
                    snapshot.LobbyMemberSteamIds,
                    snapshot.LocalSteamId,
                    snapshot.PublishedHelperSteamIds,
                    snapshot.CoverageComplete,
                    snapshot.LiveSteamCheckCount,
                    snapshot.LeftStaleCount,
                    snapshot.AmbiguousCount,
                    out fingerprint);
        }

        /// <summary>
        /// The failure message is set before any work, so every early false return carries a
        /// reason. Exceptions are reported by type name only.
        /// </summary>
        private static bool TryReadCurrentLobbyMembers(
            out CSteamID lobby,
            out List<string> members,
            out string error
        )
        {
            lobby = CSteamID.Nil;
            members = new List<string>();
            error = "the current Steam lobby is unavailable";
            try
            {
                // A nil lobby or an uninitialized Steam manager counts as no current lobby;
                // members stays empty.
                if (!SteamManager.Initialized ||
                    !Plugin.TryGetRescueLobby(out lobby) ||
                    lobby == CSteamID.Nil) return false;
                int count = SteamMatchmaking.GetNumLobbyMembers(lobby);
                for (int i = 0; i < count; i++)
                    members.Add(((ulong)SteamMatchmaking.GetLobbyMemberByIndex(lobby, i)).ToString());
                error = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                error = "Steam lobby verification failed safely (" + ex.GetType().Name + ")";
                return false;
            }
        }

        /// <summary>
        /// Collects decimal PurrNet player IDs. Any valid player is accepted when not the server;
        /// the server additionally requires the player to be connected. The preset error covers a
        /// missing manager or player module.
        /// </summary>
        private static bool TryReadCurrentPurrNetPlayers(
            out List<string> players,
            out string error
        )
        {
            players = new List<string>();
            error = "the current PurrNet connected-player set is unavailable";
            try
            {
                var manager = NetworkManager.main;
                if (ReferenceEquals(manager?.playerModule, null) || manager.playerModule.players == null)
                    return false;

                foreach (PlayerID id in manager.playerModule.players)
                    if (manager.playerModule.IsValidPlayer(id) &&
                        (!manager.isServer || manager.playerModule.IsPlayerConnected(id)))
                        players.Add(((ulong)id.id).ToString(CultureInfo.InvariantCulture));
                error = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                error = "PurrNet connected-player verification failed safely (" + ex.GetType().Name + ")";
                return false;
            }
        }

        /// <summary>
        /// Builds the local, owner and helper identities and the role labels for one capture.
        /// Published helpers are filtered to current lobby members. A failed local SteamID read
        /// leaves LocalSteamId empty, which the capture then rejects as unavailable. Role labels
        /// are built only with lobby safety access; without it, only the IDs are filled.
        /// </summary>
        private static SnapshotRoleContext BuildRoleContext(
            CSteamID lobby,
            IReadOnlyCollection<string> lobbyMembers
        )
        {
            var context = new SnapshotRoleContext();
            try { context.LocalSteamId = ((ulong)SteamUser.GetSteamID()).ToString(CultureInfo.InvariantCulture); }
            catch { }
            context.OwnerSteamId = ((ulong)SteamMatchmaking.GetLobbyOwner(lobby)).ToString(CultureInfo.InvariantCulture);
            var lobbyIds = new HashSet<string>(lobbyMembers ?? Array.Empty<string>(), StringComparer.Ordinal);
            var publishedHelpers = SteamIdModerationController.GetPublishedHelpers(
                lobby,
                context.OwnerSteamId
            );
            context.HelperSteamIds = CurrentLobbyHelperPolicy.FilterCurrent(
                publishedHelpers,
                lobbyIds
            );
            var currentHelpers = new HashSet<string>(context.HelperSteamIds, StringComparer.Ordinal);
            // Role claims and the reporter-local incident rows are private
            // safety context. They need the same Host/Helper access as the
            // roster and are not derived from a game-supplied role label.
            if (!Plugin.CanUseLobbySafety(out _)) return context;

            var roles = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            // Roles come only from lobby facts. A local player who is also the owner ends up
            // labelled "SELF • HOST".
            foreach (string id in lobbyIds)
            {
                if (string.Equals(context.LocalSteamId, id, StringComparison.Ordinal))
                    AddRole(roles, id, "SELF");
                if (string.Equals(context.OwnerSteamId, id, StringComparison.Ordinal))
                    AddRole(roles, id, "HOST");
                if (currentHelpers.Contains(id))
                    AddRole(roles, id, "HELPER");
            }

            // Networked native roles are deliberately not accepted. Use the
            // host/current lobby facts plus reporter-local Clone Shield
            // records only.
            foreach (CloneIncident incident in CloneIncidentLedger.Snapshot)
            {
                if (lobbyIds.Contains(incident.VictimSteamId))
                    AddRole(roles, incident.VictimSteamId, "VICTIM " + incident.Id + " (PROTECTED)");
                if (lobbyIds.Contains(incident.SuspectSteamId))
                    AddRole(roles, incident.SuspectSteamId, "SUSPECT " + incident.Id);
            }

            // Duplicate labels for the same player are removed before joining, for example when
            // two ledger entries add the same text.
            foreach (var pair in roles)
                context.RoleBySteamId[pair.Key] = string.Join(" • ",
                    pair.Value.Distinct(StringComparer.Ordinal));
            return context;
        }

        /// <summary>
        /// Creates the per-player label list on first use, then appends; order of addition is kept.
        /// </summary>
        private static void AddRole(
            Dictionary<string, List<string>> roles,
            string steamId,
            string role
        )
        {
            List<string> existing;
            if (!roles.TryGetValue(steamId, out existing))
                roles[steamId] = existing = new List<string>();
            existing.Add(role);
        }

        /// <summary>
        /// Reuse rule: a cached snapshot from the current frame is always returned, even if dirty
        /// or expired. Otherwise it is reused only when the cache is not dirty and its age is
        /// within the lifetime. Every exit goes through Cache, so failed captures are installed and
        /// reused too.
        /// </summary>
        private static RosterSnapshot CaptureRosterSnapshot(bool acceptCached = true)
        {
            DateTime nowUtc = DateTime.UtcNow;
            long now = nowUtc.Ticks;
            RosterSnapshot cached = _cachedSnapshot;
            if (acceptCached && cached != null)
            {
                // Reuse the snapshot within a frame or until it is marked
                // dirty or its lifetime expires.
                if (cached.CapturedFrame == Time.frameCount ||
                    (!_snapshotDirty && now - cached.CapturedUtcTicks <= SnapshotLifetimeTicks))
                    return cached;
            }
            // Wall-clock ticks drive lifetime checks, the Stopwatch timestamp drives the timing
            // stats, and the frame number drives same-frame reuse.
            var snapshot = new RosterSnapshot
            {
                CapturedUtcTicks = now,
                CaptureStartedTimestamp = Stopwatch.GetTimestamp(),
                CapturedFrame = Time.frameCount
            };

            // A missing panel or list stops the capture before any counts are set.
            var panel = NetworkSingleton<PlayerPanelController>.I;
            if (panel == null || panel.PlayerSteamIDs == null ||
                panel.PlayerIDs == null || panel.PlayerTransforms == null ||
                panel.IDInfos == null)
            {
                snapshot.Error = "the native player roster is not ready";
                return Cache(snapshot);
            }

            // NativeRowCount is recorded before the alignment check, so a misaligned capture still
            // reports how many Steam rows it saw.
            int nativeCount = panel.PlayerSteamIDs.Count;
            snapshot.NativeRowCount = nativeCount;
            if (panel.PlayerIDs.Count != nativeCount || panel.PlayerTransforms.Count != nativeCount ||
                panel.IDInfos.Count != nativeCount)
            {
                snapshot.Error = "the native Steam, network-player, transform, and identity lists are not aligned";
                return Cache(snapshot);
            }

            // Copies of the live lists, used later both to detect changes during the capture and
            // by the panel comparison helpers. NativePlayerIds is a display format; matching
            // always uses the plain decimal NativePurrNetIds.
            snapshot.NativeSteamIds = panel.PlayerSteamIDs.ToArray();
            snapshot.NativePlayerIds = panel.PlayerIDs.Select(
                id => PurrNetPlayerIdPolicy.Format((ulong)id.id)
            ).ToArray();
            snapshot.NativePurrNetIds = panel.PlayerIDs.Select(
                id => ((ulong)id.id).ToString(CultureInfo.InvariantCulture)
            ).ToArray();
            // A missing or destroyed transform maps to 0, which Unity never assigns as an instance
            // ID, so 0 doubles as "no live transform".
            snapshot.TransformInstanceIds = panel.PlayerTransforms.Select(
                transform => transform == null ? 0 : transform.GetInstanceID()
            ).ToArray();
            snapshot.HasLiveTransform = snapshot.TransformInstanceIds.Select(
                instanceId => instanceId != 0
            ).ToArray();

            List<string> purrNetPlayers;
            string purrNetError;
            if (!TryReadCurrentPurrNetPlayers(out purrNetPlayers, out purrNetError))
            {
                snapshot.Error = purrNetError;
                return Cache(snapshot);
            }
            snapshot.PurrNetActivePlayerIds = purrNetPlayers.ToArray();
            snapshot.PurrNetRowCount = purrNetPlayers.Count;
            // NumberStyles.None accepts digits only, with no sign or whitespace. A zero ID or any
            // duplicate fails the whole capture rather than a single row.
            if (purrNetPlayers.Any(value =>
                    !ulong.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out ulong parsedPlayerId) ||
                    parsedPlayerId == 0) ||
                purrNetPlayers
                    .Distinct(StringComparer.Ordinal)
                    .Count() != purrNetPlayers.Count)
            {
                snapshot.Error = "the current PurrNet connected-player set is invalid or duplicated";
                return Cache(snapshot);
            }

            CSteamID lobby;
            List<string> lobbyMembers;
            string lobbyError;
            if (!TryReadCurrentLobbyMembers(out lobby, out lobbyMembers, out lobbyError))
            {
                snapshot.Error = lobbyError;
                return Cache(snapshot);
            }
            snapshot.LobbyId = (ulong)lobby;
            snapshot.LobbyMemberSteamIds = lobbyMembers.ToArray();
            snapshot.LobbyMemberCount = lobbyMembers.Count;
            // A row needs an exact SteamID64, a unique game/network player
            // binding and a live transform before its evidence can be marked
            // verified. A mod file is intentionally not an identity input.
            if (lobbyMembers.Any(id => !ModerationProtocolPolicy.IsSteamId64(id)) ||
                lobbyMembers.Distinct(StringComparer.Ordinal).Count() != lobbyMembers.Count)
            {
                snapshot.Error = "the current Steam lobby member list is invalid or duplicated";
                return Cache(snapshot);
            }
            string[] nativeIds = snapshot.NativeSteamIds;
            string[] nativePlayerIds = snapshot.NativePurrNetIds;
            // Occurrence counts decide uniqueness per row. A SteamID listed twice in the native
            // panel makes both rows non-unique.
            Dictionary<string, int> steamCounts = CountValues(nativeIds);
            Dictionary<string, int> playerCounts = CountValues(nativePlayerIds);
            var currentMemberSet = new HashSet<string>(lobbyMembers, StringComparer.Ordinal);
            var activePurrNetIds = new HashSet<string>(purrNetPlayers, StringComparer.Ordinal);
            // A native PurrNet row can outlive its player during a leave or
            // reconnect. Only a verified live transform and unique binding to a
            // currently connected PurrNet player may make a Steam member
            // eligible; the remaining history is excluded.
            snapshot.ActiveNativeRowCount = nativePlayerIds.Count(activePurrNetIds.Contains);
            // A connected PurrNet player with no current native row counts as ambiguous.
            snapshot.AmbiguousCount += purrNetPlayers.Count(activePlayerId =>
                !playerCounts.ContainsKey(activePlayerId));
            SnapshotRoleContext roleContext = BuildRoleContext(lobby, lobbyMembers);
            // Both the local and owner IDs must parse as non-zero decimal values and be current
            // lobby members, or the capture fails.
            if (!ulong.TryParse(roleContext.LocalSteamId, NumberStyles.None, CultureInfo.InvariantCulture, out snapshot.LocalSteamId) ||
                snapshot.LocalSteamId == 0 ||
                !ulong.TryParse(roleContext.OwnerSteamId, NumberStyles.None, CultureInfo.InvariantCulture, out snapshot.LobbyOwnerSteamId) ||
                snapshot.LobbyOwnerSteamId == 0 ||
                !currentMemberSet.Contains(roleContext.LocalSteamId) ||
                !currentMemberSet.Contains(roleContext.OwnerSteamId))
            {
                snapshot.Error = "the current local or lobby-owner Steam identity is unavailable";
                return Cache(snapshot);
            }
            snapshot.PublishedHelperSteamIds = roleContext.HelperSteamIds;
            snapshot.LobbyMemberLimit = SteamMatchmaking.GetLobbyMemberLimit(lobby);
            // When transport truth is available, the host attestation is never read. If the
            // transport later proves empty, rows fall back to Classify with transport marked
            // unavailable, not to the attestation.
            bool transportAttestationAvailable =
                SteamIdTruthReader.IsTransportTruthAvailable();
            Dictionary<string, SteamIdTruthAttestationEntry> helperTruth =
                transportAttestationAvailable
                    ? null
                    : ReadHelperAttestation(lobby);
            NetworkTransform localTransform = NetworkSingleton<TextChannelManager>.I?.MainNetTransform;
            NetworkManager purrNet = NetworkManager.main;
            PlayerID localPlayerId = purrNet != null ? purrNet.localPlayer : default(PlayerID);
            bool hasLocalPlayerId = (ulong)localPlayerId.id != 0;
            var provenLocalRows = new bool[nativeIds.Length];
            var transportSteamIds = new ulong[nativeIds.Length];
            // Read the independent Steam transport for every row not proven
            // by the exact local transform/session pair. If no transport ID
            // can be read at all, the transport is treated as unavailable.
            int transportRowsRead = 0;
            int transportNonZeroRows = 0;
            for (int index = 0; index < nativeIds.Length; index++)
            {
                // A row counts as the local player only if its SteamID is the local one and either
                // its transform is the main net transform or its PlayerID is the local PurrNet
                // player. Such rows skip the transport read.
                provenLocalRows[index] =
                    (string.Equals(roleContext.LocalSteamId, nativeIds[index], StringComparison.Ordinal) &&
                     ((localTransform != null && ReferenceEquals(panel.PlayerTransforms[index], localTransform)) ||
                      (hasLocalPlayerId && panel.PlayerIDs[index].Equals(localPlayerId))));
                if (transportAttestationAvailable && !provenLocalRows[index])
                {
                    transportRowsRead++;
                    transportSteamIds[index] = SteamIdTruthReader.ReadTransportSteamId(panel.PlayerIDs[index]);
                    if (transportSteamIds[index] != 0) transportNonZeroRows++;
                }
            }
            // The transport is treated as unavailable only when at least one row was read and
            // every read returned 0. For example, 3 remote rows all reading 0 flips it, while one
            // non-zero read keeps it, and the zero rows are then classified individually.
            if (transportAttestationAvailable && transportRowsRead > 0 && transportNonZeroRows == 0)
            {
                transportAttestationAvailable = false;
                snapshot.TransportUnavailable = true;
            }
            var truthRows = new List<SteamIdTruthRow>();
            var verified = new List<PlayerIdentityEvidence>();
            var identityConfirmed = new List<PlayerIdentityEvidence>();
            for (int index = 0; index < nativeIds.Length; index++)
            {
                string steamId = nativeIds[index];
                string playerId = nativePlayerIds[index];
                bool validSteam = ModerationProtocolPolicy.IsSteamId64(steamId);
                // The null-to-empty key mirrors CountValues, so a null SteamID is still counted
                // and looked up.
                int steamMatches = steamCounts.TryGetValue(steamId ?? string.Empty, out int steamCount) ? steamCount : 0;
                int playerMatches = playerCounts.TryGetValue(playerId ?? string.Empty, out int playerCount) ? playerCount : 0;
                bool uniqueSteam = validSteam && steamMatches == 1;
                ulong purrNetId;
                // purrNetId is also stored in the evidence; it is 0 when parsing fails, and such a
                // row is never unique.
                bool uniquePlayer = ulong.TryParse(
                        playerId, NumberStyles.None, CultureInfo.InvariantCulture, out purrNetId
                    ) &&
                    purrNetId != 0 &&
                    playerMatches == 1;
                bool liveTransform = snapshot.HasLiveTransform[index];
                bool currentSteamMember = validSteam && currentMemberSet.Contains(steamId);
                bool connectedPlayer = uniquePlayer && activePurrNetIds.Contains(playerId);
                // Structural verification needs all four conditions: a SteamID seen once, a
                // non-zero PurrNet ID seen once, a live transform, and a connected PurrNet player.
                // Lobby membership is not part of this check.
                bool structurallyVerified = uniqueSteam &&
                    uniquePlayer &&
                    liveTransform &&
                    connectedPlayer;
                bool provenLocalRow = provenLocalRows[index];
                // The host attestation is used only when it was read and the row is not proven
                // local; proven local rows and all rows without an attestation use Classify.
                SteamIdTruthState truthState = helperTruth != null && !provenLocalRow
                    ? SteamIdTruthPolicy.ClassifyFromHostAttestation(
                        steamId,
                        playerId,
                        helperTruth,
                        currentSteamMember)
                    : SteamIdTruthPolicy.Classify(
                    steamId,
                    provenLocalRow,
                    transportAttestationAvailable,
                    transportSteamIds[index],
                    currentSteamMember);
                if (truthState == SteamIdTruthState.TransportVerified)
                    snapshot.TransportVerifiedCount++;
                else if (truthState == SteamIdTruthState.HostAttestedVerified)
                    snapshot.HostAttestedCount++;
                else if (SteamIdTruthPolicy.IsSpoofed(truthState))
                    snapshot.SteamIdMismatchCount++;
                // Truth rows include structurally verified rows whose truth state is untrusted, so
                // attestations can report them.
                if (structurallyVerified)
                    truthRows.Add(
                        new SteamIdTruthRow(playerId, steamId, truthState));
                bool currentPurrNetVerified = structurallyVerified &&
                    SteamIdTruthPolicy.IsTrusted(truthState);
                // Verified requires a trusted truth state plus current lobby membership.
                // Identity-confirmed rows need only the trusted state.
                bool verifiedRow = currentPurrNetVerified &&
                    currentSteamMember;
                if (!verifiedRow)
                {
                    PlayerIdentityEvidencePolicy.UnresolvedRowState unresolvedState =
                        PlayerIdentityEvidencePolicy.ClassifyUnresolvedRow(
                            steamId,
                            snapshot.LobbyMemberSteamIds,
                            uniqueSteam
                                ? 1
                                : steamMatches,
                            uniquePlayer,
                            liveTransform,
                            connectedPlayer
                        );
                    if (unresolvedState ==
                        PlayerIdentityEvidencePolicy.UnresolvedRowState.LiveSteamCheck)
                        snapshot.LiveSteamCheckCount++;
                    else if (unresolvedState ==
                        PlayerIdentityEvidencePolicy.UnresolvedRowState.LeftStale)
                        snapshot.LeftStaleCount++;
                    else
                        snapshot.AmbiguousCount++;
                    // A row that passes structure and truth but is not a lobby member is still
                    // counted in an unresolved bucket. It then continues on, so it appears in
                    // IdentityConfirmed but not in Verified.
                    if (!currentPurrNetVerified) continue;
                }

                string displayNameRaw = ReadRosterNameRaw(panel, index);
                bool isLocal = string.Equals(roleContext.LocalSteamId, steamId, StringComparison.Ordinal);
                string safeName = NormalizeName(displayNameRaw);
                // A name that is empty after tag stripping is shown as "Player".
                string displayName = string.IsNullOrWhiteSpace(safeName) ? "Player" : safeName;

                string role;
                var evidence = new PlayerIdentityEvidence
                {
                    SteamId = steamId,
                    DisplayNameRaw = displayNameRaw,
                    DisplayName = displayName,
                    SteamPersona = ReadSteamPersona(steamId),
                    Role = roleContext.RoleBySteamId.TryGetValue(steamId, out role) ? role : "PLAYER",
                    RosterIndex = index,
                    NetworkPlayerId = playerId,
                    PurrNetId = purrNetId,
                    TransformInstanceId = snapshot.TransformInstanceIds[index],
                    IsLocal = isLocal
                };
                identityConfirmed.Add(evidence);
                if (verifiedRow) verified.Add(evidence);
            }

            // A native row may disappear while this method is walking it; any
            // change voids the captured evidence.
            if (panel.PlayerSteamIDs.Count != nativeIds.Length ||
                !panel.PlayerSteamIDs.SequenceEqual(nativeIds) ||
                panel.PlayerIDs.Count != nativePlayerIds.Length ||
                !panel.PlayerIDs.Select(
                    id => ((ulong)id.id).ToString(CultureInfo.InvariantCulture)
                ).SequenceEqual(nativePlayerIds) ||
                panel.PlayerTransforms.Count != snapshot.TransformInstanceIds.Length ||
                !panel.PlayerTransforms.Select(
                    transform => transform == null ? 0 : transform.GetInstanceID()
                ).SequenceEqual(snapshot.TransformInstanceIds))
            {
                snapshot.Error = "the native Steam/PurrNet/transform roster changed while GalsaVia was reading it; refresh and try again";
                snapshot.Verified = Array.Empty<PlayerIdentityEvidence>();
                return Cache(snapshot);
            }
            string membershipGuardError;
            CSteamID membershipGuardLobby;
            List<string> membershipGuardMembers;
            // Membership is compared ignoring order, so a reordering by Steam alone does not void
            // the capture; a change of lobby does.
            if (!TryReadCurrentLobbyMembers(
                    out membershipGuardLobby,
                    out membershipGuardMembers,
                    out membershipGuardError) ||
                membershipGuardLobby != lobby ||
                !membershipGuardMembers.OrderBy(value => value, StringComparer.Ordinal)
                    .SequenceEqual(lobbyMembers.OrderBy(value => value, StringComparer.Ordinal)))
            {
                snapshot.Error = "the Steam lobby membership changed while GalsaVia was reading it; refresh and try again";
                snapshot.Verified = Array.Empty<PlayerIdentityEvidence>();
                return Cache(snapshot);
            }
            // The PurrNet set is re-read and compared ignoring order, the same way as lobby
            // membership.
            List<string> postCapturePurrNetPlayers;
            if (!TryReadCurrentPurrNetPlayers(out postCapturePurrNetPlayers, out purrNetError) ||
                !postCapturePurrNetPlayers.OrderBy(value => value, StringComparer.Ordinal)
                    .SequenceEqual(purrNetPlayers.OrderBy(value => value, StringComparer.Ordinal)))
            {
                snapshot.Error = "the PurrNet connected-player set changed while GalsaVia was reading it; refresh and try again";
                snapshot.Verified = Array.Empty<PlayerIdentityEvidence>();
                return Cache(snapshot);
            }
            SnapshotRoleContext postCaptureRoleContext =
                BuildRoleContext(membershipGuardLobby, membershipGuardMembers);
            // The helper lists are compared in order, so the same helpers published in a different
            // order also void the capture.
            if (!string.Equals(
                    postCaptureRoleContext.LocalSteamId,
                    roleContext.LocalSteamId,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    postCaptureRoleContext.OwnerSteamId,
                    roleContext.OwnerSteamId,
                    StringComparison.Ordinal) ||
                !postCaptureRoleContext.HelperSteamIds.SequenceEqual(
                    roleContext.HelperSteamIds))
            {
                snapshot.Error = "the local/owner/helper authority context changed while GalsaVia was reading it; refresh and try again";
                snapshot.Verified = Array.Empty<PlayerIdentityEvidence>();
                return Cache(snapshot);
            }

            // Coverage counts current lobby members with no verified row. LeftStaleCount is not
            // passed to the policy, so native history rows for departed players do not block
            // coverage. For example, 4 members with 3 verified gives 1 missing member.
            var verifiedIds = new HashSet<string>(verified.Select(item => item.SteamId), StringComparer.Ordinal);
            string[] missingCurrentMembers = lobbyMembers.Where(member =>
                !verifiedIds.Contains(member)).ToArray();
            snapshot.CoverageComplete = PlayerIdentityEvidencePolicy.IsCoverageComplete(
                string.IsNullOrWhiteSpace(snapshot.Error),
                missingCurrentMembers.Length,
                snapshot.LiveSteamCheckCount,
                snapshot.AmbiguousCount);
            snapshot.CoverageIssue = BuildCoverageIssue(snapshot, missingCurrentMembers.Length);
            // The row loop adds rows in ascending index, so ordering here keeps roster-index
            // order, which the fingerprint and alignment code rely on.
            snapshot.Verified = verified.OrderBy(item => item.RosterIndex).ToArray();
            snapshot.IdentityConfirmed = identityConfirmed.OrderBy(item => item.RosterIndex).ToArray();
            snapshot.TruthRows = truthRows.ToArray();
            // On a lobby change, the previous mismatch count resets to zero, so the new lobby's
            // mismatches are judged from scratch.
            if (snapshot.LobbyId != _lastSteamIdMismatchLobbyId)
            {
                _lastSteamIdMismatchLobbyId = snapshot.LobbyId;
                _lastSteamIdMismatchCount = 0;
            }
            if (SteamIdTruthAlertPolicy.ShouldAlert(
                    _lastSteamIdMismatchCount,
                    snapshot.SteamIdMismatchCount))
                _steamIdMismatchAlertPending = true;
            _lastSteamIdMismatchCount = snapshot.SteamIdMismatchCount;
            return Cache(snapshot);
        }

        /// <summary>
        /// Installs the snapshot as the shared cache, records how long this capture took, clears
        /// the dirty flag and logs any coverage change. For a failed capture the timing covers only
        /// the steps reached before the failure.
        /// </summary>
        private static RosterSnapshot Cache(RosterSnapshot snapshot)
        {
            // Timing belongs to this capture alone. Installing it lets every
            // accept/status/resync path share the snapshot instead of
            // re-walking the native rows.
            double milliseconds = (Stopwatch.GetTimestamp() - snapshot.CaptureStartedTimestamp) *
                1000d / Stopwatch.Frequency;
            _snapshotCaptureCount++;
            _lastSnapshotCaptureMilliseconds = milliseconds;
            if (milliseconds > _maxSnapshotCaptureMilliseconds)
                _maxSnapshotCaptureMilliseconds = milliseconds;
            _snapshotDirty = false;
            _cachedSnapshot = snapshot;
            LogCoverageTransition(snapshot);
            return snapshot;
        }

        /// <summary>
        /// Joins the applicable clauses with "; ", for example "1 current Steam member is still
        /// waiting for one unique live player row; 2 live native rows are ambiguous and locked". It
        /// is empty when all three counts are zero.
        /// </summary>
        private static string BuildCoverageIssue(
            RosterSnapshot snapshot,
            int missingCurrentMembers
        )
        {
            var issues = new List<string>();
            if (missingCurrentMembers > 0)
                issues.Add(missingCurrentMembers + " current Steam " +
                           (missingCurrentMembers == 1 ? "member is" : "members are") +
                           " still waiting for one unique live player row");
            if (snapshot.LiveSteamCheckCount > 0)
                issues.Add(snapshot.LiveSteamCheckCount + " live game/PurrNet " +
                           (snapshot.LiveSteamCheckCount == 1 ? "row is" : "rows are") +
                           " outside current Steam lobby membership. Profile access remains available; identity-sensitive actions stay locked");
            if (snapshot.AmbiguousCount > 0)
                issues.Add(snapshot.AmbiguousCount + " live native " +
                           (snapshot.AmbiguousCount == 1 ? "row is" : "rows are") +
                           " ambiguous and locked");
            return string.Join("; ", issues);
        }

        private static void LogCoverageTransition(RosterSnapshot snapshot)
        {
            // The log key combines the policy's state key with whether any SteamID mismatch exists
            // and whether the transport was unavailable. A change in the mismatch count alone does
            // not change it.
            string key = IdentityCoverageLogPolicy.BuildStateKey(
                snapshot.LobbyId,
                snapshot.CoverageComplete,
                snapshot.Error,
                snapshot.Verified.Length,
                snapshot.NativeRowCount,
                snapshot.ActiveNativeRowCount,
                snapshot.PurrNetRowCount,
                snapshot.LobbyMemberCount,
                snapshot.LiveSteamCheckCount,
                snapshot.LeftStaleCount,
                snapshot.AmbiguousCount) +
                "|" + (snapshot.SteamIdMismatchCount > 0).ToString() +
                "|" + snapshot.TransportUnavailable.ToString();
            // The journal key adds finer counts, so the journal can record changes that the
            // warning log treats as the same state.
            string journalKey = key + "|" +
                snapshot.IdentityConfirmed.Length + "|" +
                snapshot.TransportVerifiedCount + "|" +
                snapshot.HostAttestedCount + "|" +
                snapshot.LobbyMemberCount + "|" +
                snapshot.LobbyMemberLimit + "|" +
                snapshot.ActiveNativeRowCount;
            if (!string.Equals(_lastCoverageJournalKey, journalKey, StringComparison.Ordinal))
            {
                _lastCoverageJournalKey = journalKey;
                HostJournalController.RecordCoverage(
                    snapshot.LobbyId != 0,
                    snapshot.LobbyMemberCount,
                    snapshot.LobbyMemberLimit,
                    snapshot.ActiveNativeRowCount,
                    snapshot.TransportVerifiedCount);
            }
            float now = Time.unscaledTime;
            // An incomplete coverage state is passed as the condition to hold and remind about;
            // the policy returns None when nothing should be logged.
            StableStateLogDecision decision = StableStateLogPolicy.Observe(
                ref _coverageLogState,
                key,
                !snapshot.CoverageComplete,
                now,
                StableStateLogPolicy.DefaultHoldSeconds,
                StableStateLogPolicy.DefaultReminderSeconds);
            if (decision == StableStateLogDecision.None) return;

            // Reminder messages show whole minutes held, truncated; for example 150 seconds shows
            // "held=2min".
            string heldMinutes = decision == StableStateLogDecision.Reminder
                ? "; held=" + (int)(_coverageLogState.AnnouncedAgeSeconds(now) / 60f) + "min"
                : string.Empty;
            string message = "[GalsaViaIdentityCoverage] complete=" +
                snapshot.CoverageComplete + "; verified=" + snapshot.Verified.Length +
                "; native=" + snapshot.NativeRowCount +
                "; activeNative=" + snapshot.ActiveNativeRowCount +
                "; purrNetActive=" + snapshot.PurrNetRowCount +
                "; steam=" + snapshot.LobbyMemberCount +
                "; liveNativeOnly=" + snapshot.LiveSteamCheckCount +
                "; leftStale=" + snapshot.LeftStaleCount +
                "; ambiguous=" + snapshot.AmbiguousCount +
                "; confirmed=" + snapshot.IdentityConfirmed.Length +
                "; transportVerified=" + snapshot.TransportVerifiedCount +
                "; hostAttested=" + snapshot.HostAttestedCount +
                "; steamIdMismatch=" + snapshot.SteamIdMismatchCount +
                "; lobbyLimit=" + snapshot.LobbyMemberLimit +
                "; transport=" + (snapshot.TransportUnavailable ? "unavailable" : "ok") +
                "; identitySensitiveActions=" + (snapshot.CoverageComplete ? "ready" : "fail-closed") +
                heldMinutes + ".";
            // Complete coverage logs at info level; anything else logs as a warning.
            if (snapshot.CoverageComplete)
                Plugin.Log?.LogInfo(message);
            else
                Plugin.Log?.LogWarning(message);
        }

        /// <summary>
        /// Null values are counted under the empty-string key. For example ["a", "b", "a"] gives
        /// a:2 and b:1.
        /// </summary>
        private static Dictionary<string, int> CountValues(IEnumerable<string> values)
        {
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (string value in values)
            {
                string key = value ?? string.Empty;
                int count;
                counts[key] = counts.TryGetValue(key, out count) ? count + 1 : 1;
            }
            return counts;
        }

        private static string DescribeUnresolvedExactRow(
            string steamId,
            RosterSnapshot snapshot
        )
        {
            // Row details are gathered only when the SteamID appears exactly once in the native
            // list. For zero or several matches, the policy is given the match count and all flags
            // false.
            int nativeMatches = snapshot.NativeSteamIds.Count(candidate =>
                string.Equals(candidate, steamId, StringComparison.Ordinal));
            bool playerUnique = false;
            bool transformPresent = false;
            bool connected = false;
            if (nativeMatches == 1)
            {
                int rowIndex = Array.FindIndex(snapshot.NativeSteamIds, candidate =>
                    string.Equals(candidate, steamId, StringComparison.Ordinal));
                if (rowIndex >= 0 && rowIndex < snapshot.NativePurrNetIds.Length)
                {
                    string playerId = snapshot.NativePurrNetIds[rowIndex];
                    playerUnique = !string.IsNullOrWhiteSpace(playerId) &&
                                   snapshot.NativePurrNetIds.Count(candidate =>
                                       string.Equals(candidate, playerId,
                                           StringComparison.Ordinal)) == 1;
                    transformPresent = rowIndex < snapshot.HasLiveTransform.Length &&
                                       snapshot.HasLiveTransform[rowIndex];
                    // On a capture that failed before PurrNet was read, the active list is empty,
                    // so connected stays false.
                    connected = snapshot.PurrNetActivePlayerIds.Contains(
                        playerId,
                        StringComparer.Ordinal);
                }
            }
            return PlayerIdentityEvidencePolicy.DescribeUnresolvedExactRow(
                steamId,
                snapshot.LobbyMemberSteamIds,
                snapshot.Error,
                nativeMatches,
                hasUniquePlayerId: playerUnique,
                hasLiveTransform: transformPresent,
                isPurrNetConnected: connected
            );
        }

        /// <summary>
        /// Reads the "Name" field of each identity info by reflection. A byte array is decoded as
        /// UTF-16 little-endian with trailing NUL characters removed. Any missing field, bad index
        /// or exception yields "Player", and long names are cut to 4096 characters.
        /// </summary>
        private static string ReadRosterNameRaw(PlayerPanelController panel, int index)
        {
            try
            {
                var infos = panel.IDInfos;
                if (infos == null || index < 0 || index >= infos.Count) return "Player";
                object info = infos[index];
                FieldInfo nameField = AccessTools.Field(info.GetType(), "Name");
                object rawName = nameField == null ? null : nameField.GetValue(info);
                string name = rawName is byte[] bytes
                    ? System.Text.Encoding.Unicode.GetString(bytes).TrimEnd('\0')
                    : rawName as string ?? string.Empty;
                return string.IsNullOrWhiteSpace(name) ? "Player" : Truncate(name, 4096);
            }
            catch { return "Player"; }
        }

        /// <summary>
        /// Returns the Steam persona name with tags and line breaks removed, cut to 96 characters.
        /// A non-numeric SteamID or any exception gives an empty string.
        /// </summary>
        private static string ReadSteamPersona(string steamId)
        {
            try
            {
                ulong raw;
                if (!ulong.TryParse(steamId, out raw)) return string.Empty;
                return Truncate(NormalizeName(SteamFriends.GetFriendPersonaName(new CSteamID(raw)) ?? string.Empty), 96);
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Removes each shortest "&lt;...&gt;" span, which strips rich-text tags; for example
        /// "&lt;b&gt;Bob&lt;/b&gt;" becomes "Bob". Line breaks become spaces, then the result is
        /// trimmed.
        /// </summary>
        private static string NormalizeName(string value)
        {
            return Regex.Replace(value ?? string.Empty, "<.*?>", string.Empty)
                .Replace("\r", " ").Replace("\n", " ").Trim();
        }

        /// <summary>
        /// The result is exactly the maximum length when shortened: maximum - 1 characters plus an
        /// ellipsis. For example, a 100-character name with maximum 96 becomes 95 characters plus
        /// "…".
        /// </summary>
        private static string Truncate(string value, int maximum)
        {
            return value.Length > maximum ? value.Substring(0, maximum - 1) + "\u2026" : value;
        }

        /// <summary>
        /// Per-capture identity context. The capture builds it twice and compares the local, owner
        /// and helper values to detect authority changes during the walk.
        /// </summary>
        private sealed class SnapshotRoleContext
        {
            internal string LocalSteamId = string.Empty;
            internal string OwnerSteamId = string.Empty;
            internal string[] HelperSteamIds = Array.Empty<string>();
            internal readonly Dictionary<string, string> RoleBySteamId =
                new Dictionary<string, string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// One instance per capture. The capture fills every field before Cache installs it, and
        /// this class does not write to a snapshot afterwards.
        /// </summary>
        private sealed class RosterSnapshot
        {
            /// <summary>
            /// Counts of rows by truth outcome: transport-verified, host-attested, and classified
            /// as spoofed.
            /// </summary>
            internal int TransportVerifiedCount;
            internal int HostAttestedCount;
            internal int SteamIdMismatchCount;
            internal int LobbyMemberLimit;
            /// <summary>
            /// Set when transport truth was reported available but every row read returned 0.
            /// </summary>
            internal bool TransportUnavailable;
            internal bool CoverageComplete;
            internal int NativeRowCount;
            // Current native rows whose game player has a live PurrNet network
            // row. This is a cheap lifecycle/status signal, intentionally not
            // the full proof used to mutate identity-sensitive content.
            internal int ActiveNativeRowCount;
            internal int PurrNetRowCount;
            internal int LobbyMemberCount;
            // Rows that are not resolved and are classified as live rows
            // outside the current Steam lobby membership.
            internal int LiveSteamCheckCount;
            // Stale native history rows classified as left. They are neither
            // counted as coverage nor mutated merely because the rows exist.
            internal int LeftStaleCount;
            internal int AmbiguousCount;
            internal ulong LobbyId;
            internal ulong LocalSteamId;
            internal ulong LobbyOwnerSteamId;
            // Any source change during capture attaches an error and yields an
            // empty Verified list before caching/returning the object.
            internal PlayerIdentityEvidence[] Verified =
                Array.Empty<PlayerIdentityEvidence>();
            internal PlayerIdentityEvidence[] IdentityConfirmed =
                Array.Empty<PlayerIdentityEvidence>();
            internal SteamIdTruthRow[] TruthRows =
                Array.Empty<SteamIdTruthRow>();
            /// <summary>
            /// Error means the capture itself failed and no row is actionable. CoverageIssue
            /// describes a successful capture whose coverage is incomplete.
            /// </summary>
            internal string Error = string.Empty;
            internal string CoverageIssue = string.Empty;
            internal string[] NativeSteamIds = Array.Empty<string>();
            /// <summary>
            /// Display-formatted PurrNet IDs; all matching and fingerprinting use NativePurrNetIds.
            /// </summary>
            internal string[] NativePlayerIds = Array.Empty<string>();
            internal string[] NativePurrNetIds = Array.Empty<string>();
            /// <summary>
            /// Connected PurrNet IDs from the first read of the capture, used for per-row
            /// explanations.
            /// </summary>
            internal string[] PurrNetActivePlayerIds = Array.Empty<string>();
            internal bool[] HasLiveTransform = Array.Empty<bool>();
            internal int[] TransformInstanceIds = Array.Empty<int>();
            internal string[] LobbyMemberSteamIds = Array.Empty<string>();
            internal string[] PublishedHelperSteamIds = Array.Empty<string>();
            internal long CapturedUtcTicks;
            internal long CaptureStartedTimestamp;
            /// <summary>
            /// Frame number compared with Time.frameCount to allow reuse within the same frame
            /// regardless of the dirty flag or lifetime.
            /// </summary>
            internal int CapturedFrame;
        }
    }
}
