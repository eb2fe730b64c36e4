namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// Declared in presentation order; the overflow ranking lives in PlayerBadgePolicy.
    /// </summary>
    internal enum PlayerBadgeKind
    {
        Host,
        Helper,
        CompatibleClient,
        ProtectedVictim,
        Suspect,
        Supporter,
        Creator
    }
}
