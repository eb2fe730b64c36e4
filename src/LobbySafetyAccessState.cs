// The /idsync plan reads the same four access states under the name IdentityResyncAccess.
global using IdentityResyncAccess = GalsaVia.QoLTweaks.LobbySafetyAccessState;

namespace GalsaVia.QoLTweaks
{
    /// <summary>
    /// The local player's Lobby Safety access, from GetLocalAccessState. Denied is first, so a
    /// default value grants nothing.
    /// </summary>
    internal enum LobbySafetyAccessState
    {
        Denied,
        Host,
        HelperReady,
        HelperWaitingForHost
    }
}
