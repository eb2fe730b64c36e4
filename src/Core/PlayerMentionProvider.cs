using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// Supplies the game's current roster names to @-mentions. Matching itself is
    /// MentionNamePolicy's; this class only reads the names.
    /// </summary>
    internal static class PlayerMentionProvider
    {
        internal static string GetLocalPlayerName()
        {
            try
            {
                return (MonoSingleton<DataManager>.I?.PlayerData?.Name ?? string.Empty).Trim();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Names starting with the query come first, then names containing it; a blank query lists
        /// everyone. "lobby" is offered only to players with Lobby Safety access.
        /// </summary>
        internal static IReadOnlyList<string> FindMentionMatches(string query, int max)
        {
            if (max <= 0)
            {
                return Array.Empty<string>();
            }
            string clean = MentionNamePolicy.ToCanonicalMentionName(query);
            List<string> names = ReadRosterNames();
            if (Plugin.CanUseLobbySafety(out _))
            {
                names.Add("lobby");
            }
            var candidates = names
                .Select(name => new KeyValuePair<string, string>(name, MentionNamePolicy.ToCanonicalMentionName(name)))
                .Where(pair => pair.Value.Length > 0)
                .ToArray();
            var prefix = candidates.Where(pair => pair.Value.StartsWith(clean, StringComparison.OrdinalIgnoreCase));
            var inner = candidates.Where(pair => !pair.Value.StartsWith(clean, StringComparison.OrdinalIgnoreCase)
                && pair.Value.IndexOf(clean, StringComparison.OrdinalIgnoreCase) >= 0);
            return prefix.Concat(inner).Select(pair => pair.Key).Take(max).ToArray();
        }

        /// <summary>The one roster name the query names, or empty when none or several do.</summary>
        internal static string FindBestMentionMatch(string query)
        {
            return MentionNamePolicy.FindUniqueMentionMatch(query, ReadRosterNames());
        }

        internal static string StripRichText(string richText)
        {
            return MentionNamePolicy.ToMentionDisplayLabel(richText);
        }

        /// <summary>
        /// Distinct names of the game's player panel rows. The native names are UTF-16 bytes padded
        /// with NULs. Any failure gives an empty list.
        /// </summary>
        private static List<string> ReadRosterNames()
        {
            var names = new List<string>();
            try
            {
                var infos = NetworkSingleton<PlayerPanelController>.I?.IDInfos;
                if (infos == null)
                {
                    return names;
                }
                foreach (var info in infos)
                {
                    string name = Encoding.Unicode.GetString(info.Name ?? new byte[0]).TrimEnd('\0');
                    if (!string.IsNullOrWhiteSpace(name) && !names.Contains(name, StringComparer.Ordinal))
                    {
                        names.Add(name);
                    }
                }
            }
            catch
            {
                names.Clear();
            }
            return names;
        }
    }
}
