/*
 * Draws and saves the QoL menu's editable text settings and keeps the menu's Draft/Saved/Done
 * status line in step with them. HydrateFields copies the current config values into the
 * per-setting text buffers. DrawTextSetting then renders each buffer with a Save and an Undo
 * button. Each Save method parses its buffer, normalizes or clamps the value through a policy,
 * writes the config entry, persists it, and writes the stored value back into the buffer. Undo
 * values live in _settingUndoValues, keyed by the visible label, and _suppressSaveToast lets an
 * Undo reuse a Save action without showing its toast. The file also handles refitting the window
 * to the screen, dragging the resize grip, and cleanup when the component is disabled.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using GalsaVia.QoLTweaks.Core;
using GalsaVia.QoLTweaks.Features;
using GalsaVia.QoLTweaks.Patches;
using UnityEngine;

namespace GalsaVia.QoLTweaks
{
    internal sealed partial class QolMenuWindow : MonoBehaviour
    {
        /// <summary>
        /// Renders one row with a label, a text field, Save and Undo. The value is passed by ref so
        /// edits write straight into the caller's buffer field. savedValueProvider returns the
        /// persisted value as text and is read before and after saving to decide whether an undo
        /// point exists. The row's label is the key for the undo entry and the tooltip, so two rows
        /// with the same label share both.
        /// </summary>
        private void DrawTextSetting(string label, ref string value, string buttonLabel, Action saveAction, Func<string> savedValueProvider)
        {
            // The tooltip is chosen from the exact label text, so renaming a label changes its
            // tooltip to the generic default unless BuildTextSettingTooltip is updated too.
            var tooltip = BuildTextSettingTooltip(label);
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent(label, tooltip), _labelStyle, GUILayout.Width(_textSettingLabelWidth));

            // A null buffer is shown as empty, so the first keystroke always counts as a change
            // against an empty string.
            var editable = value ?? string.Empty;
            // Input is capped at 120 characters by the text field itself.
            var edited = GUILayout.TextField(editable, 120, _textFieldStyle, GUILayout.MinWidth(130f), GUILayout.ExpandWidth(true), GUILayout.Height(28f));
            // The status only switches to Draft on the frame the text actually changes, not every
            // frame while a draft is pending.
            if (!string.Equals(edited, editable, StringComparison.Ordinal)) MarkDraft(label + " changed. Press Save or Undo.");
            value = edited;

            var saveContent = new GUIContent(buttonLabel, tooltip);
            var saveWidth = Mathf.Max(112f, _buttonStyle.CalcSize(saveContent).x + 8f);
            if (GUILayout.Button(saveContent, _buttonStyle, GUILayout.Width(saveWidth), GUILayout.Height(28f)))
            {
                // Snapshot the persisted value so a Save that fails validation, or that stores the
                // same value, leaves no undo entry. If savedValueProvider is null, both snapshots
                // are empty and Undo can only discard drafts.
                var beforeSave = savedValueProvider != null ? savedValueProvider() : string.Empty;
                saveAction();
                var afterSave = savedValueProvider != null ? savedValueProvider() : string.Empty;
                // Only the value from before the most recent successful Save is kept, so there is
                // a single level of undo per label.
                if (!string.Equals(beforeSave, afterSave, StringComparison.Ordinal)) _settingUndoValues[label] = beforeSave;
            }
            // The tooltip reflects which of the two Undo behaviours below a click will trigger.
            var undoTooltip = _settingUndoValues.ContainsKey(label) ? "Restore the value from before the last successful Save." : "Discard this unsaved edit and reload the saved value.";
            if (GUILayout.Button(new GUIContent("Undo", undoTooltip), _buttonStyle, GUILayout.Width(80f), GUILayout.Height(28f)))
            {
                string restore;
                // An undo entry exists, so roll back the save: write the earlier text into the
                // buffer and run the same save action on it.
                if (_settingUndoValues.TryGetValue(label, out restore))
                {
                    // Because value aliases the caller's field, a save action that reads that
                    // field now stores the restored text.
                    value = restore;
                    // The save action calls MarkSaved, which would toast its own "saved" text.
                    // Suppressing it leaves only the "undone" toast below, and the finally block
                    // restores the flag even if the save throws.
                    _suppressSaveToast = true;
                    try { saveAction(); }
                    finally { _suppressSaveToast = false; }
                    // Removing the entry means a second Undo falls through to the discard branch
                    // instead of restoring again.
                    _settingUndoValues.Remove(label);
                    _message = label + " restored to its previous saved value.";
                    MarkSaved(label + " change undone.");
                }
                else
                {
                    // No undo entry, so drop the unsaved edit by reloading the persisted value
                    // into the buffer. Config is not touched.
                    value = savedValueProvider != null ? savedValueProvider() : string.Empty;
                    _message = label + " draft discarded; saved value restored.";
                    MarkSaved(label + " draft discarded.");
                }
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Maps a row label to hover help text. The three character-limit labels share one tooltip,
        /// and any label not listed gets the generic fallback.
        /// </summary>
        private static string BuildTextSettingTooltip(string label)
        {
            switch (label)
            {
                case "Fishing Aid bite reaction (seconds)": return "How long the fishing aid waits before answering a bite. Slower looks more natural; 0.7 is the default.";
                case "Toast reading time (seconds)": return "How long a toast stays fully visible before it fades. Raise it if toasts vanish before you finish reading. Default 3.5.";
                case "Toast size": return "Auto grows toasts with your screen resolution (bigger on 1440p and 4K, never smaller than normal on laptops). Or pick 75-200 percent.";
                case "Fishing Aid auto release after catch (seconds)": return "How long a catch stays on screen before the fishing aid presses Release (or Recycle for trash) so it can cast again sooner. Default 3.5.";
                case "Fishing Aid last-round clicks per second": return "How fast the fishing aid clicks in the reel mini-game's last round. Raise it if hard fish escape.";
                case "Lobby welcome message (MOTD)": return "Hosts: the short welcome QoL players see as a toast and chat line when they join your lobby. Leave empty for \"Welcome to my lobby!\". Also /motd.";
                case "Fly Alt precision (% of fly speed)": return "How fast you fly while holding Alt, as a percent of normal fly speed. Lower is finer for careful positioning.";
                case "Ping sound mode": return "Use click, change, error, task, or ticket. Save plays a preview.";
                case "Ping highlight color": return "Color behind the whole pinged message. Use hex like FFD700.";
                case "Ping @mention color": return "Color for the @name or @lobby token. Default is ping-yellow.";
                case "Chat outline intensity": return "Percent from 25 to 100. Default 75 is a stronger readable outline; 100 is crispest.";
                case "Whole chat UI scale": return "Percent from 75 to 200. Default 100 keeps the game's size; larger values scale the whole chat panel, input, backdrop, visible text, and outlines.";
                case "Chat font size": return "Percent from 75 to 200. Default 100 keeps the game's text size; larger values enlarge only message text without scaling the chat shell.";
                case "Chat window height": return "Percent from 100 to 200. Default 100 keeps the game's height; larger values add vertical chat space and deeper visible scrollback without scaling text.";
                case "Normal outline color": return "Hex outline color for normal chat text. Default is black: 000000.";
                case "Black text outline color": return "Hex outline color for true-black styled chat/name text. Default is light grey: C0C0C0.";
                case "Spoons 0-5": return "Set your optional spoon tag from 0 to 5. Use /spoons off or Hide Spoon Tag to remove it from your name.";
                case "Chat text limit":
                case "Room name limit":
                case "Name/ID limit": return "Default is 4000, the maximum. Lower it if very long text wraps or clips; past 3000 can look messy.";
                case "Retained chat rows": return "25-250 rows. Default 150 balances useful scrollback with busy-lobby UI cost; GalsaVia never lowers a higher limit set by the game or another mod.";
                default: return "Edit this safe local config value, then Save.";
            }
        }

        /// <summary>
        /// Refreshes every text buffer from the current config so the menu shows persisted values,
        /// discarding any unsaved drafts. Where a config entry is null, the buffer gets the default
        /// from ConfigDefaults or the relevant policy instead.
        /// </summary>
        private void HydrateFields()
        {
            _sweepIntervalText = Plugin.SweepIntervalMinutes?.Value.ToString() ?? ConfigDefaults.SweepIntervalMinutes.ToString();
            _reconnectRejoinHoldText = Plugin.ReconnectRejoinHoldSeconds?.Value.ToString() ?? ConfigDefaults.RejoinHoldSeconds.ToString();
            _flyPrecisionText = Plugin.FlyPrecisionPercent?.Value.ToString() ?? ConfigDefaults.FlyPrecisionPercent.ToString();
            _hostMotdText = Plugin.HostMotd?.Value ?? string.Empty;
            _fishingAidReactionText = FormatAidNumber(Plugin.FishingAidReactionSeconds?.Value ?? FishingAidPolicy.DefaultReactionSeconds);
            _fishingAidClicksText = FormatAidNumber(Plugin.FishingAidClicksPerSecond?.Value ?? FishingAidPolicy.DefaultClicksPerSecond);
            _fishingAidReleaseText = FormatAidNumber(Plugin.FishingAidReleaseSeconds?.Value ?? FishingAidPolicy.DefaultReleaseSeconds);
            _pingHighlightText = Plugin.PingHighlightColor?.Value ?? "9B59B6";
            _pingMentionText = Plugin.PingMentionColor?.Value ?? "FFD700";
            _pingSoundModeText = Plugin.GetPingSoundMode();
            _chatOutlineIntensityText = Plugin.LockedChatOutlineIntensityPercent.ToString();
            _chatUiScaleText = Plugin.LockedChatUiScalePercent.ToString();
            // Both a null entry and a stored 0 show as "Auto". A null entry makes the comparison
            // null != 0, which is true, and the ?? then yields "Auto". A stored 125 shows as
            // "125".
            _menuUiScaleText = Plugin.MenuUiScalePercent?.Value != 0 ? Plugin.MenuUiScalePercent?.Value.ToString() ?? "Auto" : "Auto";
            // Invariant "0.#" keeps a dot decimal whatever the locale: 3.5 shows as "3.5" and 4.0
            // as "4". This matches the invariant parsing in SaveToastHold.
            _toastHoldText = Plugin.LockedToastHoldSeconds.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
            // A stored 0 means Auto, matching how SaveToastScale writes it.
            _toastScaleText = (Plugin.ToastScalePercent?.Value ?? 0) == 0 ? "Auto" : Plugin.ToastScalePercent.Value.ToString();
            _chatFontSizeText = Plugin.LockedChatFontSizePercent.ToString();
            _chatWindowHeightText = Plugin.LockedChatWindowHeightPercent.ToString();
            _chatHistoryRowsText = Plugin.LockedChatHistoryRows.ToString();
            _localChatRangeText = Plugin.LockedLocalChatRangeMeters.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
            _chatOutlineColorText = Plugin.LockedChatOutlineColorHex;
            _blackChatOutlineColorText = Plugin.LockedBlackChatOutlineColorHex;
            _chatLimitText = Plugin.LockedMaxChatCharacters.ToString();
            _profileLimitText = Plugin.LockedMaxIdCardCharacters.ToString();
            _sessionLimitText = Plugin.LockedMaxSessionNameCharacters.ToString();
            HydrateSelfMovementFields();
            // Quiet variant so opening or refreshing the menu does not pop a toast.
            MarkSavedQuiet("Loaded saved Customize values.");
        }

        /// <summary>
        /// Uses two-decimal invariant formatting, so 1.25 shows as "1.25" and 2.0 as "2". It is
        /// kept separate so the movement buffers can be refreshed without reloading every other
        /// field.
        /// </summary>
        private void HydrateSelfMovementFields()
        {
            _selfSpeedText = Plugin.LockedSelfSpeedMultiplier.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            _selfJumpText = Plugin.LockedSelfJumpMultiplier.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            _selfGravityText = Plugin.LockedSelfGravityMultiplier.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds a one-line summary of feature toggles and the effective (Locked) values. The
        /// Helpers count is only included when Plugin.CanManageHelpers() is true.
        /// </summary>
        private string BuildStatusLine()
        {
            var helpers = Plugin.CanManageHelpers() ? $", Helpers={Plugin.LockedLobbyHelperCount}" : string.Empty;
            // If Use24HourTime is null, null == false is false, so the summary reports "24hr".
            // Only an explicit false shows "12hr".
            return $"AutomaticCleanup={OnOff(Plugin.EnableAutoSweep)}, HostHealth={OnOff(Plugin.EnableHostHealthMonitor)}, " +
                   $"LeaveNotices={OnOff(Plugin.EnableLeaveNotifications)}, Welcome={OnOff(Plugin.EnableWelcomeMessage)}, Timestamps={OnOff(Plugin.EnableChatTimestamps)}/{(Plugin.Use24HourTime?.Value == false ? "12hr" : "24hr")}, " +
                   $"ChatReadability={OnOff(Plugin.EnableChatReadability)}, ChatBackdrop={OnOff(Plugin.EnablePersistentChatBackdrop)}, ChatOutline={Plugin.LockedChatOutlineIntensityPercent}%, ChatUIScale={Plugin.LockedChatUiScalePercent}%, ChatFont={Plugin.LockedChatFontSizePercent}%, ChatWindowHeight={Plugin.LockedChatWindowHeightPercent}%, " + $"ChatRows={Plugin.LockedChatHistoryRows}, OutlineColors=#{Plugin.LockedChatOutlineColorHex}/#{Plugin.LockedBlackChatOutlineColorHex}, BlackNamesOutline={OnOff(Plugin.BlackNamesOutline)}, BetterMove={OnOff(Plugin.EnableBetterMove)}, FocusAnywhere={OnOff(Plugin.EnableFocusAnywhere)}, PlayerPanel={OnOff(Plugin.EnableEnhancedPlayerPanel)}, ReconnectGuard={OnOff(Plugin.EnableReconnectGuard)}, ReconnectMessage={OnOff(Plugin.EnableReconnectAnnouncement)}, " +
                   $"Ping={OnOff(Plugin.EnablePingMentions)}{helpers}, PingSound={OnOff(Plugin.EnablePingSound)}, SelfFly={OnOff(Plugin.EnableNoclipFly)}, SelfMove={Plugin.LockedSelfSpeedMultiplier:0.##}x/{Plugin.LockedSelfJumpMultiplier:0.##}x/{Plugin.LockedSelfGravityMultiplier:0.##}x, CloneShield={OnOff(Plugin.EnableCloneShield)}, RenderSaver=Retired, CopyChat={OnOff(Plugin.EnableChatCopy)}, ChatLinks={OnOff(Plugin.EnableChatUrlLinks)}, LocalAudit={OnOff(Plugin.EnableLocalAuditExports)}, " +
                   $"Spoons={OnOff(Plugin.EnableSpoons)}, StyleUI={OnOff(Plugin.EnableStyleUi)}, AvatarSlots4-9={OnOff(Plugin.EnableExtendedAvatarStyles)}, Chalkboards={OnOff(Plugin.EnableChalkboardPersistence)}, MiniMapIDClick={OnOff(Plugin.EnableMiniMapPlayerLabels)}, MiniMapFriends={OnOff(Plugin.EnableMiniMapFriendColors)}, " +
                   $"TextLimits={Plugin.LockedMaxChatCharacters}/{Plugin.LockedMaxIdCardCharacters}/{Plugin.LockedMaxSessionNameCharacters}.";
        }

        /// <summary>
        /// A missing config entry reports "off" rather than throwing.
        /// </summary>
        private static string OnOff(BepInEx.Configuration.ConfigEntry<bool> entry)
        {
            return entry != null && entry.Value ? "on" : "off";
        }

        /// <summary>
        /// Sets the status to Draft, meaning there is input that is not stored. A null detail falls
        /// back to a generic reminder.
        /// </summary>
        private void MarkDraft(string detail)
        {
            _stateLabel = "Draft";
            _stateDetail = detail ?? "Changes are local until you save or undo.";
        }

        /// <summary>
        /// Sets the Saved status and toasts a summarized detail unless an Undo in DrawTextSetting
        /// has set _suppressSaveToast.
        /// </summary>
        private void MarkSaved(string detail)
        {
            MarkSavedQuiet(detail);
            if (!_suppressSaveToast)
                Plugin.Instance?.ShowToast(ToastPolicy.Summarize(detail));
        }

        /// <summary>
        /// Same Saved status with no toast, for loads and for saves that show their own toast.
        /// </summary>
        private void MarkSavedQuiet(string detail)
        {
            _stateLabel = "Saved";
            _stateDetail = detail ?? "Ready.";
        }

        /// <summary>
        /// Like MarkSaved but labels the state Done and always toasts, because it ignores
        /// _suppressSaveToast.
        /// </summary>
        private void MarkAction(string detail)
        {
            MarkActionQuiet(detail);
            Plugin.Instance?.ShowToast(ToastPolicy.Summarize(detail));
        }

        private void MarkActionQuiet(string detail)
        {
            _stateLabel = "Done";
            _stateDetail = detail ?? "Done.";
        }

        /// <summary>
        /// Classifies a movement command's result text. If it is empty or contains one of the
        /// listed failure phrases (case-insensitive), the status stays Draft with no toast.
        /// Otherwise it counts as saved and toasts. For example "Speed not ready" becomes a Draft,
        /// while "Speed set to 1.5x" is treated as saved.
        /// </summary>
        private void MarkMovementResult(string detail)
        {
            var text = detail ?? string.Empty;
            if (string.IsNullOrWhiteSpace(text) ||
                text.IndexOf("not ready", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("no saved position", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("unknown multiplier", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("needs a multiplier", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("use a number", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // An empty result still gets an explanatory detail instead of a blank status.
                MarkDraft(text.Length > 0 ? text : "Self movement action did not run.");
                return;
            }

            MarkSaved(text);
        }

        /// <summary>
        /// A non-integer buffer leaves config untouched and only updates the message and status. A
        /// parsed integer is clamped by ReconnectRejoinHoldPolicy before it is stored.
        /// </summary>
        private void SaveReconnectRejoinHold()
        {
            int parsed;
            if (!int.TryParse(_reconnectRejoinHoldText, out parsed))
            {
                _message = "Reconnect wait must be a number from 10 to 120 seconds.";
                MarkDraft("Fix reconnect wait to a number from 10 to 120.");
                return;
            }

            var value = ReconnectRejoinHoldPolicy.ClampHoldSeconds(parsed);
            Plugin.ReconnectRejoinHoldSeconds.Value = value;
            Plugin.Instance?.SaveConfigFromQolMenu();
            // Write the clamped number back so the field shows what was actually stored, for
            // example an entry above the allowed range reads back as the clamped value.
            _reconnectRejoinHoldText = value.ToString();
            _message = "Reconnect wait saved: " + value + " seconds.";
            MarkSaved("Reconnect wait saved.");
        }

        /// <summary>
        /// Follows the same parse, clamp, store and write-back pattern as the reconnect wait, using
        /// SweepSettingsPolicy for the clamp.
        /// </summary>
        private void SaveSweepInterval()
        {
            int parsed;
            if (!int.TryParse(_sweepIntervalText, out parsed))
            {
                _message = "Automatic Cleanup interval must be a number from 5 to 180.";
                MarkDraft("Set the Automatic Cleanup interval to a number from 5 to 180.");
                return;
            }

            var minutes = SweepSettingsPolicy.ClampIntervalMinutes(parsed);
            Plugin.SweepIntervalMinutes.Value = minutes;
            Plugin.Instance?.SaveConfigFromQolMenu();
            // Runs after persisting so the cleanup schedule is rebuilt from the newly stored
            // interval.
            Plugin.Instance?.ReconcileSweepScheduleFromMenu();
            _sweepIntervalText = minutes.ToString();
            _message = "Automatic Cleanup interval saved: " + minutes + " minutes.";
            MarkSaved("Automatic Cleanup interval saved.");
        }

        /// <summary>
        /// Returns silently with no message when the entry is null. Otherwise stores the hex text
        /// as normalized by RichTextStyleBuilder.TryNormalizeHex, and the confirmation shows it
        /// with a leading '#'.
        /// </summary>
        private void SaveHex(BepInEx.Configuration.ConfigEntry<string> entry, string value, string label)
        {
            if (entry == null)
                return;

            string normalized;
            // Invalid hex keeps the previous config value and moves the row to Draft.
            if (!RichTextStyleBuilder.TryNormalizeHex(value, out normalized))
            {
                _message = label + ": use a hex color like FF66CC or #83E.";
                MarkDraft("Fix " + label + " to a valid hex color.");
                return;
            }

            entry.Value = normalized;
            Plugin.Instance?.SaveConfigFromQolMenu();
            _message = label + " saved: #" + normalized + ".";
            MarkSaved(label + " saved.");
        }

        /// <summary>
        /// Trims surrounding whitespace before storing, so a value of only spaces saves as an empty
        /// string. A null entry is ignored without a message.
        /// </summary>
        private void SaveText(BepInEx.Configuration.ConfigEntry<string> entry, string value, string label)
        {
            if (entry == null)
                return;

            entry.Value = (value ?? string.Empty).Trim();
            Plugin.Instance?.SaveConfigFromQolMenu();
            _message = label + " saved.";
            MarkSaved(label + " saved.");
        }

        /// <summary>
        /// The caller supplies the clamp for the specific limit and a hydrate callback that
        /// receives the clamped value. Non-numeric input is rejected before either delegate runs.
        /// </summary>
        private void SaveCharacterLimit(BepInEx.Configuration.ConfigEntry<int> entry, string value, string label, Func<int, int> clamp, Action<int> hydrate)
        {
            if (entry == null)
                return;

            int parsed;
            if (!int.TryParse(value, out parsed))
            {
                _message = label + ": enter a number from 1 to 4000. Default is 4000.";
                MarkDraft("Fix " + label + " to a number from 1 to 4000.");
                return;
            }

            var clamped = clamp(parsed);
            entry.Value = clamped;
            Plugin.Instance?.SaveConfigFromQolMenu();
            hydrate(clamped);
            // Values above InputFieldLimitPolicy.ChatWrapWarningCharacters still save, but the
            // message adds a visual warning.
            _message = clamped > InputFieldLimitPolicy.ChatWrapWarningCharacters
                ? label + " saved at " + clamped + ". Heads up: past " + InputFieldLimitPolicy.ChatWrapWarningCharacters + " may wrap, clip, or look visually messy."
                : label + " saved at " + clamped + ".";
            MarkSaved(label + " saved.");
        }

        private void SaveOutlineIntensity()
        {
            if (Plugin.ChatOutlineIntensity == null)
                return;

            int parsed;
            // A trailing percent sign is accepted, so "80%" parses as 80. Text with spaces inside,
            // such as "8 0", fails.
            if (!int.TryParse((_chatOutlineIntensityText ?? string.Empty).Trim().TrimEnd('%'), out parsed))
            {
                _message = "Chat outline intensity: enter a number from 25 to 100.";
                MarkDraft("Fix chat outline intensity to a number from 25 to 100.");
                return;
            }

            var value = ChatReadabilityStylePolicy.ClampOutlineIntensityPercent(parsed);
            Plugin.ChatOutlineIntensity.Value = value;
            Plugin.Instance?.SaveConfigFromQolMenu();
            // Redraws the visible chat immediately so the new outline shows without waiting for
            // new messages.
            ChatReadabilityPatch.RefreshVisibleChat();
            _chatOutlineIntensityText = value.ToString();
            _message = "Chat outline intensity saved: " + value + "%.";
            MarkSaved("Chat outline intensity saved.");
        }

        private void SaveChatUiScale()
        {
            if (Plugin.ChatUiScalePercent == null)
                return;

            int parsed;
            // ChatAccessibilityScalePolicy.TryParseScaleToken turns the token into a percent, and
            // that result is stored directly with no separate clamp in this method.
            if (!ChatAccessibilityScalePolicy.TryParseScaleToken((_chatUiScaleText ?? string.Empty).Trim(), out parsed))
            {
                _message = "Whole chat UI scale: enter 75-200, decimal scale like 1.25, or reset. Use Chat font size for text-only growth.";
                MarkDraft("Fix whole chat UI scale to a number from 75 to 200.");
                return;
            }

            Plugin.ChatUiScalePercent.Value = parsed;
            Plugin.Instance?.SaveConfigFromQolMenu();
            // Only requests a refresh soon, rather than redrawing at once as the outline intensity
            // does.
            ChatReadabilityPatch.RequestRefreshSoon();
            _chatUiScaleText = parsed.ToString();
            _message = "Whole chat UI scale saved: " + parsed + "%. This grows the panel, input, backdrop, text, and outlines together.";
            MarkSaved("Whole chat UI scale saved.");
        }

        /// <summary>
        /// Parses with the invariant culture, so "3.5" works on any locale while "3,5" is rejected.
        /// The value is clamped by ToastPolicy before it is stored.
        /// </summary>
        private void SaveToastHold()
        {
            if (Plugin.ToastHoldSeconds == null) return;
            float parsed;
            if (!float.TryParse((_toastHoldText ?? string.Empty).Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out parsed))
            {
                _message = "Toast reading time must be a number from 2 to 15 seconds.";
                MarkDraft("Fix toast reading time to a number from 2 to 15.");
                return;
            }
            Plugin.ToastHoldSeconds.Value = ToastPolicy.ClampHoldSeconds(parsed);
            Plugin.Instance?.SaveConfigFromQolMenu();
            // The buffer is re-read from the effective LockedToastHoldSeconds rather than from the
            // parsed number, so it shows what toasts will actually use.
            _toastHoldText = Plugin.LockedToastHoldSeconds.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
            _message = "Toast reading time saved: " + _toastHoldText + " seconds.";
            // This explicit toast shows the new duration, and the quiet mark below avoids a second
            // toast.
            Plugin.Instance?.ShowToast("Toasts now stay for " + _toastHoldText + " seconds.");
            MarkSavedQuiet("Toast reading time saved.");
        }

        private void SaveToastScale()
        {
            if (Plugin.ToastScalePercent == null) return;
            var token = (_toastScaleText ?? string.Empty).Trim();
            int value;
            // "auto" in any case, or "0", both mean Auto and are stored as 0. Otherwise a trailing
            // '%' is dropped, so "150%" becomes 150.
            if (string.Equals(token, "auto", StringComparison.OrdinalIgnoreCase) || token == "0") value = 0;
            else if (!int.TryParse(token.TrimEnd('%'), out value))
            {
                _message = "Toast size: use Auto or a number from 75 to 200.";
                MarkDraft("Fix toast size to Auto or 75-200.");
                return;
            }
            // Zero is kept as the Auto marker, and any other number is clamped to the ToastPolicy
            // scale range, so 300 is stored as MaxScalePercent.
            Plugin.ToastScalePercent.Value = value == 0 ? 0 : Mathf.Clamp(value, ToastPolicy.MinScalePercent, ToastPolicy.MaxScalePercent);
            Plugin.Instance?.SaveConfigFromQolMenu();
            _toastScaleText = Plugin.ToastScalePercent.Value == 0 ? "Auto" : Plugin.ToastScalePercent.Value.ToString();
            _message = "Toast size saved: " + _toastScaleText + ".";
            Plugin.Instance?.ShowToast("Toast size: " + _toastScaleText);
            MarkSavedQuiet("Toast size saved.");
        }

        /// <summary>
        /// Follows the same Auto/number parsing as the toast size, but resolves the value against
        /// the screen DPI through MenuDisplayScalePolicy.
        /// </summary>
        private void SaveMenuUiScale()
        {
            if (Plugin.MenuUiScalePercent == null) return;
            var token = (_menuUiScaleText ?? string.Empty).Trim();
            int value;
            if (string.Equals(token, "auto", StringComparison.OrdinalIgnoreCase) || token == "0") value = 0;
            else if (!int.TryParse(token.TrimEnd('%'), out value))
            {
                _message = "GalsaVia menu scale: use Auto or a number from 75 to 200.";
                MarkDraft("Fix menu scale to Auto or 75-200.");
                return;
            }
            // For Auto, config keeps 0 while the message reports the percent and source that
            // Resolve picked. For a number, the resolved percent is stored.
            var resolved = MenuDisplayScalePolicy.Resolve(value, Screen.dpi);
            Plugin.MenuUiScalePercent.Value = value == 0 ? 0 : resolved.Percent;
            Plugin.Instance?.SaveConfigFromQolMenu();
            _menuUiScaleText = Plugin.MenuUiScalePercent.Value == 0
                ? "Auto"
                : Plugin.MenuUiScalePercent.Value.ToString();
            _message = "GalsaVia menu scale saved: " + resolved.Percent + "% (" + resolved.Source + ").";
            MarkSaved("Menu scale saved; chat scale is unchanged.");
            // The scale change can alter the logical screen size, so the window rect is refitted
            // afterwards.
            ClampWindowToScreen();
        }

        private void SaveChatFontSize()
        {
            if (Plugin.ChatFontSizePercent == null) return;
            int parsed;
            // ChatFontSizePolicy.TryParseFontSizeToken converts the token to a percent, which is
            // stored as returned.
            if (!ChatFontSizePolicy.TryParseFontSizeToken((_chatFontSizeText ?? string.Empty).Trim(), out parsed))
            {
                _message = "Chat font size: enter 75-200, decimal size like 1.25, on/off, or reset. This changes message text only.";
                MarkDraft("Fix chat font size to a number from 75 to 200.");
                return;
            }
            Plugin.ChatFontSizePercent.Value = parsed;
            Plugin.Instance?.SaveConfigFromQolMenu();
            ChatReadabilityPatch.RequestRefreshSoon();
            _chatFontSizeText = parsed.ToString();
            _message = "Chat font size saved: " + parsed + "%. Message text grows without scaling the chat panel.";
            MarkSaved("Chat font size saved.");
        }

        private void SaveChatWindowHeight()
        {
            if (Plugin.ChatWindowHeightPercent == null) return;
            int parsed;
            // ChatWindowHeightPolicy.TryParseHeightToken converts the token, which is stored as
            // returned. A refresh is then requested the same way as for the other chat size
            // settings.
            if (!ChatWindowHeightPolicy.TryParseHeightToken((_chatWindowHeightText ?? string.Empty).Trim(), out parsed))
            {
                _message = "Chat window height: enter 100-200, decimal size like 1.5, or reset. This adds vertical log space only.";
                MarkDraft("Fix chat window height to a number from 100 to 200.");
                return;
            }
            Plugin.ChatWindowHeightPercent.Value = parsed;
            Plugin.Instance?.SaveConfigFromQolMenu();
            ChatReadabilityPatch.RequestRefreshSoon();
            _chatWindowHeightText = parsed.ToString();
            _message = "Chat window height saved: " + parsed + "%. Drag the game's chat handle if you want to move it.";
            MarkSaved("Chat window height saved.");
        }

        private void SaveChatHistoryRows()
        {
            if (Plugin.ChatHistoryRows == null) return;

            var token = (_chatHistoryRowsText ?? string.Empty).Trim();
            // "reset" or "default", in any case, are replaced with
            // ChatHistoryLimitPolicy.DefaultRows before parsing.
            if (string.Equals(token, "reset", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(token, "default", StringComparison.OrdinalIgnoreCase))
                token = ChatHistoryLimitPolicy.DefaultRows.ToString();

            int parsed;
            if (!int.TryParse(token, out parsed))
            {
                _message = "Retained chat rows: enter 25-250 or reset. Default 150 is recommended for busy lobbies.";
                MarkDraft("Fix retained chat rows to a number from 25 to 250.");
                return;
            }

            // The clamped row count is what gets stored and shown back in the field.
            var applied = ChatHistoryLimitPolicy.ClampRows(parsed);
            Plugin.ChatHistoryRows.Value = applied;
            Plugin.Instance?.SaveConfigFromQolMenu();
            _chatHistoryRowsText = applied.ToString();
            _message = "Retained chat rows saved: " + applied +
                       ". Higher values use a little more memory; a higher limit set by the game or another mod is never lowered.";
            MarkSaved("Retained chat rows saved.");
        }

        private void SaveLocalChatRange()
        {
            if (Plugin.LocalChatRangeMeters == null) return;
            var token = (_localChatRangeText ?? string.Empty).Trim();
            // "reset" or "default" become LocalChatRangePolicy.DefaultMeters, formatted
            // invariantly so the parse below accepts it.
            if (string.Equals(token, "reset", StringComparison.OrdinalIgnoreCase)
                || string.Equals(token, "default", StringComparison.OrdinalIgnoreCase))
            {
                token = LocalChatRangePolicy.DefaultMeters.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            float parsed;
            // Invariant float parsing accepts the literal strings "NaN" and "Infinity", so those
            // results are rejected explicitly before clamping.
            if (!float.TryParse(token, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out parsed)
                || float.IsNaN(parsed) || float.IsInfinity(parsed))
            {
                _message = "Local chat range: enter 5-25 meters or reset. Default 15; 5 is the game's own range.";
                MarkDraft("Fix local chat range to a number from 5 to 25.");
                return;
            }

            var applied = LocalChatRangePolicy.ClampMeters(parsed);
            Plugin.LocalChatRangeMeters.Value = applied;
            Plugin.Instance?.SaveConfigFromQolMenu();
            // One-decimal invariant display, so 12.25 reads back as "12.3" even though the clamped
            // float is stored unrounded.
            _localChatRangeText = applied.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
            _message = "Local chat range saved: " + _localChatRangeText +
                " m. This only changes which nearby lines you see.";
            MarkSaved("Local chat range saved.");
        }

        private void SavePingSoundMode()
        {
            // The mode is trimmed and lowercased, so " Click " is accepted as "click". Only the
            // five listed names are stored.
            var mode = (_pingSoundModeText ?? string.Empty).Trim().ToLowerInvariant();
            if (mode == "click" || mode == "change" || mode == "error" || mode == "task" || mode == "ticket")
            {
                Plugin.PingSoundMode.Value = mode;
                // Saving a mode also turns ping sound on, and the configured ping is played
                // straight away as a preview.
                Plugin.EnablePingSound.Value = true;
                Plugin.Instance?.SaveConfigFromQolMenu();
                _pingSoundModeText = mode;
                MentionPingController.PlayConfiguredPing();
                _message = "Ping sound mode saved: " + mode + ".";
                MarkSaved("Ping sound mode saved.");
                return;
            }

            _message = "Ping sound mode: use click, change, error, task, or ticket.";
            MarkDraft("Fix ping sound mode to click, change, error, task, or ticket.");
        }

        /// <summary>
        /// Asks GalsaViaWindowCoordinator for a rect that respects the minimum window size and fits
        /// the logical screen, then replaces _windowRect with it. Callers include the resize drag
        /// and the menu scale save.
        /// </summary>
        private void ClampWindowToScreen()
        {
            var fit = GalsaViaWindowCoordinator.ResolveForFrame(
                GalsaViaPublicWindow.QolMenu,
                _windowRect,
                MinWindowWidth,
                MinWindowHeight,
                MenuDisplayScaleRuntime.LogicalScreenWidth,
                MenuDisplayScaleRuntime.LogicalScreenHeight);
            _windowRect = new Rect(fit.X, fit.Y, fit.Width, fit.Height);
        }

        /// <summary>
        /// When the component is disabled, the coordinator is told the menu is hidden and the
        /// window's hover tracking is unregistered by its numeric id.
        /// </summary>
        private void OnDisable()
        {
            GalsaViaWindowCoordinator.SetVisible(GalsaViaPublicWindow.QolMenu, false);
            GalsaViaWindowHoverScope.UnregisterWindow(47058);
        }

        /// <summary>
        /// The grip rect is in window-local coordinates, inset 8 pixels from the bottom-right
        /// corner. A mouse-down inside it starts a resize, drags grow the rect by the mouse delta,
        /// and a mouse-up ends the resize. Each handled event is consumed so the window underneath
        /// does not also act on it.
        /// </summary>
        private void DrawResizeGrip()
        {
            var grip = new Rect(_windowRect.width - ResizeGripSize - 8f, _windowRect.height - ResizeGripSize - 8f, ResizeGripSize, ResizeGripSize);
            GUI.Box(grip, new GUIContent("↘", "Drag this larger corner handle to resize the QoL Menu."), _buttonStyle);

            var e = Event.current;
            if (e == null)
                return;

            if (e.type == EventType.MouseDown && grip.Contains(e.mousePosition))
            {
                _isResizing = true;
                e.Use();
            }
            else if (_isResizing && e.type == EventType.MouseDrag)
            {
                // The window is resized by raw deltas and then refitted on every drag step, so it
                // never drops below the minimum size or grows past the screen.
                _windowRect.width += e.delta.x;
                _windowRect.height += e.delta.y;
                ClampWindowToScreen();
                e.Use();
            }
            else if (_isResizing && e.rawType == EventType.MouseUp)
            {
                _isResizing = false;
                e.Use();
            }
        }
    }
}
