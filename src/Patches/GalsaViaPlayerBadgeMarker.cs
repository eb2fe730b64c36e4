/*
 * Holds the per-row player badge state and the report-tab integration. GalsaViaPlayerBadgeMarker
 * sits on a player row. It borrows the game's name text: it changes that text's margins, wrapping
 * and overflow through a presentation lease and swaps its content through a baseline/applied pair.
 * It puts both back when the name is rebound, disabled or destroyed. It also caches layouts,
 * tracks geometry readiness and draws a hover tooltip with IMGUI. GalsaViaPlayerPanelWidthLease
 * widens a panel and can only grow it until it is destroyed. GalsaViaReportTabPatch hooks
 * StatisticManager's open and close methods, found by reflection, and adds a cloned tab and a
 * hidden panel driven by a GalsaViaReportTabController.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GalsaVia.QoLTweaks.Core;
using HarmonyLib;
using PurrNet;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GalsaVia.QoLTweaks.Patches
{
    internal sealed class GalsaViaPlayerBadgeMarker : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Of these fields, only Label and HostLabel are read inside this class; the rest are not
        /// read here.
        /// </summary>
        internal bool IsRetired;
        internal PlayerItemController OwnerRow;
        internal int OwnerRowInstanceId;
        internal int NameAnchorInstanceId;
        internal string BoundSteamId = string.Empty;
        internal int Generation;
        internal TextMeshProUGUI Label;
        internal TextMeshProUGUI HostLabel;
        internal TMP_Text NativeName;
        /// <summary>
        /// Blank means no tooltip; hover is only recorded when this is non-blank on pointer enter,
        /// and OnGUI checks it again.
        /// </summary>
        internal string TooltipText = string.Empty;
        /// <summary>
        /// Also used as the tooltip's left and right padding.
        /// </summary>
        private const int TooltipMinimumFontSize = 16;
        private const float TooltipBackgroundAlpha = 0.97f;
        /// <summary>
        /// Static and shared by all markers; both are created lazily on the first tooltip draw.
        /// </summary>
        private static Texture2D _tooltipBackground;
        private static GUIStyle _tooltipStyle;
        /// <summary>
        /// The baseline is the name text before replacement, and the applied value is what the
        /// marker wrote; comparing the live text with the applied value shows whether the game has
        /// overwritten it since.
        /// </summary>
        private string _nativeNameBaseline = string.Empty;
        private string _nativeNameApplied = string.Empty;
        private bool _hovered;
        private bool _nativeNameReplacementActive;
        private readonly PlayerBadgeNativeTextPresentationLease _nativePresentationLease = new PlayerBadgeNativeTextPresentationLease();
        private readonly PlayerBadgeLayoutMeasurementCache _layoutCache = new PlayerBadgeLayoutMeasurementCache();
        private readonly PlayerRowGeometryReadinessPolicy _geometryReadiness = new PlayerRowGeometryReadinessPolicy();

        internal bool HasLivePresentation()
        {
            return NativeName != null && Label != null && HostLabel != null;
        }

        /// <summary>
        /// The marker must be bound to this very text object, compared by reference, and not just
        /// to some live name.
        /// </summary>
        internal bool HasLivePresentation(TMP_Text expectedNativeName)
        {
            return expectedNativeName != null && HasLivePresentation() && ReferenceEquals(NativeName, expectedNativeName);
        }

        /// <summary>
        /// A cache hit is trusted only if the name's current state fits the layout. A layout with
        /// no reservation needs no lease to be active, so the native margins are untouched. A
        /// layout that reserved space is reused only while the lease's MatchesApplied accepts
        /// freshly captured margins, wrapping and overflow. Otherwise the caller gets a miss.
        /// </summary>
        internal bool TryGetCachedLayout(PlayerBadgeLayoutCacheKey key, out PlayerBadgeLayout layout)
        {
            if (!_layoutCache.TryGet(key, out layout))
            {
                return false;
            }

            if (layout.NativeNameReservation <= 0f)
            {
                return !_nativePresentationLease.HasActiveLease;
            }

            return NativeName != null && _nativePresentationLease.MatchesApplied(CaptureNativePresentation(NativeName));
        }

        internal void StoreCachedLayout(PlayerBadgeLayoutCacheKey key, PlayerBadgeLayout layout)
        {
            _layoutCache.Store(key, layout);
        }

        /// <summary>
        /// Performs the same readiness reset as ResetGeometryReadiness, at the start of a row's
        /// use.
        /// </summary>
        internal void BeginRowLifecycle()
        {
            _geometryReadiness.Reset();
        }

        internal bool ObserveGeometry(float width, int geometryFingerprint)
        {
            // Returns the readiness policy's verdict for this width and geometry fingerprint.
            return _geometryReadiness.Observe(width, geometryFingerprint);
        }

        internal void ResetGeometryReadiness()
        {
            _geometryReadiness.Reset();
        }

        internal void BindNativeName(TMP_Text nativeName)
        {
            // Rebinding the same object does nothing, so its applied state survives.
            if (ReferenceEquals(NativeName, nativeName))
            {
                return;
            }

            // Both restores run while NativeName still points at the old object, so that object
            // gets back its own margins and text before the switch.
            RestoreNativePresentation();
            RestoreNativeName();
            NativeName = nativeName;
        }

        internal void ApplyNativePresentationReservation(float rightReservation)
        {
            // A missing name or a reservation of zero or less undoes any lease instead of applying
            // one.
            if (NativeName == null || rightReservation <= 0f)
            {
                RestoreNativePresentation();
                return;
            }
            // The lease starts from the current captured presentation; the wrapping and overflow
            // arguments are integers that ApplyNativePresentation casts back to TMP enums.
            var applied = _nativePresentationLease.Apply(
                CaptureNativePresentation(NativeName),
                rightReservation,
                noWrapMode: 0,
                ellipsisMode: 1);
            ApplyNativePresentation(NativeName, applied);
        }

        internal void RestoreNativePresentation()
        {
            if (NativeName == null)
            {
                // With no text object, Restore still runs on a default value, so the lease's state
                // is dropped even though nothing is written back.
                _nativePresentationLease.Restore(default(PlayerBadgeNativeTextPresentation));
                return;
            }

            var restored = _nativePresentationLease.Restore(CaptureNativePresentation(NativeName));
            ApplyNativePresentation(NativeName, restored);
        }

        /// <summary>
        /// Returns the game's own name, seen through any active replacement. Example: with baseline
        /// "Alex" and applied "Alex ★", live text "Alex ★" yields "Alex". If the game has since
        /// written "Sam", the replacement state is cleared and "Sam" is returned.
        /// </summary>
        internal string GetNativeNameSourceText()
        {
            if (NativeName == null)
            {
                return string.Empty;
            }

            string current = NativeName.text ?? string.Empty;
            if (!_nativeNameReplacementActive)
            {
                return current;
            }

            if (string.Equals(current, _nativeNameApplied, StringComparison.Ordinal))
            {
                return _nativeNameBaseline;
            }

            ClearNativeNameReplacementState();
            return current;
        }

        internal void ApplyNativeNameReplacement(string replacement)
        {
            if (NativeName == null || string.IsNullOrWhiteSpace(replacement))
            {
                RestoreNativeName();
                return;
            }

            // Taking the source, not the live text, keeps the baseline as the game's name when a
            // replacement is applied again: applying "B" twice over "A" still records "A".
            string source = GetNativeNameSourceText();
            // An identical replacement records no state; any earlier replacement is restored.
            if (string.Equals(source, replacement, StringComparison.Ordinal))
            {
                RestoreNativeName();
                return;
            }

            // State is recorded before the text is written, so RestoreNativeName can recognise the
            // marker's own text.
            _nativeNameBaseline = source;
            _nativeNameApplied = replacement;
            _nativeNameReplacementActive = true;
            NativeName.text = replacement;
        }

        internal void RestoreNativeName()
        {
            // The baseline is written back only if the live text is still what the marker applied;
            // text the game has changed is left alone, and the state is cleared in both cases.
            if (_nativeNameReplacementActive
                && NativeName != null
                && string.Equals(NativeName.text, _nativeNameApplied, StringComparison.Ordinal))
            {
                NativeName.text = _nativeNameBaseline;
            }

            ClearNativeNameReplacementState();
        }

        private void ClearNativeNameReplacementState()
        {
            _nativeNameReplacementActive = false;
            _nativeNameBaseline = string.Empty;
            _nativeNameApplied = string.Empty;
        }

        private void Awake()
        {
            // OnGUI only uses GUI.Box, so Unity's GUILayout pass is turned off for this component.
            useGUILayout = false;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            _hovered = !string.IsNullOrWhiteSpace(TooltipText);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _hovered = false;
        }

        /// <summary>
        /// A disabled row keeps none of the badge's changes to the native name, and geometry must
        /// be observed again after it is re-enabled.
        /// </summary>
        private void OnDisable()
        {
            _hovered = false;
            ResetGeometryReadiness();
            RestoreNativePresentation();
            RestoreNativeName();
        }

        /// <summary>
        /// Runs for every marker on each GUI event, but only a hovered marker with tooltip text
        /// draws.
        /// </summary>
        private void OnGUI()
        {
            if (!_hovered || string.IsNullOrWhiteSpace(TooltipText))
            {
                return;
            }

            var content = new GUIContent(TooltipText);
            var style = GetTooltipStyle();
            // Screen height over 1080, clamped to the range 1 to 1.35: 1080p gives 1, 1440p gives
            // about 1.333, 2160p gives 1.35; at 1440p the preferred width is about 453.
            float uiScale = Mathf.Clamp(Screen.height / 1080f, 1f, 1.35f);
            float preferredWidth = Mathf.Clamp(340f * uiScale, 300f, 520f);
            float width = BadgeTooltipLayoutPolicy.ResolveWidth(Screen.width, preferredWidth);
            float height = style.CalcHeight(content, width);
            // Input.mousePosition counts from the bottom-left and GUI from the top-left, so Y is
            // flipped; at 1440p a mouse Y of 400 becomes 1040.
            float mouseY = Screen.height - Input.mousePosition.y;
            var layout = BadgeTooltipLayoutPolicy.Resolve(
                Screen.width,
                Screen.height,
                Input.mousePosition.x,
                mouseY,
                width,
                height,
                uiScale);
            GUI.Box(new Rect(layout.X, layout.Y, layout.Width, layout.Height), content, style);
        }

        /// <summary>
        /// The texture and style are built once, but the font size is recomputed on every call so
        /// that resolution changes apply. Example: 1080p gives 16, 1440p gives round(21.33) = 21,
        /// 2160p gives round(21.6) = 22.
        /// </summary>
        private static GUIStyle GetTooltipStyle()
        {
            if (_tooltipBackground == null)
            {
                _tooltipBackground = new Texture2D(1, 1);
                _tooltipBackground.name = "GalsaVia_RoleTooltip_Background";
                _tooltipBackground.SetPixel(0, 0, new Color(0.025f, 0.045f, 0.08f, TooltipBackgroundAlpha));
                _tooltipBackground.Apply();
            }

            if (_tooltipStyle == null)
            {
                _tooltipStyle = new GUIStyle();
                _tooltipStyle.alignment = TextAnchor.UpperLeft;
                _tooltipStyle.wordWrap = true;
                _tooltipStyle.richText = false;
                // Padding is 16 on the left and right and 12 on the top and bottom.
                _tooltipStyle.padding = new RectOffset(
                    TooltipMinimumFontSize,
                    TooltipMinimumFontSize,
                    12,
                    12);
                _tooltipStyle.border = new RectOffset(1, 1, 1, 1);
                _tooltipStyle.normal.background = _tooltipBackground;
                _tooltipStyle.normal.textColor = Color.white;
            }

            float uiScale = Mathf.Clamp(Screen.height / 1080f, 1f, 1.35f);
            _tooltipStyle.fontSize = Mathf.Clamp(
                Mathf.RoundToInt(16f * uiScale),
                TooltipMinimumFontSize,
                22);

            return _tooltipStyle;
        }

        /// <summary>
        /// Restores the native name as OnDisable does, then removes this marker from
        /// PlayerBadgeController.
        /// </summary>
        private void OnDestroy()
        {
            ResetGeometryReadiness();
            RestoreNativePresentation();
            RestoreNativeName();
            PlayerBadgeController.UnregisterOwnedMarker(this);
        }

        /// <summary>
        /// TMP margin components map as x left, y top, z right, w bottom; ApplyNativePresentation
        /// writes them back in the same order, and the enums are stored as ints.
        /// </summary>
        private static PlayerBadgeNativeTextPresentation CaptureNativePresentation(TMP_Text nativeName)
        {
            var margin = nativeName.margin;
            return new PlayerBadgeNativeTextPresentation(
                margin.x,
                margin.y,
                margin.z,
                margin.w,
                (int)nativeName.textWrappingMode,
                (int)nativeName.overflowMode);
        }

        private static void ApplyNativePresentation(
            TMP_Text nativeName,
            PlayerBadgeNativeTextPresentation presentation)
        {
            nativeName.margin = new Vector4(
                presentation.MarginLeft,
                presentation.MarginTop,
                presentation.MarginRight,
                presentation.MarginBottom);
            nativeName.textWrappingMode = (TextWrappingModes)presentation.WrappingMode;
            nativeName.overflowMode = (TextOverflowModes)presentation.OverflowMode;
        }
    }

    /// <summary>
    /// Captures the baseline size and position of a background and a scroll view at the first valid
    /// Bind; later Bind calls are ignored. Apply only grows: both rects widen by the expansion and
    /// move right by half of it, measured from the baseline. OnDestroy puts the baseline back.
    /// </summary>
    internal sealed class GalsaViaPlayerPanelWidthLease : MonoBehaviour
    {
        private RectTransform _background;
        private RectTransform _scrollView;
        private Vector2 _backgroundSize;
        private Vector2 _backgroundPosition;
        private Vector2 _scrollSize;
        private Vector2 _scrollPosition;
        private float _appliedExpansion;
        private bool _captured;

        internal float AppliedExpansion => _appliedExpansion;

        internal void Bind(RectTransform background, RectTransform scrollView)
        {
            if (_captured || background == null || scrollView == null)
            {
                return;
            }

            _background = background;
            _scrollView = scrollView;
            _backgroundSize = background.sizeDelta;
            _backgroundPosition = background.anchoredPosition;
            _scrollSize = scrollView.sizeDelta;
            _scrollPosition = scrollView.anchoredPosition;
            _captured = true;
        }

        internal void Apply(float expansion)
        {
            if (!_captured)
            {
                return;
            }

            // A negative expansion becomes 0; anything not more than 0.01 above the current
            // expansion is ignored. Example: Apply(40) from 0 adds 40 to the width and 20 to x,
            // then Apply(30) or Apply(40.005) changes nothing.
            float clamped = Mathf.Max(0f, expansion);
            if (clamped <= _appliedExpansion + 0.01f)
            {
                return;
            }

            _appliedExpansion = clamped;
            ApplyRect(_background, _backgroundSize, _backgroundPosition, clamped);
            ApplyRect(_scrollView, _scrollSize, _scrollPosition, clamped);
            // Forces a canvas rebuild so the new widths take effect within this frame.
            Canvas.ForceUpdateCanvases();
        }

        private static void ApplyRect(
            RectTransform rect,
            Vector2 baselineSize,
            Vector2 baselinePosition,
            float expansion)
        {
            if (rect == null)
            {
                return;
            }

            rect.sizeDelta = new Vector2(baselineSize.x + expansion, baselineSize.y);
            rect.anchoredPosition = new Vector2(
                baselinePosition.x + (expansion * 0.5f),
                baselinePosition.y);
        }

        private void OnDestroy()
        {
            // An expansion of 0 writes the captured baseline back; rects never bound are null and
            // are skipped.
            ApplyRect(_background, _backgroundSize, _backgroundPosition, 0f);
            ApplyRect(_scrollView, _scrollSize, _scrollPosition, 0f);
        }
    }

    /// <summary>
    /// Prepare disables the whole patch when StatisticManager or its OpenStatisticsPanel is
    /// missing, and logs once. TargetMethods yields whichever of open and close exist. One prefix
    /// and postfix pair serves both methods and tells them apart by __originalMethod.Name. Before
    /// the native close, every controller is put back to the native view. After the native open, a
    /// controller is attached or reused and told to Reopen.
    /// </summary>
    [HarmonyPatch]
    internal static class GalsaViaReportTabPatch
    {
        /// <summary>
        /// Both are static and shared by every StatisticManager; controllers are keyed by the
        /// native panel's instance ID.
        /// </summary>
        private static readonly GalsaViaReportAnchorGate Gate =
            new GalsaViaReportAnchorGate();
        private static readonly GalsaViaReportControllerRegistry Controllers =
            new GalsaViaReportControllerRegistry();

        [HarmonyPrepare]
        private static bool Prepare()
        {
            var managerType = FindManagerType();
            bool ready = managerType != null
                && AccessTools.Method(managerType, "OpenStatisticsPanel", Type.EmptyTypes) != null;
            if (!ready)
            {
                WorkRelaxRuntimeController.LogOnce(
                    "report-tab-lifecycle",
                    "GalsaVia Report is off for this game version; the game's Report still works. (OpenStatisticsPanel not found.)");
            }
            return ready;
        }

        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            var managerType = FindManagerType();
            if (managerType == null)
            {
                yield break;
            }
            var open = AccessTools.Method(managerType, "OpenStatisticsPanel", Type.EmptyTypes);
            var close = AccessTools.Method(managerType, "CloseStatisticsPanel", Type.EmptyTypes);
            if (open != null)
            {
                yield return open;
            }
            if (close != null)
            {
                yield return close;
            }
        }

        [HarmonyPrefix]
        private static void BeforeNativeReportLifecycle(System.Reflection.MethodBase __originalMethod)
        {
            if (string.Equals(__originalMethod.Name, "CloseStatisticsPanel", StringComparison.Ordinal))
            {
                RestoreNativeDefault();
            }
        }

        [HarmonyPostfix]
        private static void AfterNativeReportLifecycle(
            System.Reflection.MethodBase __originalMethod,
            object __instance)
        {
            if (!string.Equals(__originalMethod.Name, "OpenStatisticsPanel", StringComparison.Ordinal))
            {
                return;
            }

            try
            {
                // Attach failure yields null and nothing is reopened; any exception is logged
                // once, and the native panel keeps working.
                if (TryAttach(__instance as Component) is { } controller)
                {
                    controller.Reopen();
                }
            }
            catch (Exception exception)
            {
                WorkRelaxRuntimeController.LogOnce(
                    "report-tab-runtime",
                    "GalsaVia Report tab disabled safely: " + exception.GetType().Name
                        + ": " + exception.Message);
            }
        }

        internal static void RestoreNativeDefault()
        {
            // When no controller is registered to restore, for example because attachment never
            // succeeded, only the GalsaVia report window is closed.
            int restored = Controllers.RestoreAll();
            if (restored == 0)
            {
                Plugin.CloseGalsaViaReportWindowOnly();
            }
        }

        /// <summary>
        /// Collects the anchors from a private field and from a search by name, and passes them to
        /// the gate. It reuses the controller already registered for this native panel. Otherwise
        /// it builds a hidden sibling panel and a cloned tab, and wires and registers a new
        /// controller only after the claim succeeds. A gate refusal returns null before anything is
        /// created.
        /// </summary>
        private static GalsaViaReportTabController TryAttach(Component statisticManager)
        {
            GalsaViaJournalMoodTextureResolver.ObserveStatisticManager(statisticManager);
            var field = statisticManager?.GetType().GetField("_statisticsPanel",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            var nativePanel = field?.GetValue(statisticManager) as GameObject;
            var nativeRoot = nativePanel?.transform;
            // Searches the whole scene root for an exact, case-sensitive name, inactive objects
            // included.
            var nativeTab = statisticManager == null
                ? null
                : ExactDescendant(statisticManager.transform.root, "ButtonStatistics");
            var nativeButton = nativeTab?.GetComponent<Button>();
            var label = nativeTab?.GetComponentInChildren<TMP_Text>(true);
            // The tab label may be TMP or legacy UI Text; either counts for the label anchor.
            var legacyLabel = nativeTab?.GetComponentInChildren<Text>(true);
            var managerType = FindManagerType();
            bool methodsAvailable = managerType != null
                && AccessTools.Method(managerType, "OpenStatisticsPanel", Type.EmptyTypes) != null
                && AccessTools.Method(managerType, "CloseStatisticsPanel", Type.EmptyTypes) != null;
            var anchors = new GalsaViaReportAnchors(
                statisticManager != null,
                nativeRoot != null,
                nativeTab != null,
                methodsAvailable,
                nativeButton != null,
                label != null || legacyLabel != null);
            if (!Gate.TryEnable(anchors, () =>
            {
                WorkRelaxRuntimeController.LogOnce(
                    "report-tab-anchors",
                    "GalsaVia Report is off for this game version; the game's Report still works. (Report screen parts not found.)");
            }))
            {
                return null;
            }

            int ownerId = nativeRoot.GetInstanceID();
            Controllers.Prune();
            if (Controllers.TryGet(ownerId, out var existingController))
            {
                return existingController;
            }

            // Only create controller-specific objects after the complete set
            // has been accepted. This keeps an unexpected game layout from
            // storing generated names or listeners on native controls.
            var bluePanel = new GameObject("GalsaVia_ReportPanel", typeof(RectTransform));
            // Parented beside the native panel with a copied rect and hidden until selected.
            bluePanel.transform.SetParent(nativeRoot.parent, false);
            CopyRect(nativeRoot as RectTransform, bluePanel.GetComponent<RectTransform>());
            bluePanel.SetActive(false);
            // The clone starts with the native tab's state; its onClick is replaced with a fresh
            // event, so listeners serialized on the native button are not carried over.
            var blueTab = UnityEngine.Object.Instantiate(nativeTab.gameObject, nativeTab.parent, false);
            blueTab.name = "GalsaVia_ReportTab";
            SetLabel(blueTab, "GALSAVIA REPORT");
            var blueButton = blueTab.GetComponent<Button>();
            blueButton.onClick = new Button.ButtonClickedEvent();

            // The last delegate reports whether the native panel, the new panel and the new tab
            // all still exist, using Unity's null check for destroyed objects.
            var controller = new GalsaViaReportTabController(
                value => nativePanel.SetActive(value),
                value => bluePanel.SetActive(value),
                Plugin.OpenGalsaViaReport,
                Plugin.CloseGalsaViaReportWindowOnly,
                () => nativePanel != null && bluePanel != null && blueTab != null);
            // On a failed claim the two new objects are destroyed, and the native button has had
            // no listener added yet.
            if (!controller.TryClaimAttachment(ownerId))
            {
                UnityEngine.Object.Destroy(blueTab);
                UnityEngine.Object.Destroy(bluePanel);
                return null;
            }

            blueButton.onClick.AddListener(controller.SelectGalsaVia);
            nativeButton.onClick.AddListener(controller.SelectNative);
            // Listeners are added only after the claim, so a refused attachment leaves both
            // buttons unwired.
            Controllers.Register(ownerId, controller);
            return controller;
        }

        /// <summary>
        /// Looks up the loaded Assembly-CSharp by exact name and returns null if the assembly or
        /// the StatisticManager type is missing; Prepare, TargetMethods and TryAttach each redo
        /// this lookup.
        /// </summary>
        private static Type FindManagerType()
        {
            var assembly = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(candidate =>
                    string.Equals(candidate.GetName().Name, "Assembly-CSharp", StringComparison.Ordinal));
            return assembly?.GetType("StatisticManager", throwOnError: false);
        }

        /// <summary>
        /// GetComponentsInChildren includes the root itself, and the first match in its order wins.
        /// </summary>
        private static Transform ExactDescendant(Transform root, string name)
        {
            foreach (var transform in root.GetComponentsInChildren<Transform>(true))
            {
                if (string.Equals(transform.name, name, StringComparison.Ordinal))
                {
                    return transform;
                }
            }
            return null;
        }

        /// <summary>
        /// Copies anchors, position, size and pivot; a null source leaves the target at its
        /// defaults.
        /// </summary>
        private static void CopyRect(RectTransform source, RectTransform target)
        {
            if (source == null)
            {
                return;
            }
            target.anchorMin = source.anchorMin;
            target.anchorMax = source.anchorMax;
            target.anchoredPosition = source.anchoredPosition;
            target.sizeDelta = source.sizeDelta;
            target.pivot = source.pivot;
        }

        /// <summary>
        /// A TMP text is preferred; the legacy Text is used only when the object has no TMP text.
        /// </summary>
        private static void SetLabel(GameObject target, string label)
        {
            var text = target.GetComponentInChildren<TMP_Text>(true);
            if (text != null)
            {
                text.text = label;
                return;
            }
            target.GetComponentInChildren<Text>(true).text = label;
        }
    }
}
