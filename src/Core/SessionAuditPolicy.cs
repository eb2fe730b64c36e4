/*
 * Builds the one-line JSON strings stored in the chat audit file, with one builder for each record
 * kind: chat, notification, run-marker and moderation. Each builder opens a StringBuilder with
 * Begin, appends its own fields through Field and closes with End, so the key order in a written
 * line is exactly the call order in the code. Nothing is kept between calls, so the builders can
 * run in any order.
 */
using System.Globalization;
using System.Text;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// One JSON object per line of the local chat audit file. Every record starts with its kind
    /// and UTC time and ends with the lobby id; strings are escaped like the host journal's.
    /// </summary>
    internal static class SessionAuditPolicy
    {
        internal static string BuildChatRecord(string utc, string channel, int nativeRowIndex,
            string identityClassification, string viewerRole, string trustedRole, string trustedSteamId,
            string displayNameRaw, string trustedRosterNameRaw, string trustedPersona, string messageRaw,
            string lobbyId)
        {
            StringBuilder json = Begin("chat", utc);
            Field(json, "channel", channel);
            // Written as a bare JSON number rather than through Field, and formatted in the
            // invariant culture so the digits and minus sign never depend on the player's locale;
            // -1 becomes ,"nativeRowIndex":-1.
            json.Append(",\"nativeRowIndex\":").Append(nativeRowIndex.ToString(CultureInfo.InvariantCulture));
            Field(json, "identity", identityClassification);
            Field(json, "viewerRole", viewerRole);
            Field(json, "trustedRole", trustedRole);
            Field(json, "trustedSteamId", trustedSteamId);
            Field(json, "displayName", displayNameRaw);
            Field(json, "trustedRosterName", trustedRosterNameRaw);
            Field(json, "trustedPersona", trustedPersona);
            Field(json, "message", messageRaw);
            return End(json, lobbyId);
        }

        internal static string BuildNotificationRecord(string utc, string text, string lobbyId)
        {
            StringBuilder json = Begin("notification", utc);
            Field(json, "text", text);
            return End(json, lobbyId);
        }

        internal static string BuildRunMarkerRecord(string utc, string classification, string ageBucket,
            string markerFileName)
        {
            StringBuilder json = Begin("run-marker", utc);
            Field(json, "priorRun", classification);
            Field(json, "heartbeatAge", ageBucket);
            Field(json, "marker", markerFileName);
            // Run markers have no lobby, but End still writes a lobbyId key with an empty value,
            // so lobbyId stays the last key of every record kind.
            return End(json, string.Empty);
        }

        internal static string BuildModerationRecord(string utc, string action, string source, string outcome,
            string steamId, string displayNameRaw, string persona, string lobbyId, string issuerSteamId,
            string incidentId, string targetRole)
        {
            StringBuilder json = Begin("moderation", utc);
            Field(json, "action", action);
            Field(json, "source", source);
            Field(json, "outcome", outcome);
            Field(json, "steamId", steamId);
            Field(json, "displayName", displayNameRaw);
            Field(json, "persona", persona);
            Field(json, "issuerSteamId", issuerSteamId);
            Field(json, "incidentId", incidentId);
            Field(json, "targetRole", targetRole);
            return End(json, lobbyId);
        }

        private static StringBuilder Begin(string kind, string utc)
        {
            var json = new StringBuilder(256);
            // The kind and every field name are appended without escaping, so they must stay plain
            // literals with no quotes or backslashes; only values go through the escape.
            json.Append("{\"kind\":\"").Append(kind).Append('"');
            Field(json, "utc", utc);
            return json;
        }

        private static string End(StringBuilder json, string lobbyId)
        {
            Field(json, "lobbyId", lobbyId);
            // BuildNotificationRecord("T", "hi", "L") yields
            // {"kind":"notification","utc":"T","text":"hi","lobbyId":"L"}. No line break is added
            // here.
            return json.Append('}').ToString();
        }

        private static void Field(StringBuilder json, string name, string value)
        {
            // Each field starts with a comma, which works because Begin always writes kind first.
            // A null value becomes an empty string before escaping, so null and empty are both
            // written as "".
            json.Append(",\"").Append(name).Append("\":\"")
                .Append(HostJournalFormat.Escape(value ?? string.Empty)).Append('"');
        }
    }
}
