/*
 * Draws the QoL menu as a Unity IMGUI window that opens with a resolved position, then redraws on
 * every OnGUI pass while visible. On open, ToggleVisible asks the window coordinator for a rect
 * that fits the logical screen, reloads field values and takes a fresh statistics snapshot. OnGUI
 * registers the window's physical rect for hover tracking and applies the display-scale matrix. It
 * then draws through GUI.Window and restores the matrix in a finally block. DrawWindow stacks the
 * header, the tab row, a scroll view holding the tab chosen by _tab, then the footer, the resize
 * grip and the header drag area. The tab index and the content scroll position are shared state,
 * and every tab switch resets them together.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using GalsaVia.QoLTweaks.Core;
using UnityEngine;

namespace GalsaVia.QoLTweaks
{
    internal sealed partial class QolMenuWindow : MonoBehaviour
    {
        /// <summary>
        /// Minimum size handed to the window coordinator each time the menu opens.
        /// </summary>
        private const float MinWindowWidth = 920f;
        private const float MinWindowHeight = 640f;
        private const float ResizeGripSize = 42f;
        private const float FooterHeight = 120f;
        private const float ContentChromeHeight = 272f;
        /// <summary>
        /// Subtracted from the window width to get the usable content width, so a 920-wide window
        /// lays out content 824 wide.
        /// </summary>
        private const float ContentHorizontalChrome = 96f;
        private const string DoNotPressEggKey = "menu_do_not_press";

        /// <summary>
        /// Drives OnGUI; every change is mirrored to the window coordinator so other windows see
        /// the menu's state.
        /// </summary>
        private bool _visible;
        /// <summary>
        /// Tells ResolveForOpen whether this window has been opened before. It is set after the
        /// first resolved open and is never cleared here.
        /// </summary>
        private bool _hasOpened;
        /// <summary>
        /// DrawWindow turns 4 back into 0 when the safety tab is not offered. Any value other than
        /// 0 to 3 draws the safety tab if it is offered, and Main otherwise.
        /// </summary>
        private int _tab; // 0 = Main, 1 = Toggles, 2 = Customize, 3 = Credits / Other, 4 = lobby-safety access-gated tab
        private const float CustomizeTwoColumnMinWidth = 1100f;
        private int _safetyRosterPage;
        private int _nativeBanPage;
        private bool _showClosedIncidentHistory;
        private bool _showHostToolsTechnicalDetails;
        private bool _hostCardCaptured;
        private HostToolsPresentation _hostCardPresentation;
        private bool _hostCardHasCapability;
        private Contracts.GalsaViaHostCapabilitySnapshotV1 _hostCardCapability;
        private bool _hostCardShowDetails;
        private int _selectedSupporterIndex;
        /// <summary>
        /// Reset to zero on every tab change, so a newly chosen tab always starts scrolled to the
        /// top.
        /// </summary>
        private Vector2 _contentScroll;
        private Vector2 _hostJournalScroll;
        private HostJournalBoxFilter _hostJournalFilter;

        /// <summary>
        /// Every style below is built by EnsureStyles, which OnGUI calls before any drawing that
        /// uses them.
        /// </summary>
        private GUIStyle _windowStyle;
        private GUIStyle _headerBoxStyle;
        private GUIStyle _headerStyle;
        private GUIStyle _labelStyle;
        private GUIStyle _smallStyle;
        private GUIStyle _buttonStyle;
        private GUIStyle _activeButtonStyle;
        private GUIStyle _enabledButtonStyle;
        private GUIStyle _disabledButtonStyle;
        private GUIStyle _experimentalButtonStyle;
        private GUIStyle _boxStyle;
        private GUIStyle _sectionBoxStyle;
        private GUIStyle _comfortSectionBoxStyle;
        private GUIStyle _chatSectionBoxStyle;
        private GUIStyle _identitySectionBoxStyle;
        private GUIStyle _personalizationSectionBoxStyle;
        private GUIStyle _accessibilitySectionBoxStyle;
        private GUIStyle _experimentalBoxStyle;
        private GUIStyle _sectionHeaderStyle;
        private GUIStyle _navigationHintStyle;
        private GUIStyle _footerBoxStyle;
        private GUIStyle _footerTextStyle;
        private GUIStyle _textFieldStyle;
        /// <summary>
        /// Painted over the whole window at local origin, and only when it is non-null.
        /// </summary>
        private Texture2D _windowBackgroundTexture;
        private bool _isResizing;
        private int _renderedTextureGeneration = -1;
        private GalsaViaUiThemePalette _theme;

        /// <summary>
        /// Null whenever the last capture failed, which makes DrawFocusPulse show the unavailable
        /// reason instead of metrics.
        /// </summary>
        private StatisticsPulseSnapshot _statisticsPulse;
        private bool _suppressSaveToast;

        internal bool IsVisible => _visible;

        /// <summary>
        /// Flips visibility and reports it to the coordinator. Closing only drops the hover
        /// registration, while opening resolves the rect and refreshes what the menu shows.
        /// </summary>
        public void ToggleVisible()
        {
            _visible = !_visible;
            GalsaViaWindowCoordinator.SetVisible(GalsaViaPublicWindow.QolMenu, _visible);
            if (!_visible)
            {
                // The same window id is registered on every visible OnGUI pass, so it has to be
                // unregistered here or the hidden menu would still claim the hover area.
                GalsaViaWindowHoverScope.UnregisterWindow(47058);
            }
            if (_visible)
            {
                // The coordinator gets the previous rect, the minimum size and the logical screen
                // size, and returns the rect to use for this open.
                var fitResult = GalsaViaWindowCoordinator.ResolveForOpen(
                    GalsaViaPublicWindow.QolMenu,
                    _hasOpened,
                    _windowRect,
                    MinWindowWidth,
                    MinWindowHeight,
                    MenuDisplayScaleRuntime.LogicalScreenWidth,
                    MenuDisplayScaleRuntime.LogicalScreenHeight);
                // Replaces the stored rect wholesale, so a position set by an earlier drag holds
                // only if the coordinator keeps it.
                _windowRect = new Rect(fitResult.X, fitResult.Y, fitResult.Width, fitResult.Height);
                _hasOpened = true;
                // Hydration runs on every open, so values edited elsewhere while the menu was
                // closed show up when it is reopened.
                HydrateFields();
                // Opening reads only the cheap stats; achievements are counted only through the
                // Refresh button.
                RefreshStatisticsPulse(includeAchievements: false);
                MarkSavedQuiet("Loaded saved menu values. Edit Customize fields to start a draft.");
            }
        }

        // Opens the existing QoL Menu to Host Tools for an authorized Host.
        internal bool ShowHostConsole()
        {
            // Both conditions must hold: the safety tab must be offered and the access must be
            // Host. Helper states return false and leave the tab and scroll untouched.
            if (!Plugin.ShouldShowLobbySafetyTab(out var safetyAccess, out _) ||
                safetyAccess != LobbySafetyAccessState.Host)
            {
                return false;
            }

            // The tab is set before ToggleVisible so the first drawn frame already shows Host
            // Tools.
            _tab = 4;
            _contentScroll = Vector2.zero;
            // Only toggles when hidden, because toggling an open menu would close it. An open menu
            // just switches tab and scroll.
            if (!_visible)
            {
                ToggleVisible();
            }
            return true;
        }

        private void OnGUI()
        {
            // While hidden, visibility is still reported each frame, and the method returns before
            // styles are built or the window is drawn.
            if (!_visible)
            {
                GalsaViaWindowCoordinator.SetVisible(GalsaViaPublicWindow.QolMenu, false);
                return;
            }

            GalsaViaWindowCoordinator.SetVisible(GalsaViaPublicWindow.QolMenu, true);
            EnsureStyles();
            // Clamped before hover registration so the registered rect matches where the window
            // will be drawn.
            ClampWindowToScreen();
            // _windowRect is in logical, scaled coordinates, so it is converted to physical pixels
            // for hover tracking, which works outside the GUI matrix.
            GalsaViaWindowHoverScope.RegisterWindow(47058, MenuDisplayScaleRuntime.ToPhysicalRect(_windowRect), 0);
            ImGuiTextFocusTracker.BlurOnClickOutsideWindows();
            // Pushes the display-scale GUI matrix and keeps the previous one. The finally block
            // restores it even if drawing throws, so later IMGUI code is not left scaled.
            MenuDisplayScaleRuntime.Apply(out var previousMatrix);
            try
            {
                // GUI.Window returns the rect after this frame's drag or resize, and that result
                // is stored back as the new position.
                _windowRect = GUI.Window(47058, _windowRect, DrawWindow, string.Empty, _windowStyle);
                ImGuiTextFocusTracker.ReportWindowDrawn();
                // Clamped again because a drag or resize in this frame can push the window past
                // the screen edge.
                ClampWindowToScreen();
            }
            finally
            {
                MenuDisplayScaleRuntime.Restore(previousMatrix);
            }
        }

        private void DrawWindow(int id)
        {
            ImGuiTextFocusTracker.BlurOnClickInsideWindow();
            // Clears the shared tooltip so only tooltips set by controls drawn in this pass remain
            // for the footer or other readers.
            GUI.tooltip = string.Empty;
            var hasLobbySafetyTab = Plugin.ShouldShowLobbySafetyTab(out var safetyTabAccess, out _);
            // Access can be lost while the menu sits on the safety tab. Falling back to Main,
            // resetting scroll and clearing transient safety state avoids drawing the tab without
            // access.
            if (_tab == 4 && !hasLobbySafetyTab)
            {
                _tab = 0;
                _contentScroll = Vector2.zero;
                ClearLobbySafetyTransientState();
            }

            if (_windowBackgroundTexture != null)
            {
                // Inside GUI.Window, coordinates are window-local, so the texture starts at 0,0
                // and spans the current window size.
                GUI.DrawTexture(new Rect(0f, 0f, _windowRect.width, _windowRect.height), _windowBackgroundTexture);
            }
            DrawHeader();
            GUILayout.Space(10f);
            DrawTabs();
            GUILayout.Space(8f);

            // No background style and an always-visible vertical scrollbar. The fixed height from
            // GetContentScrollHeight keeps the footer in place however tall the tab content is.
            _contentScroll = GUILayout.BeginScrollView(
                _contentScroll,
                false,
                true,
                GUIStyle.none,
                GUI.skin.verticalScrollbar,
                GUILayout.Height(GetContentScrollHeight()));

            if (_tab == 0)
            {
                DrawMainTab();
            }
            else if (_tab == 1)
            {
                DrawTogglesTab();
            }
            else if (_tab == 2)
            {
                DrawCustomizeTab();
            }
            else if (_tab == 3)
            {
                DrawCreditsOtherTab();
            }
            else if (hasLobbySafetyTab)
            {
                DrawLobbySafetyTab();
            }
            else
            {
                // Reached only when _tab holds a value outside 0 to 4, or 4 without safety access,
                // so an unexpected index still draws Main.
                DrawMainTab();
            }

            GUILayout.EndScrollView();
            // Pushes the footer to the bottom of the window below the fixed-height scroll view.
            GUILayout.FlexibleSpace();
            DrawFooter();
            DrawResizeGrip();
            HeaderActionLayout headerLayout = HeaderActionLayoutPolicy.Resolve(_windowRect.width);
            // Called after every other control so header buttons take their clicks first. Only the
            // Drag rect from the header layout moves the window.
            GUI.DragWindow(ToUnityRect(headerLayout.Drag));
        }

        /// <summary>
        /// Draws a 38-pixel header strip whose title and button rects come from
        /// HeaderActionLayoutPolicy for the current width, the same layout DrawWindow uses for the
        /// drag area.
        /// </summary>
        private void DrawHeader()
        {
            GUI.Box(new Rect(0f, 0f, _windowRect.width, 38f), GUIContent.none, _headerBoxStyle);
            HeaderActionLayout headerLayout = HeaderActionLayoutPolicy.Resolve(_windowRect.width);
            GUI.Label(ToUnityRect(headerLayout.Title), "▣ GalsaVia QoL Menu  v" + Plugin.PluginDisplayVersion, _headerStyle);
            // The website button only shows a toast; it opens no URL, unlike the other link
            // buttons.
            if (GUI.Button(ToUnityRect(headerLayout.Website), new GUIContent(headerLayout.WebsiteLabel, "Our website, mapleworks.example, is Coming Soon."), _buttonStyle))
            {
                Plugin.Instance?.ShowToast("mapleworks.example is Coming Soon ♥ The Discord button has everything for now.");
            }

            if (GUI.Button(ToUnityRect(headerLayout.Thunderstore), new GUIContent(headerLayout.ThunderstoreLabel, "Open the GalsaVia QoL Tweaks Thunderstore page."), _buttonStyle))
            {
                Application.OpenURL("https://mods.mapleworks.example/qol-tweaks/");
            }

            if (GUI.Button(ToUnityRect(headerLayout.Kofi), new GUIContent(headerLayout.KofiLabel, "Support Rowan's community modding work on Ko-fi."), _buttonStyle))
            {
                Application.OpenURL("https://support.mapleworks.example/");
            }

            if (GUI.Button(ToUnityRect(headerLayout.Discord), new GUIContent(headerLayout.DiscordLabel, "Open Rowan's On-Together community Discord."), _buttonStyle))
            {
                Application.OpenURL("https://chat.mapleworks.example/");
            }

            if (GUI.Button(ToUnityRect(headerLayout.Close), new GUIContent(headerLayout.CloseLabel, "Close this window"), _activeButtonStyle))
            {
                // Closes directly instead of calling ToggleVisible, repeating its close branch:
                // hide, report to the coordinator and drop the hover registration.
                _visible = false;
                GalsaViaWindowCoordinator.SetVisible(GalsaViaPublicWindow.QolMenu, false);
                GalsaViaWindowHoverScope.UnregisterWindow(47058);
            }
        }

        /// <summary>
        /// Copies a layout rect from the core policy into a Unity Rect field by field.
        /// </summary>
        private static Rect ToUnityRect(HeaderActionRect rect)
        {
            return new Rect(rect.X, rect.Y, rect.Width, rect.Height);
        }

        /// <summary>
        /// The help-frame layout sets the scroll view height, with a floor of 24 so a very small
        /// window still gets a usable scroll area.
        /// </summary>
        private float GetContentScrollHeight()
        {
            HelpFrameLayout layout = GalsaViaHelpFrame.Resolve(GalsaViaPublicWindow.QolMenu, _windowRect);
            return UnityEngine.Mathf.Max(24f, layout.ContentHeight);
        }

        /// <summary>
        /// Window width minus 96 of chrome, floored at 280: a width of 920 gives 824, and a width
        /// of 300 gives 280.
        /// </summary>
        private float GetContentLayoutWidth()
        {
            return UnityEngine.Mathf.Max(280f, _windowRect.width - ContentHorizontalChrome);
        }

        /// <summary>
        /// Draws a right-aligned version and release-date row, pushed right by the flexible space,
        /// then the tab button row.
        /// </summary>
        private void DrawTabs()
        {
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            GUILayout.Label("v" + Plugin.PluginDisplayVersion + "  •  Updated " + Plugin.PluginReleaseDate, _smallStyle);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            DrawTabButton(0, "Main", "Fast actions, how-to examples, current feature status, and the quickest path to Style Helper.");
            DrawTabButton(1, "Toggles", "Turn major QoL features on/off with one normal On/Off button per row.");
            DrawTabButton(2, "Customize", "Edit movement, ping, cleanup, and text-limit settings. Names, status, and Spoons live in Style Helper.");
            DrawTabButton(3, "Credits / Other", "Themes, credits, community notes, and one optional lobby joke.");
            // The fifth tab appears only while the safety tab is offered. It is labelled Host
            // Tools for Host access and Safety for every other state.
            if (Plugin.ShouldShowLobbySafetyTab(out var lobbySafetyAccess, out _))
            {
                var hostAccess = lobbySafetyAccess == LobbySafetyAccessState.Host;
                // helperAccess also covers Host, but the Host case is tested first, so the middle
                // tooltip is reached only for HelperReady, and the last one for any other access
                // state.
                var helperAccess = lobbySafetyAccess == LobbySafetyAccessState.Host ||
                                   lobbySafetyAccess == LobbySafetyAccessState.HelperReady;
                DrawTabButton(
                    4,
                    hostAccess ? "Host Tools" : "Safety",
                    lobbySafetyAccess == LobbySafetyAccessState.Host
                        ? "Host-only Helper management plus verified identities, Clone Shield evidence, and careful moderation actions."
                        : helperAccess
                            ? "Assigned Helper access: verified identities, Clone Shield evidence, and host-validated actions."
                            : "You're an assigned Helper here. Your tools unlock by themselves once the host's GalsaVia answers.");
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Clicking any tab button, including the active one, sets _tab and sends the scroll back
        /// to the top. The active tab is drawn with the active style.
        /// </summary>
        private void DrawTabButton(int index, string label, string tooltip)
        {
            bool active = _tab == index;
            if (GUILayout.Button(new GUIContent(label, tooltip), active ? _activeButtonStyle : _buttonStyle, GUILayout.Height(34f)))
            {
                _tab = index;
                _contentScroll = Vector2.zero;
            }
        }

        private void DrawMainTab()
        {
            GUILayout.BeginVertical(_boxStyle, GUILayout.ExpandHeight(false));

            GUILayout.Label("Welcome to GalsaVia QoL", _sectionHeaderStyle);
            GUILayout.Label("Comfort, clarity, personalization, and safer community tools—each one can be adjusted without memorizing commands.", _smallStyle);

            GUILayout.Space(8f);
            GUILayout.Label("Quick actions", _labelStyle);
            GUILayout.BeginHorizontal();
            // Three buttons share the row. A 920 window gives (920 - 108) / 3 ≈ 270.7 each, and
            // below a width of 558 each button stays at 150.
            float quickActionWidth = UnityEngine.Mathf.Max(150f, (_windowRect.width - 108f) / 3f);
            var sweepAction = SweepMenuActionPolicy.Resolve(Plugin.ManualSweepAllowed);
            // Only the sweep button is disabled when the policy says so. The earlier GUI.enabled
            // value is restored right after, so an outer disabled state still applies and later
            // controls are unaffected.
            bool previousEnabled = GUI.enabled;
            GUI.enabled = previousEnabled && sweepAction.Enabled;
            bool sweepClicked = GUILayout.Button(
                new GUIContent(sweepAction.Label, sweepAction.Tooltip),
                _buttonStyle,
                GUILayout.Width(quickActionWidth),
                GUILayout.Height(34f));
            GUI.enabled = previousEnabled;
            // The click result is captured first and acted on after GUI.enabled is restored, so
            // the action runs with the normal enabled state.
            if (sweepClicked)
            {
                // Without a plugin instance the message falls back to a not-ready text instead of
                // calling the sweep.
                _message = Plugin.Instance != null ? Plugin.Instance.RunManualSweepFromQolMenu() : "Plugin is not ready.";
                MarkActionQuiet("Run Cleanup Now requested.");
            }

            if (GUILayout.Button(new GUIContent("Run QoL Status", "Shows the same easy feature summary as /qol status so players can quickly see what is on or off."), _buttonStyle, GUILayout.Width(quickActionWidth), GUILayout.Height(34f)))
            {
                if (Plugin.Instance != null)
                {
                    _message = Plugin.Instance.RunQolStatusFromQolMenu();
                }
                else
                {
                    _message = "Plugin is not ready.";
                }

                MarkActionQuiet(_message);
            }

            // Read once per draw so the button label and style match whether Style Helper is open
            // right now.
            bool styleOpen = Plugin.IsStyleHelperVisible;
            if (GUILayout.Button(new GUIContent(styleOpen ? "Close Style Helper" : "Open Style Helper", "Open or close Style Helper for name styling, status tags, templates, and Spoons."), styleOpen ? _enabledButtonStyle : _buttonStyle, GUILayout.Width(quickActionWidth), GUILayout.Height(34f)))
            {
                _message = Plugin.Instance != null ? Plugin.Instance.ToggleStyleUiFromQolMenu() : "Plugin is not ready.";
                MarkAction(_message);
            }
            GUILayout.EndHorizontal();

            GUILayout.Space(10f);
            DrawMainStatusStrip();
            DrawFocusPulse();
            DrawLobbySafetyAccessBanner();

            GUILayout.Space(12f);
            GUILayout.Label("Getting started", _labelStyle);
            // The hint embeds the configured menu and style key bindings, so it follows any
            // rebinding of those config entries.
            GUILayout.Label(NavigationCalloutPolicy.BuildMenuNavigationHint(_theme.NavigationKeywordHex, Plugin.QolMenuKey.Value.ToString(), Plugin.StyleMenuKey.Value.ToString()), _navigationHintStyle);
            GUILayout.Label("Use /styleui for name, status, and Spoons identity edits. Name Styler changes your visible name style; Status Styler changes only the activity tag and optional Spoons tag.", _smallStyle);
            GUILayout.Label("Chat actions: plain left-click opens the game's ID card. Ctrl-left-click copies message text. Shift-left-click a safe http/https link once to copy and warn, then repeat to open.", _smallStyle);
            GUILayout.Label("Quick checks: /qol status or Run QoL Status shows enabled features. Type / in chat to browse commands with autocomplete.", _smallStyle);
            GUILayout.Label("When something feels noisy: open Toggles and turn off only that feature. Use Customize for ping colors, ping sound, cleanup timing, and text limits.", _smallStyle);

            GUILayout.Space(12f);
            DrawCommunityThanks();

            GUILayout.EndVertical();
        }

        /// <summary>
        /// Below a window width of 1040, the four cards wrap into two rows of two; otherwise they
        /// sit in one row of four.
        /// </summary>
        private void DrawMainStatusStrip()
        {
            float contentWidth = GetContentLayoutWidth();
            bool wrapMainStatusCards = _windowRect.width < 1040f;
            // Two columns lose one 8-pixel gap and four columns lose three. At 920, content 824
            // gives (824 - 8) / 2 = 408; at 1200, content 1104 gives (1104 - 24) / 4 = 270.
            float safeWidth = wrapMainStatusCards ? (contentWidth - 8f) / 2f : (contentWidth - 24f) / 4f;
            GUILayout.BeginHorizontal();
            // A missing config entry counts as off through the ?? false. The Comfort card reads
            // Adjusted rather than Off when chat readability is disabled.
            DrawStatusCard(
                "Comfort",
                Plugin.EnableChatReadability?.Value ?? false ? "Ready" : "Adjusted",
                "Chat, movement, and notices",
                safeWidth);
            GUILayout.Space(8f);
            DrawStatusCard(
                "Styling",
                Plugin.EnableStyleUi?.Value ?? false ? "Ready" : "Off",
                "Names, status, Spoons, templates",
                safeWidth);
            if (!wrapMainStatusCards)
            {
                GUILayout.Space(8f);
                DrawStatusCard(
                    "Reconnect Guard",
                    Plugin.EnableReconnectGuard?.Value ?? false ? "Ready" : "Off",
                    "Saved-lobby recovery protection",
                    safeWidth);
                GUILayout.Space(8f);
                DrawStatusCard(
                    "Fishing Aid",
                    Plugin.EnableFishingAid?.Value ?? false ? "Ready" : "Off",
                    "Accessibility fishing help",
                    safeWidth);
            }
            GUILayout.EndHorizontal();
            // The second row repeats the same two cards that the single-row branch draws, so both
            // layouts show identical states.
            if (wrapMainStatusCards)
            {
                GUILayout.Space(8f);
                GUILayout.BeginHorizontal();
                DrawStatusCard(
                    "Reconnect Guard",
                    Plugin.EnableReconnectGuard?.Value ?? false ? "Ready" : "Off",
                    "Saved-lobby recovery protection",
                    safeWidth);
                GUILayout.Space(8f);
                DrawStatusCard(
                    "Fishing Aid",
                    Plugin.EnableFishingAid?.Value ?? false ? "Ready" : "Off",
                    "Accessibility fishing help",
                    safeWidth);
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// Cards have a fixed 86-pixel height so a row stays even. The experimental flag only
        /// switches the box style.
        /// </summary>
        private void DrawStatusCard(string title, string state, string detail, float width, bool experimental = false)
        {
            GUILayout.BeginVertical(experimental ? _experimentalBoxStyle : _sectionBoxStyle, GUILayout.Width(width), GUILayout.Height(86f));
            GUILayout.Label(title + "  •  " + state, _labelStyle);
            GUILayout.Label(detail, _smallStyle);
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Shows a header with Report and Refresh buttons, then either the unavailable reason or
        /// two rows of metrics from the cached _statisticsPulse snapshot.
        /// </summary>
        private void DrawFocusPulse()
        {
            GUILayout.Space(8f);
            GUILayout.BeginVertical(_identitySectionBoxStyle, GUILayout.ExpandWidth(true));
            GUILayout.BeginHorizontal();
            GUILayout.Label("Focus Pulse", _sectionHeaderStyle, GUILayout.ExpandWidth(true));
            if (GUILayout.Button(new GUIContent("Open GalsaVia Report", "Open the GalsaVia Report, your Work / Relax view. The game's Report stays as it is."), _buttonStyle, GUILayout.Width(190f), GUILayout.Height(30f)))
            {
                Plugin.OpenGalsaViaReport();
                MarkAction("GalsaVia Report opened.");
            }
            if (GUILayout.Button(new GUIContent("Refresh", "Reload these numbers from the game's saved stats and count your achievements once. Nothing is changed."), _buttonStyle, GUILayout.Width(112f), GUILayout.Height(30f)))
            {
                // Refresh is the only path that asks for achievement counting. The message then
                // reports whether a snapshot could be captured.
                RefreshStatisticsPulse(includeAchievements: true);
                _message = _statisticsPulse != null
                    ? "Focus Pulse refreshed from the game's saved stats."
                    : "This game version doesn't share those stats.";
                MarkAction(_message);
            }
            GUILayout.EndHorizontal();

            // The early return must close the vertical group first, or the layout groups opened
            // above would be left unbalanced.
            if (_statisticsPulse == null)
            {
                GUILayout.Label("The game's saved stats can't be shown here. " + _statisticsPulseUnavailableReason, _smallStyle);
                GUILayout.Label(new GUIContent("Full Report - Open with ESC", "The full achievement gallery is in the game's Report. Focus Pulse never opens or changes it."), _smallStyle);
                GUILayout.EndVertical();
                return;
            }

            float pulseContentWidth = GetContentLayoutWidth();
            // Four metrics share the row with three 8-pixel gaps, with a floor of 140: content 824
            // gives (824 - 24) / 4 = 200 each.
            float pulseWidth = UnityEngine.Mathf.Max(140f, (pulseContentWidth - 24f) / 4f);
            GUILayout.BeginHorizontal();
            DrawFocusPulseMetric("Total focus", _statisticsPulse.TotalFocusLabel, pulseWidth);
            GUILayout.Space(8f);
            DrawFocusPulseMetric("Today's sessions", _statisticsPulse.TodaySessions.ToString(), pulseWidth);
            GUILayout.Space(8f);
            DrawFocusPulseMetric("Current streak", StatisticsPulsePresentationPolicy.BuildStreakValue(_statisticsPulse.CurrentStreak, _statisticsPulse.LongestStreak), pulseWidth);
            GUILayout.Space(8f);
            DrawFocusPulseMetric("Task checks recorded", _statisticsPulse.TaskChecks.ToString(), pulseWidth);
            GUILayout.EndHorizontal();
            GUILayout.Space(8f);
            GUILayout.BeginHorizontal();
            DrawFocusPulseMetric("Achievements unlocked", _statisticsPulse.AchievementsLabel, pulseWidth);
            GUILayout.Space(8f);
            GUILayout.BeginVertical(_sectionBoxStyle, GUILayout.ExpandWidth(true), GUILayout.Height(64f));
            GUILayout.Label(new GUIContent("Full Report - Open with ESC", "The full achievement gallery is in the game's Report. Focus Pulse never opens or changes it."), _labelStyle);
            GUILayout.Label("Focus Pulse reads the game's saved totals without opening or changing the Report. " + _statisticsPulseNote, _smallStyle);
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }

        private void DrawFocusPulseMetric(string title, string value, float width)
        {
            GUILayout.BeginVertical(_sectionBoxStyle, GUILayout.Width(width), GUILayout.Height(64f));
            GUILayout.Label(title, _smallStyle);
            GUILayout.Label(value, _labelStyle);
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Replaces the cached snapshot, reason and note together. A failed capture nulls the
        /// snapshot and keeps a non-blank reason, falling back to a generic text when the reader
        /// gives none.
        /// </summary>
        private void RefreshStatisticsPulse(bool includeAchievements)
        {
            if (!_statisticsPulseReader.TryCapturePulse(out var pulse, out var unavailable))
            {
                _statisticsPulse = null;
                _statisticsPulseUnavailableReason = string.IsNullOrWhiteSpace(unavailable)
                    ? "This game version doesn't share those stats."
                    : unavailable;
                _statisticsPulseNote = "The rest of the QoL menu remains available.";
                return;
            }

            // A successful capture clears the reason. The default note says achievements wait for
            // Refresh, which is what an open-time call leaves in place.
            _statisticsPulseUnavailableReason = string.Empty;
            _statisticsPulseNote = "Achievements are counted only when you press Refresh.";
            // Given a value up front because the && can skip the call, and the compiler needs the
            // variable definitely assigned for the else branch.
            string achievementsUnavailable = string.Empty;
            if (includeAchievements && _statisticsPulseReader.TryCountAchievements(out int achievementUnlocked, out int achievementTotal, out achievementsUnavailable))
            {
                // Achievement progress is layered onto the new pulse only when counting succeeds.
                // An open-time refresh keeps the pulse as captured, replacing any earlier count.
                pulse = pulse.WithAchievementProgress(achievementUnlocked, achievementTotal);
                _statisticsPulseNote = "Achievements counted once from the game's gallery.";
            }
            else if (includeAchievements)
            {
                // Counting was requested but failed; the reader's text is kept unless it is blank.
                _statisticsPulseNote = string.IsNullOrWhiteSpace(achievementsUnavailable)
                    ? "This game version doesn't share achievement progress."
                    : achievementsUnavailable;
            }
            _statisticsPulse = pulse;
        }

        /// <summary>
        /// Shows nothing unless the safety tab is offered. Otherwise it draws the access state and
        /// a button that jumps to tab 4.
        /// </summary>
        private void DrawLobbySafetyAccessBanner()
        {
            if (!Plugin.ShouldShowLobbySafetyTab(out var safetyAccess, out var safetyError))
            {
                return;
            }

            // Only Host and HelperReady can use the tools; any other offered state reads as
            // assigned but waiting.
            bool canUseTools = safetyAccess == LobbySafetyAccessState.Host ||
                               safetyAccess == LobbySafetyAccessState.HelperReady;
            string statusText = safetyAccess switch
            {
                LobbySafetyAccessState.Host => "HOST  •  Helper management and Lobby Safety ready",
                LobbySafetyAccessState.HelperReady => "HELPER  •  Lobby Safety ready",
                _ => "Helper assigned  •  waiting for the host"
            };
            GUILayout.Space(8f);
            GUILayout.BeginHorizontal(_identitySectionBoxStyle);
            GUILayout.Label(statusText, _smallStyle, GUILayout.ExpandWidth(true));
            if (GUILayout.Button(
                    new GUIContent("Open Helper / Safety", canUseTools
                        ? "Open authorized Helper and Lobby Safety tools."
                        : "You're an assigned Helper here. Your tools unlock by themselves once the host's GalsaVia answers."),
                    canUseTools ? _enabledButtonStyle : _buttonStyle,
                    GUILayout.Width(210f),
                    GUILayout.Height(30f)))
            {
                // The jump happens for a waiting Helper too, since the tab is offered. The plugin
                // access check then supplies the message shown after the switch.
                _tab = 4;
                _contentScroll = Vector2.zero;
                _message = Plugin.Instance != null
                    ? Plugin.Instance.CheckModerationAccessFromQolMenu()
                    : "Helper / Safety is not ready yet.";
                MarkActionQuiet(_message);
            }
            GUILayout.EndHorizontal();
        }

        private void DrawCommunityThanks()
        {
            GUILayout.BeginVertical(_identitySectionBoxStyle, GUILayout.ExpandWidth(true));
            GUILayout.Label("♥ COMMUNITY SUPPORTERS ♥", _sectionHeaderStyle);
            GUILayout.Label("15 community supporters shared 16 public thank-you messages. Their thank-you wall lives in Credits / Other.", _smallStyle);
            if (GUILayout.Button(new GUIContent("Open Community Supporters in Credits / Other", "Open the community thank-you wall. Supporter totals and public messages are shown; account and payment identifiers are never included."), _buttonStyle, GUILayout.Height(34f)))
            {
                OpenCommunitySupporters();
            }
            GUILayout.EndVertical();
        }

        private void OpenCommunitySupporters()
        {
            // Credits / Other is tab 3, and the scroll is reset as with any tab switch.
            _tab = 3;
            _contentScroll = Vector2.zero;
            _message = "Community Supporters opened in Credits / Other.";
            MarkActionQuiet(_message);
        }

        /// <summary>
        /// Shows the supporter summary, the clickable supporter grid, then the messages for
        /// whichever supporter is selected.
        /// </summary>
        private void DrawSupporterCredits()
        {
            GUILayout.Label("15 community supporters • 16 public thank-you messages", _labelStyle);
            GUILayout.Label("Choose a supporter to read their public messages. Only each person's combined support is shown; account and payment identifiers are excluded.", _smallStyle);
            GUILayout.Space(8f);

            DrawSupporterDirectory();

            GUILayout.Space(10f);
            DrawSelectedSupporterMessages();
        }

        /// <summary>
        /// Lays supporters out in rows of a width-dependent column count. Each button is at least
        /// 180 wide, with 8-pixel gaps between buttons and 6-pixel gaps between rows.
        /// </summary>
        private void DrawSupporterDirectory()
        {
            float contentWidth = GetContentLayoutWidth();
            int columns = GetThanksGridColumnCount(contentWidth);
            const float spacing = 8f;
            float spacingTotal = (columns - 1) * spacing;
            // With three columns at content width 824, each button is (824 - 16) / 3 ≈ 269.3 wide.
            float width = UnityEngine.Mathf.Max(180f, (contentWidth - spacingTotal) / columns);

            // Each pass draws one row. The loop advances only if the column count is at least one,
            // and an empty supporter list draws no rows.
            for (int offset = 0; offset < SupporterRollups.Length; offset += columns)
            {
                GUILayout.BeginHorizontal();
                // Clamps the last row, so 15 supporters in 4 columns give rows of 4, 4, 4 and 3.
                int end = System.Math.Min(SupporterRollups.Length, offset + columns);
                for (int index = offset; index < end; index++)
                {
                    SupporterIdentityRollup supporter = SupporterRollups[index];
                    // The selected supporter's button uses the active style and a tooltip about
                    // closing its messages.
                    bool selected = index == _selectedSupporterIndex;
                    if (GUILayout.Button(
                            new GUIContent(
                                SupporterLedgerPolicy.SanitizeForDisplay(supporter.Name) + " ♥ " + SupporterLedgerPolicy.FormatReceived(supporter.TotalReceived),
                                selected ? "Close this supporter's thank-you messages." : "Read this supporter's public thank-you messages."),
                            selected ? _activeButtonStyle : _buttonStyle,
                            GUILayout.Width(width),
                            GUILayout.Height(34f)))
                    {
                        SelectSupporterInCredits(index);
                    }
                    // The spacing goes only between buttons, never after the last one in a row.
                    if (index + 1 < end)
                    {
                        GUILayout.Space(spacing);
                    }
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                // The row gap is skipped after the final row, so no trailing space is left below
                // the grid.
                if (end < SupporterRollups.Length)
                {
                    GUILayout.Space(6f);
                }
            }
        }
    }
}
