/*
 * Upgrades saved settings once per config file and corrects out-of-range values on every start. It
 * runs a coroutine that, every two seconds while a lobby can be identified, offers the welcome
 * overlay, the other-mod notice, pending hotkey repair notices and the two-part welcome message
 * for each lobby visit. Static reconnect-return fields let a guarded rejoin keep that visit quiet.
 * Compatibility scans of loaded plugin IDs restart the sweep and host-health loops when ownership
 * changes. The automatic sweep loop checks once a second, steps around the game's autosave, defers
 * to the vanilla cleanup, and lends Unity's run-in-background flag while it runs and then restores
 * it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using GalsaVia.QoLTweaks.Core;
using UnityEngine;
using Application = UnityEngine.Application;
using Steamworks;

namespace GalsaVia.QoLTweaks
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Migrate old release defaults only for config files that are actually upgraded. Existing files
        /// receive one compatibility migration. A missing config file is a new or fresh install and uses
        /// the current release defaults without inheriting legacy aggressive settings.
        /// </summary>
        private void ApplyOneTimeConfigMigration()
        {
            // A config file that did not exist at startup counts as a fresh install, and
            // freshInstall is ORed into several "already applied" flags so those migrations are
            // treated as done.
            bool freshInstall = !_configFileExistedAtStartup;
            // On a fresh install this flag is true whatever version string is recorded, so every
            // MigrateOldDefault call below that receives it is told the final-defaults step is
            // already done.
            bool finalDefaultsMigrationAlreadyApplied = freshInstall ||
                ConfigMigrationPolicy.HasCompletedMigration(ConfigMigrationVersion?.Value, "final-defaults-v2");
            // Each flag asks whether one named marker is present in the recorded version string;
            // when the entry itself is null, a null value is passed through the ?. operator.
            bool sweepFifteenDefaultApplied = ConfigMigrationPolicy
                .HasCompletedMigration(ConfigMigrationVersion?.Value, "sweep-15-default-v1");
            bool sweepTenSafetyApplied = ConfigMigrationPolicy
                .HasCompletedMigration(ConfigMigrationVersion?.Value, "sweep-10-safety-v2");
            bool sweepAutoOptInApplied = ConfigMigrationPolicy
                .HasCompletedMigration(ConfigMigrationVersion?.Value, "sweep-auto-opt-in-v3");
            bool sweepForty = ConfigMigrationPolicy.HasCompletedMigration(
                ConfigMigrationVersion?.Value, "sweep-40-overlap-v4");
            bool communityBanAnyClient = ConfigMigrationPolicy.HasCompletedMigration(
                ConfigMigrationVersion?.Value, "community-ban-any-client-opt-in-v1");
            bool sweepNotifyQuiet = ConfigMigrationPolicy.HasCompletedMigration(
                ConfigMigrationVersion?.Value, "sweep-notify-quiet-v5");
            bool localAuditOff = ConfigMigrationPolicy.HasCompletedMigration(
                ConfigMigrationVersion?.Value, "local-audit-off-v6");
            // Gathers whether any entry was written, so Config.Save runs once at the end and is
            // skipped entirely when nothing differs.
            var changed = false;

            // Every block below has the same shape: skip a null entry, compute a migrated value,
            // and assign only when it differs from the current one, so unchanged entries are never
            // written.
            if (EnableLocalAuditExports != null)
            {
                var migrated = LocalFileBudgetPolicy.MigrateLocalAudit(
                    EnableLocalAuditExports.Value, freshInstall || localAuditOff);
                if (migrated != EnableLocalAuditExports.Value)
                {
                    EnableLocalAuditExports.Value = migrated;
                    changed = true;
                }
            }

            if (NotifyOnSweep != null)
            {
                bool migratedNotification = SweepSettingsPolicy.MigrateSweepNotification(
                    NotifyOnSweep.Value, freshInstall || sweepNotifyQuiet);
                if (migratedNotification != NotifyOnSweep.Value)
                {
                    NotifyOnSweep.Value = migratedNotification;
                    changed = true;
                }
            }

            // Unlike the other blocks, the interval receives freshInstall and three separate
            // markers instead of one combined flag, so the policy can tell which earlier interval
            // steps this file has been through.
            if (SweepIntervalMinutes != null)
            {
                int migratedInterval = SweepSettingsPolicy.ResolveStartupIntervalMinutes(
                    SweepIntervalMinutes.Value,
                    freshInstall,
                    sweepFifteenDefaultApplied,
                    sweepTenSafetyApplied,
                    sweepForty);
                if (migratedInterval != SweepIntervalMinutes.Value)
                {
                    SweepIntervalMinutes.Value = migratedInterval;
                    changed = true;
                }
            }

            if (EnableAutoSweep != null)
            {
                // Only the recorded marker is passed here, not freshInstall, so a fresh install
                // gets the same opt-in decision as an upgraded file without the marker.
                bool migratedAutomaticCleanup = SweepSettingsPolicy.MigrateAutomaticCleanupOptIn(
                    EnableAutoSweep.Value, sweepAutoOptInApplied);
                if (migratedAutomaticCleanup != EnableAutoSweep.Value)
                {
                    EnableAutoSweep.Value = migratedAutomaticCleanup;
                    changed = true;
                }
            }

            if (ChatOutlineIntensity != null)
            {
                // The two calls are chained: the second receives the first call's result, so it
                // sees a value the first step has already migrated. Both steps use the same
                // target.
                var migrated = ConfigMigrationPolicy.MigrateOldDefaultInt(
                    ChatOutlineIntensity.Value, 50, 75, finalDefaultsMigrationAlreadyApplied);
                migrated = ConfigMigrationPolicy.MigrateOldDefaultInt(
                    migrated, 60, 75, finalDefaultsMigrationAlreadyApplied);
                if (migrated != ChatOutlineIntensity.Value)
                {
                    ChatOutlineIntensity.Value = migrated;
                    changed = true;
                }
            }

            if (ChatUiScalePercent != null)
            {
                // The clamp blocks ignore every migration marker and run on each startup, so a
                // value edited out of range by hand is pulled back the next time the game loads.
                var migrated = ChatAccessibilityScalePolicy.ClampScalePercent(ChatUiScalePercent.Value);
                if (migrated != ChatUiScalePercent.Value)
                {
                    ChatUiScalePercent.Value = migrated;
                    changed = true;
                }
            }

            if (ChatFontSizePercent != null)
            {
                var migrated = ChatFontSizePolicy.ClampFontSizePercent(ChatFontSizePercent.Value);
                if (migrated != ChatFontSizePercent.Value)
                {
                    ChatFontSizePercent.Value = migrated;
                    changed = true;
                }
            }

            if (ChatWindowHeightPercent != null)
            {
                var migrated = ChatWindowHeightPolicy.ClampHeightPercent(ChatWindowHeightPercent.Value);
                if (migrated != ChatWindowHeightPercent.Value)
                {
                    ChatWindowHeightPercent.Value = migrated;
                    changed = true;
                }
            }

            if (ChatHistoryRows != null)
            {
                var migrated = ConfigMigrationPolicy.MigrateOldDefaultInt(
                    ChatHistoryRows.Value, 100, 150, finalDefaultsMigrationAlreadyApplied);
                if (migrated != ChatHistoryRows.Value)
                {
                    ChatHistoryRows.Value = migrated;
                    changed = true;
                }
            }

            if (BlackChatOutlineColor != null)
            {
                var migrated = ConfigMigrationPolicy.MigrateOldDefaultString(
                    BlackChatOutlineColor.Value, "FFFFFF", "C0C0C0", finalDefaultsMigrationAlreadyApplied);
                // Compared case-insensitively, so a result that differs only in letter case does
                // not count as a change and is not written; the ping sound mode below uses an
                // ordinal comparison instead.
                if (!string.Equals(migrated, BlackChatOutlineColor.Value, StringComparison.OrdinalIgnoreCase))
                {
                    BlackChatOutlineColor.Value = migrated;
                    changed = true;
                }
            }

            if (Use24HourTime != null)
            {
                var migrated = ConfigMigrationPolicy.MigrateOldDefaultBool(
                    Use24HourTime.Value, true, false, finalDefaultsMigrationAlreadyApplied);
                if (migrated != Use24HourTime.Value)
                {
                    Use24HourTime.Value = migrated;
                    changed = true;
                }
            }

            if (EnableExtendedAvatarStyles != null)
            {
                var migrated = ConfigMigrationPolicy.MigrateOldDefaultBool(
                    EnableExtendedAvatarStyles.Value, false, true, finalDefaultsMigrationAlreadyApplied);
                if (migrated != EnableExtendedAvatarStyles.Value)
                {
                    EnableExtendedAvatarStyles.Value = migrated;
                    changed = true;
                }
            }

            if (EnableChalkboardPersistence != null)
            {
                var migrated = ConfigMigrationPolicy.MigrateOldDefaultBool(
                    EnableChalkboardPersistence.Value, false, true, finalDefaultsMigrationAlreadyApplied);
                if (migrated != EnableChalkboardPersistence.Value)
                {
                    EnableChalkboardPersistence.Value = migrated;
                    changed = true;
                }
            }

            if (PlayerRenderSaverRadiusMeters != null)
            {
                int migrated = PlayerRenderSaverPolicy.ClampRadiusMeters(PlayerRenderSaverRadiusMeters.Value);
                if (migrated != PlayerRenderSaverRadiusMeters.Value)
                {
                    PlayerRenderSaverRadiusMeters.Value = migrated;
                    changed = true;
                }
            }

            if (PlayerRenderSaverMaxVisiblePlayers != null)
            {
                int migrated = PlayerRenderSaverPolicy.ClampMaxVisiblePlayers(PlayerRenderSaverMaxVisiblePlayers.Value);
                if (migrated != PlayerRenderSaverMaxVisiblePlayers.Value)
                {
                    PlayerRenderSaverMaxVisiblePlayers.Value = migrated;
                    changed = true;
                }
            }

            if (MaxChatCharacters != null)
            {
                // Same two-step chain as the outline intensity; the profile and session-name
                // limits below repeat it with identical arguments.
                var migrated = ConfigMigrationPolicy.MigrateOldDefaultInt(
                    MaxChatCharacters.Value, 1500, 4000, finalDefaultsMigrationAlreadyApplied);
                migrated = ConfigMigrationPolicy.MigrateOldDefaultInt(
                    migrated, 2000, 4000, finalDefaultsMigrationAlreadyApplied);
                if (migrated != MaxChatCharacters.Value)
                {
                    MaxChatCharacters.Value = migrated;
                    changed = true;
                }
            }

            if (MaxProfileCharacters != null)
            {
                var migrated = ConfigMigrationPolicy.MigrateOldDefaultInt(
                    MaxProfileCharacters.Value, 1500, 4000, finalDefaultsMigrationAlreadyApplied);
                migrated = ConfigMigrationPolicy.MigrateOldDefaultInt(
                    migrated, 2000, 4000, finalDefaultsMigrationAlreadyApplied);
                if (migrated != MaxProfileCharacters.Value)
                {
                    MaxProfileCharacters.Value = migrated;
                    changed = true;
                }
            }

            if (MaxSessionNameCharacters != null)
            {
                var migrated = ConfigMigrationPolicy.MigrateOldDefaultInt(
                    MaxSessionNameCharacters.Value, 1500, 4000, finalDefaultsMigrationAlreadyApplied);
                migrated = ConfigMigrationPolicy.MigrateOldDefaultInt(
                    migrated, 2000, 4000, finalDefaultsMigrationAlreadyApplied);
                if (migrated != MaxSessionNameCharacters.Value)
                {
                    MaxSessionNameCharacters.Value = migrated;
                    changed = true;
                }
            }

            if (PingSoundMode != null)
            {
                var migrated = ConfigMigrationPolicy.MigrateOldDefaultString(
                    PingSoundMode.Value, "click", "ticket", finalDefaultsMigrationAlreadyApplied);
                if (!string.Equals(migrated, PingSoundMode.Value, StringComparison.Ordinal))
                {
                    PingSoundMode.Value = migrated;
                    changed = true;
                }
            }

            // The spoons decision also weighs SpoonsUpdatedUtc, and this block can only switch the
            // feature off, never on.
            if (EnableSpoons != null &&
                ConfigMigrationPolicy.ShouldDisableDefaultSpoons(EnableSpoons.Value, SpoonsUpdatedUtc?.Value, finalDefaultsMigrationAlreadyApplied))
            {
                EnableSpoons.Value = false;
                changed = true;
            }

            if (EnableCommunityBanListSync != null)
            {
                // Ban-list sync counts as already migrated on a fresh install or once its own
                // marker is recorded.
                var migrated = ConfigMigrationPolicy.MigrateOldDefaultBool(
                    EnableCommunityBanListSync.Value, true, false,
                    freshInstall || communityBanAnyClient);
                if (migrated != EnableCommunityBanListSync.Value)
                {
                    EnableCommunityBanListSync.Value = migrated;
                    changed = true;
                }
            }

            // All eight markers are recorded after the migrations run, whatever they changed, so
            // on the next startup every HasCompletedMigration check above finds its marker and
            // each compatibility step runs only once per config file.
            var recordedMigration = ConfigMigrationPolicy.RecordMigration(
                ConfigMigrationVersion?.Value, "final-defaults-v2");
            recordedMigration = ConfigMigrationPolicy.RecordMigration(
                recordedMigration, "sweep-15-default-v1");
            recordedMigration = ConfigMigrationPolicy.RecordMigration(
                recordedMigration, "sweep-10-safety-v2");
            recordedMigration = ConfigMigrationPolicy.RecordMigration(
                recordedMigration, "sweep-auto-opt-in-v3");
            recordedMigration = ConfigMigrationPolicy.RecordMigration(
                recordedMigration, "community-ban-any-client-opt-in-v1");
            recordedMigration = ConfigMigrationPolicy.RecordMigration(
                recordedMigration, "sweep-40-overlap-v4");
            recordedMigration = ConfigMigrationPolicy.RecordMigration(
                recordedMigration, "sweep-notify-quiet-v5");
            recordedMigration = ConfigMigrationPolicy.RecordMigration(
                recordedMigration, "local-audit-off-v6");
            // The version entry is written only when it exists and the rebuilt string differs
            // ordinally, so a file that already holds all markers does not trigger a save by
            // itself.
            if (ConfigMigrationVersion != null &&
                !string.Equals(ConfigMigrationVersion.Value, recordedMigration, StringComparison.Ordinal))
            {
                ConfigMigrationVersion.Value = recordedMigration;
                changed = true;
            }

            // Nothing differed, so the file on disk is left untouched.
            if (!changed) return;

            // A single save covers every entry changed above.
            Config.Save();
            Log?.LogInfo("Applied GalsaVia QoL one-time config migration for release defaults.");
        }

        /// <summary>
        /// Any earlier welcome loop is stopped before a new one starts, so at most one copy polls
        /// and mutates the per-lobby welcome state.
        /// </summary>
        private void StartWelcomeMessageLoop()
        {
            if (_welcomeMessageCoroutine != null)
            {
                StopCoroutine(_welcomeMessageCoroutine);
            }
            _welcomeMessageCoroutine = StartCoroutine(WelcomeMessageLoop());
        }

        private IEnumerator WelcomeMessageLoop()
        {
            // WaitForSecondsRealtime counts unscaled real time, so the 4-second start delay and
            // the 2-second polls still run when the game changes Time.timeScale.
            yield return new WaitForSecondsRealtime(4f);

            while (true)
            {
                // Computed once at the top of each pass. IsQuietReconnectVisit updates static
                // tracking state, and the overlay and the welcome message both reuse this one
                // answer.
                bool quietReconnectVisit = TryGetCurrentLobbyKeyForWelcomeMessage(out string quietCheckLobbyKey)
                    && IsQuietReconnectVisit(quietCheckLobbyKey);

                // Separate from the welcome "shown" flags: the overlay is offered once per distinct
                // lobby key whether or not the two-page native welcome messages were enabled.
                if (TryGetCurrentLobbyKeyForWelcomeMessage(out string overlayLobbyKey) &&
                    WelcomeRepeatPolicy.LobbyIdOf(overlayLobbyKey).Length > 0 &&
                    WelcomeOverlayPolicy.ShouldOffer(
                        EnableWelcomeOverlay?.Value ?? false, overlayLobbyKey, _welcomeOverlayOfferedVisitKey))
                {
                    // The key is recorded even when the overlay is kept hidden on a quiet
                    // reconnect, so it is not offered again later in that same visit.
                    _welcomeOverlayOfferedVisitKey = overlayLobbyKey;
                    _welcomeOverlayVisible = !quietReconnectVisit;
                }

                // The "another QoL mod loaded" heads-up: best-effort, shown once, and
                // only if a lobby is actually there; it waits for any blocking panel so it never
                // lands on top of the welcome.
                if (!_otherQolModNoticeShown &&
                    OtherQolModNoticePolicy.ShouldFire(
                        TryGetCurrentLobbyKeyForWelcomeMessage(out _), _welcomeOverlayVisible || _guideOverlayVisible, _otherQolModNoticeShown))
                {
                    // When no notice can be built, the notice is marked shown and never retried.
                    // When one is built, it is marked shown only after AddLocalNotification
                    // succeeds, so a failed post is tried again on the next pass.
                    if (!OtherQolModNoticePolicy.TryBuildNotice(
                        Chainloader.PluginInfos.Keys, out string otherQolNotice))
                    {
                        _otherQolModNoticeShown = true;
                    }
                    else if (AddLocalNotification(otherQolNotice))
                    {
                        _otherQolModNoticeShown = true;
                        ShowToast(otherQolNotice);
                    }
                }
                // Hotkey repair notices are held until a lobby key exists, so they are posted only
                // once a lobby can be identified.
                if (_pendingHotkeyRepairNotices.Count > 0 &&
                    TryGetCurrentLobbyKeyForWelcomeMessage(out _))
                {
                    FlushPendingHotkeyRepairNotices();
                }

                // The overlay, other-mod notice and hotkey notices above still run while the
                // welcome message is disabled. Disabling it clears the per-lobby state, so turning
                // it back on inside a lobby shows the welcome for that visit.
                if (EnableWelcomeMessage == null || !EnableWelcomeMessage.Value)
                {
                    ResetWelcomeMessageLobbyState();
                    yield return new WaitForSecondsRealtime(2f);
                    continue;
                }

                if (TryGetCurrentLobbyKeyForWelcomeMessage(out string lobbyKey))
                {
                    // IsSameVisit decides visit identity rather than plain string equality. A new
                    // visit clears every per-lobby flag and the voice log key, so both message
                    // parts and the voice-state log line can appear again.
                    if (!WelcomeLobbyKeyPolicy.IsSameVisit(_welcomeLobbyKey, lobbyKey))
                    {
                        _welcomeLobbyKey = lobbyKey;
                        // The key is passed through Redact before it reaches the log.
                        Log?.LogInfo("[GalsaViaVisit] new lobby visit; key=" + WelcomeLobbyKeyPolicy.Redact(lobbyKey));
                        _welcomeMessageShownForLobby = false;
                        _welcomePrimaryShownForLobby = false;
                        _welcomeContextShownForLobby = false;
                        _welcomeVoiceStateLogKey = "";
                    }

                    if (!_welcomeMessageShownForLobby)
                    {
                        // This is retried on each 2-second pass until ShowWelcomeMessageForLobby
                        // reports that both parts are done.
                        _welcomeMessageShownForLobby = ShowWelcomeMessageForLobby(quietReconnectVisit);
                    }
                }
                else
                {
                    // With no identifiable lobby the stored key becomes empty, so the next lobby
                    // entry is compared against an empty key.
                    ResetWelcomeMessageLobbyState();
                }

                yield return new WaitForSecondsRealtime(2f);
            }
        }

        /// <summary>
        /// Shared by the disabled path and the no-lobby path. It leaves the once-per-session tip
        /// flag alone, so the tip is not repeated by leaving and rejoining.
        /// </summary>
        private void ResetWelcomeMessageLobbyState()
        {
            _welcomeLobbyKey = "";
            _welcomeMessageShownForLobby = false;
            _welcomePrimaryShownForLobby = false;
            _welcomeContextShownForLobby = false;
            _welcomeVoiceStateLogKey = "";
        }

        /// <summary>
        /// Gives other code in the assembly the same visit key the welcome logic uses.
        /// </summary>
        internal static bool TryGetCurrentLobbyVisitKey(out string visitKey)
        {
            return TryGetCurrentLobbyKeyForWelcomeMessage(out visitKey);
        }

        private static bool TryGetCurrentLobbyKeyForWelcomeMessage(out string lobbyKey)
        {
            // Set to empty first, so every false return hands back an empty key.
            lobbyKey = "";
            MultiplayerManager manager = null;
            MainSceneManager sceneManager = null;
            string lobbyCode = "";
            ulong lobbyId = 0UL;

            // Exceptions from the singletons or the Steam lookup are swallowed; whatever was read
            // before the failure keeps its value and is checked below.
            try
            {
                sceneManager = MonoSingleton<MainSceneManager>.I;
                manager = MonoSingleton<MultiplayerManager>.I;

                // The lobby code is read only while LobbyStatus is true; otherwise it stays empty.
                if (manager != null && manager.LobbyStatus)
                {
                    lobbyCode = manager.LobbyCode ?? "";
                }

                // lobbyId stays 0 when no rescue lobby is found or it is CSteamID.Nil.
                if (TryGetRescueLobby(out CSteamID rescueLobby) && rescueLobby != CSteamID.Nil)
                {
                    lobbyId = rescueLobby.m_SteamID;
                }
            }
            catch
            {
            }

            // Both managers are required; a found lobby id alone does not produce a key.
            if (manager == null || sceneManager == null)
            {
                return false;
            }

            // HasVisibleLobbyForWelcome is passed as a method group, so Build decides whether the
            // visible player count is consulted at all.
            lobbyKey = WelcomeLobbyKeyPolicy.Build(
                lobbyId, sceneManager.GetInstanceID(), lobbyCode, HasVisibleLobbyForWelcome);
            // Success means only that Build produced a non-empty key.
            return lobbyKey.Length > 0;
        }

        private static bool HasVisibleLobbyForWelcome()
        {
            int? players, max;
            // Unknown counts fail the test, so a lobby whose player count cannot be read is not
            // treated as visible.
            return TryGetVisibleLobbyCounts(out players, out max) &&
                   players.HasValue && players.Value >= 1;
        }

        /// <summary>
        /// Returns true only when both the primary page and the context part are settled. A false
        /// return makes the loop call again next pass, and the two per-lobby flags stop a part that
        /// was already posted from being posted twice.
        /// </summary>
        private bool ShowWelcomeMessageForLobby(bool quietReconnectVisit)
        {
            // A rejoin through the reconnect guard shows neither the welcome page nor the tip.
            if (!WelcomeRepeatPolicy.ShouldShowWelcome(quietReconnectVisit))
            {
                // A quiet visit marks both parts done without posting anything and returns true,
                // so the loop stops retrying for this visit.
                _welcomePrimaryShownForLobby = true;
                _welcomeContextShownForLobby = true;
                return true;
            }

            // Short-circuits when the primary page is already shown. For example, if the page
            // posted on the first pass but the tip failed, the next pass tries only the tip.
            bool primaryMessageShown = _welcomePrimaryShownForLobby ||
                AddLocalNotification(NavigationCalloutPolicy.BuildPrimaryWelcomeMessage(
                    PluginVersion,
                    QolMenuKey.Value.ToString(),
                    StyleMenuKey.Value.ToString()));
            _welcomePrimaryShownForLobby = primaryMessageShown;

            bool contextMessageShown = _welcomeContextShownForLobby;
            if (!contextMessageShown)
            {
                // _welcomeTipShownThisSession is not cleared by the per-lobby reset, so a tip that
                // has been posted is not posted again for later lobbies in the same session.
                if (WelcomeRepeatPolicy.ShouldShowTip(_welcomeTipShownThisSession, quietReconnectVisit))
                {
                    string voiceGuidance = BuildVoiceWelcomeGuidance();
                    contextMessageShown = AddLocalNotification(
                        "Tip: " + voiceGuidance +
                        " The game's Pomodoro/focus timer can earn tickets and XP for focus time; " +
                        NavigationCalloutPolicy.BuildCommandBrowserHint() +
                        " Quick status: /brb, /afk, /back. " +
                        "Local Audit is off unless you turn it on; /auditlog status shows your private local logs. " +
                        "Green Steam-profile buttons verify player accounts.");
                    // Takes the result of the post, so a failed tip leaves the session flag false
                    // and is tried again on the next pass.
                    _welcomeTipShownThisSession = contextMessageShown;
                }
                else
                {
                    // When the policy declines the tip, the context part counts as done so the
                    // whole welcome can complete.
                    contextMessageShown = true;
                }
            }
            _welcomeContextShownForLobby = contextMessageShown;

            return primaryMessageShown && contextMessageShown;
        }

        /// <summary>
        /// True when this visit is the reconnect guard's rejoin coming back to its own source
        /// lobby; the welcome, the Tip and the host message then stay quiet for this visit.
        /// The decision is made once per visit key.
        /// </summary>
        internal static bool IsQuietReconnectVisit(string visitKey)
        {
            // An empty key returns false at once and leaves the tracking state untouched.
            if (string.IsNullOrEmpty(visitKey)) return false;
            string lobbyId = WelcomeRepeatPolicy.LobbyIdOf(visitKey);

            // A different visit clears the earlier decision. The else branch still stores the
            // incoming string, so the tracked key follows the latest form of a key that
            // IsSameVisit treats as the same visit.
            if (!WelcomeLobbyKeyPolicy.IsSameVisit(_quietTrackedVisitKey, visitKey))
            {
                _quietTrackedVisitKey = visitKey;
                _quietTrackedVisitDecided = false;
                _quietTrackedVisitIsReconnectReturn = false;
            }
            else
            {
                _quietTrackedVisitKey = visitKey;
            }

            // noted means a return target is pending and this is still the visit pinned when it
            // was set, meaning the pre-drop lobby. The decision then waits until a different visit
            // key appears.
            bool noted = _reconnectReturnTargetLobbyId.Length > 0 &&
                         WelcomeLobbyKeyPolicy.IsSameVisit(_reconnectReturnNotedVisitKey, visitKey);
            // The decision is made once per visit and only when the key carries a lobby id. The
            // pending target and before-drop id are consumed here, so one target affects at most
            // one later visit.
            if (!_quietTrackedVisitDecided && lobbyId.Length > 0 && !noted)
            {
                _quietTrackedVisitDecided = true;
                // Trace: in lobby A with key KA, NoteReconnectReturnTarget pins KA. While the key
                // stays KA, noted holds the decision back. After the rejoin, key KB starts a new
                // visit, noted is false, and the policy compares KB with the target and A's id.
                _quietTrackedVisitIsReconnectReturn = WelcomeRepeatPolicy.IsQuietReconnectReturn(
                    visitKey, _reconnectReturnTargetLobbyId, _reconnectReturnLobbyIdBeforeDrop);
                _reconnectReturnTargetLobbyId = "";
                _reconnectReturnLobbyIdBeforeDrop = "";
                if (_quietTrackedVisitIsReconnectReturn)
                    Log?.LogInfo("Welcome: Reconnect Guard returned you to the same lobby; the welcome, Tip and host message stay quiet this visit.");
            }
            // Every call with a lobby id refreshes this value, so NoteReconnectReturnTarget can
            // capture the lobby the player was in before the drop.
            if (lobbyId.Length > 0) _lastVisitLobbyId = lobbyId;

            return _quietTrackedVisitIsReconnectReturn;
        }

        private static void NoteReconnectReturnTarget(string targetLobbyId)
        {
            // A null target becomes empty, which later makes noted false and clears any pending
            // return.
            _reconnectReturnTargetLobbyId = (targetLobbyId ?? "").Trim();
            _reconnectReturnLobbyIdBeforeDrop = _lastVisitLobbyId;
            // Pins the current visit key so the coming re-entry is recognized as the same visit.
            _reconnectReturnNotedVisitKey = _quietTrackedVisitKey ?? "";
        }

        /// <summary>
        /// Clears all three reconnect fields, so no later visit is judged as a reconnect return.
        /// </summary>
        private static void ClearReconnectReturnTarget()
        {
            _reconnectReturnTargetLobbyId = "";
            _reconnectReturnLobbyIdBeforeDrop = "";
            _reconnectReturnNotedVisitKey = "";
        }

        private string BuildVoiceWelcomeGuidance()
        {
            // Each value stays null when its source is missing or the read throws, and a null maps
            // to fallback words below.
            bool? pushToTalk = null;
            bool? voiceChat = null;
            bool? lobbyVoiceActive = null;

            try
            {
                var settings = MonoSingleton<DataManager>.I?.SettingsData;
                if (settings != null)
                {
                    pushToTalk = settings.PushToTalk;
                    voiceChat = settings.VoiceChat;
                }

                var voiceManager = MonoSingleton<VoiceManager>.I;
                if (voiceManager != null)
                {
                    lobbyVoiceActive = !voiceManager.IsVoiceLobbyOff;
                }
            }
            catch (Exception ex)
            {
                // A failed read is only logged at debug level; the welcome still builds from
                // whatever values remain null.
                Log?.LogDebug("Welcome voice-state read deferred safely: " + ex.GetType().Name + ": " + ex.Message);
            }

            string microphoneMode = pushToTalk == true
                ? "Push to Talk"
                : pushToTalk == false ? "Voice Activation" : "not ready";
            string lobbyVoice = lobbyVoiceActive == true ? "on" : lobbyVoiceActive == false ? "off" : "starting";
            string playback = voiceChat == true ? "on" : voiceChat == false ? "off" : "unknown";
            // The log key includes the lobby key, so each distinct voice state is logged once per
            // visit; the new-visit branch empties the stored key so the state is logged again in
            // the next lobby.
            string currentVoiceStateLogKey = _welcomeLobbyKey + "|" + lobbyVoice + "|" + microphoneMode + "|" + playback;
            if (!string.Equals(_welcomeVoiceStateLogKey, currentVoiceStateLogKey, StringComparison.Ordinal))
            {
                _welcomeVoiceStateLogKey = currentVoiceStateLogKey;
                Log?.LogInfo("Welcome voice-state check: lobbyVoice=" + lobbyVoice +
                             ", micMode=" + microphoneMode +
                             ", voicePlayback=" + playback +
                             ". No microphone device name was logged.");
            }

            // The returned text comes from VoiceWelcomePolicy; the words built above are used only
            // in the log line.
            return VoiceWelcomePolicy.Build(voiceChat, lobbyVoiceActive, pushToTalk);
        }

        private void RefreshCompatibility(string source)
        {
            // Only plugin IDs registered with the Chainloader are scanned. The three config
            // entries read next have no null checks, so they must already be bound before any scan
            // runs.
            var plugins = Chainloader.PluginInfos.Keys.ToArray();
            var previous = _compatibility;
            _compatibility = PluginCompatibility.Evaluate(
                plugins,
                AutoDisableSweepWhenAndrewSweepInstalled.Value,
                AllowManualSweepWhenAndrewSweepInstalled.Value,
                AutoDisableChatTweaksWhenSimpleQoLInstalled.Value);
            Log.LogInfo($"Compatibility scan ({source}) checked {plugins.Length} loaded BepInEx plugin IDs only. Disabled, renamed, old, or backup DLL files are ignored.");
            foreach (var reason in _compatibility.Reasons) Log.LogWarning(reason);
            // This check only logs; the scan result does not use it.
            if (IsPluginLoaded("com.modauthor.ontogether.copychat"))
            {
                Log.LogWarning("Legacy CopyChat is loaded; GalsaVia Chat Copy is disabled to avoid duplicate click handlers.");
            }
            // Loops restart only when an earlier scan exists and one of the four permission flags
            // changed, so the first scan never restarts anything.
            if (previous != null && (previous.AutoSweepAllowed != _compatibility.AutoSweepAllowed ||
                previous.ManualSweepAllowed != _compatibility.ManualSweepAllowed ||
                previous.ChatTweaksAllowed != _compatibility.ChatTweaksAllowed ||
                previous.HostHealthRepairsAllowed != _compatibility.HostHealthRepairsAllowed))
            {
                Log.LogInfo($"Compatibility changed after {source}. Restarting GalsaVia-controlled maintenance loops with updated ownership.");
                RestartSweepLoop();
                RestartHostHealthLoop();
            }
        }

        /// <summary>
        /// Settings-screen overlap summary for the companion mods GalsaVia watches when
        /// they are present. Computed from the last compatibility scan, so it reflects the
        /// real running set; before the first scan it says so instead of guessing.
        /// </summary>
        internal static string GetDefensiveCompatibilitySummary()
        {
            // A missing plugin instance and a scan that has not run yet both give the
            // still-checking message.
            var c = Instance?._compatibility;
            if (c == null) return "Still checking which mods are installed. Try again in a moment.";

            var notes = new List<string>();
            if (c.HushLoaded)
                notes.Add("Hush is installed: it shares the game's ban list; GalsaVia still asks you to confirm each ban.");
            if (c.EchoLoaded)
                notes.Add("Echo is installed: it can copy names and outfits on purpose, so Clone Shield treats lookalikes as clues, not proof.");
            if (c.DesyncLoaded)
                notes.Add("Desync is installed: it handles lobby repairs, so GalsaVia Host Health just watches.");
            if (c.ChalkyLoaded)
                notes.Add("Chalky is installed: it saves the chalkboards, so GalsaVia leaves them alone.");
            if (c.FomoLoaded)
                notes.Add("Fomo is installed: it may read visible chat; assigned Helper actions travel outside chat.");
            // This note appears only when no other note was added.
            if (c.AlphaLoaded && notes.Count == 0)
                notes.Add("Alpha is installed: nothing in GalsaVia overlaps with it.");
            if (notes.Count == 0) return "No other safety mods found that overlap with GalsaVia.";
            return string.Join(" ", notes.ToArray());
        }

        private IEnumerator RefreshCompatibilityAfterLoadSettles()
        {
            // One delayed pass for mods that finish loading after GalsaVia.
            yield return new WaitForSecondsRealtime(3f);
            // The coroutine field is cleared once the pass ends, so a non-null value means the
            // delayed recheck is still pending.
            RefreshCompatibility("delayed post-load recheck");
            _compatibilityRefreshCoroutine = null;
        }

        private void RestartSweepLoop()
        {
            // The old sweep coroutine is stopped and the schedule reset in every case, so a
            // disabled or disallowed sweep leaves no timer behind.
            if (_sweepCoroutine != null)
            {
                StopCoroutine(_sweepCoroutine);
                _sweepCoroutine = null;
            }
            _sweepSchedule.Reset();
            if (EnableAutoSweep.Value && AutoSweepAllowed)
            {
                EnsureSweepBackgroundExecution();
                // The schedule starts from the current real-time clock, so the first automatic
                // sweep is timed from this restart, not from the previous one.
                _sweepSchedule.Start(UnityEngine.Time.realtimeSinceStartupAsDouble, SweepIntervalMinutes.Value);
                _sweepCoroutine = StartCoroutine(SweepLoop());
            }
            else
            {
                ReleaseSweepBackgroundExecution();
            }
        }

        private void EnsureSweepBackgroundExecution()
        {
            // A user may intentionally run the game in the background already. Never overwrite
            // that decision.
            if (_ownsSweepRunInBackgroundOverride || Application.runInBackground)
            {
                return;
            }

            // The guard above returned when the flag was true, so the value saved here is the
            // false found at this moment, which the release puts back.
            _runInBackgroundBeforeSweepOverride = Application.runInBackground;
            Application.runInBackground = true;
            _ownsSweepRunInBackgroundOverride = true;
            Log?.LogInfo("Asset Sweep enabled background-safe scheduling for its real-time timer; the prior Unity " +
                "run-in-background state will be restored when automatic Sweep stops.");
        }

        private void ReleaseSweepBackgroundExecution()
        {
            // Only an override this code set is undone, so a run-in-background choice made
            // elsewhere is left in place.
            if (!_ownsSweepRunInBackgroundOverride)
            {
                return;
            }

            var original = _runInBackgroundBeforeSweepOverride;
            _ownsSweepRunInBackgroundOverride = false;
            _runInBackgroundBeforeSweepOverride = false;
            Application.runInBackground = original;
            Log?.LogInfo($"Asset Sweep restored Unity run-in-background to {original}.");
        }

        private IEnumerator SweepLoop()
        {
            while (true)
            {
                var now = UnityEngine.Time.realtimeSinceStartupAsDouble;
                // The interval is re-read every second, so a changed setting takes effect without
                // restarting the loop.
                _sweepSchedule.ReconcileInterval(now, SweepIntervalMinutes.Value);
                var due = _sweepSchedule.IsDue(now);

                // When a due sweep falls inside the autosave window, it is retried each second.
                // For example, a period of 300 and a timer of 290 log 10s remaining; a timer past
                // the period gives 0 through Math.Max.
                if (due && TryReadAutosaveTimerSeconds(out var autosaveTimerSeconds) &&
                    AutosaveBoundaryPolicy.ShouldDefer(autosaveTimerSeconds, AutosaveBoundaryPolicy.AutosavePeriodSeconds, AutosaveBoundaryPolicy.BeforeWindowSeconds, AutosaveBoundaryPolicy.AfterWindowSeconds))
                {
                    // The deferral is logged once per run of consecutive deferrals, not every
                    // second.
                    if (!_sweepAutosaveDeferralLogged)
                    {
                        _sweepAutosaveDeferralLogged = true;
                        var remaining = Math.Max(0f, AutosaveBoundaryPolicy.AutosavePeriodSeconds - autosaveTimerSeconds);
                        Log.LogDebug($"[GalsaViaSweep] automatic sweep deferred: the game autosaves in {remaining:0}s or just did; retrying each second.");
                    }
                    yield return new WaitForSecondsRealtime(1f);
                    continue;
                }

                // Cleared on any pass that is not deferred, so the next deferral is logged again.
                _sweepAutosaveDeferralLogged = false;
                bool hasNativeState = false;
                float vanillaTimerSeconds = 0f;
                float vanillaDurationSeconds = 0f;
                bool vanillaSweepActive = false;
                // The game's own sweep state is read only when a sweep is due; otherwise the
                // decision gets false and zeros.
                if (due)
                {
                    hasNativeState = ReadNativeSweepCoordinationState(
                        out vanillaTimerSeconds,
                        out vanillaDurationSeconds,
                        out vanillaSweepActive);
                }
                // The decision also receives whether a sweep operation is already running, so the
                // gate can hold off a second run.
                var nativeDecision = NativeAssetSweepPolicy.DecideAutomaticSweep(
                    due,
                    _sweepOperationGate.IsRunning,
                    hasNativeState,
                    vanillaTimerSeconds,
                    vanillaDurationSeconds,
                    vanillaSweepActive);

                if (nativeDecision == NativeSweepCoordinationDecision.Run)
                {
                    // Any decision other than Run or SatisfiedByVanilla does nothing in this pass,
                    // and the check repeats one second later.
                    RunSweep("automatic timer", false);
                }
                else if (nativeDecision == NativeSweepCoordinationDecision.SatisfiedByVanilla)
                {
                    // A vanilla cleanup at the boundary counts as this interval's attempt, pushing
                    // the next due time forward without running GalsaVia's own sweep.
                    _sweepSchedule.MarkAutomaticAttemptFinished(now, SweepIntervalMinutes.Value);
                    Log.LogDebug("[GalsaViaSweep] pending automatic interval satisfied by the observed vanilla cleanup boundary.");
                }
                yield return new WaitForSecondsRealtime(1f);
            }
        }

        private static bool TryReadAutosaveTimerSeconds(out float seconds)
        {
            seconds = float.NaN;
            try
            {
                // The reflection lookup runs once. A missing type or field is cached as null, so
                // later calls return false without searching again.
                if (!_autosaveTimerFieldResolved)
                {
                    _autosaveTimerFieldResolved = true;
                    var dataType = AccessTools.TypeByName("DataManager");
                    _autosaveTimerField = dataType == null ? null : AccessTools.Field(dataType, "saveTimer");
                }
                // Reading is skipped unless the main scene manager exists.
                if (_autosaveTimerField == null || MonoSingleton<MainSceneManager>.I == null)
                {
                    return false;
                }

                var dataManager = MonoSingleton<DataManager>.I;
                if (dataManager == null)
                {
                    return false;
                }

                // Convert.ToSingle accepts any convertible numeric field type. A failed conversion
                // or read lands in the catch, which returns false with NaN.
                seconds = Convert.ToSingle(_autosaveTimerField.GetValue(dataManager));
                return true;
            }
            catch
            {
                seconds = float.NaN;
                return false;
            }
        }
    }
}
