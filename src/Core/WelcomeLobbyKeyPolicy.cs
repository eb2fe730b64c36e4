/*
 * Builds the key that identifies one visit to a lobby as "steam:<id>|scene:<n>",
 * "code:<code>|scene:<n>", "visible|scene:<n>" or an empty string. It also compares two keys by
 * their scene part alone, and masks the identifier for logging.
 */
using System;
using System.Globalization;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// Stable, deliberately non-identifying scope for one player's visit to one visible lobby.
    /// Real Steam IDs and public lobby codes stay in memory only; the log redacts lobby identity.
    /// Scene instance identity distinguishes separate hosted visits using the same code.
    /// </summary>
    internal static class WelcomeLobbyKeyPolicy
    {
        private const string ScenePrefix = "|scene:";

        internal static string Build(ulong steamLobbyId, int sceneInstanceId, string lobbyCode, bool hasVisibleLobby)
        {
            return Build(steamLobbyId, sceneInstanceId, lobbyCode, () => hasVisibleLobby);
        }

        /// <summary>
        /// A Steam lobby id of zero, or a blank code, falls through to the next form. The
        /// visibility callback runs only when neither an id nor a code is present. Empty means
        /// there is no visit to key.
        /// </summary>
        internal static string Build(ulong steamLobbyId, int sceneInstanceId, string lobbyCode, Func<bool> hasVisibleLobby)
        {
            var visit = ScenePrefix + sceneInstanceId.ToString(CultureInfo.InvariantCulture);
            if (steamLobbyId != 0UL)
            {
                return "steam:" + steamLobbyId.ToString(CultureInfo.InvariantCulture) + visit;
            }
            if (!string.IsNullOrWhiteSpace(lobbyCode))
            {
                return "code:" + lobbyCode.Trim() + visit;
            }
            return hasVisibleLobby() ? "visible" + visit : string.Empty;
        }

        /// <summary>
        /// Two keys with the same scene instance count as one visit even if one uses a Steam id and
        /// the other a code. A key without a scene part is compared whole. Null or empty never
        /// matches.
        /// </summary>
        internal static bool IsSameVisit(string first, string second)
        {
            return !string.IsNullOrEmpty(first)
                && !string.IsNullOrEmpty(second)
                && string.Equals(VisitPart(first), VisitPart(second), StringComparison.Ordinal);
        }

        private static string VisitPart(string key)
        {
            var scene = key.IndexOf(ScenePrefix, StringComparison.Ordinal);
            return scene < 0 ? key : key.Substring(scene);
        }

        internal static string Redact(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return "[none]";
            }
            var separator = key.IndexOf(':');
            var scene = key.IndexOf(ScenePrefix, StringComparison.Ordinal);
            // Keys without an identifier are logged as is. In "visible|scene:42" the only ':' lies
            // inside the scene part, so that key is returned unchanged.
            if (separator < 0 || scene < 0 || separator > scene)
            {
                return key;
            }

            var identifier = key.Substring(separator + 1, scene - separator - 1);
            // "steam:12345678|scene:42" becomes "steam:[redacted:5678]|scene:42". An identifier of
            // four characters or fewer is hidden completely.
            var redacted = identifier.Length <= 4
                ? "[redacted]"
                : "[redacted:" + identifier.Substring(identifier.Length - 4) + "]";
            return key.Substring(0, separator + 1) + redacted + key.Substring(scene);
        }
    }
}
