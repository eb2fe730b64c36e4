namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>A host journal row is an action (ban, kick, mute...) or a status transition.</summary>
    internal enum HostJournalRowKind
    {
        Action,
        Status
    }
}
