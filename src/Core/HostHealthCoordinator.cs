/*
 * Packs lobby and host facts into an immutable input, and Evaluate turns that input into a
 * decision listing issues and follow-up actions. Evaluate skips all checks unless the input shows
 * this machine is the host. Otherwise it always queues a lobby metadata refresh and runs its
 * checks as a chain. An invalid lobby owner blocks the later checks, and an owner missing from the
 * player list blocks the persona check. ClampIntervalSeconds separately bounds an interval to
 * between 60 and 3600 seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalsaVia.QoLTweaks.Core
{
    internal sealed class HostHealthInput
    {
        public HostHealthInput(
            bool isHost,
            bool lobbyValid,
            string localSteamId,
            string lobbyOwnerSteamId,
            IEnumerable<string> playerSteamIds,
            int serverPlayerCount,
            string hostPersonaName,
            double lobbyAgeHours,
            double warnAfterHours)
        {
            IsHost = isHost;
            LobbyValid = lobbyValid;
            LocalSteamId = localSteamId ?? string.Empty;
            LobbyOwnerSteamId = lobbyOwnerSteamId ?? string.Empty;
            // Blank ids are dropped and the rest are copied into an array, so later changes to the
            // caller's sequence do not reach this input.
            PlayerSteamIds = (playerSteamIds ?? Array.Empty<string>()).Where(value => !string.IsNullOrWhiteSpace(value)).ToArray();
            ServerPlayerCount = serverPlayerCount;
            HostPersonaName = hostPersonaName ?? string.Empty;
            LobbyAgeHours = lobbyAgeHours;
            WarnAfterHours = warnAfterHours;
        }

        public bool IsHost { get; }
        public bool LobbyValid { get; }
        public string LocalSteamId { get; }
        public string LobbyOwnerSteamId { get; }
        public IReadOnlyList<string> PlayerSteamIds { get; }
        public int ServerPlayerCount { get; }
        public string HostPersonaName { get; }
        public double LobbyAgeHours { get; }
        public double WarnAfterHours { get; }
        /// <summary>
        /// True when the IsHost flag is set, or when both ids are usable and match ordinally. For
        /// example, local "111" with owner "111" and IsHost false gives true, but owner "0" gives
        /// false.
        /// </summary>
        public bool IsHostMachine
        {
            get
            {
                return IsHost
                    || (!IsInvalidSteamId(LocalSteamId)
                    && !IsInvalidSteamId(LobbyOwnerSteamId)
                    && string.Equals(LocalSteamId, LobbyOwnerSteamId, StringComparison.Ordinal));
            }
        }

        /// <summary>
        /// When no player list is given, the list holds only the owner id, so the default input
        /// passes the host-in-list check and evaluates with no issues.
        /// </summary>
        public static HostHealthInput DefaultForTests(
            bool isHost = true,
            bool lobbyValid = true,
            string localSteamId = "111",
            string lobbyOwnerSteamId = "111",
            IEnumerable<string> playerSteamIds = null,
            int serverPlayerCount = 1,
            string hostPersonaName = "Rowan",
            double lobbyAgeHours = 1.0,
            double warnAfterHours = 12.0)
        {
            return new HostHealthInput(
                isHost,
                lobbyValid,
                localSteamId,
                lobbyOwnerSteamId,
                playerSteamIds ?? new[] { lobbyOwnerSteamId },
                serverPlayerCount,
                hostPersonaName,
                lobbyAgeHours,
                warnAfterHours);
        }

        /// <summary>
        /// "0" counts as no id, the same as null, empty or whitespace.
        /// </summary>
        private static bool IsInvalidSteamId(string steamId)
        {
            return string.IsNullOrWhiteSpace(steamId) || steamId == "0";
        }
    }

    internal sealed class HostHealthDecision
    {
        public HostHealthDecision(bool shouldRunDiagnostics, IReadOnlyList<HostHealthIssue> issues, IReadOnlyList<HostHealthAction> actions)
        {
            ShouldRunDiagnostics = shouldRunDiagnostics;
            Issues = issues;
            Actions = actions;
        }

        public bool ShouldRunDiagnostics { get; }
        public IReadOnlyList<HostHealthIssue> Issues { get; }
        public IReadOnlyList<HostHealthAction> Actions { get; }
        /// <summary>
        /// A decision whose diagnostics were skipped is never healthy, even though its issue list
        /// is empty.
        /// </summary>
        public bool IsHealthy { get { return ShouldRunDiagnostics && Issues.Count == 0; } }
    }

    internal static class HostHealthPolicy
    {
        public static HostHealthDecision Evaluate(HostHealthInput input)
        {
            // A null input or a non-host machine gets ShouldRunDiagnostics false, with empty issue
            // and action lists.
            if (input == null || !input.IsHostMachine)
                return new HostHealthDecision(false, Array.Empty<HostHealthIssue>(), Array.Empty<HostHealthAction>());

            var issues = new List<HostHealthIssue>();
            // A set, so an action added more than once appears only once in the returned array.
            var actions = new HashSet<HostHealthAction> { HostHealthAction.RefreshLobbyMetadata };
            // Same test as IsInvalidSteamId on the owner id, plus a lobby that is not valid.
            var lobbyOwnerMissing = !input.LobbyValid
                || string.IsNullOrWhiteSpace(input.LobbyOwnerSteamId)
                || input.LobbyOwnerSteamId == "0";
            if (lobbyOwnerMissing)
            {
                issues.Add(HostHealthIssue.LobbyOwnerInvalid);
                actions.Add(HostHealthAction.NotifyHostLobbyLost);
            }

            // The membership test is exact and case-sensitive against the blank-filtered player
            // ids.
            if (!lobbyOwnerMissing && !input.PlayerSteamIds.Contains(input.LobbyOwnerSteamId))
                issues.Add(HostHealthIssue.HostMissingFromPlayerList);

            // The persona check runs only when the owner is valid and listed, so at most one of
            // the owner-related issues explains a single problem.
            if (!lobbyOwnerMissing
                && !issues.Contains(HostHealthIssue.HostMissingFromPlayerList)
                && string.IsNullOrWhiteSpace(input.HostPersonaName))
            {
                issues.Add(HostHealthIssue.HostPersonaEmpty);
                actions.Add(HostHealthAction.RequestPersonaRefresh);
            }

            return new HostHealthDecision(true, issues, actions.ToArray());
        }

        /// <summary>
        /// For example, 30 becomes 60, 7200 becomes 3600, and 600 passes through unchanged.
        /// </summary>
        public static int ClampIntervalSeconds(int value)
        {
            if (value < 60)
                return 60;
            if (value > 3600)
                return 3600;
            return value;
        }
    }
}
