/*
 * Decides what the reconnect guard does when the game reports a lost connection. The caller packs
 * config, lobby and retry state into a ReconnectGuardInput. Evaluate walks a fixed ladder of
 * checks and returns a ReconnectGuardDecision: its Action tells the caller to stay out, defer to
 * another reconnect mod, stop, wait or retry, and its Reason goes to the log. BudgetSpent is set
 * only when the per-lobby generation budget is the cause. Nothing here keeps state; attempt
 * counts, timers and the budget live with the caller and arrive as input.
 */
using System;
using System.Globalization;

namespace GalsaVia.QoLTweaks.Core
{
    internal enum ReconnectGuardAction
    {
        AllowReconnectMod,
        Noop,
        StopManagedRetry,
        WaitForManagedRetryCadence,
        ScheduleManagedRetry,
        RunManagedRetryNow
    }

    /// <summary>
    /// Everything the guard knows when the native ConnectionLost arrives. Ages are null when the
    /// event they measure from has not happened.
    /// </summary>
    internal sealed class ReconnectGuardInput
    {
        /// <summary>
        /// A null notification status is stored as empty, so the KICK/BAN prefix test in Evaluate
        /// can run on it without a null check.
        /// </summary>
        internal ReconnectGuardInput(
            bool guardEnabled,
            bool otherReconnectModLoaded,
            bool takeOverFromReconnectMod,
            bool requireVisibleLobby,
            bool useLobbyGrace,
            int maxManagedAttempts,
            int lobbyGraceSeconds,
            int retryCadenceSeconds,
            bool hostConnected,
            bool managedRetryOwnsLobbyId,
            bool cleanMenuReconnectActive,
            string notificationStatus,
            float? lobbyVisibleAgeSeconds,
            float? secondsSinceLastAttempt,
            int nextAttempt,
            int? lobbyOccupancy,
            int? lobbyCapacity,
            int generationsUsed,
            int maxGenerations,
            float? budgetIdleSeconds,
            int budgetIdleResetSeconds)
        {
            GuardEnabled = guardEnabled;
            OtherReconnectModLoaded = otherReconnectModLoaded;
            TakeOverFromReconnectMod = takeOverFromReconnectMod;
            RequireVisibleLobby = requireVisibleLobby;
            UseLobbyGrace = useLobbyGrace;
            MaxManagedAttempts = maxManagedAttempts;
            LobbyGraceSeconds = lobbyGraceSeconds;
            RetryCadenceSeconds = retryCadenceSeconds;
            HostConnected = hostConnected;
            ManagedRetryOwnsLobbyId = managedRetryOwnsLobbyId;
            CleanMenuReconnectActive = cleanMenuReconnectActive;
            NotificationStatus = notificationStatus ?? string.Empty;
            LobbyVisibleAgeSeconds = lobbyVisibleAgeSeconds;
            SecondsSinceLastAttempt = secondsSinceLastAttempt;
            NextAttempt = nextAttempt;
            LobbyOccupancy = lobbyOccupancy;
            LobbyCapacity = lobbyCapacity;
            GenerationsUsed = generationsUsed;
            MaxGenerations = maxGenerations;
            BudgetIdleSeconds = budgetIdleSeconds;
            BudgetIdleResetSeconds = budgetIdleResetSeconds;
        }

        internal bool GuardEnabled { get; }
        internal bool OtherReconnectModLoaded { get; }
        internal bool TakeOverFromReconnectMod { get; }
        internal bool RequireVisibleLobby { get; }
        internal bool UseLobbyGrace { get; }
        internal int MaxManagedAttempts { get; }
        internal int LobbyGraceSeconds { get; }
        internal int RetryCadenceSeconds { get; }
        internal bool HostConnected { get; }
        internal bool ManagedRetryOwnsLobbyId { get; }
        internal bool CleanMenuReconnectActive { get; }
        internal string NotificationStatus { get; }
        /// <summary>
        /// Null means no lobby has been seen yet. Any value counts as having seen one for the
        /// visible-lobby check, and it also feeds the grace check.
        /// </summary>
        internal float? LobbyVisibleAgeSeconds { get; }
        /// <summary>
        /// Null means no managed attempt has run yet, so the cadence wait is skipped.
        /// </summary>
        internal float? SecondsSinceLastAttempt { get; }
        internal int NextAttempt { get; }
        internal int? LobbyOccupancy { get; }
        internal int? LobbyCapacity { get; }
        internal int GenerationsUsed { get; }
        internal int MaxGenerations { get; }
        internal float? BudgetIdleSeconds { get; }
        internal int BudgetIdleResetSeconds { get; }
    }

    internal readonly struct ReconnectGuardDecision
    {
        /// <summary>
        /// Reason is never null. BudgetSpent defaults to false, so only the budget stop needs to
        /// pass it.
        /// </summary>
        internal ReconnectGuardDecision(ReconnectGuardAction action, string reason, bool budgetSpent = false)
        {
            Action = action;
            Reason = reason ?? string.Empty;
            BudgetSpent = budgetSpent;
        }

        internal ReconnectGuardAction Action { get; }
        internal string Reason { get; }
        internal bool BudgetSpent { get; }
    }

    internal static class ReconnectGuardPolicy
    {
        /// <summary>
        /// The checks run in order and the first that applies decides. A kick or ban is never
        /// rejoined, and a spent budget stops the guard until it has been idle long enough.
        /// </summary>
        internal static ReconnectGuardDecision Evaluate(ReconnectGuardInput input)
        {
            // With the guard off, a null input still gets Noop. When another reconnect mod is
            // loaded, it is told to handle the disconnect.
            if (input == null || !input.GuardEnabled)
            {
                return input != null && input.OtherReconnectModLoaded
                    ? new ReconnectGuardDecision(ReconnectGuardAction.AllowReconnectMod, "guard is off; the other reconnect mod handles this disconnect.")
                    : new ReconnectGuardDecision(ReconnectGuardAction.Noop, "guard is off.");
            }

            // Hosting and an active clean-menu generation are checked before the removal status.
            // Either one therefore answers Noop even for a kick or ban.
            if (input.HostConnected)
            {
                return new ReconnectGuardDecision(ReconnectGuardAction.Noop, "this client hosts the lobby; there is nothing to rejoin.");
            }

            if (input.CleanMenuReconnectActive)
            {
                return new ReconnectGuardDecision(ReconnectGuardAction.Noop, "a clean-menu generation already owns recovery.");
            }

            // With take-over on, the guard keeps going even though another reconnect mod is
            // loaded.
            if (input.OtherReconnectModLoaded && !input.TakeOverFromReconnectMod)
            {
                return new ReconnectGuardDecision(ReconnectGuardAction.AllowReconnectMod, "another reconnect mod is loaded; leaving this disconnect to it.");
            }

            string status = input.NotificationStatus;
            // Only a retry that owns the lobby ID has something to stop; otherwise the guard just
            // stays out.
            if (IsRemovalStatus(status))
            {
                return input.ManagedRetryOwnsLobbyId
                    ? new ReconnectGuardDecision(ReconnectGuardAction.StopManagedRetry, "native status " + status + " removed this client; no rejoin.")
                    : new ReconnectGuardDecision(ReconnectGuardAction.Noop, "native status " + status + " removed this client; no rejoin.");
            }

            // Example: with 3 of 3 generations used and the reset at 60, being idle for 40s stops
            // with BudgetSpent set. Idle for 60s lets the checks below continue. A MaxGenerations
            // of 0 counts as spent unless the idle time clears it.
            if (input.GenerationsUsed >= input.MaxGenerations
                && !BudgetClearsAfterIdle(input.BudgetIdleSeconds, input.BudgetIdleResetSeconds))
            {
                return new ReconnectGuardDecision(
                    ReconnectGuardAction.StopManagedRetry,
                    "reconnect budget spent (" + input.GenerationsUsed + "/" + input.MaxGenerations + " generations for this lobby).",
                    true);
            }

            // NextAttempt is the attempt about to run, so with a limit of 3 the fourth attempt
            // stops.
            if (input.NextAttempt > input.MaxManagedAttempts)
            {
                return new ReconnectGuardDecision(
                    ReconnectGuardAction.StopManagedRetry,
                    "attempt " + input.NextAttempt + " is past the limit of " + input.MaxManagedAttempts + ".");
            }

            // The lobby is visible now only when its occupancy is known and is at least one. An
            // unknown occupancy counts as not visible.
            bool lobbyVisibleNow = input.LobbyOccupancy.HasValue && input.LobbyOccupancy.Value >= 1;
            // The requirement passes if the lobby is visible now or was seen at any earlier time.
            if (input.RequireVisibleLobby && !lobbyVisibleNow && !input.LobbyVisibleAgeSeconds.HasValue)
            {
                return new ReconnectGuardDecision(ReconnectGuardAction.Noop, "no lobby was ever visible; nothing to rejoin after " + status + ".");
            }

            // Example: a last attempt 2.5s ago with a 5s cadence waits and reports "2.5s". At
            // exactly 5s the check passes.
            if (input.SecondsSinceLastAttempt.HasValue && input.SecondsSinceLastAttempt.Value < input.RetryCadenceSeconds)
            {
                return new ReconnectGuardDecision(
                    ReconnectGuardAction.WaitForManagedRetryCadence,
                    "last attempt was " + Seconds(input.SecondsSinceLastAttempt.Value) + " ago; waiting for the " + input.RetryCadenceSeconds + "s cadence.");
            }

            // Gives, for example, "2/4", or "2/?" when capacity is unknown, or "unknown" when
            // occupancy is unknown.
            string occupancy = input.LobbyOccupancy.HasValue
                ? input.LobbyOccupancy.Value + "/" + (input.LobbyCapacity.HasValue ? input.LobbyCapacity.Value.ToString(CultureInfo.InvariantCulture) : "?")
                : "unknown";
            // Example: a lobby seen 4s ago with a 10s grace schedules the attempt. At 10s or more,
            // with grace off, or when the lobby was never recorded as seen, the attempt runs now.
            if (input.UseLobbyGrace
                && input.LobbyVisibleAgeSeconds.HasValue
                && input.LobbyVisibleAgeSeconds.Value < input.LobbyGraceSeconds)
            {
                return new ReconnectGuardDecision(
                    ReconnectGuardAction.ScheduleManagedRetry,
                    "attempt " + input.NextAttempt + " after " + status + " scheduled within the " + input.LobbyGraceSeconds + "s lobby grace (lobby " + occupancy + ").");
            }

            return new ReconnectGuardDecision(
                ReconnectGuardAction.RunManagedRetryNow,
                "attempt " + input.NextAttempt + " after " + status + " runs now (lobby " + occupancy + ").");
        }

        /// <summary>
        /// Null idle time means a generation is running, which never clears the budget.
        /// </summary>
        internal static bool BudgetClearsAfterIdle(float? idleSeconds, int resetSeconds)
        {
            // A negative reset time is treated as 0, so any recorded idle time clears the budget.
            return idleSeconds.HasValue && idleSeconds.Value >= Math.Max(0, resetSeconds);
        }

        private static bool IsRemovalStatus(string status)
        {
            // Prefix match with case ignored, so "kick" and "BANNED" both count. An empty status
            // matches neither.
            return status.StartsWith("KICK", StringComparison.OrdinalIgnoreCase)
                || status.StartsWith("BAN", StringComparison.OrdinalIgnoreCase);
        }

        private static string Seconds(float value)
        {
            // One decimal in the invariant culture; for example, 2.46 gives "2.5s".
            return value.ToString("0.0", CultureInfo.InvariantCulture) + "s";
        }
    }
}
