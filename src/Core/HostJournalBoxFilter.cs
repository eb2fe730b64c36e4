namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// The Host journal box's filter toggles. AllActions is first, so the box opens on actions.
    /// </summary>
    internal enum HostJournalBoxFilter
    {
        AllActions,
        Status,
        RefusedOnly
    }
}
