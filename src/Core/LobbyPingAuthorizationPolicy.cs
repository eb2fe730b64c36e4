/*
 * Decides whether a Steam ID is authorized. The lobby owner always is, and a listed delegate is
 * too, but only when the delegate list was saved under the current owner. Delegates persist as a
 * comma-separated string that ParseDelegates normalizes, and SerializeDelegates writes back
 * through the same normalization.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalsaVia.QoLTweaks.Core
{
    internal static class LobbyPingAuthorizationPolicy
    {
        /// <summary>
        /// Keeps trimmed entries that parse as a non-zero ulong, then removes duplicates and sorts
        /// by text. For example, " 9, 10,0,x,9" gives ["10","9"], because ordinal order puts "10"
        /// first.
        /// </summary>
        public static string[] ParseDelegates(string persisted)
        {
            return (persisted ?? string.Empty)
                .Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(value => value.Trim())
                .Where(value => ulong.TryParse(value, out ulong parsed) && parsed != 0)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(value => value, StringComparer.Ordinal)
                .ToArray();
        }

        public static string SerializeDelegates(IEnumerable<string> values)
        {
            return string.Join(
                ",",
                ParseDelegates(string.Join(",", values ?? Array.Empty<string>())));
        }

        public static bool IsAuthorized(
            string senderSteamId,
            string ownerSteamId,
            string persistedDelegates,
            string persistedDelegateOwnerSteamId,
            bool hasLobby)
        {
            // A non-numeric or zero sender is refused before any list lookup, even when it equals
            // ownerSteamId.
            if (!hasLobby ||
                !ulong.TryParse(senderSteamId, out ulong sender) ||
                sender == 0)
            {
                return false;
            }
            // IDs are compared as exact strings, so "0123" does not match "123". A list saved
            // under a different owner grants nothing.
            return string.Equals(senderSteamId, ownerSteamId, StringComparison.Ordinal) ||
                   (string.Equals(
                        ownerSteamId,
                        persistedDelegateOwnerSteamId,
                        StringComparison.Ordinal) &&
                    ParseDelegates(persistedDelegates).Contains(
                        senderSteamId,
                        StringComparer.Ordinal));
        }
    }
}
