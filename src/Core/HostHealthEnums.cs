/*
 * Names host health issues, the actions answering them and the host console's overall state, as
 * plain enums numbered from zero in declared order.
 */
namespace GalsaVia.QoLTweaks.Core
{
    internal enum HostHealthIssue
    {
        LobbyOwnerInvalid,
        HostMissingFromPlayerList,
        HostPersonaEmpty,
        HostIdentityLost
    }

    internal enum HostHealthAction
    {
        RefreshLobbyMetadata,
        NotifyHostLobbyLost,
        RequestPersonaRefresh
    }

    internal enum HostConsoleOverallState
    {
        Ready,
        Degraded,
        Unavailable
    }
}
