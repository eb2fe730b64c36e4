namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// How far a row's claimed SteamID64 is proven. Unconfirmed is first, so a default value is
    /// never trusted.
    /// </summary>
    internal enum SteamIdTruthState
    {
        Unconfirmed,
        InvalidClaim,
        LocalSelf,
        TransportVerified,
        TransportMismatch,
        HostAttestedVerified,
        HostAttestedMismatch,
        LobbyCorroborated
    }
}
