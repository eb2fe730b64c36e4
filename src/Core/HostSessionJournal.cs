/*
 * Defines the journal row, which is either an action or a status snapshot, along with two
 * renderers, a fixed-capacity ring and the rule for writing status rows. Callers build rows with
 * ForAction or ForStatus and add them to a HostJournalRing. SnapshotNewestFirst then feeds the box
 * policy. ToJsonLine gives the machine form and ToDisplayLine the human form of the same row.
 * StatusKey and HostJournalStatusPolicy.ShouldWrite together decide whether a new status row is
 * due.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GalsaVia.QoLTweaks.Core
{
    // A fixed-size ledger carries every key a human needs after a restart: who acted, from
    // which surface, against whom, the label, whether it worked, and the exact result
    // sentence. Metadata is deliberately absent — a STEAM id is the whole durable identity.
    // Status transitions are the second row kind.
    internal sealed class HostJournalRow
    {
        /// <summary>
        /// Fields are public and mutable. Each factory fills only the fields of its kind, and the
        /// rest keep their defaults (empty strings, zero or false).
        /// </summary>
        public HostJournalRowKind Kind;
        public long UtcTicks;
        public bool Success;
        public bool IsHost;
        public bool LobbyValid;
        public int SteamCount;
        public int SteamLimit;
        public int LiveRoster;
        public int TransportVerified;
        public string Actor = string.Empty;
        public string ActorRole = string.Empty;
        public string Surface = string.Empty;
        public string Action = string.Empty;
        public string TargetSteamId = string.Empty;
        public string TargetName = string.Empty;
        public string TargetPurrNetId = string.Empty;
        public string Label = string.Empty;
        public string Result = string.Empty;
        public string HostHealth = string.Empty;

        internal static HostJournalRow ForAction(
            long utcTicks,
            string actor,
            string actorRole,
            string surface,
            string action,
            string targetSteamId,
            string targetName,
            string targetPurrNetId,
            string label,
            bool success,
            string result)
        {
            return new HostJournalRow
            {
                Kind = HostJournalRowKind.Action,
                UtcTicks = utcTicks,
                Actor = actor ?? string.Empty,
                ActorRole = actorRole ?? string.Empty,
                Surface = surface ?? string.Empty,
                Action = action ?? string.Empty,
                TargetSteamId = targetSteamId ?? string.Empty,
                TargetName = targetName ?? string.Empty,
                TargetPurrNetId = targetPurrNetId ?? string.Empty,
                Label = label ?? string.Empty,
                Success = success,
                Result = result ?? string.Empty
            };
        }

        internal static HostJournalRow ForStatus(
            long utcTicks,
            bool isHost,
            bool lobbyValid,
            int steamCount,
            int steamLimit,
            int liveRoster,
            int transportVerified,
            string hostHealth)
        {
            return new HostJournalRow
            {
                Kind = HostJournalRowKind.Status,
                UtcTicks = utcTicks,
                IsHost = isHost,
                LobbyValid = lobbyValid,
                SteamCount = steamCount,
                SteamLimit = steamLimit,
                LiveRoster = liveRoster,
                TransportVerified = transportVerified,
                HostHealth = hostHealth ?? string.Empty
            };
        }

        // Changes in any of these produce a new row; counter changes alone do not.
        internal string StatusKey()
        {
            // For example, a host with a valid lobby and health "ok" gives "h|v|ok". A change in
            // SteamCount, LiveRoster or TransportVerified leaves the key unchanged.
            return string.Join("|", IsHost ? "h" : "g", LobbyValid ? "v" : "x", HostHealth);
        }
    }

    // Pure formats; changing a key is a format change and must bump Version. Two renderers
    // over one row: JSONL is the stable machine-readable form (always the invariant
    // culture - machines get one shape), and the display line is what a player reads and
    // copies back to a helper.
    internal static class HostJournalFormat
    {
        internal const int Version = 1;
        /// <summary>
        /// The cap applies only to string fields written through Field in the JSON form. The
        /// display line is not truncated.
        /// </summary>
        private const int MaximumFieldCharacters = 240;

        internal static string ToJsonLine(HostJournalRow row)
        {
            var builder = new StringBuilder(320);
            // The version is written first so a reader can pick the schema before reading other
            // keys.
            builder.Append("{\"v\":").Append(Version.ToString(CultureInfo.InvariantCulture));
            builder.Append(",\"kind\":\"")
                .Append(row.Kind == HostJournalRowKind.Action ? "action" : "status").Append('"');
            // Second precision only, with literal T and Z, so sub-second ticks are dropped from
            // the JSON form.
            builder.Append(",\"utc\":\"")
                .Append(new DateTime(row.UtcTicks, DateTimeKind.Utc).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture))
                .Append('"');
            // The row kind decides the whole field set: action rows carry no status counters, and
            // status rows carry no actor or target fields.
            if (row.Kind == HostJournalRowKind.Action)
            {
                Field(builder, "actor", row.Actor);
                Field(builder, "actorRole", row.ActorRole);
                Field(builder, "surface", row.Surface);
                Field(builder, "action", row.Action);
                Field(builder, "targetSteamId", row.TargetSteamId);
                Field(builder, "targetName", row.TargetName);
                Field(builder, "targetPurrNetId", row.TargetPurrNetId);
                Field(builder, "label", row.Label);
                // Booleans and numbers are written bare, not as quoted strings.
                builder.Append(",\"success\":").Append(row.Success ? "true" : "false");
                Field(builder, "result", row.Result);
            }
            else
            {
                builder.Append(",\"host\":").Append(row.IsHost ? "true" : "false");
                builder.Append(",\"lobbyValid\":").Append(row.LobbyValid ? "true" : "false");
                builder.Append(",\"steamCount\":").Append(row.SteamCount.ToString(CultureInfo.InvariantCulture));
                builder.Append(",\"steamLimit\":").Append(row.SteamLimit.ToString(CultureInfo.InvariantCulture));
                builder.Append(",\"liveRoster\":").Append(row.LiveRoster.ToString(CultureInfo.InvariantCulture));
                builder.Append(",\"transportVerified\":").Append(row.TransportVerified.ToString(CultureInfo.InvariantCulture));
                Field(builder, "hostHealth", row.HostHealth);
            }

            builder.Append('}');
            return builder.ToString();
        }

        /// <summary>
        /// Neither escaping nor the length cap applies here. Text fields appear as stored, and the
        /// time is local HH:mm.
        /// </summary>
        internal static string ToDisplayLine(HostJournalRow row)
        {
            var local = new DateTime(row.UtcTicks, DateTimeKind.Utc).ToLocalTime();
            var time = local.ToString("HH:mm", CultureInfo.InvariantCulture);
            if (row.Kind == HostJournalRowKind.Action)
            {
                var verdict = row.Success ? "ok" : "refused";
                var tag = string.IsNullOrEmpty(row.Label) ? string.Empty : " [" + row.Label + "]";
                var who = string.IsNullOrEmpty(row.TargetName) ? string.Empty : row.TargetName + " ";
                // For a hypothetical row, this reads like "14:05 KICK by host (menu) -> Name 123
                // [tag] ok: result", where the name and tag parts vanish when empty.
                return time + " " + row.Action.ToUpperInvariant() + " by " + row.ActorRole
                    + " (" + row.Surface + ") -> " + who + row.TargetSteamId + tag + " " + verdict + ": " + row.Result;
            }

            return time + " status: " + (row.IsHost ? "host" : "guest")
                + ", lobby " + (row.LobbyValid ? "valid" : "invalid")
                + ", steam " + row.SteamCount.ToString(CultureInfo.InvariantCulture) + "/" + row.SteamLimit.ToString(CultureInfo.InvariantCulture)
                + ", in game " + row.LiveRoster.ToString(CultureInfo.InvariantCulture)
                + ", matched " + row.TransportVerified.ToString(CultureInfo.InvariantCulture)
                + ", health " + row.HostHealth;
        }

        // Bound untrusted display text so one pasted essay cannot occupy the box or the
        // copy handoff.
        private static void Field(StringBuilder json, string name, string value)
        {
            // Truncation happens before escaping, so the 240 limit counts source characters, and
            // the escaped output can be longer.
            json.Append(",\"").Append(name).Append("\":\"").Append(Escape(Limit(value ?? string.Empty))).Append('"');
        }

        private static string Limit(string value)
        {
            return value.Length <= MaximumFieldCharacters ? value : value.Substring(0, MaximumFieldCharacters);
        }

        internal static string Escape(string value)
        {
            var builder = new StringBuilder(value.Length + 16);
            foreach (var character in value)
            {
                switch (character)
                {
                    case '"': builder.Append("\\\""); break;
                    case '\\': builder.Append("\\\\"); break;
                    case '\b': builder.Append("\\b"); break;
                    case '\f': builder.Append("\\f"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\t': builder.Append("\\t"); break;
                    default:
                        if (character < ' ')
                        {
                            builder.Append("\\u").Append(((int)character).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            builder.Append(character);
                        }

                        break;
                }
            }

            return builder.ToString();
        }
    }

    // Pure memory: the oldest entry is replaced silently and never counted as an error or
    // a warning.
    internal sealed class HostJournalRing
    {
        /// <summary>
        /// _next is the slot the next Add writes to, and _count grows until it reaches the
        /// capacity.
        /// </summary>
        private readonly HostJournalRow[] _rows;
        private int _next;
        private int _count;

        internal HostJournalRing(int capacity = 50)
        {
            // A capacity below 1 is raised to 1, so the modulus in Add never divides by zero.
            _rows = new HostJournalRow[Math.Max(1, capacity)];
        }

        internal int Capacity { get { return _rows.Length; } }

        internal int Count { get { return _count; } }

        internal void Add(HostJournalRow row)
        {
            // Once the ring is full, this overwrites the oldest row.
            _rows[_next] = row;
            _next = (_next + 1) % _rows.Length;
            if (_count < _rows.Length)
            {
                _count++;
            }
        }

        // The player reads newest-first.
        internal IReadOnlyList<HostJournalRow> SnapshotNewestFirst()
        {
            var newest = new List<HostJournalRow>(_count);
            for (var index = 1; index <= _count; index++)
            {
                // Adding _rows.Length keeps the index non-negative. With capacity 3, rows 1 to 4
                // added leave _next at 1, and the walk reads slots 0, 2 and 1, which hold rows 4,
                // 3 and 2.
                newest.Add(_rows[(_next - index + _rows.Length) % _rows.Length]);
            }

            return newest;
        }
    }

    // A quiet lobby is not front-page news; a change gets its own row, and a slow heartbeat
    // keeps recording a running session.
    internal static class HostJournalStatusPolicy
    {
        /// <summary>
        /// With the tolerance subtracted below, an unchanged status is rewritten after 285 seconds.
        /// </summary>
        internal const long HeartbeatTicks = 300L * TimeSpan.TicksPerSecond;
        internal const long HeartbeatToleranceTicks = 15L * TimeSpan.TicksPerSecond;

        /// <summary>
        /// A null lastKey, meaning nothing written yet, or a changed key always writes. Otherwise,
        /// with the last write at 0, now at 290 seconds gives true and 280 seconds gives false.
        /// </summary>
        internal static bool ShouldWrite(string lastKey, string key, long lastWriteUtcTicks, long nowUtcTicks)
        {
            if (lastKey == null || !string.Equals(lastKey, key, StringComparison.Ordinal))
            {
                return true;
            }

            return nowUtcTicks - lastWriteUtcTicks >= HeartbeatTicks - HeartbeatToleranceTicks;
        }
    }
}
