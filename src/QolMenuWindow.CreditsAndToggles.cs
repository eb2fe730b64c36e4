/*
 * Draws the credits, toggles and customize views of the QoL menu window with Unity's
 * immediate-mode GUILayout, so each Begin call here is paired with its End on every path. The
 * credits views turn supporter rollups and thanks cards into boxes and a grid of cards. The
 * toggles tab builds five feature sections from fixed width breakpoints and hands each a draw
 * callback. DrawFeatureSection sets the shared _textSettingLabelWidth from the section width
 * before it runs that callback. Click handlers write Plugin config entries, put the result text in
 * _message and pass it to MarkAction, MarkActionQuiet or MarkSaved.
 */
using System;
using System.Collections.Generic;
using GalsaVia.QoLTweaks.Core;
using UnityEngine;
using UnityEngine.UI;

namespace GalsaVia.QoLTweaks
{
    internal sealed partial class QolMenuWindow : MonoBehaviour
    {
        /// <summary>
        /// Toggles which supporter is selected. Choosing the same index again clears the selection
        /// to -1, and any other index replaces it: with 2 selected, picking 2 gives -1 and picking
        /// 4 gives 4. An index outside SupporterRollups is ignored and changes no state, including
        /// _tab and _message.
        /// </summary>
        private void SelectSupporterInCredits(int index)
        {
            if (index < 0 || index >= SupporterRollups.Length)
                return;

            _selectedSupporterIndex = _selectedSupporterIndex == index ? -1 : index;
            // The tab is set to 3 whether the details are being opened or closed.
            _tab = 3;
            _message = _selectedSupporterIndex < 0
                ? "Community supporter details closed."
                : "Community supporter selected: " + SupporterRollups[index].Name + ".";
            MarkActionQuiet(_message);
        }

        /// <summary>
        /// Draws nothing when no supporter is selected (-1) or when the stored index no longer fits
        /// SupporterRollups. Otherwise it draws one header box with the sanitized name and the
        /// formatted total, then one box per public message.
        /// </summary>
        private void DrawSelectedSupporterMessages()
        {
            if (_selectedSupporterIndex < 0 || _selectedSupporterIndex >= SupporterRollups.Length)
                return;

            SupporterIdentityRollup rollup = SupporterRollups[_selectedSupporterIndex];
            // The messages come from GetPublicMessages for this rollup, not from the rollup's data
            // read directly. The fallback line below appears only when that call returns an empty
            // array.
            SupporterTransaction[] messages = SupporterLedgerPolicy.GetPublicMessages(rollup);
            GUILayout.BeginVertical(_identitySectionBoxStyle, GUILayout.ExpandWidth(true));
            // The supporter name and each message text pass through SanitizeForDisplay before they
            // reach a label. The total goes through FormatReceived.
            GUILayout.Label(SupporterLedgerPolicy.SanitizeForDisplay(rollup.Name) + " ♥ " + SupporterLedgerPolicy.FormatReceived(rollup.TotalReceived) + " total", _sectionHeaderStyle);
            if (messages.Length == 0)
                GUILayout.Label("Supported with love and chose not to leave a public message.", _smallStyle);
            GUILayout.EndVertical();

            for (int index = 0; index < messages.Length; index++)
            {
                SupporterTransaction item = messages[index];
                // Space is added before every message box and again after every box except the
                // last. With three messages this gives a 6px gap above the first box and 12px
                // between boxes, with nothing trailing the last one.
                GUILayout.Space(6f);
                GUILayout.BeginVertical(_sectionBoxStyle, GUILayout.ExpandWidth(true));
                GUILayout.Label("♥ " + SupporterLedgerPolicy.FormatDateLabel(item.DateTimeUtc), _labelStyle);
                GUILayout.Label(SupporterLedgerPolicy.SanitizeForDisplay(item.Message), _smallStyle);
                GUILayout.EndVertical();
                if (index + 1 < messages.Length)
                    GUILayout.Space(6f);
            }
        }

        private void DrawCommunityCrew()
        {
            DrawThanksCardGrid(CommunityCrewCards);
        }

        /// <summary>
        /// Splits the cards into rows of `columns` cards, all drawn at one shared width. With 7
        /// cards and 3 columns, the rows start at 0, 3 and 6, and the last row holds one card. An
        /// empty list draws nothing.
        /// </summary>
        private void DrawThanksCardGrid(IReadOnlyList<ThanksCard> cards)
        {
            float availableWidth = GetContentLayoutWidth();
            int columns = GetThanksGridColumnCount(availableWidth);
            const float gap = 8f;
            // Splits the available width minus the gaps evenly across the columns, with a floor of
            // 220. At 1100 there are 3 columns, so the width is (1100 - 16) / 3 ≈ 361.3. At 680
            // there are 2 columns, giving (680 - 8) / 2 = 336. At every breakpoint the result
            // stays above 220, so the floor only applies to a single column narrower than 220,
            // where a card becomes wider than the space.
            float cardWidth = Mathf.Max(220f, (availableWidth - (gap * (columns - 1))) / columns);
            for (int start = 0; start < cards.Count; start += columns)
            {
                GUILayout.BeginHorizontal();
                // Clamps the last row so a short final row does not read past the end of the list.
                int end = Math.Min(cards.Count, start + columns);
                for (int index = start; index < end; index++)
                {
                    ThanksCard card = cards[index];
                    DrawThanksCard(card.Name, card.Received, card.Messages, cardWidth);
                    // A gap is added only between cards in a row, never after the last card.
                    if (index + 1 < end)
                        GUILayout.Space(gap);
                }
                // Absorbs the leftover width so a short last row stays packed to the left instead
                // of stretching.
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                // Vertical spacing is added only when another row follows.
                if (end < cards.Count)
                    GUILayout.Space(8f);
            }
        }

        /// <summary>
        /// Maps content width to a column count using inclusive thresholds: 1019.9 gives 2 and 1020
        /// gives 3. The toggles tab picks its columns from the window width instead of this content
        /// width.
        /// </summary>
        private static int GetThanksGridColumnCount(float availableWidth)
        {
            if (availableWidth >= 1400f) return 4;
            if (availableWidth >= 1020f) return 3;
            if (availableWidth >= 680f) return 2;
            return 1;
        }

        /// <summary>
        /// Draws one card at a fixed width with a minimum height of 118, so cards in a row start
        /// from a common height. The name and received text are labelled as given. `messages` must
        /// not be null, because its Count is read directly.
        /// </summary>
        private void DrawThanksCard(string name, string received, IReadOnlyList<string> messages, float cardWidth)
        {
            GUILayout.BeginVertical(_boxStyle, GUILayout.Width(cardWidth), GUILayout.MinHeight(118f));
            GUILayout.Label(name, _labelStyle);
            GUILayout.Label(received, _smallStyle);
            for (int index = 0; index < messages.Count; index++)
            {
                string message = messages[index];
                // Null or whitespace entries are skipped, so blank messages add no empty label
                // lines.
                if (string.IsNullOrWhiteSpace(message))
                    continue;

                GUILayout.Label(message, _smallStyle);
            }
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Lays out the five feature sections inside one box. The number of columns comes from the
        /// window width, and the section width comes from the content width. One column stacks all
        /// five sections at full width. Two columns give Comfort+Chat, then
        /// Identity+Personalization, then Accessibility at full width. Three columns give
        /// Comfort+Chat+Identity, then Personalization+Accessibility.
        /// </summary>
        private void DrawTogglesTab()
        {
            GUILayout.BeginVertical(_boxStyle, GUILayout.ExpandHeight(false));

            GUILayout.Label("Click a feature's On/Off button, then read the footer for what changed. Your saved choices remain yours.", _smallStyle);
            GUILayout.Space(8);

            // Inclusive breakpoints: 1320 or more gives 3 columns, 880 to 1319.99 gives 2, and
            // anything smaller gives 1.
            int sectionColumns = _windowRect.width >= 1320f ? 3 : (_windowRect.width >= 880f ? 2 : 1);
            float availableWidth = GetContentLayoutWidth();
            // Removes the 12px gaps between columns and splits the rest evenly. With 3 columns and
            // an available width of 1300, this is (1300 - 24) / 3 ≈ 425.3.
            float sectionWidth = (availableWidth - (sectionColumns - 1) * 12f) / sectionColumns;

            // The single-column path uses the full availableWidth for every section, so
            // sectionWidth goes unused here.
            if (sectionColumns == 1)
            {
                DrawFeatureSection("Comfort & Movement", "Reduce friction and stay informed while you move.", DrawComfortMovementToggles, availableWidth, FeatureSectionTone.Comfort);
                GUILayout.Space(12f);
                DrawFeatureSection("Chat & Readability", "Improve chat clarity, context, and everyday usability.", DrawChatReadabilityToggles, availableWidth, FeatureSectionTone.Chat);
                GUILayout.Space(12f);
                DrawFeatureSection("Identity & Safety", "Protect identity and reduce reconnect friction.", DrawIdentitySafetyToggles, availableWidth, FeatureSectionTone.Identity);
                GUILayout.Space(12f);
                DrawFeatureSection("Personalization", "Customize how your GalsaVia experience looks and feels.", DrawPersonalizationToggles, availableWidth, FeatureSectionTone.Personalization);
                GUILayout.Space(12f);
                DrawFeatureSection("Accessibility", "Helpers for sore or unsteady hands. Off until you turn them on.", DrawAccessibilityToggles, availableWidth, FeatureSectionTone.Accessibility);
            }
            else
            {
                GUILayout.BeginHorizontal();
                DrawFeatureSection("Comfort & Movement", "Reduce friction and stay informed while you move.", DrawComfortMovementToggles, sectionWidth, FeatureSectionTone.Comfort);
                GUILayout.Space(12f);
                DrawFeatureSection("Chat & Readability", "Improve chat clarity, context, and everyday usability.", DrawChatReadabilityToggles, sectionWidth, FeatureSectionTone.Chat);
                // Identity only joins the first row when there are three columns. With two columns
                // it moves to the second row below.
                if (sectionColumns == 3)
                {
                    GUILayout.Space(12f);
                    DrawFeatureSection("Identity & Safety", "Protect identity and reduce reconnect friction.", DrawIdentitySafetyToggles, sectionWidth, FeatureSectionTone.Identity);
                }
                GUILayout.EndHorizontal();

                GUILayout.Space(12f);
                GUILayout.BeginHorizontal();
                if (sectionColumns == 2)
                {
                    DrawFeatureSection("Identity & Safety", "Protect identity and reduce reconnect friction.", DrawIdentitySafetyToggles, sectionWidth, FeatureSectionTone.Identity);
                    GUILayout.Space(12f);
                    DrawFeatureSection("Personalization", "Customize how your GalsaVia experience looks and feels.", DrawPersonalizationToggles, sectionWidth, FeatureSectionTone.Personalization);
                }
                else
                {
                    // The three-column layout's second row holds only two sections, so they split
                    // the width in half instead of using sectionWidth. At 1300, each is (1300 -
                    // 12) / 2 = 644.
                    float pairWidth = (availableWidth - 12f) / 2f;
                    DrawFeatureSection("Personalization", "Customize how your GalsaVia experience looks and feels.", DrawPersonalizationToggles, pairWidth, FeatureSectionTone.Personalization);
                    GUILayout.Space(12f);
                    DrawFeatureSection("Accessibility", "Helpers for sore or unsteady hands. Off until you turn them on.", DrawAccessibilityToggles, pairWidth, FeatureSectionTone.Accessibility);
                }
                GUILayout.EndHorizontal();
                // With two columns, Accessibility is left over after two full rows, so it gets its
                // own row at full width.
                if (sectionColumns == 2)
                {
                    GUILayout.Space(12f);
                    DrawFeatureSection("Accessibility", "Helpers for sore or unsteady hands. Off until you turn them on.", DrawAccessibilityToggles, availableWidth, FeatureSectionTone.Accessibility);
                }
            }

            GUILayout.EndVertical();
        }

        /// <summary>
        /// Each DrawToggle call receives a label, the config entry it controls, the help text and,
        /// for some rows, an extra Action. Help text that names a key reads that key's current
        /// config Value each time this section is drawn.
        /// </summary>
        private void DrawComfortMovementToggles()
        {
            // The null-conditional call does nothing while Plugin.Instance is null.
            DrawToggle("Automatic Cleanup", Plugin.EnableAutoSweep, "On for fresh installs every 40 minutes, never right before or after the game's own autosave or its 30-minute cleanup; an existing saved Off choice stays Off. GalsaVia times its cleanup around the game's own cleanup. Run Cleanup Now, " + Plugin.ManualSweepKey.Value + ", and /sweep now remain independent; the game's timer is unchanged.", () => Plugin.Instance?.RunSweepRestartFromMenu());
            DrawToggle("Cleanup Note", Plugin.NotifyOnSweep, "Shows a quiet chat notice and a toast when an automatic cleanup finishes. Off by default (a note every 40 minutes is a lot in a cozy session); a cleanup you run yourself always says so.");
            DrawToggle("Extra Memory Cleanup", Plugin.ForceManagedGcCollect, "After a cleanup, also frees leftover memory. Off by default; it can cause a short stutter. Only try it if a helper asked you to.");
            DrawToggle("Host Health", Plugin.EnableHostHealthMonitor, "Background lobby-health checks for long sessions. Most useful for hosts; quiet/local unless a health action has something to report.", () => Plugin.Instance?.RestartHostHealthFromMenu());
            DrawToggle("Leave Notices", Plugin.EnableLeaveNotifications, "Shows you a local notice when someone leaves. Other players do not see it, and overlapping chat mods can make GalsaVia back off.");
            DrawToggle("Welcome Message", Plugin.EnableWelcomeMessage, "Shows two local tips once per lobby: " + Plugin.QolMenuKey.Value + "/" + Plugin.StyleMenuKey.Value + " navigation, commands/audit/profile checks, your saved Push to Talk or Voice Activation setting, and the game's Pomodoro/focus ticket + XP reminder. Never posts globally.");
            DrawToggle("Welcome Overlay", Plugin.EnableWelcomeOverlay, "Shows a dismissible on-screen how-to every time you join a lobby, separate from the chat Welcome Message above. Its Don't show this again button turns this off.");
            DrawToggle("Toast Pop-ups", Plugin.EnableToastNotifications, "Shows a brief on-screen toast alongside the usual chat line for hotkeys, rebinds, cleanups, reconnects, settings, and safety alerts -- easy to spot on a small screen or in busy chat.");
            DrawToggle("Host Announcements", Plugin.EnableHostAnnouncements, "Shows heads-up toasts the host or an assigned Helper sends with /announce, like restarts or breaks. The chat line always appears.");
            DrawToggle("Extended Camera Zoom", Plugin.EnableExtendedZoom, "Scroll to zoom much closer and farther than normal, walking or flying (desk mode keeps its own zoom). Off snaps back to the normal range.");
            // The button is the left operand of &&, so it is always drawn. A click while
            // Plugin.Instance is null simply does nothing.
            if (GUILayout.Button(new GUIContent("Show Welcome Overlay Now", "Open the welcome overlay again right now, even if you closed it or turned it off."), _buttonStyle, GUILayout.Height(30f)) && Plugin.Instance != null)
            {
                Plugin.Instance.ShowWelcomeOverlayNow();
            }
            DrawToggle("BetterMove", Plugin.EnableBetterMove, "Local movement helper: hold Shift to run and Ctrl to slow-walk. It only affects your character input.");
            DrawToggle("Focus Anywhere", Plugin.EnableFocusAnywhere, "Lets focus mode start from more places, not only the game's focus spots.");
        }

        private void DrawChatReadabilityToggles()
        {
            // The extra action copies the chat timestamp value into EnableNotificationTimestamps
            // and saves, so this one row drives both settings.
            DrawToggle("Chat + notice timestamps", Plugin.EnableChatTimestamps, "Adds local timestamps to chat plus join/leave/system notices. Use this if you like knowing when messages happened.", () =>
            {
                Plugin.EnableNotificationTimestamps.Value = Plugin.EnableChatTimestamps.Value;
                Plugin.Instance?.SaveConfigFromQolMenu();
            });
            // The format row is drawn directly under the timestamp toggle, and it appears whether
            // timestamps are on or off.
            DrawTimestampFormatRow();
            // Both readability rows pass the same RefreshVisibleChat method group as their extra
            // action.
            DrawToggle("Chat Readability", Plugin.EnableChatReadability, "Adds local outline/shadow to chat text so white or colored messages stay readable on bright maps. Does not change chat for others.", Patches.ChatReadabilityPatch.RefreshVisibleChat);
            DrawToggle("Persistent Chat Backdrop", Plugin.EnablePersistentChatBackdrop, "Keeps the chat panel/backdrop easier to read when the game exposes it. Local UI only; does not rewrite messages.", Patches.ChatReadabilityPatch.RefreshVisibleChat);
            DrawToggle("Ping Mentions", Plugin.EnablePingMentions, "Highlights messages that mention your name. Authorized lobby-wide pings are handled automatically for the host and assigned Helpers.");
            DrawToggle("Ping Sound", Plugin.EnablePingSound, "Plays your selected local ping sound when a message mentions you. Change the sound in Customize.");
            DrawToggle("Copy Chat Messages", Plugin.EnableChatCopy, "Plain left-click opens the game's ID card. Ctrl-left-click copies only the message text. Names, timestamps, statuses, and sender labels are left out.");
            DrawToggle("Chat Links", Plugin.EnableChatUrlLinks, "Recolors safe web links. Shift-left-click once copies/warns, then repeat within 10 seconds to open.");
            // This row's extra action is SessionAuditController.ReconcileEnabledState. The audit
            // action row follows it with showIdentityNote set to false.
            DrawToggle("Local Audit Exports", Plugin.EnableLocalAuditExports, "Optional, off by default. Keeps a copy of your chat and the game log on this computer for troubleshooting, one folder per session in BepInEx/GalsaViaQoLModSuite/logs. The newest 3 sessions (or 3 days, or 24 MB) stay as plain files; older ones are zipped and kept 14 days. Nothing is uploaded. Use /auditlog folder or snapshot when you need the files.", SessionAuditController.ReconcileEnabledState);
            DrawLocalAuditActions(showIdentityNote: false);
        }

        private void DrawIdentitySafetyToggles()
        {
            DrawToggle("Reconnect Guard", Plugin.EnableReconnectGuard, "If you really get disconnected, GalsaVia lets the game return to the menu (up to 10 seconds), waits the Reconnect wait (20 seconds by default, in Customize) so the host can clear your old spot, then rejoins your lobby once and checks for up to 45 seconds that you're back in. It tries at most 5 times per lobby; after that it stops, tells you, and leaves you on the menu.");
            DrawToggle("Reconnect Message", Plugin.EnableReconnectAnnouncement, "Sends the small GalsaVia reconnect success message after a guarded reconnect works.");
            DrawToggle("Enhanced Player Panel", Plugin.EnableEnhancedPlayerPanel, "Adds local @mention and ID-card buttons. Hover the game's green Steam-profile button for a verified ID check. The game's own report, ignore, kick, and ban buttons stay where they are.");
            DrawToggle("Clone Shield", Plugin.EnableCloneShield, "Warns the lobby once when someone newly matches your avatar/outfit or exact styled name. The message is a clue, not proof, and asks everyone to check Steam profiles before acting.");
            // The safety list controls sit inside the Identity & Safety section, between Clone
            // Shield and the minimap rows.
            DrawCommunityBanControls();
            DrawToggle("MiniMap ID Click", Plugin.EnableMiniMapPlayerLabels, "Click minimap player dots to open ID cards when GalsaVia can safely match the player. Floating labels stay removed for performance.");
            DrawToggle("MiniMap Friend Colors", Plugin.EnableMiniMapFriendColors, "Colors Steam friends green on your minimap. Uses cached Steam relationship data and stands down when the standalone MinimapFriends mod is installed.");
        }

        private void DrawPersonalizationToggles()
        {
            // The Spoons row comes from its own method rather than from DrawToggle and is placed
            // first in this section.
            DrawSpoonsToggle();
            DrawToggle("Style Helper", Plugin.EnableStyleUi, "Turns on Style Helper (/styleui) for names, status tags, Spoons, templates, and styled text.");
            DrawToggle("Performance Overlay", Plugin.EnablePerformanceOverlay, "Shows a small bar you can drag around with FPS / PING / RAM, plus the QoL Menu and Style Helper buttons and WORK / RELAX. As host, PING shows -- because you are the server; guests see their ping when it's known. The bar's × hides it; turn it back on here anytime.");
            DrawToggle("Extra Outfit Slots 4-9", Plugin.EnableExtendedAvatarStyles, "Adds six extra outfit slots (4 to 9) below the game's three in the avatar screen's style list. They start on. Styles 1 to 3 stay the game's own and never change; if you turn this off, your extra outfits wait for you.", Patches.AvatarStyleSlotsBridge.RefreshEnabledState);
            DrawToggle("Chalkboard Recovery", Plugin.EnableChalkboardPersistence, "Keeps local recovery copies. Use /chalk boards for 0 Stage, 1 Classroom A, and 2 Classroom B. View, save, list, delete, and refresh stay on this computer. Only the Host or an authenticated Helper can request a shared load or clear; GalsaVia rechecks the exact board and saves recovery first. Existing Chalky takes ownership when installed.");
        }

        /// <summary>
        /// Draws the safety list toggle, a row with a status button and a refresh button, and a
        /// status line under them. The status button reports through MarkActionQuiet and the
        /// refresh button through MarkAction.
        /// </summary>
        private void DrawCommunityBanControls()
        {
            DrawToggle("Community Safety List", Plugin.EnableCommunityBanListSync, "On for fresh installs. Checks the Community Safety List fully, then adds only the names your game's own ban list is missing. It never removes anything, and it can't kick, ban, or give anyone powers. Turn it Off any time. /communitybans status shows where it's at.", () => Plugin.Instance?.ReconcileCommunityBanMaintenanceFromQolMenu());
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(new GUIContent("Safety List Status", "On for fresh installs. Checks the Community Safety List fully, then adds only the names your game's own ban list is missing. It never removes anything, and it can't kick, ban, or give anyone powers. Turn it Off any time. /communitybans status shows where it's at."), _buttonStyle, GUILayout.Height(28f)))
            {
                _message = CommunityBanListController.FriendlyStatusText();
                MarkActionQuiet(_message);
            }
            if (GUILayout.Button(new GUIContent("Refresh Safety List", "Check the Community Safety List now. Your game's ban list only changes if the new copy checks out completely."), _buttonStyle, GUILayout.Height(28f)))
            {
                // The refresh result text comes back from the plugin. A fixed message is used
                // while Plugin.Instance is null.
                _message = Plugin.Instance != null ? Plugin.Instance.RefreshCommunityBanListFromQolMenu() : "The Community Safety List isn't ready yet.";
                MarkAction(_message);
            }
            GUILayout.EndHorizontal();
            // This line queries FriendlyStatusText on every draw, so it updates without either
            // button being clicked.
            GUILayout.Label(CommunityBanListController.FriendlyStatusText(), _smallStyle);
        }


/// <summary>
/// Draws the Fishing Aid toggle, whose extra action calls FishingAidRuntime.Reset, followed by
/// three tuning rows. Each DrawTextSetting row gets its draft text field by ref, a Save hint with
/// the range, a save method and a function that returns the current value for display.
/// </summary>
private void DrawAccessibilityToggles()
        {
            DrawToggle("Fishing Aid", Plugin.EnableFishingAid, "For sore or unsteady hands. Take out your rod with your fishing key (H) near water and stand still: it finds the water, casts, answers bites, plays the reel mini-game, and recasts. Press H again to stop. A cast by hand sets your preferred spot. Off by default. Also /fishaid.", () => Patches.FishingAidRuntime.Reset());
            GUILayout.Space(4f);
            GUILayout.Label("Catches are kept like normal. Tune the aid here; your changes save right away.", _smallStyle);
            GUILayout.Space(4f);
            // The current-value function falls back to the FishingAidPolicy default when the
            // config entry is null, through ?. and ??, before FormatAidNumber formats it.
            DrawTextSetting("Fishing Aid bite reaction (seconds)", ref _fishingAidReactionText, "Save 0.1-1.5", SaveFishingAidReaction, () => FormatAidNumber(Plugin.FishingAidReactionSeconds?.Value ?? FishingAidPolicy.DefaultReactionSeconds));
            DrawTextSetting("Fishing Aid last-round clicks per second", ref _fishingAidClicksText, "Save 3-15", SaveFishingAidClicks, () => FormatAidNumber(Plugin.FishingAidClicksPerSecond?.Value ?? FishingAidPolicy.DefaultClicksPerSecond));
            DrawTextSetting("Fishing Aid auto release after catch (seconds)", ref _fishingAidReleaseText, "Save 0.2-5", SaveFishingAidRelease, () => FormatAidNumber(Plugin.FishingAidReleaseSeconds?.Value ?? FishingAidPolicy.DefaultReleaseSeconds));
        }

        /// <summary>
        /// Two buttons pick the timestamp format, and the active style marks the current choice. If
        /// Use24HourTime is null, both buttons use the plain style. A click writes the value,
        /// saves, sets _message and calls MarkSaved, even when the chosen format was already
        /// active.
        /// </summary>
        private void DrawTimestampFormatRow()
        {
            GUILayout.Label("Timestamp format", _labelStyle);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(new GUIContent("12-hour AM/PM", "Show timestamps like 3:37 PM."), Plugin.Use24HourTime != null && !Plugin.Use24HourTime.Value ? _activeButtonStyle : _buttonStyle, GUILayout.ExpandWidth(true), GUILayout.Height(30f)))
            {
                Plugin.Use24HourTime.Value = false;
                Plugin.Instance?.SaveConfigFromQolMenu();
                _message = "Timestamps: 12-hour format with AM/PM.";
                MarkSaved(_message);
            }
            GUILayout.Space(6f);
            if (GUILayout.Button(new GUIContent("24-hour", "Show timestamps like 15:37 without AM/PM."), Plugin.Use24HourTime != null && Plugin.Use24HourTime.Value ? _activeButtonStyle : _buttonStyle, GUILayout.ExpandWidth(true), GUILayout.Height(30f)))
            {
                Plugin.Use24HourTime.Value = true;
                Plugin.Instance?.SaveConfigFromQolMenu();
                _message = "Timestamps: 24-hour format.";
                MarkSaved(_message);
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Draws a titled box of the given width in the tone's style, then runs drawContent inside
        /// it. A null callback leaves the box with just its title and description.
        /// </summary>
        private void DrawFeatureSection(string title, string description, Action drawContent, float width, FeatureSectionTone tone)
        {
            GUIStyle sectionStyle = GetFeatureSectionStyle(tone);
            // This field is shared, so it must be set before drawContent runs so that rows inside
            // use a label width scaled to this section. It is 42% of the width, clamped to
            // 170–340. A width of 425.3 gives about 178.6, a width of 300 gives 126 raised to 170,
            // and a width of 1000 gives 420 cut to 340. After the call the field keeps the last
            // section's value.
            _textSettingLabelWidth = Mathf.Clamp(width * 0.42f, 170f, 340f);

            GUILayout.BeginVertical(sectionStyle, GUILayout.Width(width), GUILayout.ExpandHeight(false));
            GUILayout.Label(title, _sectionHeaderStyle);
            GUILayout.Label(description, _smallStyle);
            GUILayout.Space(5f);
            drawContent?.Invoke();
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Maps each tone to its box style. Any other value falls back to _sectionBoxStyle.
        /// </summary>
        private GUIStyle GetFeatureSectionStyle(FeatureSectionTone tone)
        {
            switch (tone)
            {
                case FeatureSectionTone.Comfort:
                    return _comfortSectionBoxStyle;
                case FeatureSectionTone.Chat:
                    return _chatSectionBoxStyle;
                case FeatureSectionTone.Identity:
                    return _identitySectionBoxStyle;
                case FeatureSectionTone.Personalization:
                    return _personalizationSectionBoxStyle;
                case FeatureSectionTone.Accessibility:
                    return _accessibilitySectionBoxStyle;
                case FeatureSectionTone.Experimental:
                    return _experimentalBoxStyle;
                default:
                    return _sectionBoxStyle;
            }
        }

        /// <summary>
        /// Maps each tone to its accent colour from _theme. Any other value falls back to the
        /// theme's LabelText colour.
        /// </summary>
        private Color GetFeatureSectionAccent(FeatureSectionTone tone)
        {
            switch (tone)
            {
                case FeatureSectionTone.Comfort:
                    return _theme.ComfortAccent;
                case FeatureSectionTone.Chat:
                    return _theme.ChatAccent;
                case FeatureSectionTone.Identity:
                    return _theme.IdentityAccent;
                case FeatureSectionTone.Personalization:
                    return _theme.PersonalizationAccent;
                case FeatureSectionTone.Accessibility:
                    return _theme.AccessibilityAccent;
                case FeatureSectionTone.Experimental:
                    return _theme.ExperimentalAccent;
                default:
                    return _theme.LabelText;
            }
        }

        /// <summary>
        /// Draws the Style Helper button and the settings sections. At least
        /// CustomizeTwoColumnMinWidth of window width gives two columns: General, Hotkeys and
        /// Mentions on the left, Self Movement and Chat on the right, and Text Limits at full width
        /// below. Narrower windows stack every section in a different order, with Self Movement
        /// second.
        /// </summary>
        private void DrawCustomizeTab()
        {
            GUILayout.BeginVertical(_boxStyle, GUILayout.ExpandHeight(false));
            GUILayout.Label("Customize safely", _sectionHeaderStyle);
            GUILayout.Label("Every editable row has Save and Undo. Undo discards an unsaved draft or restores the value from before your last Save.", _smallStyle);
            // The visibility is read once so that the button's label and its style agree for this
            // draw, even though a click flips it.
            bool styleHelperVisible = Plugin.IsStyleHelperVisible;
            if (GUILayout.Button(new GUIContent(styleHelperVisible ? "Close Style Helper" : "Open Style Helper", "Open or close the helper for names, status tags, colors, templates, and Spoons."), styleHelperVisible ? _enabledButtonStyle : _buttonStyle, GUILayout.Height(34f)))
            {
                _message = Plugin.Instance != null ? Plugin.Instance.ToggleStyleUiFromQolMenu() : "Plugin is not ready.";
                MarkAction(_message);
            }
            GUILayout.Space(8);

            bool twoColumnSettings = _windowRect.width >= CustomizeTwoColumnMinWidth;
            float availableWidth = GetContentLayoutWidth();
            // In two columns, each one gets half the width after a 12px gap. An available width of
            // 1000 gives (1000 - 12) / 2 = 494.
            float columnWidth = twoColumnSettings ? (availableWidth - 12f) / 2f : availableWidth;

            if (twoColumnSettings)
            {
                GUILayout.BeginHorizontal();
                // Each column is its own fixed-width vertical group, so the two columns can grow
                // to different heights inside the horizontal row.
                GUILayout.BeginVertical(GUILayout.Width(columnWidth));
                DrawSettingsSection("General", "Safe housekeeping timing.", DrawGeneralSettings, columnWidth);
                GUILayout.Space(12f);
                DrawHotkeysSection(columnWidth);
                GUILayout.Space(12f);
                DrawSettingsSection("Mentions & Pings", "Choose how local alerts look and sound.", DrawPingSettings, columnWidth);
                GUILayout.EndVertical();
                GUILayout.Space(12f);
                GUILayout.BeginVertical(GUILayout.Width(columnWidth));
                DrawSelfMovementSection(columnWidth);
                GUILayout.Space(12f);
                DrawSettingsSection("Chat & Readability", "Scale text, space, outline, and retained history independently.", DrawChatSettings, columnWidth);
                GUILayout.EndVertical();
                GUILayout.EndHorizontal();
                GUILayout.Space(12f);
                DrawSettingsSection("Text Limits", "Defaults favor stability; power users may raise them.", DrawTextLimitSettings, availableWidth);
            }
            else
            {
                DrawSettingsSection("General", "Safe housekeeping timing.", DrawGeneralSettings, columnWidth);
                GUILayout.Space(12f);
                DrawSelfMovementSection(columnWidth);
                GUILayout.Space(12f);
                DrawHotkeysSection(columnWidth);
                GUILayout.Space(12f);
                DrawSettingsSection("Mentions & Pings", "Choose how local alerts look and sound.", DrawPingSettings, columnWidth);
                GUILayout.Space(12f);
                DrawSettingsSection("Chat & Readability", "Scale text, space, outline, and retained history independently.", DrawChatSettings, columnWidth);
                GUILayout.Space(12f);
                DrawSettingsSection("Text Limits", "Defaults favor stability; power users may raise them.", DrawTextLimitSettings, columnWidth);
            }

            GUILayout.EndVertical();
        }
    }
}
