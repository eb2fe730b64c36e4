/*
 * Draws part of the QoL menu window with Unity's immediate-mode GUILayout API. It covers a paged
 * view of the game's saved ban records with copy, preview and confirm controls for unbanning, a
 * SteamID64 entry for banning someone who is absent, local audit actions, self-movement controls,
 * a theme picker, a one-time lobby joke button, the footer, and config toggles. Every pass
 * rebuilds the layout from fields shared with the rest of the partial class, chiefly
 * _selectedBannedSteamId, _nativeBanPage, _offlineBanSteamIdText and _message. Ban and unban work
 * goes through Plugin.Instance, and each Confirm button is enabled only while
 * GetModerationConfirmationReadiness reports a matching preview. Every Begin layout call must be
 * matched by its End on every early-return path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using GalsaVia.QoLTweaks.Core;
using UnityEngine;

namespace GalsaVia.QoLTweaks
{
    internal sealed partial class QolMenuWindow : MonoBehaviour
    {
        /// <summary>
        /// Reads the ban records again on every pass and shows eight per page. A row must be picked
        /// explicitly before any copy or unban control appears. The selection is cleared whenever
        /// it cannot be shown safely for the current state: on a page change, a failed read, an
        /// empty list, or when its ID is no longer in the list.
        /// </summary>
        private void DrawNativeBanRecords()
        {
            // When ok is false, reason holds the text shown to the host below; the page arithmetic
            // still runs first so the header can be drawn.
            bool ok = SteamIdModerationController.TryGetNativeBanRecords(
                out IReadOnlyList<NativeBanRecord> records,
                out string reason);
            // Ceiling division by the page size of 8. For example, 17 records gives (17 + 7) / 8 =
            // 3 pages. Max keeps at least one page, so an empty list reads "page 1/1" rather than
            // "1/0".
            int pageCount = Math.Max(1, (records.Count + 8 - 1) / 8);
            // Pulls a stale page index back into range when the list shrinks between passes. For
            // example, if the host is on index 2 and the records drop to 9, pageCount becomes 2
            // and the page is clamped to index 1.
            _nativeBanPage = Mathf.Clamp(_nativeBanPage, 0, pageCount - 1);

            GUILayout.BeginVertical(_identitySectionBoxStyle);
            GUILayout.BeginHorizontal();
            GUILayout.Label(
                $"The game's ban list • {records.Count} saved • page {_nativeBanPage + 1}/{pageCount}",
                _sectionHeaderStyle);
            GUILayout.FlexibleSpace();
            // Greys out Previous on the first page. GUI.enabled is global, so it must be set back
            // to true once the pager buttons are drawn.
            GUI.enabled = _nativeBanPage > 0;
            if (GUILayout.Button(
                    new GUIContent("◀ Previous", "Show the previous eight host-native ban records."),
                    _buttonStyle,
                    GUILayout.Width(104f),
                    GUILayout.Height(28f)))
            {
                _nativeBanPage--;
                // Turning the page drops the selection, so a row that is no longer visible cannot
                // stay armed for copy or unban.
                _selectedBannedSteamId = string.Empty;
            }

            // Next is enabled only while a later page exists; with pageCount 3 that means page
            // indexes 0 and 1.
            GUI.enabled = _nativeBanPage + 1 < pageCount;
            if (GUILayout.Button(
                    new GUIContent("Next ▶", "Show the next eight host-native ban records."),
                    _buttonStyle,
                    GUILayout.Width(104f),
                    GUILayout.Height(28f)))
            {
                _nativeBanPage++;
                _selectedBannedSteamId = string.Empty;
            }

            // Restores GUI.enabled so the rows and buttons below are not drawn disabled.
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            GUILayout.Label(
                "Host-only view of the game's paired saved nickname and SteamID64 records. Select a row to copy its exact ID or create a separate unban preview. Click the selected row again, or use Clear Selection, to disarm it.",
                _smallStyle);

            // The horizontal pager group is already closed at this point, so only the outer
            // vertical box needs ending before each early return.
            if (!ok)
            {
                // Clears any earlier pick so the unban controls cannot be reached with a list that
                // failed to load.
                _selectedBannedSteamId = string.Empty;
                GUILayout.Label(
                    "The game's ban list can't be read right now (" + reason + "). Nothing is shown and no unban is offered until it can.",
                    _smallStyle);
                GUILayout.EndVertical();
                return;
            }

            if (records.Count == 0)
            {
                // Clears the selection because no row exists that it could refer to.
                _selectedBannedSteamId = string.Empty;
                GUILayout.Label("The game's native banned-player list is empty.", _smallStyle);
                GUILayout.EndVertical();
                return;
            }

            // Index range of the current page. With 17 records on page index 1, pageStart is 8 and
            // pageEnd is Min(17, 16) = 16, so rows #09 to #16 are drawn.
            int pageStart = _nativeBanPage * 8;
            int pageEnd = Math.Min(records.Count, pageStart + 8);
            for (int index = pageStart; index < pageEnd; index++)
            {
                NativeBanRecord record = records[index];
                // Ordinal comparison means only an exact SteamID64 string match counts as
                // selected; no culture or case folding is applied.
                bool selected = string.Equals(
                    _selectedBannedSteamId,
                    record.SteamId,
                    StringComparison.Ordinal);
                // Numbering follows the overall list position and is 1-based. "00" pads to at
                // least two digits, so index 8 becomes "#09" and index 99 becomes "#100". Only a
                // suffix of the ID is shown in the row; the full ID appears once the row is
                // selected.
                string label = "#" + (index + 1).ToString("00") + "  " +
                               record.DisplayName + "  •  …" +
                               PlayerIdentityEvidenceController.Suffix(record.SteamId);
                string tooltip = selected
                    ? "Selected. Click again to clear this selection."
                    : "Select this exact paired native ban record.";
                if (GUILayout.Button(
                        new GUIContent(label, tooltip),
                        selected ? _activeButtonStyle : _buttonStyle,
                        GUILayout.Height(30f)))
                {
                    // Clicking a row toggles it: the selected row clears the selection, while any
                    // other row replaces it with that row's exact ID.
                    _selectedBannedSteamId = selected ? string.Empty : record.SteamId;
                    MarkActionQuiet(
                        selected
                            ? "Cleared the selected native ban."
                            : "Selected native ban for " + record.DisplayName +
                              " (Steam …" +
                              PlayerIdentityEvidenceController.Suffix(record.SteamId) +
                              ").");
                }
            }

            // Searches the whole list, not just the current page, to resolve the selected ID to
            // its record. A null result covers both an empty selection and an ID that has since
            // left the list, for example after it was unbanned.
            NativeBanRecord selectedRecord = records.FirstOrDefault(
                candidate => string.Equals(
                    candidate.SteamId,
                    _selectedBannedSteamId,
                    StringComparison.Ordinal));
            if (selectedRecord == null)
            {
                // Normalises a vanished ID back to empty, so later passes and the readiness check
                // do not keep using it.
                _selectedBannedSteamId = string.Empty;
                GUILayout.Space(8f);
                GUILayout.Label(
                    "No saved ban is selected. Click the exact row you want to look at; GalsaVia never picks or switches it for you.",
                    _smallStyle);
                GUILayout.EndVertical();
                return;
            }

            GUILayout.Space(8f);
            GUILayout.BeginHorizontal();
            GUILayout.Label(
                "Selected native ban: " + selectedRecord.DisplayName + "  •  SteamID64 " +
                selectedRecord.SteamId,
                _labelStyle);
            GUILayout.FlexibleSpace();
            // Clear Selection closes both open groups and returns at once, so the copy and unban
            // buttons are not drawn for a record that was just deselected.
            if (GUILayout.Button(
                    new GUIContent("Clear Selection", "Deselect this native ban and disarm every selection-scoped unban control."),
                    _buttonStyle,
                    GUILayout.Width(130f),
                    GUILayout.Height(28f)))
            {
                _selectedBannedSteamId = string.Empty;
                MarkActionQuiet("Cleared the selected native ban.");
                GUILayout.EndHorizontal();
                GUILayout.EndVertical();
                return;
            }

            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(
                    new GUIContent("Copy Banned SteamID64", "Copy this exact saved native-ban Steam ID."),
                    _buttonStyle,
                    GUILayout.Height(32f)))
            {
                // Each Plugin call returns the status text to show. A null Plugin.Instance falls
                // back to a fixed not-ready message instead of calling anything.
                _message = Plugin.Instance != null
                    ? Plugin.Instance.CopySavedBanSteamIdFromQolMenu(selectedRecord.SteamId)
                    : "Copy is not ready yet.";
                MarkAction(_message);
            }

            if (GUILayout.Button(
                    new GUIContent("Preview SID Unban", "Create a safe unban preview only. A separate exact confirmation is still required."),
                    _experimentalButtonStyle,
                    GUILayout.Height(32f)))
            {
                // The preview only arms a pending unban keyed to this exact ID. The real change
                // happens through the Confirm button below.
                _message = Plugin.Instance != null
                    ? Plugin.Instance.PreviewSidUnbanFromQolMenu(selectedRecord.SteamId)
                    : "SID unban preview is not ready yet.";
                MarkActionQuiet(_message);
            }

            // Readiness is asked for the "unban" action and the selected ID on every pass, so the
            // countdown in the label updates live. Without a plugin instance, a not-ready value
            // with 0 seconds keeps Confirm disabled.
            ModerationConfirmationReadiness confirmation = Plugin.Instance != null
                ? Plugin.Instance.GetModerationConfirmationReadiness("unban", selectedRecord.SteamId)
                : new ModerationConfirmationReadiness(false, 0);
            // While not ready, the button is still drawn but cannot be clicked. GUI.enabled is
            // restored after the row.
            GUI.enabled = confirmation.IsReady;
            if (GUILayout.Button(
                    new GUIContent(
                        confirmation.IsReady
                            ? $"Confirm SID Unban  •  {confirmation.SecondsRemaining}s"
                            : "Preview Required",
                        confirmation.IsReady
                            ? "Confirm the matching saved-ban preview before its visible countdown expires."
                            : "Create a matching SID-unban preview first; confirmation stays disabled until then."),
                    confirmation.IsReady ? _enabledButtonStyle : _disabledButtonStyle,
                    GUILayout.Height(32f)))
            {
                // The confirm call gets the same selected ID that was used for the readiness check
                // in this pass.
                _message = Plugin.Instance != null
                    ? Plugin.Instance.ConfirmSidUnbanFromQolMenu(selectedRecord.SteamId)
                    : "SID unban confirmation is not ready yet.";
                MarkAction(_message);
            }

            GUI.enabled = true;
            GUILayout.EndHorizontal();
            GUILayout.Label(
                "Preview never removes a ban. Recheck the saved nickname and SteamID64, then use the exact confirmation shown locally within 30 seconds.",
                _smallStyle);
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Resets the selections, both page indexes, the SteamID64 draft and the closed-history
        /// toggle together, so none of these carry over to whatever the caller shows next.
        /// </summary>
        private void ClearLobbySafetyTransientState()
        {
            _selectedSafetySteamId = string.Empty;
            _selectedBannedSteamId = string.Empty;
            _safetyRosterPage = 0;
            _nativeBanPage = 0;
            _offlineBanSteamIdText = string.Empty;
            _showClosedIncidentHistory = false;
        }

        /// <summary>
        /// Draft, preview and confirm flow for banning a SteamID64 that is not in the lobby. The
        /// raw field text goes to each Plugin call unchanged; this method does no validation of its
        /// own.
        /// </summary>
        private void DrawOfflineBanEntry()
        {
            GUILayout.BeginVertical(_identitySectionBoxStyle);
            GUILayout.Label("Ban a Steam ID that isn't in the lobby", _sectionHeaderStyle);
            GUILayout.Label(
                "Host only. Use this when another trusted host gives you an exact SteamID64 for advance protection. GalsaVia saves the game's native ban entry without pretending the absent player was kicked.",
                _smallStyle);
            GUILayout.Label(
                "Always open and verify the Steam profile first. Reports and names never auto-fill or authorize this field.",
                _smallStyle);

            GUILayout.BeginHorizontal();
            GUILayout.Label(
                new GUIContent("SteamID64", "Paste the exact 17-digit SteamID64. Display names, profile names, suffixes, and URLs are intentionally refused here."),
                _labelStyle,
                GUILayout.Width(100f));
            // The maxLength of 17 stops input at 17 characters, the length of a SteamID64. Digits
            // and format are not checked here. A null draft is shown as empty.
            string updated = GUILayout.TextField(
                _offlineBanSteamIdText ?? string.Empty,
                17,
                _textFieldStyle,
                GUILayout.Height(30f));
            // MarkDraft fires only on an actual edit, not on every redraw, because the returned
            // text is compared ordinally with the stored draft.
            if (!string.Equals(updated, _offlineBanSteamIdText, StringComparison.Ordinal))
            {
                _offlineBanSteamIdText = updated;
                MarkDraft("Offline SteamID64 changed. Verify its profile, then preview it.");
            }

            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            if (GUILayout.Button(
                    new GUIContent("Open Steam Profile", "Open this exact SteamID64 in the Steam overlay before previewing a ban."),
                    _buttonStyle,
                    GUILayout.Height(32f)))
            {
                // Opening the profile uses the same draft text that the preview and confirm
                // buttons will use.
                _message = Plugin.Instance != null
                    ? Plugin.Instance.OpenOfflineSteamProfileFromQolMenu(_offlineBanSteamIdText)
                    : "Steam profile lookup is not ready yet.";
                MarkAction(_message);
            }

            if (GUILayout.Button(
                    new GUIContent("Preview Offline SID Ban", "Create a 30-second host-only preview. This does not save or kick anything."),
                    _experimentalButtonStyle,
                    GUILayout.Height(32f)))
            {
                _message = Plugin.Instance != null
                    ? Plugin.Instance.PreviewSidBanFromQolMenu(_offlineBanSteamIdText)
                    : "SID preview is not ready yet.";
                MarkActionQuiet(_message);
            }

            // Readiness is keyed by the "ban" action and the current draft text, so the countdown
            // tracks the ID in the field as drawn this pass.
            ModerationConfirmationReadiness confirmation = Plugin.Instance != null
                ? Plugin.Instance.GetModerationConfirmationReadiness("ban", _offlineBanSteamIdText)
                : new ModerationConfirmationReadiness(false, 0);
            // Confirm stays unclickable until a matching offline preview is ready; the enabled
            // state is reset before Clear Field is drawn.
            GUI.enabled = confirmation.IsReady;
            if (GUILayout.Button(
                    new GUIContent(
                        confirmation.IsReady
                            ? $"Confirm Preview  •  {confirmation.SecondsRemaining}s"
                            : "Preview Required",
                        confirmation.IsReady
                            ? "Confirm this exact offline-SID preview before its visible countdown expires."
                            : "Create a matching offline-SID preview first; confirmation stays disabled until then."),
                    confirmation.IsReady ? _enabledButtonStyle : _disabledButtonStyle,
                    GUILayout.Height(32f)))
            {
                _message = Plugin.Instance != null
                    ? Plugin.Instance.ConfirmSidBanFromQolMenu(_offlineBanSteamIdText)
                    : "SID confirmation is not ready yet.";
                MarkAction(_message);
            }

            GUI.enabled = true;
            if (GUILayout.Button(
                    new GUIContent("Clear Field", "Clear the local draft. This does not change saved bans."),
                    _buttonStyle,
                    GUILayout.Width(112f),
                    GUILayout.Height(32f)))
            {
                // Only the local draft is emptied; saved ban entries are not touched here.
                _offlineBanSteamIdText = string.Empty;
                MarkSaved("Cleared the offline SteamID64 draft. Saved native bans were unchanged.");
            }

            GUILayout.EndHorizontal();
            GUILayout.Label(
                "Every preview expires after 30 seconds or a lobby change. Saved entries appear below and can be reversed with Preview SID Unban plus confirmation.",
                _smallStyle);
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Shows the audit status line and two local file actions. showIdentityNote adds one extra
        /// explanatory label for callers that need it.
        /// </summary>
        private void DrawLocalAuditActions(bool showIdentityNote)
        {
            GUILayout.Label(SessionAuditController.StatusText(), _smallStyle);
            if (showIdentityNote)
            {
                GUILayout.Label(
                    "For hosts and Helpers, the chat copy also notes each sender's Steam ID. Older sessions are zipped on this computer; nothing is uploaded.",
                    _smallStyle);
            }

            GUILayout.BeginHorizontal();
            if (GUILayout.Button(
                    new GUIContent(
                        "Snapshot Now",
                        "Saves a copy of the game log right now (the newest 8 MB; the 2 newest are kept per session) and copies the snapshot's file path for you."),
                    _buttonStyle,
                    GUILayout.Height(30f)))
            {
                // SnapshotNow and CopyAuditFolder each return the status text, which is stored in
                // _message and passed to MarkAction.
                _message = SessionAuditController.SnapshotNow();
                MarkAction(_message);
            }

            if (GUILayout.Button(
                    new GUIContent("Copy Audit Folder", "Copy the local session folder path so you can review or attach the files manually."),
                    _buttonStyle,
                    GUILayout.Height(30f)))
            {
                _message = SessionAuditController.CopyAuditFolder();
                MarkAction(_message);
            }

            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Controls that act only on the local player. Every button forwards to Plugin.Instance and
        /// reports its returned text through MarkMovementResult.
        /// </summary>
        private void DrawSelfMovementTools()
        {
            // The hotkey name is read from the config entry on each pass, so the help text follows
            // any rebinding.
            GUILayout.Label(
                "These controls only move your own character. Save Pos stores one local spot; teleport returns you there. Noclip/fly resets off whenever GalsaVia loads or unloads. Press " +
                Plugin.NoclipFlyKey.Value + " anytime to toggle fly without opening this menu.",
                _smallStyle);

            GUILayout.BeginHorizontal();
            if (GUILayout.Button(
                    new GUIContent("Save Pos", "Save your current local player position. It persists locally until you replace it."),
                    _buttonStyle,
                    GUILayout.Height(30f)))
            {
                _message = Plugin.Instance != null
                    ? Plugin.Instance.SaveSelfPositionFromQolMenu()
                    : "Self movement is not ready yet.";
                MarkMovementResult(_message);
            }

            if (GUILayout.Button(
                    new GUIContent("Teleport Saved", "Teleport only your own character to the position saved by Save Pos."),
                    _buttonStyle,
                    GUILayout.Height(30f)))
            {
                _message = Plugin.Instance != null
                    ? Plugin.Instance.TeleportSelfToSavedFromQolMenu()
                    : "Self movement is not ready yet.";
                MarkMovementResult(_message);
            }

            // Both the label and the style come from Plugin.ShouldApplyNoclipFly at draw time, so
            // the button reflects fly state even when it is toggled by the hotkey.
            if (GUILayout.Button(
                    new GUIContent(
                        Plugin.ShouldApplyNoclipFly ? "Noclip / Fly: On" : "Noclip / Fly: Off",
                        "Self-only fly: WASD, Space/E up, Ctrl/Q down, Shift boost, Alt precision. Always starts off. Hotkey: " +
                        Plugin.NoclipFlyKey.Value + "."),
                    Plugin.ShouldApplyNoclipFly ? _enabledButtonStyle : _buttonStyle,
                    GUILayout.Height(30f)))
            {
                _message = Plugin.Instance != null
                    ? Plugin.Instance.ToggleNoclipFlyFromQolMenu()
                    : "Self movement is not ready yet.";
                MarkMovementResult(_message);
            }

            GUILayout.EndHorizontal();
            // Each multiplier row gets its backing text field by ref, so edits in the shared
            // helper are written back to the matching field.
            DrawSelfMovementSetting("Speed x", ref _selfSpeedText, "speed", "0.25-5; 1 is the game's normal. This also scales fly speed.");
            DrawSelfMovementSetting("Jump x", ref _selfJumpText, "jump", "0.25-5; 1 is the game's normal.");
            DrawSelfMovementSetting("Gravity x", ref _selfGravityText, "gravity", "0.1-5; 1 is the game's normal.");

            if (GUILayout.Button(
                    new GUIContent("Reset Self Movement", "Turn fly off and return speed, jump, and gravity to the game's normal 1x. Your saved position is kept."),
                    _buttonStyle,
                    GUILayout.Height(30f)))
            {
                _message = Plugin.Instance != null
                    ? Plugin.Instance.ResetSelfMovementFromQolMenu()
                    : "Self movement is not ready yet.";
                // Called after the reset call returns, so it runs against the state the reset
                // produced.
                HydrateSelfMovementFields();
                MarkMovementResult(_message);
            }
        }

        /// <summary>
        /// Draws one multiplier row. value is the caller's field, passed by ref; kind tells the
        /// plugin which multiplier to change; Reset sends the literal "reset" in place of the typed
        /// text.
        /// </summary>
        private void DrawSelfMovementSetting(string label, ref string value, string kind, string rangeHelp)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(
                new GUIContent(label, "Self-only multiplier. " + rangeHelp),
                _labelStyle,
                GUILayout.Width(110f));
            // Input is capped at 12 characters; parsing and the documented ranges are left to the
            // plugin call.
            string updated = GUILayout.TextField(value ?? string.Empty, 12, _textFieldStyle, GUILayout.Height(28f));
            if (!string.Equals(updated, value, StringComparison.Ordinal))
            {
                value = updated;
                // The edit stays a draft until Save is pressed; typing alone applies nothing.
                MarkDraft(label + " changed. Save it when ready.");
            }

            if (GUILayout.Button(
                    new GUIContent("Save", "Save " + label + ". " + rangeHelp),
                    _buttonStyle,
                    GUILayout.Width(100f),
                    GUILayout.Height(28f)))
            {
                _message = Plugin.Instance != null
                    ? Plugin.Instance.SaveSelfMovementMultiplierFromQolMenu(kind, value)
                    : "Self movement is not ready yet.";
                // Runs after both Save and Reset, so the field is rewritten from the plugin's
                // state whether or not the typed value was accepted.
                HydrateSelfMovementFields();
                MarkMovementResult(_message);
            }

            if (GUILayout.Button(
                    new GUIContent("Reset", "Return " + label + " to the game's normal 1x."),
                    _buttonStyle,
                    GUILayout.Width(100f),
                    GUILayout.Height(28f)))
            {
                _message = Plugin.Instance != null
                    ? Plugin.Instance.SaveSelfMovementMultiplierFromQolMenu(kind, "reset")
                    : "Self movement is not ready yet.";
                HydrateSelfMovementFields();
                MarkMovementResult(_message);
            }

            GUILayout.EndHorizontal();
        }

        private void DrawThemeSelector()
        {
            GUILayout.Label("Menu theme", _labelStyle);
            GUILayout.Label("Applies to the QoL Menu, Style Helper, and command/typeahead popups. Pick what is easiest on your eyes.", _smallStyle);
            // Theme buttons are laid out two per row. With five names the rows are (0, 1), (2, 3)
            // and (4), because the inner loop also stops at the end of the array.
            string[] names = GalsaViaUiTheme.Names;
            for (int index = 0; index < names.Length; index += 2)
            {
                GUILayout.BeginHorizontal();
                for (int offset = 0; offset < 2 && index + offset < names.Length; offset++)
                {
                    string name = names[index + offset];
                    // Both the stored preset and the button name are normalised and then compared
                    // ignoring case, so differently written forms of the same theme still show the
                    // check mark. A missing config entry passes null to Normalize.
                    bool selected = string.Equals(
                        GalsaViaUiTheme.Normalize(Plugin.UiThemePreset?.Value),
                        GalsaViaUiTheme.Normalize(name),
                        StringComparison.OrdinalIgnoreCase);
                    if (GUILayout.Button(
                            new GUIContent(selected ? name + " ✓" : name, "Switch all GalsaVia helper UI to " + name + "."),
                            selected ? _activeButtonStyle : _buttonStyle,
                            GUILayout.Height(30f)))
                    {
                        SetTheme(name);
                    }
                }

                GUILayout.EndHorizontal();
            }

            if (GUILayout.Button(
                    new GUIContent("Cycle Theme", "Rotate through every available GalsaVia menu theme."),
                    _buttonStyle,
                    GUILayout.Height(30f)))
            {
                // The next theme is worked out from the current stored value, then saved through
                // the same path as a direct pick.
                SetTheme(GalsaViaUiTheme.Next(Plugin.UiThemePreset?.Value));
            }

            if (GUILayout.Button(
                    new GUIContent("Reset to GalsaVia Harbor", "Return GalsaVia helper UI to the balanced cream, coral, sage, and midnight default theme."),
                    _buttonStyle,
                    GUILayout.Height(30f)))
            {
                SetTheme(GalsaViaUiTheme.DefaultThemeKey);
            }
        }

        /// <summary>
        /// Writes the normalised theme name to config and saves it. When the config entry does not
        /// exist, only a message is set and nothing is saved or marked.
        /// </summary>
        private void SetTheme(string themeName)
        {
            if (Plugin.UiThemePreset == null)
            {
                _message = "Theme config is not ready yet.";
                return;
            }

            Plugin.UiThemePreset.Value = GalsaViaUiTheme.Normalize(themeName);
            Plugin.Instance?.SaveConfigFromQolMenu();
            // Current is read after the value is assigned, so the message names the theme just
            // chosen.
            _message = "Theme set to " + GalsaViaUiTheme.Current.DisplayName + ". Other GalsaVia UI updates on the next draw.";
            MarkSaved("Theme saved.");
        }

        private void DrawDoNotPressButton()
        {
            if (GUILayout.Button(
                new GUIContent("DO NOT PRESS", "Extremely dangerous. Definitely not a harmless one-time easter egg. Probably."),
                _buttonStyle,
                GUILayout.Width(168f),
                GUILayout.Height(28f)))
            {
                // Checked before Discover marks the key, so only the very first press in this
                // tracker's state sends a lobby message.
                bool firstDiscovery = !EasterEggTracker.HasDiscovered(DoNotPressEggKey);
                string discovery = EasterEggTracker.Discover(
                    DoNotPressEggKey,
                    "GalsaVia lobby joke discovered");
                if (firstDiscovery)
                {
                    // The && short-circuits, so no send is attempted when there is no plugin
                    // instance; a failed or skipped send is reported as nothing leaving the
                    // client.
                    bool sent = Plugin.Instance != null && Plugin.Instance.TrySendDoNotPressLobbyMessage();
                    _message = sent
                        ? discovery + ". One playful line was sent to lobby chat."
                        : discovery + ". Chat was unavailable, so nothing left this client.";
                    MarkActionQuiet("Optional lobby joke requested.");
                }
                else
                {
                    _message = "Already discovered. Repeat presses stay local and send nothing.";
                    MarkActionQuiet("Optional lobby joke checked again.");
                }
            }
        }

        /// <summary>
        /// Builds the footer box from the layout resolved for this window's rect, showing the state
        /// line next to the context help text.
        /// </summary>
        private void DrawFooter()
        {
            HelpFrameLayout footer = GalsaViaHelpFrame.Resolve(
                GalsaViaPublicWindow.QolMenu,
                _windowRect);
            GalsaViaHelpFrame.BeginFooter(_footerBoxStyle, footer);
            string prominentState =
                "State: " + _stateLabel +
                " — " + _stateDetail;
            GalsaViaHelpFrame.DrawStateAndHelp(
                _footerTextStyle,
                footer,
                prominentState,
                BuildScopedFooterTooltip());
            GalsaViaHelpFrame.EndFooter();
        }

        /// <summary>
        /// Returns the tooltip of the hovered control, or a generic tip. The check guards against
        /// showing a tooltip while the pointer is elsewhere.
        /// </summary>
        private string BuildScopedFooterTooltip()
        {
            // Event.current can be null outside a GUI event; the zero vector then stands in for
            // the pointer position.
            Vector2 mouse = Event.current != null
                ? Event.current.mousePosition
                : Vector2.zero;
            // All three must hold: the hover scope reports the window with the id given here, the
            // pointer lies inside a rect at 0,0 with the window's size (window-local coordinates),
            // and the tooltip is not blank.
            if (GalsaViaWindowHoverScope.IsWindowHovered(47058)
                && new Rect(0f, 0f, _windowRect.width, _windowRect.height).Contains(mouse)
                && !string.IsNullOrWhiteSpace(GUI.tooltip))
            {
                return GUI.tooltip;
            }

            return "Tip: hover a visible QoL Menu control for exact help.";
        }

        /// <summary>
        /// Convenience overload that draws the toggle with an empty tooltip.
        /// </summary>
        private void DrawToggle(string label, ConfigEntry<bool> entry, Action afterChange = null)
        {
            DrawToggle(label, entry, string.Empty, afterChange);
        }

        private void DrawToggle(
            string label,
            ConfigEntry<bool> entry,
            string tooltip,
            Action afterChange = null)
        {
            // A missing config entry draws nothing at all, rather than a row that cannot work.
            if (entry == null)
            {
                return;
            }

            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent(label, tooltip), _labelStyle, GUILayout.Width(190f));
            if (GUILayout.Button(
                    new GUIContent(entry.Value ? "On" : "Off", tooltip),
                    entry.Value ? _enabledButtonStyle : _disabledButtonStyle,
                    GUILayout.Width(88f),
                    GUILayout.Height(30f)))
            {
                // The order is: flip, save config, set the message, show a toast, run the
                // callback, then mark saved. afterChange therefore sees the new value after it has
                // already been saved.
                entry.Value = !entry.Value;
                Plugin.Instance?.SaveConfigFromQolMenu();
                _message = label + ": " + (entry.Value ? "on." : "off.");
                Plugin.Instance?.ShowToast(label + ": " + (entry.Value ? "On" : "Off"));
                if (afterChange != null)
                {
                    afterChange();
                }
                MarkSavedQuiet(label + " saved " + (entry.Value ? "On." : "Off."));
            }

            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Spoons change through the plugin rather than by flipping the entry here, because the
        /// plugin can refuse. Only a reported change is marked saved.
        /// </summary>
        private void DrawSpoonsToggle()
        {
            if (Plugin.EnableSpoons == null)
            {
                return;
            }

            GUILayout.BeginHorizontal();
            GUILayout.Label(
                new GUIContent("Spoons", "Shows or hides your compact [1/5sp] display-name tag. Edit the number in Style Helper > Status."),
                _labelStyle,
                GUILayout.Width(190f));
            if (GUILayout.Button(
                    new GUIContent(
                        Plugin.EnableSpoons.Value ? "On" : "Off",
                        "Shows or hides your compact [1/5sp] display-name tag. Edit the number in Style Helper > Status."),
                    Plugin.EnableSpoons.Value ? _enabledButtonStyle : _disabledButtonStyle,
                    GUILayout.Width(88f),
                    GUILayout.Height(30f)))
            {
                // The target is computed from the current value before the call. changed starts as
                // false because the null-plugin branch never assigns the out value.
                bool newValue = !Plugin.EnableSpoons.Value;
                bool changed = false;
                _message = Plugin.Instance != null
                    ? Plugin.Instance.TrySetSpoonVisibilityFromMenu(newValue, out changed)
                    : "Spoons could not change because the player is not ready yet.";
                // When the plugin reports no change, the row is marked as a draft and _message
                // carries the plugin's reason.
                if (changed)
                {
                    MarkSaved("Spoons saved " + (newValue ? "On." : "Off."));
                }
                else
                {
                    MarkDraft("Spoons stayed unchanged; fix the reported problem and try again.");
                }
            }

            GUILayout.EndHorizontal();
        }
    }
}
