/*
 * Builds and checks a short payload "v1|<version>|<unix seconds>" that advertises a rescue
 * receiver under its own member-data key. IsFresh accepts only a payload with the exact expected
 * plugin version. IsFreshCompatible accepts any three-part version at or above 0.2. Both use the
 * same window: at most 15 seconds old and at most 2 seconds in the future. If the payload is
 * republished every 5 seconds, it stays fresh even when two publishes in a row are missed.
 */
using System;
using System.Globalization;

namespace GalsaVia.QoLTweaks.Core
{
    internal static class RescueReceiverCapabilityPolicy
    {
        internal const string MemberDataKey = "galsavia_qol_rescue_receiver_v1";
        internal const int PublishIntervalSeconds = 5;
        internal const int MaximumAgeSeconds = 15;
        private const int MaximumFutureSkewSeconds = 2;
        private const string Prefix = "v1|";

        internal static string BuildPayload(string pluginVersion, long issuedUnixSeconds)
        {
            // The version is trimmed. An empty version or one containing '|' is rejected because
            // it would break the two-field split in the checks below.
            string version = (pluginVersion ?? string.Empty).Trim();
            if (version.Length == 0 || version.IndexOf('|') >= 0 || issuedUnixSeconds <= 0)
            {
                return string.Empty;
            }

            // The timestamp is formatted with the invariant culture so that the NumberStyles.None
            // parse on the reading side accepts it.
            return Prefix + version + "|" +
                issuedUnixSeconds.ToString(CultureInfo.InvariantCulture);
        }

        internal static bool IsFresh(string payload, string expectedPluginVersion, long nowUnixSeconds)
        {
            if (string.IsNullOrWhiteSpace(payload) || !payload.StartsWith(Prefix, StringComparison.Ordinal))
            {
                return false;
            }

            string[] parts = payload.Substring(Prefix.Length).Split('|');
            // The version comparison is ordinal and exact. NumberStyles.None rejects signs, spaces
            // and separators, so "-5" or " 5" fails.
            if (parts.Length != 2 ||
                !string.Equals(parts[0], expectedPluginVersion, StringComparison.Ordinal) ||
                !long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out long issuedUnixSeconds))
            {
                return false;
            }

            // Worked example with a payload issued at 1000: now 1015 gives age 15 (fresh), now
            // 1016 gives 16 (stale), and now 998 gives -2 (fresh).
            long age = nowUnixSeconds - issuedUnixSeconds;
            return age >= -MaximumFutureSkewSeconds && age <= MaximumAgeSeconds;
        }

        internal static bool IsFreshCompatible(string payload, long nowUnixSeconds)
        {
            if (string.IsNullOrWhiteSpace(payload) || !payload.StartsWith(Prefix, StringComparison.Ordinal))
            {
                return false;
            }

            string[] parts = payload.Substring(Prefix.Length).Split('|');
            if (parts.Length != 2 ||
                !IsVersionAtLeast020(parts[0]) ||
                !long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out long issuedUnixSeconds))
            {
                return false;
            }

            long age = nowUnixSeconds - issuedUnixSeconds;
            return age >= -MaximumFutureSkewSeconds && age <= MaximumAgeSeconds;
        }

        /// <summary>
        /// Needs exactly three non-negative numeric parts. "0.2.0" and "1.0.0" pass, while "0.1.9",
        /// "0.2" and "0.2.0-beta" fail.
        /// </summary>
        private static bool IsVersionAtLeast020(string value)
        {
            string[] parts = (value ?? string.Empty).Split('.');
            return parts.Length == 3 &&
                int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int major) &&
                int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int minor) &&
                int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out int patch) &&
                major >= 0 && minor >= 0 && patch >= 0 &&
                (major > 0 || minor >= 2);
        }
    }
}
