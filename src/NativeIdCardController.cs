/*
 * Opens the game's ID card for a roster player only when fresh identity evidence and the panel's
 * parallel roster lists agree. TryOpen calls TryResolveCurrentRow, which builds a context from the
 * evidence, the row, body, transform and ID info at the resolved index, and the caller's expected
 * row and transform, and then lets NativeIdCardResolutionPolicy decide. A stale-but-refreshable
 * result triggers a single panel refresh and one retry. A success yields a NativeIdCardTarget
 * snapshot, which IsFinalTupleStable checks again around the panel close before the photo is
 * captured. Each outcome is logged on one sanitized line that records only whether a Steam ID was
 * present.
 */
namespace GalsaVia.QoLTweaks;

using System;
using System.Text;
using GalsaVia.QoLTweaks.Core;

/// <summary>
/// Snapshot of one resolved roster entry; its references and copied ID info are compared against
/// the live panel again just before opening. PlayerIndex -1 means unset.
/// </summary>
internal sealed class NativeIdCardTarget
{
    internal PlayerPanelController? Panel;
    internal PlayerItemController? Row;
    internal PurrNet.NetworkTransform? NetworkTransform;
    internal PlayerController? PlayerController;
    internal PlayerIDInfo PlayerInfo;
    internal string SteamId = string.Empty;
    internal string PlayerId = string.Empty;
    internal string DisplayNameRaw = string.Empty;
    internal int PlayerIndex = -1;
}

/// <summary>
/// Opens the native ID card for a roster player only after the exact native identity tuple is confirmed.
/// </summary>
internal static class NativeIdCardController
{
    // Native cards can arrive a moment late; visible copy avoids naming or exposing anyone else.
    private const string NativeIdCardUnconfirmedToast =
        "ID card not opened: GalsaVia can't confirm this player's Steam ID yet. Try again in a moment, or ask the host or a Helper.";
    private const float UnconfirmedChatGapSeconds = 30f;
    /// <summary>
    /// Starts one gap in the past so the first unconfirmed attempt posts to chat at once; after a
    /// post at 12 s, an attempt at 30 s (18 s later) shows only the toast, and one at 42 s posts
    /// again.
    /// </summary>
    private static float _lastUnconfirmedChatAt = -UnconfirmedChatGapSeconds;
    /// <summary>
    /// Reads the row's private Steam ID through reflection; if the field lookup yields null, every
    /// row Steam ID reads as empty and the checks that need it fail.
    /// </summary>
    private static readonly System.Reflection.FieldInfo? PlayerSteamIdField =
        HarmonyLib.AccessTools.Field(typeof(PlayerItemController), "_playerSteamId");

    internal static bool TryOpen(string source, string requestedSteamId, int observedIndex,
        string expectedPlayerId, PlayerItemController expectedRow,
        PurrNet.NetworkTransform expectedTransform, bool requireObservedIndex,
        NativeIdCardCallerKind callerKind = NativeIdCardCallerKind.OrdinaryUser)
    {
        // This path allows the read-only native fallback; any failure other than missing fresh
        // evidence shows nothing to the user here and is only logged by the resolver.
        if (!TryResolveCurrentRow(source, requestedSteamId, observedIndex, expectedPlayerId,
                expectedRow, expectedTransform, requireObservedIndex, callerKind,
                out var target, out var resolutionDecision, true))
        {
            // The chat notification is throttled; inside the quiet window only the toast is shown.
            if (resolutionDecision?.State == NativeIdCardResolutionState.FreshEvidenceUnavailable)
            {
                var now = UnityEngine.Time.unscaledTime;
                if (now - _lastUnconfirmedChatAt >= UnconfirmedChatGapSeconds)
                {
                    _lastUnconfirmedChatAt = now;
                    Plugin.AddLocalNotificationWithToast(NativeIdCardUnconfirmedToast);
                }
                else
                {
                    // Inside the quiet window: still show the one-off per-open signal.
                    Plugin.Instance?.ShowToast(NativeIdCardUnconfirmedToast);
                }
            }
            return false;
        }
        // Checked after resolution, so a missing photo controller is logged with the unconfirmed
        // state and the panel is left open.
        var temporaryPhoto = MonoSingleton<TemporaryPhoto>.I;
        if (temporaryPhoto == null)
        {
            LogOutcome(source, NativeIdCardResolutionState.FreshEvidenceUnavailable, observedIndex, requestedSteamId,
                "the native ID-card controller is unavailable");
            return false;
        }
        var panel = NetworkSingleton<PlayerPanelController>.I;
        var expectedIndex = target.PlayerIndex;
        // The guard receives the stability check, the panel close and the open as separate steps;
        // any state other than Invoked is logged as a tuple change, worded by whether it came
        // before or after the close.
        var outcome = NativeIdCardInvocationGuard.Invoke(
            () => IsFinalTupleStable(target),
            () => panel?.ButtonClosePanel(),
            () => TryOpenExactPlayerCard(temporaryPhoto, target));
        if (outcome != NativeIdCardInvocationState.Invoked)
        {
            LogOutcome(source, NativeIdCardResolutionState.FinalTupleChanged, observedIndex, requestedSteamId,
                outcome == NativeIdCardInvocationState.TupleChangedAfterPanelClose
                    ? "the exact native identity tuple changed during panel close"
                    : "the exact native identity tuple changed before panel close");
            return false;
        }
        // Logs the index captured before the guard ran, not the caller's observed index.
        LogOutcome(source, NativeIdCardResolutionState.Ready, expectedIndex, requestedSteamId,
            "native exact-controller ID card opened");
        return true;
    }

    /// <summary>
    /// Returns true only when a target was built; at most one refresh and retry happens per call.
    /// </summary>
    internal static bool TryResolveCurrentRow(string source, string requestedSteamId, int observedIndex,
        string expectedPlayerId, PlayerItemController expectedRow, PurrNet.NetworkTransform expectedTransform,
        bool requireObservedIndex, NativeIdCardCallerKind callerKind, out NativeIdCardTarget target,
        out NativeIdCardResolutionDecision? decision, bool allowReadOnlyNativeFallback = false)
    {
        if (TryResolveCurrentRowOnce(source, requestedSteamId, observedIndex, expectedPlayerId, expectedRow,
                expectedTransform, requireObservedIndex, callerKind, out target, out decision, allowReadOnlyNativeFallback)
            || decision?.State != NativeIdCardResolutionState.NativeRowStaleRefreshable)
        {
            // Reached on success or on any failure that isn't stale-refreshable; in the failure
            // case target is null, so this returns false.
            return target != null;
        }

        // Only a stale native/network row may ask the game to refresh its row renderer. Every
        // gate is re-run after the refresh.
        var panel = NetworkSingleton<PlayerPanelController>.I;
        try
        {
            // A null panel or any exception from the refresh ends the call with false and a logged
            // reason, so no retry runs.
            panel.UpdateServerPanel();
        }
        catch (Exception exception)
        {
            LogOutcome(source, NativeIdCardResolutionState.RowSteamIdentityChanged, observedIndex, requestedSteamId,
                "the native player-row refresh failed: " + exception.GetType().Name);
            return false;
        }
        return TryResolveCurrentRowOnce(source, requestedSteamId, observedIndex, expectedPlayerId, expectedRow,
            expectedTransform, requireObservedIndex, callerKind, out target, out decision, allowReadOnlyNativeFallback);
    }

    private static bool TryResolveCurrentRowOnce(string source, string requestedSteamId, int observedIndex,
        string expectedPlayerId, PlayerItemController expectedRow, PurrNet.NetworkTransform expectedTransform,
        bool requireObservedIndex, NativeIdCardCallerKind callerKind, out NativeIdCardTarget target,
        out NativeIdCardResolutionDecision? decision, bool allowReadOnlyNativeFallback)
    {
        // Assigned first so every early false return leaves target null, which the caller relies
        // on.
        target = null!;
        var panel = NetworkSingleton<PlayerPanelController>.I;
        var freshResolved = PlayerIdentityEvidenceController.TryResolveConfirmed(
            requestedSteamId, out var freshEvidence, out var freshReason);
        var nativeListsAligned = AreNativeListsAligned(panel);
        // The expected row's current position, or -1 if the panel, its list or the row is missing.
        var currentIndex = panel?.PlayerItemControllers?.IndexOf(expectedRow) ?? -1;
        // With requireObservedIndex the caller's observed index and player ID are the
        // expectations; otherwise the row's current index and player ID are used, so those checks
        // match themselves.
        var expectedIndex = requireObservedIndex ? observedIndex : currentIndex;
        // Per-index values are read only when the lists are aligned and the index is in range,
        // otherwise they stay null or empty.
        var currentRow = nativeListsAligned && currentIndex >= 0 && currentIndex < panel!.PlayerItemControllers.Count
            ? panel.PlayerItemControllers[currentIndex] : null;
        var rowSteamId = currentRow == null ? string.Empty : PlayerSteamIdField?.GetValue(currentRow) as string ?? string.Empty;
        var rowListSteamId = currentRow == null || currentIndex >= panel!.PlayerSteamIDs.Count
            ? string.Empty : panel.PlayerSteamIDs[currentIndex] ?? string.Empty;
        var rowPlayerId = nativeListsAligned && currentIndex >= 0 && currentIndex < panel!.PlayerIDs.Count
            ? PurrNetPlayerIdPolicy.Format((ulong)panel.PlayerIDs[currentIndex].id) : string.Empty;
        var expectedPlayerIdentity = requireObservedIndex ? expectedPlayerId ?? string.Empty : rowPlayerId;
        var nativeRowIndex = -1;
        // The fallback is tried only when the caller allows it; the policy compares the row's two
        // Steam ID sources with the requested one and reports the row index to use.
        var nativeRowPlayerMatches = allowReadOnlyNativeFallback
            && NativeIdCardReadOnlyFallbackPolicy.TryUseNativeRow(
                freshResolved, requestedSteamId, currentRow == null ? -1 : currentIndex, rowListSteamId,
                rowSteamId, out nativeRowIndex);
        var resolved = freshResolved || nativeRowPlayerMatches;
        // Fresh evidence wins; the fallback uses the requested Steam ID and the row's player ID
        // and index; with neither, the values are empty and the index is -1.
        var resolvedSteamId = freshResolved ? freshEvidence.SteamId : nativeRowPlayerMatches ? requestedSteamId ?? string.Empty : string.Empty;
        var freshResolvedPlayerId = freshResolved ? freshEvidence.NetworkPlayerId : nativeRowPlayerMatches ? rowPlayerId : string.Empty;
        var resolvedIndex = freshResolved ? freshEvidence.RosterIndex
            : nativeRowPlayerMatches ? nativeRowIndex : -1;
        // Transform, body and ID info are all read at the resolved index, which may differ from
        // the expected row's current index.
        var networkTransform = nativeListsAligned && resolvedIndex >= 0 && resolvedIndex < panel!.PlayerTransforms.Count
            ? panel.PlayerTransforms[resolvedIndex] : null;
        var playerController = nativeListsAligned && resolvedIndex >= 0 && resolvedIndex < panel!.PlayerControllers.Count
            ? panel.PlayerControllers[resolvedIndex] : null;
        var bodyNetworkTransform = playerController == null ? null : playerController.GetComponent<PurrNet.NetworkTransform>();
        var playerInfo = nativeListsAligned && resolvedIndex >= 0 && resolvedIndex < panel!.IDInfos.Count
            ? panel.IDInfos[resolvedIndex] : default;
        var context = new NativeIdCardResolutionContext
        {
            CallerKind = callerKind,
            RequestedSteamId = requestedSteamId ?? string.Empty,
            FreshResolutionSucceeded = resolved,
            FreshResolvedSteamId = resolvedSteamId,
            FreshResolvedPlayerId = freshResolvedPlayerId,
            ExpectedPlayerId = expectedPlayerIdentity,
            FreshResolvedIndex = resolvedIndex,
            ExpectedIndex = expectedIndex,
            CurrentRowIndex = currentIndex,
            CurrentRowReferenceMatches = currentRow != null && expectedRow != null && ReferenceEquals(currentRow, expectedRow),
            CurrentRowSteamId = rowSteamId,
            CurrentRowListSteamId = rowListSteamId,
            CurrentRowPlayerId = rowPlayerId,
            HasLiveNetworkTransform = networkTransform != null,
            NativeListsAligned = nativeListsAligned,
            ExpectedNetworkTransformMatches = !requireObservedIndex
                || (expectedTransform != null && ReferenceEquals(networkTransform, expectedTransform)),
            FinalTupleStable = resolved && playerController != null
                && IsCurrentTupleStable(panel!, resolvedIndex, requestedSteamId, freshResolvedPlayerId, expectedRow, networkTransform!, playerController, playerInfo)
                && bodyNetworkTransform != null && ReferenceEquals(bodyNetworkTransform, networkTransform)
        };
        // A stale-refreshable result is not logged here because the caller refreshes and retries,
        // and the retry logs its own outcome; an empty policy reason falls back to the evidence
        // reason.
        decision = NativeIdCardResolutionPolicy.Evaluate(context);
        if (!decision.MayOpenNativeCard)
        {
            var reason = string.IsNullOrWhiteSpace(decision.Reason) ? freshReason : decision.Reason;
            if (decision.State != NativeIdCardResolutionState.NativeRowStaleRefreshable)
            {
                LogOutcome(source, decision.State, observedIndex, requestedSteamId, reason);
            }
            return false;
        }

        // PlayerInfo is deep-copied so later changes to the live byte arrays show up as a mismatch
        // in IsFinalTupleStable; without fresh evidence the name is decoded from the info bytes as
        // UTF-16.
        target = new NativeIdCardTarget
        {
            Panel = panel,
            Row = currentRow,
            NetworkTransform = networkTransform!,
            PlayerController = playerController,
            PlayerInfo = SnapshotPlayerIdInfo(playerInfo),
            SteamId = resolvedSteamId,
            PlayerId = freshResolvedPlayerId,
            DisplayNameRaw = freshResolved ? freshEvidence.DisplayNameRaw
                : Encoding.Unicode.GetString(playerInfo.Name ?? new byte[0]),
            PlayerIndex = decision.PlayerIndex
        };
        return true;
    }

    /// <summary>
    /// All six lists must exist and the shape policy must accept their counts; the controller list
    /// may be longer than the Steam ID list but never shorter.
    /// </summary>
    private static bool AreNativeListsAligned(PlayerPanelController? panel)
    {
        if (panel == null || panel.PlayerSteamIDs == null || panel.PlayerIDs == null
            || panel.PlayerTransforms == null || panel.PlayerControllers == null
            || panel.IDInfos == null || panel.PlayerItemControllers == null)
        {
            return false;
        }
        // A foreign moderator extension may append unrelated rows beyond the populated active
        // prefix. They do not rewrite this native row's Steam/PlayerID/body/photo prefix.
        return NativeRosterShapePolicy.HasAlignedActivePrefix(
                panel.PlayerSteamIDs.Count, panel.PlayerIDs.Count, panel.PlayerTransforms.Count,
                panel.IDInfos.Count, panel.PlayerItemControllers.Count)
            && !(panel.PlayerControllers.Count < panel.PlayerSteamIDs.Count);
    }

    /// <summary>
    /// True only if every value at the index still matches: same body and row references, the
    /// body's own transform equal to the list transform, equal ID info bytes, and ordinal-equal
    /// Steam IDs in the list and the row field, plus an equal formatted player ID.
    /// </summary>
    private static bool IsCurrentTupleStable(PlayerPanelController panel, int index, string steamId,
        string playerId, PlayerItemController? row, PurrNet.NetworkTransform networkTransform,
        PlayerController playerController, PlayerIDInfo playerInfo)
    {
        if (!AreNativeListsAligned(panel) || index < 0 || index >= panel.PlayerSteamIDs.Count) return false;
        var currentBody = panel.PlayerControllers[index];
        var currentBodyTransform = currentBody == null ? null : currentBody.GetComponent<PurrNet.NetworkTransform>();
        return playerController != null && ReferenceEquals(panel.PlayerControllers[index], playerController)
            && currentBodyTransform != null && ReferenceEquals(currentBodyTransform, networkTransform)
            && PlayerIdInfoMatches(panel.IDInfos[index], playerInfo)
            && string.Equals(panel.PlayerSteamIDs[index], steamId, StringComparison.Ordinal)
            && string.Equals(PurrNetPlayerIdPolicy.Format((ulong)panel.PlayerIDs[index].id), playerId, StringComparison.Ordinal)
            && panel.PlayerTransforms[index] != null && ReferenceEquals(panel.PlayerTransforms[index], networkTransform)
            && panel.PlayerItemControllers[index] != null
            && ReferenceEquals(panel.PlayerItemControllers[index], row)
            && string.Equals(PlayerSteamIdField?.GetValue(panel.PlayerItemControllers[index]) as string, steamId,
                StringComparison.Ordinal);
    }

    private static bool IsFinalTupleStable(NativeIdCardTarget target)
    {
        if (target == null) return false;
        var panel = NetworkSingleton<PlayerPanelController>.I;
        // Also requires the panel singleton to be the same instance that resolution used, so a
        // rebuilt panel counts as a change.
        return panel != null && ReferenceEquals(panel, target.Panel)
            && IsCurrentTupleStable(panel, target.PlayerIndex, target.SteamId, target.PlayerId,
                target.Row, target.NetworkTransform, target.PlayerController, target.PlayerInfo);
    }

    private static void TryOpenExactPlayerCard(TemporaryPhoto temporaryPhoto, NativeIdCardTarget target)
    {
        temporaryPhoto.CapturePhoto(target.PlayerController);
    }

    /// <summary>
    /// Copies every byte array so the snapshot can't be changed through the live panel's arrays.
    /// </summary>
    private static PlayerIDInfo SnapshotPlayerIdInfo(PlayerIDInfo source) => new PlayerIDInfo
    {
        Name = CloneBytes(source.Name),
        DateOfBirth = CloneBytes(source.DateOfBirth),
        HoroscopeSign = CloneBytes(source.HoroscopeSign),
        Location = CloneBytes(source.Location),
        AreaOfStudy = CloneBytes(source.AreaOfStudy),
        FavoriteQuote = CloneBytes(source.FavoriteQuote),
        IDCardColorIndex = source.IDCardColorIndex,
        IsGold = source.IsGold
    };

    private static bool PlayerIdInfoMatches(PlayerIDInfo current, PlayerIDInfo expected) =>
        ByteArraysEqual(current.Name, expected.Name)
        && ByteArraysEqual(current.DateOfBirth, expected.DateOfBirth)
        && ByteArraysEqual(current.HoroscopeSign, expected.HoroscopeSign)
        && ByteArraysEqual(current.Location, expected.Location)
        && ByteArraysEqual(current.AreaOfStudy, expected.AreaOfStudy)
        && ByteArraysEqual(current.FavoriteQuote, expected.FavoriteQuote)
        && current.IDCardColorIndex == expected.IDCardColorIndex
        && current.IsGold == expected.IsGold;

    /// <summary>
    /// Null stays null so ByteArraysEqual can still match it against another null.
    /// </summary>
    private static byte[] CloneBytes(byte[] source) => source == null ? null! : (byte[])source.Clone();

    /// <summary>
    /// Two nulls or the same array count as equal; a single null or a length difference does not.
    /// </summary>
    private static bool ByteArraysEqual(byte[] left, byte[] right)
    {
        if (ReferenceEquals(left, right)) return true;
        if (left == null || right == null || left.Length != right.Length) return false;
        for (var index = 0; index < left.Length; index++)
        {
            if (left[index] != right[index]) return false;
        }
        return true;
    }

    private static void LogOutcome(string source, NativeIdCardResolutionState state, int index, string steamId,
        string detail)
    {
        // Line breaks are removed from the source, which is capped at 32 characters; in the detail
        // they become spaces, and past 160 characters it is cut to 159 plus an ellipsis so the
        // message stays on one line.
        var normalizedSource = string.IsNullOrWhiteSpace(source) ? "unknown" : source.Replace("\r", string.Empty).Replace("\n", string.Empty);
        if (normalizedSource.Length > 32) normalizedSource = normalizedSource.Substring(0, 32);
        var normalizedDetail = string.IsNullOrWhiteSpace(detail) ? "none" : detail.Replace("\r", " ").Replace("\n", " ");
        if (normalizedDetail.Length > 160) normalizedDetail = normalizedDetail.Substring(0, 159) + "…";
        var message = "[GalsaViaNativeId] source=" + normalizedSource + "; outcome=" + state + "; index=" + index
            + "; steamIdPresent=" + (!string.IsNullOrWhiteSpace(steamId)) + "; detail=" + normalizedDetail + ".";
        // Only a successful open logs at info level; every other state is logged as a warning.
        if (state == NativeIdCardResolutionState.Ready)
        {
            Plugin.Log?.LogInfo(message);
        }
        else
        {
            Plugin.Log?.LogWarning(message);
        }
    }
}
