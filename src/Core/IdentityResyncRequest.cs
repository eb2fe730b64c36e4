/*
 * Mutable data holder for a host resync request; its string fields start empty rather than null.
 */
namespace GalsaVia.QoLTweaks.Core
{
    internal sealed class IdentityResyncRequest
    {
        internal int Version;
        internal long Generation;
        internal long IssuedUnixSeconds;
        internal string LobbyFingerprint = string.Empty;
        internal string CapabilityFingerprint = string.Empty;
        internal string Nonce = string.Empty;
    }
}
