using System;

namespace GalsaVia.QoLTweaks.Core
{
    // Pure policy: only a remote owner's state is consumed; one's own echoed snapshot and
    // missing ids are ignored.
    internal static class HostVisibilityReceiverPolicy
    {
        public static bool ShouldConsumeRemoteOwnerState(string ownerSteamId, string localSteamId)
        {
            // A blank id on either side rejects the state, so an unknown local id cannot make
            // every owner look remote.
            if (string.IsNullOrWhiteSpace(ownerSteamId) || string.IsNullOrWhiteSpace(localSteamId))
                return false;
            return !string.Equals(ownerSteamId, localSteamId, StringComparison.Ordinal);
        }
    }
}
