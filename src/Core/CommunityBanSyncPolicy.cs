/*
 * Holds the status of the community ban list sync and turns it into diagnostic text, friendly text
 * and an attestation JSON document. BeginAttempt resets the per-attempt fields at the start of a
 * run. The caller then fills in the result and uses ComputeNextAttemptUtc to schedule the next
 * run, six hours after a success or fifteen minutes after a failure. The three builders re-bound
 * and normalize each stored field as they render, so long or markup-bearing stored values never
 * reach output. A null status renders as a default, disabled record.
 */
using System;
using System.Globalization;
using System.Text;

namespace GalsaVia.QoLTweaks.Core
{
    // Display/status only. Nothing in this file changes native ban membership.
    internal sealed class CommunityBanSyncStatus
    {
        /// <summary>
        /// Shown as yes/no and as a raw JSON boolean; when false, the friendly text reports the
        /// list as off, whatever the other fields hold.
        /// </summary>
        internal bool Enabled { get; set; }

        /// <summary>
        /// Null renders as "never" in all outputs.
        /// </summary>
        internal DateTime? LastAttemptUtc { get; set; }

        internal DateTime? LastSuccessUtc { get; set; }

        /// <summary>
        /// Rendered through BoundStatusField, so an empty or whitespace value falls back to "not
        /// attempted".
        /// </summary>
        internal string HttpResult { get; set; } = "not attempted";

        internal string SourceRevision { get; set; } = "unavailable";

        /// <summary>
        /// Rendered only if it is exactly 64 hex characters; otherwise the output shows
        /// "unavailable".
        /// </summary>
        internal string SourceHash { get; set; } = "unavailable";

        /// <summary>
        /// May hold any int; the builders clamp negatives to zero.
        /// </summary>
        internal int AcceptedCount { get; set; }

        internal DateTime? NextAttemptUtc { get; set; }

        /// <summary>
        /// The builders trim and cap this to 192 characters; a non-empty result makes the friendly
        /// text report a failed update.
        /// </summary>
        internal string BoundedError { get; set; } = string.Empty;
    }

    internal static class CommunityBanSyncPolicy
    {
        internal const int MaxStatusFieldCharacters = 128;
        internal const int MaxErrorCharacters = 192;
        /// <summary>
        /// 21600 seconds, six hours, between runs after a success.
        /// </summary>
        internal const int SuccessIntervalSeconds = 6 * 60 * 60;
        /// <summary>
        /// 900 seconds, fifteen minutes, before retrying after a failure.
        /// </summary>
        internal const int RetryIntervalSeconds = 15 * 60;

        /// <summary>
        /// Clears every per-attempt field but leaves LastSuccessUtc as it is, so a previous success
        /// is still reported during and after a new attempt.
        /// </summary>
        internal static void BeginAttempt(
            CommunityBanSyncStatus status,
            bool enabled,
            DateTime attemptUtc)
        {
            if (status == null)
            {
                throw new ArgumentNullException(nameof(status));
            }

            status.Enabled = enabled;
            // Local times are converted, so all stored times are UTC.
            status.LastAttemptUtc = EnsureUtc(attemptUtc);
            status.HttpResult = "not attempted";
            status.SourceRevision = "unavailable";
            status.SourceHash = "unavailable";
            status.AcceptedCount = 0;
            // Left null until the caller sets it with ComputeNextAttemptUtc.
            status.NextAttemptUtc = null;
            status.BoundedError = string.Empty;
        }

        /// <summary>
        /// Whitespace-only or markup-only input gives the fallback; for example, "  &lt;&gt; "
        /// returns "unavailable".
        /// </summary>
        internal static string BoundStatusField(string value, string fallback = "unavailable")
        {
            string normalized = Normalize(value, MaxStatusFieldCharacters);
            return normalized.Length == 0 ? fallback : normalized;
        }

        internal static string BoundError(string value)
        {
            return Normalize(value, MaxErrorCharacters);
        }

        /// <summary>
        /// At 12:00 UTC a success gives 18:00 UTC and a failure gives 12:15 UTC.
        /// </summary>
        internal static DateTime ComputeNextAttemptUtc(
            DateTime nowUtc,
            bool succeeded)
        {
            DateTime now = EnsureUtc(nowUtc);
            return now.AddSeconds(succeeded
                ? SuccessIntervalSeconds
                : RetryIntervalSeconds);
        }

        internal static string BuildStatusText(CommunityBanSyncStatus status)
        {
            // A null status renders as enabled=no with every time shown as "never".
            CommunityBanSyncStatus current = status ?? new CommunityBanSyncStatus();
            return
                "Community BanData: enabled=" + (current.Enabled ? "yes" : "no") +
                ", lastAttempt=" + FormatUtc(current.LastAttemptUtc) +
                ", lastSuccess=" + FormatUtc(current.LastSuccessUtc) +
                ", http=" + BoundStatusField(current.HttpResult, "not attempted") +
                ", revision=" + BoundStatusField(current.SourceRevision) +
                ", sha256=" + NormalizeHash(current.SourceHash) +
                ", accepted=" + Math.Max(0, current.AcceptedCount).ToString(CultureInfo.InvariantCulture) +
                ", nextAttempt=" + FormatUtc(current.NextAttemptUtc) +
                ", error=" + (BoundError(current.BoundedError).Length == 0
                    ? "none"
                    : BoundError(current.BoundedError)) +
                ". Additive local validation only; refresh never kicks, bans, or grants authority.";
        }

        internal static string BuildFriendlyStatusText(CommunityBanSyncStatus status)
        {
            CommunityBanSyncStatus current = status ?? new CommunityBanSyncStatus();
            // Order matters: off is reported before errors, and errors before success, so an error
            // hides an older success.
            if (!current.Enabled)
            {
                return "Community Safety List: off.";
            }
            if (BoundError(current.BoundedError).Length > 0)
            {
                return "Community Safety List: couldn't update this time. " +
                       "Your saved list wasn't changed.";
            }
            if (current.LastSuccessUtc.HasValue)
            {
                int accepted = Math.Max(0, current.AcceptedCount);
                // Reads "1 name." but "0 names." and "3 names.".
                string noun = accepted == 1 ? " name." : " names.";
                return "Community Safety List: up to date, " +
                       accepted.ToString(CultureInfo.InvariantCulture) + noun +
                       " It only adds names; it never kicks or bans.";
            }
            return "Community Safety List: on. It will check the list shortly.";
        }

        /// <summary>
        /// Writes one JSON object with fixed keys in a fixed order. The enabled and acceptedCount
        /// values are raw literals, and every other value is an escaped string. Only the last key
        /// has no trailing comma, so the output stays valid JSON.
        /// </summary>
        internal static string BuildAttestationJson(CommunityBanSyncStatus status)
        {
            CommunityBanSyncStatus current = status ?? new CommunityBanSyncStatus();
            StringBuilder builder = new StringBuilder(512);
            builder.Append("{\n");
            AppendJson(builder, "schema", "galsavia-community-ban-attestation-v1", true);
            AppendJson(builder, "enabled", current.Enabled ? "true" : "false", true, true);
            AppendJson(builder, "lastAttemptUtc", FormatUtc(current.LastAttemptUtc), true);
            AppendJson(builder, "lastSuccessUtc", FormatUtc(current.LastSuccessUtc), true);
            AppendJson(builder, "httpResult", BoundStatusField(current.HttpResult, "not attempted"), true);
            AppendJson(builder, "sourceRevision", BoundStatusField(current.SourceRevision), true);
            AppendJson(builder, "sourceSha256", NormalizeHash(current.SourceHash), true);
            AppendJson(builder, "acceptedCount", Math.Max(0, current.AcceptedCount).ToString(CultureInfo.InvariantCulture), true, true);
            AppendJson(builder, "nextAttemptUtc", FormatUtc(current.NextAttemptUtc), true);
            AppendJson(builder, "error", BoundError(current.BoundedError), false);
            builder.Append("}\n");
            return builder.ToString();
        }

        /// <summary>
        /// Raw mode writes the value without quotes or escaping and is used only for the true/false
        /// literal and the clamped count.
        /// </summary>
        private static void AppendJson(
            StringBuilder target,
            string key,
            string value,
            bool comma,
            bool raw = false)
        {
            target.Append("  \"").Append(key).Append("\": ");
            if (raw)
            {
                target.Append(value);
            }
            else
            {
                target.Append('"').Append(EscapeJson(value)).Append('"');
            }
            target.Append(comma ? ",\n" : "\n");
        }

        /// <summary>
        /// Gives second-precision ISO 8601 text with a Z suffix, for example
        /// "2000-01-02T03:04:05Z", or "never" when no value is set.
        /// </summary>
        private static string FormatUtc(DateTime? value)
        {
            if (!value.HasValue)
            {
                return "never";
            }

            return EnsureUtc(value.Value).ToString(
                "yyyy-MM-ddTHH:mm:ssZ",
                CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// ToUniversalTime treats Unspecified values as local time, so only Utc-kind values pass
        /// through unchanged.
        /// </summary>
        private static DateTime EnsureUtc(DateTime value)
        {
            return value.Kind == DateTimeKind.Utc
                ? value
                : value.ToUniversalTime();
        }

        /// <summary>
        /// Upper-cases the value and accepts only exactly 64 hex digits, the hex length of a
        /// SHA-256 digest; anything else renders as "unavailable".
        /// </summary>
        private static string NormalizeHash(string value)
        {
            string normalized = (value ?? string.Empty).Trim().ToUpperInvariant();
            if (normalized.Length != 64)
            {
                return "unavailable";
            }
            for (int index = 0; index < normalized.Length; index++)
            {
                char character = normalized[index];
                bool digit = character >= '0' && character <= '9';
                bool hex = character >= 'A' && character <= 'F';
                if (!digit && !hex)
                {
                    return "unavailable";
                }
            }
            return normalized;
        }

        /// <summary>
        /// Trims, turns each run of whitespace or control characters into one space, drops angle
        /// brackets, and stops once the limit is reached. A space added at the limit is trimmed, so
        /// the result can be one character shorter.
        /// </summary>
        private static string Normalize(string value, int limit)
        {
            StringBuilder builder = new StringBuilder();
            string source = (value ?? string.Empty).Trim();
            bool previousSpace = false;
            for (int index = 0; index < source.Length && builder.Length < limit; index++)
            {
                char character = source[index];
                if (char.IsControl(character) || char.IsWhiteSpace(character))
                {
                    if (builder.Length > 0 && !previousSpace)
                    {
                        builder.Append(' ');
                        previousSpace = true;
                    }
                    continue;
                }
                if (character == '<' || character == '>')
                {
                    continue;
                }
                builder.Append(character);
                previousSpace = false;
            }
            return builder.ToString().Trim();
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped; reversing the order would double the
        /// backslashes added for quotes. Every quoted value reaching this is a constant, a
        /// formatted time, hex, or output of Normalize, which has already replaced control
        /// characters with spaces.
        /// </summary>
        private static string EscapeJson(string value)
        {
            return (value ?? string.Empty)
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"");
        }
    }
}
