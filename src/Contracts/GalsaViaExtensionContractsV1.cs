using System;

namespace GalsaVia.QoLTweaks.Contracts
{
    /// <summary>
    /// The identity members shared by the identity snapshot and the badge request.
    /// </summary>
    public interface IGalsaViaIdentityTruthV1
    {
        ulong SteamId { get; }
        ulong PurrNetId { get; }
        long LobbyEpoch { get; }
        long EvidenceGeneration { get; }
    }

    /// <summary>
    /// Answers a badge query. The response must echo the request's epoch, generation and nonce.
    /// </summary>
    public interface IGalsaViaBadgeContributionV1
    {
        GalsaViaBadgeContributionResponseV1 GetBadgeContribution(GalsaViaBadgeContributionRequestV1 request);
    }

    public interface IGalsaViaDiagnosticsProviderV1
    {
        GalsaViaDiagnosticsSnapshotV1 GetSnapshot(long nowUtcTicks);
    }

    /// <summary>
    /// Optional second interface on a diagnostics provider that lets the overlay be toggled.
    /// </summary>
    public interface IGalsaViaDiagnosticsControlV2
    {
        bool TrySetOverlayVisible(bool visible);
    }

    public interface IGalsaViaHostCapabilityProviderV1
    {
        GalsaViaHostCapabilitySnapshotV1 GetSnapshot(GalsaViaHostCapabilityRequestV1 request);

        GalsaViaHostCapabilityReceiptV1 TryExecute(GalsaViaHostCapabilityActionV1 action, GalsaViaHostCapabilityRequestV1 request);
    }

    /// <summary>
    /// Looks up a loaded plugin by guid, so the registry can check an owner's assembly and version.
    /// </summary>
    internal interface IGalsaViaLoadedExtensionCatalogV1
    {
        bool TryGetLoaded(string pluginGuid, out GalsaViaLoadedExtensionV1 extension);
    }

    /// <summary>
    /// Values 0..2 are the public payload range. Unavailable goes with Freshness Unavailable and
    /// zero timestamps.
    /// </summary>
    public enum GalsaViaDiagnosticsOverlayStateV1
    {
        Unavailable = 0,
        Hidden = 1,
        Visible = 2
    }

    public enum GalsaViaDiagnosticsFreshnessV1
    {
        Unavailable = 0,
        Fresh = 1,
        Stale = 2
    }

    /// <summary>
    /// Unknown (the default) is refused by the registry.
    /// </summary>
    public enum GalsaViaHostCapabilityStateV1
    {
        Unknown = 0,
        Ready = 1,
        Degraded = 2,
        Unavailable = 3
    }

    /// <summary>
    /// Each action has the value of its bit in GalsaViaHostCapabilityActionMaskV1.
    /// </summary>
    public enum GalsaViaHostCapabilityActionV1
    {
        RefreshSnapshot = 1,
        ResetMovement = 2,
        AuditNativeModeration = 4
    }

    [Flags]
    public enum GalsaViaHostCapabilityActionMaskV1
    {
        RefreshSnapshot = 1,
        ResetMovement = 2,
        AuditNativeModeration = 4
    }
}
