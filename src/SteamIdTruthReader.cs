namespace GalsaVia.QoLTweaks
{
    internal static class SteamIdTruthReader
    {
        // Returns true only when this peer is the server and the PurrNet
        // transport is SteamTransport-backed, so non-Steam transports never
        // reach the SteamTransport-typed helpers. Fails closed on any error.
        internal static bool IsTransportTruthAvailable()
        {
            try
            {
                PurrNet.NetworkManager nm = PurrNet.NetworkManager.main;
                return nm != null && nm.isServer && nm.transport is PurrNet.Steam.SteamTransport;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns 0 when the player has no Steam ID or the lookup throws, so callers treat 0 as
        /// unknown. Check IsTransportTruthAvailable first.
        /// </summary>
        internal static ulong ReadTransportSteamId(PurrNet.PlayerID playerId)
        {
            try { return PurrNet.Steam.PurrSteamUtils.TryGetSteamID(playerId, out ulong steamId) ? steamId : 0UL; }
            catch (System.Exception) { return 0UL; }
        }
    }
}
