/*
 * Recognizes a Clone Shield chat alert by matching the whole trimmed line against one fixed
 * sentence. It extracts the six-digit victim and suspect suffixes and the match text. The match
 * text is lowercased, with blank text becoming "clone". StableId stays empty because the alert
 * text carries none.
 */
using System.Text.RegularExpressions;

namespace GalsaVia.QoLTweaks.Core
{
    internal readonly struct CloneIncidentNotice
    {
        internal CloneIncidentNotice(string victimSuffix, string suspectSuffix,
            string matchType, string stableId)
        {
            VictimSuffix = victimSuffix;
            SuspectSuffix = suspectSuffix;
            MatchType = matchType;
            StableId = stableId;
        }
        internal string VictimSuffix { get; }
        internal string SuspectSuffix { get; }
        internal string MatchType { get; }
        internal string StableId { get; }
    }
    internal static class CloneIncidentMessagePolicy
    {
        /// <summary>
        /// The match group takes 1 to 80 characters and stops at a period or line break, so a match
        /// type containing a dot does not parse. The anchors require the sentence to fill the
        /// entire trimmed line.
        /// </summary>
        private static readonly Regex AlertPattern = new Regex(
            @"^\[Clone Shield\].*? was potentially cloned by .*?\. Evidence IDs: victim \.\.\.(?<victim>\d{6}); suspect \.\.\.(?<suspect>\d{6}); match (?<match>[^\r\n.]{1,80})\. Be aware of the player list, Steam ID, and profile; verify identity in case this alert is incorrect\.$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        internal static bool TryParseAlert(string text, out CloneIncidentNotice notice)
        {
            notice = default;
            Match match = AlertPattern.Match((text ?? string.Empty).Trim());
            if (!match.Success) return false;
            notice = new CloneIncidentNotice(match.Groups["victim"].Value,
                match.Groups["suspect"].Value, NormalizeMatch(match.Groups["match"].Value),
                string.Empty);
            return true;
        }
        private static string NormalizeMatch(string value)
        {
            string text = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim().ToLowerInvariant();
            return text.Length == 0 ? "clone" : text;
        }
    }
}
