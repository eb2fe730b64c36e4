using System.Collections.Generic;

namespace GalsaVia.QoLTweaks.Core
{
    // One configured hotkey and its default, in a fixed priority order.
    internal readonly struct HotkeyBinding
    {
        internal HotkeyBinding(string label, string current, string defaultKey)
        {
            Label = label;
            Current = current;
            Default = defaultKey;
        }

        internal string Label { get; }
        internal string Current { get; }
        internal string Default { get; }
    }

    internal sealed class HotkeyRepairResult
    {
        internal HotkeyRepairResult(IReadOnlyList<string> finalKeys, IReadOnlyList<string> messages)
        {
            FinalKeys = finalKeys;
            Messages = messages;
        }

        internal IReadOnlyList<string> FinalKeys { get; }
        internal IReadOnlyList<string> Messages { get; }
        /// <summary>
        /// True for any message, including a reset to a default that caused no conflict.
        /// </summary>
        internal bool Changed => Messages.Count > 0;
    }

    // Pure logic for the config-load side of hotkey binding: an unusable saved key is
    // replaced with its default (never disabled), and two surfaces sharing a key cost the
    // less-deliberate one its binding instead of both firing.
    internal static class HotkeyConfigRepairPolicy
    {
        internal const string Disabled = "None";

        internal static HotkeyRepairResult Repair(IReadOnlyList<HotkeyBinding> bindings)
        {
            // keys is indexed like bindings, so FinalKeys[i] belongs to bindings[i].
            var keys = new string[bindings.Count];
            var messages = new List<string>();
            for (var i = 0; i < bindings.Count; i++)
            {
                var current = bindings[i].Current ?? string.Empty;
                if (!HotkeyRebindPolicy.IsUnsafeSavedBinding(current))
                {
                    keys[i] = current;
                    continue;
                }

                // The default is applied without being checked itself. The conflict pass below
                // still applies to it.
                keys[i] = bindings[i].Default;
                messages.Add(bindings[i].Label
                    + " was set to \"" + current + "\", which would fire while typing in chat"
                    + "; reset to its default, " + bindings[i].Default + ".");
            }

            // Restart until clean: a conflict resolution can move a surface onto another's key.
            var rescan = true;
            // Each pass disables one binding before restarting. Disabled keys never conflict, so
            // the loop ends within Count passes.
            while (rescan)
            {
                rescan = false;
                for (var i = 1; i < keys.Length && !rescan; i++)
                {
                    for (var j = 0; j < i && !rescan; j++)
                    {
                        if (IsDisabled(keys[i]) || !Same(keys[i], keys[j]))
                        {
                            continue;
                        }

                        // A binding still on its default loses to one the user chose. Otherwise
                        // the later, lower-priority binding loses. For example, if j is on its
                        // default "F5" and i was set to "F5", j is turned off. If both are on
                        // their defaults, i is turned off.
                        var iOnDefault = Same(keys[i], bindings[i].Default);
                        var onlyJOnDefault = Same(keys[j], bindings[j].Default) && !iOnDefault;
                        var loser = onlyJOnDefault ? j : i;
                        var other = loser == i ? j : i;
                        messages.Add(bindings[loser].Label + " hotkey turned off: " + keys[loser]
                            + " is already the " + bindings[other].Label + " key. Pick a new one"
                            + " with /rebind or the menu's Hotkeys section.");
                        keys[loser] = Disabled;
                        rescan = true;
                    }
                }
            }

            return new HotkeyRepairResult(keys, messages);
        }

        // Which label already holds `key`, given the bindings that are still decided. Feature keys
        // run in a fixed priority order, so the first match is the higher-priority claimant the
        // caller should name - simply refuse to store ANOTHER surface onto a taken key, because the
        // two would otherwise fire together.
        internal static string FindHolder(string key, IReadOnlyList<HotkeyBinding> others)
        {
            // A disabled or blank key is never reported as held.
            if (IsDisabled(key))
            {
                return null;
            }

            foreach (var other in others)
            {
                // Case-insensitive, to match the conflict check in Repair.
                if (Same(other.Current, key))
                {
                    return other.Label;
                }
            }

            return null;
        }

        private static bool IsDisabled(string key) => string.IsNullOrWhiteSpace(key) || Same(key, Disabled);

        private static bool Same(string a, string b) => string.Equals(a, b, System.StringComparison.OrdinalIgnoreCase);
    }
}
