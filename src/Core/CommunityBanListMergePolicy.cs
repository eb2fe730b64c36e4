/*
 * Compares a remote community ban list, given as SteamID64 and nickname lists paired by index,
 * with the local ban list and returns the remote entries not yet held locally. Validation is all
 * or nothing: unpaired lists, too many rows, or any malformed or duplicate remote ID fail the
 * whole call with an error message and no additions. Local IDs are only trimmed and collected;
 * blank local entries are ignored and never rejected. Each addition's nickname is cleaned by
 * SanitizeNickname before it is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// One remote row chosen for adding, holding a trimmed SteamID64 and a sanitized nickname; both
    /// are set once in the constructor.
    /// </summary>
    internal sealed class CommunityBanAddition
    {
        internal CommunityBanAddition(string steamId, string nickname)
        {
            SteamId = steamId;
            Nickname = nickname;
        }

        internal string SteamId { get; }

        internal string Nickname { get; }
    }

    internal static class CommunityBanListMergePolicy
    {
        /// <summary>
        /// Checked before any row is examined, so an oversized list is rejected without per-row
        /// work.
        /// </summary>
        internal const int MaxRemoteRows = 1024;

        private const int MaxNicknameLength = 64;
        private const string FallbackNickname = "Community list";

        // Remote values remain data only. Only absent SteamIDs are returned for
        // the normal local append path; no method here touches Steam or Assembly-CSharp.
        internal static bool TryBuildAdditions(
            IReadOnlyList<string> localSteamIds,
            IReadOnlyList<string> localNicknames,
            IReadOnlyList<string> remoteSteamIds,
            IReadOnlyList<string> remoteNicknames,
            out CommunityBanAddition[] additions,
            out string error)
        {
            // Outputs are set first so every failing return leaves an empty array along with its
            // message.
            additions = Array.Empty<CommunityBanAddition>();
            error = string.Empty;

            if (!ArePaired(localSteamIds, localNicknames))
            {
                error = "Local native ban storage paired lists are unavailable or inconsistent.";
                return false;
            }
            if (!ArePaired(remoteSteamIds, remoteNicknames))
            {
                error = "Community BanData paired lists are unavailable or inconsistent.";
                return false;
            }
            // This runs after the pairing check, so remoteSteamIds is known to be non-null here.
            if (remoteSteamIds.Count > MaxRemoteRows)
            {
                error = "Community BanData row count exceeds the validation limit.";
                return false;
            }

            HashSet<string> remoteSeen =
                new HashSet<string>(StringComparer.Ordinal);
            // The first pass checks every remote row before any addition is built, so a single bad
            // row yields no additions at all.
            for (int index = 0; index < remoteSteamIds.Count; index++)
            {
                string candidate = (remoteSteamIds[index] ?? string.Empty).Trim();
                if (!IsSteamId64(candidate))
                {
                    error = "Community BanData contains an invalid SteamID64 row.";
                    return false;
                }
                if (!remoteSeen.Add(candidate))
                {
                    error = "Community BanData contains a duplicate SteamID64 row.";
                    return false;
                }
            }

            HashSet<string> localSeen =
                new HashSet<string>(StringComparer.Ordinal);
            // Local IDs go into a lookup set only; duplicates or odd values in local storage are
            // tolerated.
            for (int index = 0; index < localSteamIds.Count; index++)
            {
                string candidate = (localSteamIds[index] ?? string.Empty).Trim();
                if (candidate.Length > 0)
                {
                    localSeen.Add(candidate);
                }
            }

            List<CommunityBanAddition> result =
                new List<CommunityBanAddition>();
            // The second pass keeps remote order and uses the same index to take the matching
            // nickname; the earlier duplicate check means each ID is added at most once.
            for (int index = 0; index < remoteSteamIds.Count; index++)
            {
                string steamId = (remoteSteamIds[index] ?? string.Empty).Trim();
                if (localSeen.Contains(steamId))
                {
                    continue;
                }

                result.Add(new CommunityBanAddition(
                    steamId,
                    SanitizeNickname(remoteNicknames[index])));
            }

            additions = result.ToArray();
            return true;
        }

        private static bool ArePaired(
            IReadOnlyList<string> steamIds,
            IReadOnlyList<string> nicknames)
        {
            return steamIds != null &&
                   nicknames != null &&
                   steamIds.Count == nicknames.Count;
        }

        /// <summary>
        /// Requires 17 characters that begin with "7656119" and parse as ulong; callers pass
        /// trimmed values, so any non-digit after the prefix fails the parse.
        /// </summary>
        private static bool IsSteamId64(string value)
        {
            ulong parsed;
            return value != null &&
                   value.Length == 17 &&
                   value.StartsWith("7656119", StringComparison.Ordinal) &&
                   ulong.TryParse(value, out parsed);
        }

        /// <summary>
        /// Drops angle brackets and invisible formatting marks, turns runs of whitespace or control
        /// characters into one space, and keeps at most 64 characters. For example, "
        /// Bob\t\n&lt;b&gt;Lee " becomes "Bob bLee".
        /// </summary>
        private static string SanitizeNickname(string value)
        {
            string trimmed = (value ?? string.Empty).Trim();
            StringBuilder builder = new StringBuilder(
                Math.Min(trimmed.Length, MaxNicknameLength));
            bool pendingSpace = false;

            // The cap is checked against the built text, so dropped characters do not use up any
            // of the 64.
            for (int index = 0;
                 index < trimmed.Length && builder.Length < MaxNicknameLength;
                 index++)
            {
                char character = trimmed[index];
                if (IsUnsafeDisplayCharacter(character))
                {
                    continue;
                }

                if (char.IsControl(character) || char.IsWhiteSpace(character))
                {
                    // Requiring text already in the builder stops leading spaces, and pendingSpace
                    // makes a run like tab-newline add one space.
                    if (builder.Length > 0 && !pendingSpace)
                    {
                        builder.Append(' ');
                        pendingSpace = true;
                    }
                    continue;
                }

                builder.Append(character);
                pendingSpace = false;
            }

            // A trailing collapsed space is trimmed here, and a name made only of removed
            // characters becomes "Community list".
            string cleaned = builder.ToString().Trim();
            return cleaned.Length == 0 ? FallbackNickname : cleaned;
        }

        /// <summary>
        /// Angle brackets are removed so names cannot carry markup tags, and bidirectional marks
        /// and overrides are removed so text direction cannot be flipped; any other Unicode
        /// Format-category character is also dropped.
        /// </summary>
        private static bool IsUnsafeDisplayCharacter(char character)
        {
            switch (character)
            {
                case '<':
                case '>':
                case '\u061C': // Arabic letter mark
                case '\u200E': // left-to-right mark
                case '\u200F': // right-to-left mark
                case '\u202A':
                case '\u202B':
                case '\u202C':
                case '\u202D':
                case '\u202E':
                case '\u2066':
                case '\u2067':
                case '\u2068':
                case '\u2069':
                    return true;
                default:
                    return char.GetUnicodeCategory(character) ==
                           System.Globalization.UnicodeCategory.Format;
            }
        }
    }
}
