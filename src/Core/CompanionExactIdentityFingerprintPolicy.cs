/*
 * Builds a canonical text fingerprint of a lobby's identity: the lobby, owner and local IDs, the
 * member and helper SteamIDs, and the verified rows that tie a SteamID to a PurrNet ID and a
 * native transform instance ID. Inputs are checked first, and any missing, misaligned, duplicated
 * or out-of-lobby value fails with a reason and an empty fingerprint. Sets and rows are written in
 * ordinal order with length-prefixed fields, so the same data in any input order gives the same
 * string. The shorter overload only discards the reason.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace GalsaVia.QoLTweaks.Core
{
    internal static class CompanionExactIdentityFingerprintPolicy
    {
        /// <summary>
        /// One verified identity tuple, built from the three verified lists at the same index.
        /// </summary>
        private readonly struct ExactRow
        {
            internal ExactRow(string steamId, ulong purrNetId, int transformInstanceId)
            {
                SteamId = steamId;
                PurrNetId = purrNetId;
                TransformInstanceId = transformInstanceId;
            }

            internal string SteamId { get; }
            internal ulong PurrNetId { get; }
            internal int TransformInstanceId { get; }
        }

        /// <summary>
        /// Same checks and result as the full overload, without the failure reason.
        /// </summary>
        internal static bool TryBuildFingerprint(
            ulong lobbyId,
            ulong ownerSteamId,
            ulong localSteamId,
            IReadOnlyList<string> lobbyMemberSteamIds,
            IReadOnlyList<string> helperSteamIds,
            IReadOnlyList<string> verifiedSteamIds,
            IReadOnlyList<ulong> verifiedPurrNetIds,
            IReadOnlyList<int> verifiedTransformInstanceIds,
            out string fingerprint)
        {
            string ignoredReason;
            return TryBuildFingerprint(
                lobbyId,
                ownerSteamId,
                localSteamId,
                lobbyMemberSteamIds,
                helperSteamIds,
                verifiedSteamIds,
                verifiedPurrNetIds,
                verifiedTransformInstanceIds,
                out fingerprint,
                out ignoredReason);
        }

        internal static bool TryBuildFingerprint(
            ulong lobbyId,
            ulong ownerSteamId,
            ulong localSteamId,
            IReadOnlyList<string> lobbyMemberSteamIds,
            IReadOnlyList<string> helperSteamIds,
            IReadOnlyList<string> verifiedSteamIds,
            IReadOnlyList<ulong> verifiedPurrNetIds,
            IReadOnlyList<int> verifiedTransformInstanceIds,
            out string fingerprint,
            out string reason)
        {
            fingerprint = string.Empty;
            reason = string.Empty;
            // Zero IDs, null lists, an empty member or verified list, or verified lists of
            // different lengths all fail here; the helper list may be empty.
            if (lobbyId == 0UL || ownerSteamId == 0UL || localSteamId == 0UL ||
                lobbyMemberSteamIds == null || helperSteamIds == null ||
                verifiedSteamIds == null || verifiedPurrNetIds == null ||
                verifiedTransformInstanceIds == null ||
                lobbyMemberSteamIds.Count == 0 || verifiedSteamIds.Count == 0 ||
                verifiedSteamIds.Count != verifiedPurrNetIds.Count ||
                verifiedSteamIds.Count != verifiedTransformInstanceIds.Count)
            {
                reason = "required lobby or exact-row identity data is missing or misaligned";
                return false;
            }
            // A set smaller than its list shows a duplicate member; owner and local are compared
            // in their invariant decimal form.
            HashSet<string> members = new HashSet<string>(lobbyMemberSteamIds, StringComparer.Ordinal);
            if (members.Count != lobbyMemberSteamIds.Count ||
                members.Any(string.IsNullOrWhiteSpace) ||
                !members.Contains(ownerSteamId.ToString(CultureInfo.InvariantCulture)) ||
                !members.Contains(localSteamId.ToString(CultureInfo.InvariantCulture)))
            {
                reason = "Steam lobby membership is invalid, duplicated, or missing the owner/local identity";
                return false;
            }
            HashSet<string> helpers = new HashSet<string>(helperSteamIds, StringComparer.Ordinal);
            // Helpers follow the same no-duplicate, no-blank rule and must also be current
            // members.
            if (helpers.Count != helperSteamIds.Count || helpers.Any(string.IsNullOrWhiteSpace)) {
                reason = "published helper identities are empty or duplicated";
                return false;
            }
            if (helpers.Any(helper => !members.Contains(helper))) {
                reason = "published helper is not a current Steam lobby member";
                return false;
            }
            List<ExactRow> rows = new List<ExactRow>(verifiedSteamIds.Count);
            HashSet<string> steamSeen = new HashSet<string>(StringComparer.Ordinal);
            HashSet<ulong> purrSeen = new HashSet<ulong>();
            HashSet<int> transformSeen = new HashSet<int>();
            // Each row's SteamID must be a lobby member, its PurrNet and transform IDs must be
            // non-zero, and none of the three may repeat across rows; members need not all have a
            // row.
            for (int index = 0; index < verifiedSteamIds.Count; index++) {
                string steamId = verifiedSteamIds[index];
                ulong purrNetId = verifiedPurrNetIds[index];
                int transformId = verifiedTransformInstanceIds[index];
                if (string.IsNullOrWhiteSpace(steamId) || !members.Contains(steamId) ||
                    purrNetId == 0UL || transformId == 0 ||
                    !steamSeen.Add(steamId) || !purrSeen.Add(purrNetId) || !transformSeen.Add(transformId)) {
                    reason = "verified Steam/PurrNet/native-transform tuples are invalid, duplicated, or outside the current lobby";
                    return false;
                }
                rows.Add(new ExactRow(steamId, purrNetId, transformId));
            }

            StringBuilder canonical = new StringBuilder(256);
            Append(canonical, "scope", "companion-exact-v1");
            Append(canonical, "lobby", lobbyId.ToString(CultureInfo.InvariantCulture));
            Append(canonical, "owner", ownerSteamId.ToString(CultureInfo.InvariantCulture));
            Append(canonical, "local", localSteamId.ToString(CultureInfo.InvariantCulture));
            // Ordinal sorting makes the fingerprint independent of the order in which Steam or the
            // caller listed the IDs.
            foreach (string item in members.OrderBy(value => value, StringComparer.Ordinal))
            {
                Append(canonical, "member", item);
            }
            foreach (string helper in helpers.OrderBy(value => value, StringComparer.Ordinal)) {
                Append(canonical, "helper", helper);
            }
            // SteamIDs are unique across rows, so sorting by them alone gives a fixed row order.
            foreach (ExactRow row in rows.OrderBy(value => value.SteamId, StringComparer.Ordinal))
            {
                Append(canonical, "steam", row.SteamId);
                Append(canonical, "purr", row.PurrNetId.ToString(CultureInfo.InvariantCulture));
                Append(canonical, "transform", row.TransformInstanceId.ToString(CultureInfo.InvariantCulture));
            }
            fingerprint = canonical.ToString();
            if (fingerprint.Length == 0)
            {
                reason = "canonical exact-row identity fingerprint is empty";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes "label:length:value;", so "lobby" with "123" becomes "lobby:3:123;". The length
        /// prefix stops a value containing ':' or ';' from being read as a field boundary. Value
        /// must be non-null; every caller passes a value already checked or built from a number.
        /// </summary>
        private static void Append(StringBuilder destination, string label, string value)
        {
            destination.Append(label);
            destination.Append(':');
            destination.Append(value.Length.ToString(CultureInfo.InvariantCulture));
            destination.Append(':');
            destination.Append(value);
            destination.Append(';');
        }
    }
}
