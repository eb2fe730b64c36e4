namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>What one /idsync plan does.</summary>
    internal enum IdentityResyncAction
    {
        Status,
        RefreshLocalSurfaces,
        RepairIncompleteRows,
        PublishHostRequest,
        Denied
    }

    /// <summary>The roster change that IdentityResyncTriggerPolicy.Classify saw.</summary>
    internal enum IdentityResyncTrigger
    {
        None,
        RowInitialized,
        RowDisabledOrDespawned,
        LobbyOrOwnerIdentityChanged,
        PanelReplacement,
        AuthorityMembershipChanged,
        Incomplete
    }
}
