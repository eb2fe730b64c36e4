/*
 * Builds and checks two strings a peer can publish to mark itself as a compatible client. The
 * presence payload "version|unixSeconds" counts only when its protocol version matches and its
 * timestamp is at most 15 seconds old or 3 seconds ahead. The version payload must be a plain
 * three-part numeric version, and LongLabel turns it into a display label, using a fallback label
 * for missing or malformed values.
 */
using System;
using System.Globalization;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// A presence payload that passed TryParse, holding its protocol version and publish time.
    /// </summary>
    internal readonly struct CompatibleClientPresence
    {
        internal CompatibleClientPresence(int version, long publishedUnixSeconds)
        {
            Version = version;
            PublishedUnixSeconds = publishedUnixSeconds;
        }

        internal int Version { get; }

        internal long PublishedUnixSeconds { get; }
    }

    internal static class CompatibleClientPresencePolicy
    {
        internal const string MemberDataKey = "galsavia_qol_client_v1";
        internal const int ProtocolVersion = 1;
        internal const string VersionMemberDataKey = "galsavia_qol_client_version";
        /// <summary>
        /// Label used when a peer's version is missing or not a plain M.m.p value.
        /// </summary>
        internal const string OlderPeerLabel = "Pre-indicator QoL User";
        private const int MaximumVersionCharacters = 16;
        internal const long FreshnessSeconds = 15L;
        internal const long MaximumFutureSkewSeconds = 3L;
        private const int MaximumPayloadCharacters = 32;

        // Non-null versions are capped at the three-part M.m.p contract;
        // null/empty branch inside LongLabel to the preserved fallback.
        internal static bool TryBuildVersionPayload(string pluginVersion, out string payload) {
            payload = string.Empty;
            if (!IsPlainVersion(pluginVersion)) { return false; }
            payload = pluginVersion;
            return true;
        }

        internal static bool TryParseVersion(string payload, out string version) {
            version = string.Empty;
            if (!IsPlainVersion(payload)) { return false; }
            version = payload;
            return true;
        }

        /// <summary>
        /// "1.4.2" gives "QoL v1.4.2 User"; null, "" or "1.4" give the pre-indicator label.
        /// </summary>
        internal static string LongLabel(string peerVersion) {
            return !IsPlainVersion(peerVersion)
                ? OlderPeerLabel
                : "QoL v" + peerVersion + " User";
        }

        private static bool IsPlainVersion(string value) {
            if (string.IsNullOrEmpty(value) || value.Length > MaximumVersionCharacters) {
                return false;
            }
            string[] parts = value.Split('.');
            if (parts.Length != 3) {
                return false;
            }
            foreach (string part in parts) {
                if (part.Length == 0 || part.Length > 4) {
                    return false;
                }
                foreach (char character in part) {
                    if (character < '0' || character > '9') {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// With nowUnixSeconds 1000 the payload is "1|1000"; zero or negative times produce no
        /// payload.
        /// </summary>
        internal static bool TryBuild(long nowUnixSeconds, out string payload)
        {
            payload = string.Empty;
            if (nowUnixSeconds <= 0L)
            {
                return false;
            }
            payload = ProtocolVersion.ToString(CultureInfo.InvariantCulture) +
                      "|" +
                      nowUnixSeconds.ToString(CultureInfo.InvariantCulture);
            return payload.Length <= MaximumPayloadCharacters;
        }

        /// <summary>
        /// Same checks as TryParse, without the parsed value.
        /// </summary>
        internal static bool IsFresh(string payload, long nowUnixSeconds)
        {
            CompatibleClientPresence ignored;
            return TryParse(payload, nowUnixSeconds, out ignored);
        }

        internal static bool TryParse(
            string payload,
            long nowUnixSeconds,
            out CompatibleClientPresence presence)
        {
            presence = default(CompatibleClientPresence);
            // Oversized or blank payloads are rejected before splitting, which caps the work done
            // on peer-supplied text.
            if (nowUnixSeconds <= 0L ||
                string.IsNullOrWhiteSpace(payload) ||
                payload.Length > MaximumPayloadCharacters)
            {
                return false;
            }

            string[] segments = payload.Split('|');
            int version;
            long publishedAt;
            // NumberStyles.None rejects signs, spaces and separators, so "+1|1000" and "1| 1000"
            // fail, as does any payload with other than one '|'.
            if (segments.Length != 2 ||
                !int.TryParse(
                    segments[0],
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out version) ||
                version != ProtocolVersion ||
                !long.TryParse(
                    segments[1],
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out publishedAt) ||
                publishedAt <= 0L)
            {
                return false;
            }

            // With now 1000, a publish time of 985 (age 15) passes and 984 fails; 1003 (3 seconds
            // ahead) passes and 1004 fails.
            long age = nowUnixSeconds - publishedAt;
            if (age > FreshnessSeconds || age < -MaximumFutureSkewSeconds)
            {
                return false;
            }

            presence = new CompatibleClientPresence(version, publishedAt);
            return true;
        }
    }
}
