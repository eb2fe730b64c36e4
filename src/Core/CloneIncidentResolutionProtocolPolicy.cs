/*
 * Encodes and checks requests to resolve a clone incident. Three text forms carry the same five
 * fields: a colon-separated chat command under Prefix, a pipe-separated member-data value under
 * "v2|", and a pipe-separated lobby value led by an owner ID. Every form is validated by
 * rebuilding the colon command and running TryParseRequest, so the field rules sit in one method.
 * A request counts as fresh for 15 seconds and a lobby value for 300, and both allow up to 2
 * seconds into the future.
 */
using System;

namespace GalsaVia.QoLTweaks.Core
{
    internal readonly struct CloneIncidentResolutionRequest
    {
        internal CloneIncidentResolutionRequest(string victimSteamId, string suspectSteamId,
            string stableId, long issuedUnixSeconds, string nonce)
        {
            VictimSteamId = victimSteamId;
            SuspectSteamId = suspectSteamId;
            StableId = stableId;
            IssuedUnixSeconds = issuedUnixSeconds;
            Nonce = nonce;
        }
        internal string VictimSteamId { get; }
        internal string SuspectSteamId { get; }
        internal string StableId { get; }
        internal long IssuedUnixSeconds { get; }
        internal string Nonce { get; }
    }

    internal static class CloneIncidentResolutionProtocolPolicy
    {
        internal const string Prefix = "!bsincident:v1:resolve:";
        internal const string MemberDataKey = "galsavia_incident_request_v2";
        internal const string MemberDataPrefix = "v2|";
        internal const string LobbyDataKey = "galsavia_clone_resolution";
        internal const int RequestExpirySeconds = 15;
        internal const int LobbyResolutionExpirySeconds = 300;

        internal static string BuildRequest(string victimSteamId, string suspectSteamId,
            string stableId, long issuedUnixSeconds, string nonce)
        {
            // No field is checked here. A field containing ":" produces text that TryParseRequest
            // later rejects, because the split no longer gives five parts.
            return Prefix + victimSteamId + ":" + suspectSteamId + ":" + stableId + ":"
                + issuedUnixSeconds.ToString() + ":" + nonce;
        }

        internal static string BuildMemberDataRequest(string victimSteamId, string suspectSteamId,
            string stableId, long issuedUnixSeconds, string nonce)
        {
            CloneIncidentResolutionRequest candidate;
            // The fields are validated by building and parsing the colon form first, so invalid
            // input yields an empty string instead of a malformed value.
            if (!TryParseRequest(BuildRequest(victimSteamId, suspectSteamId, stableId,
                issuedUnixSeconds, nonce), out candidate))
                return string.Empty;
            return MemberDataPrefix + victimSteamId + "|" + suspectSteamId + "|" + stableId
                + "|" + issuedUnixSeconds.ToString() + "|" + nonce;
        }

        internal static bool TryParseMemberDataRequest(string value,
            out CloneIncidentResolutionRequest request)
        {
            request = default;
            if (string.IsNullOrWhiteSpace(value)
                || !value.StartsWith(MemberDataPrefix, StringComparison.Ordinal))
                return false;
            string[] parts = value.Substring(MemberDataPrefix.Length).Split('|');
            // Exactly five pipe fields are required, and they are rejoined with colons. A field
            // holding ":" therefore splits further and fails.
            return parts.Length == 5
                && TryParseRequest(Prefix + string.Join(":", parts), out request);
        }

        internal static bool TryParseRequest(string text, out CloneIncidentResolutionRequest request)
        {
            request = default;
            if (string.IsNullOrWhiteSpace(text)
                || !text.StartsWith(Prefix, StringComparison.Ordinal)) return false;
            string[] parts = text.Substring(Prefix.Length).Split(':');
            long issued;
            if (parts.Length != 5 || !ModerationProtocolPolicy.IsSteamId64(parts[0])
                || !ModerationProtocolPolicy.IsSteamId64(parts[1])
                || string.Equals(parts[0], parts[1], StringComparison.Ordinal)
                || !IsStableId(parts[2]) || !long.TryParse(parts[3], out issued)
                || issued <= 0 || !IsNonce(parts[4])) return false;
            request = new CloneIncidentResolutionRequest(parts[0], parts[1], parts[2], issued, parts[4]);
            return true;
        }

        internal static bool IsFresh(CloneIncidentResolutionRequest request, long nowUnixSeconds)
        {
            // Age must be between -2 and 15 inclusive. For example, a request issued at 1000 is
            // fresh for now values 998 through 1015.
            long age = nowUnixSeconds - request.IssuedUnixSeconds;
            return age >= -2 && age <= RequestExpirySeconds;
        }

        internal static string BuildLobbyValue(string ownerSteamId,
            CloneIncidentResolutionRequest request)
        {
            // The lobby form places the stable ID before the victim and suspect, which differs
            // from the request order.
            return ownerSteamId + "|" + request.StableId + "|" + request.VictimSteamId
                + "|" + request.SuspectSteamId + "|" + request.IssuedUnixSeconds.ToString()
                + "|" + request.Nonce;
        }

        internal static bool TryParseLobbyValue(string value, string expectedOwnerSteamId,
            long nowUnixSeconds, out CloneIncidentResolutionRequest request)
        {
            request = default;
            string[] parts = (value ?? string.Empty).Split('|');
            if (parts.Length != 6 || !string.Equals(parts[0], expectedOwnerSteamId, StringComparison.Ordinal))
                return false;
            // The fields are put back into request order (victim, suspect, stable ID, issued,
            // nonce) before parsing. The owner must equal the expected ID exactly.
            if (!TryParseRequest(Prefix + parts[2] + ":" + parts[3] + ":" + parts[1]
                + ":" + parts[4] + ":" + parts[5], out request)) return false;
            long age = nowUnixSeconds - request.IssuedUnixSeconds;
            return age >= -2 && age <= LobbyResolutionExpirySeconds;
        }

        private static bool IsStableId(string value)
        {
            // Only uppercase hex is accepted, matching the X8 format from the ledger's
            // BuildStableId. A lowercase "i" or lowercase hex digits fail.
            if (value == null || value.Length != 9 || value[0] != 'I') return false;
            for (int index = 1; index < value.Length; index++)
            {
                char item = value[index];
                if ((item < '0' || item > '9') && (item < 'A' || item > 'F')) return false;
            }
            return true;
        }
        private static bool IsNonce(string value)
        {
            if (value == null || value.Length < 8 || value.Length > 24) return false;
            foreach (char item in value)
                if (!char.IsLetterOrDigit(item)) return false;
            return true;
        }
    }
}
