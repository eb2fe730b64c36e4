namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>Whether StableStateLogPolicy.Observe wants a log line now.</summary>
    internal enum StableStateLogDecision
    {
        None,
        Announce,
        Reminder
    }
}
