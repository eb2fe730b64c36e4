using System.Collections.Generic;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// Resolves the chat sender only when its player id matches exactly one row. Duplicate ids are
    /// ambiguous and must not guess which visible player said the text.
    /// </summary>
    internal static class AuthoritativeChatSenderPolicy
    {
        /// <summary>Standalone lobby mention; a preceding letter, digit, underscore or '@' disqualifies it.</summary>
        public static bool ContainsLobbyPingToken(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return false;
            }

            // Only matches whose first group equals "lobby", ignoring case, are considered.
            foreach (System.Text.RegularExpressions.Match match in MentionNamePolicy.MentionReferenceRegex.Matches(message))
            {
                if (!string.Equals(match.Groups[1].Value, "lobby", System.StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A mention at the very start has no preceding character and always counts.
                if (match.Index == 0)
                {
                    return true;
                }

                // Every match is checked, so a later standalone mention still counts after an
                // earlier disqualified one.
                char previous = message[match.Index - 1];
                if (!char.IsLetterOrDigit(previous) && previous != '_' && previous != '@')
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true only for exactly one equal entry. A null or empty list, no match, or a
        /// second match all give false with index -1.
        /// </summary>
        public static bool TryResolveUniqueIndex<T>(T senderPlayerId, IReadOnlyList<T> playerIds, out int index)
        {
            index = -1;
            if (playerIds == null || playerIds.Count == 0)
            {
                return false;
            }

            EqualityComparer<T> comparer = EqualityComparer<T>.Default;
            for (int i = 0; i < playerIds.Count; i++)
            {
                if (!comparer.Equals(senderPlayerId, playerIds[i]))
                {
                    continue;
                }

                if (index >= 0)
                {
                    index = -1; // uniqueness is a safety requirement, not a preference
                    return false;
                }

                index = i;
            }

            return index >= 0;
        }
    }
}
