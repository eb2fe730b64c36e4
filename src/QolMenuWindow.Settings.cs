/*
 * Draws the settings parts of the QoL menu with Unity's immediate-mode GUI (general, hotkeys,
 * chat, ping, text limits, lobby welcome message, and the credits/other tab), and saves what the
 * user types. Most rows go through DrawTextSetting with a save callback. Each save parses the
 * row's text buffer, clamps the value through a policy class, writes the config entry, and
 * persists it with Plugin.Instance.SaveConfigFromQolMenu. It then writes the clamped value back
 * into the buffer and reports the result through _message and MarkSaved or MarkDraft. Hotkey
 * rebinding is started, cancelled and reset through the plugin instance, and its waiting state
 * blocks the other hotkey buttons. DrawSettingsSection sets the shared _textSettingLabelWidth
 * before drawing a section's rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using GalsaVia.QoLTweaks.Core;
using GalsaVia.QoLTweaks.Features;
using GalsaVia.QoLTweaks.Patches;
using UnityEngine;

namespace GalsaVia.QoLTweaks
{
    internal sealed partial class QolMenuWindow : MonoBehaviour
    {
        /// <summary>
        /// Each row takes its editable text buffer by ref, a save callback, and a lambda that turns
        /// a default or stored value into text.
        /// </summary>
        private void DrawGeneralSettings()
        {
            DrawTextSetting("Automatic cleanup interval (minutes)", ref _sweepIntervalText, "Save 5-180", SaveSweepInterval, () => ConfigDefaults.SweepIntervalMinutes.ToString("0"));
            DrawTextSetting("Reconnect wait before rejoining (seconds)", ref _reconnectRejoinHoldText, "Save 10-120", SaveReconnectRejoinHold, () => ConfigDefaults.RejoinHoldSeconds.ToString("0"));
            // The "0.#" format with invariant culture keeps a dot separator on every locale, so
            // 2.5 shows as "2.5" and 3 shows as "3".
            DrawTextSetting("Toast reading time (seconds)", ref _toastHoldText, "Save 2-15", SaveToastHold, () => Plugin.LockedToastHoldSeconds.ToString("0.#", CultureInfo.InvariantCulture));
            // 0 = "Auto"; any other number is an explicit override.
            DrawTextSetting("Toast size", ref _toastScaleText, "Save Auto/75-200", SaveToastScale, () => (Plugin.ToastScalePercent?.Value ?? 0) != 0 ? Plugin.ToastScalePercent.Value.ToString() : "Auto");
            GUILayout.Label("Menu size is display-aware. Use Auto, or choose 75-200%. This does not change chat size.", _smallStyle);
            // 0 = "Auto".
            DrawTextSetting("GalsaVia menu scale", ref _menuUiScaleText, "Save Auto/75-200", SaveMenuUiScale, () => Plugin.MenuUiScalePercent?.Value != 0 ? Plugin.MenuUiScalePercent.Value.ToString() : "Auto");
        }

        /// <summary>
        /// Wraps the self-movement tools in the shared section frame, which also sizes text-row
        /// labels from the given width.
        /// </summary>
        private void DrawSelfMovementSection(float width)
        {
            DrawSettingsSection("Self movement", "Optional self-only movement and rescue-from-a-glitch controls.", DrawSelfMovementTools, width);
        }

        private void DrawHotkeysSection(float width)
        {
            DrawSettingsSection("Hotkeys", "Rebind any hotkey right here. No config file editing needed.", DrawHotkeySettings, width);
        }

        /// <summary>
        /// Builds the hotkey list. Every rebind button is disabled while the plugin is waiting for
        /// a key press.
        /// </summary>
        private void DrawHotkeySettings()
        {
            // Read once per draw, so every row and the reset button below see the same waiting
            // state during this pass.
            bool awaiting = Plugin.Instance != null && Plugin.Instance.IsAwaitingHotkeyRebind;
            if (awaiting)
            {
                GUILayout.Label("Press any key to bind " + Plugin.Instance.PendingRebindLabel + " (Esc cancels)...", _smallStyle);
                // Only offered while waiting. The plugin returns the status text that is shown and
                // recorded.
                if (GUILayout.Button(new GUIContent("Cancel Rebind", "Stop listening without changing this hotkey."), _buttonStyle, GUILayout.Height(30f)))
                {
                    _message = Plugin.Instance.CancelRebindHotkey();
                    MarkAction(_message);
                }
                GUILayout.Space(6f);
            }

            // Each row pairs a display label with its config entry and the bind target the plugin
            // uses when listening for a key.
            DrawHotkeyRow("QoL Menu", Plugin.QolMenuKey, Plugin.HotkeyBindTarget.QolMenu, awaiting);
            DrawHotkeyRow("Style Helper", Plugin.StyleMenuKey, Plugin.HotkeyBindTarget.StyleMenu, awaiting);
            DrawHotkeyRow("Noclip / Fly", Plugin.NoclipFlyKey, Plugin.HotkeyBindTarget.NoclipFly, awaiting);
            DrawHotkeyRow("Run Cleanup", Plugin.ManualSweepKey, Plugin.HotkeyBindTarget.ManualSweep, awaiting);
            DrawFlyRotateButtonRow();
            DrawTextSetting("Fly Alt precision (% of fly speed)", ref _flyPrecisionText, "Save 5-50", SaveFlyPrecision, () => ConfigDefaults.FlyPrecisionPercent.ToString());
            GUILayout.Space(4f);
            // The Button call comes first in the condition, so the button is always drawn and the
            // layout stays the same between passes. A click is then ignored while waiting for a
            // key or when the plugin instance is missing.
            if (GUILayout.Button(new GUIContent("Reset All Hotkeys to Defaults", "QoL Menu=Home, Style Helper=Insert, Noclip/Fly=End, Run Cleanup=F8."), _buttonStyle, GUILayout.Height(30f)) &&
                !awaiting &&
                Plugin.Instance != null)
            {
                // The plugin performs the reset and returns a status message, which is stored and
                // marked as the last action.
                _message = Plugin.Instance.ResetAllHotkeysToDefaults();
                MarkAction(_message);
            }
        }

        // Mouse-button picker for fly camera rotation. Click cycles to the next button;
        // saved with the other settings.
        private void DrawFlyRotateButtonRow()
        {
            // Returns before BeginHorizontal, so a missing config entry never leaves an unclosed
            // layout group.
            if (Plugin.FlyRotateButton == null) return;
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("Fly camera rotate", "Hold this mouse button while flying to turn the camera. Click to cycle: Middle Mouse, Mouse 4, Mouse 5, Right Mouse."), _labelStyle, GUILayout.Width(190f));
            string current = FlyCameraPolicy.FriendlyRotateButtonName(Plugin.FlyRotateButton.Value);
            if (GUILayout.Button(new GUIContent("Change (" + current + ")", "Hold this mouse button while flying to turn the camera. Click to cycle: Middle Mouse, Mouse 4, Mouse 5, Right Mouse."), _buttonStyle, GUILayout.Height(30f)))
            {
                // One click advances to the next button and saves at once. There is no separate
                // Save step for this row.
                Plugin.FlyRotateButton.Value = FlyCameraPolicy.NextRotateButton(Plugin.FlyRotateButton.Value);
                Plugin.Instance?.SaveConfigFromQolMenu();
                string now = FlyCameraPolicy.FriendlyRotateButtonName(Plugin.FlyRotateButton.Value);
                _message = "Fly camera rotate: " + now + ".";
                Plugin.Instance?.ShowToast("Fly camera rotate: " + now);
                MarkSavedQuiet("Fly camera rotate saved: " + now + ".");
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Formats with at most two decimals and a dot separator: 1.5 gives "1.5", 3 gives "3",
        /// 0.333 gives "0.33".
        /// </summary>
        private static string FormatAidNumber(float value)
        {
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Parses with invariant culture, so "0.5" is accepted and "0,5" fails. On failure the
        /// config is left untouched and the row is marked as an unsaved draft. A number outside the
        /// range is not rejected. It is clamped by FishingAidPolicy, and the buffer is rewritten
        /// with the stored value.
        /// </summary>
        private void SaveFishingAidReaction()
        {
            float value;
            if (!float.TryParse(_fishingAidReactionText, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                _message = "Fishing Aid bite reaction must be a number from 0.1 to 1.5 seconds.";
                MarkDraft("Fix Fishing Aid bite reaction to a number from 0.1 to 1.5.");
                return;
            }

            // Only the clamped value reaches the config and the text field, so the field always
            // shows what was actually saved.
            float clamped = FishingAidPolicy.ClampReactionSeconds(value);
            Plugin.FishingAidReactionSeconds.Value = clamped;
            Plugin.Instance?.SaveConfigFromQolMenu();
            _fishingAidReactionText = FormatAidNumber(clamped);
            _message = "Fishing Aid bite reaction saved: " + _fishingAidReactionText + " seconds.";
            MarkSaved("Fishing Aid bite reaction saved.");
        }

        /// <summary>
        /// Same parse, clamp, store and write-back flow as the bite reaction, using the release
        /// clamp.
        /// </summary>
        private void SaveFishingAidRelease()
        {
            float value;
            if (!float.TryParse(_fishingAidReleaseText, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                _message = "Fishing Aid auto release must be a number from 0.2 to 5 seconds.";
                MarkDraft("Fix Fishing Aid auto release to a number from 0.2 to 5.");
                return;
            }

            float clamped = FishingAidPolicy.ClampReleaseSeconds(value);
            Plugin.FishingAidReleaseSeconds.Value = clamped;
            Plugin.Instance?.SaveConfigFromQolMenu();
            _fishingAidReleaseText = FormatAidNumber(clamped);
            _message = "Fishing Aid auto release saved: " + _fishingAidReleaseText + " seconds after a catch.";
            MarkSaved("Fishing Aid auto release saved.");
        }

        /// <summary>
        /// Same flow for the last-round click rate. The value is parsed as a float, so fractional
        /// rates such as 7.5 are kept.
        /// </summary>
        private void SaveFishingAidClicks()
        {
            float value;
            if (!float.TryParse(_fishingAidClicksText, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                _message = "Fishing Aid last-round speed must be a number from 3 to 15 clicks per second.";
                MarkDraft("Fix Fishing Aid last-round speed to a number from 3 to 15.");
                return;
            }

            float clamped = FishingAidPolicy.ClampClicksPerSecond(value);
            Plugin.FishingAidClicksPerSecond.Value = clamped;
            Plugin.Instance?.SaveConfigFromQolMenu();
            _fishingAidClicksText = FormatAidNumber(clamped);
            _message = "Fishing Aid last-round speed saved: " + _fishingAidClicksText + " clicks per second.";
            MarkSaved("Fishing Aid last-round speed saved.");
        }

        // Multi-line because the welcome message is a free-text sentence, not a single word.
        private void DrawMotdSettings()
        {
            string current = _hostMotdText ?? string.Empty;
            // The maxLength of 160 stops typing past the limit that the counter label below
            // reports.
            string edited = GUILayout.TextArea(current, 160, _textFieldStyle, GUILayout.ExpandWidth(true), GUILayout.MinHeight(64f));
            // An ordinal comparison means the row is marked as a draft only when the text really
            // changed, not on every GUI pass.
            if (!string.Equals(edited, current, StringComparison.Ordinal))
            {
                _hostMotdText = edited;
                MarkDraft("Lobby welcome message changed. Press Save or Undo.");
            }

            GUILayout.BeginHorizontal();
            GUILayout.Label((_hostMotdText ?? string.Empty).Length + "/160 characters. Empty uses \"Welcome to my lobby!\".", _smallStyle, GUILayout.ExpandWidth(true));
            if (GUILayout.Button(new GUIContent("Save", "Save and publish this welcome message to lobbies you host."), _buttonStyle, GUILayout.Width(112f), GUILayout.Height(28f)))
            {
                // Stores the value that was saved before this Save, so Undo goes back one save. A
                // second Save replaces the remembered value with the first save's result.
                _settingUndoValues["Lobby welcome message (MOTD)"] = Plugin.HostMotd?.Value ?? string.Empty;
                SaveHostMotd();
            }

            if (GUILayout.Button(new GUIContent("Undo", "Restore the message from before your last Save, or discard an unsaved edit."), _buttonStyle, GUILayout.Width(80f), GUILayout.Height(28f)))
            {
                // With a remembered value, Undo restores it and saves it again while
                // _suppressSaveToast is set. The finally block clears the flag even if the save
                // throws. Removing the key makes a second Undo fall through to the discard branch.
                const string key = "Lobby welcome message (MOTD)";
                string previous;
                if (_settingUndoValues.TryGetValue(key, out previous))
                {
                    _hostMotdText = previous;
                    _suppressSaveToast = true;
                    try { SaveHostMotd(); }
                    finally { _suppressSaveToast = false; }
                    _settingUndoValues.Remove(key);
                }
                else
                {
                    // With nothing remembered, Undo only drops the unsaved edit by reloading the
                    // stored config text, and nothing is published.
                    _hostMotdText = Plugin.HostMotd?.Value ?? string.Empty;
                    MarkSaved("Unsaved welcome message edit discarded.");
                }
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Returns without effect when the config entry is missing. Otherwise it stores sanitized
        /// text, persists it, and publishes it to lobbies you host.
        /// </summary>
        private void SaveHostMotd()
        {
            if (Plugin.HostMotd == null)
            {
                return;
            }

            Plugin.HostMotd.Value = LobbyAnnouncementPolicy.Sanitize(_hostMotdText);
            Plugin.Instance?.SaveConfigFromQolMenu();
            // Publish right away so the saved message is visible immediately.
            SteamIdModerationController.PublishHostCapability();
            // Reloads the buffer from the sanitized stored value, so the field shows exactly what
            // was saved, not the raw input.
            _hostMotdText = Plugin.HostMotd.Value;
            // The message and toast report the text from LobbyMotdPolicy.Effective rather than the
            // raw stored string.
            string effective = LobbyMotdPolicy.Effective(Plugin.HostMotd.Value);
            _message = "Welcome message saved: \"" + effective + "\". QoL players see it when they join your lobby.";
            Plugin.Instance?.ShowToast("Welcome message saved: " + effective);
            MarkSavedQuiet("Welcome message saved.");
        }

        /// <summary>
        /// Uses int.TryParse, so "12.5" or an empty field is treated as invalid and marks a draft.
        /// Valid integers are clamped by FlyCameraPolicy before being stored and echoed back into
        /// the field.
        /// </summary>
        private void SaveFlyPrecision()
        {
            int value;
            if (!int.TryParse(_flyPrecisionText, out value))
            {
                _message = "Fly Alt precision must be a number from 5 to 50.";
                MarkDraft("Fix Fly Alt precision to a number from 5 to 50.");
                return;
            }
            int clamped = FlyCameraPolicy.ClampPrecisionPercent(value);
            Plugin.FlyPrecisionPercent.Value = clamped;
            Plugin.Instance?.SaveConfigFromQolMenu();
            _flyPrecisionText = clamped.ToString();
            _message = "Fly Alt precision saved: " + clamped + "% of fly speed.";
            MarkSaved("Fly Alt precision saved.");
        }

        /// <summary>
        /// A null entry shows as an empty key name, for example "Rebind ()". As with the reset
        /// button, the button is drawn before the waiting and instance checks so the layout stays
        /// stable.
        /// </summary>
        private void DrawHotkeyRow(string label, ConfigEntry<KeyCode> keyEntry, Plugin.HotkeyBindTarget target, bool awaiting)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent(label, "Current hotkey: " + keyEntry?.Value), _labelStyle, GUILayout.Width(190f));
            if (GUILayout.Button(new GUIContent("Rebind (" + keyEntry?.Value + ")", "Click, then press any key to set this hotkey. Esc cancels."), _buttonStyle, GUILayout.Height(30f)) &&
                !awaiting &&
                Plugin.Instance != null)
            {
                // Asks the plugin to start listening for a key for this target. The returned text
                // describes the waiting state.
                _message = Plugin.Instance.BeginRebindHotkey(target);
                MarkAction(_message);
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// The color rows share SaveHex. Their fallback lambdas supply fixed hex text when a config
        /// entry is absent.
        /// </summary>
        private void DrawPingSettings()
        {
            DrawTextSetting("Ping highlight color", ref _pingHighlightText, "Save", () => SaveHex(Plugin.PingHighlightColor, _pingHighlightText, "Ping highlight"), () => Plugin.PingHighlightColor?.Value ?? "9B59B6");
            DrawTextSetting("Ping @mention color", ref _pingMentionText, "Save", () => SaveHex(Plugin.PingMentionColor, _pingMentionText, "Ping mention"), () => Plugin.PingMentionColor?.Value ?? "FFD700");
            DrawTextSetting("Ping sound mode", ref _pingSoundModeText, "Save", SavePingSoundMode, () => Plugin.GetPingSoundMode());
        }

        /// <summary>
        /// Chat readability and size rows. The displayed defaults come from the plugin's locked
        /// values.
        /// </summary>
        private void DrawChatSettings()
        {
            GUILayout.Label("Chat font size grows message text only. Whole chat UI scale grows the panel/input/backdrop too.", _smallStyle);
            GUILayout.Label("Chat window height adds vertical log space. Native Global/Local tabs stay game-owned.", _smallStyle);
            GUILayout.Space(5f);
            DrawTextSetting("Chat outline intensity", ref _chatOutlineIntensityText, "Save 25-100", SaveOutlineIntensity, () => Plugin.LockedChatOutlineIntensityPercent.ToString());
            DrawTextSetting("Whole chat UI scale", ref _chatUiScaleText, "Save 75-200", SaveChatUiScale, () => Plugin.LockedChatUiScalePercent.ToString());
            DrawTextSetting("Chat font size", ref _chatFontSizeText, "Save 75-200", SaveChatFontSize, () => Plugin.LockedChatFontSizePercent.ToString());
            DrawTextSetting("Chat window height", ref _chatWindowHeightText, "Save 100-200", SaveChatWindowHeight, () => Plugin.LockedChatWindowHeightPercent.ToString());
            DrawTextSetting("Retained chat rows", ref _chatHistoryRowsText, "Save 25-250", SaveChatHistoryRows, () => Plugin.LockedChatHistoryRows.ToString());
            DrawTextSetting("Local chat range (m)", ref _localChatRangeText, "Save 5-25", SaveLocalChatRange, () => Plugin.LockedLocalChatRangeMeters.ToString("0.#", CultureInfo.InvariantCulture));
            // After the plugin resets the chat, HydrateFields reloads the text buffers, so the
            // rows below don't keep showing the old percentages.
            if (GUILayout.Button(new GUIContent("Reset Chat to the Game's Default", "Sets chat size, message text size and window height back to 100% and puts the chat back where the game had it, where possible. Also /chatvanilla."), _buttonStyle, GUILayout.Height(30f)))
            {
                _message = Plugin.Instance != null ? Plugin.Instance.ResetChatUiToVanillaFromMenu() : "Plugin is not ready.";
                HydrateFields();
                MarkSaved("Chat UI reset to vanilla.");
            }
            DrawTextSetting("Normal outline color", ref _chatOutlineColorText, "Save", () => SaveHex(Plugin.ChatOutlineColor, _chatOutlineColorText, "Normal outline"), () => Plugin.LockedChatOutlineColorHex);
            DrawTextSetting("Black text outline color", ref _blackChatOutlineColorText, "Save", () => SaveHex(Plugin.BlackChatOutlineColor, _blackChatOutlineColorText, "Black text outline"), () => Plugin.LockedBlackChatOutlineColorHex);
            // ChatReadabilityPatch.RefreshVisibleChat is passed as the toggle's callback, tying
            // the outline choice to a refresh of the visible chat.
            DrawToggle("BlackNamesOutline", Plugin.BlackNamesOutline, "Uses the black-text outline color for true-black chat/name rows. On by default for readable black styles; turn off to force the normal outline color.", ChatReadabilityPatch.RefreshVisibleChat);
        }

        /// <summary>
        /// SaveCharacterLimit receives the buffer's value, not the field itself. Each call
        /// therefore passes a setter lambda that writes the clamped number back into its own
        /// buffer.
        /// </summary>
        private void DrawTextLimitSettings()
        {
            GUILayout.Label("Chat default is 4000. Values above 3000 may wrap, clip, or look odd in some game UI.", _smallStyle);
            DrawTextSetting("Chat text limit", ref _chatLimitText, "Save 1-4000", () => SaveCharacterLimit(Plugin.MaxChatCharacters, _chatLimitText, "Chat text", InputFieldLimitPolicy.ClampChatCharacters, value => _chatLimitText = value.ToString()), () => Plugin.LockedMaxChatCharacters.ToString());
            DrawTextSetting("Name/ID limit", ref _profileLimitText, "Save 1-4000", () => SaveCharacterLimit(Plugin.MaxProfileCharacters, _profileLimitText, "Name and ID card text", InputFieldLimitPolicy.ClampProfileCharacters, value => _profileLimitText = value.ToString()), () => Plugin.LockedMaxIdCardCharacters.ToString());
            DrawTextSetting("Room name limit", ref _sessionLimitText, "Save 1-4000", () => SaveCharacterLimit(Plugin.MaxSessionNameCharacters, _sessionLimitText, "Room name text", InputFieldLimitPolicy.ClampSessionNameCharacters, value => _sessionLimitText = value.ToString()), () => Plugin.LockedMaxSessionNameCharacters.ToString());
        }

        /// <summary>
        /// Label width is 42% of the section width, kept between 170 and 340. For example, 600
        /// gives 252, 300 gives 126 raised to 170, and 1000 gives 420 capped at 340.
        /// </summary>
        private void DrawSettingsSection(string title, string description, Action drawContent, float width)
        {
            // This shared field is read by the text rows drawn inside drawContent, so it must be
            // set first. Each later section resets it for its own width.
            _textSettingLabelWidth = Mathf.Clamp(width * 0.42f, 170f, 340f);
            GUILayout.BeginVertical(_sectionBoxStyle, GUILayout.Width(width), GUILayout.ExpandHeight(false));
            GUILayout.Label(title, _sectionHeaderStyle);
            GUILayout.Label(description, _smallStyle);
            GUILayout.Space(5f);
            // A null content delegate still draws the header and description.
            if (drawContent != null)
            {
                drawContent();
            }
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Lays out the credits and other tab. The two wide sections always span the full width,
        /// and the last two sit side by side only when the window is at least 1280 wide.
        /// </summary>
        private void DrawCreditsOtherTab()
        {
            GUILayout.BeginVertical(_boxStyle, GUILayout.ExpandHeight(false));
            GUILayout.Label("Tools, safety, and credits", _sectionHeaderStyle);
            GUILayout.Label("Less-used things live here so the everyday tabs stay calm. Hover anything for a short explanation.", _smallStyle);
            GUILayout.Space(8f);

            bool wideLayout = _windowRect.width >= 1280f;
            float contentWidth = GetContentLayoutWidth();
            // The 12 subtracted matches the GUILayout.Space(12f) placed between the columns. A
            // content width of 1240 gives two 614 columns, and 614 + 12 + 614 = 1240.
            float columnWidth = wideLayout ? (contentWidth - 12f) / 2f : contentWidth;

            DrawSettingsSection("♥ COMMUNITY SUPPORTERS ♥", "A simple thank-you wall for the people who helped GalsaVia keep building, with private payment details excluded.", DrawSupporterCredits, contentWidth);
            GUILayout.Space(12f);
            DrawSettingsSection("Community crew", "Testing, crash evidence, and trusted co-conspirators who help GalsaVia stay honest.", DrawCommunityCrew, contentWidth);
            GUILayout.Space(12f);

            // The order differs by layout. Wide puts About on the left and Appearance on the
            // right, while narrow stacks Appearance above About, each at the full content width.
            if (wideLayout)
            {
                GUILayout.BeginHorizontal();
                GUILayout.BeginVertical(GUILayout.Width(columnWidth));
                DrawSettingsSection("About GalsaVia QoL", "Community-built comfort, clarity, and safer lobby tools.", DrawAboutAndCredits, columnWidth);
                GUILayout.EndVertical();
                GUILayout.Space(12f);
                GUILayout.BeginVertical(GUILayout.Width(columnWidth));
                DrawSettingsSection("Menu appearance", "Choose one shared theme for the QoL Menu, Style Helper, and command popups.", DrawThemeSelector, columnWidth);
                GUILayout.EndVertical();
                GUILayout.EndHorizontal();
            }
            else
            {
                DrawSettingsSection("Menu appearance", "Choose one shared theme for the QoL Menu, Style Helper, and command popups.", DrawThemeSelector, columnWidth);
                GUILayout.Space(12f);
                DrawSettingsSection("About GalsaVia QoL", "Community-built comfort, clarity, and safer lobby tools.", DrawAboutAndCredits, columnWidth);
            }
            GUILayout.EndVertical();
        }

        private void DrawAboutAndCredits()
        {
            GUILayout.Label("GalsaVia QoL Tweaks brings common comfort, readability, personalization, reconnect, and community-safety tools into one guided menu.", _smallStyle);
            GUILayout.Label("Automatic Cleanup gently frees game memory that's no longer used. It never deletes files or touches your profile. MiniMap ID Click stays light; floating name labels stay off because they slowed big lobbies down.", _smallStyle);
            // The check runs in the plugin, and its returned text is recorded. Without an instance
            // only a "not ready" message is set.
            if (GUILayout.Button(new GUIContent("Run Host Health", "Optional host-focused lobby-health check. Most players only need Run QoL Status on Main."), _buttonStyle, GUILayout.Height(30f)))
            {
                _message = Plugin.Instance != null ? Plugin.Instance.RunHostHealthFromQolMenu() : "Plugin is not ready.";
                MarkAction(_message);
            }
            GUILayout.Space(8f);
            GUILayout.Label("Optional lobby joke", _labelStyle);
            GUILayout.Label("Sends one playful lobby chat line the first time. It never changes moderation or game state.", _smallStyle);
            DrawDoNotPressButton();
            GUILayout.Label("Share finds in Kestrel's Discord if you uncover another harmless oddity.", _smallStyle);
        }
    }
}
