namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// Who runs the periodic asset sweep. Unknown is the state before detection has run.
    /// </summary>
    internal enum NativeAssetSweepOwnershipState
    {
        Unknown,
        NativeGame,
        GalsaVia,
        InspectionIncomplete
    }

    internal enum NativeSweepCoordinationDecision
    {
        Skip,
        Defer,
        SatisfiedByVanilla,
        Run
    }
}
