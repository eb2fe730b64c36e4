/*
 * Encodes and decodes the host role label that travels as member data, and checks it on both
 * sides. A sender calls TryBuildSet or TryBuildClear with the current Unix time and a nonce; both
 * end in TryBuild, which checks time and nonce and joins the fields. A receiver calls TryParse
 * with its own clock, which checks version, action, time, nonce, freshness and label in that order
 * and yields a RoleLabelProtocolMessage. Every method reports failure through a bool and an error
 * text instead of throwing.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace GalsaVia.QoLTweaks.Core
{
    internal enum RoleLabelProtocolAction
    {
        Set,
        Clear
    }

    internal enum CreatorHostLabelHeartbeatDecision
    {
        None,
        Publish,
        ClearAndStop
    }

    /// <summary>
    /// Wire format of the galsavia_role_label_v1 member data: "1|set|issued|nonce|label" or
    /// "1|clear|issued|nonce|". The label is the last field, so it may hold '|'. A message older
    /// than MaximumAgeSeconds or further ahead than MaximumFutureSkewSeconds is refused, so a
    /// label the host stops refreshing expires on its own.
    /// </summary>
    internal static class RoleLabelProtocolPolicy
    {
        internal const string ProtocolVersion = "1";
        internal const long MaximumAgeSeconds = 15L;
        internal const long MaximumFutureSkewSeconds = 3L;
        internal const int MaximumLabelCharacters = 96;
        internal const int MaximumVisibleCharacters = 32;
        private const int MaximumNonceCharacters = 32;
        /// <summary>
        /// Matches any run from '&lt;' to the next '&gt;', so "&lt;b&gt;Host&lt;/b&gt;" leaves
        /// "Host". A lone '&lt;' with no closing '&gt;' stays as visible text.
        /// </summary>
        private static readonly Regex RichTextTag = new Regex("<[^>]*>", RegexOptions.Compiled);

        /// <summary>
        /// The label is trimmed. It must fit MaximumLabelCharacters with its tags, hold 1 to
        /// MaximumVisibleCharacters characters of visible text, and contain no control characters.
        /// </summary>
        internal static bool TryValidateLabel(string richText, out string normalized, out string error)
        {
            normalized = string.Empty;
            string trimmed = (richText ?? string.Empty).Trim();
            // Example: "  <b>Host</b> " trims to 11 characters, 4 of them visible, so it passes
            // both limits. "<b> </b>" has no visible text and fails as empty.
            string visible = RichTextTag.Replace(trimmed, string.Empty).Trim();
            if (visible.Length == 0)
            {
                error = "Host role label is empty.";
                return false;
            }
            if (trimmed.Length > MaximumLabelCharacters || visible.Length > MaximumVisibleCharacters)
            {
                error = "Host role label is too long (at most " + MaximumVisibleCharacters + " visible characters and " + MaximumLabelCharacters + " with tags).";
                return false;
            }
            // The control-character scan covers the tag text too, so a line break inside a tag is
            // refused.
            foreach (char character in trimmed)
            {
                if (char.IsControl(character))
                {
                    error = "Host role label may not contain line breaks or control characters.";
                    return false;
                }
            }
            // The normalized label keeps its tags; only outer whitespace is removed.
            normalized = trimmed;
            error = string.Empty;
            return true;
        }

        internal static bool TryBuildSet(string label, long issuedUnixSeconds, string nonce, out string payload, out string error)
        {
            payload = string.Empty;
            if (!TryValidateLabel(label, out string normalized, out error))
                return false;
            return TryBuild("set", issuedUnixSeconds, nonce, normalized, out payload, out error);
        }

        internal static bool TryBuildClear(long issuedUnixSeconds, string nonce, out string payload, out string error)
        {
            // A clear carries an empty label, so its payload ends with the final '|'.
            return TryBuild("clear", issuedUnixSeconds, nonce, string.Empty, out payload, out error);
        }

        internal static bool TryParse(string payload, long nowUnixSeconds, out RoleLabelProtocolMessage message, out string error)
        {
            message = default(RoleLabelProtocolMessage);
            // Splitting into at most 5 parts leaves any later '|' inside the label; for example,
            // "1|set|100|ab1|A|B" yields the label "A|B".
            string[] parts = (payload ?? string.Empty).Split(new[] { '|' }, 5);
            // Version and action are compared exactly, so "SET" or " 1" is refused.
            if (parts.Length != 5 || parts[0] != ProtocolVersion)
            {
                error = "Not a role-label v1 payload.";
                return false;
            }
            RoleLabelProtocolAction action;
            if (parts[1] == "set")
                action = RoleLabelProtocolAction.Set;
            else if (parts[1] == "clear")
                action = RoleLabelProtocolAction.Clear;
            else
            {
                error = "Unknown role-label action.";
                return false;
            }
            // NumberStyles.None refuses signs, spaces and separators, so only plain digits parse.
            if (!long.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out long issued) || issued <= 0L || !IsNonce(parts[3]))
            {
                error = "Role-label payload has a bad time or nonce.";
                return false;
            }
            // Example: issued 100 is accepted from now 97 up to now 115. Now 116 is stale, and now
            // 96 is too far ahead.
            if (nowUnixSeconds <= 0L || nowUnixSeconds - issued > MaximumAgeSeconds || issued - nowUnixSeconds > MaximumFutureSkewSeconds)
            {
                error = "Role-label payload is stale or from the future.";
                return false;
            }
            string label = string.Empty;
            // A set label must already be in normalized form, so one with outer whitespace is
            // refused even though validation would trim it. A clear must carry nothing after the
            // last '|'.
            if (action == RoleLabelProtocolAction.Set
                ? !TryValidateLabel(parts[4], out label, out error) || label != parts[4]
                : parts[4].Length != 0)
            {
                error = "Role-label payload carries a bad label.";
                return false;
            }
            message = new RoleLabelProtocolMessage(action, issued, parts[3], label);
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// The label is joined as given: TryBuildSet validates it first, and TryBuildClear passes
        /// an empty one.
        /// </summary>
        private static bool TryBuild(string action, long issuedUnixSeconds, string nonce, string label, out string payload, out string error)
        {
            payload = string.Empty;
            if (issuedUnixSeconds <= 0L || !IsNonce(nonce))
            {
                error = "Role-label payload needs a positive time and a nonce of 1-" + MaximumNonceCharacters + " letters or digits.";
                return false;
            }
            payload = ProtocolVersion + "|" + action + "|" + issuedUnixSeconds.ToString(CultureInfo.InvariantCulture) + "|" + nonce + "|" + label;
            error = string.Empty;
            return true;
        }

        private static bool IsNonce(string nonce)
        {
            if (string.IsNullOrEmpty(nonce) || nonce.Length > MaximumNonceCharacters)
                return false;
            foreach (char character in nonce)
            {
                // Only ASCII letters and digits count, unlike char.IsLetterOrDigit, which also
                // accepts other scripts.
                if (!((character >= '0' && character <= '9') || (character >= 'a' && character <= 'z') || (character >= 'A' && character <= 'Z')))
                    return false;
            }
            return true;
        }
    }
}
