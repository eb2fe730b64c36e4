/*
 * Checks and repairs TextMeshPro-style rich-text drafts. TryValidate first removes every complete
 * "<...>" token and treats any leftover tag start or stray '>' as a cut-off tag. It then walks the
 * tokens with a stack, so tags must close in reverse order and none may be left open. RepairLegacy
 * returns valid input unchanged. Otherwise it rebuilds the text: closing inner tags early,
 * dropping closers that match nothing and appending missing closers. It then validates again and
 * checks that visible text remains, using RichTextStyleBuilder.ToPlainStyleEditorText. If any step
 * fails, it falls back to the text with all markup stripped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// Outcome of a repair. UsedPlainTextFallback marks results where all markup was removed, and
    /// Message explains why.
    /// </summary>
    internal sealed class RichTextRepairResult
    {
        public RichTextRepairResult(
            string value,
            bool changed,
            bool usedPlainTextFallback,
            string message)
        {
            Value = value ?? string.Empty;
            Changed = changed;
            UsedPlainTextFallback = usedPlainTextFallback;
            Message = message ?? string.Empty;
        }

        public string Value { get; }
        public bool Changed { get; }
        public bool UsedPlainTextFallback { get; }
        public string Message { get; }
    }

    internal static class RichTextDraftPolicy
    {
        /// <summary>
        /// Matches one complete tag with no '&lt;' or '&gt;' inside it, so "&lt;a&lt;b&gt;" matches
        /// only "&lt;b&gt;".
        /// </summary>
        private static readonly Regex TokenPattern =
            new Regex("<[^<>]*>", RegexOptions.Compiled);

        /// <summary>
        /// Group 1 is a leading '/', group 2 the tag name, and group 3 a trailing '/'. An optional
        /// "=value" is allowed. For example, "&lt;size=120%&gt;" gives the name "size",
        /// "&lt;/b&gt;" is a closing tag, and "&lt;br/&gt;" is self-closed.
        /// </summary>
        private static readonly Regex NamedTagPattern =
            new Regex("^<\\s*(/)?\\s*([a-zA-Z][a-zA-Z0-9-]*)(?:\\s*=\\s*[^>]*)?\\s*(/)?>$", RegexOptions.Compiled);

        /// <summary>
        /// Shorthand color openers such as &lt;#83E&gt;, &lt;#83EF&gt;, &lt;#8833EE&gt; or
        /// &lt;#8833EEFF&gt;. They count as a "color" tag, so &lt;/color&gt; closes them.
        /// </summary>
        private static readonly Regex ShorthandColorPattern =
            new Regex("^<\\s*#(?:[0-9A-Fa-f]{3}|[0-9A-Fa-f]{4}|[0-9A-Fa-f]{6}|[0-9A-Fa-f]{8})\\s*>$", RegexOptions.Compiled);

        /// <summary>
        /// Matches a '&lt;' followed by optional spaces and then '/', '#' or a letter, running up
        /// to the next angle bracket. After complete tokens are removed, such a match means an
        /// unfinished tag; for example, "hi &lt;b" matches, and so does "a &lt; b".
        /// </summary>
        private static readonly Regex IncompleteTagPattern =
            new Regex("<\\s*(?:/|#|[a-zA-Z])[^<>]*", RegexOptions.Compiled);

        /// <summary>
        /// These tags never need a closer. Names are compared case-insensitively.
        /// </summary>
        private static readonly HashSet<string> StandaloneTags =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "br", "page", "pos", "space", "sprite"
            };

        public static bool TryValidate(string value, out string message)
        {
            string input = value ?? string.Empty;
            string withoutValidTags = TokenPattern.Replace(input, string.Empty);
            // A lone '>' left over after tag removal also counts as a cut-off tag.
            if (IncompleteTagPattern.IsMatch(withoutValidTags) || withoutValidTags.IndexOf('>') >= 0)
            {
                message = "Rich text contains a cut-off tag. Finish or remove the incomplete <...> markup before applying.";
                return false;
            }

            Stack<string> openTags = new Stack<string>();
            foreach (Match match in TokenPattern.Matches(input))
            {
                string token = match.Value;
                if (ShorthandColorPattern.IsMatch(token))
                {
                    openTags.Push("color");
                    continue;
                }

                Match namedMatch = NamedTagPattern.Match(token);
                if (!namedMatch.Success)
                {
                    message = "Rich text contains an unsupported or malformed tag: " + token;
                    return false;
                }

                string name = namedMatch.Groups[2].Value;
                bool closing = namedMatch.Groups[1].Success;
                // A trailing slash or a standalone name makes the tag self-closed. A closing form
                // of one, such as "</br>", is rejected.
                bool selfClosed = namedMatch.Groups[3].Success || StandaloneTags.Contains(name);
                if (selfClosed)
                {
                    if (closing)
                    {
                        message = "Rich text tag " + token + " cannot close a standalone TMP tag.";
                        return false;
                    }

                    continue;
                }

                if (!closing)
                {
                    openTags.Push(name);
                    continue;
                }

                // The closer must match the innermost open tag, compared case-insensitively.
                // "<B>x</b>" passes, but "<b><i>x</b></i>" fails at "</b>" because "i" is on top.
                if (openTags.Count == 0 ||
                    !string.Equals(openTags.Pop(), name, StringComparison.OrdinalIgnoreCase))
                {
                    message = "Rich text tags must close in reverse order (for example <b><size=120%>text</size></b>).";
                    return false;
                }
            }

            if (openTags.Count > 0)
            {
                // Peek reports the innermost tag that is still open.
                message = "Rich text tag <" + openTags.Peek() + "> is missing its closing tag.";
                return false;
            }

            message = string.Empty;
            return true;
        }

        public static RichTextRepairResult RepairLegacy(string value)
        {
            // The input is trimmed before validation, and a valid trimmed input is returned as is.
            string input = (value ?? string.Empty).Trim();
            string validationMessage;
            if (TryValidate(input, out validationMessage))
            {
                return new RichTextRepairResult(input, false, false, string.Empty);
            }

            // A cut-off tag cannot be repaired by rebalancing, so it goes straight to the
            // plain-text fallback.
            string withoutValidTags = TokenPattern.Replace(input, string.Empty);
            if (IncompleteTagPattern.IsMatch(withoutValidTags) || withoutValidTags.IndexOf('>') >= 0)
            {
                return BuildPlainTextFallback(input, "A cut-off legacy tag could not be balanced safely.");
            }

            // The extra 32 characters of capacity leave room for closers added during the repair.
            StringBuilder output = new StringBuilder(input.Length + 32);
            // A list is used instead of a stack because a closer may match an entry below the top,
            // which then has to be removed from the middle.
            List<string> openTags = new List<string>();
            int lastIndex = 0;
            foreach (Match match in TokenPattern.Matches(input))
            {
                // Copies the plain text between the previous token and this one unchanged.
                output.Append(input, lastIndex, match.Index - lastIndex);
                lastIndex = match.Index + match.Length;

                string token = match.Value;
                if (ShorthandColorPattern.IsMatch(token))
                {
                    output.Append(token);
                    openTags.Add("color");
                    continue;
                }

                Match namedMatch = NamedTagPattern.Match(token);
                if (!namedMatch.Success)
                {
                    // A token that is neither a named tag nor a shorthand color, such as "<1>",
                    // cannot be repaired.
                    return BuildPlainTextFallback(input, "An unsupported legacy tag could not be balanced safely.");
                }

                string name = namedMatch.Groups[2].Value;
                bool closing = namedMatch.Groups[1].Success;
                bool selfClosed = namedMatch.Groups[3].Success || StandaloneTags.Contains(name);
                if (selfClosed)
                {
                    // Closing forms of standalone tags are dropped from the output.
                    if (!closing)
                    {
                        output.Append(token);
                    }

                    continue;
                }

                if (!closing)
                {
                    output.Append(token);
                    openTags.Add(name);
                    continue;
                }

                int openIndex = FindOpenTag(openTags, name);
                if (openIndex < 0)
                {
                    // A closer with no matching open tag is dropped.
                    continue;
                }

                // Inner tags are closed before the matched one. For example, "<b><i>x</b>y</i>"
                // becomes "<b><i>x</i></b>y": the "</b>" first emits "</i>", and the later "</i>"
                // is then dropped because nothing matches it.
                for (int index = openTags.Count - 1; index > openIndex; index--)
                {
                    output.Append("</").Append(openTags[index]).Append('>');
                    openTags.RemoveAt(index);
                }

                output.Append("</").Append(name).Append('>');
                openTags.RemoveAt(openIndex);
            }

            output.Append(input, lastIndex, input.Length - lastIndex);
            // Tags still open at the end are closed innermost first, so "<b>x" becomes "<b>x</b>".
            for (int index = openTags.Count - 1; index >= 0; index--)
            {
                output.Append("</").Append(openTags[index]).Append('>');
            }

            string repaired = output.ToString().Trim();
            string repairedMessage;
            // The repaired text must validate and still contain visible text. For example,
            // "<b></i>" repairs to "<b></b>", which has no visible text, so it falls back to an
            // empty plain string.
            if (TryValidate(repaired, out repairedMessage) &&
                !string.IsNullOrWhiteSpace(RichTextStyleBuilder.ToPlainStyleEditorText(repaired)))
            {
                return new RichTextRepairResult(
                    repaired,
                    !string.Equals(repaired, input, StringComparison.Ordinal),
                    false,
                    "Legacy rich text was balanced while preserving its visible text and supported tags.");
            }

            return BuildPlainTextFallback(input, "Legacy markup could not be balanced deterministically.");
        }

        private static int FindOpenTag(List<string> openTags, string name)
        {
            // The search runs from the end, so a closer matches the nearest open tag with the same
            // name.
            for (int index = openTags.Count - 1; index >= 0; index--)
            {
                if (string.Equals(openTags[index], name, StringComparison.OrdinalIgnoreCase))
                {
                    return index;
                }
            }

            return -1;
        }

        private static RichTextRepairResult BuildPlainTextFallback(string input, string reason)
        {
            // Removes complete tags first, then unfinished tag starts, then stray '>' characters,
            // and finally trims whitespace and NUL characters. For example, "hi <b" becomes "hi".
            string plainText = TokenPattern.Replace(input ?? string.Empty, string.Empty);
            plainText = IncompleteTagPattern.Replace(plainText, string.Empty);
            plainText = plainText.Replace(">", string.Empty).Trim().Trim('\0');
            return new RichTextRepairResult(
                plainText,
                !string.Equals(plainText, (input ?? string.Empty).Trim(), StringComparison.Ordinal),
                true,
                reason + " GalsaVia kept the visible plain text instead.");
        }
    }
}
