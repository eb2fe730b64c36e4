using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// Matches a typed query against verified current players: _host, _self, 4 or more SteamID
    /// digits, part of a display name (plain or with its style codes) or Steam persona, or a
    /// pattern. It only narrows a list and never selects anyone on its own.
    /// </summary>
    internal static class PlayerLookupPolicy
    {
        private static readonly TimeSpan PatternTimeout = TimeSpan.FromMilliseconds(50);

        /// <summary>
        /// Returns every matching candidate in the given order. The error is set only when
        /// nothing matches; callers decide what several matches mean.
        /// </summary>
        internal static IReadOnlyList<PlayerLookupCandidate> FindMatches(
            string query,
            PlayerLookupCandidate[] candidates,
            out string error)
        {
            error = string.Empty;
            string clean = (query ?? string.Empty).Trim();
            PlayerLookupCandidate[] all = (candidates ?? Array.Empty<PlayerLookupCandidate>())
                .Where(candidate => candidate != null)
                .ToArray();
            if (clean.Length == 0)
            {
                error = "Type part of a name, a Steam name, 4 or more SteamID digits, _host or _self.";
                return Array.Empty<PlayerLookupCandidate>();
            }

            Func<PlayerLookupCandidate, bool> match;
            if (string.Equals(clean, "_self", StringComparison.OrdinalIgnoreCase))
            {
                match = candidate => candidate.IsLocal;
            }
            else if (string.Equals(clean, "_host", StringComparison.OrdinalIgnoreCase))
            {
                match = candidate => (candidate.Role ?? string.Empty).Split('•')
                    .Any(role => role.Trim().StartsWith("HOST", StringComparison.Ordinal));
            }
            else
            {
                Regex pattern = TryBuildPattern(clean);
                bool digits = clean.Length >= 4 && clean.All(char.IsDigit);
                match = candidate =>
                    (digits && (candidate.SteamId ?? string.Empty).IndexOf(clean, StringComparison.Ordinal) >= 0)
                    || Matches(candidate.DisplayNamePlain, clean, pattern)
                    || Matches(candidate.DisplayNameRaw, clean, pattern)
                    || Matches(candidate.SteamPersona, clean, pattern);
            }

            PlayerLookupCandidate[] matches = all.Where(match).ToArray();
            if (matches.Length == 0)
            {
                error = "No verified current player matches '" + clean + "'.";
            }
            return matches;
        }

        private static bool Matches(string value, string query, Regex pattern)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            if (value.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
            try
            {
                return pattern != null && pattern.IsMatch(value);
            }
            catch (RegexMatchTimeoutException)
            {
                return false;
            }
        }

        /// <summary>A query that is not a valid pattern is matched as plain text only.</summary>
        private static Regex TryBuildPattern(string query)
        {
            try
            {
                return new Regex(query, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, PatternTimeout);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }
}
