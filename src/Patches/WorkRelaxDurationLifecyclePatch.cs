/*
 * Finds the game assembly at patch time and hooks up to three setters: PomodoroController's
 * PomodoroType and IsPaused setters, and PlayerFocusController's IsFocus setter. Each target that
 * cannot be found is logged once and left out. After a pomodoro setter runs, the postfix reads the
 * controller's current mode and pause state and reports both to WorkRelaxRuntimeController. After
 * IsFocus is set to false on the local owner's controller, it tells the runtime to discard
 * unfinished activity intervals. Exceptions are logged once per exception type and never reach the
 * game.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace GalsaVia.QoLTweaks.Patches
{
    /// <summary>
    /// Read-only lifecycle observations for the game's native duration tracker.
    ///
    /// These postfixes deliberately do not authorize a save. They let the QoL runtime discard an
    /// unfinished activity interval immediately when the game's own active state closes, while
    /// keeping the tracker and its cancellation-safe worker as the only writer.
    /// </summary>
    [HarmonyPatch]
    internal static class WorkRelaxDurationLifecyclePatch
    {
        [HarmonyTargetMethods]
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // The assembly is matched by exact name; if it is not loaded, the method yields no
            // targets and Harmony patches nothing here.
            Assembly game = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(candidate =>
                string.Equals(candidate.GetName().Name, "Assembly-CSharp", StringComparison.Ordinal));
            if (game == null)
            {
                WorkRelaxRuntimeController.LogOnce("lifecycle-targets-assembly",
                    "Work / Relax duration lifecycle observation is unavailable on this game build.");
                yield break;
            }

            Type pomodoro = game.GetType("PomodoroController", false);
            Type pomodoroType = game.GetType("PomodoroType", false);
            // A missing PomodoroType passes null parameters, which makes FindExact return null, so
            // the setter is treated as unavailable without a separate check.
            MethodInfo pomodoroTypeSetter = FindExact(pomodoro, "set_PomodoroType",
                pomodoroType == null ? null : new[] { pomodoroType });
            MethodInfo pomodoroPausedSetter = FindExact(pomodoro, "set_IsPaused",
                new[] { typeof(bool) });

            Type focus = game.GetType("PlayerFocusController", false);
            MethodInfo focusSetter = FindExact(focus, "set_IsFocus",
                new[] { typeof(bool) });

            // Each target is yielded or logged on its own, so one missing setter does not prevent
            // the others from being patched.
            if (pomodoroTypeSetter != null)
                yield return pomodoroTypeSetter;
            else
                LogMissingLifecycleTarget("pomodoro-type");
            if (pomodoroPausedSetter != null)
                yield return pomodoroPausedSetter;
            else
                LogMissingLifecycleTarget("pomodoro-pause");
            if (focusSetter != null)
                yield return focusSetter;
            else
                LogMissingLifecycleTarget("activity-end");
        }

        /// <summary>
        /// One postfix serves all three targets and tells them apart by the declaring type's name.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(MethodBase __originalMethod, object __instance, object[] __args)
        {
            try
            {
                if (string.Equals(__originalMethod.DeclaringType?.Name,
                        "PomodoroController", StringComparison.Ordinal))
                {
                    // Both properties are read after whichever setter ran, so either setter
                    // reports the full current state. The mode counts as study only when it is
                    // exactly "Study".
                    String mode = ReadProperty(__instance, "PomodoroType")?.ToString() ?? string.Empty;
                    object pausedValue = ReadProperty(__instance, "IsPaused");
                    // Running is confirmed only by a bool IsPaused that is false; a missing or
                    // non-bool value counts as paused. For example, IsPaused false gives resume
                    // true, and false is passed on.
                    bool resume = pausedValue is bool paused && !paused;
                    WorkRelaxRuntimeController.ObservePomodoroState(
                        string.Equals(mode, "Study", StringComparison.Ordinal), !resume);
                    return;
                }

                // Only the false transition counts; setting IsFocus to true is ignored here.
                if (string.Equals(__originalMethod.DeclaringType?.Name,
                        "PlayerFocusController", StringComparison.Ordinal) &&
                    __args.Length > 0 && __args[0] is bool active && !active)
                {
                    // Only a Component owned by the local player triggers the discard, so focus
                    // changes on other players' controllers leave local intervals intact.
                    if (__instance is UnityEngine.Component component &&
                        BetterMoveMovementPatch.IsLocalOwner(component))
                    {
                        WorkRelaxRuntimeController.DiscardActivityIntervals();
                    }
                }
            }
            catch (Exception ex)
            {
                WorkRelaxRuntimeController.LogOnce(
                    "duration-lifecycle-" + ex.GetType().Name,
                    "One Work / Relax duration lifecycle observation failed open: " +
                    ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Returns null when the property does not exist. A null instance throws, and that
        /// exception is caught by the postfix's handler.
        /// </summary>
        private static object ReadProperty(object instance, string name)
        {
            return instance.GetType().GetProperty(name,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.GetValue(instance, null);
        }

        /// <summary>
        /// Returns null when the owner type or the parameter list is null, letting callers chain
        /// lookups on types that may not exist. Only a method with exactly these parameter types
        /// matches.
        /// </summary>
        private static MethodInfo FindExact(Type owner, string name, Type[] parameters)
        {
            if (owner == null || parameters == null)
                return null;
            return owner.GetMethod(name,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, parameters, null);
        }

        /// <summary>
        /// The key is prefixed so each missing target is logged once, under its own name.
        /// </summary>
        private static void LogMissingLifecycleTarget(string key)
        {
            WorkRelaxRuntimeController.LogOnce("lifecycle-target-" + key,
                "One optional Work / Relax duration lifecycle boundary is unavailable on this game build: " +
                key + ".");
        }
    }
}
