/*
 * Routes a ban request: a non-host always gets Vanilla, and a local host gets HostRoute when the
 * id passes ModerationProtocolPolicy.IsSteamId64, otherwise Refuse.
 */
namespace GalsaVia.QoLTweaks.Core
{
    internal static class NativeBanRoutePolicy
    {
        internal static NativeBanRoute Decide(bool isLocalHost, string steamId)
        {
            if (!isLocalHost)
            {
                return NativeBanRoute.Vanilla;
            }

            if (!ModerationProtocolPolicy.IsSteamId64(steamId))
            {
                return NativeBanRoute.Refuse;
            }

            return NativeBanRoute.HostRoute;
        }
    }
}
