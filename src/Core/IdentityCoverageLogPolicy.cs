/*
 * Builds the text key for a coverage log state from the lobby id, the coverage flag and the
 * trimmed capture error, or "none" when the error is blank.
 */
using System;
using System.Globalization;

namespace GalsaVia.QoLTweaks.Core
{
    internal static class IdentityCoverageLogPolicy
    {
        internal static string BuildStateKey(
            ulong lobbyId,
            bool coverageComplete,
            string captureError,
            int verifiedPlayerCount,
            int nativeRowCount,
            int activeNativeRowCount,
            int purrNetRowCount,
            int lobbyMemberCount,
            int liveSteamCheckCount,
            int leftStaleCount,
            int ambiguousCount)
        {
            // The row counts are not part of the key. Example: lobby 42, complete, no error gives
            // "42|True|none".
            return lobbyId.ToString(CultureInfo.InvariantCulture)
                + "|" + coverageComplete.ToString()
                + "|" + (string.IsNullOrWhiteSpace(captureError) ? "none" : captureError.Trim());
        }
    }
}
