/*
 * Decides whether a native player ID card may be opened for a requested Steam identity, and orders
 * the steps that open it. NativeIdCardResolutionPolicy.Evaluate reads a
 * NativeIdCardResolutionContext of fresh and click-time evidence. It returns one decision whose
 * State names the first failed check, or Ready with the row index. NativeIdCardInvocationGuard
 * then closes the profile panel and opens the card only while a caller-supplied stability check
 * keeps passing. The remaining policies supply a row index when verified evidence is missing,
 * limit how often rescans happen after a miss, and check that the roster lists are aligned.
 */
using System;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>Read-only native-row fallback, used only when verified evidence is unavailable.</summary>
    internal static class NativeIdCardReadOnlyFallbackPolicy
    {
        /// <summary>
        /// Returns true with the clicked index only when verified evidence is unavailable, the
        /// index is non-negative, the requested id is not blank, and both the game-list entry at
        /// that row and the row's own id equal it ordinally. Example: requested "A", index 2, list
        /// "A", row "B" gives false and nativeIndex -1. The id's format is not checked here.
        /// </summary>
        internal static bool TryUseNativeRow(
            bool verifiedEvidenceAvailable,
            string requestedSteamId,
            int clickedRowIndex,
            string gameListSteamIdAtRow,
            string rowOwnSteamId,
            out int nativeIndex)
        {
            nativeIndex = -1;
            if (verifiedEvidenceAvailable
                || clickedRowIndex < 0
                || string.IsNullOrWhiteSpace(requestedSteamId)
                || !string.Equals(gameListSteamIdAtRow, requestedSteamId, StringComparison.Ordinal)
                || !string.Equals(rowOwnSteamId, requestedSteamId, StringComparison.Ordinal))
            {
                return false;
            }

            nativeIndex = clickedRowIndex;
            return true;
        }
    }

    /// <summary>A native identity/list tuple evaluated by one pure policy.</summary>
    internal sealed class NativeIdCardResolutionContext
    {
        /// <summary>
        /// Every field defaults to false, empty or -1, so a field left unset fails its check in
        /// Evaluate; an unset ExpectedIndex of -1, for example, yields ExpectedIndexUnavailable.
        /// </summary>
        internal NativeIdCardCallerKind CallerKind;
        internal bool FreshResolutionSucceeded;
        internal bool CurrentRowReferenceMatches;
        internal bool HasLiveNetworkTransform;
        internal bool NativeListsAligned;
        internal bool ExpectedNetworkTransformMatches;
        internal bool FinalTupleStable;
        internal string RequestedSteamId = string.Empty;
        internal string FreshResolvedSteamId = string.Empty;
        internal string FreshResolvedPlayerId = string.Empty;
        internal string ExpectedPlayerId = string.Empty;
        internal int FreshResolvedIndex = -1;
        internal int ExpectedIndex = -1;
        internal int CurrentRowIndex = -1;
        internal string CurrentRowSteamId = string.Empty;
        internal string CurrentRowListSteamId = string.Empty;
        internal string CurrentRowPlayerId = string.Empty;
    }

    /// <summary>The single decision result inspected before either invocation or panel closure.</summary>
    internal sealed class NativeIdCardResolutionDecision
    {
        /// <summary>
        /// Ready comes with MayOpenNativeCard true and a non-negative PlayerIndex; every rejection
        /// carries false and -1.
        /// </summary>
        internal NativeIdCardResolutionState State;
        internal bool MayOpenNativeCard;
        internal int PlayerIndex = -1;
        internal string Reason = string.Empty;
    }

    /// <summary>
    /// Pure authority that grants a native-card invocation only when fresh and existing click-local
    /// evidence still names one exact Steam/PurrNet/Unity/native-row identity.
    /// </summary>
    internal static class NativeIdCardResolutionPolicy
    {
        /// <summary>
        /// Checks run in a fixed order and the first failure returns, so State names one cause even
        /// when several things disagree; reordering them changes which state such input reports.
        /// Passing all of them proves that the requested, fresh and row Steam ids agree, that the
        /// expected, row and fresh indexes agree, and that the three PurrNet ids agree.
        /// </summary>
        internal static NativeIdCardResolutionDecision Evaluate(NativeIdCardResolutionContext context)
        {
            // A null context is caught here before any field is read.
            if (context == null || !ModerationProtocolPolicy.IsSteamId64(context.RequestedSteamId))
            {
                return Reject(NativeIdCardResolutionState.InvalidSteamIdentity, "the request does not contain one valid SteamID64");
            }

            // The caller kind does not change what counts as proof.
            _ = context.CallerKind;

            if (!context.FreshResolutionSucceeded)
            {
                return Reject(NativeIdCardResolutionState.FreshEvidenceUnavailable, "fresh current identity evidence is unavailable");
            }
            if (!string.Equals(context.FreshResolvedSteamId, context.RequestedSteamId, StringComparison.Ordinal))
            {
                return Reject(NativeIdCardResolutionState.FreshSteamIdentityMismatch, "fresh evidence resolved a different Steam identity");
            }
            if (!context.NativeListsAligned)
            {
                return Reject(NativeIdCardResolutionState.NativeListsMisaligned, "the current native roster lists are not aligned");
            }
            // Tested before the stale check so that a missing index is reported as unavailable,
            // even when FreshResolvedIndex is also -1 and the two would compare equal.
            if (context.ExpectedIndex < 0)
            {
                return Reject(NativeIdCardResolutionState.ExpectedIndexUnavailable, "the clicked surface has no current native roster index");
            }
            if (context.ExpectedIndex != context.FreshResolvedIndex)
            {
                return Reject(NativeIdCardResolutionState.StaleExpectedIndex, "the clicked surface index is stale");
            }
            if (context.CurrentRowIndex != context.FreshResolvedIndex)
            {
                return Reject(NativeIdCardResolutionState.NativeRowIndexMismatch, "the current player-row index disagrees with fresh evidence");
            }
            if (!context.CurrentRowReferenceMatches)
            {
                return Reject(NativeIdCardResolutionState.NativeRowReferenceMismatch, "the current native row object no longer matches the clicked surface");
            }
            if (!string.Equals(context.CurrentRowSteamId, context.RequestedSteamId, StringComparison.Ordinal))
            {
                // When the list still names the requested identity, the row has only
                // not been re-stamped yet: a refreshable miss, not a conflict.
                if (string.Equals(context.CurrentRowListSteamId, context.RequestedSteamId, StringComparison.Ordinal))
                {
                    return Reject(NativeIdCardResolutionState.NativeRowStaleRefreshable, "the native row has not been re-stamped since the roster changed");
                }
                return Reject(NativeIdCardResolutionState.RowSteamIdentityChanged, "the native row now belongs to another Steam identity");
            }
            // All three PurrNet ids must be non-blank before comparison; otherwise two empty ids
            // would compare equal and pass.
            if (string.IsNullOrWhiteSpace(context.ExpectedPlayerId) || string.IsNullOrWhiteSpace(context.CurrentRowPlayerId) || string.IsNullOrWhiteSpace(context.FreshResolvedPlayerId))
            {
                return Reject(NativeIdCardResolutionState.PurrNetIdentityUnavailable, "the current PurrNet player identity is unavailable");
            }
            // This comparison and the next chain expected to current row to fresh, so all three
            // PurrNet ids are equal afterwards.
            if (!string.Equals(context.ExpectedPlayerId, context.CurrentRowPlayerId, StringComparison.Ordinal))
            {
                return Reject(NativeIdCardResolutionState.ObservedPurrNetIdentityChanged, "the clicked surface now points at another PurrNet identity");
            }
            if (!string.Equals(context.CurrentRowPlayerId, context.FreshResolvedPlayerId, StringComparison.Ordinal))
            {
                return Reject(NativeIdCardResolutionState.PurrNetIdentityMismatch, "the current PurrNet player identity changed");
            }
            if (!context.HasLiveNetworkTransform)
            {
                return Reject(NativeIdCardResolutionState.UnityTransformUnavailable, "the current Unity/PurrNet transform is unavailable");
            }
            if (!context.ExpectedNetworkTransformMatches)
            {
                return Reject(NativeIdCardResolutionState.UnityTransformIdentityChanged, "the clicked surface now points at another Unity/PurrNet transform");
            }
            if (!context.FinalTupleStable)
            {
                return Reject(NativeIdCardResolutionState.FinalTupleChanged, "the native identity tuple changed before invocation");
            }

            // FreshResolvedIndex equals ExpectedIndex and CurrentRowIndex here and is at least 0,
            // so any of them names the same row.
            return new NativeIdCardResolutionDecision
            {
                State = NativeIdCardResolutionState.Ready,
                PlayerIndex = context.FreshResolvedIndex,
                MayOpenNativeCard = true,
                Reason = "exact current Steam/PurrNet/Unity/native-row agreement",
            };
        }

        private static NativeIdCardResolutionDecision Reject(NativeIdCardResolutionState state, string reason)
        {
            return new NativeIdCardResolutionDecision
            {
                State = state,
                PlayerIndex = -1,
                MayOpenNativeCard = false,
                Reason = reason,
            };
        }
    }

    /// <summary>Orders the native profile-panel close immediately around its dependent invocation.</summary>
    internal static class NativeIdCardInvocationGuard
    {
        /// <summary>
        /// Checks stability, closes the panel, checks again, then opens the card, so the card opens
        /// only if the tuple survived the close. A null delegate returns
        /// TupleUnavailableBeforePanelClose without calling anything. If the second check fails,
        /// the panel stays closed and the card is not opened; the two failure states tell these
        /// cases apart.
        /// </summary>
        internal static NativeIdCardInvocationState Invoke(
            Func<bool> isTupleStable,
            Action closePanel,
            Action openNativeCard)
        {
            if (isTupleStable == null || closePanel == null || openNativeCard == null || !isTupleStable())
            {
                return NativeIdCardInvocationState.TupleUnavailableBeforePanelClose;
            }
            closePanel();
            if (!isTupleStable())
            {
                return NativeIdCardInvocationState.TupleChangedAfterPanelClose;
            }
            openNativeCard();
            return NativeIdCardInvocationState.Invoked;
        }
    }

    /// <summary>Rescans only after the miss cooldown has elapsed, or when the clock went backwards.</summary>
    internal static class NativeLookupCooldownPolicy
    {
        internal const float MissCooldownSeconds = 5f;

        /// <summary>
        /// A negative lastMissAt means no miss is recorded, so scanning is allowed. With a cooldown
        /// of 5 and a miss at 10: now 14 gives 4 and no scan, now 15 scans, and now 8 is before the
        /// miss and scans at once. The cooldown comes from the argument; MissCooldownSeconds is not
        /// read here.
        /// </summary>
        internal static bool ShouldScan(float lastMissAt, float now, float cooldownSeconds)
        {
            return lastMissAt < 0f || now < lastMissAt || now - lastMissAt >= cooldownSeconds;
        }
    }

    /// <summary>Pure alignment contract for the deliberately private native roster lists.</summary>
    internal static class NativeRosterShapePolicy
    {
        internal static bool HasAlignedActivePrefix(
            int steamIdCount,
            int playerIdCount,
            int transformCount,
            int idInfoCount,
            int pooledRowCount)
        {
            // The Steam, player, transform and ID-info counts must be equal and non-negative,
            // while the pooled rows need only cover them. Example: 4,4,4,4,6 passes; 4,4,3,4,6 and
            // 4,4,4,4,3 fail.
            return steamIdCount >= 0
                && playerIdCount == steamIdCount
                && transformCount == steamIdCount
                && idInfoCount == steamIdCount
                && pooledRowCount >= steamIdCount;
        }
    }
}
