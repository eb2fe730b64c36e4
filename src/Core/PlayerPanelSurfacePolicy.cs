/*
 * Decides what to do with the player-panel lane for one row. The caller fills a context with flags
 * about the feature, the row and what changed; Evaluate turns it into a decision naming an action,
 * which parts to rebind and which buttons to show. Neither type keeps state between calls.
 */
namespace GalsaVia.QoLTweaks.Core
{
    internal enum PlayerPanelPomoState
    {
        Inactive,
        Syncable,
        Synced,
        SyncedWithMe
    }

    internal enum PlayerPanelSurfaceAction
    {
        NoOp,
        Keep,
        Remove,
        Build,
        Rebind
    }

    /// <summary>
    /// Snapshot of one row's state; the bools default to false, so an empty context disables the
    /// feature. PomoState is not read by Evaluate.
    /// </summary>
    internal sealed class PlayerPanelSurfaceContext
    {
        internal bool FeatureEnabled { get; set; }
        internal bool IsSelf { get; set; }
        internal bool RowActive { get; set; }
        internal bool SerializedReportButtonPresent { get; set; }
        internal bool SerializedReportButtonParentPresent { get; set; }
        internal bool OwnedLanePresent { get; set; }
        internal bool IdentityChanged { get; set; }
        internal bool PanelChanged { get; set; }
        internal bool AnchorChanged { get; set; }
        internal bool RuntimeHierarchyObserved { get; set; }
        internal PlayerPanelPomoState PomoState { get; set; }
    }

    internal readonly struct PlayerPanelSurfaceDecision
    {
        /// <summary>
        /// Every flag defaults to false, so NoOp, Remove and Keep decisions show no buttons and
        /// rebind nothing.
        /// </summary>
        internal PlayerPanelSurfaceDecision(PlayerPanelSurfaceAction action, bool rebindAnchor = false, bool rebindIdentityAndListeners = false, bool showMentionAction = false, bool showNativeIdAction = false)
        {
            Action = action;
            RebindAnchor = rebindAnchor;
            RebindIdentityAndListeners = rebindIdentityAndListeners;
            ShowMentionAction = showMentionAction;
            ShowNativeIdAction = showNativeIdAction;
        }

        internal PlayerPanelSurfaceAction Action { get; }
        internal bool RebindAnchor { get; }
        internal bool RebindIdentityAndListeners { get; }
        internal bool ShowMentionAction { get; }
        internal bool ShowNativeIdAction { get; }
    }

    internal static class PlayerPanelSurfacePolicy
    {
        /// <summary>
        /// The lane hangs only off the serialized report button. Without the feature, or with a
        /// hierarchy seen only at runtime, any lane is removed. An inactive row is left alone and
        /// an unchanged lane is kept. The local row gets the ID button but no "@" for itself.
        /// </summary>
        internal static PlayerPanelSurfaceDecision Evaluate(PlayerPanelSurfaceContext ctx)
        {
            // A null context does nothing.
            if (ctx == null)
                return new PlayerPanelSurfaceDecision(PlayerPanelSurfaceAction.NoOp);
            // Every missing precondition ends here: an existing lane is removed, otherwise nothing
            // happens.
            if (!ctx.FeatureEnabled || ctx.RuntimeHierarchyObserved
                || !ctx.SerializedReportButtonPresent || !ctx.SerializedReportButtonParentPresent)
                return new PlayerPanelSurfaceDecision(
                    ctx.OwnedLanePresent ? PlayerPanelSurfaceAction.Remove : PlayerPanelSurfaceAction.NoOp);
            if (!ctx.RowActive)
                return new PlayerPanelSurfaceDecision(PlayerPanelSurfaceAction.NoOp);
            bool changed = ctx.IdentityChanged || ctx.PanelChanged || ctx.AnchorChanged;
            // Any one change among identity, panel or anchor is enough to leave an existing lane
            // for rebinding.
            if (ctx.OwnedLanePresent && !changed)
                return new PlayerPanelSurfaceDecision(PlayerPanelSurfaceAction.Keep);
            // A new lane is built with its anchor bound. For an existing lane where only the
            // anchor moved, the result is Rebind with both the anchor and the identity and
            // listeners rebound, and "@" shown unless the row is the local player.
            return new PlayerPanelSurfaceDecision(
                ctx.OwnedLanePresent ? PlayerPanelSurfaceAction.Rebind : PlayerPanelSurfaceAction.Build,
                rebindAnchor: !ctx.OwnedLanePresent || ctx.AnchorChanged,
                rebindIdentityAndListeners: ctx.OwnedLanePresent && changed,
                showMentionAction: !ctx.IsSelf,
                showNativeIdAction: true);
        }
    }
}
