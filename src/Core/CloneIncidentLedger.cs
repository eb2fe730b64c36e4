/*
 * Keeps a per-lobby, in-memory list of clone incidents, each linking a victim Steam ID to a
 * suspect Steam ID. Record either merges an observation into the latest open incident for the same
 * ordered pair or appends a new one, with a sequential C-number and a hash-based stable ID. The
 * close methods move open incidents into a closed state, and closed incidents stay as history
 * until Prune, TrimToBound or ClearClosed removes them. Reset empties the shared static list and
 * restarts numbering.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// Mutable incident record with Unix-second timestamps. ClosedBySteamId is left empty unless
    /// Close received an actor that passes the Steam ID check.
    /// </summary>
    internal sealed class CloneIncident
    {
        internal string Id { get; set; } = string.Empty;
        internal string VictimSteamId { get; set; } = string.Empty;
        internal string SuspectSteamId { get; set; } = string.Empty;
        internal string VictimLabel { get; set; } = string.Empty;
        internal string SuspectLabel { get; set; } = string.Empty;
        internal string MatchType { get; set; } = string.Empty;
        internal string StableId { get; set; } = string.Empty;
        internal long FirstObservedUnixSeconds { get; set; }
        internal long LastObservedUnixSeconds { get; set; }
        internal CloneIncidentState State { get; set; }
        internal string ClosedBySteamId { get; set; } = string.Empty;
        internal long ClosedUnixSeconds { get; set; }
    }
    internal static class CloneIncidentLedger
    {
        /// <summary>
        /// At most 64 entries are targeted. Prune drops closed incidents last observed more than
        /// 7200 seconds (two hours) before the given time.
        /// </summary>
        private const int MaximumIncidents = 64;
        private const long MaximumIncidentAgeSeconds = 7200L;
        private static readonly List<CloneIncident> Incidents = new List<CloneIncident>();
        private static string _lobbyKey=string.Empty;
        private static int _nextIncident=1;
        /// <summary>
        /// Both views copy into arrays, so the returned lists do not change when the ledger changes
        /// afterward.
        /// </summary>
        internal static IReadOnlyList<CloneIncident> Snapshot => Incidents.Where(item =>
            item.State == CloneIncidentState.Open).ToArray();
        internal static IReadOnlyList<CloneIncident> HistorySnapshot => Incidents.ToArray();
        internal static void Reset(string lobbyKey)
        {
            _lobbyKey = (lobbyKey ?? string.Empty).Trim();
            // Numbering restarts at 1, so Ids such as C001 repeat between lobbies. StableId
            // depends only on the pair, not on this counter.
            _nextIncident = 1; Incidents.Clear();
        }
        /// <summary>
        /// Returns the merged or newly created incident, or null when the input is rejected.
        /// </summary>
        internal static CloneIncident Record(string victimSteamId, string suspectSteamId,
            string matchType, string victimLabel, string suspectLabel, long observedUnixSeconds)
        {
            // A pair is rejected if either ID fails the Steam ID check or both name the same
            // player.
            if (!ModerationProtocolPolicy.IsSteamId64(victimSteamId)
                || !ModerationProtocolPolicy.IsSteamId64(suspectSteamId)
                || string.Equals(victimSteamId, suspectSteamId, StringComparison.Ordinal))
                return null;
            // Pruning runs first, so old closed entries are removed before the new entry is
            // counted against the bound.
            Prune(observedUnixSeconds);
            // Only an open incident for the same ordered pair is reused. If the earlier one is
            // closed, a fresh incident is created with a new Id but the same StableId.
            CloneIncident existing = Incidents.LastOrDefault(item => item.State == CloneIncidentState.Open
                && string.Equals(item.VictimSteamId, victimSteamId, StringComparison.Ordinal)
                && string.Equals(item.SuspectSteamId, suspectSteamId, StringComparison.Ordinal));
            if (existing != null)
            {
                // Match types accumulate, so "avatar" followed by "name" gives "avatar+name".
                // Labels and the last-seen time are overwritten with the newest values.
                existing.MatchType = MergeMatch(existing.MatchType, matchType);
                existing.VictimLabel = SanitizeLabel(victimLabel); existing.SuspectLabel = SanitizeLabel(suspectLabel);
                existing.LastObservedUnixSeconds = observedUnixSeconds;
                return existing;
            }
            CloneIncident incident = new CloneIncident
            {
                Id = "C" + (_nextIncident++).ToString("000"),
                VictimSteamId = victimSteamId,
                SuspectSteamId = suspectSteamId,
                VictimLabel = SanitizeLabel(victimLabel),
                SuspectLabel = SanitizeLabel(suspectLabel),
                MatchType = NormalizeMatch(matchType),
                FirstObservedUnixSeconds = observedUnixSeconds,
                LastObservedUnixSeconds = observedUnixSeconds,
                StableId = BuildStableId(victimSteamId, suspectSteamId),
                State = CloneIncidentState.Open
            };
            Incidents.Add(incident);
            while (Incidents.Count > MaximumIncidents) Incidents.RemoveAt(0);
            return incident;
        }
        internal static bool TryResolveIncident(string incidentId, out CloneIncident incident)
        {
            // Matching ignores case and surrounding spaces, so " c001 " finds C001. Only open
            // incidents match, so an already closed Id returns false.
            incident = Incidents.LastOrDefault(item => item.State == CloneIncidentState.Open
                && string.Equals(item.Id, (incidentId ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));
            return incident != null;
        }
        internal static bool TryResolveStableIncident(string stableId, out CloneIncident incident)
        {
            incident = Incidents.LastOrDefault(item => item.State == CloneIncidentState.Open
                && string.Equals(item.StableId, (stableId ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));
            return incident != null;
        }
        /// <summary>
        /// The close methods differ only in the target state and in whether an actor ID is passed
        /// on for recording.
        /// </summary>
        internal static bool MarkResolved(string incidentId, string actorSteamId, long closedUnixSeconds)
        {
            if (!TryResolveIncident(incidentId, out CloneIncident incident)) return false;
            Close(incident, CloneIncidentState.Resolved, actorSteamId, closedUnixSeconds); return true;
        }
        internal static bool MarkResolvedPair(string victimSteamId, string suspectSteamId,
            string actorSteamId, long closedUnixSeconds)
        {
            // The pair is compared in order, ordinally, so swapping victim and suspect finds
            // nothing.
            CloneIncident incident = Incidents.LastOrDefault(item => item.State == CloneIncidentState.Open
                && string.Equals(item.VictimSteamId, victimSteamId, StringComparison.Ordinal)
                && string.Equals(item.SuspectSteamId, suspectSteamId, StringComparison.Ordinal));
            if (incident == null) return false;
            Close(incident, CloneIncidentState.Resolved, actorSteamId, closedUnixSeconds); return true;
        }
        internal static bool DismissLocal(string incidentId, long closedUnixSeconds)
        {
            if (!TryResolveIncident(incidentId, out CloneIncident incident)) return false;
            Close(incident, CloneIncidentState.DismissedLocal, string.Empty, closedUnixSeconds); return true;
        }
        internal static int DismissAllOpenLocal(long closedUnixSeconds)
        {
            // The open incidents are copied to an array first, so closing them does not disturb
            // the query being enumerated.
            CloneIncident[] open = Incidents.Where(item => item.State == CloneIncidentState.Open).ToArray();
            foreach (CloneIncident incident in open)
                Close(incident, CloneIncidentState.DismissedLocal, string.Empty, closedUnixSeconds);
            return open.Length;
        }
        internal static bool MarkStaleAbsent(string incidentId, long closedUnixSeconds)
        {
            if (!TryResolveIncident(incidentId, out CloneIncident incident)) return false;
            Close(incident, CloneIncidentState.StaleAbsent, string.Empty, closedUnixSeconds); return true;
        }
        internal static bool MarkNoLongerMatching(string incidentId, long closedUnixSeconds)
        {
            if (!TryResolveIncident(incidentId, out CloneIncident incident)) return false;
            Close(incident, CloneIncidentState.NoLongerMatching, string.Empty, closedUnixSeconds); return true;
        }
        /// <summary>
        /// Returns an empty array for an ID that fails the Steam ID check. Otherwise it closes each
        /// open incident naming the ID in either role and returns those incidents, now
        /// DismissedLocal.
        /// </summary>
        internal static IReadOnlyList<CloneIncident> DismissOpenForSteamId(string steamId, long closedUnixSeconds)
        {
            if (!ModerationProtocolPolicy.IsSteamId64(steamId)) return Array.Empty<CloneIncident>();
            CloneIncident[] incidents = Incidents.Where(item => item.State == CloneIncidentState.Open
                && (string.Equals(item.VictimSteamId, steamId, StringComparison.Ordinal)
                    || string.Equals(item.SuspectSteamId, steamId, StringComparison.Ordinal))).ToArray();
            foreach (CloneIncident incident in incidents)
                Close(incident, CloneIncidentState.DismissedLocal, string.Empty, closedUnixSeconds);
            return incidents;
        }
        internal static int ClearClosed()
        {
            int before = Incidents.Count;
            Incidents.RemoveAll(item => item.State != CloneIncidentState.Open);
            // The result is the number of closed entries removed; open incidents are kept.
            return before - Incidents.Count;
        }
        internal static void Prune(long nowUnixSeconds)
        {
            // A non-positive clock skips pruning. Age pruning never touches open incidents or
            // closed ones with no last-observed time.
            if (nowUnixSeconds <= 0) return;
            Incidents.RemoveAll(item => item.State != CloneIncidentState.Open
                && item.LastObservedUnixSeconds > 0
                && nowUnixSeconds - item.LastObservedUnixSeconds > MaximumIncidentAgeSeconds);
            TrimToBound();
        }
        internal static bool IsProtectedVictim(string steamId)
        {
            return Incidents.Any(item => item.State == CloneIncidentState.Open
                && string.Equals(item.VictimSteamId, steamId, StringComparison.Ordinal));
        }
        internal static CloneIncidentState? GetRoleState(string steamId,
            out bool isVictim, out bool isSuspect)
        {
            // Closed incidents are ignored. The result is Open when the ID holds any open role and
            // null otherwise.
            isVictim = Incidents.Any(item => item.State == CloneIncidentState.Open
                && string.Equals(item.VictimSteamId, steamId, StringComparison.Ordinal));
            isSuspect = Incidents.Any(item => item.State == CloneIncidentState.Open
                && string.Equals(item.SuspectSteamId, steamId, StringComparison.Ordinal));
            return isVictim || isSuspect ? CloneIncidentState.Open : (CloneIncidentState?)null;
        }
        internal static string BuildStableId(string victimSteamId, string suspectSteamId)
        {
            string canonical = (victimSteamId ?? string.Empty) + ">"
                + (suspectSteamId ?? string.Empty);
            unchecked
            {
                const uint offset = 2166136261; const uint prime = 16777619;
                uint hash = offset;
                for (int index = 0; index < canonical.Length; index++)
                {
                    hash ^= canonical[index]; hash *= prime;
                }
                return "I" + hash.ToString("X8");
            }
        }
        private static void Close(CloneIncident incident, CloneIncidentState state,
            string actorSteamId, long closedUnixSeconds)
        {
            incident.State = state;
            // An actor that fails the Steam ID check is stored as an empty string.
            incident.ClosedBySteamId = ModerationProtocolPolicy.IsSteamId64(actorSteamId) ? actorSteamId : string.Empty;
            incident.ClosedUnixSeconds = closedUnixSeconds;
        }
        private static void TrimToBound()
        {
            // Removes the earliest closed incident until the count is at most 64. If all remaining
            // incidents are open, the loop stops and the list stays above the bound.
            while (Incidents.Count > MaximumIncidents)
            {
                int closedIndex = Incidents.FindIndex(item => item.State != CloneIncidentState.Open);
                if (closedIndex < 0) break;
                Incidents.RemoveAt(closedIndex);
            }
        }
        private static string MergeMatch(string current, string added)
        {
            string normalized = NormalizeMatch(added);
            if (string.IsNullOrEmpty(current)) return normalized;
            // This is a substring test, so adding "name" to "exactname" leaves it unchanged.
            return current.IndexOf(normalized, StringComparison.OrdinalIgnoreCase) >= 0
                ? current : current + "+" + normalized;
        }
        private static string NormalizeMatch(string value)
        {
            // Blank match types become "clone"; all others are trimmed and lowercased.
            string normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
            return normalized.Length == 0 ? "clone" : normalized;
        }
        private static string SanitizeLabel(string value)
        {
            // Line breaks become spaces, and labels are cut to 48 characters.
            string normalized = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
            return normalized.Length <= 48 ? normalized : normalized.Substring(0, 48);
        }
    }
}
