namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// Where a ban or kick target is, from BanTargetPresencePolicy. Ambiguous is first, so a
    /// default value permits nothing.
    /// </summary>
    internal enum BanTargetPresence
    {
        Ambiguous,
        Connected,
        Reconnected,
        Absent,
        Loading
    }

    /// <summary>What the host does next for a pending kick, from KickFollowUpPolicy.</summary>
    internal enum KickFollowUp
    {
        Wait,
        Unban,
        FailTowardBan,
        Cancelled
    }

    /// <summary>Which path the native ban button takes, from NativeBanRoutePolicy.</summary>
    internal enum NativeBanRoute
    {
        Vanilla,
        HostRoute,
        Refuse
    }
}
