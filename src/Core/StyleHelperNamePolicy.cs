/*
 * Recovers a player's editable base name and suffix settings from the display name currently
 * shown, checked against the saved settings. The visible name may end with generated suffixes,
 * possibly repeated: a spoon counter in a 70FFBD colour wrapper and a bracketed status in the
 * saved accent colour. DetectCurrentState peels these off with the regex helpers and repairs the
 * remaining rich text through RichTextDraftPolicy.RepairLegacy. It falls back to the saved base
 * when nothing visible remains and notes each disagreement in a drift summary. The two
 * ForDetectCurrent methods are lighter plain and styled variants that strip only exact known
 * suffix strings.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace GalsaVia.QoLTweaks.Core
{
    internal static class StyleHelperNamePolicy
    {
        /// <summary>
        /// Strips exact known suffixes, then reduces the name to plain editor text. The stale saved
        /// name, also reduced to plain text, is used only if no visible characters remain.
        /// </summary>
        public static string ToPlainBaseNameForDetectCurrent(
            string liveDisplayName,
            string staleSavedBaseName,
            string knownStatusSuffix = "",
            string knownSpoonSuffix = "")
        {
            string live = StripKnownSuffixesPreservingRichText(liveDisplayName, knownStatusSuffix, knownSpoonSuffix);
            string plain = RichTextStyleBuilder.ToPlainStyleEditorText(live);
            if (!string.IsNullOrWhiteSpace(plain))
            {
                return plain.Trim();
            }

            string stale = RichTextStyleBuilder.ToPlainStyleEditorText(staleSavedBaseName);
            return stale.Trim();
        }

        /// <summary>
        /// Like the plain variant, but keeps rich-text tags and repairs legacy markup. Visibility
        /// is still judged on the plain text, so a name made only of tags falls back to the saved
        /// name.
        /// </summary>
        public static string ToStyledBaseNameForDetectCurrent(
            string liveDisplayName,
            string staleSavedBaseName,
            string knownStatusSuffix = "",
            string knownSpoonSuffix = "")
        {
            string live = StripKnownSuffixesPreservingRichText(liveDisplayName, knownStatusSuffix, knownSpoonSuffix);
            live = RichTextDraftPolicy.RepairLegacy(live).Value;
            if (!string.IsNullOrWhiteSpace(RichTextStyleBuilder.ToPlainStyleEditorText(live)))
            {
                return live;
            }

            return RichTextDraftPolicy.RepairLegacy(staleSavedBaseName).Value;
        }

        // Reconcile the visible label with the saved style state rather than trusting either
        // unconditionally. Repeated exact known masks are removed, then the saved base is used if
        // the live remainder is empty.
        public static DetectedDisplayNameState DetectCurrentState(
            string liveDisplayName,
            string savedBaseName,
            string savedStatusMessage,
            string savedStatusColor,
            string savedStatusBrackets,
            bool savedSpoonsEnabled,
            int savedSpoonCount,
            string savedSpoonLabel,
            string knownStatusSuffix,
            string knownSpoonSuffix)
        {
            string live = (liveDisplayName ?? string.Empty).Trim();
            string saved = (savedBaseName ?? string.Empty).Trim();
            string savedStatusHex = NormalizeHex(savedStatusColor, "FFD45D");
            string savedSpoonText = NormalizeSpoonLabel(savedSpoonLabel);

            bool hasLiveName = !string.IsNullOrWhiteSpace(live);
            // With no visible name, the spoon and status parses below are skipped and the saved
            // base stands in as the remainder.
            string remainder = hasLiveName ? live : saved;

            // Recognise the rendered spoons and status suffixes on the visible label.
            bool livePairHasSpoons = false;
            int liveSpoonCount = ClampSpoonCount(savedSpoonCount);
            string liveSpoonLabel = savedSpoonText;
            // Spoons are tried first, so only a spoon wrapper at the very end is recognised. E.g.
            // "Name <#FFD45D>(away)</color> <#70FFBD>[3/5sp]</color>" loses the spoons here and
            // the status next, leaving "Name".
            if (hasLiveName && TryRemoveTrailingSpoons(ref remainder, out int parsedCount, out string parsedLabel))
            {
                livePairHasSpoons = true;
                liveSpoonCount = parsedCount;
                liveSpoonLabel = parsedLabel;
            }

            bool liveHasStatus = false;
            string liveStatus = string.Empty;
            string liveStatusHex = savedStatusHex;
            if (hasLiveName && TryRemoveTrailingStatus(ref remainder, saved, savedStatusMessage, savedStatusHex, savedStatusBrackets, out string parsedStatusMessage, out string parsedStatusColor))
            {
                liveHasStatus = true;
                liveStatus = parsedStatusMessage;
                liveStatusHex = parsedStatusColor;
            }

            // Repair older repeated masks (e.g. two identical orphan status wrappers)
            // without broadening to arbitrary colour spans, which remain legitimate custom names.
            string previous;
            // The loop ends only on a pass that changes nothing, so any stack of exact known
            // suffixes and matching wrappers is removed; the values parsed on these passes are
            // discarded.
            do
            {
                previous = remainder;
                remainder = StripKnownSuffixesPreservingRichText(remainder, knownStatusSuffix, knownSpoonSuffix);
                TryRemoveTrailingSpoons(ref remainder, out _, out _);
                TryRemoveTrailingStatus(ref remainder, saved, savedStatusMessage, savedStatusHex, savedStatusBrackets, out _, out _);
            }
            while (!string.Equals(previous, remainder, StringComparison.Ordinal));

            RichTextRepairResult repair = RichTextDraftPolicy.RepairLegacy(remainder);
            string recoveredBase = repair.Value;
            // If the repaired remainder has no visible text, the saved base and its repair result
            // replace it, so RepairedLegacyMarkup and the drift note then describe the saved name.
            if (string.IsNullOrWhiteSpace(RichTextStyleBuilder.ToPlainStyleEditorText(recoveredBase)))
            {
                RichTextRepairResult savedRepair = RichTextDraftPolicy.RepairLegacy(saved);
                recoveredBase = savedRepair.Value;
                repair = savedRepair;
            }

            var drift = new List<string>();
            if (hasLiveName && !string.Equals(recoveredBase, saved, StringComparison.Ordinal))
            {
                drift.Add("live base differed from saved state");
            }

            // With a live name, the status comes only from the label. A saved status that is no
            // longer shown becomes empty and is reported as drift.
            string recoveredStatus = hasLiveName
                ? liveHasStatus ? liveStatus : string.Empty
                : (savedStatusMessage ?? string.Empty).Trim();
            string recoveredStatusHex = hasLiveName && liveHasStatus ? liveStatusHex : savedStatusHex;
            if (hasLiveName &&
                !string.Equals(recoveredStatus, (savedStatusMessage ?? string.Empty).Trim(), StringComparison.Ordinal))
            {
                drift.Add("live status differed from saved state");
            }

            bool recoveredSpoons = hasLiveName ? livePairHasSpoons : savedSpoonsEnabled;
            int recoveredSpoonCount = livePairHasSpoons ? liveSpoonCount : ClampSpoonCount(savedSpoonCount);
            string recoveredSpoonLabel = livePairHasSpoons ? liveSpoonLabel : savedSpoonText;
            // Count and label are compared only when spoons end up enabled, so a changed count on
            // disabled spoons is not drift.
            if (hasLiveName &&
                (recoveredSpoons != savedSpoonsEnabled ||
                 (recoveredSpoons && (recoveredSpoonCount != ClampSpoonCount(savedSpoonCount) ||
                                      !string.Equals(recoveredSpoonLabel, savedSpoonText, StringComparison.Ordinal)))))
            {
                drift.Add("live Spoons differed from saved state");
            }

            // Repair notes are added even without a live name, because the saved base may itself
            // have needed repair.
            if (repair.Changed)
            {
                drift.Add(repair.UsedPlainTextFallback
                    ? "legacy rich text fell back to visible text"
                    : "legacy rich text was balanced");
            }

            return new DetectedDisplayNameState
            {
                BaseName = recoveredBase,
                StatusMessage = recoveredStatus,
                StatusColor = recoveredStatusHex,
                SpoonsEnabled = recoveredSpoons,
                SpoonCount = recoveredSpoonCount,
                SpoonLabel = recoveredSpoonLabel,
                RepairedLegacyMarkup = repair.Changed,
                UsedPlainTextFallback = repair.UsedPlainTextFallback,
                DriftSummary = drift.Count == 0
                    ? "Live and saved style state agree."
                    : "Reconciled: " + string.Join("; ", drift) + "."
            };
        }

        /// <summary>
        /// Captures the last whitespace-preceded opening colour tag, in &lt;#hex&gt; or
        /// &lt;color=#hex&gt; form with 3 or 6 digits, up to a &lt;/color&gt; at the very end. E.g.
        /// "Name &lt;#70FFBD&gt;[3/5sp]&lt;/color&gt;" gives base "Name", short "70FFBD" and text
        /// "[3/5sp]". A wrapper with no whitespace before it does not match.
        /// </summary>
        private static readonly Regex TrailingColorWrapperPattern = new Regex(
            @"^(?<base>.*)\s(?:<\s*#(?<short>[0-9A-Fa-f]{3}|[0-9A-Fa-f]{6})\s*>|<\s*color\s*=\s*#?(?<long>[0-9A-Fa-f]{3}|[0-9A-Fa-f]{6})\s*>)(?<text>.*)</\s*color\s*>\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

        // Only the plain-decimal Spoons form is recognised.
        private static readonly Regex SpoonTextPattern = new Regex(
            @"^\[(?<count>[0-5])/5(?<label>[A-Za-z0-9_-]{1,12})\]$",
            RegexOptions.Compiled);

        // Strips only exact known suffix masks and preserves any other rich-text wrapper such as
        // colorful names.
        internal static string StripKnownSuffixesPreservingRichText(string displayName, string knownStatusSuffix, string knownSpoonSuffix)
        {
            string resolved = (displayName ?? string.Empty).Trim();
            string previous;
            // Repeats until a pass removes nothing, so "Name X X" with known suffix X becomes
            // "Name". Each pass tries the spoon mask before the status mask.
            do
            {
                previous = resolved;
                resolved = RemoveExactTrailingSuffix(resolved, knownSpoonSuffix);
                resolved = RemoveExactTrailingSuffix(resolved, knownStatusSuffix);
            }
            while (!string.Equals(previous, resolved, StringComparison.Ordinal));

            return resolved.Trim();
        }

        /// <summary>
        /// The suffix counts only when a space separates it from the rest; a blank suffix leaves
        /// the value unchanged. E.g. "Ann (afk)" minus "(afk)" gives "Ann", but "Ann(afk)" is kept.
        /// </summary>
        private static string RemoveExactTrailingSuffix(string value, string suffix)
        {
            string clean = (suffix ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(clean))
            {
                return value;
            }

            string marker = " " + clean;
            if (!value.EndsWith(marker, StringComparison.Ordinal))
            {
                return value;
            }

            return value.Substring(0, value.Length - marker.Length).TrimEnd();
        }

        /// <summary>
        /// value changes only on success. The wrapper colour is compared as written, so only the
        /// six-digit 70FFBD form (in any case) matches, not a three-digit tag.
        /// </summary>
        private static bool TryRemoveTrailingSpoons(ref string value, out int count, out string label)
        {
            count = 5;
            label = "sp";
            Match wrapper = TrailingColorWrapperPattern.Match(value ?? string.Empty);
            if (!wrapper.Success ||
                !string.Equals(GetWrapperHex(wrapper), "70FFBD", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string text = wrapper.Groups["text"].Value;
            Match spoons = SpoonTextPattern.Match(text);
            if (!spoons.Success ||
                !int.TryParse(spoons.Groups["count"].Value, out count))
            {
                return false;
            }

            label = NormalizeSpoonLabel(spoons.Groups["label"].Value);
            value = wrapper.Groups["base"].Value.TrimEnd();
            return true;
        }

        private static bool TryRemoveTrailingStatus(
            ref string value,
            string savedBaseName,
            string savedStatusMessage,
            string savedStatusColor,
            string savedStatusBrackets,
            out string statusMessage,
            out string statusColor)
        {
            statusMessage = string.Empty;
            // Unlike the spoon check, both colours are normalised here, so <#FD5> equals a saved
            // FFDD55.
            statusColor = NormalizeHex(savedStatusColor, "FFD45D");
            Match wrapper = TrailingColorWrapperPattern.Match(value ?? string.Empty);
            if (!wrapper.Success ||
                !string.Equals(NormalizeHex(GetWrapperHex(wrapper), string.Empty), statusColor, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string brackets = string.IsNullOrEmpty(savedStatusBrackets) || savedStatusBrackets.Length < 2
                ? "()"
                : savedStatusBrackets;
            string text = wrapper.Groups["text"].Value;
            string prefix = brackets.Substring(0, 1);
            string suffix = brackets.Substring(1, 1);
            // The length check stops a single character from serving as both brackets when they
            // are the same character, e.g. text "|" with brackets "||".
            if (!text.StartsWith(prefix, StringComparison.Ordinal) ||
                !text.EndsWith(suffix, StringComparison.Ordinal) ||
                text.Length < prefix.Length + suffix.Length)
            {
                return false;
            }

            string candidateBase = wrapper.Groups["base"].Value;
            statusMessage = text.Substring(prefix.Length, text.Length - prefix.Length - suffix.Length);
            // Without a saved status message, a matching wrapper is removed only when peeling it
            // reaches the saved base. Otherwise it stays part of the name and the parsed text is
            // discarded.
            if (string.IsNullOrWhiteSpace(savedStatusMessage) &&
                !CanReachSavedBaseByRemovingMatchingStatusWrappers(
                    candidateBase,
                    savedBaseName,
                    statusColor,
                    prefix,
                    suffix))
            {
                statusMessage = string.Empty;
                return false;
            }

            value = candidateBase.TrimEnd();
            return true;
        }

        // When the earlier save never captured a status message, an exact mask around the managed
        // spoon wrapper remains ambiguous with a player-authored status that happens to use the same
        // accent colour. Only attribute such a mask if stripping contiguous matching wrappers
        // promotes the visible base precisely to the already-saved, sanitised base.
        private static bool CanReachSavedBaseByRemovingMatchingStatusWrappers(
            string candidateBase,
            string savedBaseName,
            string statusColor,
            string prefix,
            string suffix)
        {
            string expectedBase = RichTextDraftPolicy.RepairLegacy(savedBaseName).Value;
            if (string.IsNullOrWhiteSpace(expectedBase))
            {
                return false;
            }

            string cursor = (candidateBase ?? string.Empty).TrimEnd();
            // Each step compares the repaired cursor with the repaired saved base, then peels one
            // more matching wrapper. Example: with saved "Ann" and candidate "Ann
            // <#FFD45D>(x)</color>", the first comparison fails, the peel gives "Ann" and the
            // second comparison succeeds.
            while (!string.IsNullOrWhiteSpace(cursor))
            {
                if (string.Equals(
                        RichTextDraftPolicy.RepairLegacy(cursor).Value,
                        expectedBase,
                        StringComparison.Ordinal))
                {
                    return true;
                }

                Match wrapper = TrailingColorWrapperPattern.Match(cursor);
                if (!wrapper.Success ||
                    !string.Equals(
                        NormalizeHex(GetWrapperHex(wrapper), string.Empty),
                        statusColor,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                string text = wrapper.Groups["text"].Value;
                if (!text.StartsWith(prefix, StringComparison.Ordinal) ||
                    !text.EndsWith(suffix, StringComparison.Ordinal) ||
                    text.Length < prefix.Length + suffix.Length)
                {
                    return false;
                }

                cursor = wrapper.Groups["base"].Value.TrimEnd();
            }

            return false;
        }

        private static string GetWrapperHex(Match wrapper)
        {
            return wrapper.Groups["short"].Success ? wrapper.Groups["short"].Value : wrapper.Groups["long"].Value;
        }

        /// <summary>
        /// Trims, drops a leading #, expands three digits to six and upper-cases. E.g. "#f0a" gives
        /// "FF00AA", while "12345" or "zzzzzz" return the fallback.
        /// </summary>
        private static string NormalizeHex(string value, string fallback)
        {
            string hex = (value ?? string.Empty).Trim().TrimStart('#');
            if (hex.Length == 3)
            {
                hex = string.Concat(hex[0], hex[0], hex[1], hex[1], hex[2], hex[2]);
            }

            return hex.Length == 6 && Regex.IsMatch(hex, @"^[0-9A-Fa-f]{6}$")
                ? hex.ToUpperInvariant()
                : fallback;
        }

        private static int ClampSpoonCount(int value)
        {
            return Math.Max(0, Math.Min(5, value));
        }

        /// <summary>
        /// Removes every character other than letters, digits, underscore and hyphen, keeps at most
        /// 12 and falls back to "sp". E.g. "s p!" gives "sp", and "!!" also gives "sp".
        /// </summary>
        private static string NormalizeSpoonLabel(string value)
        {
            string label = Regex.Replace(value ?? string.Empty, @"[^A-Za-z0-9_-]", string.Empty);
            if (label.Length > 12)
            {
                label = label.Substring(0, 12);
            }

            return string.IsNullOrWhiteSpace(label) ? "sp" : label;
        }
    }
}
