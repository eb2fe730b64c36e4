/*
 * Holds the Plugin's QoL menu actions and chat command handlers. Helper objects are created
 * lazily: each starter checks a field, builds a GameObject, adds the component and marks it
 * DontDestroyOnLoad, so repeated calls create at most one instance that survives scene loads. Menu
 * actions return a player-facing sentence for the menu to show. Chat handlers read the first one
 * or two tokens of a GalsaViaCommandContext and wrap the same kind of sentence in
 * GalsaViaCommandResult.HandledWithMessages. Setting changes follow a fixed order: write the
 * ConfigEntry value, call Config.Save, then ask ChatReadabilityPatch or a controller to apply the
 * change.
 */
using BepInEx;
using BepInEx.Configuration;
using GalsaVia.QoLTweaks.Core;
using GalsaVia.QoLTweaks.Patches;
using HarmonyLib;
using PurrNet;
using PurrNet.Logging;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GalsaVia.QoLTweaks
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Static entry point, so it cannot assume the plugin instance exists; with no Instance it
        /// returns silently. The report window lives on the QoL menu's GameObject, so the menu is
        /// started first when it is missing.
        /// </summary>
        internal static void OpenGalsaViaReport()
        {
            if (Instance == null)
            {
                return;
            }

            if (Instance._qolMenuWindow == null)
            {
                // Starting the menu also creates _galsaViaReportWindow, so the null check below
                // normally passes once this has run.
                Instance.StartQolMenuWindow();
            }

            // Still guarded because StartQolMenuWindow can return early, and a destroyed component
            // compares equal to null under Unity's overloaded equality, so the window may be
            // absent even after the start call.
            if (Instance._galsaViaReportWindow != null)
            {
                Instance._galsaViaReportWindow.Open();
            }
        }

        internal static void CloseGalsaViaReport()
        {
            // Unlike CloseGalsaViaReportWindowOnly, this does not touch the window directly; it
            // defers to the tab patch's RestoreNativeDefault.
            GalsaViaReportTabPatch.RestoreNativeDefault();
        }

        /// <summary>
        /// Closes only the report component and does nothing more; use CloseGalsaViaReport when the
        /// tab patch's own restore path is wanted.
        /// </summary>
        internal static void CloseGalsaViaReportWindowOnly()
        {
            if (Instance != null && Instance._galsaViaReportWindow != null)
            {
                Instance._galsaViaReportWindow.CloseReport();
            }
        }
        /// <summary>
        /// The retired check comes first, so while PlayerRenderSaverPolicy.Retired is true no
        /// controller object is ever created. The field guard then keeps repeated calls from making
        /// a second controller.
        /// </summary>
        private void StartPlayerRenderSaverController()
        {
            if (PlayerRenderSaverPolicy.Retired)
            {
                return;
            }

            if (_playerRenderSaverControllerObject != null)
            {
                return;
            }

            _playerRenderSaverControllerObject = new GameObject("GalsaVia_PlayerRenderSaverController");
            _playerRenderSaverControllerObject.AddComponent<PlayerRenderSaverController>();
            // Without DontDestroyOnLoad the controller would be destroyed on the next scene
            // change. The field would then read as null and a fresh controller would be built.
            UnityEngine.Object.DontDestroyOnLoad(_playerRenderSaverControllerObject);
        }

        /// <summary>
        /// Same lazy pattern as the other starters, but the field stores the component rather than
        /// its GameObject. ToggleStyleUiFromQolMenu can therefore call it directly.
        /// </summary>
        private void StartStyleHelperWindow()
        {
            if (_styleHelperWindow != null)
            {
                return;
            }

            var go = new GameObject("GalsaVia_StyleHelperWindow");
            _styleHelperWindow = go.AddComponent<StyleHelperWindow>();
            UnityEngine.Object.DontDestroyOnLoad(go);
        }

        /// <summary>
        /// QolMenuWindow and GalsaViaReportWindow are added to one GameObject. They are created and
        /// destroyed together, so the single guard on _qolMenuWindow covers both fields.
        /// </summary>
        private void StartQolMenuWindow()
        {
            if (_qolMenuWindow != null)
            {
                return;
            }

            var go = new GameObject("GalsaVia_QolMenuWindow");
            _qolMenuWindow = go.AddComponent<QolMenuWindow>();
            _galsaViaReportWindow = go.AddComponent<GalsaViaReportWindow>();
            UnityEngine.Object.DontDestroyOnLoad(go);
        }

        /// <summary>
        /// Refuses while EnableStyleUi is off, even when a window already exists. Otherwise it
        /// creates the window on first use and flips its visibility.
        /// </summary>
        internal string ToggleStyleUiFromQolMenu()
        {
            if (!EnableStyleUi.Value)
            {
                return "Style Helper is turned off. Turn it on in the QoL menu Toggles.";
            }

            if (_styleHelperWindow == null)
            {
                StartStyleHelperWindow();
            }

            // Rechecked after the start attempt so that a missing or destroyed component yields
            // the generic notice instead of a NullReferenceException.
            if (_styleHelperWindow == null)
            {
                return Plugin.SomethingWentWrongNotice;
            }

            _styleHelperWindow.ToggleVisible();
            // IsVisible is read after ToggleVisible, so the message describes the new state: a
            // hidden window produces "Style Helper opened."
            return _styleHelperWindow.IsVisible ? "Style Helper opened." : "Style Helper closed.";
        }

        /// <summary>
        /// The outcome of RunSweep is passed straight to DescribeManualSweep, which turns it into
        /// the menu message.
        /// </summary>
        internal string RunManualSweepFromQolMenu()
        {
            bool ranManually = RunSweep("QoL menu", true);
            return DescribeManualSweep(ranManually);
        }

        internal string RunHostHealthFromQolMenu()
        {
            return RunHostHealthCheck("QoL menu");
        }

        /// <summary>
        /// Two outputs: the long form goes to the BepInEx log, and the short player summary goes to
        /// local chat. AddLocalNotification returning false means chat could not take the message,
        /// and the menu tells the player how to retry.
        /// </summary>
        internal string RunQolStatusFromQolMenu()
        {
            LogDetailedQolStatus();
            if (!AddLocalNotification(BuildQolStatusMessage()))
            {
                return "QoL status could not reach local chat yet; join a lobby or use /qol status after chat loads.";
            }

            return "QoL status was sent to your local chat.";
        }

        private void StartPerformanceOverlayController()
        {
            if (_performanceOverlayControllerObject != null)
            {
                return;
            }

            _performanceOverlayControllerObject = new GameObject("GalsaVia_PublicPerformanceOverlay");
            // HideAndDontSave hides the object from the hierarchy and keeps it out of scene saves.
            // The component is added only after the object is marked persistent.
            _performanceOverlayControllerObject.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(_performanceOverlayControllerObject);
            _performanceOverlayControllerObject.AddComponent<PerformanceOverlayController>();
        }

        internal void RunSweepRestartFromMenu()
        {
            RestartSweepLoop();
        }

        /// <summary>
        /// Applies a new interval without resetting the elapsed time. It does nothing when
        /// automatic sweeps are disabled or not allowed. When no sweep coroutine is running there
        /// is nothing to adjust, so a full restart starts one.
        /// </summary>
        internal void ReconcileSweepScheduleFromMenu()
        {
            if (!EnableAutoSweep.Value || !AutoSweepAllowed)
            {
                return;
            }

            if (_sweepCoroutine == null)
            {
                RestartSweepLoop();
                return;
            }

            // realtimeSinceStartupAsDouble is not affected by Time.timeScale, so pausing or slow
            // motion does not stretch the schedule.
            double nowSeconds = Time.realtimeSinceStartupAsDouble;
            _sweepSchedule.ReconcileInterval(nowSeconds, SweepIntervalMinutes.Value);
            // Clamped to zero for the log: if the reconciled deadline is already past, for example
            // due at 1000 s with now at 1030 s, the message says 0 seconds rather than -30.
            double dueInSeconds = Math.Max(
                0.0d,
                _sweepSchedule.DueSeconds - nowSeconds);

            Log?.LogInfo(
                string.Format(
                    "Asset Sweep interval reconciled to {0} minutes without restarting elapsed time; next automatic deadline in {1:0} seconds.",
                    _sweepSchedule.ConfiguredIntervalMinutes,
                    dueInSeconds));
        }

        internal void RestartHostHealthFromMenu()
        {
            RestartHostHealthLoop();
        }

        internal void SaveConfigFromQolMenu()
        {
            Config.Save();
        }

        /// <summary>
        /// Looks for the local player's transform on the TextChannelManager singleton. It prefers
        /// MainPlayer and falls back to MainMovementController's transform when MainPlayer is null.
        /// </summary>
        internal string SaveSelfPositionFromQolMenu()
        {
            TextChannelManager channelManager = NetworkSingleton<TextChannelManager>.I;
            Transform playerTransform = channelManager != null ? channelManager.MainPlayer : null;
            if (playerTransform == null)
            {
                playerTransform = channelManager != null && channelManager.MainMovementController != null
                    ? channelManager.MainMovementController.transform
                    : null;
            }

            // A transform that exists but is inactive in the hierarchy counts as not ready, so no
            // position is saved from it.
            if (playerTransform == null || !playerTransform.gameObject.activeInHierarchy)
            {
                return "Self movement: your player position is not ready yet.";
            }

            // The position is stored as the string from FormatPosition, the same format
            // TryParsePosition reads back when teleporting. Saving right away keeps it across
            // sessions.
            string savedPosition = SelfMovementPolicy.FormatPosition(playerTransform.position);
            SelfSavedPosition.Value = savedPosition;
            Config.Save();
            return "Self movement: saved your current position " + savedPosition + ".";
        }

        /// <summary>
        /// Does not move the player itself; the parsed position is queued for SelfMovementPatch. A
        /// null config entry passes null to TryParsePosition, which leads to the "no saved
        /// position" reply.
        /// </summary>
        internal string TeleportSelfToSavedFromQolMenu()
        {
            Vector3 savedPosition;
            if (!SelfMovementPolicy.TryParsePosition(SelfSavedPosition == null ? null : SelfSavedPosition.Value, out savedPosition))
            {
                return "Self movement: no saved position yet. Use Save Pos first.";
            }

            SelfMovementPatch.QueueTeleport(savedPosition);
            return "Self movement: queued teleport to your saved position " + SelfMovementPolicy.FormatPosition(savedPosition) + ".";
        }

        /// <summary>
        /// Flips the saved flag. On every toggle, in either direction, it stops OptInRescuePatch
        /// and resets SelfMovementPatch's vertical velocity before saving. The reply then depends
        /// on the new value.
        /// </summary>
        internal string ToggleNoclipFlyFromQolMenu()
        {
            if (EnableNoclipFly == null)
            {
                return "Self movement: noclip/fly is not ready yet.";
            }

            EnableNoclipFly.Value = !EnableNoclipFly.Value;
            OptInRescuePatch.Stop();
            SelfMovementPatch.ResetVerticalVelocity();
            Config.Save();

            if (!EnableNoclipFly.Value)
            {
                return "Self movement: noclip/fly off. Vanilla collision and movement resumed.";
            }

            return "Self movement: noclip/fly on. WASD moves, Space/E rises, Ctrl/Q lowers, Shift boosts, and Alt gives precision control.";
        }

        /// <summary>
        /// Maps kind to a config entry and its range: speed and jump allow 0.25 to 5, gravity
        /// allows 0.1 to 5. Example: kind "speed" with "7" is clamped and saved as 5, giving "speed
        /// saved at 5x"; kind "gravity" with "0.05" becomes 0.1.
        /// </summary>
        internal string SaveSelfMovementMultiplierFromQolMenu(string kind, string rawValue)
        {
            ConfigEntry<float> entry;
            float minimum;
            float maximum;
            string label;
            // A null kind becomes an empty string and falls to the default branch. Matching
            // ignores case and surrounding spaces.
            switch ((kind ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "speed":
                    entry = SelfSpeedMultiplier;
                    minimum = 0.25f;
                    maximum = 5f;
                    label = "speed";
                    break;
                case "jump":
                    entry = SelfJumpMultiplier;
                    minimum = 0.25f;
                    maximum = 5f;
                    label = "jump";
                    break;
                case "gravity":
                    entry = SelfGravityMultiplier;
                    minimum = 0.1f;
                    maximum = 5f;
                    label = "gravity";
                    break;
                default:
                    return "Self movement: unknown multiplier.";
            }

            string cleaned = (rawValue ?? string.Empty).Trim();
            // The three reset words map to "1", which then follows the normal parse-and-clamp
            // path, so a reset stores exactly 1.
            if (string.Equals(cleaned, "reset", StringComparison.OrdinalIgnoreCase)
                || string.Equals(cleaned, "default", StringComparison.OrdinalIgnoreCase)
                || string.Equals(cleaned, "vanilla", StringComparison.OrdinalIgnoreCase))
            {
                cleaned = "1";
            }

            float value;
            // Parsing uses the invariant culture, so "1.5" works in any locale. NumberStyles.Float
            // has no thousands separator, so "1,5" fails and the range hint is returned. A null
            // entry gets the same hint.
            if (entry == null || !float.TryParse(cleaned, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value))
            {
                return string.Format("Self movement: {0} needs a multiplier from {1:0.##} to {2:0.##}, or reset.", label, minimum, maximum);
            }

            // Out-of-range numbers are clamped rather than rejected. The reply below reads
            // entry.Value, so it shows the stored, clamped number.
            entry.Value = Mathf.Clamp(value, minimum, maximum);
            Config.Save();
            return string.Format("Self movement: {0} saved at {1:0.##}x.", label, entry.Value);
        }

        /// <summary>
        /// Writes all four values, clears SelfMovementPatch's runtime state, and only then saves.
        /// </summary>
        internal string ResetSelfMovementFromQolMenu()
        {
            EnableNoclipFly.Value = false;
            SelfSpeedMultiplier.Value = 1f;
            SelfJumpMultiplier.Value = 1f;
            SelfGravityMultiplier.Value = 1f;
            SelfMovementPatch.CleanupRuntimeState();
            Config.Save();
            return "Self movement reset: noclip/fly off; speed, jump, and gravity are back to 1x vanilla.";
        }

        /// <summary>
        /// Handles the self-movement chat command. The first token picks the action and defaults to
        /// status when absent. Every path returns a handled result, including unknown actions,
        /// which get the usage line.
        /// </summary>
        private GalsaViaCommandResult HandleSelfMovementCommand(GalsaViaCommandContext context)
        {
            string action = context.Tokens.Count > 0 ? context.Tokens[0].Trim().ToLowerInvariant() : "status";
            if (action == "status" || action == "?")
            {
                // Status reports the Locked multipliers and ShouldApplyNoclipFly, not the raw
                // config entries. A blank or missing saved position prints "none".
                return GalsaViaCommandResult.HandledWithMessages(new[]
                {
                    string.Format(
                        "Self movement: fly={0}, speed={1:0.##}x, jump={2:0.##}x, gravity={3:0.##}x, saved={4}.",
                        FormatToggleState(ShouldApplyNoclipFly),
                        LockedSelfSpeedMultiplier,
                        LockedSelfJumpMultiplier,
                        LockedSelfGravityMultiplier,
                        string.IsNullOrWhiteSpace(SelfSavedPosition == null ? null : SelfSavedPosition.Value) ? "none" : SelfSavedPosition.Value)
                });
            }

            // save, teleport and reset reuse the menu methods, so chat and menu produce identical
            // replies and side effects.
            if (action == "save" || action == "savepos")
            {
                return GalsaViaCommandResult.HandledWithMessages(new[] { SaveSelfPositionFromQolMenu() });
            }

            if (action == "teleport" || action == "tp" || action == "saved")
            {
                return GalsaViaCommandResult.HandledWithMessages(new[] { TeleportSelfToSavedFromQolMenu() });
            }

            if (action == "reset")
            {
                return GalsaViaCommandResult.HandledWithMessages(new[] { ResetSelfMovementFromQolMenu() });
            }

            if (action == "fly" || action == "noclip")
            {
                // The second token is optional; with none, the request is "toggle".
                string request = context.Tokens.Count > 1 ? context.Tokens[1].Trim().ToLowerInvariant() : "toggle";
                if (request == "status" || request == "?")
                {
                    return GalsaViaCommandResult.HandledWithMessages(new[] { "Self movement fly: " + FormatToggleState(ShouldApplyNoclipFly) + "." });
                }

                // The current fly state is passed in so the parser can resolve words such as
                // toggle. A null result means the word was not recognised.
                bool? desired = ParseToggleRequestWithCurrent(request, ShouldApplyNoclipFly);
                if (!desired.HasValue)
                {
                    return GalsaViaCommandResult.HandledWithMessages(new[] { "Self movement fly: use on, off, toggle, or status." });
                }

                // ToggleNoclipFlyFromQolMenu only flips, so it is called only when the desired
                // state differs. Example: "fly on" while fly already applies just reports "on" and
                // saves nothing.
                return GalsaViaCommandResult.HandledWithMessages(new[]
                {
                    desired.Value == ShouldApplyNoclipFly
                        ? "Self movement fly: " + FormatToggleState(ShouldApplyNoclipFly) + "."
                        : ToggleNoclipFlyFromQolMenu()
                });
            }

            // The action word is passed as the kind. A missing value becomes an empty string,
            // which fails to parse and returns the range hint.
            if (action == "speed" || action == "jump" || action == "gravity")
            {
                string value = context.Tokens.Count > 1 ? context.Tokens[1] : string.Empty;
                return GalsaViaCommandResult.HandledWithMessages(new[] { SaveSelfMovementMultiplierFromQolMenu(action, value) });
            }

            return GalsaViaCommandResult.HandledWithMessages(new[]
            {
                "Self movement: use status, save, teleport, fly [on|off], speed <0.25-5>, jump <0.25-5>, gravity <0.1-5>, or reset."
            });
        }

        /// <summary>
        /// Automatic cleanup counts as on only when it is both enabled and allowed. The menu key's
        /// text goes into the summary so players know how to reopen the menu.
        /// </summary>
        private static string BuildQolStatusMessage()
        {
            return QolStatusTextPolicy.BuildPlayerSummary(
                NativeAssetSweepOwnership,
                EnableAutoSweep.Value && AutoSweepAllowed,
                ManualSweepAllowed,
                QolMenuKey.Value.ToString());
        }

        private static void LogDetailedQolStatus()
        {
            Log?.LogInfo("QoL detailed status: " + BuildDetailedQolStatusMessage());
        }

        /// <summary>
        /// One format string with placeholders {0} to {43}, filled by 44 arguments in index order.
        /// A new field must be appended with the next index, or the later indices renumbered. A
        /// placeholder beyond the argument count makes string.Format throw.
        /// </summary>
        private static string BuildDetailedQolStatusMessage()
        {
            return string.Format(
                "GalsaVia QoL: AutomaticCleanup={0}, ManualCleanup={1}, HostHealth={2}, LeaveNotices={3}, Welcome={4}, Timestamps={5}({6}), ChatReadability={7}, ChatBackdrop={8}, ChatOutline={9}%, ChatUIScale={10}%, ChatFont={11}%, ChatWindowHeight={12}%, ChatRows={13}, OutlineColors=#{14}/#{15}, BlackNamesOutline={16}, BetterMove={17}, UnlimitedConsumables={18}, FocusAnywhere={19}, PlayerPanel={20}, SelfFly={21}, SelfMove={22:0.##}x/{23:0.##}x/{24:0.##}x, ReconnectGuard={25}, ReconnectMessage={26}, PingMentions={27}, PingSound={28}, CloneShield={29}, RenderSaver={30}({31}m/max{32}, hidden={33}), ChatCopy={34}, ChatLinks={35}, LocalAudit={36}, Spoons={37}, StyleUI={38}, AvatarSlots4-9={39}, Chalkboards={40}, MiniMapIDClick={41}, MiniMapFriends={42}, QoLMenu={43} or /qolmenu, LongerText=always on.",
                FormatToggleState(EnableAutoSweep.Value && AutoSweepAllowed),
                FormatToggleState(ManualSweepAllowed),
                FormatToggleState(EnableHostHealthMonitor.Value),
                FormatToggleState(ShouldApplyLeaveNotifications),
                FormatToggleState(EnableWelcomeMessage.Value),
                FormatToggleState(ShouldApplyChatTimestamps),
                Use24HourTime.Value ? "24-hour" : "12-hour AM/PM",
                FormatToggleState(ShouldApplyChatReadability),
                FormatToggleState(ShouldApplyPersistentChatBackdrop),
                LockedChatOutlineIntensityPercent,
                LockedChatUiScalePercent,
                LockedChatFontSizePercent,
                LockedChatWindowHeightPercent,
                LockedChatHistoryRows,
                LockedChatOutlineColorHex,
                LockedBlackChatOutlineColorHex,
                FormatToggleState(ShouldApplyBlackNamesOutline),
                FormatToggleState(ShouldApplyBetterMove),
                FormatToggleState(ShouldApplyUnlimitedConsumables),
                FormatToggleState(EnableFocusAnywhere.Value),
                FormatToggleState(EnableEnhancedPlayerPanel.Value),
                FormatToggleState(ShouldApplyNoclipFly),
                LockedSelfSpeedMultiplier,
                LockedSelfJumpMultiplier,
                LockedSelfGravityMultiplier,
                FormatToggleState(EnableReconnectGuard.Value),
                FormatToggleState(EnableReconnectAnnouncement.Value),
                FormatToggleState(EnablePingMentions.Value),
                FormatToggleState(EnablePingSound.Value),
                FormatToggleState(ShouldApplyCloneShield),
                FormatToggleState(ShouldApplyPlayerRenderSaver),
                LockedPlayerRenderSaverRadiusMeters,
                LockedPlayerRenderSaverMaxVisiblePlayers,
                PlayerRenderSaverController.LastHiddenRemotePlayers,
                FormatToggleState(ShouldApplyChatCopy),
                FormatToggleState(ShouldApplyChatUrlLinks),
                FormatToggleState(EnableLocalAuditExports?.Value == true),
                FormatToggleState(ShouldApplySpoons),
                FormatToggleState(EnableStyleUi.Value),
                FormatToggleState(EnableExtendedAvatarStyles?.Value == true),
                FormatToggleState(ChalkboardPersistenceController.Available),
                FormatToggleState(EnableMiniMapPlayerLabels.Value),
                FormatToggleState(ShouldApplyMiniMapFriendColors),
                QolMenuKey.Value);
        }

        /// <summary>
        /// Handles the chat outline command. Any token other than status must be an integer, with
        /// trailing % signs stripped, so "80%" reads as 80. The clamped value is stored, and
        /// RefreshVisibleChat re-styles the chat at once instead of queuing a refresh.
        /// </summary>
        private GalsaViaCommandResult HandleChatOutlineCommand(GalsaViaCommandContext context)
        {
            string action = context.Tokens.Count > 0 ? context.Tokens[0].Trim().ToLowerInvariant() : "status";
            if (action == "status" || action == "?")
            {
                return GalsaViaCommandResult.HandledWithMessages(new[]
                {
                    string.Format("Chat Outline: {0}%.", LockedChatOutlineIntensityPercent)
                });
            }

            int requestedPercent;
            if (!int.TryParse(action.TrimEnd('%'), out requestedPercent))
            {
                return GalsaViaCommandResult.HandledWithMessages(new[] { "Chat Outline: use a number from 25 to 100, or status." });
            }

            int clampedPercent = ChatReadabilityStylePolicy.ClampOutlineIntensityPercent(requestedPercent);
            ChatOutlineIntensity.Value = clampedPercent;
            Config.Save();
            ChatReadabilityPatch.RefreshVisibleChat();
            return GalsaViaCommandResult.HandledWithMessages(new[] { string.Format("Chat Outline: {0}%.", clampedPercent) });
        }

        /// <summary>
        /// Handles the chat scale command. Case is kept on the token, and status is compared
        /// ignoring case. Which forms are accepted is decided entirely by TryParseScaleToken, and
        /// its percent is stored without further clamping here.
        /// </summary>
        private GalsaViaCommandResult HandleChatScaleCommand(GalsaViaCommandContext context)
        {
            string action = context.Tokens.Count > 0 ? context.Tokens[0].Trim() : "status";
            if (string.Equals(action, "status", StringComparison.OrdinalIgnoreCase) || action == "?")
            {
                return GalsaViaCommandResult.HandledWithMessages(new[]
                {
                    string.Format("Chat UI Scale (whole panel): {0}%.", LockedChatUiScalePercent)
                });
            }

            int requestedPercent;
            if (!ChatAccessibilityScalePolicy.TryParseScaleToken(action, out requestedPercent))
            {
                return GalsaViaCommandResult.HandledWithMessages(new[]
                {
                    "Chat UI Scale grows the whole panel/input/backdrop/text. Use 75-200, decimal scale like 1.25, reset, or status. Use /chatfont for message text only."
                });
            }

            ChatUiScalePercent.Value = requestedPercent;
            Config.Save();
            ChatReadabilityPatch.RequestRefreshSoon();
            return GalsaViaCommandResult.HandledWithMessages(new[]
            {
                string.Format("Chat UI Scale (whole panel): {0}%.", requestedPercent)
            });
        }

        /// <summary>
        /// Handles the chat font command. Toggle goes to the default when the current size is above
        /// the default and to the enabled size otherwise. Example: above default drops to default;
        /// at or below default jumps to the enabled size.
        /// </summary>
        private GalsaViaCommandResult HandleChatFontCommand(GalsaViaCommandContext context)
        {
            string action = context.Tokens.Count > 0 ? context.Tokens[0].Trim() : "status";
            if (string.Equals(action, "status", StringComparison.OrdinalIgnoreCase) || action == "?")
            {
                return GalsaViaCommandResult.HandledWithMessages(new[]
                {
                    string.Format("Chat Font (message text only): {0}%.", LockedChatFontSizePercent)
                });
            }

            if (string.Equals(action, "toggle", StringComparison.OrdinalIgnoreCase))
            {
                int toggledPercent = LockedChatFontSizePercent > ChatFontSizePolicy.DefaultFontSizePercent ? ChatFontSizePolicy.DefaultFontSizePercent : ChatFontSizePolicy.EnabledFontSizePercent;
                ChatFontSizePercent.Value = toggledPercent;
                Config.Save();
                ChatReadabilityPatch.RequestRefreshSoon();
                return GalsaViaCommandResult.HandledWithMessages(new[]
                {
                    string.Format("Chat Font (message text only): {0}%.", toggledPercent)
                });
            }

            // Other words and numbers go to TryParseFontSizeToken. A failed parse leaves the
            // setting unchanged and returns usage text.
            int requestedPercent;
            if (!ChatFontSizePolicy.TryParseFontSizeToken(action, out requestedPercent))
            {
                return GalsaViaCommandResult.HandledWithMessages(new[]
                {
                    "Chat Font changes message text only. Use on/off/toggle, 75-200, decimal size like 1.25, reset, or status. Use /chatscale for the whole panel."
                });
            }

            ChatFontSizePercent.Value = requestedPercent;
            Config.Save();
            ChatReadabilityPatch.RequestRefreshSoon();
            return GalsaViaCommandResult.HandledWithMessages(new[]
            {
                string.Format("Chat Font (message text only): {0}%.", requestedPercent)
            });
        }

        /// <summary>
        /// Handles the chat height command, mirroring the font command but using
        /// ChatWindowHeightPolicy's default, enabled size and parser. Toggle from any height above
        /// the default returns to the default.
        /// </summary>
        private GalsaViaCommandResult HandleChatHeightCommand(GalsaViaCommandContext context)
        {
            string action = context.Tokens.Count > 0 ? context.Tokens[0].Trim() : "status";
            if (string.Equals(action, "status", StringComparison.OrdinalIgnoreCase) || action == "?")
            {
                return GalsaViaCommandResult.HandledWithMessages(new[]
                {
                    string.Format("Chat Window Height (vertical log space): {0}%.", LockedChatWindowHeightPercent)
                });
            }

            if (string.Equals(action, "toggle", StringComparison.OrdinalIgnoreCase))
            {
                int toggledPercent = LockedChatWindowHeightPercent > ChatWindowHeightPolicy.DefaultHeightPercent ? ChatWindowHeightPolicy.DefaultHeightPercent : ChatWindowHeightPolicy.EnabledHeightPercent;
                ChatWindowHeightPercent.Value = toggledPercent;
                Config.Save();
                ChatReadabilityPatch.RequestRefreshSoon();
                return GalsaViaCommandResult.HandledWithMessages(new[]
                {
                    string.Format("Chat Window Height (vertical log space): {0}%.", toggledPercent)
                });
            }

            int requestedPercent;
            if (!ChatWindowHeightPolicy.TryParseHeightToken(action, out requestedPercent))
            {
                return GalsaViaCommandResult.HandledWithMessages(new[]
                {
                    "Chat Window Height adds vertical log space only. Use on/off/toggle, 100-200, decimal size like 1.5, reset, or status."
                });
            }

            ChatWindowHeightPercent.Value = requestedPercent;
            Config.Save();
            ChatReadabilityPatch.RequestRefreshSoon();
            return GalsaViaCommandResult.HandledWithMessages(new[]
            {
                string.Format("Chat Window Height (vertical log space): {0}%.", requestedPercent)
            });
        }

        /// <summary>
        /// Handles the chat history command. Unlike the other chat settings, no refresh is
        /// requested, so the new row count takes effect wherever ChatHistoryRows is next read. The
        /// 150 and 25-250 in these replies are literals, not read from ChatHistoryLimitPolicy, so
        /// they must change together with the policy.
        /// </summary>
        private GalsaViaCommandResult HandleChatHistoryCommand(GalsaViaCommandContext context)
        {
            string value = context.Tokens.Count > 0 ? context.Tokens[0].Trim() : "status";
            if (string.Equals(value, "status", StringComparison.OrdinalIgnoreCase) || value == "?")
            {
                return GalsaViaCommandResult.HandledWithMessages(new[]
                {
                    string.Format("Chat Rows: {0}. Default 150; range 25-250. Higher vanilla/other-mod limits remain untouched.", LockedChatHistoryRows)
                });
            }

            if (string.Equals(value, "reset", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "default", StringComparison.OrdinalIgnoreCase))
            {
                ChatHistoryRows.Value = ChatHistoryLimitPolicy.DefaultRows;
                Config.Save();
                return GalsaViaCommandResult.HandledWithMessages(new[]
                {
                    "Chat Rows: reset to 150 (balanced default)."
                });
            }

            int requestedRows;
            if (!int.TryParse(value, out requestedRows))
            {
                return GalsaViaCommandResult.HandledWithMessages(new[] { "Chat Rows: use 25-250, reset, or status." });
            }

            // Out-of-range counts are clamped by ClampRows and the clamped number is echoed back.
            int clampedRows = ChatHistoryLimitPolicy.ClampRows(requestedRows);
            ChatHistoryRows.Value = clampedRows;
            Config.Save();
            return GalsaViaCommandResult.HandledWithMessages(new[]
            {
                string.Format("Chat Rows: {0}. Larger histories cost more UI memory/work in busy lobbies.", clampedRows)
            });
        }

        /// <summary>
        /// Ignores all tokens; any use of the command resets the chat UI.
        /// </summary>
        private GalsaViaCommandResult HandleChatVanillaCommand(GalsaViaCommandContext context)
        {
            ResetChatUiToVanilla();
            return GalsaViaCommandResult.HandledWithMessages(new[]
            {
                "Chat UI reset: whole-panel scale=100%, message font=100%, window height=100%."
            });
        }

        internal string ResetChatUiToVanillaFromMenu()
        {
            ResetChatUiToVanilla();
            return "Chat UI reset to vanilla whole-panel scale, message font size, and window height.";
        }

        /// <summary>
        /// Each entry is null-checked before writing 100. After saving, the three Restore calls
        /// run, and the final RequestRefreshSoon queues a redraw of the restored layout.
        /// </summary>
        private void ResetChatUiToVanilla()
        {
            if (ChatUiScalePercent != null)
            {
                ChatUiScalePercent.Value = 100;
            }

            if (ChatFontSizePercent != null)
            {
                ChatFontSizePercent.Value = 100;
            }

            if (ChatWindowHeightPercent != null)
            {
                ChatWindowHeightPercent.Value = 100;
            }

            Config.Save();
            ChatReadabilityPatch.RestoreChatWindowHeight();
            ChatReadabilityPatch.RestoreChatAccessibilityScale();
            ChatReadabilityPatch.RestoreChatFontSize();
            ChatReadabilityPatch.RequestRefreshSoon();
        }

        /// <summary>
        /// Handles the render saver command. While the feature is retired every subcommand,
        /// including status, returns the retired notice and changes nothing.
        /// </summary>
        private GalsaViaCommandResult HandlePlayerRenderSaverCommand(GalsaViaCommandContext context)
        {
            if (PlayerRenderSaverPolicy.Retired)
            {
                return GalsaViaCommandResult.HandledWithMessages(new[]
                {
                    "Player Render Saver is retired for now: it caused visual glitches. Nothing is hidden; every player draws normally."
                });
            }

            string action = context.Tokens.Count > 0 ? context.Tokens[0].Trim().ToLowerInvariant() : "status";
            if (action == "status" || action == "?")
            {
                return GalsaViaCommandResult.HandledWithMessages(new[] { BuildPlayerRenderSaverStatus() });
            }

            // Reset restores 45 metres and 32 players. If the saver does not apply afterwards,
            // hidden renderers are restored at once.
            if (action == "reset")
            {
                PlayerRenderSaverRadiusMeters.Value = 45;
                PlayerRenderSaverMaxVisiblePlayers.Value = 32;
                Config.Save();
                if (!ShouldApplyPlayerRenderSaver)
                {
                    PlayerRenderSaverController.RestoreAll();
                }
                return GalsaViaCommandResult.HandledWithMessages(new[] { BuildPlayerRenderSaverStatus() });
            }

            if (action == "radius")
            {
                int requestedRadius;
                // A trailing lowercase m is stripped, so "45m" works; the value is then clamped by
                // ClampRadiusMeters.
                if (context.Tokens.Count < 2 || !int.TryParse(context.Tokens[1].Trim().TrimEnd('m'), out requestedRadius))
                {
                    return GalsaViaCommandResult.HandledWithMessages(new[] { "Player Render Saver radius: use /playersaver radius 45, range 10-250 meters." });
                }

                PlayerRenderSaverRadiusMeters.Value = PlayerRenderSaverPolicy.ClampRadiusMeters(requestedRadius);
                Config.Save();
                return GalsaViaCommandResult.HandledWithMessages(new[] { BuildPlayerRenderSaverStatus() });
            }

            if (action == "max" || action == "maxvisible")
            {
                int requestedMaxVisible;
                if (context.Tokens.Count < 2 || !int.TryParse(context.Tokens[1].Trim(), out requestedMaxVisible))
                {
                    return GalsaViaCommandResult.HandledWithMessages(new[] { "Player Render Saver max visible: use /playersaver max 32, range 1-128 closest players." });
                }

                PlayerRenderSaverMaxVisiblePlayers.Value = PlayerRenderSaverPolicy.ClampMaxVisiblePlayers(requestedMaxVisible);
                Config.Save();
                return GalsaViaCommandResult.HandledWithMessages(new[] { BuildPlayerRenderSaverStatus() });
            }

            // Any other word is read as a toggle request against the saved enable flag.
            // Unrecognised words return the usage list.
            bool? desired = ParseToggleRequestWithCurrent(action, EnablePlayerRenderSaver.Value);
            if (!desired.HasValue)
            {
                return GalsaViaCommandResult.HandledWithMessages(new[] { "Player Render Saver: use on, off, toggle, status, reset, radius 45, or max 32." });
            }

            EnablePlayerRenderSaver.Value = desired.Value;
            Config.Save();
            // Turning the saver off restores every hidden renderer immediately rather than waiting
            // for the controller's next pass.
            if (!EnablePlayerRenderSaver.Value)
            {
                PlayerRenderSaverController.RestoreAll();
                return GalsaViaCommandResult.HandledWithMessages(new[] { "Player Render Saver: off. Restored all hidden player renderers." });
            }
            return GalsaViaCommandResult.HandledWithMessages(new[] { BuildPlayerRenderSaverStatus() });
        }

        /// <summary>
        /// Handles the chalkboard save command. The name is required and the board index is
        /// optional; a missing index is passed as an empty string and interpreted by
        /// ChalkboardPersistenceController.Save.
        /// </summary>
        private GalsaViaCommandResult HandleChalkSaveCommand(GalsaViaCommandContext context)
        {
            if (context.Tokens.Count < 1)
            {
                return GalsaViaCommandResult.HandledWithMessages(new[] { "Chalkboard save: use /chalksave name [board index]." });
            }

            string indexText = context.Tokens.Count > 1 ? context.Tokens[1] : string.Empty;
            return GalsaViaCommandResult.HandledWithMessages(new[] { ChalkboardPersistenceController.Save(context.Tokens[0], indexText) });
        }

        /// <summary>
        /// Handles the chalkboard load command. Both name and index are required before
        /// ChalkboardPersistenceController.Load is called; with fewer tokens the player is told to
        /// list boards first.
        /// </summary>
        private GalsaViaCommandResult HandleChalkLoadCommand(GalsaViaCommandContext context)
        {
            if (context.Tokens.Count < 2)
            {
                return GalsaViaCommandResult.HandledWithMessages(new[] { "Chalkboard restore: first run /chalk boards, then use /chalkload name <exact board index 0-2>." });
            }

            return GalsaViaCommandResult.HandledWithMessages(new[] { ChalkboardPersistenceController.Load(context.Tokens[0], context.Tokens[1]) });
        }
    }
}
