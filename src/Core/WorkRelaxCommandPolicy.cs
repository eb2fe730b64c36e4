/*
 * Registers five chat commands on a GalsaViaCommandRegistry and sends all of them through Apply.
 * Apply reads the current mode with the getCurrentMode callback, asks setMode to change it and
 * turns the outcome into a single chat reply. The policy keeps no state of its own. The two
 * callbacks are its only link to the tracked mode, and a null current mode is treated as not
 * ready.
 */
using System;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// The Work / Relax chat commands. With two modes, turning one off turns the other on:
    /// /workon and /relaxoff give Work, /relaxon and /workoff give Relax, /mode work|relax sets
    /// either and a bare /mode shows the current one.
    /// </summary>
    internal static class WorkRelaxCommandPolicy
    {
        internal static void RegisterCommands(
            GalsaViaCommandRegistry registry,
            Func<WorkRelaxMode?> getCurrentMode,
            Func<WorkRelaxMode, bool> setMode)
        {
            // These four handlers ignore the command context, so any words typed after the command
            // are dropped.
            Register(registry, "workon", "Label new activity as Work", _ => Apply(WorkRelaxMode.Work, getCurrentMode, setMode));
            Register(registry, "relaxon", "Label new activity as Relax", _ => Apply(WorkRelaxMode.Relax, getCurrentMode, setMode));
            Register(registry, "workoff", "Stop Work; new activity counts as Relax", _ => Apply(WorkRelaxMode.Relax, getCurrentMode, setMode));
            Register(registry, "relaxoff", "Stop Relax; new activity counts as Work", _ => Apply(WorkRelaxMode.Work, getCurrentMode, setMode));
            Register(registry, "mode", "Show or set the Work / Relax label: /mode work|relax", context =>
            {
                if (context.Tokens.Count == 0)
                {
                    WorkRelaxMode? current = getCurrentMode();
                    return GalsaViaCommandResult.HandledWithMessages(current.HasValue
                        ? "Current mode: " + current.Value + ". Use /mode work or /mode relax to change it."
                        : NotReady);
                }
                // Only the first token is read, compared without regard to case, so /mode WORK
                // extra acts like /mode work. Any other first word gets the usage line and changes
                // nothing.
                if (String.Equals(context.Tokens[0], "work", StringComparison.OrdinalIgnoreCase))
                    return Apply(WorkRelaxMode.Work, getCurrentMode, setMode);
                if (String.Equals(context.Tokens[0], "relax", StringComparison.OrdinalIgnoreCase))
                    return Apply(WorkRelaxMode.Relax, getCurrentMode, setMode);
                return GalsaViaCommandResult.HandledWithMessages("Usage: /mode work|relax");
            });
        }

        private const string NotReady = "Work / Relax tracking is not ready yet; try again in a moment.";

        private static void Register(
            GalsaViaCommandRegistry registry,
            string name,
            string description,
            Func<GalsaViaCommandContext, GalsaViaCommandResult> handler)
        {
            registry.Register(new GalsaViaCommand(name, description, Array.Empty<string>(), handler, false));
        }

        private static GalsaViaCommandResult Apply(
            WorkRelaxMode mode,
            Func<WorkRelaxMode?> getCurrentMode,
            Func<WorkRelaxMode, bool> setMode)
        {
            // The mode is read before setMode runs, so the Already message compares against the
            // old value. setMode is still called when the mode already matches, and a false return
            // takes priority: the player then sees NotReady. When before is null and setMode
            // succeeds, the switch message is shown.
            WorkRelaxMode? before = getCurrentMode();
            if (!setMode(mode)) return GalsaViaCommandResult.HandledWithMessages(NotReady);
            if (before == mode) return GalsaViaCommandResult.HandledWithMessages("Already in " + mode + " mode.");
            return GalsaViaCommandResult.HandledWithMessages(mode == WorkRelaxMode.Relax
                ? "Relax mode: your time now counts as Relax."
                : "Work mode: your time now counts as Work.");
        }
    }
}
