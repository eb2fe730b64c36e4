/*
 * Draws a strip of badges and an owned host label beside each native player row name, built from
 * Steam lobby data and cached roster identity evidence. RegisterRow binds a marker component to a
 * row and a Steam ID. Tick polls on a roster-sized interval: it captures lobby-wide snapshots,
 * advances the identity generations, prunes markers whose rows left, and re-renders each marker
 * through RefreshMarker, TryBuildEvidence and ApplyPresentation. The lobby key, epoch,
 * fingerprints and generations are static state shared with the public TryResolveFresh methods,
 * which stamp identity truth, capability snapshots and creator contribution requests with the same
 * epoch and generation.
 */
using BepInEx;
using BepInEx.Logging;
using GalsaVia.QoLTweaks.Core;
using HarmonyLib;
using Steamworks;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GalsaVia.QoLTweaks.Patches
{
    internal static class PlayerBadgeController
    {
        /// <summary>
        /// Name given to every badge strip GameObject created here. Ownership is never inferred
        /// from this name: FindOwnedMarker only accepts a registry entry or a marker whose OwnerRow
        /// is the row itself.
        /// </summary>
        private const string BadgeStripName = "GalsaVia_BadgeStrip";
        /// <summary>
        /// AccessibleFontSize clamps both the badge and host label sizes into this 14 to 18 range
        /// whatever the native name uses. For example, a native size of 12 gives 14, and 24 gives
        /// 18.
        /// </summary>
        private const float MinimumAccessibleFontSize = 14f;
        private const float MaximumAccessibleFontSize = 18f;
        /// <summary>
        /// Passed to PlayerBadgeLayoutPolicy as the horizontal padding and the segment gap. The
        /// zero name-to-badge gap lets an in-row badge lane sit directly against the reserved
        /// native name.
        /// </summary>
        private const float BadgeHorizontalPadding = 0f;
        private const float BadgeSegmentGap = 4f;
        private const float NativeNameBadgeGap = 0f;
        /// <summary>
        /// Subtracted from the measured free room in MeasureRightOverflowCapacity and added before
        /// the strip start in ConfigureOverflowGeometry, so overflow badges begin 2 units right of
        /// the end of the native text.
        /// </summary>
        private const float OverflowLaneGap = 2f;
        /// <summary>
        /// Upper bound passed to PlayerBadgePolicy.Compose. It also caps how many collapsed
        /// renderings ApplyPresentation measures, one per possible badge count.
        /// </summary>
        private const int BadgeCapacity = 7;
        /// <summary>
        /// Passed as Mathf.Min(nativePreferredWidth, 160), so a short name is never asked to
        /// reserve more than its own text. A 120-unit name yields 120, while a 300-unit name yields
        /// 160.
        /// </summary>
        private const float MinimumReadableNativeNameWidth = 160f;
        /// <summary>
        /// Reflection handle on the row's private name text. If the field cannot be found, this is
        /// null and RegisterRow returns early through the null-conditional read.
        /// </summary>
        private static readonly FieldInfo PlayerNameTextField = AccessTools.Field(
            typeof(PlayerItemController),
            "_playerNameText");
        /// <summary>
        /// Steam lobby ID that the epoch currently belongs to, or 0 when none is tracked. The epoch
        /// only rises across lobby switches and evidence resets, and it returns to 0 only in
        /// ClearAll.
        /// </summary>
        private static ulong _lobbyKey;
        private static long _lobbyEpoch;
        // Two independently reset identity families: the companion generation and
        // the authority generation. Both feed the combined registry generation.
        private static long _evidenceGeneration;
        private static long _companionEvidenceGeneration;
        /// <summary>
        /// Used as the registry key by TryReadCreatorContribution only while no registry key is
        /// published. BeginReadOnlyBadgePresentationContext keeps it at least 1 within a live
        /// epoch.
        /// </summary>
        private static long _badgePresentationGeneration;
        /// <summary>
        /// Last key that PublishRegistryKey handed to the extension registry. Zero means no key is
        /// published for the current epoch, and it is reset whenever the registry's lobby state is
        /// cleared.
        /// </summary>
        private static long _registryKeyGeneration;
        /// <summary>
        /// False whenever the latest observation of that evidence family was refused or invalid.
        /// Snapshot building and lookup both refuse to proceed without it.
        /// </summary>
        private static bool _evidenceContextValid;
        private static bool _companionEvidenceContextValid;
        // Fail-closed means contradictory, incomplete, or raced identity evidence
        // yields no QoL surface; a previous player's badge must never survive it.
        private static readonly Dictionary<string, GalsaVia.QoLTweaks.Contracts.GalsaViaClientCapabilitySnapshotV1> CompatibleClientSnapshotsBySteamId =
            new Dictionary<string, GalsaVia.QoLTweaks.Contracts.GalsaViaClientCapabilitySnapshotV1>(StringComparer.Ordinal);
        /// <summary>
        /// Stamped with the companion generation at the end of RefreshCompatibleClientSnapshots.
        /// TryGetCompatibleClientSnapshot rejects every entry once the companion generation moves
        /// past this value.
        /// </summary>
        private static long _compatibleClientSnapshotGeneration;

        /// <summary>
        /// Keyed by the Unity instance ID of the PlayerItemController, with one marker per row.
        /// UnregisterOwnedMarker removes an entry only when it still holds the exact marker being
        /// retired.
        /// </summary>
        private static readonly Dictionary<int, GalsaViaPlayerBadgeMarker> OwnedMarkersByRowInstanceId =
            new Dictionary<int, GalsaViaPlayerBadgeMarker>();
        /// <summary>
        /// These two dictionaries and the two sets below are rebuilt together once per poll by
        /// RefreshCompatibleClientPresentationContext. They are read only while
        /// _compatibleClientPresentationContextValid is true. Ordinal comparison keeps decimal
        /// Steam ID strings exact.
        /// </summary>
        private static readonly Dictionary<string, string> CompatibleClientPayloadsBySteamId =
            new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> CompatibleClientVersionsBySteamId =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Every enumerated non-nil lobby member goes in the first set. Only members whose presence
        /// payload passes CompatibleClientPresencePolicy.IsFresh also go in the second, so the
        /// fresh set is always a subset of the member set.
        /// </summary>
        private static readonly HashSet<string> CurrentLobbyMemberSteamIds =
            new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> FreshCompatibleClientSteamIds =
            new HashSet<string>(StringComparer.Ordinal);
        private static bool _compatibleClientPresentationContextValid;
        // Read-only shared Steam lobby snapshot captured once per poll. The badge
        // surface publishes no local authority, so it may reuse this snapshot.
        private readonly struct SharedLobbyEvidence
        {
            /// <summary>
            /// Filled only by RefreshSharedLobbyEvidence. Helpers holds the set reference that
            /// SteamIdModerationController returned, and TryGetSharedLobbyEvidence refuses the
            /// snapshot when that reference is null.
            /// </summary>
            internal SharedLobbyEvidence(
                ulong lobbyId,
                CSteamID owner,
                string ownerSteamId,
                bool moderationCapabilityFresh,
                HashSet<string> helpers,
                bool localSafetyAuthorized)
            {
                LobbyId = lobbyId;
                Owner = owner;
                OwnerSteamId = ownerSteamId;
                ModerationCapabilityFresh = moderationCapabilityFresh;
                Helpers = helpers;
                LocalSafetyAuthorized = localSafetyAuthorized;
            }
            internal ulong LobbyId { get; }
            internal CSteamID Owner { get; }
            internal string OwnerSteamId { get; }
            internal bool ModerationCapabilityFresh { get; }
            internal HashSet<string> Helpers { get; }
            internal bool LocalSafetyAuthorized { get; }
        }
        /// <summary>
        /// Holds the default struct whenever the valid flag is false. Readers must go through
        /// TryGetSharedLobbyEvidence, which also checks that the lobby ID matches.
        /// </summary>
        private static SharedLobbyEvidence _sharedLobbyEvidence;
        private static bool _sharedLobbyEvidenceValid;
        /// <summary>
        /// Last fingerprint accepted by IdentityEvidenceGenerationPolicy for each family, and empty
        /// after any reset. The layout fingerprint only suppresses repeated identical diagnostic
        /// lines for the local player's row.
        /// </summary>
        private static string _evidenceFingerprint = string.Empty;
        private static string _companionEvidenceFingerprint = string.Empty;
        private static string _selfLayoutDiagnosticFingerprint = string.Empty;
        /// <summary>
        /// Incremented atomically for each contribution request, and reset to 0 on lobby changes.
        /// If an increment ever yields a non-positive value, the counter restarts at 1.
        /// </summary>
        private static long _requestNonce;
        /// <summary>
        /// Unscaled-time deadline for the next poll. Its value of 0 after ClearAll makes the next
        /// Tick poll at once.
        /// </summary>
        private static float _nextPollAt;

        /// <summary>
        /// Reuses the row's existing marker only when it is bound to the same Steam ID, anchored to
        /// the same name RectTransform and still presenting. Otherwise the marker is destroyed and
        /// a new one is created, and the result is rendered at once instead of waiting for the next
        /// Tick. Any exception is logged at debug level, and no further step of the registration
        /// runs.
        /// </summary>
        internal static void RegisterRow(PlayerItemController row, string playerSteamId)
        {
            // A null row or a blank ID registers nothing and leaves any existing marker untouched.
            if (row == null || string.IsNullOrWhiteSpace(playerSteamId))
            {
                return;
            }

            try
            {
                // This yields null when the field handle is missing or the value is not a
                // TMP_Text, and no badge is created for such a row.
                TMP_Text nativeName = PlayerNameTextField?.GetValue(row) as TMP_Text;
                if (nativeName == null)
                {
                    return;
                }

                RectTransform nameRect = nativeName.rectTransform;
                // The strip is parented to the name's parent, so a name that has no parent cannot
                // host one.
                if (nameRect == null || nameRect.parent == null)
                {
                    return;
                }

                int rowInstanceId = row.GetInstanceID();
                GalsaViaPlayerBadgeMarker marker = FindOwnedMarker(row);
                int nameRectInstanceId = nameRect.GetInstanceID();
                // These three checks stop a pooled row from carrying a badge bound to a previous
                // player, to a replaced name object, or to a view that is no longer live.
                if (marker != null
                    && (!string.Equals(
                            marker.BoundSteamId,
                            playerSteamId,
                            StringComparison.Ordinal)
                        || marker.NameAnchorInstanceId != nameRectInstanceId
                        || !marker.HasLivePresentation(nativeName)))
                {
                    // Retired badge views can remain in Unity's child array briefly
                    // after rebuild. One incarnation may not summon a second, and a
                    // peer must not inherit another peer through the same row index.
                    DestroyOwnedMarker(marker);
                    marker = null;
                }

                if (marker == null)
                {
                    marker = CreateOwnedMarker(row, nativeName, nameRect);
                }
                // CreateOwnedMarker currently always returns an instance, but registration still
                // stops on a null result.
                if (marker == null)
                {
                    return;
                }

                // The binding fields are rewritten even for a reused marker, so it always carries
                // the current row and anchor instance IDs.
                marker.BoundSteamId = playerSteamId;
                marker.OwnerRow = row;
                marker.OwnerRowInstanceId = rowInstanceId;
                marker.NameAnchorInstanceId = nameRectInstanceId;
                marker.BindNativeName(nativeName);
                marker.Generation++;
                marker.BeginRowLifecycle();
                marker.gameObject.SetActive(true);
                // This overwrites any earlier entry for the row, keeping one registered marker per
                // row instance ID.
                OwnedMarkersByRowInstanceId[rowInstanceId] = marker;
                RefreshMarker(marker);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogDebug(
                    "Player badge row registration failed closed: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Runs on every call but polls at most once per interval. The order matters: lobby-wide
        /// snapshots first, then BeginLobby, companion observation, and the complete authority
        /// capture. Only a complete roster permits pruning by membership and building capability
        /// snapshots. Every incomplete path still re-renders the markers with whatever evidence
        /// survives.
        /// </summary>
        internal static void Tick()
        {
            if (Time.unscaledTime < _nextPollAt)
            {
                return;
            }
            // Relax the poll cadence as the roster grows; the poll is a safety net.
            _nextPollAt = Time.unscaledTime + LargeLobbyRefreshPolicy.BadgePollIntervalSecondsForRoster(
                CountActiveRegisteredRows());

            // The next deadline was already set above this block, so a poll that throws still
            // waits a full interval before it retries.
            try
            {
                CSteamID lobby;
                // Without a lobby, all lobby state is dropped and every presentation is hidden.
                // Markers of rows that are still active stay registered for reuse when a lobby
                // returns.
                if (!TryGetLobby(out lobby))
                {
                    LeaveLobby();
                    HideAllPresentations();
                    PruneInactivePooledRows();
                    return;
                }

                // Member presence, versions, owner, helpers and the local safety check are
                // captured once here. Every RefreshMarker call in this poll reuses them instead of
                // querying Steam for each row.
                RefreshCompatibleClientPresentationContext(lobby);
                RefreshSharedLobbyEvidence(lobby);
                // For the tracked lobby this is false only when the epoch is 0. For a new lobby it
                // is false only after the epoch reached long.MaxValue; either way the roster
                // cannot be trusted.
                if (!BeginLobby(lobby.m_SteamID))
                {
                    RefreshPresentationsWithoutCompleteRoster();
                    return;
                }
                // The companion family is observed before the authority capture, so both
                // generations are current when PublishRegistryKey combines them.
                ObserveCompanionContext(lobby.m_SteamID);
                // Shared cache-backed roster truth; every badge decision below
                // re-validates against this same snapshot.
                HashSet<PlayerItemController> currentRows;
                // Both a complete capture and an accepted authority fingerprint are required.
                // Otherwise the authority generation is invalidated and no marker is pruned by
                // roster membership.
                if (!PlayerIdentityEvidenceController
                    .TryCaptureCompleteAuthorityEvidenceAndRowsCached(
                        lobby.m_SteamID,
                        out string evidenceFingerprint,
                        out currentRows)
                    || !RefreshEvidenceGeneration(evidenceFingerprint))
                {
                    RefreshPresentationsWithoutCompleteRoster();
                    return;
                }
                // The panel surfaces are pruned against the same row set as the badges. Markers of
                // inactive rows are pruned after that.
                PlayerPanelSurfaceController.PruneRowsNotIn(currentRows);
                PruneRowsNotIn(currentRows);
                PruneInactivePooledRows();

                // This needs the authority context just validated above; without it,
                // RefreshCompatibleClientSnapshots leaves the snapshot table empty.
                RefreshCompatibleClientSnapshots(lobby);
                foreach (GalsaViaPlayerBadgeMarker marker
                         in OwnedMarkersByRowInstanceId.Values.ToArray())
                {
                    RefreshMarker(marker);
                }
            }
            catch (Exception ex)
            {
                // Both generations are invalidated and every marker shows empty evidence. The
                // markers stay registered, so the next successful poll can restore them.
                Plugin.Log?.LogDebug(
                    "Player badge refresh failed closed: " + ex.GetType().Name);
                InvalidateCompanionEvidenceGeneration();
                InvalidateEvidenceGeneration();
                HideAllPresentations();
            }
        }

        /// <summary>
        /// Used when no complete roster is available. The authority generation is invalidated, but
        /// the companion family is still observed and a read-only presentation generation is begun.
        /// TryBuildEvidence can then still show presentation-only evidence for fresh compatible
        /// clients, while markers are pruned only for inactivity, not by roster membership.
        /// </summary>
        private static void RefreshPresentationsWithoutCompleteRoster()
        {
            InvalidateEvidenceGeneration();
            // Uses the tracked key rather than the polled lobby. After the overflow path that key
            // is 0, which invalidates the companion family.
            ObserveCompanionContext(_lobbyKey);
            BeginReadOnlyBadgePresentationContext();
            PruneInactivePooledRows();
            foreach (GalsaViaPlayerBadgeMarker marker
                     in OwnedMarkersByRowInstanceId.Values.ToArray())
            {
                RefreshMarker(marker);
            }
        }

        /// <summary>
        /// Feeds only the poll interval. It counts markers whose row is active in the hierarchy and
        /// whose presentation is live.
        /// </summary>
        private static int CountActiveRegisteredRows()
        {
            int active = 0;
            foreach (GalsaViaPlayerBadgeMarker marker in OwnedMarkersByRowInstanceId.Values)
            {
                if (marker?.OwnerRow?.gameObject != null
                    && marker.OwnerRow.gameObject.activeInHierarchy
                    && marker.HasLivePresentation())
                {
                    active++;
                }
            }
            return active;
        }

        /// <summary>
        /// Destroys each registered marker whose row is gone, inactive or no longer presenting,
        /// which also unregisters it. The registry is copied first because each destroy removes an
        /// entry.
        /// </summary>
        internal static void PruneInactivePooledRows()
        {
            foreach (GalsaViaPlayerBadgeMarker marker
                     in OwnedMarkersByRowInstanceId.Values.ToArray())
            {
                if (marker == null
                    || marker.OwnerRow == null
                    || marker.OwnerRow.gameObject == null
                    || !marker.OwnerRow.gameObject.activeInHierarchy
                    || !marker.HasLivePresentation())
                {
                    DestroyOwnedMarker(marker);
                }
            }
        }

        // Reconcile and evict in one pass: rows that left the roster are removed
        // from the registry AND their badges destroyed. The native row pool does
        // not reliably flip an old row's gameObject to inactive during rebuild,
        // so eviction is keyed to roster membership rather than activity alone.
        internal static void PruneRowsNotIn(ISet<PlayerItemController> currentRows)
        {
            // A null or empty set returns without evicting anything, so an empty roster capture
            // never wipes every badge.
            if (currentRows == null || currentRows.Count == 0)
            {
                return;
            }
            List<int> currentRowIds = new List<int>();
            foreach (PlayerItemController row in currentRows)
            {
                // One null or destroyed row ends the method before reconciliation, so no marker is
                // evicted from that set.
                if (row == null || row.gameObject == null)
                {
                    return;
                }
                currentRowIds.Add(row.GetInstanceID());
            }
            // For each row ID that the reconciliation policy hands back, the callback drops the
            // entry. Live markers are destroyed, which also unregisters them.
            AuthoritativePlayerRowReconciliationPolicy.Reconcile(
                true,
                currentRowIds,
                OwnedMarkersByRowInstanceId.Keys.ToArray(),
                rowInstanceId =>
                {
                    if (!OwnedMarkersByRowInstanceId.TryGetValue(
                            rowInstanceId,
                            out GalsaViaPlayerBadgeMarker staleMarker)
                        || staleMarker == null)
                    {
                        // DestroyOwnedMarker ignores a null marker, so a null or destroyed entry
                        // is removed from the registry directly.
                        OwnedMarkersByRowInstanceId.Remove(rowInstanceId);
                        return;
                    }
                    DestroyOwnedMarker(staleMarker);
                });
        }

        /// <summary>
        /// Full reset: destroys all markers, zeroes every epoch and generation including
        /// _lobbyEpoch, and clears all caches and the extension registry. The next Tick then polls
        /// at once, and the next lobby starts again at epoch 1.
        /// </summary>
        internal static void ClearAll()
        {
            foreach (GalsaViaPlayerBadgeMarker marker in OwnedMarkersByRowInstanceId.Values.ToArray())
            {
                DestroyOwnedMarker(marker);
            }
            // Clears any entries that the destroy loop left, such as null markers, which
            // DestroyOwnedMarker does not remove.
            OwnedMarkersByRowInstanceId.Clear();
            _lobbyKey = 0;
            _lobbyEpoch = 0;
            _evidenceGeneration = 0;
            _companionEvidenceGeneration = 0;
            _badgePresentationGeneration = 0;
            _registryKeyGeneration = 0;
            _evidenceFingerprint = string.Empty;
            _companionEvidenceFingerprint = string.Empty;
            _selfLayoutDiagnosticFingerprint = string.Empty;
            _evidenceContextValid = false;
            _companionEvidenceContextValid = false;
            ClearCompatibleClientSnapshots();
            ClearCompatibleClientPresentationContext();
            ClearSharedLobbyEvidence();
            _requestNonce = 0;
            _nextPollAt = 0f;
            GalsaViaExtensionRegistry.ClearAll();
        }

        /// <summary>
        /// The instance-ID match plus ReferenceEquals means that retiring an old marker can never
        /// evict a newer marker registered later for the same row. The geometry readiness is reset
        /// even when no entry matches.
        /// </summary>
        internal static void UnregisterOwnedMarker(GalsaViaPlayerBadgeMarker marker)
        {
            if (marker == null)
            {
                return;
            }
            marker.ResetGeometryReadiness();
            int rowInstanceId = marker.OwnerRowInstanceId;
            if (rowInstanceId != 0
                && OwnedMarkersByRowInstanceId.TryGetValue(
                    rowInstanceId,
                    out GalsaViaPlayerBadgeMarker owned)
                && ReferenceEquals(owned, marker))
            {
                OwnedMarkersByRowInstanceId.Remove(rowInstanceId);
            }
        }

        /// <summary>
        /// For the tracked lobby, this only reports whether the epoch is usable. A different lobby
        /// clears the registry state and advances the epoch past any value used before. For
        /// example, a first lobby gets epoch 1, switching away gives 2, and returning to the first
        /// gives 3, so an epoch is never reused within the process.
        /// </summary>
        private static bool BeginLobby(ulong lobbyKey)
        {
            if (_lobbyKey == lobbyKey)
            {
                return _lobbyEpoch > 0L;
            }
            // Cleared before the overflow check, so even a failed begin leaves no registry state
            // from the previous lobby.
            GalsaViaExtensionRegistry.ClearLobbyState();
            _registryKeyGeneration = 0L;
            _lobbyKey = lobbyKey;
            if (_lobbyEpoch == long.MaxValue)
            {
                // The rare overflow path can no longer prove a monotonic process-
                // wide epoch. Fail closed rather than wrapping into the valid range.
                _lobbyKey = 0;
                _evidenceGeneration = 0;
                _companionEvidenceGeneration = 0;
                _badgePresentationGeneration = 0;
                _evidenceFingerprint = string.Empty;
                _companionEvidenceFingerprint = string.Empty;
                _evidenceContextValid = false;
                _companionEvidenceContextValid = false;
                ClearCompatibleClientSnapshots();
                ClearCompatibleClientPresentationContext();
                ClearSharedLobbyEvidence();
                return false;
            }
            // Math.Max keeps the first epoch at 1 or above when starting from 0.
            _lobbyEpoch = Math.Max(1, _lobbyEpoch + 1);
            _evidenceGeneration = 0;
            _companionEvidenceGeneration = 0;
            _badgePresentationGeneration = 0;
            _evidenceFingerprint = string.Empty;
            _companionEvidenceFingerprint = string.Empty;
            _selfLayoutDiagnosticFingerprint = string.Empty;
            _evidenceContextValid = false;
            _companionEvidenceContextValid = false;
            ClearCompatibleClientSnapshots();
            ClearCompatibleClientPresentationContext();
            ClearSharedLobbyEvidence();
            // Request nonces restart within each new epoch.
            _requestNonce = 0;
            return true;
        }

        /// <summary>
        /// Returns at once when no lobby is tracked. The epoch is kept, so a later lobby receives a
        /// strictly higher epoch.
        /// </summary>
        private static void LeaveLobby()
        {
            if (_lobbyKey == 0)
            {
                return;
            }
            _lobbyKey = 0;
            _evidenceGeneration = 0;
            _companionEvidenceGeneration = 0;
            _badgePresentationGeneration = 0;
            _evidenceFingerprint = string.Empty;
            _companionEvidenceFingerprint = string.Empty;
            _evidenceContextValid = false;
            _companionEvidenceContextValid = false;
            ClearCompatibleClientSnapshots();
            ClearCompatibleClientPresentationContext();
            ClearSharedLobbyEvidence();
            _requestNonce = 0;
            GalsaViaExtensionRegistry.ClearLobbyState();
            _registryKeyGeneration = 0;
        }

        /// <summary>
        /// Rebuilds the capability table from scratch. It requires a valid authority context with a
        /// positive generation, plus a complete companion capture whose fingerprint is accepted.
        /// Identities without a parseable ID or a PurrNet ID are skipped. The rest each get an
        /// identity truth snapshot, and one is stored only when
        /// ClientCapabilitySnapshotController.TryResolve accepts it.
        /// </summary>
        private static void RefreshCompatibleClientSnapshots(CSteamID lobby)
        {
            ClearCompatibleClientSnapshots();
            // Clearing comes first, so every early return leaves an empty table with generation 0.
            if (lobby == CSteamID.Nil || !_evidenceContextValid || _evidenceGeneration <= 0L)
            {
                return;
            }
            if (!PlayerIdentityEvidenceController.TryCaptureCompanionIdentityContextCached(
                    lobby.m_SteamID,
                    out PlayerIdentityEvidence[] identities,
                    out string identityFingerprint,
                    out _,
                    out _)
                || !RefreshCompanionEvidenceGeneration(identityFingerprint))
            {
                return;
            }

            long nowUtcSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            long nowUtcTicks = DateTime.UtcNow.Ticks;
            for (int index = 0; index < identities.Length; index++)
            {
                PlayerIdentityEvidence identity = identities[index];
                if (identity == null
                    || string.IsNullOrWhiteSpace(identity.SteamId)
                    || !ulong.TryParse(
                        identity.SteamId,
                        NumberStyles.None,
                        CultureInfo.InvariantCulture,
                        out ulong exactSteamId)
                    || identity.PurrNetId == 0UL)
                {
                    continue;
                }
                // The truth is stamped with the current epoch and companion generation and stays
                // fresh for one second (TimeSpan.TicksPerSecond, 10,000,000 ticks) from now.
                GalsaVia.QoLTweaks.Contracts.GalsaViaIdentityTruthSnapshotV1 truth =
                    new GalsaVia.QoLTweaks.Contracts.GalsaViaIdentityTruthSnapshotV1(
                        exactSteamId,
                        identity.PurrNetId,
                        _lobbyEpoch,
                        _companionEvidenceGeneration,
                        nowUtcTicks,
                        nowUtcTicks + TimeSpan.TicksPerSecond);
                // Served from this poll's presence cache when it is valid. Otherwise the payload
                // is read from Steam member data.
                string payload = GetCompatibleClientPayload(
                    lobby,
                    identity.SteamId,
                    exactSteamId);
                string receiver = SteamMatchmaking.GetLobbyMemberData(
                    lobby,
                    new CSteamID(exactSteamId),
                    RescueReceiverCapabilityPolicy.MemberDataKey);
                if (GalsaVia.QoLTweaks.Core.ClientCapabilitySnapshotController.TryResolve(
                        truth,
                        lobby.m_SteamID,
                        payload,
                        receiver,
                        nowUtcSeconds,
                        out GalsaVia.QoLTweaks.Contracts.GalsaViaClientCapabilitySnapshotV1 snapshot))
                {
                    // Keyed by the identity's original ID string, which is the same form the
                    // markers store in BoundSteamId.
                    CompatibleClientSnapshotsBySteamId[identity.SteamId] = snapshot;
                }
            }
            // Bind the capability generation to the companion identity generation.
            _compatibleClientSnapshotGeneration = _companionEvidenceGeneration;
        }

        /// <summary>
        /// Succeeds only while the companion generation still equals the one that stamped the
        /// table. For example, a table stamped at 4 becomes unreadable once the generation reaches
        /// 5, until the next poll rebuilds it.
        /// </summary>
        private static bool TryGetCompatibleClientSnapshot(
            string exactSteamId,
            out GalsaVia.QoLTweaks.Contracts.GalsaViaClientCapabilitySnapshotV1 snapshot)
        {
            snapshot = default;
            return _companionEvidenceContextValid
                && _companionEvidenceGeneration > 0L
                && _compatibleClientSnapshotGeneration == _companionEvidenceGeneration
                && !string.IsNullOrWhiteSpace(exactSteamId)
                && CompatibleClientSnapshotsBySteamId.TryGetValue(exactSteamId, out snapshot);
        }

        private static void ClearCompatibleClientSnapshots()
        {
            CompatibleClientSnapshotsBySteamId.Clear();
            _compatibleClientSnapshotGeneration = 0L;
        }

        /// <summary>
        /// Rebuilds the per-member presence and version caches. A negative member count leaves the
        /// context invalid. A lobby with zero members yields a valid but empty context, and nil
        /// member slots are skipped.
        /// </summary>
        private static void RefreshCompatibleClientPresentationContext(CSteamID lobby)
        {
            ClearCompatibleClientPresentationContext();
            if (lobby == CSteamID.Nil)
            {
                return;
            }
            int memberCount = SteamMatchmaking.GetNumLobbyMembers(lobby);
            if (memberCount < 0)
            {
                return;
            }

            long nowUtcSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            for (int index = 0; index < memberCount; index++)
            {
                CSteamID member = SteamMatchmaking.GetLobbyMemberByIndex(lobby, index);
                if (member == CSteamID.Nil)
                {
                    continue;
                }

                string steamId = member.m_SteamID.ToString(CultureInfo.InvariantCulture);
                string payload =
                    SteamMatchmaking.GetLobbyMemberData(lobby, member, CompatibleClientPresencePolicy.MemberDataKey)
                    ?? string.Empty;
                CurrentLobbyMemberSteamIds.Add(steamId);
                // An empty payload is cached too, so a cache hit returns an empty string instead
                // of reading Steam again.
                CompatibleClientPayloadsBySteamId[steamId] = payload;
                if (CompatibleClientPresencePolicy.IsFresh(payload, nowUtcSeconds))
                {
                    FreshCompatibleClientSteamIds.Add(steamId);
                }

                string version =
                    SteamMatchmaking.GetLobbyMemberData(lobby, member, CompatibleClientPresencePolicy.VersionMemberDataKey)
                    ?? string.Empty;
                // An unparseable version is stored as an empty string, the same value
                // GetCompatibleClientVersion returns on a direct read.
                CompatibleClientVersionsBySteamId[steamId] =
                    CompatibleClientPresencePolicy.TryParseVersion(version, out string normalized)
                        ? normalized
                        : string.Empty;
            }
            _compatibleClientPresentationContextValid = true;
        }

        private static void ClearCompatibleClientPresentationContext()
        {
            CompatibleClientPayloadsBySteamId.Clear();
            CompatibleClientVersionsBySteamId.Clear();
            CurrentLobbyMemberSteamIds.Clear();
            FreshCompatibleClientSteamIds.Clear();
            _compatibleClientPresentationContextValid = false;
        }

        /// <summary>
        /// Without a lobby owner the snapshot stays invalid, and TryBuildEvidence then reads each
        /// value from Steam for every marker.
        /// </summary>
        private static void RefreshSharedLobbyEvidence(CSteamID lobby)
        {
            ClearSharedLobbyEvidence();
            if (lobby == CSteamID.Nil)
            {
                return;
            }
            CSteamID owner = SteamMatchmaking.GetLobbyOwner(lobby);
            if (owner == CSteamID.Nil)
            {
                return;
            }
            string ownerSteamId = owner.m_SteamID.ToString(CultureInfo.InvariantCulture);
            long nowUtcSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            _sharedLobbyEvidence = new SharedLobbyEvidence(
                lobby.m_SteamID,
                owner,
                ownerSteamId,
                ModerationCapabilityPolicy.IsFresh(
                    SteamMatchmaking.GetLobbyData(lobby, "galsavia_qol_moderation"),
                    ownerSteamId,
                    nowUtcSeconds),
                SteamIdModerationController.GetPublishedHelpers(lobby, ownerSteamId),
                Plugin.CanUseLobbySafety(out _));
            _sharedLobbyEvidenceValid = true;
        }

        private static void ClearSharedLobbyEvidence()
        {
            _sharedLobbyEvidence = default;
            _sharedLobbyEvidenceValid = false;
        }

        /// <summary>
        /// The snapshot must belong to the lobby asked for and carry an owner. A null helper set
        /// returns false even though the out value is already filled, and callers act only on the
        /// bool.
        /// </summary>
        private static bool TryGetSharedLobbyEvidence(
            CSteamID lobby,
            out SharedLobbyEvidence sharedEvidence)
        {
            sharedEvidence = default;
            if (lobby == CSteamID.Nil
                || !_sharedLobbyEvidenceValid
                || _sharedLobbyEvidence.LobbyId != lobby.m_SteamID
                || _sharedLobbyEvidence.Owner == CSteamID.Nil
                || string.IsNullOrWhiteSpace(_sharedLobbyEvidence.OwnerSteamId))
            {
                return false;
            }
            sharedEvidence = _sharedLobbyEvidence;
            return sharedEvidence.Helpers != null;
        }

        /// <summary>
        /// On a cache miss, including a member that was not enumerated this poll, the version is
        /// read directly and normalized the same way as in the cache.
        /// </summary>
        private static string GetCompatibleClientVersion(
            CSteamID lobby,
            string steamId,
            ulong exactSteamId)
        {
            if (_compatibleClientPresentationContextValid
                && CompatibleClientVersionsBySteamId.TryGetValue(steamId, out string cachedVersion))
            {
                return cachedVersion;
            }
            string version = SteamMatchmaking.GetLobbyMemberData(
                lobby,
                new CSteamID(exactSteamId),
                CompatibleClientPresencePolicy.VersionMemberDataKey) ?? string.Empty;
            return CompatibleClientPresencePolicy.TryParseVersion(version, out string normalized)
                ? normalized
                : string.Empty;
        }

        private static string GetCompatibleClientPayload(
            CSteamID lobby,
            string steamId,
            ulong exactSteamId)
        {
            if (_compatibleClientPresentationContextValid
                && CompatibleClientPayloadsBySteamId.TryGetValue(steamId, out string cachedPayload))
            {
                return cachedPayload;
            }
            return SteamMatchmaking.GetLobbyMemberData(
                lobby,
                new CSteamID(exactSteamId),
                CompatibleClientPresencePolicy.MemberDataKey) ?? string.Empty;
        }

        /// <summary>
        /// True only for a bound ID that this poll saw as both a lobby member and a fresh
        /// compatible client.
        /// </summary>
        private static bool IsCurrentCompatiblePresentationRow(GalsaViaPlayerBadgeMarker marker)
        {
            return marker != null
                && _compatibleClientPresentationContextValid
                && !string.IsNullOrWhiteSpace(marker.BoundSteamId)
                && CurrentLobbyMemberSteamIds.Contains(marker.BoundSteamId)
                && FreshCompatibleClientSteamIds.Contains(marker.BoundSteamId);
        }

        /// <summary>
        /// An inactive marker, or a row without evidence, gets the composition of empty evidence,
        /// an empty host label and an empty native replacement, which restores the native name.
        /// </summary>
        private static void RefreshMarker(GalsaViaPlayerBadgeMarker marker)
        {
            string hostLabel = string.Empty;
            if (!IsActive(marker)
                || !TryBuildEvidence(marker, out PlayerBadgeEvidence evidence, out hostLabel))
            {
                ApplyPresentation(
                    marker,
                    PlayerBadgePolicy.Compose(
                        new PlayerBadgeEvidence(),
                        BadgeCapacity),
                    string.Empty);
                return;
            }

            // The same evaluated evidence chooses the badges, the owned host label
            // and the native host suffix replacement.
            ApplyPresentation(
                marker,
                PlayerBadgePolicy.Compose(evidence, BadgeCapacity),
                hostLabel,
                ResolveNativeHostReplacement(marker, evidence));
        }

        /// <summary>
        /// A replacement is returned only when PlayerHostLabelDisplayPolicy approves it for this
        /// row's evidence. An empty result makes ApplyPresentation restore the captured native
        /// text. The settings host string falls back to empty when any link in the chain is null.
        /// </summary>
        private static string ResolveNativeHostReplacement(
            GalsaViaPlayerBadgeMarker marker,
            PlayerBadgeEvidence evidence)
        {
            if (marker == null)
            {
                return string.Empty;
            }

            return PlayerHostLabelDisplayPolicy.TrySuppressNativeHostSuffix(
                marker.GetNativeNameSourceText(),
                MonoSingleton<SettingsController>.I?.HostString?.String ?? string.Empty,
                evidence.UniqueExactRow,
                evidence.OwnerMatchesRow,
                evidence.NativeHostAgreement,
                evidence.OwnerPublishedCreatorHostLabelFresh,
                out string replacement)
                ? replacement
                : string.Empty;
        }

        /// <summary>
        /// Works in two tiers. If the bound ID parses and the cached exact identity points at this
        /// very row, the method builds full evidence from the owner, moderation, helpers,
        /// compatible-client, clone-ledger, creator and supporter sources. If not, only a fresh
        /// compatible client in the current lobby gets presentation-only evidence. All other rows
        /// return false.
        /// </summary>
        private static bool TryBuildEvidence(
            GalsaViaPlayerBadgeMarker marker,
            out PlayerBadgeEvidence evidence,
            out string hostLabel)
        {
            evidence = new PlayerBadgeEvidence();
            hostLabel = string.Empty;

            CSteamID lobby;
            // The bound ID must be plain decimal digits in range for a ulong.
            if (!TryGetLobby(out lobby)
                || !ulong.TryParse(
                    marker.BoundSteamId,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out ulong exactSteamId))
            {
                return false;
            }

            if (!PlayerIdentityEvidenceController.TryResolveExactCached(
                    marker.BoundSteamId,
                    out PlayerIdentityEvidence exactIdentity,
                    out string exactResolverReason)
                || !IsExactCurrentRow(marker.OwnerRow, exactIdentity))
            {
                // Without an exact current row, a fresh compatible client in the
                // current lobby still gets its presentation-only evidence, without
                // granting write or safety capability.
                if (!IsCurrentCompatiblePresentationRow(marker))
                {
                    return false;
                }
                // Only the seventh and fifteenth flags are set here; the seventh is the slot that
                // the full branch fills with compatibleClientEvidence. Everything else stays
                // false, so no host or owner authority is shown from this branch.
                evidence = new PlayerBadgeEvidence(
                    false,
                    false,
                    false,
                    false,
                    false,
                    false,
                    true,
                    false,
                    false,
                    false,
                    false,
                    false,
                    false,
                    false,
                    true,
                    GetCompatibleClientVersion(
                        lobby,
                        marker.BoundSteamId,
                        exactSteamId));
                return true;
            }

            // When the poll's shared snapshot matches this lobby, its values are used. Otherwise
            // each value below is read from Steam for this marker alone.
            bool hasSharedEvidence = TryGetSharedLobbyEvidence(lobby, out SharedLobbyEvidence sharedEvidence);
            CSteamID owner = hasSharedEvidence ? sharedEvidence.Owner : SteamMatchmaking.GetLobbyOwner(lobby);
            if (owner == CSteamID.Nil)
            {
                return false;
            }
            string ownerSteamId = hasSharedEvidence
                ? sharedEvidence.OwnerSteamId
                : owner.m_SteamID.ToString(CultureInfo.InvariantCulture);
            long nowUtcSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Owner status compares numeric IDs, so it does not depend on how the bound ID string
            // is formatted.
            bool rowIsOwner = exactSteamId == owner.m_SteamID;
            // Only the owner's row reads the role label member data; other rows pass an empty
            // source. The bool result is ignored, and hostLabel carries whatever the policy
            // resolved.
            PlayerHostLabelDisplayPolicy.TryResolve(
                rowIsOwner
                    ? SteamMatchmaking.GetLobbyMemberData(
                        lobby,
                        owner,
                        PlayerRoleLabelController.MemberDataKey)
                    : string.Empty,
                nowUtcSeconds,
                rowIsOwner && marker.OwnerRow.IsHost,
                out hostLabel);
            // Owner authority needs all three: the row is the lobby owner, the native row reports
            // IsHost, and a non-blank host label was resolved.
            bool rowHasOwnerAuthority = rowIsOwner
                && marker.OwnerRow.IsHost
                && !string.IsNullOrWhiteSpace(hostLabel);
            bool ownerModerationCapabilityFresh = hasSharedEvidence
                ? sharedEvidence.ModerationCapabilityFresh
                : ModerationCapabilityPolicy.IsFresh(
                    SteamMatchmaking.GetLobbyData(
                        lobby,
                        "galsavia_qol_moderation"),
                    ownerSteamId,
                    nowUtcSeconds);
            HashSet<string> publishedHelpers = hasSharedEvidence
                ? sharedEvidence.Helpers
                : SteamIdModerationController.GetPublishedHelpers(lobby, ownerSteamId);
            // Helper membership is checked with the exact bound ID string against the published
            // helper set.
            bool rowIsPublishedHelper = publishedHelpers.Contains(marker.BoundSteamId);
            // The client counts as compatible when the snapshot says so, or when the presence
            // check passes. That check uses this poll's fresh set when the cache is valid and a
            // direct payload freshness check otherwise.
            bool compatibleClientEvidence =
                (TryGetCompatibleClientSnapshot(marker.BoundSteamId, out GalsaVia.QoLTweaks.Contracts.GalsaViaClientCapabilitySnapshotV1 clientSnapshot)
                    && clientSnapshot.CompatibleClientPresent)
                || (_compatibleClientPresentationContextValid
                    ? FreshCompatibleClientSteamIds.Contains(marker.BoundSteamId)
                    : CompatibleClientPresencePolicy.IsFresh(
                    GetCompatibleClientPayload(lobby, marker.BoundSteamId, exactSteamId),
                    nowUtcSeconds));
            // The local actor uses its own, independently captured authorization
            // state.
            bool localSafetyAuthorized = hasSharedEvidence
                ? sharedEvidence.LocalSafetyAuthorized
                : Plugin.CanUseLobbySafety(out _);
            CloneIncidentLedger.GetRoleState(
                marker.BoundSteamId,
                out bool cloneRestrictionRemoved,
                out bool cloneRestrictionEvaded);
            // Asked only for rows that passed the exact-row check, and it needs an identity with a
            // non-zero PurrNet ID.
            bool creatorBadgePresent =
                TryReadCreatorContribution(exactSteamId, exactIdentity);
            // Here the first two flags are true where the fallback branch had false, and the
            // fifteenth flag is false. The version is filled only for compatible clients.
            evidence = new PlayerBadgeEvidence(
                true,
                true,
                rowIsOwner,
                marker.OwnerRow.IsHost,
                ownerModerationCapabilityFresh,
                rowIsPublishedHelper,
                compatibleClientEvidence,
                Plugin.ShouldApplyCloneShield,
                localSafetyAuthorized,
                cloneRestrictionRemoved,
                cloneRestrictionEvaded,
                creatorBadgePresent,
                SupporterBadgeIdentityPolicy
                    .IsRecognizedExactIdentity(marker.BoundSteamId),
                rowHasOwnerAuthority,
                false,
                compatibleClientEvidence
                    ? GetCompatibleClientVersion(lobby, marker.BoundSteamId, exactSteamId)
                    : string.Empty);
            return true;
        }

        /// <summary>
        /// Sends a badge contribution request to the extension registry under the current epoch. It
        /// uses the published registry key when there is one, and otherwise the read-only
        /// presentation generation. For example, with no registry key and presentation generation
        /// 1, the request carries key 1. The result is true only when the registry answers and
        /// reports a contributed badge.
        /// </summary>
        private static bool TryReadCreatorContribution(
            ulong rowSteamId,
            PlayerIdentityEvidence identity)
        {
            long key = _registryKeyGeneration > 0L
                ? _registryKeyGeneration
                : _badgePresentationGeneration;
            if (_lobbyEpoch <= 0L
                || key <= 0L
                || identity == null
                || !TryGetExactPurrNetId(identity, out ulong purrNetId))
            {
                return false;
            }

            // Interlocked keeps each nonce distinct. A value that overflowed to non-positive is
            // forced back to 1 rather than sent.
            long nonce = Interlocked.Increment(ref _requestNonce);
            if (nonce <= 0L)
            {
                Interlocked.Exchange(ref _requestNonce, 1L);
                nonce = 1L;
            }

            long nowUtcTicks = DateTime.UtcNow.Ticks;
            GalsaVia.QoLTweaks.Contracts.GalsaViaBadgeContributionRequestV1 request =
                new GalsaVia.QoLTweaks.Contracts.GalsaViaBadgeContributionRequestV1(
                    rowSteamId,
                    purrNetId,
                    _lobbyEpoch,
                    key,
                    nonce,
                    nowUtcTicks);
            return GalsaViaExtensionRegistry.TryReadBadgeContribution(
                    request,
                    nowUtcTicks,
                    out GalsaVia.QoLTweaks.Contracts.GalsaViaBadgeContributionResponseV1 response)
                && response.ContributedBadgePresent;
        }

        /// <summary>
        /// These accessors return the raw counters without checking whether the contexts are valid.
        /// </summary>
        internal static long CompanionEvidenceGenerationForDiagnostics
        {
            get { return _companionEvidenceGeneration; }
        }

        internal static long AuthorityEvidenceGenerationForDiagnostics
        {
            get { return _evidenceGeneration; }
        }

        internal static string RegistryKeyForDiagnostics
        {
            get
            {
                // Combines the policy's key name with the current registry key generation, which
                // is 0 when no key is published.
                return HostAuthorityRegistryKeyPolicy.KeyName(false)
                    + " generation "
                    + _registryKeyGeneration.ToString();
            }
        }

        /// <summary>
        /// Without an epoch it sets the generation to 0 and does nothing else. Otherwise it starts
        /// a badge presentation in the registry only while no registry key is published. Math.Max
        /// only lifts 0 to 1, so repeated calls within one epoch keep sending generation 1.
        /// </summary>
        private static void BeginReadOnlyBadgePresentationContext()
        {
            if (_lobbyEpoch <= 0L)
            {
                _badgePresentationGeneration = 0L;
                return;
            }

            // A complete roster capture owns the registry generation. Partial
            // refreshes are still re-rendered by Tick but must not publish a
            // second generation from the same epoch.
            if (_registryKeyGeneration > 0L)
            {
                return;
            }
            _badgePresentationGeneration = Math.Max(1L, _badgePresentationGeneration);
            GalsaViaExtensionRegistry.BeginBadgePresentation(
                _lobbyEpoch,
                _badgePresentationGeneration);
        }

        /// <summary>
        /// Convenience overload that discards the reason text.
        /// </summary>
        internal static bool TryResolveFreshLocalCreatorContribution(
            CSteamID expectedLobby,
            out bool contributedBadgePresent)
        {
            return TryResolveFreshLocalCreatorContribution(
                expectedLobby,
                out contributedBadgePresent,
                out _);
        }

        /// <summary>
        /// Resolves fresh identity truth for the local Steam user, then lets
        /// CreatorContributionFreshnessPolicy.Describe check it against the expected lobby, epoch,
        /// combined generation and expiry. An empty reason means every check passed. Only then is a
        /// contribution request sent. A true result with contributedBadgePresent false means the
        /// registry answered that no badge is contributed.
        /// </summary>
        internal static bool TryResolveFreshLocalCreatorContribution(
            CSteamID expectedLobby,
            out bool contributedBadgePresent,
            out string reason)
        {
            contributedBadgePresent = false;
            reason = string.Empty;
            if (!SteamManager.Initialized || expectedLobby == CSteamID.Nil)
            {
                reason = "Steam is not initialized or no lobby is active";
                return false;
            }
            CSteamID localSteamId = SteamUser.GetSteamID();
            if (localSteamId == CSteamID.Nil)
            {
                reason = "the local Steam identity is unavailable";
                return false;
            }
            // This call may begin or leave a lobby and advance the companion generation. The
            // comparisons below are evaluated after it, so they see that updated state.
            bool truthAvailable = TryResolveFreshIdentityTruthBySteam(
                localSteamId.m_SteamID,
                out GalsaVia.QoLTweaks.Contracts.GalsaViaIdentityTruthSnapshotV1 truth,
                out string truthReason);
            // When truth is unavailable it holds default values. Describe receives truthAvailable
            // and truthReason so that it can report that case.
            long nowUtcTicks = DateTime.UtcNow.Ticks;
            reason = CreatorContributionFreshnessPolicy.Describe(
                truthAvailable,
                truthReason,
                _lobbyKey == expectedLobby.m_SteamID,
                truth.SteamId == localSteamId.m_SteamID,
                truth.PurrNetId != 0UL,
                truth.LobbyEpoch == _lobbyEpoch,
                truth.EvidenceGeneration
                    == HostAuthorityRegistryKeyPolicy.FreshnessGeneration(
                        false,
                        _companionEvidenceGeneration,
                        _evidenceGeneration),
                truth.FreshUntilUtcTicks >= nowUtcTicks);
            if (reason.Length > 0)
            {
                return false;
            }

            // Same nonce rule as TryReadCreatorContribution: atomic, and reset to 1 if it becomes
            // non-positive.
            long nonce = Interlocked.Increment(ref _requestNonce);
            if (nonce <= 0L)
            {
                Interlocked.Exchange(ref _requestNonce, 1L);
                nonce = 1L;
            }
            // Built from the truth's own epoch and generation, which the checks above found equal
            // to the current ones.
            GalsaVia.QoLTweaks.Contracts.GalsaViaBadgeContributionRequestV1 request =
                new GalsaVia.QoLTweaks.Contracts.GalsaViaBadgeContributionRequestV1(
                    truth.SteamId,
                    truth.PurrNetId,
                    truth.LobbyEpoch,
                    truth.EvidenceGeneration,
                    nonce,
                    nowUtcTicks);
            if (!GalsaViaExtensionRegistry.TryReadBadgeContribution(
                    request,
                    nowUtcTicks,
                    out GalsaVia.QoLTweaks.Contracts.GalsaViaBadgeContributionResponseV1 response))
            {
                reason = "the companion badge contribution read did not answer";
                return false;
            }
            contributedBadgePresent = response.ContributedBadgePresent;
            return true;
        }

        /// <summary>
        /// A PurrNet ID of zero is treated as absent.
        /// </summary>
        private static bool TryGetExactPurrNetId(
            PlayerIdentityEvidence identity,
            out ulong purrNetId)
        {
            purrNetId = identity == null ? 0UL : identity.PurrNetId;
            return purrNetId != 0UL;
        }

        /// <summary>
        /// Adds one check to the Steam-only resolution: the caller's PurrNet ID must be non-zero
        /// and equal the resolved one. For example, a requested 42 against a resolved 42 passes,
        /// and a requested 0 always fails.
        /// </summary>
        internal static bool TryResolveFreshIdentityTruth(
            ulong exactSteamId,
            ulong exactPurrNetId,
            out GalsaVia.QoLTweaks.Contracts.GalsaViaIdentityTruthSnapshotV1 truth,
            out string resultMessage)
        {
            if (!TryResolveFreshIdentityTruthBySteam(
                    exactSteamId,
                    out truth,
                    out resultMessage))
            {
                return false;
            }

            if (exactPurrNetId == 0UL || truth.PurrNetId != exactPurrNetId)
            {
                truth = default;
                resultMessage =
                    "public QoL exact Steam/PurrNet tuple does not match the current native row";
                return false;
            }
            return true;
        }

        /// <summary>
        /// This is callable outside Tick and has side effects. It leaves the lobby when none is
        /// found, begins a new epoch when the lobby changed, and advances or invalidates the
        /// companion generation. It succeeds only with a complete identity context, an accepted
        /// fingerprint, an exact resolved row with a PurrNet ID, and exactly one lobby member slot
        /// with this Steam ID. The truth it returns expires one second after creation.
        /// </summary>
        internal static bool TryResolveFreshIdentityTruthBySteam(
            ulong exactSteamId,
            out GalsaVia.QoLTweaks.Contracts.GalsaViaIdentityTruthSnapshotV1 truth,
            out string resultMessage)
        {
            truth = default;
            // The default message remains only if a path returns without setting a more specific
            // one.
            resultMessage = "public QoL exact Steam identity truth is unavailable";
            if (exactSteamId == 0UL)
            {
                resultMessage = "public QoL rejected an empty Steam identity";
                return false;
            }

            try
            {
                CSteamID lobby;
                if (!TryGetLobby(out lobby) || lobby == CSteamID.Nil)
                {
                    LeaveLobby();
                    resultMessage = "public QoL has no current Steam lobby";
                    return false;
                }

                if (!BeginLobby(lobby.m_SteamID))
                {
                    resultMessage =
                        "public QoL could not begin the current lobby identity epoch";
                    return false;
                }

                // Incomplete or contradictory roster truth yields nothing.
                bool resolved = PlayerIdentityEvidenceController.TryResolveExactWithCompanionFingerprint(
                    exactSteamId.ToString(CultureInfo.InvariantCulture),
                    lobby.m_SteamID,
                    out PlayerIdentityEvidence identity,
                    out string fingerprint,
                    out bool completeContext,
                    out string exactResolverReason);
                // An incomplete context invalidates the companion family for every caller, not
                // just this request.
                if (!completeContext)
                {
                    InvalidateCompanionEvidenceGeneration();
                    resultMessage =
                        "public QoL identity context is incomplete: " + exactResolverReason;
                    return false;
                }
                // The fingerprint is refreshed before the resolved flag is checked. A complete
                // context therefore still advances the companion generation even when the
                // requested ID does not resolve.
                if (!RefreshCompanionEvidenceGeneration(fingerprint)
                    || !resolved
                    || !TryGetExactPurrNetId(identity, out ulong purrNetId))
                {
                    resultMessage = resolved
                        ? "public QoL could not publish a fresh identity generation"
                        : "public QoL could not resolve one exact current native row: "
                            + exactResolverReason;
                    return false;
                }

                // Member slots are counted directly from Steam. Zero matches (not in the lobby) or
                // two or more fail, and so does a negative member count, which skips the loop.
                int rowsForSteamId = 0;
                int memberCount = SteamMatchmaking.GetNumLobbyMembers(lobby);
                for (int index = 0; index < memberCount; index++)
                {
                    CSteamID member = SteamMatchmaking.GetLobbyMemberByIndex(lobby, index);
                    if (member != CSteamID.Nil
                        && member.m_SteamID == exactSteamId)
                    {
                        rowsForSteamId++;
                    }
                }
                if (rowsForSteamId != 1)
                {
                    InvalidateCompanionEvidenceGeneration();
                    resultMessage =
                        "public QoL Steam membership is not unique for the requested identity";
                    return false;
                }

                long nowUtcTicks = DateTime.UtcNow.Ticks;
                truth = new GalsaVia.QoLTweaks.Contracts.GalsaViaIdentityTruthSnapshotV1(
                    exactSteamId,
                    purrNetId,
                    _lobbyEpoch,
                    _companionEvidenceGeneration,
                    nowUtcTicks,
                    nowUtcTicks + TimeSpan.TicksPerSecond);
                resultMessage = "public QoL exact canonical identity truth resolved";
                return true;
            }
            catch (Exception ex)
            {
                // Any exception invalidates the companion family and returns default truth.
                InvalidateCompanionEvidenceGeneration();
                resultMessage = "public QoL exact identity truth failed closed: " + ex.GetType().Name;
                truth = default;
                return false;
            }
        }

        /// <summary>
        /// Resolves fresh truth first, which may begin a new epoch. It then requires that the
        /// polled lobby still matches the tracked key before reading both member data entries
        /// directly from Steam, bypassing the per-poll cache. On success the message is the
        /// snapshot's status text.
        /// </summary>
        internal static bool TryResolveFreshClientCapabilitySnapshotBySteam(
            ulong exactSteamId,
            out GalsaVia.QoLTweaks.Contracts.GalsaViaClientCapabilitySnapshotV1 snapshot,
            out string resultMessage)
        {
            snapshot = default;
            if (!TryResolveFreshIdentityTruthBySteam(
                    exactSteamId,
                    out GalsaVia.QoLTweaks.Contracts.GalsaViaIdentityTruthSnapshotV1 truth,
                    out resultMessage))
            {
                return false;
            }

            try
            {
                CSteamID lobby;
                if (!TryGetLobby(out lobby)
                    || lobby == CSteamID.Nil
                    || _lobbyKey != lobby.m_SteamID)
                {
                    resultMessage =
                        "public QoL capability snapshot has no matching current lobby";
                    return false;
                }
                CSteamID member = new CSteamID(exactSteamId);
                bool resolved =
                    GalsaVia.QoLTweaks.Core.ClientCapabilitySnapshotController.TryResolve(
                        truth,
                        lobby.m_SteamID,
                        SteamMatchmaking.GetLobbyMemberData(
                            lobby,
                            member,
                            CompatibleClientPresencePolicy.MemberDataKey),
                        SteamMatchmaking.GetLobbyMemberData(
                            lobby,
                            member,
                            RescueReceiverCapabilityPolicy.MemberDataKey),
                        DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                        out snapshot);
                resultMessage = resolved
                    ? snapshot.StatusText
                    : "public QoL capability snapshot failed exact identity validation";
                return resolved;
            }
            catch (Exception ex)
            {
                snapshot = default;
                resultMessage =
                    "public QoL capability snapshot failed closed: " + ex.GetType().Name;
                return false;
            }
        }

        /// <summary>
        /// Thin wrappers: a refresh observes a valid fingerprint, and an invalidation observes an
        /// empty, invalid one.
        /// </summary>
        private static bool RefreshEvidenceGeneration(string fingerprint)
        {
            return ObserveEvidenceGeneration(
                fingerprint,
                observedValid: true);
        }

        private static void InvalidateEvidenceGeneration()
        {
            ObserveEvidenceGeneration(
                string.Empty,
                observedValid: false);
        }

        private static bool RefreshCompanionEvidenceGeneration(string fingerprint)
        {
            return ObserveCompanionEvidenceGeneration(
                fingerprint,
                observedValid: true);
        }

        private static void InvalidateCompanionEvidenceGeneration()
        {
            ObserveCompanionEvidenceGeneration(
                string.Empty,
                observedValid: false);
        }

        /// <summary>
        /// Asks IdentityEvidenceGenerationPolicy for the companion family's next state. If the
        /// policy refuses and reports a change, the whole epoch is advanced, which also resets the
        /// authority family, and the observation is retried once from the reset state. An unchanged
        /// refusal, an epoch that cannot advance, or a second refusal marks the context invalid.
        /// The registry key is republished on every path, and the return value is the resulting
        /// validity.
        /// </summary>
        private static bool ObserveCompanionEvidenceGeneration(
            string fingerprint,
            bool observedValid)
        {
            if (!IdentityEvidenceGenerationPolicy.TryObserve(
                    _companionEvidenceFingerprint,
                    _companionEvidenceGeneration,
                    _companionEvidenceContextValid,
                    fingerprint,
                    observedValid,
                    out string nextFingerprint,
                    out long nextGeneration,
                    out bool nextContextValid,
                    out _,
                    out bool changed))
            {
                // Advancing the epoch drops both families to generation 0. A companion refusal
                // therefore also invalidates the authority evidence until it is observed again.
                if (!changed || !TryAdvanceEvidenceEpoch())
                {
                    _companionEvidenceContextValid = false;
                    PublishRegistryKey();
                    return false;
                }

                if (!IdentityEvidenceGenerationPolicy.TryObserve(
                        _companionEvidenceFingerprint,
                        _companionEvidenceGeneration,
                        _companionEvidenceContextValid,
                        fingerprint,
                        observedValid,
                        out nextFingerprint,
                        out nextGeneration,
                        out nextContextValid,
                        out _,
                        out _))
                {
                    _companionEvidenceContextValid = false;
                    PublishRegistryKey();
                    return false;
                }
            }

            _companionEvidenceFingerprint = nextFingerprint;
            _companionEvidenceGeneration = nextGeneration;
            _companionEvidenceContextValid = nextContextValid;
            PublishRegistryKey();
            return _companionEvidenceContextValid;
        }

        /// <summary>
        /// A zero lobby key or a failed capture invalidates the companion family instead of keeping
        /// the last generation.
        /// </summary>
        private static void ObserveCompanionContext(ulong lobbyKey)
        {
            string fingerprint;
            if (lobbyKey != 0UL
                && PlayerIdentityEvidenceController.TryCaptureCompanionIdentityContextCached(
                    lobbyKey,
                    out PlayerIdentityEvidence[] _,
                    out fingerprint,
                    out _,
                    out _))
            {
                RefreshCompanionEvidenceGeneration(fingerprint);
                return;
            }
            InvalidateCompanionEvidenceGeneration();
        }

        /// <summary>
        /// A positive combined key under a live epoch is published to the registry again on each
        /// observation, even when it is unchanged. A non-positive key clears the registry only when
        /// a key was published before; otherwise nothing is sent.
        /// </summary>
        private static void PublishRegistryKey()
        {
            long key = HostAuthorityRegistryKeyPolicy.RegistryGeneration(
                false,
                _companionEvidenceContextValid,
                _companionEvidenceGeneration,
                _evidenceContextValid,
                _evidenceGeneration);
            if (_lobbyEpoch > 0L && key > 0L)
            {
                _registryKeyGeneration = key;
                GalsaViaExtensionRegistry.BeginLobby(_lobbyEpoch, key);
            }
            else if (_registryKeyGeneration > 0L)
            {
                _registryKeyGeneration = 0L;
                GalsaViaExtensionRegistry.ClearLobbyState();
            }
        }

        /// <summary>
        /// Same refuse, advance and retry scheme as the companion variant, applied to the authority
        /// family. Here too an epoch advance resets both families.
        /// </summary>
        private static bool ObserveEvidenceGeneration(string fingerprint, bool observedValid)
        {
            if (!IdentityEvidenceGenerationPolicy.TryObserve(
                    _evidenceFingerprint,
                    _evidenceGeneration,
                    _evidenceContextValid,
                    fingerprint,
                    observedValid,
                    out string nextFingerprint,
                    out long nextGeneration,
                    out bool nextContextValid,
                    out _,
                    out bool changed))
            {
                if (!changed || !TryAdvanceEvidenceEpoch())
                {
                    _evidenceContextValid = false;
                    PublishRegistryKey();
                    return false;
                }

                if (!IdentityEvidenceGenerationPolicy.TryObserve(
                        _evidenceFingerprint,
                        _evidenceGeneration,
                        _evidenceContextValid,
                        fingerprint,
                        observedValid,
                        out nextFingerprint,
                        out nextGeneration,
                        out nextContextValid,
                        out _,
                        out _))
                {
                    _evidenceContextValid = false;
                    PublishRegistryKey();
                    return false;
                }
            }

            _evidenceFingerprint = nextFingerprint;
            _evidenceGeneration = nextGeneration;
            _evidenceContextValid = nextContextValid;
            PublishRegistryKey();
            return _evidenceContextValid;
        }

        /// <summary>
        /// Bumps the epoch within the same lobby and resets both families, both capability caches
        /// and the registry state. For example, epoch 3 becomes 4. The shared lobby snapshot and
        /// the nonce are left as they are. It refuses without a tracked lobby or at long.MaxValue.
        /// </summary>
        private static bool TryAdvanceEvidenceEpoch()
        {
            if (_lobbyKey == 0UL || _lobbyEpoch == long.MaxValue)
            {
                return false;
            }

            _lobbyEpoch++;
            _evidenceGeneration = 0L;
            _companionEvidenceGeneration = 0L;
            _badgePresentationGeneration = 0L;
            _evidenceFingerprint = string.Empty;
            _companionEvidenceFingerprint = string.Empty;
            _evidenceContextValid = false;
            _companionEvidenceContextValid = false;
            ClearCompatibleClientSnapshots();
            ClearCompatibleClientPresentationContext();
            GalsaViaExtensionRegistry.ClearLobbyState();
            _registryKeyGeneration = 0L;
            return true;
        }

        /// <summary>
        /// The identity's roster index must point at this very row object in the panel's
        /// PlayerItemControllers list. A null identity uses index -1 and fails.
        /// </summary>
        private static bool IsExactCurrentRow(
            PlayerItemController row,
            PlayerIdentityEvidence identity)
        {
            PlayerPanelController panel = NetworkSingleton<PlayerPanelController>.I;
            int index = identity != null ? identity.RosterIndex : -1;
            return panel != null
                && panel.PlayerItemControllers != null
                && index >= 0
                && index < panel.PlayerItemControllers.Count
                && ReferenceEquals(panel.PlayerItemControllers[index], row);
        }

        /// <summary>
        /// Builds the strip under the name's parent with ignoreLayout set, so the parent's layout
        /// group neither moves the strip nor shifts its siblings. The badge text is right-aligned,
        /// and a left-aligned host label child is anchored to the strip's left edge. Fonts come
        /// from the native name, and the default layout starts the strip at zero width.
        /// </summary>
        private static GalsaViaPlayerBadgeMarker CreateOwnedMarker(
            PlayerItemController row,
            TMP_Text nativeName,
            RectTransform nameRect)
        {
            GameObject stripObject = new GameObject(
                BadgeStripName,
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(LayoutElement),
                typeof(TextMeshProUGUI),
                typeof(GalsaViaPlayerBadgeMarker));
            stripObject.transform.SetParent(nameRect.parent, false);
            stripObject.GetComponent<LayoutElement>().ignoreLayout = true;
            GalsaViaPlayerBadgeMarker markerInstance =
                stripObject.GetComponent<GalsaViaPlayerBadgeMarker>();
            markerInstance.OwnerRow = row;
            markerInstance.OwnerRowInstanceId = row.GetInstanceID();
            markerInstance.NameAnchorInstanceId = nameRect.GetInstanceID();
            markerInstance.BindNativeName(nativeName);
            ConfigureGeometry(
                markerInstance,
                nameRect,
                default(PlayerBadgeLayout));

            TextMeshProUGUI label = stripObject.GetComponent<TextMeshProUGUI>();
            label.font = nativeName.font;
            label.fontSize = AccessibleFontSize(nativeName.fontSize);
            label.fontStyle = FontStyles.Bold;
            label.alignment = TextAlignmentOptions.MidlineRight;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Ellipsis;
            label.richText = true;
            label.raycastTarget = true;
            label.text = string.Empty;
            markerInstance.Label = label;

            GameObject hostObject = new GameObject(
                "GalsaVia_HostLabel",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(TextMeshProUGUI));
            hostObject.transform.SetParent(stripObject.transform, false);
            RectTransform hostRect = hostObject.GetComponent<RectTransform>();
            // Anchored to the strip's left edge at full height. ConfigureGeometry later sets its
            // horizontal span from HostStart and HostWidth.
            hostRect.anchorMin = new Vector2(0f, 0f);
            hostRect.anchorMax = new Vector2(0f, 1f);
            hostRect.offsetMin = Vector2.zero;
            hostRect.offsetMax = Vector2.zero;
            TextMeshProUGUI hostLabel = hostObject.GetComponent<TextMeshProUGUI>();
            hostLabel.font = nativeName.font;
            hostLabel.fontSize = AccessibleFontSize(nativeName.fontSize);
            hostLabel.fontStyle = FontStyles.Bold;
            hostLabel.alignment = TextAlignmentOptions.MidlineLeft;
            hostLabel.textWrappingMode = TextWrappingModes.NoWrap;
            hostLabel.overflowMode = TextOverflowModes.Ellipsis;
            hostLabel.richText = true;
            hostLabel.raycastTarget = true;
            hostLabel.text = string.Empty;
            markerInstance.HostLabel = hostLabel;
            return markerInstance;
        }

        private static float AccessibleFontSize(float nativeFontSize)
        {
            // Max followed by Clamp: 10 becomes 14, 16 stays 16, and 30 becomes 18.
            return Mathf.Clamp(
                Mathf.Max(nativeFontSize, MinimumAccessibleFontSize),
                MinimumAccessibleFontSize,
                MaximumAccessibleFontSize);
        }

        /// <summary>
        /// Places the strip inside the name rect's right end. It shares the name's right anchor and
        /// pivots at its right edge, spanning LaneWidth units left of offsetMax.x, and the badge
        /// text is inset within that lane. For example, LaneWidth 80, BadgeStart 30 and BadgeWidth
        /// 40 give a left margin of 30 and a right margin of 10. A default layout yields a
        /// zero-width strip.
        /// </summary>
        private static void ConfigureGeometry(
            GalsaViaPlayerBadgeMarker marker,
            RectTransform nameRect,
            PlayerBadgeLayout layout)
        {
            RectTransform stripRect = marker.GetComponent<RectTransform>();
            float anchorX = nameRect.anchorMax.x;
            stripRect.anchorMin = new Vector2(
                anchorX,
                nameRect.anchorMin.y);
            stripRect.anchorMax = new Vector2(
                anchorX,
                nameRect.anchorMax.y);
            stripRect.pivot = new Vector2(1f, nameRect.pivot.y);
            stripRect.offsetMin = new Vector2(
                nameRect.offsetMax.x - layout.LaneWidth,
                nameRect.offsetMin.y);
            stripRect.offsetMax = new Vector2(
                nameRect.offsetMax.x,
                nameRect.offsetMax.y);
            if (marker.Label != null)
            {
                // Clamped at zero, so a badge that is wider than the remaining lane never gets a
                // negative margin.
                float trailingInset = Mathf.Max(
                    0f,
                    layout.LaneWidth - layout.BadgeStart - layout.BadgeWidth);
                marker.Label.margin = new Vector4(
                    layout.BadgeStart,
                    0f,
                    trailingInset,
                    0f);
            }
            TextMeshProUGUI hostLabel = marker.HostLabel;
            RectTransform hostRect = hostLabel != null
                ? hostLabel.rectTransform : null;
            if (hostRect != null)
            {
                hostRect.anchorMin = new Vector2(0f, 0f);
                hostRect.anchorMax = new Vector2(0f, 1f);
                hostRect.offsetMin = new Vector2(layout.HostStart, 0f);
                hostRect.offsetMax = new Vector2(layout.HostStart + layout.HostWidth, 0f);
            }
        }

        /// <summary>
        /// Applies the native name policy, tooltip and host label, then lays out badges only once
        /// the name's geometry has settled. It measures every collapsed rendering, asks the layout
        /// policy for an allocation, and places the lane inside the name or in the free space to
        /// its right. The chosen layout is cached per key, so an unchanged row skips measuring on
        /// later polls.
        /// </summary>
        private static void ApplyPresentation(
            GalsaViaPlayerBadgeMarker marker,
            PlayerBadgePresentation presentation,
            string hostLabel = "",
            string nativeHostReplacement = "")
        {
            if (marker == null)
            {
                return;
            }
            // Apply the row's native-name policy before measuring its width. An
            // empty replacement restores the native object's captured source.
            if (string.IsNullOrWhiteSpace(nativeHostReplacement))
            {
                marker.RestoreNativeName();
            }
            else
            {
                marker.ApplyNativeNameReplacement(nativeHostReplacement);
            }

            // A null host label is treated as empty, which also hides it below.
            string safeHostLabel = hostLabel ?? string.Empty;
            if (!string.Equals(
                    marker.TooltipText,
                    presentation.TooltipText,
                    StringComparison.Ordinal))
            {
                marker.TooltipText = presentation.TooltipText;
            }

            TextMeshProUGUI badgeLabel = marker.Label;
            TextMeshProUGUI hostTextLabel = marker.HostLabel;
            TMP_Text nativeName = marker.NativeName;
            if (badgeLabel == null || hostTextLabel == null || nativeName == null)
            {
                // A partial construction still leaves the native name readable.
                marker.RestoreNativePresentation();
                return;
            }
            if (!string.Equals(
                    hostTextLabel.text,
                    safeHostLabel,
                    StringComparison.Ordinal))
            {
                hostTextLabel.text = safeHostLabel;
            }
            // The host label is enabled only when its text is not blank.
            bool hostLabelVisible = !string.IsNullOrWhiteSpace(safeHostLabel);
            if (hostTextLabel.enabled != hostLabelVisible)
            {
                hostTextLabel.enabled = hostLabelVisible;
            }

            RectTransform textRect = nativeName.rectTransform;
            if (textRect == null)
            {
                marker.RestoreNativePresentation();
                return;
            }

            // The width and geometry fingerprint come from the native name rect, and
            // ObserveGeometry uses them to decide whether the layout has settled.
            Rect nameTextRect = textRect.rect;
            float geometryWidth = nameTextRect.width;
            int geometryFingerprint = RectGeometryFingerprint(
                textRect,
                textRect.lossyScale.y);
            if (!marker.ObserveGeometry(
                    geometryWidth,
                    geometryFingerprint))
            {
                // Without settled geometry, never lay out a name from an
                // uninitialized row object.
                badgeLabel.enabled = false;
                hostTextLabel.enabled = false;
                marker.RestoreNativePresentation();
                ConfigureGeometry(
                    marker,
                    textRect,
                    default(PlayerBadgeLayout));
                return;
            }

            // The key covers the badge and host texts, the native text, the text measurement
            // settings, the geometry, the width and the effective scale. On a hit the stored
            // layout is assumed to be applied already, so the method returns without touching the
            // badges.
            PlayerBadgeLayoutCacheKey cacheKey = CreateLayoutCacheKey(
                badgeLabel,
                hostTextLabel,
                nativeName,
                textRect,
                presentation.DisplayText,
                safeHostLabel);
            if (marker.TryGetCachedLayout(
                    cacheKey,
                    out PlayerBadgeLayout cachedLayout))
            {
                return;
            }

            // Capped at BadgeCapacity whatever the presentation contains.
            int badgeCount = Math.Min(BadgeCapacity, presentation.AllBadges.Count);
            if (badgeCount <= 0 && !hostLabelVisible)
            {
                // A readable native name with no QoL badge is the ordinary player.
                badgeLabel.text = string.Empty;
                badgeLabel.enabled = false;
                marker.RestoreNativePresentation();
                ConfigureGeometry(marker, textRect, default(PlayerBadgeLayout));
                marker.StoreCachedLayout(cacheKey, default(PlayerBadgeLayout));
                return;
            }

            // Reset here; the chosen layout sets new margins in ConfigureGeometry or
            // ConfigureOverflowGeometry.
            badgeLabel.margin = Vector4.zero;
            float hostWidth = hostLabelVisible
                ? hostTextLabel.GetPreferredValues(hostTextLabel.text).x
                : 0f;
            float[] preferredWidths = new float[badgeCount];
            string[] richLabels = new string[badgeCount];
            // The loop is 1-based: step k renders the presentation collapsed to k badges and
            // stores it at k-1. With three badges, richLabels[2] is the full three-badge rendering
            // and richLabels[0] the one-badge form.
            for (int badgeIndex = 1; badgeIndex <= badgeCount; badgeIndex++)
            {
                string richLabel = PlayerBadgeRenderPolicy.RenderCompactRichText(
                    PlayerBadgePolicy.Collapse(presentation, badgeIndex).DisplayText);
                richLabels[badgeIndex - 1] = richLabel;
                preferredWidths[badgeIndex - 1] = badgeLabel
                    .GetPreferredValues(richLabel)
                    .x;
            }
            // Measured from the native text as currently shown, which may already include the host
            // suffix replacement applied above.
            float nativePreferredWidth = nativeName
                .GetPreferredValues(nativeName.text ?? string.Empty)
                .x;
            // Measure the free room to the right of the native name, up to the
            // first control that begins after the text.
            float overflowLaneAvailableWidth = MeasureRightOverflowCapacity(
                marker.OwnerRow,
                textRect,
                nativePreferredWidth);
            // The policy chooses how many badges fit and whether they go in an in-row lane or the
            // overflow lane to the right.
            PlayerBadgeAllocation allocation =
                PlayerBadgeLayoutPolicy.ResolveResponsiveAllocation(
                    geometryWidth,
                    nativePreferredWidth,
                    Mathf.Min(nativePreferredWidth, MinimumReadableNativeNameWidth),
                    NativeNameBadgeGap,
                    hostWidth,
                    BadgeSegmentGap,
                    BadgeHorizontalPadding,
                    preferredWidths,
                    overflowLaneAvailableWidth);
            // Logs nothing unless this row belongs to the local Steam user.
            EmitSelfLayoutDiagnostic(
                marker,
                textRect,
                geometryWidth,
                nativePreferredWidth,
                hostWidth,
                preferredWidths,
                overflowLaneAvailableWidth,
                allocation);
            float laneWidth = allocation.OwnedLaneWidth;
            int capacity = allocation.BadgeCapacity;
            // A capacity of k selects the k-badge rendering and its width. A capacity of 0 clears
            // the badge text.
            string visibleText = capacity > 0
                ? richLabels[capacity - 1]
                : string.Empty;
            float badgePreferredWidth = capacity > 0
                ? preferredWidths[capacity - 1]
                : 0f;
            if (!string.Equals(
                    badgeLabel.text,
                    visibleText,
                    StringComparison.Ordinal))
            {
                badgeLabel.text = visibleText;
            }
            bool badgeLabelVisible = !string.IsNullOrEmpty(visibleText);
            if (badgeLabel.enabled != badgeLabelVisible)
            {
                badgeLabel.enabled = badgeLabelVisible;
            }

            PlayerBadgeLayout badgeLayout = PlayerBadgeLayoutPolicy.Resolve(
                hostWidth,
                badgePreferredWidth,
                laneWidth,
                BadgeHorizontalPadding,
                BadgeSegmentGap,
                0f);
            // If no lane is left, the native name is restored and an empty layout is cached, so
            // the same key does not trigger measuring again.
            if (badgeLayout.LaneWidth <= 0f)
            {
                marker.RestoreNativePresentation();
                ConfigureGeometry(marker, textRect, default(PlayerBadgeLayout));
                marker.StoreCachedLayout(cacheKey, default(PlayerBadgeLayout));
                return;
            }
            // Existing comment aside, the in-row case below shrinks the native name by the
            // layout's reservation so the lane inside the name rect does not cover its text.
            if (allocation.UseOverflowLane)
            {
                // The badges sit in the free lane right of the native name, so
                // the native name keeps its full presentation.
                ConfigureOverflowGeometry(
                    marker,
                    textRect,
                    badgeLayout,
                    nativePreferredWidth);
                marker.RestoreNativePresentation();
            }
            else
            {
                ConfigureGeometry(marker, textRect, badgeLayout);
                marker.ApplyNativePresentationReservation(
                    badgeLayout.NativeNameReservation);
            }
            marker.StoreCachedLayout(cacheKey, badgeLayout);
        }

        /// <summary>
        /// Finds the room between the end of the native text and the nearest boundary to its right:
        /// the active portrait surface, the left edge of any active button beginning past the text,
        /// or else the row's right edge. The work is in world space and converted back by dividing
        /// by the X scale. For example, text ending at 200, a button at 260 and scale 2 give (260 -
        /// 200) / 2 - 2 = 28 units.
        /// </summary>
        private static float MeasureRightOverflowCapacity(
            PlayerItemController row,
            RectTransform nameRect,
            float nativePreferredWidth)
        {
            if (row == null || nameRect == null)
            {
                return 0f;
            }

            float lossyScaleX = Mathf.Abs(nameRect.lossyScale.x);
            // A near-zero X scale returns no room instead of dividing by it.
            if (lossyScaleX <= 0.0001f)
            {
                return 0f;
            }

            Vector3[] corners = new Vector3[4];
            nameRect.GetWorldCorners(corners);
            // The text end is taken as the rect's left edge plus the preferred width, not the
            // rect's right edge, so short text leaves room inside its own rect.
            float textWorldRight = corners.Min(corner => corner.x)
                + Mathf.Max(0f, nativePreferredWidth) * lossyScaleX;
            // The portrait surface and any button right of the text bound the
            // lane; otherwise the row's right edge does.
            float reservedRightEdge = float.PositiveInfinity;
            // The search also finds inactive surfaces, but one bounds the lane only while it is
            // active in the hierarchy.
            GalsaViaPlayerPanelSurfaceMarker portraitSurface = row
                .GetComponentInChildren<GalsaViaPlayerPanelSurfaceMarker>(true);
            RectTransform portraitArea = portraitSurface != null
                ? portraitSurface.transform as RectTransform
                : null;
            if (portraitArea != null && portraitArea.gameObject.activeInHierarchy)
            {
                portraitArea.GetWorldCorners(corners);
                reservedRightEdge = corners.Min(corner => corner.x);
            }
            foreach (Button button in row.GetComponentsInChildren<Button>(true))
            {
                RectTransform buttonRect = button != null
                    ? button.transform as RectTransform : null;
                if (buttonRect == null || !button.gameObject.activeInHierarchy)
                {
                    continue;
                }
                buttonRect.GetWorldCorners(corners);
                float buttonLeft = corners.Min(corner => corner.x);
                // Only buttons that begin strictly right of the text end count. A button that
                // overlaps the text never narrows the lane.
                if (buttonLeft > textWorldRight)
                {
                    reservedRightEdge = Mathf.Min(reservedRightEdge, buttonLeft);
                }
            }

            // With no portrait or button bound, the row's right world edge is used. A transform
            // that is not a RectTransform gives no room.
            if (float.IsPositiveInfinity(reservedRightEdge))
            {
                RectTransform rowRect = row.transform as RectTransform;
                if (rowRect == null)
                {
                    return 0f;
                }
                rowRect.GetWorldCorners(corners);
                reservedRightEdge = corners.Max(corner => corner.x);
            }
            return Mathf.Max(
                0f,
                (reservedRightEdge - textWorldRight) / lossyScaleX - OverflowLaneGap);
        }

        /// <summary>
        /// Places the strip to the right of the visible text rather than inside the name rect. It
        /// shares the right anchor but pivots left, starting after any text overhang plus the lane
        /// gap. For example, offsetMax.x 100, a rect width of 150 and a preferred width of 180 give
        /// an overhang of 30, so a 60-unit lane spans 132 to 192.
        /// </summary>
        private static void ConfigureOverflowGeometry(
            GalsaViaPlayerBadgeMarker marker,
            RectTransform nameRect,
            PlayerBadgeLayout layout,
            float nativePreferredWidth)
        {
            RectTransform stripRect = marker.GetComponent<RectTransform>();
            float anchorX = nameRect.anchorMax.x;
            // Zero when the text fits inside its rect, so the strip then starts just past the
            // rect's right end.
            float textOverhang = Mathf.Max(
                0f,
                nativePreferredWidth - nameRect.rect.width);
            float badgeStart = nameRect.offsetMax.x + textOverhang + OverflowLaneGap;
            stripRect.anchorMin = new Vector2(
                anchorX,
                nameRect.anchorMin.y);
            stripRect.anchorMax = new Vector2(
                anchorX,
                nameRect.anchorMax.y);
            stripRect.pivot = new Vector2(0f, nameRect.pivot.y);
            stripRect.offsetMin = new Vector2(
                badgeStart,
                nameRect.offsetMin.y);
            stripRect.offsetMax = new Vector2(
                badgeStart + layout.LaneWidth,
                nameRect.offsetMax.y);
            if (marker.Label != null)
            {
                float trailingInset = Mathf.Max(
                    0f,
                    layout.LaneWidth - layout.BadgeStart - layout.BadgeWidth);
                marker.Label.margin = new Vector4(
                    layout.BadgeStart,
                    0f,
                    trailingInset,
                    0f);
            }
            TextMeshProUGUI hostLabel = marker.HostLabel;
            RectTransform hostRect = hostLabel != null
                ? hostLabel.rectTransform : null;
            if (hostRect != null)
            {
                hostRect.anchorMin = new Vector2(0f, 0f);
                hostRect.anchorMax = new Vector2(0f, 1f);
                hostRect.offsetMin = new Vector2(layout.HostStart, 0f);
                hostRect.offsetMax = new Vector2(layout.HostStart + layout.HostWidth, 0f);
            }
        }

        /// <summary>
        /// Logs the local player's layout inputs and allocation at most once for each distinct set
        /// of values. Because the fingerprint omits the ancestor hierarchy, changes only in
        /// ancestors do not produce a new line.
        /// </summary>
        private static void EmitSelfLayoutDiagnostic(
            GalsaViaPlayerBadgeMarker marker,
            RectTransform nameRect,
            float nativeNameWidth,
            float nativePreferredWidth,
            float hostPreferredWidth,
            IReadOnlyList<float> badgePreferredWidths,
            float overflowLaneAvailableWidth,
            PlayerBadgeAllocation allocation)
        {
            if (marker == null
                || nameRect == null
                || string.IsNullOrWhiteSpace(marker.BoundSteamId)
                || !string.Equals(
                    marker.BoundSteamId,
                    SteamUser.GetSteamID().m_SteamID.ToString(
                        CultureInfo.InvariantCulture),
                    StringComparison.Ordinal))
            {
                return;
            }

            string badgeWidths = badgePreferredWidths == null
                ? string.Empty
                : string.Join(
                    ",",
                    badgePreferredWidths.Select(width =>
                        width.ToString("0.0", CultureInfo.InvariantCulture)).ToArray());
            List<string> fields = new List<string>
            {
                nativeNameWidth.ToString("0.0", CultureInfo.InvariantCulture),
                nativePreferredWidth.ToString("0.0", CultureInfo.InvariantCulture),
                hostPreferredWidth.ToString("0.0", CultureInfo.InvariantCulture),
                badgeWidths,
                allocation.NativeNameWidth.ToString("0.0", CultureInfo.InvariantCulture),
                allocation.OwnedLaneWidth.ToString("0.0", CultureInfo.InvariantCulture),
                allocation.BadgeCapacity.ToString(CultureInfo.InvariantCulture),
                overflowLaneAvailableWidth.ToString("0.0", CultureInfo.InvariantCulture),
                allocation.UseOverflowLane ? "1" : "0",
                nameRect.anchorMin.x.ToString("0.000", CultureInfo.InvariantCulture),
                nameRect.anchorMax.x.ToString("0.000", CultureInfo.InvariantCulture),
                nameRect.offsetMin.x.ToString("0.0", CultureInfo.InvariantCulture),
                nameRect.offsetMax.x.ToString("0.0", CultureInfo.InvariantCulture)
            };
            string fingerprint = string.Join("|", fields.ToArray());
            if (string.Equals(
                    fingerprint,
                    _selfLayoutDiagnosticFingerprint,
                    StringComparison.Ordinal))
            {
                return;
            }
            _selfLayoutDiagnosticFingerprint = fingerprint;
            Plugin.Log?.LogInfo(
                "[GalsaViaPlayerRowLayout] self=true; nativeWidth="
                + nativeNameWidth.ToString("0.0", CultureInfo.InvariantCulture)
                + "; nativePreferred="
                + nativePreferredWidth.ToString("0.0", CultureInfo.InvariantCulture)
                + "; hostPreferred="
                + hostPreferredWidth.ToString("0.0", CultureInfo.InvariantCulture)
                + "; badgePreferredByCapacity="
                + badgeWidths
                + "; allocatedName="
                + allocation.NativeNameWidth.ToString("0.0", CultureInfo.InvariantCulture)
                + "; allocatedLane="
                + allocation.OwnedLaneWidth.ToString("0.0", CultureInfo.InvariantCulture)
                + "; badgeCapacity="
                + allocation.BadgeCapacity.ToString(CultureInfo.InvariantCulture)
                + "; overflowAvailable="
                + overflowLaneAvailableWidth.ToString("0.0", CultureInfo.InvariantCulture)
                + "; useOverflow="
                + allocation.UseOverflowLane.ToString()
                + "; anchor="
                + nameRect.anchorMin.x.ToString("0.000", CultureInfo.InvariantCulture)
                + ".."
                + nameRect.anchorMax.x.ToString("0.000", CultureInfo.InvariantCulture)
                + "; offsets="
                + nameRect.offsetMin.x.ToString("0.0", CultureInfo.InvariantCulture)
                + ".."
                + nameRect.offsetMax.x.ToString("0.0", CultureInfo.InvariantCulture)
                + "; hierarchy="
                + DescribeRectHierarchy(nameRect));
        }

        /// <summary>
        /// Walks from the name rect up through at most eight transforms, itself included, recording
        /// width, anchored X, X anchors and X offsets. Transforms that are not RectTransforms are
        /// marked and skipped.
        /// </summary>
        private static string DescribeRectHierarchy(RectTransform start)
        {
            List<string> fields = new List<string>();
            Transform current = start;
            for (int depth = 0; current != null && depth < 8; depth++, current = current.parent)
            {
                RectTransform rect = current as RectTransform;
                if (rect == null)
                {
                    fields.Add(current.name + "[non-rect]");
                    continue;
                }
                fields.Add(
                    current.name
                    + "[w="
                    + rect.rect.width.ToString("0.0", CultureInfo.InvariantCulture)
                    + ",x="
                    + rect.anchoredPosition.x.ToString("0.0", CultureInfo.InvariantCulture)
                    + ",a="
                    + rect.anchorMin.x.ToString("0.00", CultureInfo.InvariantCulture)
                    + ".."
                    + rect.anchorMax.x.ToString("0.00", CultureInfo.InvariantCulture)
                    + ",o="
                    + rect.offsetMin.x.ToString("0.0", CultureInfo.InvariantCulture)
                    + ".."
                    + rect.offsetMax.x.ToString("0.0", CultureInfo.InvariantCulture)
                    + "]");
            }
            return string.Join(" <- ", fields.ToArray());
        }

        /// <summary>
        /// The effective X scale is the canvas scale factor times the absolute lossy X scale, with
        /// a factor of 1 when no parent canvas exists. The three text fingerprints are folded into
        /// one value starting from 17.
        /// </summary>
        private static PlayerBadgeLayoutCacheKey CreateLayoutCacheKey(
            TMP_Text badgeLabel,
            TMP_Text hostLabel,
            TMP_Text nativeName,
            RectTransform nameRect,
            string badgeText,
            string hostText)
        {
            Canvas canvas = nameRect.GetComponentInParent<Canvas>();
            float canvasScale = canvas != null ? canvas.scaleFactor : 1f;
            Vector3 lossyScale = nameRect.lossyScale;
            float effectiveScaleX = canvasScale * Mathf.Abs(lossyScale.x);
            int textFingerprint = 17;
            AddFingerprint(
                ref textFingerprint,
                TextMeasurementFingerprint(badgeLabel));
            AddFingerprint(
                ref textFingerprint,
                TextMeasurementFingerprint(hostLabel));
            AddFingerprint(
                ref textFingerprint,
                TextMeasurementFingerprint(nativeName));
            int geometryFingerprint = RectGeometryFingerprint(nameRect, lossyScale.y);
            return new PlayerBadgeLayoutCacheKey(
                badgeText,
                hostText,
                nativeName.text ?? string.Empty,
                textFingerprint,
                geometryFingerprint,
                nameRect.rect.width,
                effectiveScaleX);
        }

        /// <summary>
        /// Hashes the font and material instance IDs (0 when missing) and every property listed
        /// here that can change a measured width, so changing any of them misses the layout cache.
        /// </summary>
        private static int TextMeasurementFingerprint(TMP_Text text)
        {
            int hash = 17;
            TMP_FontAsset font = text.font;
            Material material = text.fontSharedMaterial;
            AddFingerprint(
                ref hash,
                font != null ? font.GetInstanceID() : 0);
            AddFingerprint(
                ref hash,
                material != null ? material.GetInstanceID() : 0);
            AddFingerprint(ref hash, text.fontSize);
            AddFingerprint(ref hash, (int)text.fontStyle);
            AddFingerprint(ref hash, (int)text.fontWeight);
            AddFingerprint(ref hash, text.characterSpacing);
            AddFingerprint(ref hash, text.wordSpacing);
            AddFingerprint(ref hash, text.enableAutoSizing ? 1 : 0);
            AddFingerprint(ref hash, text.fontSizeMin);
            AddFingerprint(ref hash, text.fontSizeMax);
            AddFingerprint(ref hash, text.richText ? 1 : 0);
            return hash;
        }

        /// <summary>
        /// Hashes the anchors, pivot, offsets, height and vertical scale. Width is kept separately
        /// in the cache key and passed to ObserveGeometry.
        /// </summary>
        private static int RectGeometryFingerprint(
            RectTransform rect,
            float lossyScaleY)
        {
            int hash = 17;
            AddFingerprint(ref hash, rect.anchorMin.x);
            AddFingerprint(ref hash, rect.anchorMin.y);
            AddFingerprint(ref hash, rect.anchorMax.x);
            AddFingerprint(ref hash, rect.anchorMax.y);
            AddFingerprint(ref hash, rect.pivot.x);
            AddFingerprint(ref hash, rect.pivot.y);
            AddFingerprint(ref hash, rect.offsetMin.x);
            AddFingerprint(ref hash, rect.offsetMin.y);
            AddFingerprint(ref hash, rect.offsetMax.x);
            AddFingerprint(ref hash, rect.offsetMax.y);
            AddFingerprint(ref hash, rect.rect.height);
            AddFingerprint(ref hash, lossyScaleY);
            return hash;
        }

        private static void AddFingerprint(ref int hash, int value)
        {
            unchecked
            {
                // Unchecked arithmetic lets overflow wrap instead of throwing. For example, 17 *
                // 31 + 5 = 532.
                hash = (hash * 31) + value;
            }
        }

        private static void AddFingerprint(ref int hash, float value)
        {
            // Floats are folded through their own hash codes, so equal values always give equal
            // fingerprints.
            AddFingerprint(ref hash, value.GetHashCode());
        }

        /// <summary>
        /// The registry entry is trusted only while it points at a non-retired marker owned by this
        /// very row; a stale entry is dropped. After that it searches the row's children, including
        /// inactive ones, for a non-retired marker whose OwnerRow is the row.
        /// </summary>
        private static GalsaViaPlayerBadgeMarker FindOwnedMarker(PlayerItemController row)
        {
            int rowInstanceId = row.GetInstanceID();
            if (OwnedMarkersByRowInstanceId.TryGetValue(
                    rowInstanceId,
                    out GalsaViaPlayerBadgeMarker pooledMarker))
            {
                if (pooledMarker != null
                    && !pooledMarker.IsRetired
                    && pooledMarker.OwnerRow != null
                    && ReferenceEquals(pooledMarker.OwnerRow, row))
                {
                    return pooledMarker;
                }
                // The slot may retain any number of stale markers from repeated
                // native rebuilds. Never blanket-delete same-name children: only
                // this controller's registry entry proves strip ownership.
                OwnedMarkersByRowInstanceId.Remove(rowInstanceId);
            }

            return row.GetComponentsInChildren<GalsaViaPlayerBadgeMarker>(true)
                .FirstOrDefault(candidate => candidate != null
                    && !candidate.IsRetired
                    && candidate.OwnerRow != null
                    && ReferenceEquals(candidate.OwnerRow, row));
        }

        private static void DestroyOwnedMarker(GalsaViaPlayerBadgeMarker marker)
        {
            if (marker == null)
            {
                return;
            }
            // Retire synchronously; Unity keeps the destroyed branch as a same-name
            // child until frame end. Registration and the next tick both require
            // this fence, so destroy-then-create cannot alias two live badge views.
            marker.IsRetired = true;
            UnregisterOwnedMarker(marker);
            // Deactivated at once so the branch stops rendering before Unity's deferred Destroy
            // removes it.
            marker.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(marker.gameObject);
        }

        /// <summary>
        /// Every registered marker gets empty evidence, no host label and its restored native name.
        /// The markers stay registered.
        /// </summary>
        private static void HideAllPresentations()
        {
            PlayerBadgePresentation clearedPresentation =
                PlayerBadgePolicy.Compose(new PlayerBadgeEvidence(), BadgeCapacity);
            foreach (GalsaViaPlayerBadgeMarker marker in
                OwnedMarkersByRowInstanceId.Values.ToArray())
            {
                ApplyPresentation(marker, clearedPresentation, string.Empty);
            }
        }

        /// <summary>
        /// The same liveness test that the prune and count loops use: the row exists, is active in
        /// the hierarchy, and the marker still presents.
        /// </summary>
        private static bool IsActive(GalsaViaPlayerBadgeMarker marker)
        {
            return marker != null
                && marker.OwnerRow != null
                && marker.OwnerRow.gameObject != null
                && marker.OwnerRow.gameObject.activeInHierarchy
                && marker.HasLivePresentation();
        }

        /// <summary>
        /// Requires Steam to be initialized and the plugin to report a non-nil rescue lobby.
        /// Otherwise the out value stays CSteamID.Nil.
        /// </summary>
        private static bool TryGetLobby(out CSteamID lobby)
        {
            lobby = CSteamID.Nil;
            return SteamManager.Initialized
                && Plugin.TryGetRescueLobby(out lobby)
                && lobby != CSteamID.Nil;
        }
    }
}
