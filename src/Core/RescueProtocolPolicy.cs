/*
 * Encodes and decodes rescue requests as pipe-delimited strings stored under a member-data key. A
 * request targets either a SteamID64 (prefix "v2|") or a player id (prefix "v3|pid|"). Both
 * builders and the parser use the same field checks and the same clamping of the seconds value, so
 * a string built here parses back to the same values. Builders return an empty string on any
 * invalid field. After parsing, callers can use IsFresh to reject requests outside the time
 * window, IsLocalTarget to match the target against the local ids, and ShouldRememberNonce to
 * decide whether to record the nonce.
 */
using System;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// Immutable rescue request whose target is a kind ("steam" or "pid") plus a value, so one type
    /// serves both wire formats.
    /// </summary>
    internal readonly struct RescueRequest
    {
        /// <summary>
        /// Shorthand for SteamID targets that fixes the kind to "steam".
        /// </summary>
        internal RescueRequest(string targetSteamId, string action, int seconds, long issuedUnixSeconds, string nonce) : this("steam", targetSteamId, action, seconds, issuedUnixSeconds, nonce)
        {
        }

        /// <summary>
        /// A null kind or value becomes an empty string, but Action and Nonce are stored exactly as
        /// given.
        /// </summary>
        internal RescueRequest(string targetKind, string targetValue, string action, int seconds, long issuedUnixSeconds, string nonce)
        {
            TargetKind = targetKind ?? string.Empty;
            TargetValue = targetValue ?? string.Empty;
            Action = action;
            Seconds = seconds;
            IssuedUnixSeconds = issuedUnixSeconds;
            Nonce = nonce;
        }

        internal string Action { get; }
        internal int Seconds { get; }
        internal long IssuedUnixSeconds { get; }
        internal string Nonce { get; }
        internal string TargetKind { get; }
        internal string TargetValue { get; }
        /// <summary>
        /// These accessors return the value only when the kind matches and an empty string
        /// otherwise, so a caller can read either one without checking TargetKind. A default
        /// instance has a null kind, so both return empty.
        /// </summary>
        internal string TargetSteamId => TargetKind == "steam" ? TargetValue : string.Empty;
        internal string TargetPlayerId => TargetKind == "pid" ? TargetValue : string.Empty;
    }

    internal static class RescueProtocolPolicy
    {
        internal const string MemberDataKey = "galsavia_rescue_v2";
        internal const string MemberDataPrefix = "v2|";
        internal const string PlayerIdMemberDataPrefix = "v3|pid|";
        /// <summary>
        /// Upper bound applied to the seconds of a "hook" action when building or parsing.
        /// </summary>
        internal const int MaxHookSeconds = 30;
        /// <summary>
        /// Largest allowed age of a request in IsFresh.
        /// </summary>
        internal const int RequestExpirySeconds = 15;
        internal const int CooldownSeconds = 1;

        /// <summary>
        /// Returns true for every result except Deferred, so the nonce of a deferred request is
        /// left unrecorded.
        /// </summary>
        internal static bool ShouldRememberNonce(RescueApplyResult result)
        {
            return result != RescueApplyResult.Deferred;
        }

        internal static bool IsFresh(RescueRequest request, long nowUnixSeconds)
        {
            // Worked example with a request issued at 100: now 110 gives age 10 (fresh), now 116
            // gives 16 (stale), now 98 gives -2 (fresh, two seconds of clock skew allowed), and
            // now 97 gives -3 (stale).
            long age = nowUnixSeconds - request.IssuedUnixSeconds;
            return age >= -2 && age <= RequestExpirySeconds;
        }

        internal static string BuildMemberData(
            string targetSteamId,
            string action,
            int seconds,
            long issuedUnixSeconds,
            string nonce)
        {
            // An invalid target, an unknown action, a non-positive timestamp or a bad nonce yields
            // an empty string, which callers must check for.
            if (!IsSteamId64(targetSteamId) || !IsAction(action) || issuedUnixSeconds <= 0 || !IsNonce(nonce))
            {
                return string.Empty;
            }

            // For "hook" the seconds are clamped to 1..30, so 0 becomes 1 and 45 becomes 30.
            // "hooklong" always carries int.MaxValue, and "teleport" and "unhook" always carry 0.
            int clampedSeconds = action == "hook"
                ? Math.Max(1, Math.Min(MaxHookSeconds, seconds))
                : action == "hooklong"
                    ? int.MaxValue
                    : 0;
            // Produces "v2|<steamid>|<action>|<seconds>|<issued>|<nonce>", five fields after the
            // prefix, which is the layout TryParseMemberData expects.
            return MemberDataPrefix + targetSteamId + "|" + action + "|" + clampedSeconds + "|" +
                issuedUnixSeconds + "|" + nonce;
        }

        internal static string BuildPlayerIdMemberData(
            string targetPlayerId,
            string action,
            int seconds,
            long issuedUnixSeconds,
            string nonce)
        {
            // Same checks as BuildMemberData, except the target must pass IsPlayerId. That check
            // excludes '|', so the id cannot shift the later fields.
            if (!IsPlayerId(targetPlayerId) || !IsAction(action) || issuedUnixSeconds <= 0 || !IsNonce(nonce))
            {
                return string.Empty;
            }

            int clampedSeconds = action == "hook"
                ? Math.Max(1, Math.Min(MaxHookSeconds, seconds))
                : action == "hooklong"
                    ? int.MaxValue
                    : 0;
            // Produces "v3|pid|<playerid>|<action>|<seconds>|<issued>|<nonce>".
            return PlayerIdMemberDataPrefix + targetPlayerId + "|" + action + "|" + clampedSeconds + "|" +
                issuedUnixSeconds + "|" + nonce;
        }

        internal static bool TryParseMemberData(string value, out RescueRequest request)
        {
            // Every false return leaves request at its default value.
            request = default(RescueRequest);
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            // The two prefixes cannot both match, because "v3|pid|" does not start with "v2|".
            if (value.StartsWith(MemberDataPrefix, StringComparison.Ordinal))
            {
                string[] parts = value.Substring(MemberDataPrefix.Length).Split('|');
                // Exactly five fields are required, so an extra '|' anywhere makes parsing fail.
                if (parts.Length != 5 || !IsSteamId64(parts[0]) || !IsAction(parts[1]) ||
                    !int.TryParse(parts[2], out int steamSeconds) || !long.TryParse(parts[3], out long steamIssuedAt) ||
                    steamIssuedAt <= 0 || !IsNonce(parts[4]))
                {
                    return false;
                }

                // Seconds are clamped again on parse, so out-of-range values normalize the same
                // way the builders do. For "teleport" and "unhook" the transmitted number is
                // discarded and replaced with 0.
                steamSeconds = parts[1] == "hook"
                    ? Math.Max(1, Math.Min(MaxHookSeconds, steamSeconds))
                    : parts[1] == "hooklong"
                        ? int.MaxValue
                        : 0;
                // Uses the five-argument constructor, so TargetKind becomes "steam".
                request = new RescueRequest(parts[0], parts[1], steamSeconds, steamIssuedAt, parts[4]);
                return true;
            }

            // Any prefix other than the two known ones is rejected.
            if (!value.StartsWith(PlayerIdMemberDataPrefix, StringComparison.Ordinal))
            {
                return false;
            }

            string[] playerParts = value.Substring(PlayerIdMemberDataPrefix.Length).Split('|');
            if (playerParts.Length != 5 || !IsPlayerId(playerParts[0]) || !IsAction(playerParts[1]) ||
                !int.TryParse(playerParts[2], out int playerSeconds) || !long.TryParse(playerParts[3], out long playerIssuedAt) ||
                playerIssuedAt <= 0 || !IsNonce(playerParts[4]))
            {
                return false;
            }

            playerSeconds = playerParts[1] == "hook"
                ? Math.Max(1, Math.Min(MaxHookSeconds, playerSeconds))
                : playerParts[1] == "hooklong"
                    ? int.MaxValue
                    : 0;
            request = new RescueRequest("pid", playerParts[0], playerParts[1], playerSeconds, playerIssuedAt, playerParts[4]);
            return true;
        }

        internal static bool IsLocalTarget(RescueRequest request, string localSteamId, string localPlayerId)
        {
            // A steam target is compared with localSteamId and a pid target with localPlayerId,
            // both as exact ordinal matches. Any other kind, including that of a default request,
            // is never local.
            return request.TargetKind == "steam"
                ? string.Equals(request.TargetValue, localSteamId, StringComparison.Ordinal)
                : request.TargetKind == "pid" && string.Equals(request.TargetValue, localPlayerId, StringComparison.Ordinal);
        }

        private static bool IsAction(string action)
        {
            // Action names are case-sensitive, and only these four are accepted.
            return action == "teleport" || action == "hook" || action == "hooklong" || action == "unhook";
        }

        private static bool IsNonce(string nonce)
        {
            // A nonce must be 4 to 16 characters, each a letter or digit. char.IsLetterOrDigit
            // also accepts non-ASCII letters and digits.
            if (string.IsNullOrWhiteSpace(nonce) || nonce.Length < 4 || nonce.Length > 16)
            {
                return false;
            }

            foreach (char c in nonce)
            {
                if (!char.IsLetterOrDigit(c))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool IsSteamId64(string value)
        {
            // Requires exactly 17 characters, the "7656119" prefix, and a value that parses as an
            // unsigned 64-bit number.
            return value != null &&
                value.Length == 17 &&
                value.StartsWith("7656119", StringComparison.Ordinal) &&
                ulong.TryParse(value, out ulong parsed) &&
                parsed != 0;
        }

        private static bool IsPlayerId(string value)
        {
            // A player id has 1 to 32 characters, each a letter, a digit, ':', '-' or '_'. The
            // absence of '|' is what keeps the wire fields aligned.
            if (string.IsNullOrWhiteSpace(value) || value.Length > 32)
            {
                return false;
            }

            foreach (char c in value)
            {
                if (!char.IsLetterOrDigit(c) && c != ':' && c != '-' && c != '_')
                {
                    return false;
                }
            }

            return true;
        }
    }
}
