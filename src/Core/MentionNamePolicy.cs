/*
 * Turns cosmetic lobby display names into comparable mention names, and resolves a typed mention
 * against a list of names. Each step builds on the previous one: ToMentionDisplayLabel strips
 * markup tags, ToMentionDisplayName also drops trailing bracket or parenthesis groups,
 * ToCanonicalMentionName applies compatibility normalization and strips edge decoration, and
 * ToMentionInsertionToken takes the first word of that result. FindUniqueMentionMatch and
 * IsLocalMentionMatch compare canonical forms case-insensitively. The class has no mutable state,
 * only static compiled regexes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// Converts cosmetic lobby display names into stable mention names.
    /// Trailing status groups are not part of the name.
    /// Rich-text markup and boundary decoration are never valid identity.
    /// </summary>
    internal static class MentionNamePolicy
    {
        private const string StatusGroupPattern = @"(?:\[[^\[\]]+\]|\([^\(\)]+\))";

        /// <summary>
        /// Removes any '&lt;' … '&gt;' span with at least one character inside, so
        /// "&lt;color=red&gt;Ann&lt;/color&gt;" becomes "Ann".
        /// </summary>
        private static readonly Regex RichTextTagRegex = new Regex(
            "<[^>]+>",
            RegexOptions.Compiled);

        /// <summary>
        /// Matches one or more non-nested [..] or (..) groups at the very end, with optional
        /// whitespace between them, so "Ann [AFK] (2)" is cut back to "Ann".
        /// </summary>
        private static readonly Regex TrailingStatusGroups = new Regex(
            @"(?:\s*(?:\[[^\[\]]+\]|\([^\(\)]+\)))+\s*$",
            RegexOptions.Compiled);

        private static readonly Regex RepeatedWhitespace = new Regex(
            @"\s+",
            RegexOptions.Compiled);

        // First readable word of a name.
        private static readonly Regex MentionSafeWord = new Regex(
            @"[\p{L}\p{Nd}_][\p{L}\p{Nd}\p{M}_.'-]*",
            RegexOptions.Compiled);

        /// <summary>
        /// Any run of non-whitespace, used only when no letter, digit or underscore is present.
        /// </summary>
        private static readonly Regex MentionSafeFallback = new Regex(
            @"\S+",
            RegexOptions.Compiled);

        public static readonly Regex MentionReferenceRegex = new Regex(
            @"@([^\s<]+)((?:\s*(?:\[[^\[\]]+\]|\([^\(\)]+\)))*)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static string ToMentionDisplayName(string value)
        {
            string readable = ToMentionDisplayLabel(value);
            if (string.IsNullOrWhiteSpace(readable))
                return string.Empty;

            // Tags are removed before this step, so "<b>Ann</b> [AFK]" becomes "Ann [AFK]" and
            // then "Ann". A name made only of groups, such as "[AFK]", keeps its trimmed label.
            string withoutStatusGroups = TrailingStatusGroups
                .Replace(readable, string.Empty)
                .Trim();

            // Never reduce a legitimate name to an empty string.
            return string.IsNullOrWhiteSpace(withoutStatusGroups)
                ? readable.Trim()
                : withoutStatusGroups;
        }

        /// <summary>
        /// Readable display text including any trailing status groups.
        /// </summary>
        public static string ToMentionDisplayLabel(string value)
        {
            // A null input is treated as empty, so every conversion in this class returns an empty
            // string for null.
            string source = value ?? string.Empty;

            string noRichText = RichTextTagRegex.Replace(source, string.Empty);
            // Whitespace is trimmed first and edge NUL characters second. Spaces exposed by
            // removing a NUL remain, and later steps trim them.
            return noRichText.Trim().Trim('\0');
        }

        public static string ToCanonicalMentionName(string value)
        {
            string displayName = ToMentionDisplayName(value);
            if (string.IsNullOrWhiteSpace(displayName))
                return string.Empty;

            // Normalize compatibility forms, then remove only
            // leading/trailing formatting, mark, separator, punctuation, and
            // symbol characters. Underscores remain.
            string compatibility = displayName.Normalize(NormalizationForm.FormKC);
            // After NFKC, compatibility forms such as fullwidth "Ａｎｎ" read as "Ann". Each
            // whitespace run then becomes one space.
            string collapsed = RepeatedWhitespace.Replace(compatibility, " ").Trim();
            int start = 0;
            int end = collapsed.Length - 1;

            // Two indices walk inward from both ends past decoration characters, so "~*Ann*~"
            // keeps only "Ann".
            while (start <= end && IsHarmlessBoundaryDecoration(collapsed[start]))
                start++;

            while (end >= start && IsHarmlessBoundaryDecoration(collapsed[end]))
                end--;

            // When every character is decoration, for example "★★", the collapsed text is returned
            // as it is, so such names still have a non-empty canonical form.
            if (start > end)
                return collapsed;

            return collapsed
                .Substring(start, end - start + 1)
                .Trim();
        }

        /// <summary>
        /// Extracts the first run of letters, digits, combining marks, and common
        /// in-name separators; falls back to the first non-space run.
        /// </summary>
        public static string ToMentionInsertionToken(string value)
        {
            // Working from the canonical name means tags, status groups and edge decoration are
            // already gone. "Ann-Marie Smith" yields "Ann-Marie", because dots, apostrophes and
            // hyphens may continue a word.
            string displayName = ToCanonicalMentionName(value);
            if (string.IsNullOrWhiteSpace(displayName))
                return string.Empty;

            Match word = MentionSafeWord.Match(displayName);
            if (word.Success)
                return word.Value;

            // Reached only when the name has no letter, digit or underscore anywhere, as with
            // "★★", which is then returned whole.
            Match fallback = MentionSafeFallback.Match(displayName);
            return fallback.Success
                ? fallback.Value
                : string.Empty;
        }

        /// <summary>Empty means missing or ambiguous.</summary>
        public static string FindUniqueMentionMatch(string query, IEnumerable<string> candidates)
        {
            // The query goes through the same canonicalization as the candidates, so markup or
            // status groups typed into it do not prevent a match.
            string cleanQuery = ToCanonicalMentionName(query);
            if (string.IsNullOrWhiteSpace(cleanQuery) || candidates == null)
                return string.Empty;

            // Candidates with an empty canonical form, including null entries, are dropped.
            // Duplicate entries stay and make their tier ambiguous.
            MentionCandidate[] canonicalCandidates = candidates
                .Select(value => new MentionCandidate(
                    value,
                    ToCanonicalMentionName(value)))
                .Where(candidate => !string.IsNullOrWhiteSpace(candidate.CanonicalName))
                .ToArray();

            bool hadMatches;
            // The tiers run from strictest to loosest, and the first tier with any hit decides.
            // With candidates "Ann" and "Anna", the query "Ann" exactly matches "Ann". The query
            // "An" matches both by prefix, which is ambiguous, so the result is empty. The query
            // "nna" matches "Anna" by substring.
            string exact = FindUniqueTier(
                canonicalCandidates,
                candidate => string.Equals(
                    candidate.CanonicalName,
                    cleanQuery,
                    StringComparison.OrdinalIgnoreCase),
                out hadMatches);

            // An ambiguous exact tier returns empty here rather than falling through to the looser
            // prefix tier.
            if (hadMatches)
                return exact;

            string prefix = FindUniqueTier(
                canonicalCandidates,
                candidate => candidate.CanonicalName.StartsWith(
                    cleanQuery,
                    StringComparison.OrdinalIgnoreCase),
                out hadMatches);

            if (hadMatches)
                return prefix;

            // The substring tier is last, so its result is returned whether or not anything
            // matched.
            return FindUniqueTier(
                canonicalCandidates,
                candidate => candidate.CanonicalName.IndexOf(
                    cleanQuery,
                    StringComparison.OrdinalIgnoreCase) >= 0,
                out hadMatches);
        }

        /// <summary>
        /// Conservative identity match for deciding whether to show a notice.
        /// </summary>
        public static bool IsLocalMentionMatch(
            string matchedName,
            string localName,
            string token)
        {
            // Both names are fully canonicalized and compared case-insensitively, so "<b>Ann</b>
            // [AFK]" matches "ann". The result is false if either side canonicalizes to empty.
            string matched = ToCanonicalMentionName(matchedName);
            string local = ToCanonicalMentionName(localName);
            if (string.IsNullOrWhiteSpace(local) || string.IsNullOrWhiteSpace(matched))
                return false;

            return string.Equals(matched, local, StringComparison.OrdinalIgnoreCase);
        }

        private static string FindUniqueTier(
            IEnumerable<MentionCandidate> candidates,
            Func<MentionCandidate, bool> predicate,
            out bool hadMatches)
        {
            // Taking two matches is enough to tell none, one and several apart without scanning
            // every candidate.
            MentionCandidate[] matches = candidates
                .Where(predicate)
                .Take(2)
                .ToArray();

            // The flag is also true for an ambiguous tier. That is what stops the caller from
            // trying a looser tier.
            hadMatches = matches.Length > 0;
            if (matches.Length != 1)
                return string.Empty;

            // Keep the native display name.
            return matches[0].OriginalName;
        }

        /// <summary>
        /// Whitespace and every surrogate half count as decoration, so any character outside the
        /// Basic Multilingual Plane that sits at an edge is removed, whether it is an emoji or a
        /// letter. Letters, numbers and connector punctuation such as '_' fall to the default
        /// branch and are kept.
        /// </summary>
        private static bool IsHarmlessBoundaryDecoration(char value)
        {
            if (char.IsWhiteSpace(value) || char.IsSurrogate(value))
                return true;

            switch (CharUnicodeInfo.GetUnicodeCategory(value))
            {
                case UnicodeCategory.NonSpacingMark:
                case UnicodeCategory.SpacingCombiningMark:
                case UnicodeCategory.EnclosingMark:
                case UnicodeCategory.Control:
                case UnicodeCategory.Format:
                case UnicodeCategory.DashPunctuation:
                case UnicodeCategory.OpenPunctuation:
                case UnicodeCategory.ClosePunctuation:
                case UnicodeCategory.InitialQuotePunctuation:
                case UnicodeCategory.FinalQuotePunctuation:
                case UnicodeCategory.OtherPunctuation:
                case UnicodeCategory.MathSymbol:
                case UnicodeCategory.CurrencySymbol:
                case UnicodeCategory.ModifierSymbol:
                case UnicodeCategory.OtherSymbol:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Pairs the name as supplied with its canonical form, so matching uses the canonical form
        /// while the caller receives the original. Null values become empty.
        /// </summary>
        private sealed class MentionCandidate
        {
            public MentionCandidate(string originalName, string canonicalName)
            {
                OriginalName = originalName ?? string.Empty;
                CanonicalName = canonicalName ?? string.Empty;
            }

            public string OriginalName { get; }
            public string CanonicalName { get; }
        }
    }
}
