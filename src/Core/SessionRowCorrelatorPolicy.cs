using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace GalsaVia.QoLTweaks.Core
{
    internal static class SessionRowCorrelatorPolicy
    {
        /// <summary>
        /// An opaque tag for one sender row in one session: the first 16 hex digits of a SHA-256
        /// over the session scope and the row's Steam, PurrNet and native-row identity. The same
        /// row in another session scope gives another tag.
        /// </summary>
        internal static bool TryCreate(string sessionScope, string steamId, string networkPlayerId, int nativeRowIndex, out string correlator)
        {
            correlator = string.Empty;
            if (string.IsNullOrWhiteSpace(sessionScope)
                || !ModerationProtocolPolicy.IsSteamId64(steamId)
                || string.IsNullOrWhiteSpace(networkPlayerId)
                || nativeRowIndex < 0)
            {
                return false;
            }

            string input = sessionScope + "|" + steamId + "|" + networkPlayerId + "|" +
                           nativeRowIndex.ToString(CultureInfo.InvariantCulture);
            byte[] hash;
            using (SHA256 sha = SHA256.Create())
            {
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(input));
            }
            var builder = new StringBuilder(16);
            for (int index = 0; index < 8; index++)
            {
                builder.Append(hash[index].ToString("x2", CultureInfo.InvariantCulture));
            }
            correlator = builder.ToString();
            return true;
        }
    }
}
