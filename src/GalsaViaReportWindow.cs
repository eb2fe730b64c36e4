/*
 * Draws an IMGUI report window with metric totals, Journal mood check-ins, achievements and a
 * Work/Relax classification history, each viewed through an ALL, WORK, RELAX or UNCLASSIFIED
 * filter. Open computes a centred rect the first time, clamps it to the screen, shows the window
 * and starts RefreshRoutine. That coroutine reads moods, then reads achievements over several
 * frames, then asks WorkRelaxRuntimeController for a projection that DrawReportContent renders on
 * every frame. Relabel, move and undo actions go to the same controller, report their outcome in
 * the status line and a toast, and then request another refresh. OnGUI draws under a display-scale
 * matrix and applies any size that the resize grip recorded during that frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using GalsaVia.QoLTweaks.Core;

namespace GalsaVia.QoLTweaks
{
    internal sealed class GalsaViaReportWindow : MonoBehaviour
    {
        /// <summary>
        /// Serves as the GUI.Window id and as the hover-scope key, so registering and unregistering
        /// must use this same value.
        /// </summary>
        private const int WindowId = 47061;
        /// <summary>
        /// The default size is only an upper bound, because GetInitialWindowRect caps it at the
        /// usable screen size.
        /// </summary>
        private const float DefaultWindowWidth = 1180f;
        private const float DefaultWindowHeight = 900f;
        /// <summary>
        /// The minimum size is passed to WindowFitPolicy.FitToScreen on every clamp and on every
        /// drag of the resize grip.
        /// </summary>
        private const float MinWindowWidth = 920f;
        private const float MinWindowHeight = 640f;
        /// <summary>
        /// Sets the height of the header box and of the drag strip, and it is subtracted from the
        /// scroll area's height.
        /// </summary>
        private const float HeaderHeight = 42f;
        /// <summary>
        /// Sets the footer's minimum height, and it is also subtracted when GetContentScrollHeight
        /// sizes the scroll view.
        /// </summary>
        private const float FooterHeight = 72f;
        private const float ResizeGripSize = 42f;
        /// <summary>
        /// RefreshRoutine reads this many achievements per frame, so a smaller value spreads the
        /// read over more frames.
        /// </summary>
        private const int AchievementBatchSize = 12;
        /// <summary>
        /// Holds the window in logical, unscaled coordinates; this starting value is replaced by
        /// the centred rect on the first Open.
        /// </summary>
        private Rect _window = new Rect(135f, 75f, DefaultWindowWidth, DefaultWindowHeight);
        private Vector2 _scroll;
        private bool _visible;
        /// <summary>
        /// Makes the centred rect get computed only once, so reopening the window keeps its last
        /// position and size.
        /// </summary>
        private bool _hasOpened;
        /// <summary>
        /// Set while the grip is held; the three fields below carry the grip's size to OnGUI, which
        /// applies it once after GUI.Window returns.
        /// </summary>
        private bool _isResizing;
        private bool _hasPendingResize;
        private float _pendingResizeWidth;
        private float _pendingResizeHeight;
        private bool _detailsExpanded;
        /// <summary>
        /// Maps achievement keys to icons and is replaced as a whole after each achievement read,
        /// even when the projection refresh fails.
        /// </summary>
        private Dictionary<string, Sprite> _achievementSprites = new Dictionary<string, Sprite>(StringComparer.Ordinal);
        private readonly GalsaViaReportStatusPresenter _status = new GalsaViaReportStatusPresenter();
        private GalsaViaReportFilter _filter;
        /// <summary>
        /// Stays null until the first successful refresh, and DrawReportContent shows only the
        /// status text until then.
        /// </summary>
        private GalsaViaReportProjection _projection;
        private const float IconCellSize = 22f;
        private const float LockedIconAlpha = 0.35f;
        /// <summary>
        /// Holds the raw text-field contents, which Allocate parses with the invariant culture when
        /// a move button is pressed.
        /// </summary>
        private string _allocationAmount = "1";
        /// <summary>
        /// Serves as an index into GalsaViaAllocationCatalog.Options and is shared by the selection
        /// grid and Allocate.
        /// </summary>
        private int _allocationMetricIndex;
        /// <summary>
        /// Because this set is static, each distinct failure reason is logged once for all report
        /// windows together.
        /// </summary>
        private static readonly HashSet<string> SpriteDrawFailuresLogged = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Filled on the first successful repaint draw, so the sprite diagnostic is logged only
        /// once.
        /// </summary>
        private static string _spriteDrawDiagnostic;
        private GUIStyle _windowStyle;
        private GUIStyle _headerBoxStyle;
        private GUIStyle _headerStyle;
        private GUIStyle _labelStyle;
        private GUIStyle _smallStyle;
        private GUIStyle _buttonStyle;
        private GUIStyle _activeButtonStyle;
        private GUIStyle _sectionStyle;
        private GUIStyle _footerStyle;
        private GUIStyle _footerTextStyle;
        private GUIStyle _textFieldStyle;
        private Texture2D _windowBackgroundTexture;
        /// <summary>
        /// The texture generation and the theme key below record what the current styles were built
        /// from, so EnsureStyles can tell when it must rebuild them.
        /// </summary>
        private int _renderedTextureGeneration;
        private string _renderedThemeKey = string.Empty;
        private GalsaViaUiThemePalette _theme;
        /// <summary>
        /// RequestRefresh stops any routine still held here before it starts a new one, so only the
        /// latest refresh writes _projection.
        /// </summary>
        private Coroutine _refreshCoroutine;

        /// <summary>
        /// Each open clamps and refreshes again, so the window fits a changed screen and shows
        /// current data.
        /// </summary>
        internal void Open()
        {
            if (!_hasOpened)
            {
                _window = GetInitialWindowRect();
                _hasOpened = true;
            }

            ClampWindowToScreen();
            _visible = true;
            RequestRefresh();
        }

        /// <summary>
        /// Stopping the coroutine keeps a half-done read from finishing after the window closes;
        /// dropping the hover registration also releases the window's screen area.
        /// </summary>
        internal void CloseReport()
        {
            _visible = false;
            if (_refreshCoroutine != null)
            {
                StopCoroutine(_refreshCoroutine);
                _refreshCoroutine = null;
            }

            GalsaViaWindowHoverScope.UnregisterWindow(WindowId);
        }

        /// <summary>
        /// Nothing is drawn or registered while the window is hidden.
        /// </summary>
        private void OnGUI()
        {
            if (!_visible)
            {
                return;
            }

            // Styles are built here because GUI.skin can only be used inside OnGUI.
            EnsureStyles();
            ClampWindowToScreen();
            // The physical, scaled rect is registered on every frame, so the hover area follows
            // moves, resizes and scale changes.
            GalsaViaWindowHoverScope.RegisterWindow(
                WindowId,
                MenuDisplayScaleRuntime.ToPhysicalRect(_window),
                0);
            ImGuiTextFocusTracker.BlurOnClickOutsideWindows();
            Matrix4x4 oldMatrix;
            // The scale matrix is restored in the finally block, so a throw while drawing does not
            // leave later GUI code scaled.
            MenuDisplayScaleRuntime.Apply(out oldMatrix);
            try
            {
                Rect requestedWindow = GUI.Window(WindowId, _window, DrawWindow, string.Empty, _windowStyle);
                ImGuiTextFocusTracker.ReportWindowDrawn();

                // The grip only records a pending size inside DrawWindow, so here that size is
                // merged with the position GUI.Window returned after any drag.
                WindowFitResult mergedResult = ReportWindowResizePolicy.MergeGuiWindowResult(
                    new WindowFitResult(
                        requestedWindow.x,
                        requestedWindow.y,
                        requestedWindow.width,
                        requestedWindow.height),
                    _hasPendingResize,
                    _pendingResizeWidth,
                    _pendingResizeHeight);
                // The flag is cleared so that a grip size is applied only once.
                _hasPendingResize = false;

                _window = new Rect(
                    mergedResult.X,
                    mergedResult.Y,
                    mergedResult.Width,
                    mergedResult.Height);
                ClampWindowToScreen();
            }
            finally
            {
                MenuDisplayScaleRuntime.Restore(oldMatrix);
            }
        }

        /// <summary>
        /// Draws top to bottom: background, header, filters, a scroll view of fixed height, the
        /// footer, then the grip; the drag handle is set up last.
        /// </summary>
        private void DrawWindow(int id)
        {
            ImGuiTextFocusTracker.BlurOnClickInsideWindow();
            // Tooltips are cleared at the start of each window pass, so a hover tooltip lasts only
            // for the frame in which it was set.
            GUI.tooltip = string.Empty;
            GUI.DrawTexture(new Rect(0f, 0f, _window.width, _window.height), _windowBackgroundTexture);
            DrawHeader();
            GUILayout.Space(8f);
            DrawFilters();
            GUILayout.Space(8f);
            // The vertical scrollbar is always shown, and the height comes from the window size,
            // so the footer stays visible below the content.
            _scroll = GUILayout.BeginScrollView(
                _scroll,
                false,
                true,
                GUIStyle.none,
                GUI.skin.verticalScrollbar,
                GUILayout.Height(GetContentScrollHeight()));
            DrawReportContent();
            GUILayout.EndScrollView();
            GUILayout.FlexibleSpace();
            DrawFooter();
            DrawResizeGrip();
            // The drag area is the header strip minus its right 150 px, and it never gets narrower
            // than 1 px.
            GUI.DragWindow(new Rect(0f, 0f, Math.Max(1f, _window.width - 150f), HeaderHeight));
        }

        private void DrawHeader()
        {
            GUI.Box(new Rect(0f, 0f, _window.width, HeaderHeight), GUIContent.none, _headerBoxStyle);
            GUI.Label(new Rect(16f, 8f, Math.Max(1f, _window.width - 210f), 26f), "▣ GalsaVia Report", _headerStyle);
            if (GUI.Button(new Rect(_window.width - 184f, 6f, 104f, 30f), "Refresh", _buttonStyle))
            {
                RequestRefresh();
            }
            if (GUI.Button(new Rect(_window.width - 72f, 6f, 56f, 30f), "Close", _buttonStyle))
            {
                // Closing goes through Plugin rather than calling CloseReport directly.
                Plugin.CloseGalsaViaReport();
            }
        }

        /// <summary>
        /// The Work and Relax icon cells are always reserved, even when no sprites resolve, so the
        /// filter row keeps the same layout.
        /// </summary>
        private void DrawFilters()
        {
            GUILayout.BeginHorizontal();
            DrawFilter(GalsaViaReportFilter.All, "ALL");
            Sprite work, relax;
            var hasSprites = GalsaViaPomodoroIconResolver.TryResolve(out work, out relax);
            DrawFilterIcon(hasSprites ? work : null);
            DrawFilter(GalsaViaReportFilter.Work, "WORK");
            DrawFilterIcon(hasSprites ? relax : null);
            DrawFilter(GalsaViaReportFilter.Relax, "RELAX");
            DrawFilter(GalsaViaReportFilter.Unclassified, "UNCLASSIFIED");
            GUILayout.EndHorizontal();
        }

        private static void DrawFilterIcon(Sprite sprite)
        {
            Rect iconRect = GUILayoutUtility.GetRect(IconCellSize, IconCellSize, GUILayout.Width(IconCellSize), GUILayout.Height(IconCellSize));
            if (sprite != null)
            {
                TryDrawSprite(sprite, iconRect);
            }
        }

        /// <summary>
        /// The projection is filtered again on every frame through Select, so changing the filter
        /// needs no refresh.
        /// </summary>
        private void DrawReportContent()
        {
            if (_projection == null)
            {
                GUILayout.BeginVertical(_sectionStyle);
                GUILayout.Label(_status.Text, _smallStyle);
                GUILayout.EndVertical();
                return;
            }

            GalsaViaReportView view = _projection.Select(_filter);
            // Each section names its metrics by string key, and those keys are looked up in both
            // the view and WorkRelaxMetricCatalog.
            DrawMetricSection(
                "Overview",
                view,
                "TotalFocusDuration",
                "TotalSessionCount",
                "TotalCompleteSessions",
                "LongestStreak",
                "ToDoCompleted",
                "SecondsPlayed");
            DrawMetricSection(
                "Activity Snapshot",
                view,
                "TodayFocusDuration",
                "TodaySessionCount",
                "WeekFocusDuration",
                "WeekFocusCount",
                "MonthFocusDuration",
                "MonthFocusCount",
                "AverageDailyFocus",
                "CurrentStreak");
            DrawMetricSection(
                "Detailed Analysis",
                view,
                "FocusSessionsPerDay",
                "ArtFocusCount",
                "ConnectFocusCount",
                "EatFocusCount",
                "ExerciseFocusCount",
                "ListenFocusCount",
                "MeditateFocusCount",
                "ReadFocusCount",
                "WriteFocusCount",
                "ChoreFocusCount",
                "PlayFocusCount",
                "ArtFocusDuration",
                "ConnectFocusDuration",
                "EatFocusDuration",
                "ExerciseFocusDuration",
                "ListenFocusDuration",
                "MeditateFocusDuration",
                "ReadFocusDuration",
                "WriteFocusDuration",
                "ChoreFocusDuration",
                "PlayFocusDuration",
                "SyncedFocus",
                "DailyMaxFocus",
                "TotalDayOfFocus",
                "DayOfYear",
                "CurrentWeek",
                "CurrentMonth");
            DrawMood(view);
            DrawAchievements(view);
            DrawHistory();
        }

        /// <summary>
        /// The toggle acts as a radio button: clicking the selected filter does nothing, and
        /// clicking another one selects it.
        /// </summary>
        private void DrawFilter(GalsaViaReportFilter filter, string label)
        {
            var selected = _filter == filter;
            var pressed = GUILayout.Toggle(selected, label, selected ? _activeButtonStyle : _buttonStyle);
            if (pressed && !selected)
            {
                _filter = filter;
            }
        }

        /// <summary>
        /// Sprites are resolved once per section, and each metric row then shows either its
        /// per-weekday values or its single value.
        /// </summary>
        private void DrawMetricSection(string title, GalsaViaReportView view, params string[] keys)
        {
            GUILayout.Space(8f);
            GUILayout.BeginVertical(_sectionStyle);
            GUILayout.Label(title, _labelStyle);
            Sprite work, relax;
            var hasSprites = GalsaViaPomodoroIconResolver.TryResolve(out work, out relax);
            foreach (var key in keys)
            {
                var metric = view.Get(key);
                // With "0.##", a value of 3.456 prints as "3.46" and 2 prints as "2"; weekday
                // values are joined with two spaces.
                var value = metric.WeekdayValues.Count > 0
                    ? string.Join("  ", metric.WeekdayValues.Select(number => number.ToString("0.##", CultureInfo.InvariantCulture)))
                    : metric.Value.ToString("0.##", CultureInfo.InvariantCulture);
                // Rows of the pomodoro metric family get an icon cell, and the cell is filled with
                // the Work sprite when one resolved.
                var showPomodoroIcon = ReportIconPolicy.IsPomodoroMetric(
                    WorkRelaxMetricCatalog.Get(key).Family);
                GUILayout.BeginHorizontal();
                if (showPomodoroIcon)
                {
                    Rect iconRect = GUILayoutUtility.GetRect(IconCellSize, IconCellSize, GUILayout.Width(IconCellSize), GUILayout.Height(IconCellSize));
                    if (hasSprites && work != null)
                    {
                        TryDrawSprite(work, iconRect);
                    }
                }
                // The row reads "label: value unit", followed by "  -  qualifier" only when a
                // qualifier is present.
                GUILayout.Label(GalsaViaMetricPresentation.FriendlyLabel(key) + ": " + value + " " +
                    metric.UnitLabel + (string.IsNullOrEmpty(metric.Qualifier) ? string.Empty : "  -  " + metric.Qualifier), _smallStyle);
                GUILayout.EndHorizontal();
            }
            GUILayout.EndVertical();
        }

        private void DrawMood(GalsaViaReportView view)
        {
            GUILayout.Space(8f);
            GUILayout.BeginVertical(_sectionStyle);
            GUILayout.Label("Journal Mood Check-ins", _labelStyle);
            GUILayout.Label("These are the five faces chosen in On-Together's Journal.", _smallStyle);
            DrawJournalMoodFaces(view);
            // The mood lines come from the view's MoodStats, and the fallback messages appear only
            // when the overview or year lists are empty.
            var ui = GalsaViaMoodUiModel.Build(view.MoodStats);
            GUILayout.Label("Overview distribution", _smallStyle);
            foreach (var line in ui.OverviewLines) GUILayout.Label(line, _smallStyle);
            if (ui.OverviewLines.Count == 0) GUILayout.Label("No mood observations in this view.", _smallStyle);
            GUILayout.Label("Current calendar month", _smallStyle);
            foreach (var line in ui.MonthLines) GUILayout.Label(line, _smallStyle);
            GUILayout.Label("Current-year daily history", _smallStyle);
            foreach (var line in ui.YearLines) GUILayout.Label(line, _smallStyle);
            if (ui.YearLines.Count == 0) GUILayout.Label("No check-ins this year.", _smallStyle);
            GUILayout.Label("Only the Journal's saved face choice and time are read. GalsaVia does not guess how you felt.", _smallStyle);
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Draws one 150 px column for each face value from 0 to 4. A face is drawn only if it
        /// resolved and its index is inside the list.
        /// </summary>
        private void DrawJournalMoodFaces(GalsaViaReportView view)
        {
            var hasFaces = GalsaViaJournalMoodTextureResolver.TryResolve(out var faces);
            GUILayout.BeginHorizontal();
            for (var value = 0; value <= 4; value++)
            {
                GUILayout.BeginVertical(GUILayout.Width(150f));
                if (hasFaces && value < faces.Count && faces[value] != null)
                {
                    Rect r = GUILayoutUtility.GetRect(48f, 48f, GUILayout.Width(48f), GUILayout.Height(48f));
                    // The header panel texture, when one is set, is drawn behind each face as a
                    // frame.
                    var frame = _headerBoxStyle?.normal?.background;
                    if (frame != null) GUI.DrawTexture(r, frame);
                    TryDrawSprite(faces[value], r);
                }
                // When a face value has no entry, TryGetValue leaves the default count, so the
                // label shows zero for that face.
                _ = view.MoodStats.OverviewCounts.TryGetValue(value, out var count);
                GUILayout.Label(GalsaViaJournalMoodPresentation.Label(value) + ": " + count, _smallStyle);
                GUILayout.EndVertical();
            }
            GUILayout.EndHorizontal();
            if (!hasFaces)
            {
                GUILayout.Label("The game's Journal faces aren't available right now, so the names are shown instead.", _smallStyle);
            }
        }

        /// <summary>
        /// Computes the sprite's sub-rectangle in the texture and draws it; it returns false
        /// instead of throwing, and the callers here ignore the result.
        /// </summary>
        private static bool TryDrawSprite(Sprite sprite, Rect target)
        {
            try
            {
                if (sprite == null)
                {
                    return false;
                }

                var texture = sprite.texture;
                // This guard also keeps the textureRect fallback below from dividing by a zero
                // texture size.
                if (texture == null || texture.width <= 0 || texture.height <= 0)
                {
                    LogSpriteDrawFailureOnce("texture missing for sprite '" + sprite.name + "'");
                    return false;
                }

                Rect textureCoordinates;
                var uv = sprite.uv;
                // The UV bounding box covers sprites packed into an atlas, where the sprite takes
                // only part of the texture.
                if (uv != null && uv.Length > 0)
                {
                    var minX = uv[0].x;
                    var maxX = uv[0].x;
                    var minY = uv[0].y;
                    var maxY = uv[0].y;
                    for (var i = 1; i < uv.Length; i++)
                    {
                        var point = uv[i];
                        if (point.x < minX) minX = point.x;
                        if (point.x > maxX) maxX = point.x;
                        if (point.y < minY) minY = point.y;
                        if (point.y > maxY) maxY = point.y;
                    }

                    textureCoordinates = new Rect(minX, minY, maxX - minX, maxY - minY);
                }
                else
                {
                    // The fallback divides textureRect by the texture size; for example,
                    // (64,0,32,32) in a 256x128 texture gives (0.25,0,0.125,0.25).
                    var sourceRect = sprite.textureRect;
                    textureCoordinates = new Rect(
                        sourceRect.x / texture.width,
                        sourceRect.y / texture.height,
                        sourceRect.width / texture.width,
                        sourceRect.height / texture.height);
                }

                GUI.DrawTextureWithTexCoords(target, texture, textureCoordinates, true);
                // The diagnostic is recorded only on a Repaint event, since layout passes also
                // call this method and draw nothing.
                if (_spriteDrawDiagnostic == null && Event.current != null &&
                    Event.current.type == EventType.Repaint)
                {
                    // GUI.color is logged because locked achievement icons are drawn with a
                    // lowered alpha.
                    var oldColor = GUI.color;
                    _spriteDrawDiagnostic =
                        "drew sprite '" + sprite.name + "' from texture '" +
                        texture.name + "' " + texture.width + "x" + texture.height +
                        " format=" + texture.format.ToString() + " packed=" +
                        sprite.packed.ToString() + " uv=" + textureCoordinates.ToString() +
                        " guiColor=(" + oldColor.r.ToString("0.00", CultureInfo.InvariantCulture) + "," +
                        oldColor.g.ToString("0.00", CultureInfo.InvariantCulture) + "," +
                        oldColor.b.ToString("0.00", CultureInfo.InvariantCulture) + "," +
                        oldColor.a.ToString("0.00", CultureInfo.InvariantCulture) + ") cell=" + target.ToString();
                    Plugin.Log?.LogInfo("GalsaVia Report sprite draw: " + _spriteDrawDiagnostic + ".");
                }

                return true;
            }
            catch (Exception exception)
            {
                LogSpriteDrawFailureOnce(
                    "draw failed with " + exception.GetType().Name + " for sprite '" +
                    (sprite != null ? sprite.name : "null") + "'");
                return false;
            }
        }

        /// <summary>
        /// Deduplicates on the exact reason text; the text includes the sprite name, so each
        /// sprite's failure is logged once.
        /// </summary>
        private static void LogSpriteDrawFailureOnce(string reason)
        {
            if (!SpriteDrawFailuresLogged.Add(reason))
            {
                return;
            }

            Plugin.Log?.LogInfo("GalsaVia Report sprite draw: " + reason + ".");
        }

        /// <summary>
        /// When the game reports progress natively, the header shows the native unlocked/total
        /// count; otherwise it shows how many achievements this view observed.
        /// </summary>
        private void DrawAchievements(GalsaViaReportView view)
        {
            GUILayout.Space(8f);
            GUILayout.BeginVertical(_sectionStyle);
            GUILayout.Label("Achievements", _labelStyle);
            if (view.AchievementProgress.IsOverallNative)
            {
                GUILayout.Label(view.AchievementProgress.Unlocked + " / " +
                    view.AchievementProgress.Total + " unlocked in the game", _smallStyle);
            }
            else
            {
                GUILayout.Label(view.Achievements.Count + " unlocked while this label was on. That's when they happened, not why.", _smallStyle);
            }
            foreach (GalsaViaAchievementObservation achievement in view.Achievements)
            {
                GUILayout.BeginHorizontal();
                // The icon cell is always reserved, so rows stay aligned even for achievements
                // without a sprite.
                Rect iconRect = GUILayoutUtility.GetRect(IconCellSize, IconCellSize, GUILayout.Width(IconCellSize), GUILayout.Height(IconCellSize));
                Sprite icon;
                if (_achievementSprites.TryGetValue(achievement.Key, out icon) && icon != null)
                {
                    var oldColor = GUI.color;
                    // A locked icon keeps its colour, but its alpha is multiplied by 0.35 (1.0
                    // becomes 0.35); the previous colour is restored right after.
                    if (!achievement.Unlocked)
                    {
                        GUI.color = new Color(
                            oldColor.r,
                            oldColor.g,
                            oldColor.b,
                            oldColor.a * LockedIconAlpha);
                    }
                    TryDrawSprite(icon, iconRect);
                    GUI.color = oldColor;
                }
                GUILayout.Label(achievement.Key + " - " +
                    achievement.ObservationLabel, _smallStyle);
                GUILayout.EndHorizontal();
            }
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Uses _projection without a null check because it is only reached through
        /// DrawReportContent, after the null return.
        /// </summary>
        private void DrawHistory()
        {
            GUILayout.Space(8f);
            GUILayout.BeginVertical(_sectionStyle);
            GUILayout.Label("Classification History", _labelStyle);
            GUILayout.Label("Newest first. Changing a label here only changes GalsaVia's Work / Relax label, never your game stats.", _smallStyle);
            _detailsExpanded = GUILayout.Toggle(_detailsExpanded, "Show technical details", _buttonStyle);
            // Only the first 30 items are shown, which are the newest since the history is newest
            // first.
            foreach (GalsaViaReportHistoryItem item in _projection.History.Take(30))
            {
                GUILayout.BeginHorizontal();
                GUILayout.BeginVertical(GUILayout.ExpandWidth(true));
                GUILayout.Label(item.Render(_detailsExpanded), _smallStyle);
                foreach (var line in item.DisplayLines)
                {
                    GUILayout.Label("  " + line, _smallStyle);
                }
                GUILayout.EndVertical();
                // Items without members get no buttons, and each item offers only the modes other
                // than its current one.
                if (item.Members.Count > 0)
                {
                    if (item.Mode != WorkRelaxAttributionMode.Work && GUILayout.Button("Work", _buttonStyle, GUILayout.Width(62f)))
                    {
                        Reclassify(item, WorkRelaxAttributionMode.Work);
                    }
                    if (item.Mode != WorkRelaxAttributionMode.Relax && GUILayout.Button("Relax", _buttonStyle, GUILayout.Width(62f)))
                    {
                        Reclassify(item, WorkRelaxAttributionMode.Relax);
                    }
                    if (item.Mode != WorkRelaxAttributionMode.Unclassified && GUILayout.Button("Unclassified", _buttonStyle, GUILayout.Width(96f)))
                    {
                        Reclassify(item, WorkRelaxAttributionMode.Unclassified);
                    }
                }
                GUILayout.EndHorizontal();
            }

            var aggregateOptions = GalsaViaAllocationCatalog.Options.Select(item => item.Label).ToArray();
            // Below a width threshold the selection grid takes a full row and a new horizontal row
            // holds the controls; both branches leave one horizontal open, which is closed after
            // the buttons.
            var useStackedAllocationLayout =
                ReportWindowLayoutPolicy.UseStackedAllocationLayout(Math.Max(1f, _window.width - 48f));
            if (useStackedAllocationLayout)
            {
                GUILayout.Label("Move Unclassified", _smallStyle);
                // The returned index is used to pick from GalsaVia's allocation options in
                // Allocate.
                _allocationMetricIndex = GUILayout.SelectionGrid(_allocationMetricIndex, aggregateOptions, 3, _buttonStyle, GUILayout.ExpandWidth(true));
                GUILayout.BeginHorizontal();
            }
            else
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Move Unclassified", _smallStyle, GUILayout.Width(140f));
                _allocationMetricIndex = GUILayout.SelectionGrid(_allocationMetricIndex, aggregateOptions, 3, _buttonStyle, GUILayout.Width(570f));
            }
            // The text is kept as typed and is parsed only when a move button is pressed.
            _allocationAmount = GUILayout.TextField(_allocationAmount, _textFieldStyle, GUILayout.Width(70f));
            if (GUILayout.Button("to Work", _buttonStyle, GUILayout.Width(85f))) Allocate(WorkRelaxAttributionMode.Work);
            if (GUILayout.Button("to Relax", _buttonStyle, GUILayout.Width(85f))) Allocate(WorkRelaxAttributionMode.Relax);
            if (GUILayout.Button("Undo latest", _buttonStyle, GUILayout.Width(100f)))
            {
                string detail;
                // A successful undo shows a fixed message, a failed undo shows the controller's
                // detail, and the report is refreshed either way.
                ShowResult(WorkRelaxRuntimeController.TryUndoLatestReportCorrection(out detail) ? "Last change undone." : detail);
                RequestRefresh();
            }
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }

        /// <summary>
        /// The full text goes to the status line, while the toast gets a summarized version of it.
        /// </summary>
        private void ShowResult(string result)
        {
            _status.ShowActionResult(result);
            Plugin.Instance?.ShowToast(ToastPolicy.Summarize(result));
        }

        /// <summary>
        /// Every member of the history item is sent in one controller call, and the report is
        /// refreshed whether the call succeeds or fails.
        /// </summary>
        private void Reclassify(GalsaViaReportHistoryItem item, WorkRelaxAttributionMode to)
        {
            string detail;
            var ok = WorkRelaxRuntimeController.TryApplyReportCorrections(item.Members, to, out detail);
            ShowResult(ok ? "Label updated." : detail);
            RequestRefresh();
        }

        private void Allocate(WorkRelaxAttributionMode to)
        {
            double amount;
            // Only numbers in invariant format parse here: "1.5" parses, but "1,5" fails and shows
            // the prompt. Beyond that, the amount goes to the controller as typed.
            if (!double.TryParse(_allocationAmount, NumberStyles.Float, CultureInfo.InvariantCulture, out amount))
            {
                ShowResult("Type a number first.");
                return;
            }

            string detail;
            // Moves the amount from Unclassified into the chosen mode for the metric selected in
            // the grid, tagged "aggregate-unclassified".
            var metric = GalsaViaAllocationCatalog.Options[_allocationMetricIndex].MetricKey;
            var ok = WorkRelaxRuntimeController.TryApplyReportCorrection(
                metric,
                WorkRelaxAttributionMode.Unclassified,
                to,
                amount,
                "aggregate-unclassified",
                out detail);
            ShowResult(ok ? "Moved." : detail);
            RequestRefresh();
        }

        /// <summary>
        /// Marks the status as refreshing before the new coroutine starts, so the window shows that
        /// a refresh is underway.
        /// </summary>
        private void RequestRefresh()
        {
            if (_refreshCoroutine != null)
            {
                StopCoroutine(_refreshCoroutine);
            }

            _status.BeginProjectionRefresh();
            _refreshCoroutine = StartCoroutine(RefreshRoutine());
        }

        /// <summary>
        /// Spreads the reads over frames and times each stage for the trace log.
        /// </summary>
        private IEnumerator RefreshRoutine()
        {
            var total = Stopwatch.StartNew();
            var yieldedFrames = 1;
            // The first yield lets the window draw the refreshing status before any reading
            // begins.
            yield return null;

            var stages = new Stopwatch();
            stages.Start();
            NativeMoodObservation[] moods;
            bool moodsAvailable;
            string moodWarning;
            GalsaViaReportNativeReader.ReadMoods(out moods, out moodsAvailable, out moodWarning);
            var moodMilliseconds = stages.ElapsedMilliseconds;
            yield return null;

            yieldedFrames++;
            stages.Restart();
            var achievementRead = GalsaViaReportNativeReader.BeginAchievementRead();
            // The routine yields only when more batches remain, so no empty frame follows the last
            // batch. If each call reads up to 12 and completes at the end, 30 achievements take
            // batches of 12, 12 and 6 plus two yields, for yieldedFrames=4.
            while (!achievementRead.Complete)
            {
                achievementRead.ReadNextAchievementBatch(AchievementBatchSize);
                if (!achievementRead.Complete)
                {
                    yield return null;
                    yieldedFrames++;
                }
            }

            var achievementMilliseconds = stages.ElapsedMilliseconds;
            _achievementSprites = achievementRead.Sprites;

            stages.Restart();
            GalsaViaReportProjection projection;
            string projectionWarning;
            bool updated = WorkRelaxRuntimeController.TryRefreshReport(
                moods,
                moodsAvailable,
                achievementRead.Observations,
                achievementRead.Available,
                out projection,
                out projectionWarning);
            var projectionMilliseconds = stages.ElapsedMilliseconds;
            // Mood and achievement warnings are joined with spaces, and blank ones are skipped.
            var combinedWarning = string.Join(" ", new[] { moodWarning, achievementRead.Warning }
                .Where(item => !string.IsNullOrWhiteSpace(item)));
            // On failure the previous projection is kept, so the window goes on showing the last
            // data together with the warnings.
            if (updated)
            {
                _projection = projection;
            }

            _status.CompleteProjectionRefresh(updated, combinedWarning, projectionWarning);
            Plugin.Log?.LogInfo(
                "GalsaVia Report refresh trace: total=" + total.ElapsedMilliseconds +
                "ms mood=" + moodMilliseconds +
                "ms achievements=" + achievementMilliseconds +
                "ms projection=" + projectionMilliseconds +
                "ms yieldedFrames=" + yieldedFrames + " achievementCount=" +
                achievementRead.Observations.Length + ".");
            // The handle is cleared on completion, so later stops skip a coroutine that has
            // already finished.
            _refreshCoroutine = null;
        }

        private void DrawFooter()
        {
            GUILayout.BeginVertical(_footerStyle, GUILayout.MinHeight(FooterHeight));
            GUILayout.Label(_status.Text, _footerTextStyle);
            GUILayout.Label("Your game's saved stats never change. The filters show the same totals split by Work and Relax.", _footerTextStyle);
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Leaves room for the header, the footer and 52 px of filters and spacing; for example, a
        /// height of 900 gives a 734 px scroll view, never less than 120.
        /// </summary>
        private float GetContentScrollHeight()
        {
            return Mathf.Max(120f, _window.height - HeaderHeight - FooterHeight - 52f);
        }

        /// <summary>
        /// Centres the window at its default size, capped at the usable size. On a 1920x1080
        /// logical screen with enough usable space, this gives (370, 90, 1180, 900).
        /// </summary>
        private Rect GetInitialWindowRect()
        {
            var logicalWidth = MenuDisplayScaleRuntime.LogicalScreenWidth;
            var logicalHeight = MenuDisplayScaleRuntime.LogicalScreenHeight;
            var width = Mathf.Min(
                DefaultWindowWidth,
                WindowFitPolicy.GetUsableWidth(logicalWidth));
            var height = Mathf.Min(
                DefaultWindowHeight,
                WindowFitPolicy.GetUsableHeight(logicalHeight));
            return new Rect((logicalWidth - width) / 2f, (logicalHeight - height) / 2f, width, height);
        }

        private void ClampWindowToScreen()
        {
            var fittedWindow = WindowFitPolicy.FitToScreen(
                _window.x,
                _window.y,
                _window.width,
                _window.height,
                MinWindowWidth,
                MinWindowHeight,
                MenuDisplayScaleRuntime.LogicalScreenWidth,
                MenuDisplayScaleRuntime.LogicalScreenHeight);
            _window = new Rect(
                fittedWindow.X,
                fittedWindow.Y,
                fittedWindow.Width,
                fittedWindow.Height);
        }

        /// <summary>
        /// A MouseDown on the grip starts a resize, each drag adds the mouse delta to the size, and
        /// only the size changes. The result is fitted to the screen and stored as pending for
        /// OnGUI.
        /// </summary>
        private void DrawResizeGrip()
        {
            Rect gripRect = new Rect(_window.width - ResizeGripSize - 8f, _window.height - ResizeGripSize - 8f, ResizeGripSize, ResizeGripSize);
            GUI.Box(gripRect, new GUIContent("↘", "Drag this corner to resize GalsaVia Report."), _buttonStyle);
            Event current = Event.current;
            if (current == null)
            {
                return;
            }

            if (current.type == EventType.MouseDown && gripRect.Contains(current.mousePosition))
            {
                _isResizing = true;
                current.Use();
                return;
            }

            if (_isResizing && current.type == EventType.MouseDrag)
            {
                var fittedWindow = WindowFitPolicy.FitToScreen(
                    _window.x,
                    _window.y,
                    _window.width + current.delta.x,
                    _window.height + current.delta.y,
                    MinWindowWidth,
                    MinWindowHeight,
                    MenuDisplayScaleRuntime.LogicalScreenWidth,
                    MenuDisplayScaleRuntime.LogicalScreenHeight);
                _pendingResizeWidth = fittedWindow.Width;
                _pendingResizeHeight = fittedWindow.Height;
                _hasPendingResize = true;
                current.Use();
                return;
            }

            // rawType is checked so that a mouse release is still seen when it happens outside the
            // window, which ends the resize.
            if (_isResizing && current.rawType == EventType.MouseUp)
            {
                _isResizing = false;
                current.Use();
            }
        }

        /// <summary>
        /// Rebuilds the styles on the first call, and again when the theme key or texture
        /// generation changes or the runtime textures have been destroyed. _theme is refreshed on
        /// every call either way.
        /// </summary>
        private void EnsureStyles()
        {
            _theme = GalsaViaUiTheme.Current;
            if (_windowStyle != null &&
                string.Equals(_renderedThemeKey, _theme.Key, StringComparison.Ordinal) &&
                _renderedTextureGeneration == GalsaViaUiTheme.RuntimeTextureGeneration &&
                GalsaViaUiTheme.AreRuntimeTexturesAlive())
            {
                return;
            }

            _renderedThemeKey = _theme.Key;
            _windowBackgroundTexture = GalsaViaUiTheme.GetSolidTexture(_theme.Window);
            // The 52 px top padding places the layout content below the 42 px header box.
            _windowStyle = new GUIStyle(GUI.skin.window)
            {
                padding = new RectOffset(16, 16, 52, 14),
                normal =
                {
                    background = _windowBackgroundTexture,
                    textColor = _theme.LabelText
                }
            };
            _headerBoxStyle = new GUIStyle(_windowStyle)
            {
                normal =
                {
                    background = GalsaViaUiTheme.GetSolidTexture(_theme.Header)
                }
            };
            _headerStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 18,
                fontStyle = FontStyle.Bold,
                normal =
                {
                    textColor = _theme.HeaderText
                }
            };
            _labelStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 16,
                fontStyle = FontStyle.Bold,
                wordWrap = true,
                normal =
                {
                    textColor = _theme.LabelText
                }
            };
            _smallStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14,
                fontStyle = FontStyle.Bold,
                wordWrap = true,
                normal =
                {
                    textColor = _theme.LabelText
                }
            };
            _buttonStyle = GalsaViaUiTheme.CreateNeutralButtonStyle(GUI.skin.button, _theme, 13);
            _activeButtonStyle = GalsaViaUiTheme.CreateStateButtonStyle(
                _buttonStyle,
                _theme.ActiveAccent,
                _theme.FieldFocusedBorder,
                _theme.ActiveStateText,
                13);
            _sectionStyle = new GUIStyle(_windowStyle)
            {
                padding = new RectOffset(14, 14, 12, 12),
                border = new RectOffset(1, 1, 1, 1),
                normal =
                {
                    background = GalsaViaUiTheme.GetPanelTexture(_theme.SectionPanel, _theme.SectionBorder),
                    textColor = _theme.LabelText
                }
            };
            // The 56 px right padding keeps the footer text clear of the grip, which sits 42 px
            // wide and 8 px in from the corner.
            _footerStyle = new GUIStyle(_sectionStyle)
            {
                padding = new RectOffset(14, 56, 10, 10),
                normal =
                {
                    background = GalsaViaUiTheme.GetPanelTexture(_theme.FooterBackground, _theme.FooterBorder),
                    textColor = _theme.FooterText
                }
            };
            _footerTextStyle = new GUIStyle(_smallStyle)
            {
                normal =
                {
                    textColor = _theme.FooterText
                }
            };
            _textFieldStyle = GalsaViaUiTheme.CreateTextInputStyle(GUI.skin.textField, _theme, 14, false);
            _renderedTextureGeneration = GalsaViaUiTheme.RuntimeTextureGeneration;
        }

        /// <summary>
        /// Does the same cleanup as CloseReport except that it does not clear _visible.
        /// </summary>
        private void OnDisable()
        {
            if (_refreshCoroutine != null)
            {
                StopCoroutine(_refreshCoroutine);
                _refreshCoroutine = null;
            }

            GalsaViaWindowHoverScope.UnregisterWindow(WindowId);
        }
    }
}
