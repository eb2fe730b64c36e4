/*
 * Adds a lane of two extra buttons, "@" and "ID", beside the report button in each player row of
 * the player panel, and keeps each lane tied to its row. RefreshRow reads the row's serialized
 * report button by reflection and asks PlayerPanelSurfacePolicy what to do. For an update, it
 * creates or reuses a lane under the report button's parent, places it left of the row's native
 * buttons, and rebinds click handlers that capture the row's current identity. A static dictionary
 * keyed by row instance id holds the live lane per row: markers unregister on destroy, and every
 * removal path retires lanes through DestroyOwnedLane. After each layout request the marker
 * reapplies geometry in LateUpdate for a fixed frame budget, and a Harmony postfix on
 * UpdateServerPanel prunes lanes of inactive rows.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GalsaVia.QoLTweaks.Core;
using HarmonyLib;
using PurrNet;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GalsaVia.QoLTweaks.Patches
{
    /// <summary>
    /// Component on each lane object. It records which row owns the lane and the identity snapshot
    /// from the last successful bind, so later refreshes can tell whether the player, panel or
    /// anchor changed.
    /// </summary>
    internal sealed class GalsaViaPlayerPanelSurfaceMarker : MonoBehaviour
    {
        /// <summary>
        /// Number of LateUpdate passes that reapply geometry after a layout request or re-enable.
        /// With 30, ConfigureLaneLayout runs on each of the next 30 frames and then stops until the
        /// budget is restarted.
        /// </summary>
        private const int LayoutSettleFrameBudget = 30;

        /// <summary>
        /// Set by DestroyOwnedLane before the object is destroyed. Destroy only takes effect at the
        /// end of the frame, so lookups, geometry refresh and LateUpdate check this flag to skip
        /// the lane in the meantime.
        /// </summary>
        internal bool IsRetired;
        internal PlayerItemController OwnerRow;
        /// <summary>
        /// Key of this lane in the static dictionary; zero means it was never registered, and
        /// UnregisterOwnedLane then does nothing.
        /// </summary>
        internal int OwnerRowInstanceId;
        /// <summary>
        /// Compared against the current anchor's instance id in RefreshRow to set AnchorChanged;
        /// zero is stored when there was no anchor.
        /// </summary>
        internal int AnchorInstanceId;
        /// <summary>
        /// Compared against the panel singleton's instance id to set PanelChanged; zero is stored
        /// when no panel existed.
        /// </summary>
        internal int PanelInstanceId;
        /// <summary>
        /// Incremented only when the policy decision asks to rebind identity and listeners.
        /// </summary>
        internal int Generation;
        /// <summary>
        /// Stored with ObservedIndex and ExpectedPlayerId after a bind; the click handlers capture
        /// their own copies of these values at bind time instead of reading these fields.
        /// </summary>
        internal NetworkTransform ExpectedNetworkTransform;
        /// <summary>
        /// Report button used as the size and position reference when LateUpdate reapplies layout.
        /// </summary>
        internal Button LayoutReferenceButton;
        private int _layoutSettleFramesRemaining;

        /// <summary>
        /// Called at the end of each layout pass in RefreshRow; it restarts the full frame budget
        /// so the lane keeps following the report button while the native layout settles.
        /// </summary>
        internal void RequestLayoutSettle(Button reportButton)
        {
            LayoutReferenceButton = reportButton;
            _layoutSettleFramesRemaining = LayoutSettleFrameBudget;
        }

        /// <summary>
        /// Re-enabling restarts the budget, because the row's layout may have moved while the lane
        /// was inactive.
        /// </summary>
        private void OnEnable()
        {
            _layoutSettleFramesRemaining = LayoutSettleFrameBudget;
        }

        private void LateUpdate()
        {
            // Stops once the budget is spent or the lane is retired.
            if (_layoutSettleFramesRemaining <= 0 || IsRetired)
            {
                return;
            }

            // The frame is counted even when RefreshOwnedLaneGeometry returns early because the
            // row is inactive or the anchor changed.
            PlayerPanelSurfaceController.RefreshOwnedLaneGeometry(this);
            _layoutSettleFramesRemaining--;
        }

        /// <summary>
        /// Also covers Unity destroying the lane with its row, so the dictionary does not keep a
        /// dead entry. The unregister removes the entry only if it is this same marker, so a newer
        /// lane for the same row stays registered.
        /// </summary>
        private void OnDestroy()
        {
            PlayerPanelSurfaceController.UnregisterOwnedLane(this);
        }
        /// <summary>
        /// Player id the lane was last bound to; RefreshRow compares it ordinally to set
        /// IdentityChanged, and null is stored as empty.
        /// </summary>
        internal string BoundSteamId = string.Empty;
        /// <summary>
        /// Row's index in the panel's PlayerItemControllers at the last bind, or -1 when the row or
        /// list was not found.
        /// </summary>
        internal int ObservedIndex = -1;
        /// <summary>
        /// Formatted PurrNet id of the player at ObservedIndex, or empty when the index was outside
        /// PlayerIDs.
        /// </summary>
        internal string ExpectedPlayerId = string.Empty;
    }

    /// <summary>
    /// Tags each lane button with its object name, so EnsureOwnedButton finds it by component
    /// rather than by GameObject name.
    /// </summary>
    internal sealed class GalsaViaEnhancedPanelButtonMarker : MonoBehaviour
    {
        /// <summary>
        /// Holds the object name passed to EnsureOwnedButton, compared ordinally.
        /// </summary>
        internal string ActionName = string.Empty;
    }

    internal static class PlayerPanelSurfaceController
    {
        /// <summary>
        /// Name given to every lane GameObject; lookups use the marker component, not this name.
        /// </summary>
        private const string LaneName = "GalsaVia_ActionLane";
        /// <summary>
        /// Reflection handle to the row's private report button. If the field cannot be found this
        /// is null, the ?. in RefreshRow yields a null button, and the policy sees
        /// SerializedReportButtonPresent as false.
        /// </summary>
        private static readonly FieldInfo ReportButtonField = AccessTools.Field(typeof(PlayerItemController), "_reportButton");
        /// <summary>
        /// Holds the registered lane for each row instance id. An entry may point at a destroyed
        /// marker, which Unity's equality reports as null, so every reader null-checks and drops
        /// such entries.
        /// </summary>
        private static readonly Dictionary<int, GalsaViaPlayerPanelSurfaceMarker> OwnedLanesByRowInstanceId =
            new Dictionary<int, GalsaViaPlayerPanelSurfaceMarker>();

        /// <summary>
        /// Builds a PlayerPanelSurfaceContext from the row and its existing lane, and lets the
        /// policy choose an action. For an update it ensures the lane and both buttons exist, lays
        /// them out, rebinds listeners and stores the bound snapshot. Any exception is logged and
        /// swallowed, so the native row refresh continues.
        /// </summary>
        internal static void RefreshRow(
            PlayerItemController row,
            string playerSteamId,
            bool isSelf,
            bool featureEnabled)
        {
            if (row == null)
            {
                return;
            }

            try
            {
                var reportButton = ReportButtonField?.GetValue(row) as Button;
                var anchor = ResolveSerializedReportButtonParent(row, reportButton);
                // Besides returning a lane, this may drop a stale dictionary entry or re-register
                // a lane found among the anchor's children.
                var existing = FindOwnedLane(row, anchor);
                var panel = NetworkSingleton<PlayerPanelController>.I;
                int panelInstance = panel != null ? panel.GetInstanceID() : 0;
                int anchorInstance = anchor != null ? anchor.GetInstanceID() : 0;
                // The three Changed flags are false when no lane exists yet, so a first bind shows
                // only through OwnedLanePresent being false.
                var context = new PlayerPanelSurfaceContext
                {
                    FeatureEnabled = featureEnabled,
                    IsSelf = isSelf,
                    RowActive = row.gameObject.activeSelf,
                    SerializedReportButtonPresent = reportButton != null,
                    SerializedReportButtonParentPresent = anchor != null,
                    OwnedLanePresent = existing != null,
                    IdentityChanged = existing != null && !string.Equals(existing.BoundSteamId, playerSteamId, StringComparison.Ordinal),
                    PanelChanged = existing != null && existing.PanelInstanceId != panelInstance,
                    AnchorChanged = existing != null && existing.AnchorInstanceId != anchorInstance,
                    RuntimeHierarchyObserved = false,
                    PomoState = ReadPomoState(row)
                };
                // Only Remove destroys the lane; NoOp and Keep both leave the lane, its listeners
                // and its stored snapshot untouched.
                var decision = PlayerPanelSurfacePolicy.Evaluate(context);
                if (decision.Action == PlayerPanelSurfaceAction.Remove)
                {
                    DestroyOwnedLane(existing);
                    return;
                }
                if (decision.Action == PlayerPanelSurfaceAction.NoOp)
                {
                    return;
                }
                if (decision.Action == PlayerPanelSurfaceAction.Keep)
                {
                    return;
                }

                // Every other action reaches this point, and a lane is created when none was
                // found.
                if (existing == null)
                {
                    existing = CreateOwnedLane(anchor, row);
                }
                // A usable lane needs the anchor, the report button and a lane object; if any is
                // missing, whatever lane exists is destroyed rather than left unplaced.
                // DestroyOwnedLane accepts null.
                if (existing == null || anchor == null || reportButton == null)
                {
                    DestroyOwnedLane(existing);
                    return;
                }
                // The lane is reparented only when the decision asks and the parent differs. With
                // worldPositionStays false the local values are kept, and ConfigureLaneLayout then
                // sets them in the new parent's space.
                if (decision.RebindAnchor && existing.transform.parent != anchor)
                {
                    existing.transform.SetParent(anchor, worldPositionStays: false);
                }
                ConfigureLaneLayout(existing, anchor, reportButton);
                // Starts the LateUpdate settle budget with the same report button as reference.
                existing.RequestLayoutSettle(reportButton);

                // The index is -1 when the panel, its list or the row is missing. The transform
                // and player id are read only when that index falls inside each list's bounds,
                // otherwise null and empty are used.
                var current = NetworkSingleton<PlayerPanelController>.I;
                int observedIndex = current?.PlayerItemControllers?.IndexOf(row) ?? -1;
                var expectedTransform = current != null && current.PlayerTransforms != null && observedIndex >= 0 && observedIndex < current.PlayerTransforms.Count
                    ? current.PlayerTransforms[observedIndex] : null;
                string expectedPlayerId = current != null && current.PlayerIDs != null && observedIndex >= 0 && observedIndex < current.PlayerIDs.Count
                    ? PurrNetPlayerIdPolicy.Format(current.PlayerIDs[observedIndex].id) : string.Empty;

                // Slot 0 puts the mention button at the lane's right edge, and slot 1 puts the ID
                // button just left of it. Both calls must come after ConfigureLaneLayout, because
                // button size is taken from the lane's size.
                var mentionButton = EnsureOwnedButton(existing.transform, "Button_GalsaViaMention", "@", reportButton, 0);
                var idButton = EnsureOwnedButton(existing.transform, "Button_GalsaViaNativeId", "ID", reportButton, 1);
                if (mentionButton == null || idButton == null)
                {
                    DestroyOwnedLane(existing);
                    return;
                }

                // Disabled actions stay visible but cannot be clicked, and their listeners are
                // cleared below.
                mentionButton.interactable = decision.ShowMentionAction;
                idButton.interactable = decision.ShowNativeIdAction;
                if (decision.ShowMentionAction)
                {
                    // The lambda captures this refresh's values, so a click acts on the identity
                    // bound here. The next refresh replaces it, because BindOwnedListener clears
                    // all listeners first.
                    BindOwnedListener(mentionButton, () => MentionCurrentPlayer(row, playerSteamId, observedIndex, expectedPlayerId, expectedTransform));
                }
                else
                {
                    mentionButton.onClick.RemoveAllListeners();
                }
                if (decision.ShowNativeIdAction)
                {
                    BindOwnedListener(idButton, () => NativeIdCardController.TryOpen(
                        "player-row-id", playerSteamId, observedIndex, expectedPlayerId, row, expectedTransform,
                        false, NativeIdCardCallerKind.OrdinaryUser));
                }
                else
                {
                    idButton.onClick.RemoveAllListeners();
                }
                if (decision.RebindIdentityAndListeners)
                {
                    existing.Generation++;
                }
                // The snapshot is written only after the buttons are bound, so the next refresh
                // compares against the values the current listeners captured.
                existing.BoundSteamId = playerSteamId ?? string.Empty;
                existing.AnchorInstanceId = anchorInstance;
                existing.PanelInstanceId = panelInstance;
                existing.ObservedIndex = observedIndex;
                existing.ExpectedPlayerId = expectedPlayerId;
                existing.ExpectedNetworkTransform = expectedTransform;
                // Reached only after a complete bind, never on an early return.
                PlayerIdentityRoleHighlightController.RefreshInitializedRow(row);
            }
            catch (Exception ex)
            {
                // Only the exception type and message are logged.
                Plugin.Log?.LogWarning("Enhanced Player Panel skipped a row without interrupting native UI: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Destroys lanes whose row is missing or inactive, and lanes that are already retired;
        /// entries whose marker object is gone are only removed. The entries are copied first
        /// because DestroyOwnedLane removes from the dictionary during the loop, which would break
        /// an enumerator over it.
        /// </summary>
        internal static void PruneInactivePooledRows(PlayerPanelController panel)
        {
            var entries = new List<KeyValuePair<int, GalsaViaPlayerPanelSurfaceMarker>>(OwnedLanesByRowInstanceId);
            foreach (var entry in entries)
            {
                var marker = entry.Value;
                if (marker == null || marker.OwnerRow == null || marker.OwnerRow.gameObject == null ||
                    !marker.OwnerRow.gameObject.activeSelf || marker.IsRetired)
                {
                    if (marker == null)
                    {
                        OwnedLanesByRowInstanceId.Remove(entry.Key);
                    }
                    else
                    {
                        DestroyOwnedLane(marker);
                    }
                }
            }
        }

        /// <summary>
        /// A null or empty set does nothing, and a single null or destroyed row aborts the whole
        /// prune, so lanes are touched only when every given row is live.
        /// </summary>
        internal static void PruneRowsNotIn(ISet<PlayerItemController> currentRows)
        {
            if (currentRows == null || currentRows.Count == 0)
            {
                return;
            }

            var currentRowInstanceIds = new List<int>();
            foreach (var row in currentRows)
            {
                if (row == null || row.gameObject == null)
                {
                    return;
                }
                currentRowInstanceIds.Add(row.GetInstanceID());
            }

            // Keys are copied into a new list because the callback removes entries. For the id it
            // is given, the callback destroys the registered lane, or just drops the entry when
            // its marker is gone.
            AuthoritativePlayerRowReconciliationPolicy.Reconcile(
                authoritativeCoverageComplete: true,
                currentRowInstanceIds,
                new List<int>(OwnedLanesByRowInstanceId.Keys),
                rowInstanceId =>
                {
                    if (!OwnedLanesByRowInstanceId.TryGetValue(rowInstanceId, out var marker) || marker == null)
                    {
                        OwnedLanesByRowInstanceId.Remove(rowInstanceId);
                        return;
                    }

                    DestroyOwnedLane(marker);
                });
        }

        /// <summary>
        /// The dictionary is emptied before destroying, so the UnregisterOwnedLane calls from
        /// DestroyOwnedLane and the later OnDestroy find nothing and do nothing.
        /// </summary>
        internal static void ClearAll()
        {
            // Build first; never yield or retain iteration across native/Unity teardown paths.
            var markers = new List<GalsaViaPlayerPanelSurfaceMarker>(OwnedLanesByRowInstanceId.Values);
            OwnedLanesByRowInstanceId.Clear();
            foreach (var marker in markers)
            {
                DestroyOwnedLane(marker);
            }
        }

        /// <summary>
        /// The ReferenceEquals check keeps a newer lane for the same row registered when an older
        /// one is destroyed.
        /// </summary>
        internal static void UnregisterOwnedLane(GalsaViaPlayerPanelSurfaceMarker marker)
        {
            if (marker == null || marker.OwnerRowInstanceId == 0)
            {
                return;
            }

            if (OwnedLanesByRowInstanceId.TryGetValue(marker.OwnerRowInstanceId, out var current) &&
                ReferenceEquals(current, marker))
            {
                OwnedLanesByRowInstanceId.Remove(marker.OwnerRowInstanceId);
            }
        }

        /// <summary>
        /// Reapplies layout only while the row is active in the hierarchy and the lane is still
        /// parented to the report button's current parent. If the button has moved elsewhere,
        /// placement waits for the next RefreshRow.
        /// </summary>
        internal static void RefreshOwnedLaneGeometry(GalsaViaPlayerPanelSurfaceMarker marker)
        {
            if (marker == null || marker.IsRetired || marker.OwnerRow == null ||
                !marker.OwnerRow.gameObject.activeInHierarchy || marker.LayoutReferenceButton == null)
            {
                return;
            }

            var anchor = ResolveSerializedReportButtonParent(marker.OwnerRow, marker.LayoutReferenceButton);
            if (anchor == null || marker.transform.parent != anchor)
            {
                return;
            }

            ConfigureLaneLayout(marker, anchor, marker.LayoutReferenceButton);
        }

        /// <summary>
        /// Checks the dictionary first; an entry that is retired, destroyed or owned by a different
        /// row object is removed. It then scans only the anchor's direct children for a live marker
        /// owned by this exact row, and re-registers any match under this row's id.
        /// </summary>
        private static GalsaViaPlayerPanelSurfaceMarker FindOwnedLane(PlayerItemController row, Transform anchor)
        {
            int rowInstanceId = row.GetInstanceID();
            if (OwnedLanesByRowInstanceId.TryGetValue(rowInstanceId, out var marker))
            {
                if (marker != null && !marker.IsRetired && marker.OwnerRow != null && ReferenceEquals(marker.OwnerRow, row))
                {
                    return marker;
                }
                OwnedLanesByRowInstanceId.Remove(rowInstanceId);
            }

            if (anchor == null)
            {
                return null;
            }

            for (int i = 0; i < anchor.childCount; i++)
            {
                var candidate = anchor.GetChild(i).GetComponent<GalsaViaPlayerPanelSurfaceMarker>();
                if (candidate != null && !candidate.IsRetired && candidate.OwnerRow != null && ReferenceEquals(candidate.OwnerRow, row))
                {
                    candidate.OwnerRowInstanceId = rowInstanceId;
                    OwnedLanesByRowInstanceId[rowInstanceId] = candidate;
                    return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the report button's parent only when the button lies inside the row's hierarchy;
        /// otherwise it returns null, and RefreshRow then reports
        /// SerializedReportButtonParentPresent as false.
        /// </summary>
        private static Transform ResolveSerializedReportButtonParent(PlayerItemController row, Button reportButton)
        {
            if (row == null || reportButton == null || reportButton.transform == null ||
                !reportButton.transform.IsChildOf(row.transform) || reportButton.transform.parent == null)
            {
                return null;
            }
            var parent = reportButton.transform.parent;
            return parent == row.transform || parent.IsChildOf(row.transform) ? parent : null;
        }

        /// <summary>
        /// ignoreLayout keeps any layout group on the anchor from moving or resizing the lane. The
        /// lane is registered at once, replacing any earlier entry for the row.
        /// </summary>
        private static GalsaViaPlayerPanelSurfaceMarker CreateOwnedLane(Transform anchor, PlayerItemController row)
        {
            if (anchor == null || row == null)
            {
                return null;
            }

            var laneObject = new GameObject(
                LaneName,
                typeof(RectTransform),
                typeof(LayoutElement),
                typeof(GalsaViaPlayerPanelSurfaceMarker));
            laneObject.transform.SetParent(anchor, worldPositionStays: false);
            laneObject.GetComponent<LayoutElement>().ignoreLayout = true;
            var marker = laneObject.GetComponent<GalsaViaPlayerPanelSurfaceMarker>();
            marker.OwnerRow = row;
            marker.OwnerRowInstanceId = row.GetInstanceID();
            OwnedLanesByRowInstanceId[marker.OwnerRowInstanceId] = marker;
            return marker;
        }

        /// <summary>
        /// Example: a report button measuring 36 by 36 gives buttons clamped to 36, so the lane is
        /// 36*2+4 = 76 wide and 36 high. A 50-wide button clamps to 38, and a 20-wide one to 30.
        /// The lane copies the report button's anchors and vertical position, and its right-center
        /// pivot sits 9 units left of the leftmost native button edge.
        /// </summary>
        private static void ConfigureLaneLayout(
            GalsaViaPlayerPanelSurfaceMarker marker,
            Transform anchor,
            Button reportButton)
        {
            var laneRect = marker.transform as RectTransform;
            var reportRect = reportButton.transform as RectTransform;
            if (laneRect == null || reportRect == null)
            {
                return;
            }

            float reportWidth = Dimension(reportRect.rect.width, reportRect.sizeDelta.x, 36f);
            float reportHeight = Dimension(reportRect.rect.height, reportRect.sizeDelta.y, 36f);
            float buttonWidth = Mathf.Clamp(reportWidth, 30f, 38f);
            float buttonHeight = Mathf.Clamp(reportHeight, 30f, 38f);
            float gap = 4f;
            float rightMargin = 9f;
            float nativeLeftEdge = MeasureNativeLeftEdge(anchor, marker.transform, reportRect);

            laneRect.anchorMin = reportRect.anchorMin;
            laneRect.anchorMax = reportRect.anchorMax;
            laneRect.pivot = new Vector2(1, 0.5f);
            laneRect.sizeDelta = new Vector2((buttonWidth * 2f) + gap, buttonHeight);
            laneRect.anchoredPosition = new Vector2(nativeLeftEdge - rightMargin, reportRect.anchoredPosition.y);
        }

        /// <summary>
        /// Starts from the report button's left edge, x minus width times pivot.x; for example x
        /// -20, width 36 and pivot 0.5 give -38. It then takes the minimum over sibling Buttons,
        /// skipping this lane and any other lane marker, so the lane never overlaps a native
        /// button.
        /// </summary>
        private static float MeasureNativeLeftEdge(Transform anchor, Transform ownedLane, RectTransform reportRect)
        {
            float reportWidth = Dimension(reportRect.rect.width, reportRect.sizeDelta.x, 36f);
            float leftEdge = reportRect.anchoredPosition.x - (reportWidth * reportRect.pivot.x);
            for (int i = 0; i < anchor.childCount; i++)
            {
                var sibling = anchor.GetChild(i);
                if (sibling == null || sibling == ownedLane || sibling.GetComponent<GalsaViaPlayerPanelSurfaceMarker>() != null)
                {
                    continue;
                }
                var button = sibling.GetComponent<Button>();
                if (button == null)
                {
                    continue;
                }
                var rect = sibling as RectTransform;
                if (rect == null)
                {
                    continue;
                }
                float width = Dimension(rect.rect.width, rect.sizeDelta.x, 36f);
                leftEdge = Mathf.Min(leftEdge, rect.anchoredPosition.x - (width * rect.pivot.x));
            }
            return leftEdge;
        }

        /// <summary>
        /// Reuses the child whose ActionName matches, otherwise creates one; size comes from the
        /// lane's sizeDelta. Example: a 76 by 36 lane gives buttons (76-4)/2 = 36 wide, with slot 0
        /// at x 0 and slot 1 at x -40. Max(1, ...) keeps a zero-sized lane from producing
        /// non-positive sizes, and null is returned if either transform is not a RectTransform.
        /// </summary>
        private static Button EnsureOwnedButton(Transform lane, string objectName, string label, Button referenceButton, int slot)
        {
            GalsaViaEnhancedPanelButtonMarker existing = null;
            for (int i = 0; i < lane.childCount; i++)
            {
                var marker = lane.GetChild(i).GetComponent<GalsaViaEnhancedPanelButtonMarker>();
                if (marker != null && string.Equals(marker.ActionName, objectName, StringComparison.Ordinal))
                {
                    existing = marker;
                    break;
                }
            }
            GameObject buttonObject;
            if (existing == null)
            {
                buttonObject = new GameObject(objectName, typeof(RectTransform), typeof(Image), typeof(Button), typeof(GalsaViaEnhancedPanelButtonMarker));
                buttonObject.transform.SetParent(lane, worldPositionStays: false);
                existing = buttonObject.GetComponent<GalsaViaEnhancedPanelButtonMarker>();
                existing.ActionName = objectName;
            }
            else
            {
                buttonObject = existing.gameObject;
            }

            var laneRect = lane as RectTransform;
            var rect = buttonObject.transform as RectTransform;
            if (laneRect == null || rect == null)
            {
                return null;
            }
            float gap = 4f;
            float width = Mathf.Max(1f, (laneRect.sizeDelta.x - gap) / 2f);
            float height = Mathf.Max(1f, laneRect.sizeDelta.y);
            rect.anchorMin = new Vector2(1, 0.5f);
            rect.anchorMax = new Vector2(1, 0.5f);
            rect.pivot = new Vector2(1, 0.5f);
            rect.sizeDelta = new Vector2(width, height);
            rect.anchoredPosition = new Vector2(-(slot * (width + gap)), 0f);

            CopyReferenceVisual(referenceButton, buttonObject);
            AddOrRefreshLabel(buttonObject.transform, label);
            return buttonObject.GetComponent<Button>();
        }

        /// <summary>
        /// Runs on every refresh, so the transition, color block, sprite state, navigation and
        /// image look follow the current report button. With no reference, only a fixed image color
        /// is set.
        /// </summary>
        private static void CopyReferenceVisual(Button referenceButton, GameObject ownedButton)
        {
            if (ownedButton == null)
            {
                return;
            }
            var own = ownedButton.GetComponent<Button>();
            var image = ownedButton.GetComponent<Image>();
            if (referenceButton == null)
            {
                image.color = new Color(0.38f, 0.73f, 0.95f, 1f);
                return;
            }
            own.transition = referenceButton.transition;
            own.colors = referenceButton.colors;
            own.spriteState = referenceButton.spriteState;
            own.navigation = referenceButton.navigation;
            var sourceImage = referenceButton.GetComponent<Image>();
            if (sourceImage != null)
            {
                image.sprite = sourceImage.sprite;
                image.type = sourceImage.type;
                image.preserveAspect = sourceImage.preserveAspect;
                image.color = sourceImage.color;
            }
        }

        /// <summary>
        /// Reuses the first TextMeshProUGUI among direct children and stretches it to fill the
        /// button. Multi-character labels such as "ID" get size 15, and single characters such as
        /// "@" get 22. raycastTarget is false so clicks reach the button's Image.
        /// </summary>
        private static void AddOrRefreshLabel(Transform parent, string label)
        {
            TextMeshProUGUI text = null;
            for (int i = 0; i < parent.childCount; i++)
            {
                text = parent.GetChild(i).GetComponent<TextMeshProUGUI>();
                if (text != null)
                {
                    break;
                }
            }
            if (text == null)
            {
                var textObject = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
                textObject.transform.SetParent(parent, worldPositionStays: false);
                text = textObject.GetComponent<TextMeshProUGUI>();
            }
            var rect = text.transform as RectTransform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            text.text = label;
            text.fontSize = label.Length > 1 ? 15f : 22f;
            text.alignment = TextAlignmentOptions.Center;
            text.color = Color.white;
            text.raycastTarget = false;
        }

        /// <summary>
        /// Clearing all listeners first keeps repeated refreshes from stacking handlers, so each
        /// click runs the action once, then plays the UI click sound if an SFXManager exists.
        /// </summary>
        private static void BindOwnedListener(Button button, Action action)
        {
            if (button == null)
            {
                return;
            }

            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() =>
            {
                action?.Invoke();
                var sfxManager = MonoSingleton<SFXManager>.I;
                if (sfxManager != null)
                {
                    sfxManager.PlayUIClick();
                }
            });
        }

        private static void MentionCurrentPlayer(
            PlayerItemController row,
            string steamId,
            int observedIndex,
            string expectedPlayerId,
            NetworkTransform expectedTransform)
        {
            NativeIdCardTarget target;
            NativeIdCardResolutionDecision decision;
            if (!NativeIdCardController.TryResolveCurrentRow(
                    "player-row-mention", steamId, observedIndex, expectedPlayerId, row, expectedTransform,
                    false, NativeIdCardCallerKind.OrdinaryUser,
                    out target, out decision, false))
            {
                return;
            }

            var ui = MonoSingleton<UIManager>.I;
            if (ui == null || ui.MessageInput == null)
            {
                return;
            }

            string name = MentionNamePolicy.ToMentionInsertionToken(target.DisplayNameRaw);
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            var panel = NetworkSingleton<PlayerPanelController>.I;
            if (panel != null)
            {
                panel.ButtonClosePanel();
            }
            if (ui.IsMessagePanelHidden)
            {
                ui.ButtonHide();
            }
            if (!ui.IsMessagePanelActivated)
            {
                ui.OsSelectMessageInput();
            }

            // Example: "hi" becomes "hi @name " and "hi " also becomes "hi @name ", because a
            // separator is added only when the text does not already end in a space.
            string token = "@" + name + " ";
            var input = ui.MessageInput;
            if (string.IsNullOrWhiteSpace(input.text))
            {
                input.text = token;
            }
            else
            {
                string separator = input.text.EndsWith(" ", StringComparison.Ordinal) ? string.Empty : " ";
                input.text = input.text + separator + token;
            }
            input.Select();
            input.ActivateInputField();
            input.caretPosition = input.text.Length;
        }

        /// <summary>
        /// Maps by enum member name, not numeric value; any other name falls through to Inactive.
        /// </summary>
        private static PlayerPanelPomoState ReadPomoState(PlayerItemController row)
        {
            string state = row.CurrentPomoState.ToString();
            if (string.Equals(state, "Syncable", StringComparison.Ordinal))
            {
                return PlayerPanelPomoState.Syncable;
            }
            if (string.Equals(state, "Synced", StringComparison.Ordinal))
            {
                return PlayerPanelPomoState.Synced;
            }
            if (string.Equals(state, "SyncedWithMe", StringComparison.Ordinal))
            {
                return PlayerPanelPomoState.SyncedWithMe;
            }
            return PlayerPanelPomoState.Inactive;
        }

        /// <summary>
        /// Order matters: retiring first makes LateUpdate and lookups skip the lane for the rest of
        /// the frame. The lane is then unregistered, its buttons are stripped of listeners, and it
        /// is hidden at once, since Destroy is deferred to the end of the frame.
        /// </summary>
        private static void DestroyOwnedLane(GalsaViaPlayerPanelSurfaceMarker marker)
        {
            if (marker != null)
            {
                marker.IsRetired = true;
                UnregisterOwnedLane(marker);
                RemoveOwnedListeners(marker);
                marker.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(marker.gameObject);
            }
        }

        /// <summary>
        /// Only direct children are visited, which is where EnsureOwnedButton places the lane
        /// buttons.
        /// </summary>
        private static void RemoveOwnedListeners(GalsaViaPlayerPanelSurfaceMarker marker)
        {
            if (marker == null)
            {
                return;
            }
            var lane = marker.transform;
            for (int i = 0; i < lane.childCount; i++)
            {
                var button = lane.GetChild(i).GetComponent<Button>();
                if (button != null)
                {
                    button.onClick.RemoveAllListeners();
                    button.interactable = false;
                }
            }
        }

        /// <summary>
        /// Prefers the laid-out rect size, then the absolute sizeDelta, then the fallback. Example:
        /// rect width 0 before layout with sizeDelta -12 gives 12, and both zero gives the fallback
        /// 36.
        /// </summary>
        private static float Dimension(float rectValue, float sizeDeltaValue, float fallback)
        {
            if (rectValue > 0f)
            {
                return rectValue;
            }
            if (Mathf.Abs(sizeDeltaValue) > 0f)
            {
                return Mathf.Abs(sizeDeltaValue);
            }
            return fallback;
        }
    }

    /// <summary>
    /// Runs after every UpdateServerPanel call and prunes lanes left on pooled rows that were
    /// deactivated.
    /// </summary>
    [HarmonyPatch(typeof(PlayerPanelController), nameof(PlayerPanelController.UpdateServerPanel))]
    internal static class PlayerPanelSurfaceRosterLifecyclePatch
    {
        [HarmonyPostfix]
        private static void Postfix(PlayerPanelController __instance)
        {
            PlayerPanelSurfaceController.PruneInactivePooledRows(__instance);
        }
    }
}
