using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GalsaVia.QoLTweaks.Core;
using HarmonyLib;

namespace GalsaVia.QoLTweaks.Patches
{
    /// <summary>
    /// Passive observations of native Work / Relax completion points.
    /// The class body deliberately issues no writes, saves, allocations that
    /// mutate save data, or reflective property assignments.
    /// </summary>
    [HarmonyPatch]
    internal static class WorkRelaxStatisticsPatch
    {
        [HarmonyTargetMethods]
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // If the game assembly is not loaded, no targets are yielded and none of these patches
            // are applied.
            Assembly game = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(candidate =>
                string.Equals(candidate.GetName().Name, "Assembly-CSharp", StringComparison.Ordinal));
            if (game == null)
            {
                WorkRelaxRuntimeController.LogOnce("targets-assembly",
                    "Work / Relax native observation is unavailable on this game build.");
                yield break;
            }

            Type statistics = game.GetType("StatisticManager", false);
            Type focusType = game.GetType("FocusType", false);
            // Statistic targets come first; each one that is missing is logged on its own by
            // ResolveStatisticTargets.
            foreach (MethodBase target in ResolveStatisticTargets(statistics, focusType))
                yield return target;

            Type todo = game.GetType("TodoController", false);
            Type todoItem = game.GetType("ToDoItemController", false);
            MethodInfo toggleTodo = FindExact(todo, "ToggleTodo",
                todoItem == null ? null : new[] { todoItem });
            if (toggleTodo != null)
                yield return toggleTodo;
            else
                WorkRelaxRuntimeController.LogOnce("target-toggle-todo",
                    "Work / Relax task-check observation is unavailable on this game build.");

            // A missing DataManager type gives a null owner, which FindExact turns into null.
            MethodInfo savePlayerStatistics = FindExact(
                game.GetType("DataManager", false), "SavePlayerStatistics", Type.EmptyTypes);
            if (savePlayerStatistics != null)
                yield return savePlayerStatistics;
            else
                WorkRelaxRuntimeController.LogOnce("target-save-statistics",
                    "Work / Relax reconciliation observation is unavailable on this game build.");
        }

        /// <summary>
        /// The prefix never returns false, so the original always runs. The activity interval is
        /// opened before the observation, and a null first argument skips the interval.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(MethodBase __originalMethod, object[] __args,
                                   out WorkRelaxObservationState __state)
        {
            if (IsActivityStart(__originalMethod) && __args.Length > 0 && __args[0] != null)
                WorkRelaxRuntimeController.BeginActivityInterval(__args[0].ToString() ?? string.Empty);

            // The save gets a null state, because its postfix reconciles rather than completing an
            // observation, and its finalizer never aborts one. ToggleTodo is recorded as a task
            // check; every other target is recorded as a duration delta.
            __state = IsNativeSave(__originalMethod) ? null : WorkRelaxRuntimeController.BeginObservation(
                SourceName(__originalMethod),
                IsTodo(__originalMethod)
                    ? WorkRelaxObservationKind.CompletedTaskCheck
                    : WorkRelaxObservationKind.DurationDelta);
        }

        /// <summary>
        /// Harmony skips postfixes when the original throws, so CompleteObservation runs only after
        /// a normal return.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(MethodBase __originalMethod, WorkRelaxObservationState __state)
        {
            if (IsNativeSave(__originalMethod))
            {
                WorkRelaxRuntimeController.ReconcileAfterNativeSave();
                return;
            }
            WorkRelaxRuntimeController.CompleteObservation(__state);
        }

        /// <summary>
        /// Runs whether or not the original threw; with no exception it does nothing. Returning
        /// __exception rethrows the original exception unchanged, so the game sees the same
        /// failure.
        /// </summary>
        [HarmonyFinalizer]
        private static System.Exception Finalizer(System.Exception __exception,
                                                 MethodBase __originalMethod,
                                                 WorkRelaxObservationState __state)
        {
            if (__exception != null && !IsNativeSave(__originalMethod))
                WorkRelaxRuntimeController.AbortObservation(__state);
            return __exception;
        }

        /// <summary>
        /// Methods that take FocusType need that type to exist; without it their parameter list is
        /// null and both resolve to null.
        /// </summary>
        private static IEnumerable<MethodBase> ResolveStatisticTargets(Type owner, Type focusType)
        {
            MethodInfo pomodoro = FindExact(owner, "UpdatePomodoroTime", Type.EmptyTypes);
            MethodInfo sessions = FindExact(owner, "UpdateFocusStatistics", Type.EmptyTypes);
            MethodInfo activityCount = FindExact(owner, "UpdateFocusTypeCountStatistics",
                focusType == null ? null : new[] { focusType });
            MethodInfo activityDuration = FindExact(owner, "UpdateStatisticsDurations",
                focusType == null ? null : new[] { focusType });
            // Each method is yielded or logged independently, so a partial set of StatisticManager
            // methods is still patched.
            if (pomodoro != null) yield return pomodoro; else LogMissingStatisticTarget("pomodoro-time");
            if (sessions != null) yield return sessions; else LogMissingStatisticTarget("focus-session");
            if (activityCount != null) yield return activityCount; else LogMissingStatisticTarget("activity-start");
            if (activityDuration != null) yield return activityDuration; else LogMissingStatisticTarget("activity-duration");
        }

        private static void LogMissingStatisticTarget(string key)
        {
            WorkRelaxRuntimeController.LogOnce("target-" + key,
                "One optional Work / Relax native observation is unavailable on this game build: " +
                key + ".");
        }

        /// <summary>
        /// Returns null for a null owner or a null parameter list, and otherwise matches only these
        /// exact parameter types, whether public or not.
        /// </summary>
        private static MethodInfo FindExact(Type owner, string name, Type[] parameters)
        {
            if (owner == null || parameters == null) return null;
            return owner.GetMethod(name,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, parameters, null);
        }

        /// <summary>
        /// Matching is by the declaring type's simple name and the method name, compared ordinally,
        /// so a same-named type in any namespace would also match.
        /// </summary>
        private static bool IsNativeSave(MethodBase method)
        {
            return string.Equals(method.DeclaringType?.Name, "DataManager", StringComparison.Ordinal)
                && string.Equals(method.Name, "SavePlayerStatistics", StringComparison.Ordinal);
        }

        private static bool IsTodo(MethodBase method)
        {
            return string.Equals(method.DeclaringType?.Name, "TodoController", StringComparison.Ordinal)
                && string.Equals(method.Name, "ToggleTodo", StringComparison.Ordinal);
        }

        /// <summary>
        /// Identifies the one target whose first argument opens an activity interval in the prefix.
        /// </summary>
        private static bool IsActivityStart(MethodBase method)
        {
            return string.Equals(method.DeclaringType?.Name, "StatisticManager", StringComparison.Ordinal)
                && string.Equals(method.Name, "UpdateFocusTypeCountStatistics", StringComparison.Ordinal);
        }

        /// <summary>
        /// For example, the result is "StatisticManager.UpdatePomodoroTime"; "Native" replaces the
        /// type name when there is no declaring type.
        /// </summary>
        private static string SourceName(MethodBase method)
        {
            return (method.DeclaringType?.Name ?? "Native") + "." + method.Name;
        }
    }
}
