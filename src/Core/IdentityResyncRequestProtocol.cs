/*
 * Encodes, validates and ages the pipe-delimited identity-resync request, and decides from two
 * runtime snapshots whether a resync is needed and why. TryBuild and TryParse apply the same field
 * rules and the same 256-byte UTF-8 cap, so a payload TryBuild emits parses back into the same
 * values. IsFresh then bounds the parsed issue time against the current clock.
 * IdentityResyncRuntimeShape holds the compared state. IdentityResyncTriggerPolicy.Classify maps
 * the difference between a before shape and an after shape to one trigger, and AdvancesGeneration
 * tells which triggers advance the generation.
 */
using System;
using System.Globalization;
using System.Text;

namespace GalsaVia.QoLTweaks.Core
{
    internal static class IdentityResyncRequestProtocol
    {
        /// <summary>
        /// Member-data key the payload is stored under; the payload also carries its own "v1" tag,
        /// which TryParse checks.
        /// </summary>
        internal const string MemberDataKey = "galsavia_idsync_request_v1";
        /// <summary>
        /// The cap counts UTF-8 bytes, not characters, and is checked in both TryBuild and
        /// TryParse.
        /// </summary>
        internal const int MaximumPayloadBytes = 256;
        /// <summary>
        /// IsFresh uses this together with FutureSkewSeconds; see the example there.
        /// </summary>
        internal const long TimeToLiveSeconds = 15;
        private const long FutureSkewSeconds = 2;

        /// <summary>
        /// Every field is validated before formatting, so a failed call leaves payload empty. On
        /// success the payload has the form
        /// "v1|request|lobbyFp|generation|capabilityFp|issued|nonce", with numbers written in
        /// invariant culture.
        /// </summary>
        internal static bool TryBuild(
            string lobbyFingerprint,
            long generation,
            string capabilityFingerprint,
            long issuedUnixSeconds,
            string nonce,
            out string payload,
            out string error)
        {
            payload = string.Empty;
            error = string.Empty;
            if (!IsFingerprint(lobbyFingerprint) ||
                !IsFingerprint(capabilityFingerprint) ||
                generation <= 0 ||
                issuedUnixSeconds <= 0 ||
                !IsNonce(nonce))
            {
                error = "Identity-resync request fields were invalid.";
                return false;
            }

            payload = string.Join("|", new string[]
            {
                "v1",
                "request",
                lobbyFingerprint,
                generation.ToString(CultureInfo.InvariantCulture),
                capabilityFingerprint,
                issuedUnixSeconds.ToString(CultureInfo.InvariantCulture),
                nonce
            });
            // The size is measured on the finished string, separators included, and payload is
            // reset on failure so callers never receive an oversized value.
            if (Encoding.UTF8.GetByteCount(payload) > MaximumPayloadBytes)
            {
                payload = string.Empty;
                error = "Identity-resync request exceeded the 256-byte member-data limit.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Mirrors TryBuild: exactly seven '|' parts, the literal "v1" and "request" tags, and the
        /// same field rules. On any failure, request is a default IdentityResyncRequest, not null.
        /// </summary>
        internal static bool TryParse(string payload, out IdentityResyncRequest request, out string error)
        {
            request = new IdentityResyncRequest();
            error = string.Empty;
            if (string.IsNullOrWhiteSpace(payload) ||
                Encoding.UTF8.GetByteCount(payload) > MaximumPayloadBytes)
            {
                error = "Identity-resync request was empty or oversized.";
                return false;
            }

            string[] parts = payload.Split(new char[] { '|' });
            long generation;
            long issuedUnixSeconds;
            // NumberStyles.None rejects signs, whitespace and thousands separators, so "+5", " 5"
            // and "-1" all fail, as does a number above long.MaxValue.
            if (parts.Length != 7 ||
                !string.Equals(parts[0], "v1", StringComparison.Ordinal) ||
                !string.Equals(parts[1], "request", StringComparison.Ordinal) ||
                !IsFingerprint(parts[2]) ||
                !long.TryParse(
                    parts[3],
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out generation) ||
                generation <= 0 ||
                !IsFingerprint(parts[4]) ||
                !long.TryParse(
                    parts[5],
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out issuedUnixSeconds) ||
                issuedUnixSeconds <= 0 ||
                !IsNonce(parts[6]))
            {
                error = "Identity-resync request format or version was invalid.";
                return false;
            }

            // Version is fixed at 1 because only the "v1" tag gets past the checks above.
            request = new IdentityResyncRequest
            {
                Version = 1,
                LobbyFingerprint = parts[2],
                Generation = generation,
                CapabilityFingerprint = parts[4],
                IssuedUnixSeconds = issuedUnixSeconds,
                Nonce = parts[6]
            };
            return true;
        }

        /// <summary>
        /// A null request is never fresh. For a request issued at 1000, now must lie in 998..1015,
        /// which allows 2 s of clock skew ahead and 15 s of age.
        /// </summary>
        internal static bool IsFresh(IdentityResyncRequest request, long nowUnixSeconds)
        {
            return request != null &&
                   request.IssuedUnixSeconds <= nowUnixSeconds + FutureSkewSeconds &&
                   nowUnixSeconds - request.IssuedUnixSeconds <= TimeToLiveSeconds;
        }

        /// <summary>
        /// Null parts count as empty before joining, so (null, "x") and ("", "x") give the same
        /// fingerprint, and the result always passes IsFingerprint.
        /// </summary>
        internal static string FingerprintScope(string lobbyIdentity, string ownerIdentity)
        {
            return Fingerprint((lobbyIdentity ?? string.Empty) + "|" + (ownerIdentity ?? string.Empty));
        }

        internal static string FingerprintCapability(string capability)
        {
            return Fingerprint(capability ?? string.Empty);
        }

        /// <summary>
        /// Uses the same 64-bit FNV-1a hash as IdentityAuthorityFingerprintPolicy; "X16" pads with
        /// leading zeros, so the result is always 16 characters.
        /// </summary>
        private static string Fingerprint(string value)
        {
            ulong hash = 14695981039346656037;
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            for (int i = 0; i < bytes.Length; i++)
            {
                hash ^= bytes[i];
                hash *= 1099511628211;
            }

            return hash.ToString("X16", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Accepts only the exact "X16" shape: 16 characters of 0-9 or A-F. Lowercase hex is
        /// rejected.
        /// </summary>
        private static bool IsFingerprint(string value)
        {
            if (value == null || value.Length != 16)
            {
                return false;
            }

            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                bool numberOrUppercase = (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F');
                if (!numberOrUppercase)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// char.IsLetterOrDigit also admits non-ASCII letters and digits, so a nonce does not have
        /// to be ASCII.
        /// </summary>
        private static bool IsNonce(string value)
        {
            if (value == null || value.Length != 16)
            {
                return false;
            }

            for (int i = 0; i < value.Length; i++)
            {
                if (!char.IsLetterOrDigit(value[i]))
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// The state Classify compares. The constructor turns null strings into empty ones and clamps a
    /// negative row count to 0, so comparisons never meet null or a negative count.
    /// </summary>
    internal readonly struct IdentityResyncRuntimeShape
    {
        internal IdentityResyncRuntimeShape(
            string lobbyFingerprint,
            string ownerFingerprint,
            int panelToken,
            int activeRows,
            long rowSignature,
            string steamMembershipFingerprint,
            string purrNetMembershipFingerprint)
        {
            LobbyFingerprint = lobbyFingerprint ?? string.Empty;
            OwnerFingerprint = ownerFingerprint ?? string.Empty;
            PanelToken = panelToken;
            ActiveRows = Math.Max(0, activeRows);
            RowSignature = rowSignature;
            SteamMembershipFingerprint = steamMembershipFingerprint ?? string.Empty;
            PurrNetMembershipFingerprint = purrNetMembershipFingerprint ?? string.Empty;
        }

        internal string LobbyFingerprint { get; }
        internal string OwnerFingerprint { get; }
        internal int PanelToken { get; }
        internal int ActiveRows { get; }
        internal long RowSignature { get; }
        internal string SteamMembershipFingerprint { get; }
        internal string PurrNetMembershipFingerprint { get; }
        /// <summary>
        /// Both the lobby and owner fingerprints must be non-empty. A shape missing either one is
        /// treated as having no identity.
        /// </summary>
        internal bool Available =>
            LobbyFingerprint.Length > 0 && OwnerFingerprint.Length > 0;
    }

    internal static class IdentityResyncTriggerPolicy
    {
        /// <summary>
        /// None, and any trigger not listed here, returns false.
        /// </summary>
        internal static bool AdvancesGeneration(IdentityResyncTrigger trigger)
        {
            return trigger == IdentityResyncTrigger.RowInitialized ||
                   trigger == IdentityResyncTrigger.RowDisabledOrDespawned ||
                   trigger == IdentityResyncTrigger.LobbyOrOwnerIdentityChanged ||
                   trigger == IdentityResyncTrigger.PanelReplacement ||
                   trigger == IdentityResyncTrigger.AuthorityMembershipChanged;
        }

        /// <summary>
        /// Checks run in a fixed priority order and the first match wins. For example, a lobby
        /// change together with a row change reports only LobbyOrOwnerIdentityChanged.
        /// </summary>
        internal static IdentityResyncTrigger Classify(
            IdentityResyncRuntimeShape before,
            IdentityResyncRuntimeShape after)
        {
            // An unavailable after-shape yields None whatever the before-shape was, so losing
            // identity never triggers a resync by itself.
            if (!after.Available)
            {
                return IdentityResyncTrigger.None;
            }

            // Going from unavailable to available also counts as an identity change.
            if (!before.Available ||
                !string.Equals(before.LobbyFingerprint, after.LobbyFingerprint, StringComparison.Ordinal) ||
                !string.Equals(before.OwnerFingerprint, after.OwnerFingerprint, StringComparison.Ordinal))
            {
                return IdentityResyncTrigger.LobbyOrOwnerIdentityChanged;
            }

            if (before.PanelToken != after.PanelToken)
            {
                return IdentityResyncTrigger.PanelReplacement;
            }

            if (!string.Equals(before.SteamMembershipFingerprint, after.SteamMembershipFingerprint, StringComparison.Ordinal) ||
                !string.Equals(before.PurrNetMembershipFingerprint, after.PurrNetMembershipFingerprint, StringComparison.Ordinal))
            {
                return IdentityResyncTrigger.AuthorityMembershipChanged;
            }

            // A drop in row count takes precedence over a signature change: going from 5 rows to 4
            // with a new signature returns RowDisabledOrDespawned.
            if (after.ActiveRows < before.ActiveRows)
            {
                return IdentityResyncTrigger.RowDisabledOrDespawned;
            }

            // An equal count with a different signature, such as 4 rows to 4 rows with a signature
            // going from 10 to 11, also counts as RowInitialized.
            if (after.ActiveRows > before.ActiveRows || after.RowSignature != before.RowSignature)
            {
                return IdentityResyncTrigger.RowInitialized;
            }

            return IdentityResyncTrigger.None;
        }
    }

}
