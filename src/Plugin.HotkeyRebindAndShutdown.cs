/*
 * Runs the chat commands for the host welcome message and for hotkey rebinding, keeps the
 * pending-rebind state read through IsAwaitingHotkeyRebind and PendingRebindLabel, repairs hotkey
 * config at startup, and tears the plugin down on quit or destroy. Each hotkey target maps to its
 * config entry, display label and factory default through separate switch statements, so a new
 * target has to be added to each of them. Every path that changes a config entry calls Config.Save
 * afterwards. Shutdown hands PluginShutdownController two callbacks: one clears Steam lobby data
 * from a snapshot, the other stops coroutines, destroys helper objects, restores patched UI and
 * finally removes the Harmony patches.
 */
using BepInEx;
using BepInEx.Configuration;
using GalsaVia.QoLTweaks.Core;
using GalsaVia.QoLTweaks.Patches;
using HarmonyLib;
using Steamworks;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GalsaVia.QoLTweaks
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        private GalsaViaCommandResult HandleMotdCommand(GalsaViaCommandContext context)
        {
            // Tokens are rejoined with single spaces, so the stored message loses any runs of
            // whitespace that tokenizing removed, and Trim makes an all-blank argument count as
            // empty.
            string argument = string.Join(" ", context.Tokens).Trim();
            if (argument.Length == 0)
            {
                string current = LobbyMotdPolicy.Effective(HostMotd?.Value);
                // The message counts as custom only when Sanitize returns a non-empty string for
                // the stored value. Otherwise the reply adds "(default)" and leaves out the hint
                // about /motd clear.
                bool custom = LobbyAnnouncementPolicy.Sanitize(HostMotd?.Value).Length > 0;
                return GalsaViaCommandResult.HandledWithMessages(
                    "Welcome message: '" + current + "'" + (custom ? string.Empty : " (default)") +
                    ". Change it with /motd <text>" + (custom ? ", or /motd clear for the default." : "."));
            }

            // "clear" in any letter case stores an empty string, which the read branch above
            // reports as the default. Any other text is stored in its sanitized form, not as
            // typed.
            HostMotd.Value = string.Equals(argument, "clear", StringComparison.OrdinalIgnoreCase)
                ? string.Empty
                : LobbyAnnouncementPolicy.Sanitize(argument);
            // The value is saved before PublishHostCapability runs, so anything that call reads
            // from HostMotd already sees the new message.
            Config.Save();
            SteamIdModerationController.PublishHostCapability();
            // The reply is built from the stored value passed through Effective, not from the raw
            // argument, so the toast and the chat reply show exactly what was kept.
            string effective = LobbyMotdPolicy.Effective(HostMotd.Value);
            ShowToast("Welcome message saved: '" + effective + "'.");
            return GalsaViaCommandResult.HandledWithMessages(
                "Welcome message saved: '" + effective + "'. QoL players see it when they join your lobby.");
        }

        private GalsaViaCommandResult HandleWelcomeOverlayCommand(GalsaViaCommandContext context)
        {
            return GalsaViaCommandResult.HandledWithMessages(ShowWelcomeOverlayNow());
        }

        /// <summary>
        /// True from a successful BeginRebindHotkey until ClearPendingRebind nulls the entry. It
        /// depends only on the entry field.
        /// </summary>
        internal bool IsAwaitingHotkeyRebind
        {
            get { return _pendingRebindEntry != null; }
        }

        internal string PendingRebindLabel
        {
            get { return _pendingRebindLabel; }
        }

        /// <summary>
        /// Only records a capture request and returns the prompt; the key itself is not changed
        /// here. An unknown target returns an error and leaves any earlier pending request
        /// untouched. A second valid call replaces the earlier request.
        /// </summary>
        internal string BeginRebindHotkey(HotkeyBindTarget target)
        {
            ConfigEntry<KeyCode> entry = ResolveHotkeyEntry(target);
            string label = ResolveHotkeyLabel(target);
            if (entry == null)
            {
                return "Rebind: unknown hotkey target.";
            }

            _pendingRebindEntry = entry;
            _pendingRebindLabel = label;
            _pendingRebindTarget = target;
            _pendingRebindStartFrame = Time.frameCount;
            // Request age is independent of Time.timeScale, so menu pauses cannot expire the request.
            _pendingRebindRequestedAt = Time.unscaledTime;
            // Clears the activation time and the last announced rejection, so a new request does
            // not inherit either from the previous one.
            _pendingRebindActiveSince = null;
            _lastAnnouncedRebindRejection = null;
            return string.Format(
                "Press any key to bind {0} (Esc cancels; times out after {1:0} seconds).",
                label,
                HotkeyInputGatePolicy.RebindCaptureTimeoutSeconds);
        }

        /// <summary>
        /// Resets the entry, label, activation time and last rejection. Target, start frame and
        /// request time keep their values, but IsAwaitingHotkeyRebind turns false once the entry is
        /// null.
        /// </summary>
        private void ClearPendingRebind()
        {
            _pendingRebindEntry = null;
            _pendingRebindLabel = null;
            _pendingRebindActiveSince = null;
            _lastAnnouncedRebindRejection = null;
        }

        // Live check whether the user is typing in chat, a selected input field, or an IMGUI text field.
        private static bool IsAnyTextInputFocused()
        {
            if (ImGuiTextFocusTracker.IsEditing)
            {
                return true;
            }

            // Any exception from the UI lookups below is treated as "no text field focused", so
            // the check never throws to its caller.
            try
            {
                // The chat input is checked directly, even when it is not the EventSystem's
                // selected object.
                TMP_InputField managerField = MonoSingleton<UIManager>.I?.MessageInput;
                if (managerField != null && managerField.isFocused)
                {
                    return true;
                }

                GameObject selected = EventSystem.current?.currentSelectedGameObject;
                if (selected == null)
                {
                    return false;
                }

                TMP_InputField tmp = selected.GetComponent<TMP_InputField>();
                if (tmp != null && tmp.isFocused)
                {
                    return true;
                }

                // Both TextMeshPro and legacy UGUI input fields on the selected object count as
                // text input.
                InputField legacy = selected.GetComponent<InputField>();
                return legacy != null && legacy.isFocused;
            }
            catch
            {
                return false;
            }
        }

        internal string CancelRebindHotkey()
        {
            if (_pendingRebindEntry == null)
            {
                return "No rebind in progress.";
            }

            // The label is copied first because ClearPendingRebind nulls it.
            string label = _pendingRebindLabel;
            ClearPendingRebind();
            return "Cancelled rebinding " + label + ".";
        }

        /// <summary>
        /// Returns null for any value outside the four handled targets, and callers check for that
        /// null.
        /// </summary>
        private static ConfigEntry<KeyCode> ResolveHotkeyEntry(HotkeyBindTarget target)
        {
            switch (target)
            {
                case HotkeyBindTarget.QolMenu: return QolMenuKey;
                case HotkeyBindTarget.StyleMenu: return StyleMenuKey;
                case HotkeyBindTarget.NoclipFly: return NoclipFlyKey;
                case HotkeyBindTarget.ManualSweep: return ManualSweepKey;
                default: return null;
            }
        }

        private static string ResolveHotkeyLabel(HotkeyBindTarget target)
        {
            switch (target)
            {
                case HotkeyBindTarget.QolMenu: return "QoL Menu";
                case HotkeyBindTarget.StyleMenu: return "Style Helper";
                case HotkeyBindTarget.NoclipFly: return "Noclip/Fly";
                case HotkeyBindTarget.ManualSweep: return "Run Cleanup";
                default: return "Unknown";
            }
        }

        /// <summary>
        /// Lazily yields the current key name of every other target that has an entry.
        /// HandleRebindCommand passes these to the validator so the requested key can be compared
        /// against keys already in use.
        /// </summary>
        private static IEnumerable<string> GetOtherHotkeyNames(HotkeyBindTarget excluding)
        {
            foreach (HotkeyBindTarget other in (HotkeyBindTarget[])Enum.GetValues(typeof(HotkeyBindTarget)))
            {
                if (other == excluding)
                {
                    continue;
                }

                ConfigEntry<KeyCode> otherEntry = ResolveHotkeyEntry(other);
                if (otherEntry != null)
                {
                    yield return otherEntry.Value.ToString();
                }
            }
        }

        /// <summary>
        /// Matches lower-case tokens only; HandleRebindCommand lowercases the token first. On
        /// failure the out value is set to QolMenu only to satisfy the out parameter, and callers
        /// ignore it.
        /// </summary>
        private static bool TryParseHotkeyTargetToken(string token, out HotkeyBindTarget target)
        {
            switch (token)
            {
                case "qolmenu": case "menu": target = HotkeyBindTarget.QolMenu; return true;
                case "stylemenu": case "style": target = HotkeyBindTarget.StyleMenu; return true;
                case "fly": case "noclip": target = HotkeyBindTarget.NoclipFly; return true;
                case "sweep": target = HotkeyBindTarget.ManualSweep; return true;
                default: target = HotkeyBindTarget.QolMenu; return false;
            }
        }

        private static string BuildHotkeyStatusMessage()
        {
            return "Your keys: QoL menu " + QolMenuKey.Value + ", Style Helper " + StyleMenuKey.Value +
                ", Fly " + NoclipFlyKey.Value + ", Cleanup " + ManualSweepKey.Value +
                ". Change one with /rebind <name> (names: qolmenu, stylemenu, fly, sweep for Cleanup).";
        }

        /// <summary>
        /// Parses in this order: no tokens shows the status, "reset" resets all keys, then a target
        /// name, then an optional second token. For example, "/rebind fly F9" parses F9 without
        /// regard to case, requires it to be in CapturableKeyCodes, validates it against the other
        /// three keys, then stores and saves it.
        /// </summary>
        private GalsaViaCommandResult HandleRebindCommand(GalsaViaCommandContext context)
        {
            if (context.Tokens.Count == 0)
            {
                // Bare /rebind shows the current keys.
                return GalsaViaCommandResult.HandledWithMessages(BuildHotkeyStatusMessage());
            }

            string firstToken = context.Tokens[0].Trim().ToLowerInvariant();
            // "reset" is checked before target parsing, so "/rebind reset" resets all keys instead
            // of failing as an unknown target.
            if (string.Equals(firstToken, "reset", StringComparison.OrdinalIgnoreCase))
            {
                return GalsaViaCommandResult.HandledWithMessages(ResetAllHotkeysToDefaults());
            }

            HotkeyBindTarget target;
            if (!TryParseHotkeyTargetToken(firstToken, out target))
            {
                return GalsaViaCommandResult.HandledWithMessages(
                    "Rebind: use qolmenu, stylemenu, fly, sweep (Cleanup), or reset.");
            }

            if (context.Tokens.Count == 1)
            {
                return GalsaViaCommandResult.HandledWithMessages(BeginRebindHotkey(target));
            }

            string secondToken = context.Tokens[1].Trim();
            if (string.Equals(secondToken, "cancel", StringComparison.OrdinalIgnoreCase))
            {
                // Cancels whatever rebind is pending, whichever target the first token named.
                return GalsaViaCommandResult.HandledWithMessages(CancelRebindHotkey());
            }
            if (string.Equals(secondToken, "reset", StringComparison.OrdinalIgnoreCase))
            {
                return GalsaViaCommandResult.HandledWithMessages(ResetHotkeyToDefault(target));
            }

            KeyCode requested;
            // Enum.TryParse also accepts numeric strings and undefined values, so the
            // CapturableKeyCodes check is what limits the result to its set of keys.
            if (!Enum.TryParse<KeyCode>(secondToken, true, out requested) ||
                !CapturableKeyCodes.Contains(requested))
            {
                return GalsaViaCommandResult.HandledWithMessages(
                    "Rebind: \"" + secondToken + "\" isn't a recognized keyboard key name.");
            }

            string label = ResolveHotkeyLabel(target);
            string validationError;
            // Conflicts are checked by comparing KeyCode names as strings against
            // GetOtherHotkeyNames, and the error text comes from the policy.
            if (!HotkeyRebindPolicy.TryValidateCandidate(
                    requested.ToString(),
                    GetOtherHotkeyNames(target),
                    out validationError))
            {
                return GalsaViaCommandResult.HandledWithMessages("Rebind: " + validationError);
            }

            // The entry cannot be null here, because the target came from a successful token
            // parse, and each parsed target has an entry case.
            ResolveHotkeyEntry(target).Value = requested;
            Config.Save();
            return GalsaViaCommandResult.HandledWithMessages(
                string.Format("{0} is now bound to {1}.", label, requested));
        }

        /// <summary>
        /// The four defaults are distinct keys, and KeyCode.None is returned for any unhandled
        /// value.
        /// </summary>
        private static KeyCode ResolveHotkeyDefault(HotkeyBindTarget target)
        {
            switch (target)
            {
                case HotkeyBindTarget.QolMenu: return KeyCode.Home;
                case HotkeyBindTarget.StyleMenu: return KeyCode.Insert;
                case HotkeyBindTarget.NoclipFly: return KeyCode.End;
                case HotkeyBindTarget.ManualSweep: return KeyCode.F8;
                default: return KeyCode.None;
            }
        }

        /// <summary>
        /// Yields targets in the order Enum.GetValues returns them, skipping the excluded target
        /// and any target without an entry. When excluding is null, the nullable comparison never
        /// matches, so every target with an entry is included.
        /// </summary>
        private static IEnumerable<KeyValuePair<HotkeyBindTarget, HotkeyBinding>> EnumerateHotkeyBindings(
            HotkeyBindTarget? excluding = null)
        {
            foreach (HotkeyBindTarget target in (HotkeyBindTarget[])Enum.GetValues(typeof(HotkeyBindTarget)))
            {
                ConfigEntry<KeyCode> entry = ResolveHotkeyEntry(target);
                if (target == excluding || entry == null)
                {
                    continue;
                }
                yield return new KeyValuePair<HotkeyBindTarget, HotkeyBinding>(
                    target,
                    new HotkeyBinding(ResolveHotkeyLabel(target), entry.Value.ToString(), ResolveHotkeyDefault(target).ToString()));
            }
        }

        private static HotkeyBinding[] BuildHotkeyBindings(HotkeyBindTarget? excluding = null)
        {
            // Drops the target keys and keeps only the bindings, in the same order.
            return EnumerateHotkeyBindings(excluding).Select(pair => pair.Value).ToArray();
        }

        /// <summary>
        /// Assigns FinalKeys[i] to targets[i], so it depends on Repair returning final keys in the
        /// same order as the bindings it was given.
        /// </summary>
        private void ApplyStartupHotkeyRepair()
        {
            // The enumeration runs once and is materialized, so the target list and the binding
            // list come from the same pass and stay index-aligned.
            List<KeyValuePair<HotkeyBindTarget, HotkeyBinding>> current = EnumerateHotkeyBindings().ToList();
            List<HotkeyBindTarget> targets = current.Select(pair => pair.Key).ToList();
            HotkeyRepairResult repair = HotkeyConfigRepairPolicy.Repair(current.Select(pair => pair.Value).ToList());
            // When nothing changed, the config is neither written nor saved, and no notices are
            // queued.
            if (!repair.Changed)
            {
                return;
            }

            for (int i = 0; i < targets.Count; i++)
            {
                KeyCode parsed;
                // A final key name that does not parse as a KeyCode leaves that entry's current
                // value in place.
                if (Enum.TryParse<KeyCode>(repair.FinalKeys[i], true, out parsed))
                {
                    ResolveHotkeyEntry(targets[i]).Value = parsed;
                }
            }
            Config.Save();
            // Each repair message is logged right away and also queued as a player notification,
            // to be delivered later by FlushPendingHotkeyRepairNotices.
            foreach (string message in repair.Messages)
            {
                Log?.LogWarning("Hotkey repair: " + message);
                _pendingHotkeyRepairNotices.Add("GalsaVia hotkeys: " + message);
            }
        }

        /// <summary>
        /// Delivers queued notices in order and stops at the first one AddLocalNotification
        /// refuses. That notice and the rest stay queued for a later call.
        /// </summary>
        private void FlushPendingHotkeyRepairNotices()
        {
            while (_pendingHotkeyRepairNotices.Count > 0 && AddLocalNotification(_pendingHotkeyRepairNotices[0]))
            {
                _pendingHotkeyRepairNotices.RemoveAt(0);
            }
        }

        private string ResetHotkeyToDefault(HotkeyBindTarget target)
        {
            ConfigEntry<KeyCode> entry = ResolveHotkeyEntry(target);
            string label = ResolveHotkeyLabel(target);
            if (entry == null)
            {
                return "Rebind: unknown hotkey target.";
            }

            KeyCode factoryDefault = ResolveHotkeyDefault(target);
            // Only the other targets' bindings are searched. For example, if Noclip/Fly currently
            // uses Home, resetting QoL Menu is refused, and the reply names whatever holder
            // FindHolder returned.
            string holder = HotkeyConfigRepairPolicy.FindHolder(
                factoryDefault.ToString(), BuildHotkeyBindings(excluding: target));
            if (holder != null)
            {
                // Refuse when another hotkey already holds the default key, and name it.
                return string.Format(
                    "Can't reset {0} to {1}: {2} already uses {3}. Rebind {4} first, or pick another key with /rebind.",
                    label, factoryDefault, holder, factoryDefault, holder);
            }

            entry.Value = factoryDefault;
            Config.Save();
            return string.Format("{0} reset to its default, {1}.", label, factoryDefault);
        }

        /// <summary>
        /// Sets all four keys without conflict checks. The defaults are four distinct keys, so the
        /// result has no clashes. The reply text repeats the defaults and must be kept in step with
        /// ResolveHotkeyDefault.
        /// </summary>
        internal string ResetAllHotkeysToDefaults()
        {
            foreach (HotkeyBindTarget target in (HotkeyBindTarget[])Enum.GetValues(typeof(HotkeyBindTarget)))
            {
                ConfigEntry<KeyCode> entry = ResolveHotkeyEntry(target);
                if (entry != null)
                {
                    entry.Value = ResolveHotkeyDefault(target);
                }
            }
            Config.Save();
            return "All GalsaVia keys are back to their defaults: QoL menu Home, Style Helper Insert, Fly End, Cleanup F8.";
        }

        /// <summary>
        /// Both Unity callbacks go through the same shutdown path, tagged with different trigger
        /// strings.
        /// </summary>
        private void OnApplicationQuit()
        {
            BeginPluginShutdown("application-quit");
        }

        private void OnDestroy()
        {
            BeginPluginShutdown("destroy");
        }

        private void BeginPluginShutdown(string trigger)
        {
            PluginShutdownController.Begin(
                trigger,
                RunSteamShutdownCleanup,
                RunLocalShutdownCleanup);
        }

        /// <summary>
        /// Every clear step receives the same snapshot, so the steps work from its recorded Steam
        /// readiness, ownership and lobby rather than from live Steam state.
        /// </summary>
        private void RunSteamShutdownCleanup(SteamRuntimeSnapshot snapshot)
        {
            ClearRescueReceiverCapability(snapshot);
            SteamIdModerationController.ClearHostCapabilityForShutdown(snapshot);
            PlayerRoleLabelController.ClearPublishedStateForShutdown(snapshot);
            ClearHostHealthPresenceForShutdown(snapshot);
        }

        private static void ClearHostHealthPresenceForShutdown(SteamRuntimeSnapshot snapshot)
        {
            // Skips the clear unless Steam was ready, the local user owned the lobby and a lobby
            // id was recorded. Steam only lets the lobby owner set lobby data.
            if (snapshot == null || !snapshot.SteamWasReady ||
                !snapshot.LocalWasOwner || snapshot.Lobby == CSteamID.Nil)
            {
                return;
            }

            try
            {
                // Both heartbeat keys are overwritten with empty strings; neither key is deleted.
                SteamMatchmaking.SetLobbyData(snapshot.Lobby, "galsavia_qol_heartbeat", string.Empty);
                SteamMatchmaking.SetLobbyData(snapshot.Lobby, "heartbeat", string.Empty);
            }
            catch
            {
                // Best-effort clear while the process is already exiting.
            }
        }

        private void RunLocalShutdownCleanup()
        {
            // The session summary and the clean-close marker are recorded before any coroutine or
            // helper object is torn down.
            SessionSummaryController.OnShutdown("quit");
            SessionRunMarkerController.MarkCleanClose();

            if (_rescueReceiverCapabilityCoroutine != null)
            {
                StopCoroutine(_rescueReceiverCapabilityCoroutine);
                _rescueReceiverCapabilityCoroutine = null;
            }

            if (_sweepCoroutine != null)
            {
                StopCoroutine(_sweepCoroutine);
                _sweepCoroutine = null;
            }

            _sweepSchedule.Reset();
            if (_activeSweepOperationCoroutine != null)
            {
                StopCoroutine(_activeSweepOperationCoroutine);
                _activeSweepOperationCoroutine = null;
                // Stopping a sweep operation midway is paired with completing the gate's active
                // sequence, so the gate does not stay held by a coroutine that no longer runs.
                _sweepOperationGate.Complete(_sweepOperationGate.ActiveSequence);
            }
            ReleaseSweepBackgroundExecution();

            if (_compatibilityRefreshCoroutine != null)
            {
                StopCoroutine(_compatibilityRefreshCoroutine);
                _compatibilityRefreshCoroutine = null;
            }

            if (_managedReconnectCoroutine != null) { StopCoroutine(_managedReconnectCoroutine); _managedReconnectCoroutine = null; }
            if (_replacementLobbyDiscoveryCoroutine != null) { StopCoroutine(_replacementLobbyDiscoveryCoroutine); _replacementLobbyDiscoveryCoroutine = null; }
            if (_cleanMenuReconnectCoroutine != null) { StopCoroutine(_cleanMenuReconnectCoroutine); _cleanMenuReconnectCoroutine = null; }
            // These reconnect flags are reset together with their coroutines, so neither is left
            // set once its coroutine has been stopped.
            _reconnectMenuFallbackInProgress = false;
            _cleanMenuReconnectActive = false;
            if (_hostHealthCoroutine != null) { StopCoroutine(_hostHealthCoroutine); _hostHealthCoroutine = null; }
            if (_communityBanListCoroutine != null) { StopCoroutine(_communityBanListCoroutine); _communityBanListCoroutine = null; }
            if (_reconnectAnnouncementCoroutine != null) { StopCoroutine(_reconnectAnnouncementCoroutine); _reconnectAnnouncementCoroutine = null; }
            if (_welcomeMessageCoroutine != null) { StopCoroutine(_welcomeMessageCoroutine); _welcomeMessageCoroutine = null; }
            // Each helper object is destroyed and its field nulled, so the null checks skip it on
            // any later pass.
            if (_mentionPingControllerObject != null)
            {
                UnityEngine.Object.Destroy(_mentionPingControllerObject);
                _mentionPingControllerObject = null;
            }
            if (_commandTypeaheadControllerObject != null)
            {
                UnityEngine.Object.Destroy(_commandTypeaheadControllerObject);
                _commandTypeaheadControllerObject = null;
            }
            if (_chatReadabilityControllerObject != null)
            {
                UnityEngine.Object.Destroy(_chatReadabilityControllerObject);
                _chatReadabilityControllerObject = null;
            }
            if (_cloneShieldControllerObject != null)
            {
                UnityEngine.Object.Destroy(_cloneShieldControllerObject);
                _cloneShieldControllerObject = null;
            }
            if (_playerRenderSaverControllerObject != null)
            {
                UnityEngine.Object.Destroy(_playerRenderSaverControllerObject);
                _playerRenderSaverControllerObject = null;
            }
            if (_performanceOverlayControllerObject != null)
            {
                UnityEngine.Object.Destroy(_performanceOverlayControllerObject);
                _performanceOverlayControllerObject = null;
            }
            if (_sessionAuditControllerObject != null)
            {
                UnityEngine.Object.Destroy(_sessionAuditControllerObject);
                _sessionAuditControllerObject = null;
            }
            if (_sessionRunMarkerControllerObject != null)
            {
                UnityEngine.Object.Destroy(_sessionRunMarkerControllerObject);
                _sessionRunMarkerControllerObject = null;
            }

            PlayerRenderSaverController.RestoreAll();
            SelfMovementPatch.CleanupRuntimeState();
            // Noclip/fly is switched off and saved, so the next launch starts with it disabled.
            if (EnableNoclipFly != null && EnableNoclipFly.Value)
            {
                EnableNoclipFly.Value = false;
                Config.Save();
            }

            // These restores run while the Harmony patches are still applied. UnpatchAll comes
            // last among the teardown calls, and Instance is cleared only after it.
            HostVisibilityProtocolPatch.RestoreAll();
            PlayerRoleLabelController.RestoreAll();
            PlayerIdentityRoleHighlightController.ClearAll();
            PlayerPanelSurfaceController.ClearAll();
            IdentityResyncController.Reset();
            MiniMapPlayerLabelPatch.ClearAll();

            // Both plugin windows are destroyed through their GameObjects, so their components go
            // too.
            if (_styleHelperWindow != null)
            {
                UnityEngine.Object.Destroy(_styleHelperWindow.gameObject);
                _styleHelperWindow = null;
            }
            if (_qolMenuWindow != null)
            {
                UnityEngine.Object.Destroy(_qolMenuWindow.gameObject);
                _qolMenuWindow = null;
            }

            // Cached textures and manager references are released, and the chat scale, font size
            // and window height are restored, all while the patches are still in place.
            GalsaViaUiTheme.ReleaseRuntimeTextures();
            NativeManagerCache.Clear();
            ChatReadabilityPatch.RestoreChatAccessibilityScale();
            ChatReadabilityPatch.RestoreChatFontSize();
            ChatReadabilityPatch.RestoreChatWindowHeight();
            // UnpatchAll with this instance's Id removes only the patches applied under that Id.
            _harmony.UnpatchAll(_harmony.Id);
            Log?.LogInfo(PluginName + " unloaded and Harmony patches removed.");
            // Instance is cleared last, so every teardown call above can still reach the plugin
            // through it.
            Instance = null;
        }
    }
}
