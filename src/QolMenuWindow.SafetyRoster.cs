/*
 * Draws two safety panels of the QoL menu with Unity IMGUI: a review list of open Clone Shield
 * incidents, and a searchable, paged roster of verified live players with actions for the selected
 * row. The panels share three fields: `_safetyRosterQuery`, `_safetyRosterPage` and
 * `_selectedSafetySteamId`. Through these, the incident buttons can jump the roster to a victim or
 * suspect. Each ban, kick or mute is done in two steps: a preview, then a confirm button that is
 * enabled only while `GetModerationConfirmationReadiness` reports the matching preview as ready.
 * Every `GUI.enabled` change is reset to true after its group, and every Begin/End layout call
 * stays paired, even on early returns.
 */
using System;
using System.Linq;
using GalsaVia.QoLTweaks.Core;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GalsaVia.QoLTweaks
{
    internal sealed partial class QolMenuWindow : MonoBehaviour
    {
        /// <summary>
        /// Renders the incident box once per OnGUI pass; every button acts by incident id through
        /// `CloneIncidentActionController` and reports its text through `_message`.
        /// </summary>
        private void DrawCloneIncidentReview()
        {
            // Fetched once per pass, so the header count, the empty message, the four rows and the
            // overflow note all describe the same snapshot.
            var open = CloneIncidentActionController.GetOpenIncidents();
            GUILayout.BeginVertical(_identitySectionBoxStyle);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Clone Shield incidents • " + open.Count + " open", _sectionHeaderStyle);
            GUILayout.FlexibleSpace();
            // The flag is read lower down in this same pass, so history shows or hides on the
            // frame of the click.
            if (GUILayout.Button(new GUIContent(_showClosedIncidentHistory ? "Hide History" : "Show History", "Show or hide resolved and locally dismissed incident history."), _buttonStyle, GUILayout.Width(104f), GUILayout.Height(28f)))
                _showClosedIncidentHistory = !_showClosedIncidentHistory;
            GUILayout.EndHorizontal();
            GUILayout.Label("Case numbers (C001, C002...) are just a shortcut on this computer. The Steam IDs stay exact. Resolve for Lobby clears the highlights for everyone with QoL once the host or a Helper sends it.", _smallStyle);
            // The `&&` short-circuit means the button is not laid out at all when there are no
            // open incidents.
            if (open.Count > 0 && GUILayout.Button(new GUIContent("Dismiss All Open Locally", "Clear every open Clone Shield advisory and highlight on this client only. This never bans, changes Helpers, or publishes lobby state. Use /sidincident dismiss-all for the same action."), _buttonStyle, GUILayout.Height(30f)))
            {
                CloneIncidentActionController.TryDismissAllOpenLocal(out _message);
                MarkAction(_message);
                // Closes the vertical group opened above before leaving early, and skips drawing
                // rows from the snapshot that was just dismissed.
                GUILayout.EndVertical();
                return;
            }
            if (open.Count == 0)
                GUILayout.Label("No open incidents. Clone Shield highlights and moderation protections are clear on this client.", _smallStyle);
            // At most four incident cards are drawn, taken in the order the controller returns
            // them; the rest are only counted in the note below.
            foreach (var incident in open.Take(4))
            {
                GUILayout.BeginVertical(_boxStyle);
                GUILayout.Label(incident.Id + "  •  " + incident.MatchType + "  •  " + incident.StableId, _labelStyle);
                // `Suffix` shows only a short tail of the SteamID after the ellipsis; the full ID
                // is reachable through the copy buttons.
                GUILayout.Label("Protected victim: " + incident.VictimLabel + "  •  …" + PlayerIdentityEvidenceController.Suffix(incident.VictimSteamId), _smallStyle);
                GUILayout.Label("Suspect: " + incident.SuspectLabel + "  •  …" + PlayerIdentityEvidenceController.Suffix(incident.SuspectSteamId), _smallStyle);
                GUILayout.BeginHorizontal();
                // Hands off to `SelectSafetyPlayer`, which clears the roster search and moves its
                // page so the chosen row can be shown below.
                if (GUILayout.Button(new GUIContent("Select Victim", "Select the protected player in the player list above. Ban buttons stay blocked for them."), _buttonStyle, GUILayout.Height(28f)))
                    SelectSafetyPlayer(incident.VictimSteamId);
                if (GUILayout.Button(new GUIContent("Select Suspect", "Select the possible copier in the player list above so you can check their Steam profile."), _buttonStyle, GUILayout.Height(28f)))
                    SelectSafetyPlayer(incident.SuspectSteamId);
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                if (GUILayout.Button(new GUIContent("Copy Victim ID", "Copy the protected victim's exact SteamID64."), _buttonStyle, GUILayout.Height(28f)))
                {
                    // The boolean picks the side: false copies the victim's ID and true copies the
                    // suspect's, matching the button labels.
                    CloneIncidentActionController.TryCopySteamId(incident.Id, false, out _message);
                    MarkAction(_message);
                }
                if (GUILayout.Button(new GUIContent("Copy Suspect ID", "Copy the suspect's exact SteamID64."), _buttonStyle, GUILayout.Height(28f)))
                {
                    CloneIncidentActionController.TryCopySteamId(incident.Id, true, out _message);
                    MarkAction(_message);
                }
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                if (GUILayout.Button(new GUIContent("Preview Suspect Ban", "Create a safe preview for the exact suspect. Confirmation remains separate."), _experimentalButtonStyle, GUILayout.Height(28f)))
                {
                    // Only creates a preview for the suspect's exact ID; when `Plugin.Instance` is
                    // null, a not-ready message is shown instead.
                    _message = Plugin.Instance != null ? Plugin.Instance.PreviewSidBanFromQolMenu(incident.SuspectSteamId) : "SID preview is not ready yet.";
                    MarkActionQuiet(_message);
                }
                // Readiness is requested on every pass, so the seconds shown on the confirm label
                // count down live; the `(false, 0)` fallback keeps confirm disabled before the
                // plugin exists.
                var suspectBanReadiness = Plugin.Instance != null ? Plugin.Instance.GetModerationConfirmationReadiness("ban", incident.SuspectSteamId) : new ModerationConfirmationReadiness(false, 0);
                // When the suspect preview is not ready, the confirm button is greyed out and
                // clicks on it are ignored.
                GUI.enabled = suspectBanReadiness.IsReady;
                if (GUILayout.Button(new GUIContent(suspectBanReadiness.IsReady ? "Confirm Suspect Ban  •  " + suspectBanReadiness.SecondsRemaining + "s" : "Preview Required", suspectBanReadiness.IsReady ? "Confirm the matching exact-suspect preview before its visible countdown expires." : "Create a matching suspect-ban preview first; confirmation stays disabled until then."), suspectBanReadiness.IsReady ? _enabledButtonStyle : _disabledButtonStyle, GUILayout.Height(28f)))
                {
                    _message = Plugin.Instance != null ? Plugin.Instance.ConfirmSidBanFromQolMenu(incident.SuspectSteamId) : "SID confirmation is not ready yet.";
                    MarkAction(_message);
                }
                // Restores input before the Resolve and Dismiss buttons, which must stay clickable
                // whatever the ban readiness.
                GUI.enabled = true;
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                if (GUILayout.Button(new GUIContent("Resolve for Lobby", "Host or Helper: mark this incident handled and clear its victim/suspect highlights for compatible QoL clients."), _enabledButtonStyle, GUILayout.Height(28f)))
                {
                    // The controller decides whether this client may resolve the incident; its
                    // outcome comes back through `_message`.
                    CloneIncidentActionController.TryResolveForLobby(incident.Id, out _message);
                    MarkActionQuiet(_message);
                }
                if (GUILayout.Button(new GUIContent("Dismiss Locally", "Remove this advisory incident and its highlights on this client only. No moderation state changes."), _buttonStyle, GUILayout.Height(28f)))
                {
                    CloneIncidentActionController.TryDismissLocal(incident.Id, out _message);
                    MarkAction(_message);
                }
                GUILayout.EndHorizontal();
                GUILayout.EndVertical();
            }
            // Appears only when some open incidents were cut off by the four-card limit above.
            if (open.Count > 4) GUILayout.Label("Showing the newest 4 open incidents. Use /sidlist for a short summary, dismiss the ones you've handled, or dismiss all on this computer to clear the list.", _smallStyle);
            if (_showClosedIncidentHistory)
            {
                // Only closed entries (any state other than Open) are listed, capped at twelve per
                // pass.
                var history = CloneIncidentActionController.GetIncidentHistory()
                    .Where(item => item.State != CloneIncidentState.Open)
                    .Take(12)
                    .ToArray();
                GUILayout.Space(8f);
                // A "+" is added at exactly twelve because the cap hides whether more exist; for
                // example, 12 closed entries and 30 closed entries both read "12+".
                GUILayout.Label("Closed history • " + history.Length + (history.Length == 12 ? "+" : string.Empty), _labelStyle);
                foreach (var item in history)
                    GUILayout.Label(item.Id + "  •  " + item.State + "  •  victim …" + PlayerIdentityEvidenceController.Suffix(item.VictimSteamId) + "  •  suspect …" + PlayerIdentityEvidenceController.Suffix(item.SuspectSteamId), _smallStyle);
                if (GUILayout.Button(new GUIContent("Clear Closed History", "Remove resolved and locally dismissed history. Open incidents are never removed by this button."), _buttonStyle, GUILayout.Height(28f)))
                {
                    // The returned count drives the wording: 1 gives "incident", while 0 or 3 give
                    // "incidents".
                    var cleared = CloneIncidentActionController.ClearClosedHistory();
                    _message = "Cleared " + cleared + " closed Clone Shield " + (cleared == 1 ? "incident" : "incidents") + ".";
                    MarkAction(_message);
                }
            }
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Shows a given SteamID in the roster: it clears the search, stores the ID (null becomes
        /// empty), then sets the page from the row's position in `GetVerifiedRoster`, with eight
        /// rows per page.
        /// </summary>
        private void SelectSafetyPlayer(string steamId)
        {
            // The query is cleared before the next draw, so the change check in
            // `DrawVerifiedSafetyRoster` sees equal strings and does not wipe the selection just
            // made.
            _safetyRosterQuery = string.Empty;
            _selectedSafetySteamId = steamId ?? string.Empty;
            var index = PlayerIdentityEvidenceController.GetVerifiedRoster().ToList().FindIndex(item => string.Equals(item.SteamId, _selectedSafetySteamId, StringComparison.Ordinal));
            // Integer division picks the page; for example, index 17 gives page 2 (rows 16–23). If
            // the ID is not found, the page is left as it was, and the draw method later clamps it
            // and drops the selection if the row is absent.
            if (index >= 0) _safetyRosterPage = index / 8;
        }

        /// <summary>
        /// Draws the search box, the paged list of matched rows, and the detail card for the
        /// selected row; `isHost` decides whether the host moderation policy also gates the action
        /// buttons.
        /// </summary>
        private void DrawVerifiedSafetyRoster(System.Collections.Generic.IReadOnlyList<PlayerIdentityEvidence> liveRoster, string rosterStatus, bool isHost)
        {
            GUILayout.BeginVertical(_identitySectionBoxStyle);
            GUILayout.Label("Find a verified live player", _labelStyle);
            GUILayout.Label("Type part of a name (even its style codes), a Steam name, 4 or more Steam ID digits, _host, _self, or a pattern. Searching only narrows the list to matched players; it never gives anyone ban powers.", _smallStyle);
            GUILayout.Label(rosterStatus, _smallStyle);
            GUILayout.BeginHorizontal();
            // The previous value is kept so a change made by typing can be detected after
            // `TextField` returns; input is capped at 96 characters.
            var previousQuery = _safetyRosterQuery;
            _safetyRosterQuery = GUILayout.TextField(_safetyRosterQuery ?? string.Empty, 96, _textFieldStyle, GUILayout.Height(30f));
            // Any edit to the filter restarts at page 0 and drops the selection, so an earlier
            // choice never carries over into a different match list.
            if (!string.Equals(previousQuery, _safetyRosterQuery, StringComparison.Ordinal))
            {
                _safetyRosterPage = 0;
                _selectedSafetySteamId = string.Empty;
            }
            if (GUILayout.Button(new GUIContent("Clear", "Show every currently verified row again."), _buttonStyle, GUILayout.Width(72f), GUILayout.Height(30f)))
            {
                _safetyRosterQuery = string.Empty;
                _safetyRosterPage = 0;
                _selectedSafetySteamId = string.Empty;
            }
            GUILayout.EndHorizontal();
            // The filter runs on every pass against the live roster passed in; any status text it
            // returns is shown under the box.
            var roster = PlayerIdentityEvidenceController.FilterVerifiedRoster(liveRoster, _safetyRosterQuery, out var filterStatus);
            if (!string.IsNullOrWhiteSpace(filterStatus)) GUILayout.Label(filterStatus, _smallStyle);
            // The search box is closed here, so the early returns below leave no layout group
            // open.
            GUILayout.EndVertical();
            GUILayout.Space(8f);
            // This is ceiling division with at least one page: 0 rows gives 1, 8 rows give 1, 9
            // rows give 2, and 17 rows give 3.
            var pageCount = Math.Max(1, (roster.Count + 8 - 1) / 8);
            // Keeps the page valid when the match list shrinks; for example, page index 2 with
            // only 9 rows becomes index 1.
            _safetyRosterPage = Mathf.Clamp(_safetyRosterPage, 0, pageCount - 1);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Matched players • " + roster.Count + "/" + liveRoster.Count + " shown • page " + (_safetyRosterPage + 1) + "/" + pageCount, _labelStyle);
            GUILayout.FlexibleSpace();
            // Previous is disabled on the first page and Next on the last, so the page cannot
            // leave the clamped range.
            GUI.enabled = _safetyRosterPage > 0;
            if (GUILayout.Button(new GUIContent("◀ Previous", "Show the previous eight verified current-lobby rows."), _buttonStyle, GUILayout.Width(104f), GUILayout.Height(28f)))
            {
                // Turning a page clears the selection, just as a filter change does.
                _safetyRosterPage--;
                _selectedSafetySteamId = string.Empty;
            }
            GUI.enabled = _safetyRosterPage + 1 < pageCount;
            if (GUILayout.Button(new GUIContent("Next ▶", "Show the next eight verified current-lobby rows."), _buttonStyle, GUILayout.Width(104f), GUILayout.Height(28f)))
            {
                _safetyRosterPage++;
                _selectedSafetySteamId = string.Empty;
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            GUILayout.Label("Select a row below; GalsaVia keeps the exact SteamID64 attached to that selection. No retyping is needed.", _smallStyle);

            // The two messages tell apart an unmatched live list (empty query) and a filter that
            // excludes everyone.
            if (roster.Count == 0)
            {
                GUILayout.Label(string.IsNullOrWhiteSpace(_safetyRosterQuery)
                    ? "The player list isn't matched yet. Close and reopen the game's player list, then come back here."
                    : "No current verified player matches this filter. Clear it or add more exact detail.", _smallStyle);
                return;
            }

            // Slices the current page; for example, page index 1 with 13 rows draws indices 8 to
            // 12.
            var start = _safetyRosterPage * 8;
            var end = Math.Min(roster.Count, start + 8);
            for (var index = start; index < end; index++)
            {
                var item = roster[index];
                // Rows are matched to the selection by exact ordinal SteamID, never by display
                // name.
                var selected = string.Equals(_selectedSafetySteamId, item.SteamId, StringComparison.Ordinal);
                // `RosterIndex` is zero-based and is shown as two digits, so index 4 appears as
                // "#05".
                var label = "#" + (item.RosterIndex + 1).ToString("00") + "  " + item.DisplayName + "  •  …" + PlayerIdentityEvidenceController.Suffix(item.SteamId) + "  •  " + item.Role;
                var tooltip = selected ? "Selected. Click again to clear this player selection." : "Select this exact verified player-to-SteamID row.";
                if (GUILayout.Button(new GUIContent(label, tooltip), selected ? _activeButtonStyle : _buttonStyle, GUILayout.Height(30f)))
                {
                    // Clicking the selected row again clears it; clicking any other row selects
                    // that row's exact SteamID.
                    _selectedSafetySteamId = selected ? string.Empty : item.SteamId;
                    MarkActionQuiet(selected ? "Cleared the selected player." : "Selected " + item.DisplayName + " (Steam …" + PlayerIdentityEvidenceController.Suffix(item.SteamId) + ").");
                }
            }

            // The lookup runs over the whole filtered roster, not just the visible page, so a
            // selection made on another page is still found.
            var selectedEvidence = roster.FirstOrDefault(item => string.Equals(item.SteamId, _selectedSafetySteamId, StringComparison.Ordinal));
            if (selectedEvidence == null)
            {
                // If the selected row is no longer in the match list, the selection is cleared
                // rather than moved to another player.
                _selectedSafetySteamId = string.Empty;
                GUILayout.Space(8f);
                GUILayout.Label("No player is selected. Click the player you want to look at; GalsaVia never switches your selection to someone else when the list changes.", _smallStyle);
                return;
            }

            GUILayout.Space(10f);
            GUILayout.BeginVertical(_identitySectionBoxStyle);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Selected player", _sectionHeaderStyle);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(new GUIContent("Clear Selection", "Deselect this player and disarm every selection-scoped moderation control."), _buttonStyle, GUILayout.Width(130f), GUILayout.Height(28f)))
            {
                _selectedSafetySteamId = string.Empty;
                MarkActionQuiet("Cleared the selected player.");
                // Closes the horizontal and vertical groups opened for the card before returning,
                // so no action is drawn for a player who was just deselected.
                GUILayout.EndHorizontal();
                GUILayout.EndVertical();
                return;
            }
            GUILayout.EndHorizontal();
            GUILayout.Label(selectedEvidence.DisplayName + "  •  " + selectedEvidence.Role, _labelStyle);
            GUILayout.Label("Steam persona: " + (string.IsNullOrWhiteSpace(selectedEvidence.SteamPersona) ? "not cached" : selectedEvidence.SteamPersona), _smallStyle);
            GUILayout.Label("SteamID64: " + selectedEvidence.SteamId, _smallStyle);
            GUILayout.Label("Verified live row #" + (selectedEvidence.RosterIndex + 1) + " • PlayerID " + selectedEvidence.NetworkPlayerId, _smallStyle);
            GUILayout.Label("Name exactly as typed, with its style codes (you can copy it):", _smallStyle);
            // A TextArea lets the raw name be selected and copied; its return value is discarded,
            // so edits never change the shown evidence.
            GUILayout.TextArea(selectedEvidence.DisplayNameRaw ?? string.Empty, _textFieldStyle, GUILayout.MinHeight(42f), GUILayout.MaxHeight(70f));
            var selectedIsLocal = selectedEvidence.IsLocal;
            // The role text is split on '•' and each part is trimmed; for example, "HOST • VICTIM"
            // marks the row as both host and victim, while the victim check uses a substring match
            // anywhere in the role.
            var selectedIsHost = selectedEvidence.Role.Split('•').Any(role => role.Trim().StartsWith("HOST", StringComparison.Ordinal));
            var selectedIsHelper = selectedEvidence.Role.Split('•').Any(role => role.Trim().StartsWith("HELPER", StringComparison.Ordinal));
            var selectedIsCurrentVictim = selectedEvidence.Role.Contains("VICTIM");
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(new GUIContent("Copy SteamID64", "Copy this exact verified 17-digit Steam ID to the clipboard."), _buttonStyle, GUILayout.Height(32f)))
            {
                _message = Plugin.Instance != null ? Plugin.Instance.CopySteamIdFromQolMenu(selectedEvidence.SteamId) : "Copy is not ready yet.";
                MarkAction(_message);
            }
            if (GUILayout.Button(new GUIContent("Open Steam Profile", "Open this exact Steam account in the Steam overlay for identity verification."), _buttonStyle, GUILayout.Height(32f)))
            {
                _message = Plugin.Instance != null ? Plugin.Instance.OpenSteamProfileFromQolMenu(selectedEvidence.SteamId) : "Steam profile lookup is not ready yet.";
                MarkAction(_message);
            }
            // Helper buttons appear only when `Plugin.CanManageHelpers()` allows it, and are
            // disabled for a host row; the label and the requested state both come from whether
            // the row is already a Helper.
            if (Plugin.CanManageHelpers())
            {
                GUI.enabled = !selectedIsHost;
                if (GUILayout.Button(new GUIContent(selectedIsHelper ? "Remove Helper" : "Add Helper", "Manage your persistent host-owned Helper list. Exact SteamIDs keep access stable across lobbies you recreate."), _buttonStyle, GUILayout.Height(32f)))
                {
                    _message = Plugin.Instance != null ? Plugin.Instance.UpdateHelperFromQolMenu(selectedEvidence.SteamId, !selectedIsHelper) : "Helper controls are not ready yet.";
                    MarkAction(_message);
                }
                GUI.enabled = true;
            }
            GUILayout.EndHorizontal();
            if (GUILayout.Button(new GUIContent("Copy Identity Evidence", "Copy one note with the shown name, the name with its style codes, the Steam name, the exact Steam ID, the player's row and PlayerID, and their role. Nothing is sent to chat."), _buttonStyle, GUILayout.Height(32f)))
            {
                _message = Plugin.Instance != null ? Plugin.Instance.CopyIdentityEvidenceFromQolMenu(selectedEvidence.SteamId) : "Identity evidence copy is not ready yet.";
                MarkAction(_message);
            }
            // This button is offered only for rows whose role mentions VICTIM or SUSPECT, and it
            // dismisses by exact SteamID.
            if ((selectedEvidence.Role.Contains("VICTIM") || selectedEvidence.Role.Contains("SUSPECT")) && GUILayout.Button(new GUIContent("Clear This Player's Incident Flags Locally", "Dismiss every open Clone Shield incident involving this exact verified row on this client. Lifecycle evidence remains in the local audit; no ban, Helper, or lobby state changes."), _buttonStyle, GUILayout.Height(32f)))
            {
                CloneIncidentActionController.TryDismissOpenForVerifiedPlayer(selectedEvidence.SteamId, out _message);
                MarkAction(_message);
            }
            // A row counts as protected if it is this client, the host, a Helper, or the current
            // victim; any one of these disables every preview and confirm below.
            var roleIsProtected = selectedIsLocal || selectedIsHost || selectedIsHelper || selectedIsCurrentVictim;
            var banReadiness = Plugin.Instance != null ? Plugin.Instance.GetModerationConfirmationReadiness("ban", selectedEvidence.SteamId) : new ModerationConfirmationReadiness(false, 0);
            // The policy decision is consulted only when this client is host; for non-hosts, the
            // `!isHost ||` terms below skip it.
            var moderationSurface = HostModerationSurfacePolicy.Evaluate(isHost, true, selectedIsLocal, banReadiness.IsReady);
            // Label priority is victim, then self, host, Helper; for example, a host who is also a
            // victim reads "Protected Victim".
            var banLabel = selectedIsCurrentVictim ? "Protected Victim" : selectedIsLocal ? "Protected Self" : selectedIsHost ? "Protected Host" : selectedIsHelper ? "Protected Helper" : "Preview SID Ban";
            var banTooltip = roleIsProtected ? "This verified role is protected from GalsaVia ban previews." : "Create a safe preview only. The exact target is revalidated and still requires a separate confirmation.";
            // Preview needs an unprotected row and, for a host, `CanArmHostRemove`.
            GUI.enabled = !roleIsProtected && (!isHost || moderationSurface.CanArmHostRemove);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(new GUIContent(banLabel, banTooltip), _experimentalButtonStyle, GUILayout.Height(32f)))
            {
                _message = Plugin.Instance != null ? Plugin.Instance.PreviewSidBanFromQolMenu(selectedEvidence.SteamId) : "SID preview is not ready yet.";
                MarkActionQuiet(_message);
            }
            // Confirm also needs a ready ban preview for this exact ID and, for a host,
            // `CanExecuteHostRemove`.
            GUI.enabled = !roleIsProtected && banReadiness.IsReady && (!isHost || moderationSurface.CanExecuteHostRemove);
            if (GUILayout.Button(new GUIContent(banReadiness.IsReady ? "Confirm Exact SID Ban  •  " + banReadiness.SecondsRemaining + "s" : "Preview Required", banReadiness.IsReady ? "Confirm the matching exact-player preview before its visible countdown expires." : "Create a matching SID-ban preview first; confirmation stays disabled until then."), banReadiness.IsReady ? _enabledButtonStyle : _disabledButtonStyle, GUILayout.Height(32f)))
            {
                _message = Plugin.Instance != null ? Plugin.Instance.ConfirmSidBanFromQolMenu(selectedEvidence.SteamId) : "SID confirmation is not ready yet.";
                MarkAction(_message);
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            // Kick and mute reuse the same protection flag, host flag, policy decision and SteamID
            // as the ban row, each under its own action name.
            DrawSelectedRowLiveAction("kick", "Preview Kick", "Confirm Kick", "Kick = ban through the game's own flow, wait until the player is gone (max 20 s), then unban. If they are still here at 20 s the ban stays and you are told.", roleIsProtected, isHost, moderationSurface, selectedEvidence.SteamId);
            DrawSelectedRowLiveAction("mute", "Preview Mute", "Confirm Mute", "Lobby-wide mute: the host stops relaying this player's chat to everyone for this hosting session, including you. Their own messages stop appearing for them too, so they will notice. Voice is unaffected.", roleIsProtected, isHost, moderationSurface, selectedEvidence.SteamId);
            GUILayout.Label("Your own row is marked SELF and automatically protected; a host never adds itself as a Helper. A ban preview never acts immediately. Recheck the profile, then use the explicit confirmation shown locally. Protected victims, host, Helpers, self, and ambiguous rows are blocked.", _smallStyle);
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Draws one preview/confirm pair for a named action; the action string is passed to
        /// readiness, preview and confirm alike, so each action keeps a preview separate from the
        /// others.
        /// </summary>
        private void DrawSelectedRowLiveAction(string action, string previewLabel, string confirmLabelBase, string explanation, bool isProtectedRole, bool isHost, HostModerationSurfaceDecision moderationSurface, string steamId)
        {
            var readiness = Plugin.Instance != null ? Plugin.Instance.GetModerationConfirmationReadiness(action, steamId) : new ModerationConfirmationReadiness(false, 0);
            GUILayout.Space(4f);
            GUILayout.Label(explanation, _smallStyle);
            // Both buttons here are gated on `CanArmHostRemove` for hosts, and confirm also needs
            // a ready preview of this action for this SteamID.
            GUI.enabled = !isProtectedRole && (!isHost || moderationSurface.CanArmHostRemove);
            GUILayout.BeginHorizontal();
            // A protected row shows "Protected" in place of the preview label, alongside the
            // disabled state set just above.
            if (GUILayout.Button(new GUIContent(isProtectedRole ? "Protected" : previewLabel, "Create a safe preview only. The exact live row is revalidated and still requires a separate confirmation."), _experimentalButtonStyle, GUILayout.Height(32f)))
            {
                _message = Plugin.Instance != null ? Plugin.Instance.PreviewSidLiveActionFromQolMenu(action, steamId) : "SID preview is not ready yet.";
                MarkActionQuiet(_message);
            }
            GUI.enabled = !isProtectedRole && readiness.IsReady && (!isHost || moderationSurface.CanArmHostRemove);
            if (GUILayout.Button(new GUIContent(readiness.IsReady ? confirmLabelBase + "  •  " + readiness.SecondsRemaining + "s" : "Preview Required", readiness.IsReady ? "Confirm the matching exact-player preview before its visible countdown expires." : "Create a matching preview first; confirmation stays disabled until then."), readiness.IsReady ? _enabledButtonStyle : _disabledButtonStyle, GUILayout.Height(32f)))
            {
                _message = Plugin.Instance != null ? Plugin.Instance.ConfirmSidLiveActionFromQolMenu(action, steamId) : "SID confirmation is not ready yet.";
                MarkAction(_message);
            }
            // Resets input so controls drawn after this pair are not left disabled.
            GUI.enabled = true;
            GUILayout.EndHorizontal();
        }
    }
}
