/*
 * Applies chat display tweaks to the game's local and global chat containers: outline and shadow
 * effects with a cloned TMP outline material, font size scaling, panel scaling, scroll-view height
 * and a darker backdrop. Each change first stores the original value in a dictionary keyed by
 * Unity instance ID, so a setting returned to 100% or switched off can restore exactly those
 * values and drop the entries. AddMessageUI's postfix updates only the newest row of each
 * container, while RefreshVisibleChat runs the full pass: height, scale, font size, contents, then
 * pruning of entries whose objects were destroyed. RequestRefreshSoon only increments a version
 * number exposed through RefreshRequestVersion.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;
using Color = UnityEngine.Color;

namespace GalsaVia.QoLTweaks.Patches
{
    [HarmonyPatch(typeof(TextChannelManager))]
    internal static class ChatReadabilityPatch
    {
        /// <summary>
        /// TMP outline width range; the outline intensity setting picks a point between these two
        /// values.
        /// </summary>
        private const float MinTmpOutlineWidth = 0.08f;
        private const float MaxTmpOutlineWidth = 0.22f;
        /// <summary>
        /// Margin in screen pixels that clamped surfaces keep from the screen edges.
        /// </summary>
        private const float ScreenClampMargin = 8f;
        /// <summary>
        /// Rects narrower or shorter than this are treated as having no usable layout yet, and no
        /// height baseline is taken from them.
        /// </summary>
        private const float MinChatWindowBaselineSize = 24f;

        /// <summary>
        /// Default outline colours: dark for normal text, light for black text. Their alpha is kept
        /// even when a configured hex colour replaces the RGB.
        /// </summary>
        private static readonly Color DarkOutlineColor = new Color(0f, 0f, 0f, 0.95f);
        private static readonly Color LightOutlineColor = new Color(1f, 1f, 1f, 0.92f);
        private static readonly Color ShadowColor = new Color(0f, 0f, 0f, 0.72f);
        /// <summary>
        /// Effect offsets at full intensity; lower intensity scales them down.
        /// </summary>
        private static readonly Vector2 MaxOutlineDistance = new Vector2(1.65f, -1.65f);
        private static readonly Vector2 MaxShadowDistance = new Vector2(2.25f, -2.25f);

        /// <summary>
        /// Original colours of pre-existing backdrop Images, keyed by Image instance ID, so they
        /// can be put back.
        /// </summary>
        private static readonly Dictionary<int, BackdropState> OriginalBackdropColors =
            new Dictionary<int, BackdropState>();
        /// <summary>
        /// Overlay objects created by this code, keyed by scroll-view instance ID; they are
        /// destroyed when the backdrop is turned off.
        /// </summary>
        private static readonly Dictionary<int, GameObject> OwnedBackdropOverlays =
            new Dictionary<int, GameObject>();

        /// <summary>
        /// Per-text snapshot of the original effects and material, plus the owned material clone
        /// and the last applied signature.
        /// </summary>
        private static readonly Dictionary<int, TextReadabilityState> OriginalTextStates =
            new Dictionary<int, TextReadabilityState>();

        private static readonly Dictionary<int, ChatSurfaceScaleState> OriginalSurfaceScales =
            new Dictionary<int, ChatSurfaceScaleState>();

        private static readonly Dictionary<int, ChatTextFontSizeState> OriginalFontSizes =
            new Dictionary<int, ChatTextFontSizeState>();
        private static readonly Dictionary<int, ChatSurfaceWindowSizeState> OriginalSurfaceWindowSizes =
            new Dictionary<int, ChatSurfaceWindowSizeState>();
        /// <summary>
        /// Shared scratch list that both the height pass and the scale pass clear and refill, so
        /// those passes must not overlap.
        /// </summary>
        private static readonly List<Transform> ScratchChatSurfaces =
            new List<Transform>(6);

        /// <summary>
        /// Last logged height percent and applied count; the height log line repeats only when one
        /// of them changes.
        /// </summary>
        private static int _lastLoggedWindowPercent = -1;
        private static int _lastLoggedWindowApplied = -1;

        private static int _refreshRequestVersion;
        internal static int RefreshRequestVersion { get { return _refreshRequestVersion; } }

        [HarmonyPatch("AddMessageUI", new[] { typeof(string), typeof(string), typeof(bool), typeof(int), typeof(bool) })]
        [HarmonyPostfix]
        private static void AddMessageUI_Postfix(
            string userName,
            string text,
            bool isLocal,
            int senderIndex,
            bool sendByPlayer)
        {
            try
            {
                RefreshNewestRows();
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("Chat Readability could not update chat UI: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        internal static void RequestRefreshSoon()
        {
            // Only bumps the counter; no refresh happens here.
            _refreshRequestVersion++;
        }

        /// <summary>
        /// Updates only the last child of each container, so it costs little enough to run on every
        /// new message.
        /// </summary>
        internal static void RefreshNewestRows()
        {
            try
            {
                UIManager ui = MonoSingleton<UIManager>.I;

                RefreshNewestRow(ui?.TextContentLocalTransform);
                RefreshNewestRow(ui?.TextContentGlobalTransform);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("Chat Readability row refresh skipped: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static void RefreshNewestRow(Transform content)
        {
            if (content == null || content.childCount == 0)
            {
                return;
            }

            // Relies on the game appending a new message as the last child.
            Transform row = content.GetChild(content.childCount - 1);
            if (row == null)
            {
                return;
            }

            // Font scaling runs even when readability is off; at 100% it writes back the captured
            // original size.
            ApplyChatFontSizeToContent(
                row,
                GalsaVia.QoLTweaks.Core.ChatFontSizePolicy.NormalizeFontSize(Plugin.LockedChatFontSizePercent));

            if (Plugin.ShouldApplyChatReadability)
            {
                ApplyReadability(row.gameObject);
            }
        }

        /// <summary>
        /// Full refresh of all chat tweaks; any exception is logged and the rest of the pass is
        /// skipped, not thrown.
        /// </summary>
        internal static void RefreshVisibleChat()
        {
            try
            {
                UIManager ui = MonoSingleton<UIManager>.I;
                ApplyChatWindowHeight(ui);
                ApplyChatAccessibilityScale(ui);
                ApplyChatFontSize(ui);
                RefreshChatContents(ui);
                // Pruning comes last so dictionaries filled during this pass are cleaned in the
                // same call.
                PruneDestroyedState();
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("Chat Readability refresh skipped: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static void RefreshChatContents(UIManager ui)
        {
            Transform localContent = ui?.TextContentLocalTransform;
            Transform globalContent = ui?.TextContentGlobalTransform;
            RefreshContent(localContent);
            // When both properties point to the same container, it is refreshed only once.
            if (globalContent != localContent)
            {
                RefreshContent(globalContent);
            }

            RefreshBackdropTopology(localContent, globalContent);
        }

        /// <summary>
        /// Scales the panel that holds each chat scroll view by the configured percent, relative to
        /// its first captured scale, and keeps it on screen; at 100% it restores every captured
        /// panel instead.
        /// </summary>
        private static void ApplyChatAccessibilityScale(UIManager ui)
        {
            ScratchChatSurfaces.Clear();
            AddChatPanelSurface(ui?.TextContentLocalTransform, ScratchChatSurfaces);
            AddChatPanelSurface(ui?.TextContentGlobalTransform, ScratchChatSurfaces);

            float scale =
                GalsaVia.QoLTweaks.Core.ChatAccessibilityScalePolicy.NormalizeScale(
                    Plugin.LockedChatUiScalePercent);
            // A factor of 1 restores all captured panels and stops, so nothing stays scaled at
            // 100%.
            if (Mathf.Approximately(scale, 1f))
            {
                RestoreChatAccessibilityScale();
                return;
            }

            foreach (Transform surface in ScratchChatSurfaces)
            {
                if (surface == null)
                {
                    continue;
                }

                int id = surface.GetInstanceID();
                // The original is captured only once, so scaling never builds on itself: with
                // original scale 1 and factor 1.25, every refresh sets 1.25, not 1.5625.
                if (!OriginalSurfaceScales.TryGetValue(id, out ChatSurfaceScaleState state))
                {
                    state = new ChatSurfaceScaleState
                    {
                        Transform = surface,
                        OriginalScale = surface.localScale,
                        HadRectTransform = surface is RectTransform,
                        OriginalAnchoredPosition = surface is RectTransform rectTransform
                            ? rectTransform.anchoredPosition
                            : Vector2.zero,
                        OriginalPosition = surface.localPosition
                    };
                    OriginalSurfaceScales[id] = state;
                }

                // Only X and Y are scaled; Z keeps its original value.
                surface.localScale = new Vector3(
                    state.OriginalScale.x * scale,
                    state.OriginalScale.y * scale,
                    state.OriginalScale.z);

                RectTransform scaledRect = surface as RectTransform;
                if (scaledRect != null)
                {
                    // Clamped after scaling, so an enlarged panel is moved back inside the screen
                    // margin.
                    ClampScaledChatSurfaceToScreen(scaledRect);
                    LayoutRebuilder.MarkLayoutForRebuild(scaledRect);
                }
            }
        }

        /// <summary>
        /// Resizes each chat scroll view to the configured height factor and logs the result once
        /// per change; at 100% it restores all captured sizes.
        /// </summary>
        private static void ApplyChatWindowHeight(UIManager ui)
        {
            ScratchChatSurfaces.Clear();
            AddChatWindowSurfaces(ui?.TextContentLocalTransform, ScratchChatSurfaces);
            AddChatWindowSurfaces(ui?.TextContentGlobalTransform, ScratchChatSurfaces);

            float heightScale =
                GalsaVia.QoLTweaks.Core.ChatWindowHeightPolicy.NormalizeHeight(
                    Plugin.LockedChatWindowHeightPercent);
            if (Mathf.Approximately(heightScale, 1f))
            {
                RestoreChatWindowHeight();
                return;
            }

            int appliedCount = 0;
            foreach (Transform surface in ScratchChatSurfaces)
            {
                // Counts only the rects that had a valid layout and were actually resized.
                appliedCount += ResizeChatWindowRect(surface as RectTransform, heightScale, true) ? 1 : 0;
            }

            int percent = Plugin.LockedChatWindowHeightPercent;
            if (percent != _lastLoggedWindowPercent || appliedCount != _lastLoggedWindowApplied)
            {
                _lastLoggedWindowPercent = percent;
                _lastLoggedWindowApplied = appliedCount;
                // Zero applied surfaces means every surface was missing or too small to use as a
                // baseline, so the log says it is waiting.
                string message = appliedCount > 0 ? "ready" : "waiting for visible layout";
                Plugin.Log?.LogInfo("Chat window height " + percent + "% " + message
                    + "; applied to " + appliedCount + " surface rect(s); "
                    + ScratchChatSurfaces.Count + " primary surface(s) checked.");
            }
        }

        private static void ApplyChatFontSize(UIManager ui)
        {
            float scale =
                GalsaVia.QoLTweaks.Core.ChatFontSizePolicy.NormalizeFontSize(
                    Plugin.LockedChatFontSizePercent);
            if (Mathf.Approximately(scale, 1f))
            {
                RestoreChatFontSize();
                return;
            }

            ApplyChatFontSizeToContent(ui?.TextContentLocalTransform, scale);
            ApplyChatFontSizeToContent(ui?.TextContentGlobalTransform, scale);
        }

        /// <summary>
        /// Scales every TMP text under the content, inactive ones included, from its first captured
        /// size and returns how many sizes changed.
        /// </summary>
        private static int ApplyChatFontSizeToContent(Transform content, float scale)
        {
            if (content == null)
            {
                return 0;
            }

            int changedCount = 0;
            TextMeshProUGUI[] texts = content.GetComponentsInChildren<TextMeshProUGUI>(true);
            foreach (TextMeshProUGUI text in texts)
            {
                if (text == null)
                {
                    continue;
                }

                int id = text.GetInstanceID();
                if (!OriginalFontSizes.TryGetValue(id, out ChatTextFontSizeState state))
                {
                    state = new ChatTextFontSizeState
                    {
                        Text = text,
                        OriginalFontSize = Mathf.Max(1f, text.fontSize)
                    };
                    OriginalFontSizes[id] = state;
                }

                // E.g. original 18 at factor 1.2 gives 21.6 on every refresh; texts already at
                // that size are not marked dirty again.
                float size = Mathf.Max(1f, state.OriginalFontSize * scale);
                if (!Mathf.Approximately(text.fontSize, size))
                {
                    text.fontSize = size;
                    text.SetLayoutDirty();
                    text.SetVerticesDirty();
                    changedCount++;
                }
            }

            return changedCount;
        }

        /// <summary>
        /// Changes only the vertical size, computed from the stored original height, and moves the
        /// anchored Y so the bottom edge stays where it was; returns false when the rect has no
        /// usable layout.
        /// </summary>
        private static bool ResizeChatWindowRect(RectTransform rectTransform, float heightScale, bool clampToScreen)
        {
            if (rectTransform == null)
            {
                return false;
            }

            float runtimeWidth = Mathf.Max(0f, rectTransform.rect.width);
            float runtimeHeight = Mathf.Max(0f, rectTransform.rect.height);
            // An unusable current size, e.g. 0x0 before layout, drops any stored baseline, so a
            // fresh one is taken once the layout is valid.
            if (!IsValidChatWindowBaseline(runtimeWidth, runtimeHeight))
            {
                OriginalSurfaceWindowSizes.Remove(rectTransform.GetInstanceID());
                return false;
            }

            int id = rectTransform.GetInstanceID();
            if (!OriginalSurfaceWindowSizes.TryGetValue(id, out ChatSurfaceWindowSizeState state))
            {
                state = new ChatSurfaceWindowSizeState
                {
                    Transform = rectTransform,
                    OriginalSizeDelta = rectTransform.sizeDelta,
                    OriginalAnchoredPosition = rectTransform.anchoredPosition,
                    OriginalPosition = rectTransform.localPosition,
                    OriginalWidth = Mathf.Max(1f, rectTransform.rect.width),
                    OriginalHeight = Mathf.Max(1f, rectTransform.rect.height)
                };
                OriginalSurfaceWindowSizes[id] = state;
            }
            else if (!IsValidChatWindowBaseline(state.OriginalWidth, state.OriginalHeight))
            {
                state.OriginalSizeDelta = rectTransform.sizeDelta;
                state.OriginalAnchoredPosition = rectTransform.anchoredPosition;
                state.OriginalPosition = rectTransform.localPosition;
                state.OriginalWidth = Mathf.Max(1f, rectTransform.rect.width);
                state.OriginalHeight = Mathf.Max(1f, rectTransform.rect.height);
            }

            // Bottom edge = anchored Y minus height times pivot Y. E.g. anchored Y 100, height
            // 200, pivot 0.5 gives bottom 0; a new height of 300 sets anchored Y to 150, so the
            // rect still starts at 0 and grows upward.
            float originalBottomEdge = rectTransform.anchoredPosition.y
                - (runtimeHeight * Mathf.Clamp01(rectTransform.pivot.y));
            // The stored original height is used, not the current one, so repeated refreshes give
            // the same height instead of growing each time.
            float correctedHeight = Mathf.Max(1f, state.OriginalHeight * heightScale);
            rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, correctedHeight);
            rectTransform.anchoredPosition = new Vector2(
                rectTransform.anchoredPosition.x,
                originalBottomEdge + (correctedHeight * Mathf.Clamp01(rectTransform.pivot.y)));

            if (clampToScreen)
            {
                ClampScaledChatSurfaceToScreen(rectTransform);
            }

            LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
            return true;
        }

        /// <summary>
        /// Projects the rect's world corners to screen pixels, asks ChatAccessibilityScalePolicy
        /// for the shift that keeps it inside the margin, and moves the rect by that shift.
        /// </summary>
        private static void ClampScaledChatSurfaceToScreen(RectTransform rectTransform)
        {
            if (rectTransform == null)
            {
                return;
            }

            Camera uiCamera = GetUiCamera(rectTransform);
            Vector3[] corners = new Vector3[4];
            rectTransform.GetWorldCorners(corners);

            // The min/max over the four projected corners give the rect's screen bounding box,
            // which holds for rotated or scaled parents as well.
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minY = float.MaxValue;
            float maxY = float.MinValue;
            for (int index = 0; index < corners.Length; index++)
            {
                Vector2 screenPoint = RectTransformUtility.WorldToScreenPoint(uiCamera, corners[index]);
                minX = Mathf.Min(minX, screenPoint.x);
                maxX = Mathf.Max(maxX, screenPoint.x);
                minY = Mathf.Min(minY, screenPoint.y);
                maxY = Mathf.Max(maxY, screenPoint.y);
            }

            // A false result means no shift is needed, and the rect stays where it is.
            if (!GalsaVia.QoLTweaks.Core.ChatAccessibilityScalePolicy.TryCalculateScreenClampDelta(
                    minX,
                    maxX,
                    minY,
                    maxY,
                    Screen.width,
                    Screen.height,
                    ScreenClampMargin,
                    out float deltaX,
                    out float deltaY))
            {
                return;
            }

            // Never subtract one screen coordinate from a raw anchored
            // right/bottom rect. Stretched children have leftover size and can
            // therefore satisfy the screen edge without ever moving. Solve the
            // delta in the destination parent's local space and add that whole
            // delta; anchors/pivots/stretch are preserved exactly.
            RectTransform parent = rectTransform.parent as RectTransform;
            if (parent != null
                && RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    parent, Vector2.zero, uiCamera, out Vector2 zeroLocal)
                && RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    parent, new Vector2(deltaX, deltaY), uiCamera, out Vector2 deltaLocal))
            {
                rectTransform.anchoredPosition += deltaLocal - zeroLocal;
            }
            else
            {
                // Without a RectTransform parent, or if either point conversion fails, the world
                // position is moved by the raw screen delta instead.
                rectTransform.position += new Vector3(deltaX, deltaY, 0f);
            }
        }

        /// <summary>
        /// Returns null for overlay canvases or when there is no canvas, since screen conversion
        /// uses no camera there; otherwise it returns the canvas camera, or the main camera if the
        /// canvas has none.
        /// </summary>
        private static Camera GetUiCamera(RectTransform rectTransform)
        {
            Canvas canvas = rectTransform != null
                ? rectTransform.GetComponentInParent<Canvas>()
                : null;
            if (canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay)
            {
                return null;
            }

            return canvas.worldCamera != null ? canvas.worldCamera : Camera.main;
        }

        /// <summary>
        /// Adds the panel surface only once, so two containers that share a panel scale it a single
        /// time per pass.
        /// </summary>
        private static void AddChatPanelSurface(Transform content, List<Transform> surfaces)
        {
            Transform surface = ResolveChatPanelSurface(content);
            if (surface == null || surfaces.Contains(surface))
            {
                return;
            }

            surfaces.Add(surface);
        }

        private static void AddChatWindowSurfaces(Transform content, List<Transform> surfaces)
        {
            AddUniqueSurface(surfaces, ResolveChatScrollView(content));
        }

        private static void AddUniqueSurface(List<Transform> surfaces, Transform surface)
        {
            if (surface == null || surfaces.Contains(surface))
            {
                return;
            }

            surfaces.Add(surface);
        }

        /// <summary>
        /// The panel is the scroll view's parent; if the scroll view or its parent is missing, the
        /// content itself is used.
        /// </summary>
        private static Transform ResolveChatPanelSurface(Transform content)
        {
            Transform scrollView = ResolveChatScrollView(content);
            return scrollView?.parent ?? content;
        }

        /// <summary>
        /// The scroll view is taken to be the content's grandparent; it is null when the content
        /// has fewer than two ancestors.
        /// </summary>
        private static Transform ResolveChatScrollView(Transform content)
        {
            return content?.parent?.parent;
        }

        private static bool IsValidChatWindowBaseline(float width, float height)
        {
            return width >= MinChatWindowBaselineSize
                && height >= MinChatWindowBaselineSize;
        }

        /// <summary>
        /// Puts back every captured size and position and empties the dictionary, so the next
        /// non-100% pass takes fresh baselines.
        /// </summary>
        internal static void RestoreChatWindowHeight()
        {
            if (OriginalSurfaceWindowSizes.Count == 0)
            {
                return;
            }

            // The loop runs over a copy of the keys because entries are removed inside it.
            foreach (int id in new List<int>(OriginalSurfaceWindowSizes.Keys))
            {
                ChatSurfaceWindowSizeState state = OriginalSurfaceWindowSizes[id];
                if (state == null || state.Transform == null)
                {
                    OriginalSurfaceWindowSizes.Remove(id);
                    continue;
                }

                RectTransform rectTransform = state.Transform;
                rectTransform.sizeDelta = state.OriginalSizeDelta;
                rectTransform.anchoredPosition = state.OriginalAnchoredPosition;
                // The local position is written last, so it is the value that holds. It is kept in
                // the parent's space, so a parent scaled since the capture does not move the window.
                rectTransform.localPosition = state.OriginalPosition;
                LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
                OriginalSurfaceWindowSizes.Remove(id);
            }
        }

        /// <summary>
        /// Restores each captured font size and removes its entry; texts destroyed since capture
        /// are dropped.
        /// </summary>
        internal static void RestoreChatFontSize()
        {
            if (OriginalFontSizes.Count == 0)
            {
                return;
            }

            foreach (int id in new List<int>(OriginalFontSizes.Keys))
            {
                ChatTextFontSizeState state = OriginalFontSizes[id];
                if (state == null || state.Text == null)
                {
                    OriginalFontSizes.Remove(id);
                    continue;
                }

                state.Text.fontSize = state.OriginalFontSize;
                state.Text.SetLayoutDirty();
                state.Text.SetVerticesDirty();
                OriginalFontSizes.Remove(id);
            }
        }

        internal static void RestoreChatAccessibilityScale()
        {
            if (OriginalSurfaceScales.Count == 0)
            {
                return;
            }

            foreach (int id in new List<int>(OriginalSurfaceScales.Keys))
            {
                ChatSurfaceScaleState state = OriginalSurfaceScales[id];
                if (state == null || state.Transform == null)
                {
                    OriginalSurfaceScales.Remove(id);
                    continue;
                }

                // Scale, anchored position and local position all return to their captured values,
                // with the local position applied last, so a canvas resized since the capture does
                // not move the panel off its anchors.
                state.Transform.localScale = state.OriginalScale;
                RectTransform rectTransform = state.Transform as RectTransform;
                if (rectTransform != null)
                {
                    rectTransform.anchoredPosition = state.OriginalAnchoredPosition;
                    rectTransform.localPosition = state.OriginalPosition;
                    LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
                }
                else
                {
                    state.Transform.localPosition = state.OriginalPosition;
                }

                OriginalSurfaceScales.Remove(id);
            }
        }

        /// <summary>
        /// The readability toggle is checked per container: on applies to every text in it, off
        /// restores only texts that were captured earlier.
        /// </summary>
        private static void RefreshContent(Transform container)
        {
            if (container == null)
            {
                return;
            }

            if (Plugin.ShouldApplyChatReadability)
            {
                ApplyReadability(container.gameObject);
            }
            else
            {
                RestoreReadability(container.gameObject);
            }
        }

        /// <summary>
        /// Adds or removes the backdrop for both containers; when the backdrop is off, both are
        /// passed even if they are the same, and the second call finds nothing left.
        /// </summary>
        private static void RefreshBackdropTopology(Transform localContent, Transform globalContent)
        {
            if (Plugin.ShouldApplyPersistentChatBackdrop)
            {
                ApplyPersistentBackdrop(localContent);
                if (globalContent != localContent)
                {
                    ApplyPersistentBackdrop(globalContent);
                }
            }
            else
            {
                RestorePersistentBackdrop(localContent);
                RestorePersistentBackdrop(globalContent);
            }
        }

        /// <summary>
        /// Removes entries whose Unity objects were destroyed, found by Unity's overloaded null
        /// check. For texts, the owned material clone is destroyed as well.
        /// </summary>
        internal static void PruneDestroyedState()
        {
            foreach (int id in new List<int>(OriginalTextStates.Keys))
            {
                TextReadabilityState state = OriginalTextStates[id];
                if (state == null || state.Text == null)
                {
                    DestroyOwnedMaterial(state?.AppliedFontMaterial);
                    OriginalTextStates.Remove(id);
                }
            }

            foreach (int id in new List<int>(OriginalFontSizes.Keys))
            {
                if (OriginalFontSizes[id]?.Text == null)
                {
                    OriginalFontSizes.Remove(id);
                }
            }

            foreach (int id in new List<int>(OriginalBackdropColors.Keys))
            {
                if (OriginalBackdropColors[id]?.Image == null)
                {
                    OriginalBackdropColors.Remove(id);
                }
            }

            foreach (int id in new List<int>(OwnedBackdropOverlays.Keys))
            {
                if (OwnedBackdropOverlays[id] == null)
                {
                    OwnedBackdropOverlays.Remove(id);
                }
            }

            foreach (int id in new List<int>(OriginalSurfaceScales.Keys))
            {
                ChatSurfaceScaleState state = OriginalSurfaceScales[id];
                if (state == null || state.Transform == null)
                {
                    OriginalSurfaceScales.Remove(id);
                }
            }

            foreach (int id in new List<int>(OriginalSurfaceWindowSizes.Keys))
            {
                ChatSurfaceWindowSizeState state = OriginalSurfaceWindowSizes[id];
                if (state == null || state.Transform == null)
                {
                    OriginalSurfaceWindowSizes.Remove(id);
                }
            }
        }

        /// <summary>
        /// Styles every TMP text under the row, inactive ones included: captures the originals,
        /// scales colours and distances by intensity, sets Outline and plain Shadow effects and the
        /// TMP material outline. Texts whose inputs have not changed since the last pass are
        /// skipped.
        /// </summary>
        private static void ApplyReadability(GameObject messageRow)
        {
            if (messageRow == null)
            {
                return;
            }

            TextMeshProUGUI[] texts = messageRow.GetComponentsInChildren<TextMeshProUGUI>(true);
            foreach (TextMeshProUGUI text in texts)
            {
                if (text == null)
                {
                    continue;
                }

                TextReadabilityState state = CaptureOriginalState(text);
                float intensity =
                    GalsaVia.QoLTweaks.Core.ChatReadabilityStylePolicy.NormalizeOutlineIntensity(
                        Plugin.LockedChatOutlineIntensityPercent);
                Color outlineColor = GetOutlineColorForText(text);
                int signature = ComputeReadabilitySignature(text, outlineColor, intensity);
                // The skip needs three things: the same signature, an existing clone, and that
                // clone still being the text's shared material. If something else assigned a
                // different material, the styling is applied again.
                if (state.LastAppliedSignature == signature
                    && state.AppliedFontMaterial != null
                    && text.fontSharedMaterial == state.AppliedFontMaterial)
                {
                    continue;
                }

                // Intensity picks the factors: at 0.5, outline alpha is multiplied by 0.79,
                // outline offset becomes (1.254, -1.254), shadow alpha by 0.71 and shadow offset
                // (1.6425, -1.6425).
                outlineColor.a *= Mathf.Lerp(0.58f, 1f, intensity);
                Color shadowColor = ShadowColor;
                shadowColor.a *= Mathf.Lerp(0.42f, 1f, intensity);
                Vector2 outlineDistance = MaxOutlineDistance *
                    Mathf.Lerp(0.52f, 1f, intensity);
                Vector2 shadowDistance = MaxShadowDistance *
                    Mathf.Lerp(0.46f, 1f, intensity);

                // An existing Outline is reused and overwritten; its original values were captured
                // in the state above.
                Outline outline = text.gameObject.GetComponent<Outline>() ?? text.gameObject.AddComponent<Outline>();
                outline.effectColor = outlineColor;
                outline.effectDistance = outlineDistance;
                // useGraphicAlpha is off so the effect's own alpha is used as set and not
                // multiplied by the text's alpha.
                outline.useGraphicAlpha = false;

                Shadow shadow = GetPlainShadow(text.gameObject) ?? text.gameObject.AddComponent<Shadow>();
                shadow.effectColor = shadowColor;
                shadow.effectDistance = shadowDistance;
                shadow.useGraphicAlpha = false;

                ApplyTmpMaterialOutline(text, state, outlineColor, intensity);
                text.SetMaterialDirty();
                text.SetVerticesDirty();

                state.LastAppliedSignature = signature;
            }
        }

        /// <summary>
        /// Hashes the inputs that decide the styling; unchecked lets the multiplications wrap
        /// around instead of throwing.
        /// </summary>
        private static int ComputeReadabilitySignature(
            TextMeshProUGUI text,
            Color outlineColor,
            float intensity)
        {
            unchecked
            {
                int value = 17;
                value = (value * 31) + outlineColor.GetHashCode();
                value = (value * 31) + intensity.GetHashCode();
                value = (value * 31) + (text != null ? text.color.GetHashCode() : 0);
                // The black rich-text tag is part of the hash, so adding or removing such a tag in
                // the text changes the signature and restyles the text.
                value = (value * 31)
                    + (GalsaVia.QoLTweaks.Core.ChatReadabilityStylePolicy
                        .ContainsTrueBlackRichTextColorTag(text != null ? text.text : null) ? 1 : 0);
                return value;
            }
        }

        /// <summary>
        /// Clones the text's font material once per text, keeps the clone in the state so it can be
        /// destroyed later, then sets its outline colour and width and assigns it back.
        /// </summary>
        private static void ApplyTmpMaterialOutline(
            TextMeshProUGUI text,
            TextReadabilityState state,
            Color outlineColor,
            float intensity)
        {
            if (text == null || state == null)
            {
                return;
            }

            Material material = state.AppliedFontMaterial;
            if (material == null)
            {
                Material originalMaterial = text.fontMaterial;
                if (originalMaterial == null)
                {
                    return;
                }

                material = new Material(originalMaterial);
                material.name = originalMaterial.name + " GalsaVia Chat Outline";
                state.AppliedFontMaterial = material;
            }

            // E.g. intensity 0.5 gives a width of 0.15.
            float outlineWidth = Mathf.Lerp(MinTmpOutlineWidth, MaxTmpOutlineWidth, intensity);
            material.SetColor(TMPro.ShaderUtilities.ID_OutlineColor, outlineColor);
            material.SetFloat(TMPro.ShaderUtilities.ID_OutlineWidth, outlineWidth);
            text.fontMaterial = material;
            // The mesh padding is recalculated because the outline width changed on the assigned
            // material.
            text.UpdateMeshPadding();
        }

        /// <summary>
        /// Returns the stored state if one exists, so the snapshot always holds the values from
        /// before this code first touched the text.
        /// </summary>
        private static TextReadabilityState CaptureOriginalState(TextMeshProUGUI text)
        {
            int id = text.GetInstanceID();
            if (OriginalTextStates.TryGetValue(id, out TextReadabilityState state))
            {
                return state;
            }

            Outline outline = text.gameObject.GetComponent<Outline>();
            Shadow shadow = GetPlainShadow(text.gameObject);
            state = new TextReadabilityState
            {
                Text = text,
                HadOutline = outline != null,
                OutlineColor = outline != null ? outline.effectColor : Color.clear,
                OutlineDistance = outline != null ? outline.effectDistance : Vector2.zero,
                OutlineUseGraphicAlpha = outline != null && outline.useGraphicAlpha,
                HadShadow = shadow != null,
                ShadowColor = shadow != null ? shadow.effectColor : Color.clear,
                ShadowDistance = shadow != null ? shadow.effectDistance : Vector2.zero,
                ShadowUseGraphicAlpha = shadow != null && shadow.useGraphicAlpha,
                OriginalFontMaterial = text.fontMaterial
            };

            OriginalTextStates[id] = state;
            return state;
        }

        /// <summary>
        /// Outline derives from Shadow, so GetComponent&lt;Shadow&gt; can return the Outline; this
        /// finds the plain Shadow only.
        /// </summary>
        private static Shadow GetPlainShadow(GameObject gameObject)
        {
            // Matches the exact type, so Outline and any other Shadow subclass are excluded.
            return Array.Find(gameObject.GetComponents<Shadow>(), effect => effect.GetType() == typeof(Shadow));
        }

        private static Color GetOutlineColorForText(TextMeshProUGUI text)
        {
            if (text == null)
            {
                return DarkOutlineColor;
            }

            Color textColor = text.color;
            // The light outline is used only when the black-names option is on and either the text
            // colour qualifies or the text contains a true-black colour tag.
            bool useLightOutline =
                Plugin.ShouldApplyBlackNamesOutline
                && (GalsaVia.QoLTweaks.Core.ChatReadabilityStylePolicy.ShouldUseLightOutline(
                    textColor.r,
                    textColor.g,
                    textColor.b)
                || GalsaVia.QoLTweaks.Core.ChatReadabilityStylePolicy.ContainsTrueBlackRichTextColorTag(
                    text.text));

            return useLightOutline
                ? ColorFromHex(Plugin.LockedBlackChatOutlineColorHex, LightOutlineColor)
                : ColorFromHex(Plugin.LockedChatOutlineColorHex, DarkOutlineColor);
        }

        /// <summary>
        /// Reads the normalized value as three two-digit hex pairs for red, green and blue and
        /// takes alpha from the fallback; e.g. "1A2B3C" gives (26, 43, 60)/255. Empty or unparsable
        /// input returns the fallback.
        /// </summary>
        private static Color ColorFromHex(string value, Color fallback)
        {
            string normalized = GalsaVia.QoLTweaks.Core.ChatReadabilityStylePolicy.NormalizeHexColor(value, string.Empty);
            if (string.IsNullOrEmpty(normalized))
            {
                return fallback;
            }

            try
            {
                byte r = Convert.ToByte(normalized.Substring(0, 2), 16);
                byte g = Convert.ToByte(normalized.Substring(2, 2), 16);
                byte b = Convert.ToByte(normalized.Substring(4, 2), 16);
                return new Color(r / 255f, g / 255f, b / 255f, fallback.a);
            }
            catch (Exception)
            {
                return fallback;
            }
        }

        /// <summary>
        /// Only texts with a stored state are restored; each is then removed from the dictionary,
        /// so a later apply captures it fresh.
        /// </summary>
        private static void RestoreReadability(GameObject messageRoot)
        {
            if (messageRoot == null || OriginalTextStates.Count == 0)
            {
                return;
            }

            TextMeshProUGUI[] texts = messageRoot.GetComponentsInChildren<TextMeshProUGUI>(true);
            foreach (TextMeshProUGUI text in texts)
            {
                if (text == null)
                {
                    continue;
                }

                int id = text.GetInstanceID();
                if (!OriginalTextStates.TryGetValue(id, out TextReadabilityState state))
                {
                    continue;
                }

                // Effects that were not there before are destroyed, and ones that were there get
                // their recorded values back.
                RestoreUiEffect(
                    text.gameObject.GetComponent<Outline>(),
                    state.HadOutline,
                    state.OutlineColor,
                    state.OutlineDistance,
                    state.OutlineUseGraphicAlpha);

                RestoreUiEffect(
                    GetPlainShadow(text.gameObject),
                    state.HadShadow,
                    state.ShadowColor,
                    state.ShadowDistance,
                    state.ShadowUseGraphicAlpha);

                if (state.OriginalFontMaterial != null)
                {
                    text.fontMaterial = state.OriginalFontMaterial;
                    text.UpdateMeshPadding();
                    text.SetMaterialDirty();
                    text.SetVerticesDirty();
                }

                // The owned clone is destroyed only after the original material has been assigned
                // back.
                DestroyOwnedMaterial(state.AppliedFontMaterial);
                state.AppliedFontMaterial = null;

                OriginalTextStates.Remove(id);
            }
        }

        private static void DestroyOwnedMaterial(Material material)
        {
            if (material == null)
            {
                return;
            }

            // Object.Destroy takes effect at the end of the current frame, not immediately.
            Object.Destroy(material);
        }

        private static void RestoreUiEffect(Shadow effect, bool hadEffect, Color color, Vector2 distance, bool useGraphicAlpha)
        {
            if (effect == null)
            {
                return;
            }

            if (!hadEffect)
            {
                Object.Destroy(effect);
                return;
            }

            effect.effectColor = color;
            effect.effectDistance = distance;
            effect.useGraphicAlpha = useGraphicAlpha;
        }

        /// <summary>
        /// Without an Image on the scroll view, a stretched overlay child is created, put first so
        /// it draws behind the other children and set not to block raycasts, then reused through
        /// the dictionary. With an existing Image, its colour is darkened instead.
        /// </summary>
        private static void ApplyPersistentBackdrop(Transform content)
        {
            RectTransform scrollView = ResolveChatScrollView(content) as RectTransform;
            if (scrollView == null)
            {
                return;
            }

            Image backdropImage = scrollView.GetComponent<Image>();
            if (backdropImage == null)
            {
                int scrollViewId = scrollView.GetInstanceID();
                // A destroyed overlay still sits in the dictionary but reads as null, so a new one
                // is created.
                if (!OwnedBackdropOverlays.TryGetValue(scrollViewId, out GameObject overlay) || overlay == null)
                {
                    overlay = new GameObject(
                        "GalsaVia Chat Backdrop",
                        typeof(RectTransform),
                        typeof(CanvasRenderer),
                        typeof(Image),
                        typeof(CanvasGroup));
                    RectTransform overlayRect = overlay.GetComponent<RectTransform>();
                    overlayRect.SetParent(scrollView, false);
                    overlayRect.anchorMin = Vector2.zero;
                    overlayRect.anchorMax = Vector2.one;
                    overlayRect.offsetMin = Vector2.zero;
                    overlayRect.offsetMax = Vector2.zero;
                    overlayRect.SetAsFirstSibling();
                    overlay.GetComponent<CanvasGroup>().blocksRaycasts = false;
                    OwnedBackdropOverlays[scrollViewId] = overlay;
                }

                backdropImage = overlay.GetComponent<Image>();
                backdropImage.color = new Color(0.1f, 0.09f, 0.11f, 0.62f);
                return;
            }

            // The colour is captured only on the first pass; later passes reuse it.
            Color color = backdropImage.color;
            int id = backdropImage.GetInstanceID();
            if (!OriginalBackdropColors.ContainsKey(id))
            {
                OriginalBackdropColors[id] = new BackdropState
                {
                    Image = backdropImage,
                    OriginalColor = color
                };
            }

            // RGB is capped and alpha raised: (0.5, 0.1, 0.3, 0.4) becomes (0.22, 0.1, 0.2, 0.72),
            // and applying it again changes nothing.
            backdropImage.color = new Color(
                Mathf.Min(color.r, 0.22f),
                Mathf.Min(color.g, 0.2f),
                Mathf.Min(color.b, 0.2f),
                Mathf.Max(color.a, 0.72f));
        }

        /// <summary>
        /// Destroys this container's overlay, then restores every captured backdrop colour, not
        /// just this container's, and empties the dictionary.
        /// </summary>
        private static void RestorePersistentBackdrop(Transform content)
        {
            RectTransform scrollView = ResolveChatScrollView(content) as RectTransform;
            if (scrollView != null
                && OwnedBackdropOverlays.TryGetValue(scrollView.GetInstanceID(), out GameObject overlay))
            {
                OwnedBackdropOverlays.Remove(scrollView.GetInstanceID());
                if (overlay != null)
                {
                    Object.Destroy(overlay);
                }
            }

            if (OriginalBackdropColors.Count == 0)
            {
                return;
            }

            foreach (int id in new List<int>(OriginalBackdropColors.Keys))
            {
                BackdropState state = OriginalBackdropColors[id];
                if (state?.Image != null)
                {
                    state.Image.color = state.OriginalColor;
                }

                OriginalBackdropColors.Remove(id);
            }
        }

        /// <summary>
        /// Snapshot for one text: whether an Outline and a plain Shadow existed and their settings,
        /// the original and cloned font materials, and the signature of the last styling.
        /// </summary>
        private sealed class TextReadabilityState
        {
            public TextMeshProUGUI Text;
            public bool HadOutline;
            public Color OutlineColor;
            public Vector2 OutlineDistance;
            public bool OutlineUseGraphicAlpha;
            public bool HadShadow;
            public Color ShadowColor;
            public Vector2 ShadowDistance;
            public bool ShadowUseGraphicAlpha;
            public Material OriginalFontMaterial;
            public Material AppliedFontMaterial;
            public int LastAppliedSignature;
        }

        private sealed class BackdropState
        {
            public Image Image;
            public Color OriginalColor;
        }

        /// <summary>
        /// Original scale and positions of a scaled panel, used to restore it at 100%.
        /// </summary>
        private sealed class ChatSurfaceScaleState
        {
            public Transform Transform;
            public Vector3 OriginalScale;
            public bool HadRectTransform;
            public Vector2 OriginalAnchoredPosition;
            public Vector3 OriginalPosition;
        }

        /// <summary>
        /// Original font size of one text; scaling is always computed from this value.
        /// </summary>
        private sealed class ChatTextFontSizeState
        {
            public TextMeshProUGUI Text;
            public float OriginalFontSize;
        }

        /// <summary>
        /// Original size delta, positions and laid-out size of a scroll view; the stored height is
        /// the base for every height change.
        /// </summary>
        private sealed class ChatSurfaceWindowSizeState
        {
            public RectTransform Transform;
            public Vector2 OriginalSizeDelta;
            public Vector2 OriginalAnchoredPosition;
            public Vector3 OriginalPosition;
            public float OriginalWidth;
            public float OriginalHeight;
        }
    }
}
