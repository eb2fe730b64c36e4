/*
 * Renders the Lobby Safety tab of the QoL menu with Unity's immediate-mode GUILayout, choosing
 * what to draw from the local access state reported by SteamIdModerationController.
 * DrawLobbySafetyTab is the entry point. It leaves the tab for denied users and shows a waiting
 * panel to helpers whose host has not answered. Otherwise it stacks the shared sections and adds
 * host-only cards above and below them. Button handlers call into controllers and policies, keep
 * the returned text in _message, and report it through MarkAction or MarkActionQuiet. Scroll
 * positions, the journal filter and the readiness-card snapshot live in fields, so they persist
 * from one GUI pass to the next.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using GalsaVia.QoLTweaks.Contracts;
using GalsaVia.QoLTweaks.Core;
using Object = UnityEngine.Object;

namespace GalsaVia.QoLTweaks
{
    internal sealed partial class QolMenuWindow : MonoBehaviour
    {
        /// <summary>
        /// The Lobby Safety tab. The host sees the readiness and welcome cards, player matching,
        /// the roster and, at the bottom, offline bans, ban records and the host journal; an
        /// assigned Helper sees the shared parts only.
        /// </summary>
        private void DrawLobbySafetyTab()
        {
            bool isHost;
            // The access state drives every branch below, and isHost separately gates the
            // host-only cards and buttons. The second out value is discarded.
            LobbySafetyAccessState access = SteamIdModerationController.GetLocalAccessState(out isHost, out _);

            // Non-host, non-helper: step off the tab instead of rendering a private panel.
            if (access == LobbySafetyAccessState.Denied)
            {
                // Resetting _tab to 0 moves the menu to the first tab on the following frame.
                // Zeroing the scroll and clearing transient Lobby Safety state means a later
                // visit, after access is granted, starts fresh.
                _tab = 0;
                _contentScroll = Vector2.zero;
                ClearLobbySafetyTransientState();
                GUILayout.Label(SteamIdModerationController.LobbySafetyDeniedMessage, _smallStyle);
                return;
            }

            // ExpandHeight(false) keeps the box hugging its content instead of greedily filling
            // whatever vertical space is left over.
            GUILayout.BeginVertical(_boxStyle, GUILayout.ExpandHeight(false));
            GUILayout.Label(isHost ? "Host Tools" : "Safety", _sectionHeaderStyle);

            if (isHost)
            {
                // Host-only cards are drawn above the shared matching controls; helpers skip
                // straight to DrawIdentityResyncControls.
                DrawHostReadinessCard();
                GUILayout.Space(10f);
                DrawHostMotdCard();
                GUILayout.Space(10f);
            }

            // This runs for every non-denied user, including a helper still waiting for the host,
            // so the display refresh button is available before the host answers.
            DrawIdentityResyncControls(access, isHost);
            GUILayout.Space(10f);

            if (access == LobbySafetyAccessState.HelperWaitingForHost)
            {
                GUILayout.Label("Helper assigned • waiting for the host", _labelStyle);
                GUILayout.Label("You're an assigned Helper here. Your tools unlock by themselves once the host's GalsaVia answers. No command needed.", _smallStyle);
                GUILayout.Space(8f);

                if (GUILayout.Button(new GUIContent("Check Again", "Check again now. GalsaVia also keeps checking on its own."), _buttonStyle, GUILayout.Height(32f)))
                {
                    // This calls the same access check as Check My Access. The returned text is
                    // stored in _message, but the quiet report below uses a fixed hint instead.
                    _message = Plugin.Instance != null
                        ? Plugin.Instance.CheckModerationAccessFromQolMenu()
                        : "Helper / Safety is not ready yet.";

                    MarkActionQuiet("Checked again. Your tools unlock as soon as the host's GalsaVia answers.");
                }

                // The early return must close the vertical group opened above; otherwise
                // GUILayout's begin/end groups would be left unbalanced for the rest of the
                // window.
                GUILayout.EndVertical();
                return;
            }

            GUILayout.Label(isHost
                ? "Host access. Act only after checking the Steam profile for the exact current row; Clone Shield is an advisory clue, not proof."
                : "Helper access assigned by this host. Act only after checking the Steam profile for the exact current row; the host rechecks every request.", _smallStyle);
            GUILayout.Space(8f);

            // The roster and its status string are fetched fresh on every GUI pass and handed
            // together to the roster drawer.
            IReadOnlyList<PlayerIdentityEvidence> verifiedRoster =
                PlayerIdentityEvidenceController.GetVerifiedRoster(out string verifiedRosterStatus);
            DrawVerifiedSafetyRoster(verifiedRoster, verifiedRosterStatus, isHost);

            GUILayout.Space(10f);
            GUILayout.BeginVertical(_identitySectionBoxStyle);
            GUILayout.Label("Other mods", _labelStyle);
            GUILayout.Label(Plugin.GetDefensiveCompatibilitySummary(), _smallStyle);
            // The fixed explanation is followed by the list's current status text, so the label
            // changes as that status changes.
            GUILayout.Label("The Community Safety List is checked on this computer. It never removes your own ban entries, a bad download is thrown away, and it can't kick, ban, or give anyone powers. " + CommunityBanListController.FriendlyStatusText(), _smallStyle);
            GUILayout.EndVertical();

            GUILayout.Space(10f);
            GUILayout.BeginVertical(_identitySectionBoxStyle);
            GUILayout.Label("Local Audit Exports", _labelStyle);
            DrawLocalAuditActions(showIdentityNote: true);
            GUILayout.EndVertical();

            GUILayout.Space(10f);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(new GUIContent("Check My Access", "Shows whether you are the current host, a host-assigned Helper, or a regular player."), _buttonStyle, GUILayout.Height(32f)))
            {
                _message = Plugin.Instance != null
                    ? Plugin.Instance.CheckModerationAccessFromQolMenu()
                    : "Lobby Safety is not ready yet.";

                // Checking access changes nothing, so it reports quietly. Clear All Helpers below
                // edits the persistent helper list and reports through MarkAction.
                MarkActionQuiet(_message);
            }

            // isHost is tested first so the button is never created for helpers; with the operands
            // swapped, GUILayout would draw it for everyone.
            if (isHost && GUILayout.Button(new GUIContent("Clear All Helpers", "Remove every Helper from your persistent host-owned list. Your own host access remains."), _buttonStyle, GUILayout.Height(32f)))
            {
                _message = Plugin.Instance != null
                    ? Plugin.Instance.ResetHelpersFromQolMenu()
                    : "Lobby Safety is not ready yet.";

                MarkAction(_message);
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(10f);
            // Clone incident review is shared by hosts and ready helpers; the host-only sections
            // follow it.
            DrawCloneIncidentReview();

            if (isHost)
            {
                GUILayout.Space(12f);
                DrawOfflineBanEntry();
                GUILayout.Space(12f);
                DrawNativeBanRecords();
                GUILayout.Space(12f);
                DrawHostJournalBox();
            }

            // Closes the outer box opened before the header.
            GUILayout.EndVertical();
        }

        /// <summary>
        /// The host journal: a filtered, scrollable list of journal rows with copy buttons and
        /// the journal file's path. Refused actions are tinted.
        /// </summary>
        private void DrawHostJournalBox()
        {
            GUILayout.BeginVertical(_identitySectionBoxStyle);
            GUILayout.Label("Host journal", _labelStyle);
            GUILayout.Label("Every ban, unban, kick or mute made through GalsaVia (yours, a Helper's, or the game's own Ban buttons): who did it, to whom, the RECONNECTED/LOADING label and whether it worked. Hover a row for the full line with the Steam ID and reason; click it to copy. Always on while you host, and saved to the file below.", _smallStyle);
            GUILayout.Label(HostJournalBoxPolicy.PinnedStatusLine(HostJournalController.LatestStatus, HostJournalController.StatusChangeCount), _smallStyle);

            GUILayout.BeginHorizontal();
            // These toggles behave as one radio group. The active one returns true and reassigns
            // its own value, and clicking an inactive one switches the filter. Clicking the active
            // one returns false and changes nothing, so exactly one filter is always selected.
            if (GUILayout.Toggle(_hostJournalFilter == HostJournalBoxFilter.AllActions, new GUIContent("Actions", "Bans, unbans, kicks and mutes, newest first (the last 100)."), _buttonStyle, GUILayout.Width(80f))) { _hostJournalFilter = HostJournalBoxFilter.AllActions; }
            if (GUILayout.Toggle(_hostJournalFilter == HostJournalBoxFilter.Status, new GUIContent("Status", "Lobby or health changes, plus a check-in every 5 minutes (last 20)."), _buttonStyle, GUILayout.Width(80f))) { _hostJournalFilter = HostJournalBoxFilter.Status; }
            if (GUILayout.Toggle(_hostJournalFilter == HostJournalBoxFilter.RefusedOnly, new GUIContent("Refused only", "Actions GalsaVia refused, with the reason on hover."), _buttonStyle, GUILayout.Width(110f))) { _hostJournalFilter = HostJournalBoxFilter.RefusedOnly; }
            GUILayout.FlexibleSpace();

            // Rows are built on every pass from fresh snapshots of both lists, and Select keeps
            // the ones matching the filter. They are computed before the copy button so the copy
            // uses exactly the rows drawn below.
            IReadOnlyList<HostJournalRow> rows = HostJournalBoxPolicy.Select(
                HostJournalController.SnapshotActionsNewestFirst(),
                HostJournalController.SnapshotStatusNewestFirst(),
                _hostJournalFilter);

            if (GUILayout.Button(new GUIContent("Copy last 20", "Copies the newest 20 rows of this view as full lines."), _buttonStyle, GUILayout.Width(110f)))
            {
                // CopyBlock receives the current view and the row limit from HostJournalBoxPolicy,
                // so a filter change also changes what is copied.
                GUIUtility.systemCopyBuffer = HostJournalBoxPolicy.CopyBlock(rows, HostJournalBoxPolicy.CopyRowCount);
                MarkAction("Host journal rows copied.");
            }
            GUILayout.EndHorizontal();

            // An empty view gets a short 36-pixel box for its single placeholder line; any rows
            // get a fixed 160-pixel scroll area. The scroll position is kept in a field between
            // passes.
            _hostJournalScroll = GUILayout.BeginScrollView(_hostJournalScroll, GUILayout.Height(rows.Count == 0 ? 36f : 160f));
            if (rows.Count == 0)
            {
                // The placeholder wording follows the filter: an empty Refused only view says
                // nothing was refused, while the other views report no rows yet.
                GUILayout.Label(_hostJournalFilter == HostJournalBoxFilter.RefusedOnly ? "Nothing refused this session." : "No rows yet this session.", _smallStyle);
            }

            foreach (HostJournalRow row in rows)
            {
                // Only Action rows that failed are tinted; Status rows are never tinted, whatever
                // their Success value.
                bool refusedAction = row.Kind == HostJournalRowKind.Action && !row.Success;
                // The colour is saved before tinting and restored after each row's button, so the
                // tint cannot spill into later rows or the rest of the menu.
                Color previousColor = GUI.contentColor;
                if (refusedAction)
                {
                    GUI.contentColor = new Color(1f, 0.78f, 0.55f, 1f);
                }

                // The button label is the short line and its tooltip is the full display line.
                // Clicking copies the full line, not the shortened label.
                if (GUILayout.Button(new GUIContent(HostJournalBoxPolicy.ToShortLine(row), HostJournalFormat.ToDisplayLine(row)), _smallStyle))
                {
                    GUIUtility.systemCopyBuffer = HostJournalFormat.ToDisplayLine(row);
                    MarkAction("Host journal row copied.");
                }

                GUI.contentColor = previousColor;
            }
            GUILayout.EndScrollView();

            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            // The journal file path is shown as plain text, and the button beside it copies the
            // same path.
            GUILayout.Label(HostJournalController.FilePath, _smallStyle);
            if (GUILayout.Button(new GUIContent("Copy Path", "Copies the journal file path to the clipboard."), _buttonStyle, GUILayout.Width(90f)))
            {
                GUIUtility.systemCopyBuffer = HostJournalController.FilePath;
                MarkAction("Host journal path copied.");
            }
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Wraps the MOTD settings in the section box style; only the host branch of
        /// DrawLobbySafetyTab calls it.
        /// </summary>
        private void DrawHostMotdCard()
        {
            GUILayout.BeginVertical(_identitySectionBoxStyle);
            GUILayout.Label("Lobby welcome message (MOTD)", _labelStyle);
            GUILayout.Label("What QoL players see when they join a lobby you host. Room for the full message.", _smallStyle);
            GUILayout.Space(4f);
            DrawMotdSettings();
            GUILayout.EndVertical();
        }

        /// <summary>
        /// The host readiness card. Its data is captured on the layout pass (or on first draw) so
        /// the layout and repaint passes render the same controls.
        /// </summary>
        private void DrawHostReadinessCard()
        {
            // IMGUI calls OnGUI several times per frame, a Layout pass followed by Repaint and
            // input passes, and GUILayout needs the same controls in each. Refreshing only on
            // Layout, or on the first draw when a non-Layout event arrives before any capture,
            // keeps the passes in step.
            if (Event.current.type == EventType.Layout || !_hostCardCaptured)
            {
                _hostCardPresentation = HostConsoleController.CapturePresentation();
                _hostCardHasCapability = HostConsoleController.HasCapabilitySnapshot;
                // Without a snapshot a default value is stored. It is never read, because the
                // capability block below is guarded by _hostCardHasCapability.
                _hostCardCapability = _hostCardHasCapability
                    ? HostConsoleController.LastCapabilitySnapshot
                    : default(GalsaViaHostCapabilitySnapshotV1);
                // The details flag is captured with the rest, so the card's layout does not change
                // partway through a frame.
                _hostCardShowDetails = _showHostToolsTechnicalDetails;
                _hostCardCaptured = true;
            }

            HostToolsPresentation presentation = _hostCardPresentation;
            GUILayout.BeginVertical(_identitySectionBoxStyle);
            GUILayout.Label(presentation.Heading, _sectionHeaderStyle);
            GUILayout.Label("What this means: " + presentation.Meaning, _smallStyle);
            GUILayout.Label("What to do: " + presentation.Advice, _smallStyle);
            GUILayout.Space(6f);
            GUILayout.Label(presentation.PlayerSummary, _smallStyle);
            GUILayout.Label(presentation.CleanupSummary, _smallStyle);
            GUILayout.Label(presentation.ReconnectSummary, _smallStyle);
            GUILayout.Label(presentation.LargeLobbySummary, _smallStyle);
            GUILayout.Label(presentation.LargeLobbyChatSummary, _smallStyle);
            GUILayout.Space(6f);

            if (GUILayout.Button(new GUIContent(_hostCardShowDetails ? "Hide technical details" : "Show technical details", "Optional support details for troubleshooting. Most hosts can leave these hidden."), _buttonStyle, GUILayout.Height(28f)))
            {
                // This flips the live flag, not the captured copy, so the card shows or hides
                // details from the next Layout capture. The live flag also drives the support line
                // in DrawIdentityResyncControls.
                _showHostToolsTechnicalDetails = !_showHostToolsTechnicalDetails;
            }
            if (_hostCardShowDetails)
            {
                GUILayout.Label(presentation.TechnicalDetails, _smallStyle);
            }

            if (GUILayout.Button(new GUIContent("Check game moderation buttons", "Read-only compatibility check for the game's Mute, Ignore, Report, and Host Remove buttons. It does not act on any player."), _buttonStyle, GUILayout.Height(30f)))
            {
                // The audit is read-only; its result text is shown quietly.
                _message = HostConsoleController.AuditNativeModerationUi();
                MarkActionQuiet(_message);
            }

            if (_hostCardHasCapability)
            {
                GalsaViaHostCapabilitySnapshotV1 capability = _hostCardCapability;
                GUILayout.Space(8f);
                GUILayout.Label(capability.Title, _labelStyle);
                GUILayout.Label(capability.Summary, _smallStyle);
                GUILayout.BeginHorizontal();
                // Each button is drawn only when its bit is set in the snapshot's Actions mask.
                // For example, a mask holding only RefreshSnapshot shows just Refresh status. The
                // mask test comes first, so a disallowed action never creates a button.
                if ((capability.Actions & GalsaViaHostCapabilityActionMaskV1.RefreshSnapshot) != 0
                    && GUILayout.Button("Refresh status", _buttonStyle, GUILayout.Height(28f)))
                {
                    // The out message is reported whether or not TryExecuteCapability succeeds;
                    // its return value is not checked.
                    HostConsoleController.TryExecuteCapability(GalsaViaHostCapabilityActionV1.RefreshSnapshot, out _message);
                    MarkActionQuiet(_message);
                }
                if ((capability.Actions & GalsaViaHostCapabilityActionMaskV1.ResetMovement) != 0
                    && GUILayout.Button("Reset movement", _buttonStyle, GUILayout.Height(28f)))
                {
                    HostConsoleController.TryExecuteCapability(GalsaViaHostCapabilityActionV1.ResetMovement, out _message);
                    // Reset movement reports through MarkAction, while the two status checks
                    // beside it report quietly.
                    MarkAction(_message);
                }
                if ((capability.Actions & GalsaViaHostCapabilityActionMaskV1.AuditNativeModeration) != 0
                    && GUILayout.Button("Check game buttons", _buttonStyle, GUILayout.Height(28f)))
                {
                    HostConsoleController.TryExecuteCapability(GalsaViaHostCapabilityActionV1.AuditNativeModeration, out _message);
                    MarkActionQuiet(_message);
                }
                GUILayout.EndHorizontal();
            }

            GUILayout.EndVertical();
        }

        private void DrawIdentityResyncControls(LobbySafetyAccessState accessState, bool isHost)
        {
            // Help text is rebuilt on every pass from the current resync coverage and the caller's
            // role, so labels and button captions track the live state.
            IdentityResyncHelpPresentation help = IdentityResyncHelpPolicy.Describe(
                PlayerIdentityEvidenceController.GetIdentityResyncCoverage(),
                isHost);

            // Distinct background for this section, mirroring the Other mods panel rather than
            // sharing the section's main body style.
            GUILayout.BeginVertical(_identitySectionBoxStyle);
            GUILayout.Label("Player matching and safe host actions", _labelStyle);
            GUILayout.Label(help.StatusHeading, _smallStyle);
            GUILayout.Label("What this means: " + help.WhatThisMeans, _smallStyle);
            GUILayout.Label("What to do: " + help.WhatToDo, _smallStyle);

            GUILayout.Space(4f);
            GUILayout.Label("Step 1 - safe display refresh", _smallStyle);
            GUILayout.Label(help.RefreshExplanation, _smallStyle);
            if (isHost)
            {
                GUILayout.Label(
                    "Runs by itself every 15 minutes while you host (rescan and relabel only, never a moderation action). It writes no journal row; the journal keeps decisions and changes.",
                    _smallStyle);
            }
            GUILayout.BeginHorizontal();
            // The refresh button has no role check, so hosts, ready helpers and waiting helpers
            // all get it.
            if (GUILayout.Button(new GUIContent(help.RefreshButtonLabel, help.RefreshExplanation), _buttonStyle, GUILayout.Height(30f)))
            {
                string refreshResult = IdentityResyncController.ExecuteMenuAction("refresh");
                // Coverage is read again after the action runs, so the formatted message reflects
                // the state after the refresh.
                _message = IdentityResyncHelpPolicy.FormatActionResult(
                    "refresh",
                    refreshResult,
                    PlayerIdentityEvidenceController.GetIdentityResyncCoverage());
                MarkActionQuiet(_message);
            }

            // Waiting helpers never see the recheck button; only the host or a helper in the
            // HelperReady state can use it.
            if ((isHost || accessState == LobbySafetyAccessState.HelperReady)
                && GUILayout.Button(new GUIContent(help.RecheckButtonLabel, help.RecheckExplanation + " " + help.ExpectedResult), _buttonStyle, GUILayout.Height(30f)))
            {
                // The host sends the "repair" intent and a helper sends "request". The same intent
                // is passed to FormatActionResult so the message matches the action taken.
                string recheckIntent = isHost ? "repair" : "request";
                string recheckResult = IdentityResyncController.ExecuteMenuAction(recheckIntent);
                _message = IdentityResyncHelpPolicy.FormatActionResult(
                    recheckIntent,
                    recheckResult,
                    PlayerIdentityEvidenceController.GetIdentityResyncCoverage());
                MarkActionQuiet(_message);
            }
            GUILayout.EndHorizontal();

            GUILayout.Label("Step 2 - host recheck: " + help.RecheckExplanation, _smallStyle);
            GUILayout.Label(help.ExpectedResult, _smallStyle);
            GUILayout.Label("Still not fixed? " + help.RecoveryAdvice, _smallStyle);
            GUILayout.Label("These buttons repair GalsaVia's player-list matching only. They do not fix lag, voice chat, or a player's internet connection.", _smallStyle);
            // This reads the live details flag directly, unlike the readiness card, which uses the
            // captured copy.
            if (_showHostToolsTechnicalDetails)
            {
                GUILayout.Label("Support details (safe to ignore): " + IdentityResyncController.StatusText(), _smallStyle);
            }

            GUILayout.EndVertical();
        }
    }
}
