/*
 * Builds the single delegate list for the current lobby owner from up to three stored lists. A
 * stored list contributes only when its recorded owner matches the current owner exactly. The
 * merged set is de-duplicated, the owner is removed from it, and parsing and serializing are left
 * to LobbyPingAuthorizationPolicy.
 */
using System;
using System.Collections.Generic;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// v0.4.7 unified-helper migration. Merges delegates from the published lobby-ping and earlier
    /// moderation keys into one canonical helper key without changing host ownership or the v1
    /// delegate payload format used by downstream protected mods.
    /// </summary>
    internal static class UnifiedHelperPolicy
    {
        internal static string MergeForOwner(
            string ownerSteamId,
            string canonicalDelegates,
            string canonicalOwnerSteamId,
            string legacyLobbyDelegates,
            string legacyLobbyOwnerSteamId,
            string legacyModerationDelegates,
            string legacyModerationOwnerSteamId)
        {
            // An owner that isn't a non-zero unsigned 64-bit number gets an empty result, whatever
            // the stored lists hold.
            if (!IsSteamId(ownerSteamId))
            {
                return string.Empty;
            }

            var merged = new HashSet<string>(StringComparer.Ordinal);
            AddScoped(merged, ownerSteamId, canonicalDelegates, canonicalOwnerSteamId);
            AddScoped(merged, ownerSteamId, legacyLobbyDelegates, legacyLobbyOwnerSteamId);
            AddScoped(merged, ownerSteamId, legacyModerationDelegates, legacyModerationOwnerSteamId);
            // The owner is never their own delegate, even if a stored list names them.
            merged.Remove(ownerSteamId);
            return LobbyPingAuthorizationPolicy.SerializeDelegates(merged);
        }

        private static void AddScoped(HashSet<string> target, string ownerSteamId, string values, string scopedOwnerSteamId)
        {
            // Lists recorded under another owner are skipped whole, so delegates from a previous
            // host never carry over.
            if (!string.Equals(ownerSteamId, scopedOwnerSteamId, StringComparison.Ordinal))
            {
                return;
            }
            foreach (var steamId in LobbyPingAuthorizationPolicy.ParseDelegates(values))
            {
                target.Add(steamId);
            }
        }

        /// <summary>
        /// Parsed with the current culture's default integer rules; "0" and non-numeric text are
        /// rejected.
        /// </summary>
        private static bool IsSteamId(string value)
        {
            return ulong.TryParse(value, out var steamId) && steamId != 0UL;
        }
    }
}
