namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>Who asked to open a native ID card; it never changes what counts as proof.</summary>
    internal enum NativeIdCardCallerKind
    {
        OrdinaryUser,
        AuthenticatedHelper,
        Host
    }

    /// <summary>NativeIdCardResolutionPolicy outcomes, in the order its checks run.</summary>
    internal enum NativeIdCardResolutionState
    {
        InvalidSteamIdentity,
        FreshEvidenceUnavailable,
        FreshSteamIdentityMismatch,
        NativeListsMisaligned,
        ExpectedIndexUnavailable,
        StaleExpectedIndex,
        NativeRowIndexMismatch,
        NativeRowReferenceMismatch,
        NativeRowStaleRefreshable,
        RowSteamIdentityChanged,
        PurrNetIdentityUnavailable,
        ObservedPurrNetIdentityChanged,
        PurrNetIdentityMismatch,
        UnityTransformUnavailable,
        UnityTransformIdentityChanged,
        FinalTupleChanged,
        Ready
    }

    /// <summary>NativeIdCardInvocationGuard outcomes; only Invoked means the card was opened.</summary>
    internal enum NativeIdCardInvocationState
    {
        TupleUnavailableBeforePanelClose,
        TupleChangedAfterPanelClose,
        Invoked
    }
}
