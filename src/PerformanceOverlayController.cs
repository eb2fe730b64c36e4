/*
 * Draws a draggable on-screen bar that shows frame rate, ping and memory use, with buttons to
 * toggle the QoL menu and the Style Helper, switch between Work and Relax, and hide the bar.
 * Update samples every frame into the shared state, but it rebuilds the cached label only after
 * the refresh interval has passed. OnGUI reads the settings on each pass and positions the child
 * rectangles relative to _rect. It routes mouse events through HandleDrag before drawing the
 * buttons. While a drag is under way, _rect is held locally; on mouse-up the clamped position is
 * written back to config and saved.
 */
using System;
using GalsaVia.QoLTweaks.Core;
using PurrNet;
using PurrNet.Modules;
using UnityEngine;

namespace GalsaVia.QoLTweaks
{
    internal sealed class PerformanceOverlayController : MonoBehaviour
    {
        /// <summary>
        /// Fixed bar height in pixels for the layout policy; the width comes from settings instead.
        /// </summary>
        private const float OverlayHeight = 28f;
        private const string ModeHelp = "Your game stats don't change. This just labels new time as Work or Relax, for you.";
        private const string CloseHelp = "Hide bar (turn it back on in Toggles)";

        private readonly PerformanceOverlayState _state = new PerformanceOverlayState();
        /// <summary>
        /// Placeholder text that stays on screen until the first refresh replaces it.
        /// </summary>
        private string _label = "FPS --  PING --  RAM --";
        /// <summary>
        /// Starts at zero, so the first Update with the bar enabled rebuilds the label at once.
        /// </summary>
        private float _nextRefreshAt;
        private Rect _rect;
        /// <summary>
        /// While true, OnGUI stops rebuilding _rect from the config offsets, so the position set by
        /// the drag is not reset on each GUI event.
        /// </summary>
        private bool _dragging;
        private Vector2 _dragOffset;
        private GUIStyle _style;
        private GUIStyle _buttonStyle;
        private GUIStyle _selectedButtonStyle;
        private Texture2D _background;

        private void Update()
        {
            // Sampling happens before the enabled check, so frames are still fed to the state
            // while the bar is hidden.
            _state.SampleFrame(Time.unscaledDeltaTime);
            // Comparing with true means a missing config entry counts as disabled.
            if (Plugin.EnablePerformanceOverlay?.Value != true || Time.unscaledTime < _nextRefreshAt)
            {
                return;
            }

            PerformanceOverlaySettings settings = ReadSettings();
            _label = _state.BuildLabel(ReadActiveSessionPing(), ProcessRuntimeMetricsCapture.ReadWorkingSetBytes());
            // With a refresh of 0.25 at unscaled time 10.0, the next rebuild falls at 10.25.
            // Unscaled time keeps this rate independent of Time.timeScale.
            _nextRefreshAt = Time.unscaledTime + (float)settings.RefreshSeconds;
        }

        private void OnGUI()
        {
            if (Plugin.EnablePerformanceOverlay?.Value != true)
            {
                return;
            }

            // Settings are read on every GUI pass, so config edits take effect without a restart.
            PerformanceOverlaySettings settings = ReadSettings();
            EnsureStyle(settings.FontSize);
            // The layout gives the bar size plus child rectangles relative to the bar's origin;
            // ToScreenRect later offsets those by _rect.
            WorkRelaxOverlayLayout layout = WorkRelaxOverlayLayoutPolicy.ResolveForViewport((float)settings.Width, Screen.width, OverlayHeight);

            if (!_dragging)
            {
                // When not dragging, the stored offsets are clamped so that the whole bar stays
                // inside the current screen size.
                PerformanceOverlayPosition position = PerformanceOverlayPositionPolicy.ClampToScreen(settings.OffsetX, settings.OffsetY, layout.Width, layout.Height, Screen.width, Screen.height);
                _rect = new Rect((float)position.OffsetX, (float)position.OffsetY, layout.Width, layout.Height);
            }
            else
            {
                // During a drag only the size follows the layout; the position is left to
                // HandleDrag.
                _rect.width = layout.Width;
                _rect.height = layout.Height;
            }

            Rect qolMenuRect = ToScreenRect(layout.QolMenu);
            Rect styleMenuRect = ToScreenRect(layout.StyleMenu);
            Rect metricsRect = ToScreenRect(layout.Metrics);
            Rect workRect = ToScreenRect(layout.Work);
            Rect relaxRect = ToScreenRect(layout.Relax);
            Rect closeRect = ToScreenRect(layout.Close);

            // Drags are handled before the buttons are drawn, and only a press on the metrics
            // label starts one, so the buttons still receive their own clicks.
            HandleDrag(settings, metricsRect);

            if (GUI.Button(qolMenuRect, new GUIContent("QoL Menu", "Open or close the QoL menu (same as its hotkey)."), _buttonStyle))
            {
                Plugin.Instance?.ToggleQolMenuFromOverlayButton();
            }

            if (GUI.Button(styleMenuRect, new GUIContent("Style Helper", "Open or close the Style Helper (same as its hotkey)."), _buttonStyle))
            {
                Plugin.Instance?.ToggleStyleUiFromOverlayButton();
            }

            GUI.Label(metricsRect, _label, _style);

            WorkRelaxMode currentMode;
            // Falls back to Work when no current mode can be read.
            WorkRelaxMode mode = WorkRelaxRuntimeController.TryGetCurrentMode(out currentMode) ? currentMode : WorkRelaxMode.Work;

            // Through short-circuiting, SetMode runs only on a click, and the toast appears only
            // when SetMode returns true and the mode really changed. Clicking the already selected
            // button still calls SetMode but shows no toast.
            if (GUI.Button(workRect, new GUIContent("WORK", ModeHelp), mode == WorkRelaxMode.Work ? _selectedButtonStyle : _buttonStyle)
                && WorkRelaxRuntimeController.SetMode(WorkRelaxMode.Work)
                && mode != WorkRelaxMode.Work)
            {
                Plugin.Instance?.ShowToast("Work mode: your time now counts as Work.");
            }

            if (GUI.Button(relaxRect, new GUIContent("RELAX", ModeHelp), mode == WorkRelaxMode.Relax ? _selectedButtonStyle : _buttonStyle)
                && WorkRelaxRuntimeController.SetMode(WorkRelaxMode.Relax)
                && mode != WorkRelaxMode.Relax)
            {
                Plugin.Instance?.ShowToast("Relax mode: your time now counts as Relax.");
            }

            if (GUI.Button(closeRect, new GUIContent("×", CloseHelp)))
            {
                Plugin.EnablePerformanceOverlay.Value = false;
                Plugin.Instance?.SaveConfigFromQolMenu();
                // Clearing the drag flag keeps a half-finished drag from carrying over when the
                // bar is turned back on.
                _dragging = false;
                Plugin.Instance?.ShowToast("Stats bar hidden. Turn it back on in the QoL menu: Toggles, Performance Overlay.");
                Plugin.Log?.LogInfo("Public QoL performance overlay hidden from its in-bar shortcut; reopen it from QoL Menu > Toggles > Personalization.");
            }
        }

        /// <summary>
        /// Returns null when there is no network manager or tick module, or when any exception is
        /// thrown; otherwise the policy converts the tick manager's round-trip time.
        /// </summary>
        private static int? ReadActiveSessionPing()
        {
            try
            {
                NetworkManager manager = NetworkManager.main;
                TickManager tickManager;
                if (manager == null || !manager.TryGetModule<TickManager>(false, out tickManager) || tickManager == null)
                {
                    return null;
                }

                return TickManagerPingPolicy.FromRttSeconds(tickManager.rtt);
            }
            catch
            {
                return null;
            }
        }

        private static PerformanceOverlaySettings ReadSettings()
        {
            // Config entries that are null fall back to these defaults, and the policy then
            // normalizes the values.
            return PerformanceOverlaySettingsPolicy.Normalize(
                Plugin.PerformanceOverlayRefreshSeconds?.Value ?? 0.25f,
                Plugin.PerformanceOverlayFontSize?.Value ?? 13,
                Plugin.PerformanceOverlayOffsetX?.Value ?? PublicFirstRunDefaults.Current.PerformanceOverlayOffsetX,
                Plugin.PerformanceOverlayOffsetY?.Value ?? PublicFirstRunDefaults.Current.PerformanceOverlayOffsetY,
                Plugin.PerformanceOverlayWidth?.Value ?? 320f);
        }

        private void EnsureStyle(int fontSize)
        {
            // The texture and styles are built lazily on first use; they depend on GUI.skin, which
            // Unity only allows inside OnGUI.
            if (_style == null)
            {
                _background = new Texture2D(1, 1);
                _background.name = "GalsaViaPublicPerformanceOverlayBackground";
                // HideAndDontSave keeps the texture out of scene unloading, so OnDestroy must free
                // it explicitly.
                _background.hideFlags = HideFlags.HideAndDontSave;
                _background.SetPixel(0, 0, new Color(0.025f, 0.055f, 0.075f, 0.82f));
                _background.Apply(false, true);
                _style = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold,
                    wordWrap = false,
                    clipping = TextClipping.Clip,
                    normal =
                    {
                        background = _background,
                        textColor = new Color(0.72f, 0.92f, 0.94f, 1f)
                    }
                };
                _style.padding = new RectOffset(6, 6, 2, 2);
            }

            // Set on every call, so a font size change applies on the next GUI pass.
            _style.fontSize = fontSize;

            if (_buttonStyle == null)
            {
                _buttonStyle = new GUIStyle(GUI.skin.button)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold,
                    wordWrap = false,
                    clipping = TextClipping.Clip
                };
                // Copies the button style but takes the skin's on-state backgrounds, so the active
                // mode button looks pressed.
                _selectedButtonStyle = new GUIStyle(_buttonStyle);
                _selectedButtonStyle.normal = GUI.skin.button.onNormal;
                _selectedButtonStyle.hover = GUI.skin.button.onHover;
                _selectedButtonStyle.active = GUI.skin.button.onActive;
                _selectedButtonStyle.focused = GUI.skin.button.onFocused;
            }

            // Font size 13 gives buttons size 11, while 10 or 11 stays at the floor of 10.
            int buttonFontSize = Mathf.Max(10, fontSize - 2);
            _buttonStyle.fontSize = buttonFontSize;
            _selectedButtonStyle.fontSize = buttonFontSize;
        }

        private Rect ToScreenRect(WindowFitResult relative)
        {
            return new Rect(_rect.x + relative.X, _rect.y + relative.Y, relative.Width, relative.Height);
        }

        private void HandleDrag(PerformanceOverlaySettings settings, Rect dragRect)
        {
            Event current = Event.current;
            if (current == null)
            {
                return;
            }

            // A left press inside the drag area records the pointer's offset from the bar's
            // corner, so the bar does not jump under the cursor. Use() consumes the event so other
            // controls ignore it.
            if (current.type == EventType.MouseDown && current.button == 0 && dragRect.Contains(current.mousePosition))
            {
                _dragging = true;
                _dragOffset = current.mousePosition - _rect.position;
                current.Use();
                return;
            }

            if (current.type == EventType.MouseDrag && current.button == 0 && _dragging)
            {
                // With an offset of (5,3) and the mouse at (200,100), the requested corner is
                // (195,97) before clamping.
                MoveTo(current.mousePosition - _dragOffset, settings);
                current.Use();
                return;
            }

            if (current.type == EventType.MouseUp && current.button == 0 && _dragging)
            {
                // Clamps once more before saving, so the offsets written to config are on screen
                // for the current resolution.
                MoveTo(_rect.position, settings);
                Plugin.PerformanceOverlayOffsetX.Value = _rect.x;
                Plugin.PerformanceOverlayOffsetY.Value = _rect.y;
                Plugin.Instance?.SaveConfigFromQolMenu();
                _dragging = false;
                current.Use();
            }
        }

        private void MoveTo(Vector2 requested, PerformanceOverlaySettings settings)
        {
            PerformanceOverlayPosition position = PerformanceOverlayPositionPolicy.ClampToScreen(requested.x, requested.y, _rect.width, _rect.height, Screen.width, Screen.height);
            _rect.position = new Vector2((float)position.OffsetX, (float)position.OffsetY);
        }

        private void OnDestroy()
        {
            if (_background != null)
            {
                // Destroys the texture created in EnsureStyle, because its hide flags keep it from
                // being unloaded with the scene.
                Destroy(_background);
                _background = null;
            }
        }
    }
}
