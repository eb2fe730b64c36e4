/*
 * Draws an immediate-mode Unity GUI window that edits a player's styled display name, an activity
 * status tag and a spoon-count tag, shows a rich-text preview, and hands the results to the Plugin
 * instance to apply, clear or copy. OnGUI draws the window each frame through DrawWindow, which
 * lays out the header, one of three tab bodies and a footer. Most edits run through CaptureUndo, a
 * field change, RebuildPreview and a state marker that sets Draft, Saved or Done. RebuildPreview
 * turns the draft fields into _preview and _previewIsValid, which Apply, Copy and template Load
 * then read. Opening the window resets the draft and fills it from the detected live name state,
 * and undo snapshots hold both editor fields and live config values so an undone apply can be
 * pushed back to the live name, status or spoons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using GalsaVia.QoLTweaks.Core;
using UnityEngine;

namespace GalsaVia.QoLTweaks
{
    /// <summary>
    /// The component stays alive while hidden and _visible gates drawing; the same window id is
    /// given to GUI.Window and to the hover-scope register and unregister calls, so every use of it
    /// has to stay equal.
    /// </summary>
    internal sealed class StyleHelperWindow : MonoBehaviour
    {
        /// <summary>
        /// Sentinel draft text: HydrateCurrentName without force only overwrites the draft while it
        /// still equals this value, GetUsableName returns it when the draft is blank, and Clear
        /// Draft and the open-time reset put it back.
        /// </summary>
        private const string PlaceholderName = "YOURNAMEHERE";
        /// <summary>
        /// Minimum logical size passed to the window coordinator on open and on every frame clamp,
        /// so dragging the resize grip cannot shrink the window below 920 by 640.
        /// </summary>
        private const float MinWindowWidth = 920f;
        private const float MinWindowHeight = 640f;
        /// <summary>
        /// Side length of the square resize handle, which DrawResizeGrip places 8 units in from the
        /// right and bottom edges.
        /// </summary>
        private const float ResizeGripSize = 42f;
        private const float FooterHeight = 156f;
        private const float CompactFooterHeight = 198f;
        private const float ContentChromeHeight = 78f;
        /// <summary>
        /// Restored by ResetTransientEditorStateForLiveSync and used as fallbacks when a template
        /// slot lacks a color key; CleanColor also substitutes DefaultColorA for any blank color.
        /// </summary>
        private const string DefaultColorA = "0E6EED";
        private const string DefaultColorB = "A59";
        private const string DefaultColorC = "D85";
        /// <summary>
        /// Each description is both the tooltip of its tab button and the footer help text shown
        /// while no tooltip from this window is active.
        /// </summary>
        private const string NameStylerDescription = "Build styled name/chat text with colors, bold, italic, and gradients.";
        private const string StatusStylerDescription = "Set your activity tag and Spoons together without overwriting your styled name.";
        private const string TemplatesDescription = "Save or load five local name-style templates. Status and Spoons stay separate.";
        /// <summary>
        /// _hasOpened is passed to the coordinator's open-time resolve and becomes true after the
        /// first open.
        /// </summary>
        private bool _visible;
        private bool _hasOpened;
        /// <summary>
        /// Logical (unscaled) coordinates; it is converted to physical pixels only when the hover
        /// region is registered.
        /// </summary>
        private Rect _windowRect = new Rect(80f, 80f, 960f, 720f);
        private string _text = PlaceholderName;
        private string _colorA = DefaultColorA;
        private string _colorB = DefaultColorB;
        private string _colorC = DefaultColorC;
        /// <summary>
        /// Status text and color start with these values but ToggleVisible replaces them through
        /// HydrateCurrentStatus on every open.
        /// </summary>
        private string _status = "BRB";
        private string _statusColor = "FFD45D";
        /// <summary>
        /// The spoon count is kept as raw text so half-typed input survives between frames; only
        /// SaveSpoonsFromStyleUi parses and clamps it.
        /// </summary>
        private string _spoonCountText = "5";
        private string _spoonLabelText = "sp";
        /// <summary>
        /// Holds either generated rich text or, when _previewIsValid is false, a failure message,
        /// so Apply and Copy check the flag before using it as text.
        /// </summary>
        private string _preview = string.Empty;
        private string _message = "Pick a tab, choose colors, then Apply or Copy.";
        /// <summary>
        /// Feeds the footer "State:" line; set only through the Mark helpers or restored from an
        /// undo snapshot.
        /// </summary>
        private string _stateLabel = "Saved";
        private string _stateDetail = "Detected current in-game values.";
        private bool _previewIsValid;
        private bool _bold;
        private bool _italic;
        /// <summary>
        /// 1 means single color, 2 a two-color gradient and 3 a three-color gradient; any other
        /// value falls into the gradient3 branch of RebuildPreview.
        /// </summary>
        private int _mode = 3;
        /// <summary>
        /// 0 is Name Styler, 1 Status Styler and 2 Templates; most logic tests only _tab == 1, so
        /// tabs 0 and 2 share the name-preview path.
        /// </summary>
        private int _tab;
        /// <summary>
        /// 0, 1 and 2 map to Color A, B and C in GetColorSlot and SetColorSlot and pick which slot
        /// a library swatch writes.
        /// </summary>
        private int _activeColorSlot;
        /// <summary>
        /// _scroll belongs to the generated-text area; _contentScroll belongs to the tab body and
        /// is reset on tab change and on open.
        /// </summary>
        private Vector2 _scroll;
        private Vector2 _contentScroll;
        /// <summary>
        /// Built lazily by EnsureStyles from GUI.skin, which may only be read during OnGUI, and
        /// rebuilt when the theme or its textures change.
        /// </summary>
        private GUIStyle _windowStyle;
        private GUIStyle _headerBoxStyle;
        private GUIStyle _headerStyle;
        private GUIStyle _labelStyle;
        private GUIStyle _smallStyle;
        private GUIStyle _buttonStyle;
        private GUIStyle _activeButtonStyle;
        private GUIStyle _boxStyle;
        private GUIStyle _footerBoxStyle;
        private GUIStyle _footerTextStyle;
        private GUIStyle _textFieldStyle;
        private GUIStyle _generatedTextStyle;
        private GUIStyle _swatchButtonStyle;
        private GUIStyle _previewStyle;
        private Texture2D _windowBackgroundTexture;
        /// <summary>
        /// Compared with the current theme key in EnsureStyles; a mismatch forces every style to be
        /// rebuilt.
        /// </summary>
        private string _lastThemeKey = string.Empty;
        /// <summary>
        /// True from a mouse-down on the resize grip until the next mouse-up, so drags anywhere
        /// keep resizing.
        /// </summary>
        private bool _isResizing;
        /// <summary>
        /// The styled live name found on open or Detect Current; while the draft still matches it,
        /// RebuildPreview shows it verbatim instead of regenerating, and any style control change
        /// clears it.
        /// </summary>
        private string _detectedNamePreview = string.Empty;
        private GalsaViaUiThemePalette _theme;
        /// <summary>
        /// Newest snapshot on top; CaptureUndo caps it at 50 entries and empties the redo stack on
        /// each new capture.
        /// </summary>
        private readonly Stack<StyleHelperSnapshot> _undoHistory = new Stack<StyleHelperSnapshot>();
        private readonly Stack<StyleHelperSnapshot> _redoHistory = new Stack<StyleHelperSnapshot>();
        /// <summary>
        /// Hex strings without a leading '#', used by HexToColor to tint each swatch and written
        /// unchanged into a color slot or the status color when tapped.
        /// </summary>
        private static readonly string[] PresetColors =
        {
            "0E6EED", "1E90FF", "5AC8FA", "00C7BE",
            "70FFBD", "34C759", "FFD45D", "FFB347",
            "FF9500", "FF6B8A", "FF2D55", "FF3B30",
            "AF52DE", "9B59B6", "8833EE", "A550A5",
            "D88555", "C7A17A", "FFFFFF", "F7E7CE",
            "D8CAB8", "9B8E7E", "7B5B63", "2D1B2F",
            "FFFD82", "B8FF70", "70D6FF", "B388FF",
            "FFAFCC", "CDB4DB", "000000", "808080",
            "C0C0C0", "800000", "FF0000", "FFA500",
            "FFFF00", "808000", "008000", "00FF00",
            "008080", "00FFFF", "000080", "0000FF",
            "800080", "FF00FF", "4B0082", "F5DEB3",
            "CD853F", "D2691E", "8B4513", "2F4F4F",
            "4682B4", "DA70D6", "FF69B4", "FF1493",
            "DB7093", "E6E6FA", "DDA0DD", "BA55D3",
            "7FFFD4", "40E0D0", "48D1CC", "20B2AA",
            "66CDAA", "00FA9A", "ADFF2F", "7CFC00",
            "32CD32", "228B22", "556B2F", "6B8E23",
            "FFFACD", "FFE4B5", "FFDAB9", "F4A460",
            "DEB887", "A0522D", "B0E0E6", "87CEEB",
            "6495ED", "4169E1", "191970", "708090"
        };
        /// <summary>
        /// One undo or redo step: the editor fields plus live config values read at capture time,
        /// with Restore flags telling RestoreSnapshot which live values to push back.
        /// </summary>
        private struct StyleHelperSnapshot
        {
            /// <summary>
            /// Label shown as "Undid X." or "Redid X." and used to name the opposite stack's entry.
            /// </summary>
            public string Action;
            public string Text;
            public string ColorA;
            public string ColorB;
            public string ColorC;
            public string Status;
            /// <summary>
            /// The editor's status color draft, kept apart from PlayerStatusColor, which is the
            /// saved config value at capture time.
            /// </summary>
            public string StatusColorDraft;
            public string Preview;
            public string Message;
            public bool PreviewIsValid;
            public string DetectedNamePreview;
            public bool Bold;
            public bool Italic;
            public int Mode;
            public int Tab;
            public int ActiveColorSlot;
            /// <summary>
            /// Set only by captures for live actions (apply, clear, template load, spoons); plain
            /// edits leave all three false so undo restores just the draft.
            /// </summary>
            public bool RestoreName;
            public bool RestoreStatus;
            /// <summary>
            /// The live display name at capture; RestoreSnapshot re-applies it as a styled name
            /// when RestoreName is set and the value is not blank.
            /// </summary>
            public string PlayerName;
            public string PlayerStatus;
            public string PlayerStatusColor;
            public string SpoonCountText;
            public string SpoonLabelText;
            public string StateLabel;
            public string StateDetail;
            /// <summary>
            /// These spoon fields copy config, not the editor text, so a restore re-applies the
            /// count, label, visibility and timestamp that were saved then.
            /// </summary>
            public bool RestoreSpoons;
            public bool SpoonsEnabled;
            public int SpoonCount;
            public string SavedSpoonLabel;
            /// <summary>
            /// Passed back unchanged to TryApplySpoonsFromStyleUi on restore, keeping the earlier
            /// timestamp instead of stamping a new one.
            /// </summary>
            public string SpoonsUpdatedUtc;
        }
        /// <summary>
        /// Texture generation seen at the last style build; EnsureStyles rebuilds when the theme
        /// reports a newer one.
        /// </summary>
        private int _renderedTextureGeneration;
        /// <summary>
        /// Tooltip this window showed in its footer last frame, used by
        /// BuildActiveTabFooterDescription to tell its own tooltip from one carried in from
        /// elsewhere.
        /// </summary>
        private string _lastOwnedFooterTooltip = string.Empty;
        internal bool IsVisible { get { return _visible; } }

        private bool _hasUndo { get { return _undoHistory.Count > 0; } }

        /// <summary>
        /// Flips visibility; closing unregisters the hover region, while opening fits the rect,
        /// clears the draft and history, reads the live name state and rebuilds the preview, in
        /// that order.
        /// </summary>
        public void ToggleVisible()
        {
            _visible = !_visible;
            GalsaViaWindowCoordinator.SetVisible(GalsaViaPublicWindow.StyleHelper, _visible);
            if (!_visible)
            {
                GalsaViaWindowHoverScope.UnregisterWindow(47057);
            }

            if (_visible)
            {
                // Forget last session's footer tooltip so a leftover value isn't treated as this
                // window's own.
                _lastOwnedFooterTooltip = string.Empty;
                WindowFitResult fitted = GalsaViaWindowCoordinator.ResolveForOpen(
                    GalsaViaPublicWindow.StyleHelper,
                    _hasOpened,
                    _windowRect,
                    MinWindowWidth,
                    MinWindowHeight,
                    MenuDisplayScaleRuntime.LogicalScreenWidth,
                    MenuDisplayScaleRuntime.LogicalScreenHeight);
                // The coordinator's fitted rect replaces the stored one, keeping the window on
                // screen at its minimum size or more.
                _windowRect = new Rect(fitted.X, fitted.Y, fitted.Width, fitted.Height);
                _hasOpened = true;
                // resetTab and clearHistory are both true, so each open starts on Name Styler with
                // empty undo and redo stacks; undo never reaches back into an earlier session.
                ResetTransientEditorStateForLiveSync(true, true);
                // One detected state feeds all three hydrate calls so name, status and spoons come
                // from the same read; when Plugin is not ready it is null and each hydrator falls
                // back to config values.
                DetectedDisplayNameState state = Plugin.Instance != null ? Plugin.Instance.GetCurrentDisplayNameStateForStyleUi() : null;
                HydrateCurrentName(true, state);
                HydrateCurrentStatus(state);
                HydrateSpoons(state);
                // Built after hydration so that, when a styled live name was found,
                // UseDetectedNamePreviewIfAvailable shows it directly.
                RebuildPreview();
                // Quiet variant: opening marks the state Saved without a toast.
                MarkSavedQuiet(state?.DriftSummary ?? "Detected current in-game values. Edit a field to start a draft.");
            }
        }

        /// <summary>
        /// Reports visibility to the coordinator every frame, then draws inside the display-scale
        /// matrix and restores the previous matrix afterwards.
        /// </summary>
        private void OnGUI()
        {
            // A disabled style-UI config entry hides the window without touching _visible, so it
            // reappears once the setting is back on.
            if (!_visible || Plugin.EnableStyleUi == null || !Plugin.EnableStyleUi.Value)
            {
                GalsaViaWindowCoordinator.SetVisible(GalsaViaPublicWindow.StyleHelper, false);
                return;
            }
            GalsaViaWindowCoordinator.SetVisible(GalsaViaPublicWindow.StyleHelper, true);

            EnsureStyles();
            // Clamped before registering so the hover region matches where the window is drawn,
            // and again after GUI.Window because dragging may have moved it.
            ClampWindowToScreen();
            // Registered in physical pixels because this call happens before the scale matrix
            // below is applied.
            GalsaViaWindowHoverScope.RegisterWindow(47057, MenuDisplayScaleRuntime.ToPhysicalRect(_windowRect), 10);
            ImGuiTextFocusTracker.BlurOnClickOutsideWindows();
            Matrix4x4 previousMatrix;
            // Apply swaps GUI.matrix for the display-scale matrix; the finally block restores it
            // even if drawing throws, so later GUI code is not left scaled.
            MenuDisplayScaleRuntime.Apply(out previousMatrix);
            try
            {
                // GUI.Window returns the rect as moved by GUI.DragWindow inside DrawWindow, and
                // that value is stored for the next frame.
                _windowRect = GUI.Window(47057, _windowRect, DrawWindow, string.Empty, _windowStyle);
                ImGuiTextFocusTracker.ReportWindowDrawn();
                ClampWindowToScreen();
            }
            finally
            {
                MenuDisplayScaleRuntime.Restore(previousMatrix);
            }
        }

        /// <summary>
        /// Window body: background, header, tabs, the scrolled tab content, footer, then the resize
        /// grip and the drag area last.
        /// </summary>
        private void DrawWindow(int id)
        {
            ImGuiTextFocusTracker.BlurOnClickInsideWindow();
            // The tooltip present on entry is kept and GUI.tooltip cleared, so the footer can
            // compare the value it sees later against what was carried in.
            string inheritedFooterTooltip = GUI.tooltip;
            GUI.tooltip = string.Empty;
            if (_windowBackgroundTexture != null)
            {
                // Drawn first over the whole window so every control sits on the theme background.
                GUI.DrawTexture(new Rect(0f, 0f, _windowRect.width, _windowRect.height), _windowBackgroundTexture);
            }

            DrawHeader();
            GUILayout.Space(10f);
            DrawTabs();
            GUILayout.Space(8f);
            // Height comes from the help-frame layout for the current rect, leaving room for the
            // header, tabs and footer.
            _contentScroll = GUILayout.BeginScrollView(_contentScroll, false, true, GUILayout.Height(GetContentScrollHeight()));

            // Any tab value other than 0 or 1 draws Templates.
            if (_tab == 0)
            {
                DrawStyleTab();
            }
            else if (_tab == 1)
            {
                DrawStatusTab();
            }
            else
            {
                DrawTemplatesTab();
            }

            GUILayout.EndScrollView();

            DrawFooter(inheritedFooterTooltip);

            // The grip is handled before DragWindow and consumes its mouse-down, so pressing on it
            // starts a resize rather than a window drag.
            DrawResizeGrip();
            // Drag area is limited to the header's drag rect, and DragWindow comes last so buttons
            // and the grip take their clicks first.
            GUI.DragWindow(ToUnityRect(HeaderActionLayoutPolicy.Resolve(_windowRect.width).Drag));
        }

        /// <summary>
        /// Header controls use absolute rects from HeaderActionLayoutPolicy for the current width,
        /// drawn over a 38-unit header box.
        /// </summary>
        private void DrawHeader()
        {
            GUI.Box(new Rect(0f, 0f, _windowRect.width, 38f), GUIContent.none, _headerBoxStyle);
            HeaderActionLayout layout = HeaderActionLayoutPolicy.Resolve(_windowRect.width);
            GUI.Label(ToUnityRect(layout.Title), "▣ GalsaVia Style Helper  v" + Plugin.PluginDisplayVersion, _headerStyle);
            // The first link button only shows a toast; the next three open external pages through
            // Application.OpenURL.
            if (GUI.Button(ToUnityRect(layout.Website), new GUIContent(layout.WebsiteLabel, "Our website, rowanmods.example, is Coming Soon."), _buttonStyle))
            {
                Plugin.Instance?.ShowToast("rowanmods.example is Coming Soon ♥ The Discord button has everything for now.");
            }

            if (GUI.Button(ToUnityRect(layout.Thunderstore), new GUIContent(layout.ThunderstoreLabel, "Open the GalsaVia QoL Tweaks Thunderstore page."), _buttonStyle))
            {
                Application.OpenURL("https://thunderstore.io/c/on-together/p/Rowan/DravoMex/");
            }

            if (GUI.Button(ToUnityRect(layout.Kofi), new GUIContent(layout.KofiLabel, "Support Rowan's community modding work on Ko-fi."), _buttonStyle))
            {
                Application.OpenURL("https://ko-fi.com/rowanmods");
            }

            if (GUI.Button(ToUnityRect(layout.Discord), new GUIContent(layout.DiscordLabel, "Open Rowan's On-Together community Discord."), _buttonStyle))
            {
                Application.OpenURL("https://discord.gg/EXAMPLEINVITE");
            }

            // Close hides the window directly without resetting the draft, but the next open
            // through ToggleVisible still resets it.
            if (GUI.Button(ToUnityRect(layout.Close), new GUIContent(layout.CloseLabel, "Close this window"), _activeButtonStyle))
            {
                _visible = false;
                GalsaViaWindowCoordinator.SetVisible(GalsaViaPublicWindow.StyleHelper, false);
                GalsaViaWindowHoverScope.UnregisterWindow(47057);
            }
        }

        /// <summary>
        /// Copies the policy's plain rect values into a Unity Rect.
        /// </summary>
        private static Rect ToUnityRect(HeaderActionRect rect)
        {
            return new Rect(rect.X, rect.Y, rect.Width, rect.Height);
        }

        /// <summary>
        /// Never below 36 units, even when the resolved layout leaves less room.
        /// </summary>
        private float GetContentScrollHeight()
        {
            HelpFrameLayout layout = GalsaViaHelpFrame.Resolve(GalsaViaPublicWindow.StyleHelper, _windowRect);
            return Mathf.Max(36f, layout.ContentHeight);
        }

        private float GetFooterHeight()
        {
            return GalsaViaHelpFrame.Resolve(GalsaViaPublicWindow.StyleHelper, _windowRect).FooterHeight;
        }

        private void DrawTabs()
        {
            GUILayout.BeginHorizontal();
            DrawTabButton(0, "Name Styler", NameStylerDescription);
            DrawTabButton(1, "Status Styler", StatusStylerDescription);
            DrawTabButton(2, "Templates", TemplatesDescription);
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Clicking the current tab only rebuilds the preview; switching also scrolls the tab body
        /// back to the top.
        /// </summary>
        private void DrawTabButton(int index, string label, string tooltip)
        {
            bool active = _tab == index;
            if (GUILayout.Button(new GUIContent(label, tooltip), active ? _activeButtonStyle : _buttonStyle, GUILayout.Height(32f)))
            {
                if (_tab != index)
                {
                    _tab = index;
                    _contentScroll = Vector2.zero;
                }
                // Rebuilt on every click because validation, preview text and the message all
                // change depending on whether the tab is 1.
                RebuildPreview();
            }
        }

        /// <summary>
        /// Name editing: text area, three color slots with the shared library, mode toggles, then
        /// the preview block.
        /// </summary>
        private void DrawStyleTab()
        {
            GUILayout.BeginVertical(_boxStyle, GUILayout.ExpandHeight(false));
            GUILayout.Label("NAME STYLER: type the name text players should see, choose color/bold/italic/gradient, then use Apply Name Styler or Copy Name Style Text.", _smallStyle);
            GUILayout.Label("Tip: choose Color A/B/C first, then tap a swatch. The highlighted slot is the one the shared color library will change.", _smallStyle);
            GUILayout.Label("Style codes already in your name stay visible and editable here, even nested ones like <b>, <rotate> and <size>. Undo/Redo keeps up to 50 steps.", _smallStyle);
            GUILayout.Space(4f);
            GUILayout.Label("Text", _labelStyle);
            string newText = GUILayout.TextArea(_text ?? string.Empty, _textFieldStyle, GUILayout.MinHeight(54f), GUILayout.MaxHeight(92f));
            // Undo is captured before assigning, so the snapshot holds the previous text.
            if (newText != _text)
            {
                CaptureUndo("Text edit");
                _text = newText;
                // Typing drops the detected live preview, so the next RebuildPreview generates
                // output from the controls.
                ClearDetectedNamePreview();
                RebuildPreview();
                MarkDraft("Name draft changed. Apply Name Styler or Copy Name Style Text when ready.");
            }
            GUILayout.Space(6f);
            DrawColorRow();
            GUILayout.Space(6f);
            DrawModeRow();
            // Any '<' in the draft sends RebuildPreview down its pass-through path, where colors
            // and modes no longer change the output.
            if ((_text ?? string.Empty).IndexOf('<') >= 0)
            {
                GUILayout.Label("Your own style codes are kept exactly as typed. Check the preview; the game decides which codes show. The color buttons won't rewrite your codes unless you remove them first.", _smallStyle);
            }
            GUILayout.Space(6f);
            DrawPreview();
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Status editing plus the spoon controls; the status color library writes only
        /// _statusColor.
        /// </summary>
        private void DrawStatusTab()
        {
            GUILayout.BeginVertical(_boxStyle, GUILayout.ExpandHeight(false));
            GUILayout.Label("STATUS STYLER: set the short activity tag after your name, like Sam (Testing). Spoons is the optional compact [3/5sp] tag.", _smallStyle);
            GUILayout.Label("Tip: Status Styler changes only the activity tag. Name Styler colors stay separate; the color library here updates the status color.", _smallStyle);
            GUILayout.Label("Clear Status removes the live status. Undo tries to restore the last Style Helper apply/clear/edit.", _smallStyle);
            GUILayout.Space(4f);
            GUILayout.Label("Status", _labelStyle);
            string newStatus = GUILayout.TextArea(_status ?? string.Empty, _textFieldStyle, GUILayout.MinHeight(54f), GUILayout.MaxHeight(92f));
            if (newStatus != _status)
            {
                CaptureUndo("Status edit");
                _status = newStatus;
                RebuildPreview();
                MarkDraft("Status draft changed. Apply Status Styler when ready.");
            }
            GUILayout.Space(6f);
            DrawStatusColorRow();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(new GUIContent("Clear Status", "Remove only the activity/status text from your display name. Your styled base name and Spoons setting remain separate."), _buttonStyle, GUILayout.Height(32f)))
            {
                // restoreStatus is true so undo pushes the previous live status back, or clears it
                // if it was blank.
                CaptureUndo("Clear Status", false, true);
                bool cleared = false;
                // The plugin reports success through the out flag and returns the user-facing
                // message; with no Plugin instance, cleared stays false and the failure branch
                // runs.
                _message = Plugin.Instance != null ? Plugin.Instance.TryClearStatusFromStyleUi(out cleared) : "Style Helper: GalsaVia isn't ready yet.";
                MarkApplyOutcome(cleared, "Live status cleared. Name and Spoons settings were left alone.", "Status was not cleared; fix the reported problem and try again.");
            }
            GUILayout.EndHorizontal();
            DrawSpoonsControls();
            DrawPreview();
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Spoon count and label editing plus save, show, hide and a spoon-only undo; count text is
        /// limited to 3 characters.
        /// </summary>
        private void DrawSpoonsControls()
        {
            GUILayout.Space(8f);
            GUILayout.Label("Spoons", _labelStyle);
            GUILayout.Label("Optional compact social-battery tag, like [3/5sp]. Default is hidden; Save Spoons or Show Tag opts in, Hide Tag removes it from your name.", _smallStyle);
            DrawSpoonCustomLabelRow();
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("Spoons 0-5", "Set your optional spoon tag from 0 to 5. Lower numbers can mean lower social battery."), _labelStyle, GUILayout.Width(120f));
            string oldCount = _spoonCountText ?? string.Empty;
            string newCount = GUILayout.TextField(oldCount, 3, _textFieldStyle, GUILayout.Width(80f), GUILayout.Height(28f));
            if (!string.Equals(newCount, oldCount, StringComparison.Ordinal))
            {
                CaptureUndo("Spoons edit");
                _spoonCountText = newCount;
                MarkDraft("Spoons draft changed. Save Spoons or Show Tag to apply it.");
            }
            if (GUILayout.Button(new GUIContent("Save Spoons", "Save the compact [0/5sp]-[5/5sp] tag and apply it to your display name."), _buttonStyle, GUILayout.Height(28f)))
            {
                // The capture sets both restoreName and restoreSpoons, so undoing a spoon save
                // re-applies the captured live name as well as the spoon config.
                CaptureUndo("Save Spoons", true, false, true);
                SaveSpoonsFromStyleUi();
            }

            if (GUILayout.Button(new GUIContent("Show Tag", "Show your saved [0/5sp]-[5/5sp] tag in your display name."), _buttonStyle, GUILayout.Height(28f)))
            {
                CaptureUndo("Show Spoon Tag", true, false, true);
                if (Plugin.Instance != null)
                {
                    bool applied;
                    // Only visibility changes here; the stored count and label stay as they are.
                    _message = Plugin.Instance.TrySetSpoonVisibilityFromMenu(true, out applied);
                    MarkApplyOutcome(applied, "Spoons tag is visible in your name.", "Spoons stayed unchanged; fix the reported problem and try again.");
                }
            }

            if (GUILayout.Button(new GUIContent("Hide Tag", "Hide the optional [spoons] tag from your display name. Your saved spoon number stays here for later."), _buttonStyle, GUILayout.Height(28f)))
            {
                CaptureUndo("Hide Spoon Tag", true, false, true);
                if (Plugin.Instance != null)
                {
                    bool applied;
                    _message = Plugin.Instance.TrySetSpoonVisibilityFromMenu(false, out applied);
                    MarkApplyOutcome(applied, "Spoons tag is hidden. Saved spoon number remains here.", "Spoons stayed unchanged; fix the reported problem and try again.");
                }
            }

            // Works only when the top undo entry is a spoon action; otherwise it reports nothing
            // to undo and leaves both stacks alone.
            if (GUILayout.Button(new GUIContent("Undo Spoons", "Undo only the last Spoons save/show/hide action. Name, status, and template undo still live in the main footer Undo."), _buttonStyle, GUILayout.Width(104f), GUILayout.Height(28f)))
            {
                UndoSpoonsLastAction();
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Label input capped at 12 characters by TextField; SaveSpoonsFromStyleUi filters it
        /// further before applying.
        /// </summary>
        private void DrawSpoonCustomLabelRow()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("Custom label", "Optional 1-12 character label after 0/5. Default 'sp' makes [3/5sp]; try energy or spoons."), _labelStyle, GUILayout.Width(120f));
            string oldLabel = _spoonLabelText ?? string.Empty;
            string newLabel = GUILayout.TextField(oldLabel, 12, _textFieldStyle, GUILayout.Width(140f), GUILayout.Height(28f));
            if (!string.Equals(newLabel, _spoonLabelText, StringComparison.Ordinal))
            {
                CaptureUndo("Mood label edit");
                _spoonLabelText = newLabel;
                MarkDraft("Mood label changed. Save Spoons applies it; /setmood does the same from chat.");
            }
            GUILayout.Label("Default is 'sp'. /setmood default restores it.", _smallStyle);
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Status color text field plus the shared swatch library, wired with status-only tooltips
        /// and a status-only action.
        /// </summary>
        private void DrawStatusColorRow()
        {
            DrawStatusColorPicker();
            GUILayout.Label("Status color library: tap a swatch to color only the status tag.", _labelStyle);
            // A tapped swatch records undo and then sets only the status color; Name Styler color
            // slots are not touched.
            DrawPresetColorLibrary(
                p => new GUIContent("#" + p, "Use #" + p + " for only your status tag. It will not recolor your styled name."),
                p => { CaptureUndo("Status color swatch"); _statusColor = p; _message = "Status color set to #" + p + "."; RebuildPreview(); MarkDraft("Status color draft changed. Apply Status Styler when ready."); });
        }

        /// <summary>
        /// Hex text field of up to 8 characters beside a swatch showing the parsed color, or the
        /// current background when the text does not parse.
        /// </summary>
        private void DrawStatusColorPicker()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("Status color", "This color belongs only to Status Styler. It will not change Name Styler Color A."), _labelStyle, GUILayout.Width(120f));
            string oldValue = _statusColor ?? string.Empty;
            string newValue = GUILayout.TextField(oldValue, 8, _textFieldStyle, GUILayout.Width(112f), GUILayout.Height(28f));
            if (newValue != oldValue)
            {
                CaptureUndo("Status color edit");
                _statusColor = newValue;
                RebuildPreview();
                MarkDraft("Status color draft changed. Apply Status Styler when ready.");
            }
            Color oldBackground = GUI.backgroundColor;
            GUI.backgroundColor = HexToColor(_statusColor, oldBackground);
            // The button's result is ignored; it only displays the color.
            GUILayout.Button(new GUIContent(" ", "Current color preview for your status tag only."), _swatchButtonStyle, GUILayout.Width(38f), GUILayout.Height(28f));
            GUI.backgroundColor = oldBackground;
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Slots 1 to 5 each get Save, Undo and Load; every Undo button calls the same global
        /// UndoLastAction, not a per-slot history.
        /// </summary>
        private void DrawTemplatesTab()
        {
            GUILayout.BeginVertical(_boxStyle, GUILayout.ExpandHeight(false));
            GUILayout.Label("Tip: Templates save name styling only: text, colors, style mode, bold, and italic. Load applies the saved name style right away; Status and Spoons stay separate.", _smallStyle);
            for (int i = 1; i <= 5; i++)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Template " + i, _labelStyle, GUILayout.Width(110f));
                if (GUILayout.Button(new GUIContent("Save " + i, "Save the current Style tab text/colors/mode into this local template slot."), _buttonStyle, GUILayout.Height(30f))) { SaveTemplate(i); }
                if (GUILayout.Button(new GUIContent("Undo", "Undo the last template save/load or other Style Helper action."), _buttonStyle, GUILayout.Height(30f))) { UndoLastAction(); }
                if (GUILayout.Button(new GUIContent("Load " + i, "Load and apply this saved name-style template now. Use Undo if it was not what you wanted."), _buttonStyle, GUILayout.Height(30f))) { LoadTemplate(i); }
                GUILayout.EndHorizontal();
            }
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Three slot rows, then the swatch library writing whichever slot is active.
        /// </summary>
        private void DrawColorRow()
        {
            DrawColorPicker("Color A", 0);
            DrawColorPicker("Color B", 1);
            DrawColorPicker("Color C", 2);
            GUILayout.Label("Color library: tap Color A/B/C first, then tap a swatch. Color mode uses A, Gradient uses A/B, Gradient 3 uses A/B/C.", _labelStyle);
            // The tooltip letter is 'A' plus the active slot, so slot 2 shows "Color C".
            DrawPresetColorLibrary(
                p => new GUIContent("#" + p, "Apply #" + p + " to Color " + ((char)('A' + _activeColorSlot)) + " in the editor preview."),
                p => { CaptureUndo("Color swatch"); SetColorSlot(_activeColorSlot, p); RebuildPreview(); MarkDraft("Color draft changed. Apply Name Styler or Copy Name Style Text when ready."); });
        }

        /// <summary>
        /// Lays out the preset swatches in rows whose width depends on the window, restoring GUI
        /// colors after each swatch.
        /// </summary>
        private void DrawPresetColorLibrary(Func<string, GUIContent> buildContent, Action<string> applyPreset)
        {
            // Swatches per row: width 960 gives floor(888/96) = 9, width 920 gives floor(848/96) =
            // 8, always clamped to 4..9.
            int perRow = Mathf.Clamp(Mathf.FloorToInt((_windowRect.width - 72f) / 96f), 4, 9);
            // Row count is rounded up, so the last row may hold fewer swatches.
            int rows = Mathf.CeilToInt(PresetColors.Length / (float)perRow);
            for (int row = 0; row < rows; row++)
            {
                GUILayout.BeginHorizontal();
                // The Min bound stops the last, shorter row at the end of the array.
                for (int i = row * perRow; i < Math.Min(PresetColors.Length, row * perRow + perRow); i++)
                {
                    string preset = PresetColors[i];
                    Color oldBackground = GUI.backgroundColor;
                    Color oldContent = GUI.contentColor;
                    Color swatch = HexToColor(preset, oldBackground);
                    GUI.backgroundColor = swatch;
                    // Label color is picked by the theme for contrast against this swatch's color.
                    GUI.contentColor = GalsaViaUiTheme.BestTextColor(swatch, _theme);
                    if (GUILayout.Button(buildContent(preset), _swatchButtonStyle, GUILayout.MinWidth(84f), GUILayout.Height(28f)))
                    {
                        applyPreset(preset);
                    }
                    // Restored before the next swatch so the tint doesn't leak into other
                    // controls.
                    GUI.contentColor = oldContent;
                    GUI.backgroundColor = oldBackground;
                }
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// Slot selector button, hex field of up to 8 characters and a color swatch for one of
        /// Color A, B or C.
        /// </summary>
        private void DrawColorPicker(string label, int slot)
        {
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(new GUIContent(label, "Choose which color slot the swatch library changes. A is used by every style mode."), _activeColorSlot == slot ? _activeButtonStyle : _buttonStyle, GUILayout.Width(92f), GUILayout.Height(28f))) { _activeColorSlot = slot; }
            string oldValue = GetColorSlot(slot);
            string newValue = GUILayout.TextField(oldValue ?? string.Empty, 8, _textFieldStyle, GUILayout.Width(112f), GUILayout.Height(28f));
            if (newValue != oldValue)
            {
                CaptureUndo(label + " edit");
                SetColorSlot(slot, newValue);
                RebuildPreview();
                MarkDraft(label + " draft changed. Apply when ready.");
            }
            Color oldBackground = GUI.backgroundColor;
            // The swatch uses the value read before this frame's edit, so a newly typed color
            // shows on the next frame.
            GUI.backgroundColor = HexToColor(oldValue, oldBackground);
            GUILayout.Button(new GUIContent(" ", "Current color preview for this slot."), _swatchButtonStyle, GUILayout.Width(38f), GUILayout.Height(28f));
            GUI.backgroundColor = oldBackground;
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Bold and italic flip booleans, and the three mode buttons set _mode to 1, 2 or 3; each
        /// records undo and clears the detected preview first.
        /// </summary>
        private void DrawModeRow()
        {
            GUILayout.Label("Style toggles", _labelStyle);
            GUILayout.BeginHorizontal();
            // Bold and italic only enter the command in mode 1; the gradient commands in
            // RebuildPreview ignore them.
            if (GUILayout.Button(new GUIContent(_bold ? "Bold On" : "Bold Off", "Adds bold tags when using Color mode. Gradients ignore bold for cleaner output."), _bold ? _activeButtonStyle : _buttonStyle, GUILayout.Height(30f))) { CaptureUndo("Bold toggle"); _bold = !_bold; ClearDetectedNamePreview(); RebuildPreview(); MarkDraft("Bold style draft changed. Apply Name Styler when ready."); }
            if (GUILayout.Button(new GUIContent(_italic ? "Italic On" : "Italic Off", "Adds italic tags when using Color mode. Gradients ignore italic for cleaner output."), _italic ? _activeButtonStyle : _buttonStyle, GUILayout.Height(30f))) { CaptureUndo("Italic toggle"); _italic = !_italic; ClearDetectedNamePreview(); RebuildPreview(); MarkDraft("Italic style draft changed. Apply Name Styler when ready."); }
            if (GUILayout.Button(new GUIContent(_mode == 1 ? "Color On" : "Color", "Use Color A across the whole text. Best for simple readable names."), _mode == 1 ? _activeButtonStyle : _buttonStyle, GUILayout.Height(30f))) { CaptureUndo("Color mode"); _mode = 1; ClearDetectedNamePreview(); RebuildPreview(); MarkDraft("Color mode draft changed. Apply Name Styler when ready."); }
            if (GUILayout.Button(new GUIContent(_mode == 2 ? "Gradient On" : "Gradient", "Blend from Color A to Color B across the text."), _mode == 2 ? _activeButtonStyle : _buttonStyle, GUILayout.Height(30f))) { CaptureUndo("Gradient mode"); _mode = 2; ClearDetectedNamePreview(); RebuildPreview(); MarkDraft("Gradient mode draft changed. Apply Name Styler when ready."); }
            if (GUILayout.Button(new GUIContent(_mode == 3 ? "Gradient 3 On" : "Gradient 3", "Blend from Color A to B to C. Best for playful names, but can create longer hidden text."), _mode == 3 ? _activeButtonStyle : _buttonStyle, GUILayout.Height(30f))) { CaptureUndo("Gradient 3 mode"); _mode = 3; ClearDetectedNamePreview(); RebuildPreview(); MarkDraft("Gradient 3 mode draft changed. Apply Name Styler when ready."); }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Length line, status message, rendered preview box and the raw copyable text.
        /// </summary>
        private void DrawPreview()
        {
            GUILayout.Space(6f);
            // A valid preview counts the generated length; otherwise the raw status or name draft
            // is counted, based on the tab.
            int previewLength = _previewIsValid ? (_preview ?? string.Empty).Length : _tab == 1 ? (_status ?? string.Empty).Length : (_text ?? string.Empty).Length;
            GUILayout.Label(string.Format("Rich-text length: {0}/{1} characters (tags count too)", previewLength, Plugin.LockedMaxIdCardCharacters), _smallStyle);
            GUILayout.Label(_message ?? string.Empty, _smallStyle);
            // The preview style has rich text enabled, so tags render here while the text area
            // below shows them raw.
            GUILayout.Box(_previewIsValid ? _preview : "Build a style to preview it here.", _previewStyle, GUILayout.Height(70f), GUILayout.ExpandWidth(true));
            GUILayout.Label("Copy/paste text", _labelStyle);
            DrawGeneratedTextArea();
        }

        /// <summary>
        /// Taller for mode 3 output; the TextArea's return value is discarded, so it always shows
        /// _preview and typed changes there are not kept.
        /// </summary>
        private void DrawGeneratedTextArea()
        {
            _scroll = GUILayout.BeginScrollView(_scroll, true, true, GUILayout.Height(_mode == 3 ? 116f : 90f));
            GUILayout.TextArea(_preview ?? string.Empty, _generatedTextStyle, GUILayout.ExpandHeight(true), GUILayout.ExpandWidth(true));
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Action buttons (detect, undo, redo, apply, copy, clear draft) followed by the state line
        /// and help text.
        /// </summary>
        private void DrawFooter(string inheritedTooltip)
        {
            HelpFrameLayout layout = GalsaViaHelpFrame.Resolve(GalsaViaPublicWindow.StyleHelper, _windowRect);
            GalsaViaHelpFrame.BeginFooter(_footerBoxStyle, layout);
            // Below 1100 units wide, apply, copy and clear move to a second row.
            bool compact = _windowRect.width < 1100f;

            GUILayout.BeginHorizontal();
            // Detect Current records undo with no restore flags, so undoing it brings back only
            // the earlier draft.
            if (GUILayout.Button(new GUIContent("Detect Current", "Re-detect your current in-game name, status, and Spoons into this helper. It does not apply anything by itself."), _buttonStyle, GUILayout.Height(34f))) { CaptureUndo("Detect Current"); ResetToCurrentPlayerState(); }
            if (GUILayout.Button(new GUIContent("Undo", _hasUndo ? "Undo the last Style Helper apply, clear, template save/load, color pick, or local edit." : "No Style Helper action to undo yet."), _buttonStyle, GUILayout.Height(34f))) { UndoLastAction(); }
            if (GUILayout.Button(new GUIContent("Redo", _redoHistory.Count > 0 ? "Redo the last undone Style Helper action." : "No Style Helper action to redo yet."), _buttonStyle, GUILayout.Height(34f))) { RedoLastAction(); }
            if (compact)
            {
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
            }
            string applyLabel = _tab == 1 ? "Apply Status Styler" : "Apply Name Styler";
            string applyTooltip = _tab == 1 ? "Apply only the activity/status tag after your current name. Use Save Spoons for the Spoons tag." : "Apply the styled preview to your display name. Status and Spoons stay separate.";
            // Status tab sends the raw status and cleaned color with restoreStatus set; other tabs
            // send _preview with restoreName set; an invalid preview applies nothing.
            if (GUILayout.Button(new GUIContent(applyLabel, applyTooltip), _activeButtonStyle, GUILayout.Height(34f)))
            {
                if (_tab == 1 && _previewIsValid) { CaptureUndo("Apply Status Styler", false, true); bool applied = false; _message = Plugin.Instance != null ? Plugin.Instance.TryApplyStatusFromStyleUi(null, _status, CleanColor(_statusColor), out applied) : "Style Helper: GalsaVia isn't ready yet."; MarkApplyOutcome(applied, "Status Styler applied to your live name.", "Status Styler did not apply; fix the reported problem and try again."); }
                else if (_tab != 1 && _previewIsValid) { CaptureUndo("Apply Name Styler", true); bool applied = false; _message = Plugin.Instance != null ? Plugin.Instance.TryApplyStyledNameFromStyleUi(_preview, out applied) : "Style Helper: GalsaVia isn't ready yet."; MarkApplyOutcome(applied, "Name Styler applied to your live name.", "Name Styler did not apply; fix the reported problem and try again."); }
                else { _message = "Build a valid style before applying it to your name."; MarkDraft("Fix the draft before applying."); }
            }
            string copyLabel = _tab == 1 ? "Copy Status Style Text" : "Copy Name Style Text";
            // Copying records an undo step and puts _preview on the system clipboard only when the
            // preview is valid.
            if (GUILayout.Button(new GUIContent(copyLabel, "Copy the generated rich text to clipboard so you can paste it into chat, ID card, room, or profile fields."), _buttonStyle, GUILayout.Height(34f)))
            {
                if (_previewIsValid)
                {
                    CaptureUndo(copyLabel);
                    GUIUtility.systemCopyBuffer = _preview ?? string.Empty;
                    _message = "Copied. Paste it into your name, ID card, room, status, or chat field.";
                    Plugin.AddLocalNotificationWithToast("Style Helper: copied styled text.");
                    MarkActionQuiet("Copied current style text to clipboard.");
                }
                else { _message = "Build a valid style before copying."; MarkDraft("Fix the draft before copying."); }
            }
            // Clears only the draft for the current tab and marks the preview invalid without
            // calling RebuildPreview; live name and status stay as they are.
            if (GUILayout.Button(new GUIContent("Clear Draft", "Clear only the current editor draft. It does not change your live name/status; use Apply Status Styler or Clear Status for live status changes."), _buttonStyle, GUILayout.Height(34f)))
            {
                CaptureUndo("Clear Draft");
                if (_tab == 1) { _status = string.Empty; } else { _text = PlaceholderName; ClearDetectedNamePreview(); }
                _preview = string.Empty; _previewIsValid = false; _message = _tab == 1 ? "Status draft cleared only. Use Clear Status to remove your live status." : "Draft cleared. Type your name or load a template."; MarkDraft("Draft cleared locally. Live name/status is unchanged until you apply.");
            }
            GUILayout.EndHorizontal();

            // Shows the label and detail last set by a Mark helper or restored from a snapshot.
            string stateText = "State: " + _stateLabel + " — " + _stateDetail;
            string footerDescription = BuildActiveTabFooterDescription(inheritedTooltip);
            GalsaViaHelpFrame.DrawStateAndHelp(_footerTextStyle, layout, stateText, footerDescription);

            GalsaViaHelpFrame.EndFooter();
        }

        /// <summary>
        /// Returns the tooltip to show in the footer, or the tab description when none is active,
        /// and remembers what was shown for the next frame.
        /// </summary>
        private string BuildActiveTabFooterDescription(string inheritedTooltip)
        {
            string description = _tab == 1 ? StatusStylerDescription : _tab == 2 ? TemplatesDescription : NameStylerDescription;
            string inherited = GUI.tooltip;
            bool sameAsLastOwnedTooltip = string.Equals(inheritedTooltip, _lastOwnedFooterTooltip, StringComparison.Ordinal);
            // No tooltip now means nothing is hovered, so the tab description is shown and the
            // owned tooltip is forgotten.
            if (string.IsNullOrWhiteSpace(inherited))
            {
                _lastOwnedFooterTooltip = string.Empty;
                return description;
            }
            // A value equal to the one carried in at window start that this window did not show
            // last frame is treated as foreign; for example an inherited "X" with an owned ""
            // falls back to the description.
            if (string.Equals(inherited, inheritedTooltip, StringComparison.Ordinal) && !sameAsLastOwnedTooltip)
            {
                _lastOwnedFooterTooltip = string.Empty;
                return description;
            }
            // Otherwise the tooltip is adopted, for example "Close this window" stays shown while
            // it matches last frame's owned value.
            _lastOwnedFooterTooltip = inherited;
            return inherited;
        }

        /// <summary>
        /// Decides in order: detected live name, validation of the tab's raw text, pass-through of
        /// hand-written tags, the status suffix, then a generated command for the name builder.
        /// </summary>
        private void RebuildPreview()
        {
            if (_tab != 1 && UseDetectedNamePreviewIfAvailable())
            {
                return;
            }

            string usable = GetUsableName();
            // The status tab validates the raw status; other tabs validate the trimmed name or the
            // placeholder.
            string validationText = _tab == 1 ? (_status ?? string.Empty) : usable;
            string validationFailure;
            if (!RichTextDraftPolicy.TryValidate(validationText, out validationFailure))
            {
                _previewIsValid = false;
                _preview = validationFailure;
                _message = validationFailure;
                return;
            }
            // Hand-written tags are kept exactly and only the length limit is checked.
            if (_tab != 1 && usable.IndexOf('<') >= 0)
            {
                _previewIsValid = usable.Length <= Plugin.LockedMaxIdCardCharacters;
                _preview = usable;
                _message = _previewIsValid
                    ? string.Format("Ready: {0}/{1} chars. Your own style codes are kept exactly as typed. Check the preview; the game decides which codes show.", _preview.Length, Plugin.LockedMaxIdCardCharacters)
                    : string.Format("Styled text is too long ({0}/{1}).", usable.Length, Plugin.LockedMaxIdCardCharacters);
                return;
            }
            if (_tab == 1)
            {
                // Status preview uses the configured brackets, or "()" when the config entry is
                // missing.
                _preview = StatusSuffixPolicy.Build(_status ?? string.Empty, CleanColor(_statusColor), Plugin.StatusBrackets?.Value ?? "()");
                _previewIsValid = _preview.Length <= Plugin.LockedMaxIdCardCharacters;
                _message = _previewIsValid ? string.Format("Ready: {0}/{1} chars. Preview, Copy, and Apply use your saved status brackets.", _preview.Length, Plugin.LockedMaxIdCardCharacters) : string.Format("Styled status is too long ({0}/{1}).", _preview.Length, Plugin.LockedMaxIdCardCharacters);
                return;
            }
            string command;
            // Example: mode 1 with bold and italic, defaults and text "Hello" gives "bolditalic
            // #0E6EED Hello"; mode 3 gives "gradient3 #0E6EED #A59 #D85 Hello".
            if (_mode == 1) { string styleWords = _bold && _italic ? "bolditalic" : _bold ? "bold" : _italic ? "italic" : "color"; command = styleWords + " #" + CleanColor(_colorA) + " " + usable; }
            else if (_mode == 2) { command = "gradient #" + CleanColor(_colorA) + " #" + CleanColor(_colorB) + " " + usable; }
            else { command = "gradient3 #" + CleanColor(_colorA) + " #" + CleanColor(_colorB) + " #" + CleanColor(_colorC) + " " + usable; }
            // The builder receives the character limit and reports failure through Success and
            // Message instead of throwing.
            RichTextStyleResult result = RichTextStyleBuilder.TryBuild(command, Plugin.LockedMaxIdCardCharacters);
            _previewIsValid = result.Success;
            _preview = result.Success ? result.GeneratedText : result.Message;
            _message = result.Success ? string.Format("Ready: {0}/{1} chars. Apply Name Styler or Copy Name Style Text.", _preview.Length, Plugin.LockedMaxIdCardCharacters) : result.Message;
        }

        private void HydrateCurrentName()
        {
            HydrateCurrentName(false, null);
        }

        /// <summary>
        /// Without force, returns early unless the draft is still the placeholder; a styled
        /// detected name wins over a plain one.
        /// </summary>
        private void HydrateCurrentName(bool force, DetectedDisplayNameState detectedState = null)
        {
            if (!force && !string.Equals(_text, PlaceholderName, StringComparison.Ordinal))
            {
                return;
            }
            // Plain name comes from the detected base name when a state was passed, otherwise from
            // the plugin, or is empty with no Plugin instance.
            string detectedPlainName = detectedState != null
                ? RichTextStyleBuilder.ToPlainStyleEditorText(detectedState.BaseName)
                : Plugin.Instance != null ? Plugin.Instance.GetCurrentPlayerPlainNameForStyleUi() : string.Empty;
            _detectedNamePreview = detectedState?.BaseName ?? (Plugin.Instance != null ? Plugin.Instance.GetCurrentPlayerStyledNameForStyleUi() : string.Empty);
            // A styled name becomes the draft text and sets the controls from its tags, and
            // RebuildPreview then shows it verbatim.
            if (!string.IsNullOrWhiteSpace(_detectedNamePreview))
            {
                _text = _detectedNamePreview;
                HydrateDetectedStyleControls(_detectedNamePreview);
                return;
            }
            if (!string.IsNullOrWhiteSpace(detectedPlainName))
            {
                _text = detectedPlainName;
            }
        }

        /// <summary>
        /// Reads the first, a middle and the last distinct color tag and any bold or italic tag
        /// from a styled name into the editor controls.
        /// </summary>
        private void HydrateDetectedStyleControls(string styledName)
        {
            // Matches case-insensitive forms such as <color=#RGB>, <color = RRGGBB> and <#RRGGBB>,
            // capturing three or six hex digits.
            MatchCollection colorTags = Regex.Matches(styledName ?? string.Empty, "<(?:color\\s*=\\s*#?|#)([0-9A-Fa-f]{3}|[0-9A-Fa-f]{6})\\s*>", RegexOptions.IgnoreCase);
            var colors = new List<string>();
            foreach (Match match in colorTags)
            {
                string normalized;
                // Duplicates are dropped after normalizing, keeping first-seen order.
                if (RichTextStyleBuilder.TryNormalizeHex(match.Groups[1].Value, out normalized) && !colors.Contains(normalized))
                {
                    colors.Add(normalized);
                }
            }
            if (colors.Count > 0)
            {
                _colorA = colors[0];
                // Color B index: 4 colors gives min(3, max(1, 2)) = 2; 2 colors gives 1; 1 color
                // gives 0, so A, B and C can all be the same color.
                _colorB = colors[Math.Min(colors.Count - 1, Math.Max(1, colors.Count / 2))];
                _colorC = colors[colors.Count - 1];
                // With no color tags the previous colors and mode stay as they were.
                _mode = DetectColorMode(colors);
            }
            // Matches "<b>" or "<b " but not "<br>", since b must be followed by whitespace or
            // '>'; italic follows the same rule.
            _bold = Regex.IsMatch(styledName ?? string.Empty, "<\\s*b(?:\\s|>)", RegexOptions.IgnoreCase);
            _italic = Regex.IsMatch(styledName ?? string.Empty, "<\\s*i(?:\\s|>)", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Detect Current: keeps the current tab and the undo history, reloads the live values and
        /// marks Saved with a toast.
        /// </summary>
        private void ResetToCurrentPlayerState()
        {
            ResetTransientEditorStateForLiveSync(false, false);
            DetectedDisplayNameState state = Plugin.Instance != null ? Plugin.Instance.GetCurrentDisplayNameStateForStyleUi() : null;
            HydrateCurrentName(true, state);
            HydrateCurrentStatus(state);
            HydrateSpoons(state);
            _message = _tab == 1 ? "Detected current status and Spoons. " + (state?.DriftSummary ?? "No live player state was available yet.") : "Detected current name. " + (state?.DriftSummary ?? "No live player state was available yet.");
            RebuildPreview();
            MarkSaved(state?.DriftSummary ?? "Detected current in-game values. Edit a field to start a draft.");
        }

        /// <summary>
        /// Returns the draft, colors, mode and preview to defaults; resetTab sends the view to tab
        /// 0 and clearHistory empties both stacks.
        /// </summary>
        private void ResetTransientEditorStateForLiveSync(bool resetTab, bool clearHistory = true)
        {
            if (resetTab)
            {
                _tab = 0;
            }
            _activeColorSlot = 0;
            _scroll = Vector2.zero;
            _contentScroll = Vector2.zero;
            if (clearHistory)
            {
                _undoHistory.Clear();
                _redoHistory.Clear();
            }
            _text = PlaceholderName;
            _colorA = DefaultColorA;
            _colorB = DefaultColorB;
            _colorC = DefaultColorC;
            _bold = false;
            _italic = false;
            _mode = 3;
            _detectedNamePreview = string.Empty;
            _preview = string.Empty;
            _previewIsValid = false;
        }

        /// <summary>
        /// Prefers the detected state, then the config value, then the built-in defaults.
        /// </summary>
        private void HydrateCurrentStatus(DetectedDisplayNameState detectedState = null)
        {
            _status = detectedState?.StatusMessage ?? (Plugin.StatusMessage?.Value ?? string.Empty);
            _statusColor = detectedState?.StatusColor ?? (Plugin.StatusColor?.Value ?? "FFD45D");
        }

        private void HydrateSpoons(DetectedDisplayNameState detectedState = null)
        {
            // Config count is formatted when no state is passed; a missing config entry yields
            // null and therefore "5".
            _spoonCountText = (detectedState != null ? detectedState.SpoonCount.ToString() : Plugin.SpoonCount?.Value.ToString()) ?? "5";
            _spoonLabelText = detectedState?.SpoonLabel ?? (Plugin.SpoonLabel != null ? Plugin.SpoonLabel.Value : "sp");
        }

        /// <summary>
        /// Trims the draft; a blank result becomes the placeholder, so previews are never built
        /// from empty text.
        /// </summary>
        private string GetUsableName()
        {
            string trimmed = (_text ?? string.Empty).Trim();
            return string.IsNullOrWhiteSpace(trimmed) ? PlaceholderName : trimmed;
        }

        /// <summary>
        /// Stores only name styling under keys like "GalsaViaQoL.StyleTemplate.3.Text". Status and
        /// spoons are never part of a template. PlayerPrefs.Save flushes the slot to disk at once.
        /// </summary>
        private void SaveTemplate(int index)
        {
            // No restore flags, since saving only writes PlayerPrefs and leaves live values
            // untouched.
            CaptureUndo("Save Template " + index);
            string prefix = TemplatePrefix(index);
            PlayerPrefs.SetString(prefix + "Text", _text ?? string.Empty);
            PlayerPrefs.SetString(prefix + "ColorA", _colorA ?? string.Empty);
            PlayerPrefs.SetString(prefix + "ColorB", _colorB ?? string.Empty);
            PlayerPrefs.SetString(prefix + "ColorC", _colorC ?? string.Empty);
            PlayerPrefs.SetInt(prefix + "Mode", _mode);
            PlayerPrefs.SetInt(prefix + "Bold", _bold ? 1 : 0);
            PlayerPrefs.SetInt(prefix + "Italic", _italic ? 1 : 0);
            PlayerPrefs.Save();
            _message = "Saved template " + index + ".";
            MarkSaved("Template " + index + " saved locally.");
        }

        private void LoadTemplate(int index)
        {
            // restoreName is true because a successful load also applies the name live, and undo
            // should put the earlier live name back.
            CaptureUndo("Load Template " + index, true);
            string prefix = TemplatePrefix(index);
            // An empty slot is decided by the Text key alone; other missing keys fall back to the
            // defaults below.
            if (!PlayerPrefs.HasKey(prefix + "Text"))
            {
                _message = "Template " + index + " is empty. Detect Current loads live player data; Save " + index + " stores this slot.";
                MarkDraft("Template " + index + " is empty; live player data was left unchanged.");
                return;
            }
            _text = PlayerPrefs.GetString(prefix + "Text", PlaceholderName);
            ClearDetectedNamePreview();
            _colorA = PlayerPrefs.GetString(prefix + "ColorA", DefaultColorA);
            _colorB = PlayerPrefs.GetString(prefix + "ColorB", DefaultColorB);
            _colorC = PlayerPrefs.GetString(prefix + "ColorC", DefaultColorC);
            _mode = PlayerPrefs.GetInt(prefix + "Mode", 3);
            _bold = PlayerPrefs.GetInt(prefix + "Bold", 0) == 1;
            _italic = PlayerPrefs.GetInt(prefix + "Italic", 0) == 1;
            RebuildPreview();
            // An invalid loaded draft stays in the editor without a live apply.
            if (!_previewIsValid)
            {
                _message = "Template " + index + " loaded, but it cannot apply yet: " + _message;
                MarkDraft("Template " + index + " loaded into a draft that needs fixing.");
                return;
            }
            bool applied = false;
            string detail = Plugin.Instance != null ? Plugin.Instance.TryApplyStyledNameFromStyleUi(_preview, out applied) : "Style Helper: GalsaVia isn't ready yet.";
            _message = (applied ? "Loaded and applied template " : "Loaded template but could not apply it ") + index + ". " + detail;
            MarkApplyOutcome(applied, "Template " + index + " loaded and applied to your live name.", "Template " + index + " remains a draft because the live apply failed.");
        }

        /// <summary>
        /// Checks config, parses and clamps the count, filters the label, then applies count,
        /// label, shown state and a UTC timestamp through the plugin.
        /// </summary>
        private void SaveSpoonsFromStyleUi()
        {
            if (Plugin.SpoonCount == null || Plugin.EnableSpoons == null)
            {
                _message = "Spoons config is not ready yet.";
                MarkDraft("Spoons could not save because config is not ready.");
                return;
            }
            int parsed;
            if (!int.TryParse((_spoonCountText ?? string.Empty).Trim(), out parsed))
            {
                _message = "Spoons must be a number from 0 to 5.";
                MarkDraft("Fix Spoons to a number from 0 to 5.");
                return;
            }
            // Out-of-range numbers are clamped rather than rejected: "9" saves 5 and "-2" saves 0,
            // while "abc" fails the parse above.
            int value = Mathf.Clamp(parsed, 0, 5);
            // Keeps letters, digits, '-' and '_' up to 12 characters, so "my energy!" becomes
            // "myenergy" and "!!" becomes empty and is rejected.
            string label = new string((_spoonLabelText ?? string.Empty).Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').Take(12).ToArray());
            if (string.IsNullOrWhiteSpace(label))
            {
                _message = "Custom label must use 1-12 letters/numbers, '-' or '_'. Use 'sp' for the default.";
                MarkDraft("Fix the custom Spoons/mood label before saving.");
                return;
            }
            bool applied = false;
            // The tag is always saved as shown, with the time in the round-trip "O" format.
            _message = Plugin.Instance != null ? Plugin.Instance.TryApplySpoonsFromStyleUi(value, label, true, DateTime.UtcNow.ToString("O"), out applied) : "Spoons config is not ready yet.";
            if (applied)
            {
                // On success the field shows the applied value, so "07" becomes "7".
                _spoonCountText = value.ToString();
            }
            MarkApplyOutcome(applied, "Spoons saved and applied to your live name.", "Spoons were not saved; fix the reported problem and try again.");
        }

        /// <summary>
        /// Pushes a snapshot taken before the caller's change, trims the stack to 50 and empties
        /// redo, because a new action invalidates redo.
        /// </summary>
        private void CaptureUndo(string action, bool restoreName = false, bool restoreStatus = false, bool restoreSpoons = false)
        {
            _undoHistory.Push(CaptureSnapshot(action, restoreName, restoreStatus, restoreSpoons));
            while (_undoHistory.Count > 50)
            {
                // ToArray lists newest first; pushing indices 49 down to 0 rebuilds the stack with
                // the newest on top and drops only the oldest entry at index 50.
                StyleHelperSnapshot[] newestFirst = _undoHistory.ToArray();
                _undoHistory.Clear();
                for (int i = Math.Min(49, newestFirst.Length - 1); i >= 0; i--)
                {
                    _undoHistory.Push(newestFirst[i]);
                }
            }
            _redoHistory.Clear();
        }

        /// <summary>
        /// Editor fields are copied as they are; the live fields read config and the plugin at this
        /// moment, not the draft.
        /// </summary>
        private StyleHelperSnapshot CaptureSnapshot(string action, bool restoreName = false, bool restoreStatus = false, bool restoreSpoons = false)
        {
            return new StyleHelperSnapshot
            {
                Action = action ?? "Action",
                Text = _text,
                ColorA = _colorA,
                ColorB = _colorB,
                ColorC = _colorC,
                Status = _status,
                StatusColorDraft = _statusColor,
                Preview = _preview,
                Message = _message,
                PreviewIsValid = _previewIsValid,
                DetectedNamePreview = _detectedNamePreview,
                Bold = _bold,
                Italic = _italic,
                Mode = _mode,
                Tab = _tab,
                ActiveColorSlot = _activeColorSlot,
                RestoreName = restoreName,
                RestoreStatus = restoreStatus,
                PlayerName = Plugin.Instance != null ? Plugin.Instance.GetCurrentPlayerDisplayNameForStyleUi() : string.Empty,
                PlayerStatus = Plugin.StatusMessage?.Value ?? string.Empty,
                PlayerStatusColor = Plugin.StatusColor?.Value ?? "FFD45D",
                SpoonCountText = _spoonCountText,
                SpoonLabelText = _spoonLabelText,
                StateLabel = _stateLabel,
                StateDetail = _stateDetail,
                RestoreSpoons = restoreSpoons,
                SpoonsEnabled = Plugin.EnableSpoons != null && Plugin.EnableSpoons.Value,
                SpoonCount = Plugin.SpoonCount?.Value ?? 5,
                SavedSpoonLabel = Plugin.SpoonLabel?.Value ?? "sp",
                SpoonsUpdatedUtc = Plugin.SpoonsUpdatedUtc?.Value ?? string.Empty
            };
        }

        /// <summary>
        /// Before popping, the current state goes onto redo with the same restore flags, so a later
        /// redo re-applies the live values present now.
        /// </summary>
        private bool UndoLastAction()
        {
            if (!_hasUndo)
            {
                _message = "Nothing to undo yet.";
                return false;
            }

            _redoHistory.Push(CaptureSnapshot("Redo " + _undoHistory.Peek().Action, _undoHistory.Peek().RestoreName, _undoHistory.Peek().RestoreStatus, _undoHistory.Peek().RestoreSpoons));
            StyleHelperSnapshot snapshot = _undoHistory.Pop();
            return RestoreSnapshot(snapshot, "Undid ");
        }

        /// <summary>
        /// Mirror of UndoLastAction: the current state goes back onto undo with the next redo's
        /// flags before restoring that redo entry.
        /// </summary>
        private bool RedoLastAction()
        {
            if (_redoHistory.Count == 0)
            {
                _message = "Nothing to redo yet.";
                return false;
            }
            StyleHelperSnapshot nextRedo = _redoHistory.Peek();
            _undoHistory.Push(CaptureSnapshot("Undo " + nextRedo.Action, nextRedo.RestoreName, nextRedo.RestoreStatus, nextRedo.RestoreSpoons));
            return RestoreSnapshot(_redoHistory.Pop(), "Redid ");
        }

        /// <summary>
        /// Restores all editor fields, then re-applies the flagged live values in the order spoons,
        /// name, status, and returns true only when each attempted live apply succeeded.
        /// </summary>
        private bool RestoreSnapshot(StyleHelperSnapshot snapshot, string verb)
        {
            _text = snapshot.Text;
            _colorA = snapshot.ColorA;
            _colorB = snapshot.ColorB;
            _colorC = snapshot.ColorC;
            _status = snapshot.Status;
            _statusColor = snapshot.StatusColorDraft;
            _preview = snapshot.Preview;
            _detectedNamePreview = snapshot.DetectedNamePreview;
            _message = snapshot.Message;
            _previewIsValid = snapshot.PreviewIsValid;
            _bold = snapshot.Bold;
            _italic = snapshot.Italic;
            _mode = snapshot.Mode;
            _tab = snapshot.Tab;
            _activeColorSlot = snapshot.ActiveColorSlot;
            _spoonCountText = snapshot.SpoonCountText;
            _spoonLabelText = snapshot.SpoonLabelText;
            _stateLabel = snapshot.StateLabel;
            _stateDetail = snapshot.StateDetail;
            // Starts true, so a snapshot without restore flags counts as fully restored.
            bool liveRestored = true;
            string detail = verb + snapshot.Action + ".";
            if (snapshot.RestoreSpoons && Plugin.Instance != null)
            {
                bool applied;
                string spoonDetail = Plugin.Instance.TryApplySpoonsFromStyleUi(snapshot.SpoonCount, snapshot.SavedSpoonLabel ?? "sp", snapshot.SpoonsEnabled, snapshot.SpoonsUpdatedUtc, out applied);
                detail += " " + spoonDetail;
                liveRestored &= applied;
                // On success the spoon fields show the applied saved values, with the count
                // clamped to 0..5.
                if (applied) { _spoonCountText = Mathf.Clamp(snapshot.SpoonCount, 0, 5).ToString(); _spoonLabelText = snapshot.SavedSpoonLabel ?? "sp"; }
            }
            // A blank captured name is skipped rather than applied.
            if (snapshot.RestoreName && Plugin.Instance != null && !string.IsNullOrWhiteSpace(snapshot.PlayerName))
            {
                bool applied;
                detail += " " + Plugin.Instance.TryApplyStyledNameFromStyleUi(snapshot.PlayerName, out applied);
                liveRestored &= applied;
            }
            if (snapshot.RestoreStatus && Plugin.Instance != null)
            {
                bool applied;
                // A blank captured status is cleared live; otherwise it is re-applied with the
                // captured config color.
                string statusDetail = string.IsNullOrWhiteSpace(snapshot.PlayerStatus)
                    ? Plugin.Instance.TryClearStatusFromStyleUi(out applied)
                    : Plugin.Instance.TryApplyStatusFromStyleUi(null, snapshot.PlayerStatus, snapshot.PlayerStatusColor, out applied);
                detail += " " + statusDetail;
                liveRestored &= applied;
            }
            // RebuildPreview overwrites _preview and _message, so the combined restore detail is
            // written to _message after it.
            RebuildPreview();
            _message = detail;
            MarkApplyOutcome(liveRestored, verb.Trim() + " restored the saved/live state for that action.", verb.Trim() + " could not restore every live value; rejected values stayed unchanged.");
            return liveRestored;
        }

        /// <summary>
        /// Goes through the shared undo stack but only when its top entry carries RestoreSpoons.
        /// </summary>
        private void UndoSpoonsLastAction()
        {
            if (!_hasUndo || !_undoHistory.Peek().RestoreSpoons)
            {
                _message = "Nothing to undo for Spoons yet.";
                MarkDraft("Spoons undo needs a prior Save Spoons, Show Tag, or Hide Tag action.");
                return;
            }
            bool applied = UndoLastAction();
            MarkApplyOutcome(applied, "Spoons undo restored only the last Spoons state.", "Spoons undo could not apply; saved/live values stayed unchanged.");
        }

        /// <summary>
        /// Builds the PlayerPrefs key prefix for a slot; callers pass 1 to 5.
        /// </summary>
        private static string TemplatePrefix(int index)
        {
            return "GalsaViaQoL.StyleTemplate." + index + ".";
        }

        /// <summary>
        /// Any slot other than 1 or 2 reads Color A.
        /// </summary>
        private string GetColorSlot(int slot) { return slot == 1 ? _colorB : slot == 2 ? _colorC : _colorA; }
        /// <summary>
        /// Draft, Saved and Done are the only labels these helpers set; the non-quiet variants also
        /// show a summarized toast.
        /// </summary>
        private void MarkDraft(string detail) { _stateLabel = "Draft"; _stateDetail = detail ?? "Changes are local until you apply or save."; }
        private void MarkSaved(string detail) { MarkSavedQuiet(detail); Plugin.Instance?.ShowToast(ToastPolicy.Summarize(detail)); }
        private void MarkSavedQuiet(string detail) { _stateLabel = "Saved"; _stateDetail = detail ?? "Ready."; }
        /// <summary>
        /// Both outcomes toast: success through MarkSaved, failure directly after marking Draft.
        /// </summary>
        private void MarkApplyOutcome(bool applied, string savedDetail, string failedDetail) { if (applied) { MarkSaved(savedDetail); } else { MarkDraft(failedDetail); Plugin.Instance?.ShowToast(ToastPolicy.Summarize(failedDetail)); } }
        private void MarkAction(string detail) { MarkActionQuiet(detail); Plugin.Instance?.ShowToast(ToastPolicy.Summarize(detail)); }
        private void MarkActionQuiet(string detail) { _stateLabel = "Done"; _stateDetail = detail ?? "Done."; }
        /// <summary>
        /// Each branch drops the detected live preview, so a color change always regenerates output
        /// from the controls.
        /// </summary>
        private void SetColorSlot(int slot, string value) { if (slot == 1) { ClearDetectedNamePreview(); _colorB = value; } else if (slot == 2) { ClearDetectedNamePreview(); _colorC = value; } else { ClearDetectedNamePreview(); _colorA = value; } }

        /// <summary>
        /// Uses the detected live name as the preview when the draft equals either its styled text
        /// or its plain editor form; returns false to let RebuildPreview generate instead.
        /// </summary>
        private bool UseDetectedNamePreviewIfAvailable()
        {
            if (string.IsNullOrWhiteSpace(_detectedNamePreview))
            {
                return false;
            }
            string detectedPlain = RichTextStyleBuilder.ToPlainStyleEditorText(_detectedNamePreview);
            if (!string.Equals(_detectedNamePreview, GetUsableName(), StringComparison.Ordinal) && !string.Equals(detectedPlain, GetUsableName(), StringComparison.Ordinal))
            {
                return false;
            }
            _preview = _detectedNamePreview;
            string failure = string.Empty;
            // Length is checked first, so when it is too long the validator never runs and failure
            // stays empty; that is why the length case gets its own message.
            _previewIsValid = _preview.Length <= Plugin.LockedMaxIdCardCharacters && RichTextDraftPolicy.TryValidate(_preview, out failure);
            _message = _previewIsValid ? "Detected current live name style." : _preview.Length > Plugin.LockedMaxIdCardCharacters ? string.Format("Detected current live name style is too long ({0}/{1}). Shorten before applying.", _preview.Length, Plugin.LockedMaxIdCardCharacters) : failure;
            return true;
        }
        /// <summary>
        /// Guesses the mode from tag colors: one color gives 1, two give 2, and three or more give
        /// 2 only if every middle color lies on the straight line between the first and last.
        /// </summary>
        private static int DetectColorMode(IReadOnlyList<string> colors) {
            if (colors == null || colors.Count <= 1) { return 1; }
            if (colors.Count == 2) { return 2; }
            int r1, g1, b1, r3, g3, b3;
            if (!TryParseRgb(colors[0], out r1, out g1, out b1) || !TryParseRgb(colors[colors.Count - 1], out r3, out g3, out b3)) { return 3; }
            for (int i = 1; i < colors.Count - 1; i++) {
                int ar, ag, ab;
                if (!TryParseRgb(colors[i], out ar, out ag, out ab)) { return 3; }
                // Example with 000000, 808080, FFFFFF: t = 0.5, the expected red is round(127.5) =
                // 128, which matches 0x80, so the result is 2.
                double t = i / (double)(colors.Count - 1);
                int er = (int)Math.Round(r1 + (r3 - r1) * t);
                int eg = (int)Math.Round(g1 + (g3 - g1) * t);
                int eb = (int)Math.Round(b1 + (b3 - b1) * t);
                // Allows 1 unit of difference per channel to absorb rounding in gradients; any
                // larger gap, or an unparseable color, means 3.
                if (Math.Abs(ar - er) > 1 || Math.Abs(ag - eg) > 1 || Math.Abs(ab - eb) > 1) { return 3; }
            }
            return 2;
        }
        /// <summary>
        /// Splits a normalized hex color into 0..255 channels; the Substring calls need the
        /// normalized value to hold six hex digits.
        /// </summary>
        private static bool TryParseRgb(string value, out int red, out int green, out int blue)
        {
            red = green = blue = 0;
            string normalized;
            if (!RichTextStyleBuilder.TryNormalizeHex(value, out normalized)) { return false; }
            red = Convert.ToInt32(normalized.Substring(0, 2), 16);
            green = Convert.ToInt32(normalized.Substring(2, 2), 16);
            blue = Convert.ToInt32(normalized.Substring(4, 2), 16);
            return true;
        }
        private void ClearDetectedNamePreview() { _detectedNamePreview = string.Empty; }
        /// <summary>
        /// Trims spaces and leading '#' characters, so " #A59 " gives "A59"; a blank result becomes
        /// DefaultColorA.
        /// </summary>
        private static string CleanColor(string value) { string clean = (value ?? string.Empty).Trim().TrimStart('#'); return string.IsNullOrWhiteSpace(clean) ? DefaultColorA : clean; }
        /// <summary>
        /// Opaque Unity color from hex, dividing each channel by 255; unparseable text returns the
        /// fallback unchanged.
        /// </summary>
        private static Color HexToColor(string value, Color fallback) {
            string normalized;
            if (!RichTextStyleBuilder.TryNormalizeHex(value, out normalized)) { return fallback; }
            float red = Convert.ToInt32(normalized.Substring(0, 2), 16) / 255f;
            float green = Convert.ToInt32(normalized.Substring(2, 2), 16) / 255f;
            float blue = Convert.ToInt32(normalized.Substring(4, 2), 16) / 255f;
            return new Color(red, green, blue, 1f);
        }

        /// <summary>
        /// Refits the rect every frame through the coordinator against the logical screen size and
        /// the minimum window size.
        /// </summary>
        private void ClampWindowToScreen()
        {
            WindowFitResult fitted = GalsaViaWindowCoordinator.ResolveForFrame(
                GalsaViaPublicWindow.StyleHelper,
                _windowRect,
                MinWindowWidth,
                MinWindowHeight,
                MenuDisplayScaleRuntime.LogicalScreenWidth,
                MenuDisplayScaleRuntime.LogicalScreenHeight);
            _windowRect = new Rect(fitted.X, fitted.Y, fitted.Width, fitted.Height);
        }

        /// <summary>
        /// Disabling the component also clears its coordinator visibility and hover region, not
        /// only the close paths.
        /// </summary>
        private void OnDisable()
        {
            GalsaViaWindowCoordinator.SetVisible(GalsaViaPublicWindow.StyleHelper, false);
            GalsaViaWindowHoverScope.UnregisterWindow(47057);
        }

        /// <summary>
        /// Handles the corner grip: mouse-down inside starts resizing, drags add the mouse delta to
        /// the size, mouse-up ends it, and each handled event is consumed.
        /// </summary>
        private void DrawResizeGrip()
        {
            // With width 960 and height 720 the grip sits at (910, 670) and is 42 units square.
            Rect grip = new Rect(_windowRect.width - ResizeGripSize - 8f, _windowRect.height - ResizeGripSize - 8f, ResizeGripSize, ResizeGripSize);
            GUI.Box(grip, new GUIContent("↘", "Drag this larger corner handle to resize the Style Helper."), _buttonStyle);
            Event current = Event.current;
            if (current == null)
            {
                return;
            }
            if (current.type == EventType.MouseDown && grip.Contains(current.mousePosition))
            {
                _isResizing = true;
                current.Use();
            }
            else if (_isResizing && current.type == EventType.MouseDrag)
            {
                _windowRect.width += current.delta.x;
                _windowRect.height += current.delta.y;
                // Clamped at once so the size never drops below the minimum during a drag.
                ClampWindowToScreen();
                current.Use();
            }
            else if (_isResizing && current.rawType == EventType.MouseUp)
            {
                _isResizing = false;
                current.Use();
            }
        }

        /// <summary>
        /// Reuses the cached styles unless they are missing, the theme key changed, the texture
        /// generation moved or the theme's textures are gone.
        /// </summary>
        private void EnsureStyles()
        {
            _theme = GalsaViaUiTheme.Current;
            if (_windowStyle != null
                && string.Equals(_lastThemeKey, _theme.Key, StringComparison.Ordinal)
                && _renderedTextureGeneration == GalsaViaUiTheme.RuntimeTextureGeneration
                && GalsaViaUiTheme.AreRuntimeTexturesAlive())
            {
                return;
            }
            _lastThemeKey = _theme.Key;
            Texture2D windowTexture = GalsaViaUiTheme.GetSolidTexture(_theme.Window);
            Texture2D panelTexture = GalsaViaUiTheme.GetSolidTexture(_theme.Panel);
            _windowBackgroundTexture = windowTexture;
            // The 46-unit top padding keeps laid-out content below the 38-unit header box drawn in
            // DrawHeader.
            _windowStyle = new GUIStyle(GUI.skin.window) { padding = new RectOffset(16, 16, 46, 14), normal = { background = windowTexture, textColor = _theme.LabelText }, onNormal = { background = windowTexture, textColor = _theme.LabelText } };
            _headerBoxStyle = new GUIStyle(GUI.skin.box) { normal = { background = GalsaViaUiTheme.GetSolidTexture(_theme.Header) } };
            _headerStyle = new GUIStyle(GUI.skin.label) { fontSize = 18, fontStyle = FontStyle.Bold, normal = { textColor = _theme.HeaderText } };
            _labelStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, normal = { textColor = _theme.LabelText } };
            // Rich text is off for help and message labels so any tags in messages appear
            // literally.
            _smallStyle = new GUIStyle(GUI.skin.label) { richText = false, fontSize = 15, fontStyle = FontStyle.Bold, wordWrap = true, normal = { textColor = Color.Lerp(_theme.SmallText, _theme.LabelText, 0.35f) } };
            _buttonStyle = GalsaViaUiTheme.CreateNeutralButtonStyle(GUI.skin.button, _theme, 14);
            _activeButtonStyle = GalsaViaUiTheme.CreateStateButtonStyle(_buttonStyle, _theme.ActiveAccent, _theme.FieldFocusedBorder, _theme.ActiveStateText, 14);
            _boxStyle = new GUIStyle(GUI.skin.box) { stretchHeight = false, padding = new RectOffset(12, 12, 10, 10), normal = { background = panelTexture, textColor = _theme.LabelText } };
            _footerBoxStyle = new GUIStyle(GUI.skin.box) { stretchHeight = false, padding = new RectOffset(12, 12, 8, 8), normal = { background = GalsaViaUiTheme.GetSolidTexture(_theme.FooterBackground), textColor = _theme.FooterText } };
            _footerTextStyle = new GUIStyle(GUI.skin.label) { richText = false, fontSize = 14, fontStyle = FontStyle.Bold, wordWrap = true, normal = { textColor = _theme.FooterText } };
            _textFieldStyle = GalsaViaUiTheme.CreateTextInputStyle(GUI.skin.textField, _theme, 15, wordWrap: true);
            // No word wrap here, matching the horizontal scrollbar of the generated-text scroll
            // view.
            _generatedTextStyle = new GUIStyle(_textFieldStyle) { wordWrap = false };
            // Rich text is on so the preview box renders the generated tags.
            _previewStyle = new GUIStyle(GUI.skin.box) { richText = true, wordWrap = true, alignment = TextAnchor.MiddleCenter, fontSize = 17, normal = { background = GalsaViaUiTheme.GetSolidTexture(_theme.PreviewBackground), textColor = _theme.PreviewText } };
            _swatchButtonStyle = GalsaViaUiTheme.CreateSwatchButtonStyle(GUI.skin.button, 13);
            _renderedTextureGeneration = GalsaViaUiTheme.RuntimeTextureGeneration;
        }

        private static void SetAllStateTextColors(GUIStyle style, Color text)
        {
            style.normal.textColor = text;
            style.hover.textColor = text;
            style.active.textColor = text;
            style.focused.textColor = text;
            style.onNormal.textColor = text;
            style.onHover.textColor = text;
            style.onActive.textColor = text;
            style.onFocused.textColor = text;
        }
    }
}
