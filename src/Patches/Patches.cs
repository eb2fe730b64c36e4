/*
 * Publishes and withdraws this client's Steam lobby member-data entries, and patches game methods
 * through Harmony. PlayerRoleLabelController is driven by Tick. Each call re-sends a host
 * role-label payload while a local label override is set and the authority checks pass, refreshes
 * a compatible-client presence payload (plus a slower version payload) for the current lobby, and
 * then ticks the badge controller. Both payloads are throttled by Time.unscaledTime deadlines. The
 * set, clear, shutdown and restore paths all reset the same static override, timer and lobby-key
 * fields. The other patches register player rows, route connection-loss handling, restore spent
 * bait, and keep the player panel's parallel roster lists free of invalid, duplicate or stale
 * rows.
 */
using System;
using System.Collections.Generic;
using GalsaVia.QoLTweaks.Contracts;
using GalsaVia.QoLTweaks.Core;
using HarmonyLib;
using PurrNet;
using Steamworks;
using UnityEngine;

namespace GalsaVia.QoLTweaks.Patches {
    /// <summary>
    /// All state is static and shared by every method below. Only the authority nonce is updated
    /// through Interlocked; the other fields are plain reads and writes.
    /// </summary>
    internal static class PlayerRoleLabelController
    { private const float VersionPublishIntervalSeconds = 30f;
        /// <summary>
        /// Unscaled time at which the version payload may next be written. It is zeroed when the
        /// lobby changes, so a newly joined lobby gets the version on the first presence write.
        /// </summary>
        private static float _nextVersionPublishAt;
        /// <summary>
        /// Earliest unscaled time for the next role-label write. It is set 2 s ahead after each
        /// successful write; zero lets the next heartbeat publish at once.
        /// </summary>
        private static float _nextRolePublishAt;
        /// <summary>
        /// Earliest unscaled time for the next presence write; zero means write on the next Tick.
        /// </summary>
        private static float _nextCompatiblePublishAt;
        /// <summary>
        /// Lobby id, as a ulong, that the presence timers belong to. 0 means no lobby, and any
        /// change resets all presence timers.
        /// </summary>
        private static ulong _compatibleLobbyKey;
        /// <summary>
        /// The two client keys come from CompatibleClientPresencePolicy and are used in three
        /// methods, so renaming them there reaches every method and leaves no stale values in
        /// the lobby.
        /// </summary>
        internal const string MemberDataKey = "galsavia_role_label_v1";
        /// <summary>
        /// Shared throttle for the role label and the presence payload. For example, a write at
        /// t=10.0 allows the next one at t&gt;=12.0.
        /// </summary>
        private const float PublishIntervalSeconds = 2f;
        /// <summary>
        /// Runs the host heartbeat, then the presence heartbeat, then the badge tick, and does
        /// nothing once shutdown has begun.
        /// </summary>
        internal static void Tick()
        {
            if (PluginShutdownController.IsShuttingDown) return;
            PublishHostHeartbeat();
            PublishCompatibleClientHeartbeat();
            PlayerBadgeController.Tick();
        }
        /// <summary>
        /// Checks lobby ownership, then label validation, then creator/private-host authority, and
        /// only then stores and publishes. When authority fails, any label already published is
        /// actively withdrawn, and result explains each failed component.
        /// </summary>
        internal static bool TrySetLocalHostLabelOverride(string richText, out string result)
        {
            result = string.Empty;
            if (!SteamIdModerationController.TryGetOwnedHostLobby(out CSteamID lobby, out string lobbyError))
            {
                result = "Host role label was not changed because this client is not the exact current Steam lobby owner and active host.";
                return false;
            }
            if (!RoleLabelProtocolPolicy.TryValidateLabel(richText, out string normalized, out string validationError))
            {
                result = validationError;
                return false;
            }
            // Both authority inputs are computed before the policy sees them, so the diagnostic
            // text can report each one separately.
            bool badgeApplied = PlayerBadgeController.TryResolveFreshLocalCreatorContribution(lobby, out bool freshCreatorBadge, out string missingComponent);
            bool privateAuthorityReady = TryResolveFreshPrivateHostAuthority();
            if (!CreatorHostLabelPublicationPolicy.CanPublish(true, badgeApplied, freshCreatorBadge, privateAuthorityReady))
            {
                // A failed authority check removes any earlier label from the lobby instead of
                // leaving it to be republished.
                StopAndClearPublishedHostLabel(lobby, out _);
                result = "Host role label was not changed because fresh exact creator or approved private-fleet host authority is unavailable. "
                    + "Exact-identity check: "
                    + (badgeApplied ? "fresh" : missingComponent.Length > 0 ? missingComponent : "not fresh")
                    + "; creator badge: " + (freshCreatorBadge ? "present" : "absent")
                    + "; private host authority: " + (privateAuthorityReady ? "ready" : "unavailable")
                    + "; companion generation " + PlayerBadgeController.CompanionEvidenceGenerationForDiagnostics
                    + "; authority generation " + PlayerBadgeController.AuthorityEvidenceGenerationForDiagnostics
                    + "; registry keyed to " + PlayerBadgeController.RegistryKeyForDiagnostics + ".";
                return false;
            }
            // The label is stored before publishing so that the heartbeat can repeat it. It is
            // emptied again if the first write fails, which keeps the heartbeat from retrying a
            // label that never went out.
            _localHostLabelOverride = normalized;
            if (!TryPublishRoleLabel(lobby, RoleLabelProtocolAction.Set, normalized, out string error))
            {
                _localHostLabelOverride = string.Empty;
                result = error;
                return false;
            }
            result = "Host role-label compatibility heartbeat published. Current public QoL rows use the separate exact-truth badge strip and never rewrite player names.";
            return true;
        }
        /// <summary>
        /// Requires exact lobby ownership. StopAndClearPublishedHostLabel empties the local
        /// override even when the Steam write fails.
        /// </summary>
        internal static bool TryClearLocalHostLabelOverride(out string result)
        {
            result = string.Empty;
            if (!SteamIdModerationController.TryGetOwnedHostLobby(out CSteamID lobby, out string lobbyError))
            {
                result = "Host role label was not cleared because this client is not the exact current Steam lobby owner and active host.";
                return false;
            }
            if (!StopAndClearPublishedHostLabel(lobby, out string error))
            {
                result = error;
                return false;
            }
            result = "Host role-label compatibility heartbeat cleared. The exact-truth badge strip is unchanged.";
            return true;
        }
        /// <summary>
        /// Returns early when no override is stored or the 2 s throttle has not passed. Authority
        /// is checked again on every due heartbeat, so losing ownership or badge freshness leads to
        /// ClearAndStop rather than another Set.
        /// </summary>
        internal static void PublishHostHeartbeat()
        {
            if (PluginShutdownController.IsShuttingDown)
                return;
            if (string.IsNullOrWhiteSpace(_localHostLabelOverride) || Time.unscaledTime < _nextRolePublishAt)
                return;
            // When this client is not the owning host, the badge and authority flags stay false
            // and the policy decides from ownership alone.
            bool ownedHost = SteamIdModerationController.TryGetOwnedHostLobby(out CSteamID lobby, out _);
            bool badgeApplied = false;
            bool freshCreatorBadge = false;
            bool privateAuthorityReady = false;
            if (ownedHost)
            {
                badgeApplied = PlayerBadgeController.TryResolveFreshLocalCreatorContribution(
                    lobby, out freshCreatorBadge);
                privateAuthorityReady = TryResolveFreshPrivateHostAuthority();
            }
            CreatorHostLabelHeartbeatDecision decision = CreatorHostLabelPublicationPolicy.DecideHeartbeat(
                true,
                true,
                ownedHost,
                badgeApplied,
                freshCreatorBadge,
                privateAuthorityReady);
            if (decision == CreatorHostLabelHeartbeatDecision.ClearAndStop)
            {
                StopAndClearPublishedHostLabel(lobby, out string clearError);
                Plugin.Log?.LogDebug("Host role-label compatibility heartbeat stopped: " + clearError);
                return;
            }
            // Any decision other than Publish or ClearAndStop keeps the override and leaves the
            // timer unchanged, so the check runs again on the next Tick.
            if (decision != CreatorHostLabelHeartbeatDecision.Publish)
                return;
            if (!TryPublishRoleLabel(lobby, RoleLabelProtocolAction.Set, _localHostLabelOverride, out string publishError))
                Plugin.Log?.LogDebug("Host role-label compatibility heartbeat skipped: " + publishError);
        }
        /// <summary>
        /// Best-effort withdrawal: Steam exceptions are swallowed so the local override and timer
        /// are always reset afterwards, unless shutdown has begun.
        /// </summary>
        internal static void ClearPublishedHostLabel()
        {
            if (PluginShutdownController.IsShuttingDown)
                return;
            try
            {
                if (SteamIdModerationController.TryGetOwnedHostLobby(out CSteamID lobby, out _))
                    TryPublishRoleLabel(lobby, RoleLabelProtocolAction.Clear, string.Empty, out _);
                ClearCompatibleClientHeartbeat();
            }
            catch
            {
            }
            _localHostLabelOverride = string.Empty;
            _nextRolePublishAt = 0f;
        }
        /// <summary>
        /// Writes empty strings for all three keys straight to the snapshot's lobby. This goes
        /// around TryPublishRoleLabel and ClearCompatibleClientHeartbeat, which both refuse to act
        /// during shutdown.
        /// </summary>
        internal static void ClearPublishedStateForShutdown(SteamRuntimeSnapshot snapshot)
        {
            if (snapshot != null && snapshot.SteamWasReady && snapshot.Lobby != CSteamID.Nil)
            { try { SteamMatchmaking.SetLobbyMemberData(snapshot.Lobby, MemberDataKey, string.Empty); SteamMatchmaking.SetLobbyMemberData(snapshot.Lobby, CompatibleClientPresencePolicy.MemberDataKey, string.Empty); SteamMatchmaking.SetLobbyMemberData(snapshot.Lobby, CompatibleClientPresencePolicy.VersionMemberDataKey, string.Empty); } catch {} }
            _localHostLabelOverride = string.Empty; _nextRolePublishAt = _nextCompatiblePublishAt = 0f; _compatibleLobbyKey = 0uL;
        }
        /// <summary>
        /// Clears the presence entries and all badge state, then resets every timer and the lobby
        /// key. With the override empty, the host heartbeat stops republishing.
        /// </summary>
        internal static void RestoreAll()
        {
            ClearCompatibleClientHeartbeat();
            PlayerBadgeController.ClearAll();
            _localHostLabelOverride = string.Empty;
            _nextRolePublishAt = 0f;
            _nextCompatiblePublishAt = 0f;
            _compatibleLobbyKey = 0UL;
        }
        /// <summary>
        /// The override and timer are zeroed first, so even a failed clear stops the heartbeat. A
        /// Nil lobby falls back to the rescue lobby.
        /// </summary>
        private static bool StopAndClearPublishedHostLabel(CSteamID preferredLobby, out string error)
        {
            _localHostLabelOverride = string.Empty;
            _nextRolePublishAt = 0f;
            CSteamID lobby = preferredLobby;
            if (lobby == CSteamID.Nil)
            {
                if (!SteamManager.Initialized || !Plugin.TryGetRescueLobby(out lobby) || lobby == CSteamID.Nil)
                {
                    error = "Role-label member-data clear could not reach a current Steam lobby; "
                        + "the stale packet will expire fail closed.";
                    return false;
                }
            }
            bool cleared = TryPublishRoleLabel(lobby, RoleLabelProtocolAction.Clear, string.Empty, out error);
            // Repeated after the write because a successful TryPublishRoleLabel moves
            // _nextRolePublishAt 2 s ahead.
            _localHostLabelOverride = string.Empty;
            _nextRolePublishAt = 0f;
            return cleared;
        }
        /// <summary>
        /// With no reachable lobby, it drops the lobby key. A new lobby resets every deadline. The
        /// version payload is written no more than once per 30 s, just before the presence payload,
        /// inside the same try. A Steam exception skips the deadline updates, so the write is
        /// retried on the next Tick. Example: writes at t=0 send both payloads; t=2, 4, … send only
        /// presence; the first write at or after t=30 sends the version again.
        /// </summary>
        private static void PublishCompatibleClientHeartbeat()
        { if (PluginShutdownController.IsShuttingDown) return; if (!SteamManager.Initialized || !Plugin.TryGetRescueLobby(out CSteamID lobby) || lobby == CSteamID.Nil) { _compatibleLobbyKey = 0uL; _nextCompatiblePublishAt = 0f; return; } ulong lobbyKey = (ulong)lobby; if (_compatibleLobbyKey != lobbyKey) { _compatibleLobbyKey = lobbyKey; _nextCompatiblePublishAt = 0f; _nextVersionPublishAt = 0f; } if (Time.unscaledTime < _nextCompatiblePublishAt) return; if (!CompatibleClientPresencePolicy.TryBuild(DateTimeOffset.UtcNow.ToUnixTimeSeconds(), out string payload)) return; try { if (Time.unscaledTime >= _nextVersionPublishAt && CompatibleClientPresencePolicy.TryBuildVersionPayload(Plugin.PluginVersion, out string versionPayload)) { SteamMatchmaking.SetLobbyMemberData(lobby, CompatibleClientPresencePolicy.VersionMemberDataKey, versionPayload); _nextVersionPublishAt = Time.unscaledTime + VersionPublishIntervalSeconds; } SteamMatchmaking.SetLobbyMemberData(lobby, CompatibleClientPresencePolicy.MemberDataKey, payload); _nextCompatiblePublishAt = Time.unscaledTime + PublishIntervalSeconds; } catch (Exception exception) { Plugin.Log?.LogDebug("Compatible-client heartbeat skipped: " + exception.GetType().Name); } }
        /// <summary>
        /// Empties both presence keys when a lobby is reachable. The local key and timer are reset
        /// even if no lobby is reachable or Steam throws, but not during shutdown, when the method
        /// returns first.
        /// </summary>
        private static void ClearCompatibleClientHeartbeat()
        { if (PluginShutdownController.IsShuttingDown) return; try { if (SteamManager.Initialized && Plugin.TryGetRescueLobby(out CSteamID lobby) && lobby != CSteamID.Nil) { SteamMatchmaking.SetLobbyMemberData(lobby, CompatibleClientPresencePolicy.MemberDataKey, string.Empty); SteamMatchmaking.SetLobbyMemberData(lobby, CompatibleClientPresencePolicy.VersionMemberDataKey, string.Empty); } } catch {} _compatibleLobbyKey = 0uL; _nextCompatiblePublishAt = 0f; }
        /// <summary>
        /// Every payload gets a fresh nonce and a Unix-seconds timestamp. The throttle advances
        /// only after a successful write, so a Clear also holds back the next Set by 2 s.
        /// </summary>
        private static bool TryPublishRoleLabel(CSteamID lobby, RoleLabelProtocolAction action, string label, out string error)
        {
            if (PluginShutdownController.IsShuttingDown) { error = "Role-label member-data publish is unavailable during shutdown."; return false; }
            // The "N" format gives 32 hex digits without hyphens; the first 12 are kept.
            string nonce = Guid.NewGuid().ToString("N").Substring(0, 12);
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            bool built = action == RoleLabelProtocolAction.Set
                ? RoleLabelProtocolPolicy.TryBuildSet(label, now, nonce, out string payload, out error)
                : RoleLabelProtocolPolicy.TryBuildClear(now, nonce, out payload, out error);
            if (!built)
                return false;
            try
            {
                SteamMatchmaking.SetLobbyMemberData(lobby, MemberDataKey, payload);
                _nextRolePublishAt = Time.unscaledTime + PublishIntervalSeconds;
                return true;
            }
            catch (Exception exception)
            {
                error = "Role-label member-data publish failed: " + exception.GetType().Name + ".";
                return false;
            }
        }
        /// <summary>
        /// Each call uses a new generation number. If the increment ever wraps to zero or below,
        /// the counter restarts at 1, so the registry always receives a positive generation. Only
        /// the Ready state counts as authority.
        /// </summary>
        private static bool TryResolveFreshPrivateHostAuthority()
        {
            long generation = System.Threading.Interlocked.Increment(ref _hostAuthorityNonce);
            if (generation <= 0) { System.Threading.Interlocked.Exchange(ref _hostAuthorityNonce, 1L); generation = 1L; }
            return GalsaViaExtensionRegistry.TryReadHostCapability(true, generation, DateTime.UtcNow.Ticks, out GalsaViaHostCapabilitySnapshotV1 snapshot)
                && snapshot.State == GalsaViaHostCapabilityStateV1.Ready;
        }
        private static long _hostAuthorityNonce;
        private static string _localHostLabelOverride = string.Empty;
    }

    /// <summary>
    /// Hands every initialised player row and its Steam id string to the badge controller for
    /// registration.
    /// </summary>
    [HarmonyPatch(typeof(PlayerItemController), nameof(PlayerItemController.Init))]
    internal static class PlayerRoleLabelPatch
    {
        [HarmonyPostfix]
        private static void Postfix(PlayerItemController __instance, string playerSteamId)
        {
            PlayerBadgeController.RegisterRow(__instance, playerSteamId);
        }
    }

    [HarmonyPatch(typeof(MainSceneManager))]
    internal static class ReconnectGuardPatch
    {
        [HarmonyPatch(nameof(MainSceneManager.ConnectionLost))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyBefore("com.samplemodder.ontogether.reconnect")]
        private static bool ConnectionLostPrefix(NotificationStatus notificationStatus)
        {
            return Plugin.HandleConnectionLostForReconnectGuard(notificationStatus);
        }
    }

    /// <summary>
    /// The prefix records the selected bait's count before the mini-game starts. The postfix puts
    /// that count back and saves when the policy says the bait was spent and should be restored.
    /// </summary>
    [HarmonyPatch(typeof(FishingManager), nameof(FishingManager.StartMiniGame))]
    internal static class ReusableBaitPatch
    {
        /// <summary>
        /// Bound once to the private bait-count list. It is null if the field cannot be bound, and
        /// then both hooks do nothing.
        /// </summary>
        private static readonly AccessTools.FieldRef<FishingManager, List<int>>
            BaitCounts = TryFieldRef();

        [HarmonyPrefix]
        private static void Prefix(
            FishingManager __instance,
            out SpentBait __state)
        {
            // State is always non-null. Index stays -1 when no bait is selected or the index is
            // outside the list, and the postfix returns early in that case.
            __state = new SpentBait();
            int index = BaitIndex(__instance);
            List<int> counts = BaitCounts == null ? null : BaitCounts(__instance);
            if (counts != null && index >= 0 && index < counts.Count)
            {
                __state.Index = index;
                __state.CountBefore = counts[index];
            }
        }

        [HarmonyPostfix]
        private static void Postfix(
            FishingManager __instance,
            SpentBait __state)
        {
            try
            {
                int index = __state == null ? -1 : __state.Index;
                List<int> counts = BaitCounts == null ? null : BaitCounts(__instance);
                if (counts == null || index < 0 || index >= counts.Count)
                {
                    return;
                }
                if (!UnlimitedConsumablesPolicy.ShouldRestoreBait(
                    Plugin.ShouldApplyUnlimitedConsumables,
                    __state.CountBefore,
                    counts[index]))
                {
                    return;
                }

                // The restored count is saved at once so that it lasts beyond this session.
                counts[index] = __state.CountBefore;
                MonoSingleton<DataManager>.I.SavePlayerZipData();
            }
            catch (Exception exception)
            {
                // Exceptions are logged at debug level and not rethrown, so a failed restore does
                // not propagate out of the patched StartMiniGame call.
                Plugin.Log?.LogDebug(
                    "Reusable bait skipped: " + exception.GetType().Name + ".");
            }
        }

        /// <summary>
        /// None maps to -1. Any other bait maps to its enum value minus one, so an enum value of 3
        /// reads list slot 2.
        /// </summary>
        private static int BaitIndex(FishingManager manager)
        {
            return manager == null || manager.CurrentBait == BaitType.None
                ? -1
                : (int)manager.CurrentBait - 1;
        }

        private static AccessTools.FieldRef<FishingManager, List<int>> TryFieldRef()
        {
            try
            {
                return AccessTools.FieldRefAccess<FishingManager, List<int>>("_baitCounts");
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Carries the slot and its earlier count from the prefix to the postfix through Harmony's
        /// __state.
        /// </summary>
        internal sealed class SpentBait
        {
            internal int Index = -1;
            internal int CountBefore = -1;
        }
    }

    /// <summary>
    /// Filters server-side roster registrations before the original adds a player to the panel's
    /// parallel lists.
    /// </summary>
    [HarmonyPatch(typeof(PlayerCustomizationController), "UpdateOnNewPeopleJoin_Original_0")]
    internal static class RosterRegistrationGuardPatch
    {
        private static int _invalidRegistrationCount;
        private static int _exactDuplicateCount;
        private static int _replacementCount;

        [HarmonyPrefix]
        private static bool Prefix(
            PlayerCustomizationController __instance,
            string playerSteamID,
            NetworkTransform networkTransform,
            string vivoxId)
        {
            // Clients, and servers without a panel, let the original run unchanged.
            if (__instance == null || !__instance.isServer)
            {
                return true;
            }
            PlayerPanelController panel = NetworkSingleton<PlayerPanelController>.I;
            if (panel == null)
            {
                return true;
            }

            RosterRegistrationDecision decision = RosterRegistrationPolicy.Evaluate(
                playerSteamID,
                vivoxId,
                networkTransform,
                panel.PlayerSteamIDs,
                panel.VivoxIDs,
                panel.PlayerTransforms);
            // Returning false skips the original registration; returning true lets it run.
            switch (decision.Action)
            {
                case RosterRegistrationAction.RejectInvalid:
                    _invalidRegistrationCount++;
                    Plugin.Log?.LogWarning(
                        "[GalsaViaRosterGuard] utc=" + DateTime.UtcNow.ToString("O")
                        + "; action=reject-invalid"
                        + "; count=" + _invalidRegistrationCount.ToString()
                        + "; identityDetail=private-audit-only");
                    return false;

                case RosterRegistrationAction.IgnoreExactDuplicate:
                    _exactDuplicateCount++;
                    // Logs the 1st duplicate and then every 25th (25, 50, …) to keep repeated
                    // joins from flooding the log. Identities are never logged.
                    if (_exactDuplicateCount == 1 || (_exactDuplicateCount % 25) == 0)
                    {
                        Plugin.Log?.LogInfo(
                            "[GalsaViaRosterGuard] utc=" + DateTime.UtcNow.ToString("O")
                            + "; action=ignore-exact-duplicate"
                            + "; count=" + _exactDuplicateCount.ToString()
                            + "; identityDetail=private-audit-only");
                    }
                    return false;

                case RosterRegistrationAction.ReplaceStableIdentity:
                    // Banned ids keep their existing row and go through the original unchanged.
                    if (IsServerBannedIdentity(playerSteamID))
                    {
                        // Preserve vanilla ban notification/disconnect behavior.
                        return true;
                    }
                    // The stale row at the existing index is removed before the original appends
                    // the new one. The original runs even if the removal was refused.
                    if (PanelRosterRowGuard.RemoveParallelRow(panel, decision.ExistingIndex))
                    {
                        _replacementCount++;
                        Plugin.Log?.LogInfo(
                            "[GalsaViaRosterGuard] utc=" + DateTime.UtcNow.ToString("O")
                            + "; action=replace-stale-identity"
                            + "; count=" + _replacementCount.ToString()
                            + "; identityDetail=private-audit-only");
                    }
                    return true;

                default:
                    return true;
            }
        }

        /// <summary>
        /// Any missing manager, missing ban data or exception counts as not banned.
        /// </summary>
        private static bool IsServerBannedIdentity(string playerSteamId)
        {
            try
            {
                return MonoSingleton<DataManager>.I != null
                    && MonoSingleton<DataManager>.I.BanData != null
                    && MonoSingleton<DataManager>.I.BanData.BanServerPlayers.Contains(playerSteamId);
            }
            catch
            {
                return false;
            }
        }
    }

    [HarmonyPatch(
        typeof(PlayerPanelController),
        nameof(PlayerPanelController.DespawnHandle),
        new Type[] { typeof(NetworkTransform) })]
    internal static class RosterDespawnDuplicateGuardPatch
    {
        // Runs after the original despawn handling and removes every remaining row whose transform
        // is the same object. The scan goes from the end so that removals do not shift indexes not
        // yet visited. The panel is refreshed once only when at least one row was removed.
        [HarmonyPostfix]
        private static void Postfix(
            PlayerPanelController __instance,
            NetworkTransform netTransform)
        {
            // The object cast tests for a real null reference, which skips Unity's overloaded null
            // check, so a destroyed but still referenced transform is still matched.
            if (__instance == null || (object)netTransform == null)
            {
                return;
            }
            int removed = 0;
            for (int index = __instance.PlayerTransforms.Count - 1; index >= 0; index--)
            {
                if (!ReferenceEquals(__instance.PlayerTransforms[index], netTransform))
                {
                    continue;
                }
                if (PanelRosterRowGuard.RemoveParallelRow(__instance, index))
                {
                    removed++;
                }
            }
            if (removed > 0)
            {
                __instance.UpdateServerPanelOnChange();
                Plugin.Log?.LogInfo(
                    "[GalsaViaRosterGuard] utc=" + DateTime.UtcNow.ToString("O")
                    + "; action=remove-despawn-duplicates"
                    + "; removed=" + removed.ToString()
                    + "; identityDetail=private-audit-only");
            }
        }
    }

    /// <summary>
    /// Removes one index from all eight parallel panel lists together.
    /// </summary>
    internal static class PanelRosterRowGuard
    {
        internal static bool RemoveParallelRow(
            PlayerPanelController panel,
            int index)
        {
            // Every list is checked before any removal, so either all eight lose the row or none
            // does, and the lists stay index-aligned.
            if (panel == null || index < 0
                || panel.PlayerSteamIDs == null || panel.PlayerSteamIDs.Count <= index
                || panel.VivoxIDs == null || panel.VivoxIDs.Count <= index
                || panel.PomoShows == null || panel.PomoShows.Count <= index
                || panel.IsVoiceChatActive == null || panel.IsVoiceChatActive.Count <= index
                || panel.PlayerTransforms == null || panel.PlayerTransforms.Count <= index
                || panel.PlayerIDs == null || panel.PlayerIDs.Count <= index
                || panel.IDInfos == null || panel.IDInfos.Count <= index
                || panel.PlayerControllers == null || panel.PlayerControllers.Count <= index)
            {
                return false;
            }
            panel.PlayerSteamIDs.RemoveAt(index);
            panel.VivoxIDs.RemoveAt(index);
            panel.PomoShows.RemoveAt(index);
            panel.IsVoiceChatActive.RemoveAt(index);
            panel.PlayerTransforms.RemoveAt(index);
            panel.PlayerIDs.RemoveAt(index);
            panel.IDInfos.RemoveAt(index);
            panel.PlayerControllers.RemoveAt(index);
            return true;
        }
    }
}
