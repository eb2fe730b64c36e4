/*
 * Sorts the GUIDs of the loaded BepInEx plugins into feature gates and presence flags. Evaluate
 * walks every GUID once and reduces each to a lowercase alphanumeric mod name through ModName. It
 * then switches off the features that overlap another mod, adding one logged reason per feature.
 * DetectHelperLikeMods uses the same reduction to list overlapping QoL mods by display name. Both
 * methods read only their arguments and build a fresh result on each call.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// Starts with every feature allowed. Evaluate only ever turns a permission off and only ever
    /// turns a Loaded flag on. So the order of GUIDs decides which GUID a reason names, but never
    /// the final flags.
    /// </summary>
    internal sealed class PluginCompatibilityResult
    {
        public bool AutoSweepAllowed { get; internal set; } = true;
        public bool ManualSweepAllowed { get; internal set; } = true;
        public bool ChatTweaksAllowed { get; internal set; } = true;
        public bool HostHealthRepairsAllowed { get; internal set; } = true;
        public bool HushLoaded { get; internal set; }
        public bool EchoLoaded { get; internal set; }
        public bool DesyncLoaded { get; internal set; }
        public bool ChalkyLoaded { get; internal set; }
        public bool FomoLoaded { get; internal set; }
        public bool AlphaLoaded { get; internal set; }
        /// <summary>
        /// One line per feature that stood down, for the log.
        /// </summary>
        public IReadOnlyList<string> Reasons => _reasons;

        private readonly List<string> _reasons = new List<string>();

        internal void AddReason(string reason) => _reasons.Add(reason);
    }

    /// <summary>
    /// Classifies the loaded BepInEx plugin GUIDs. A GUID is matched by its last dot-separated
    /// part, which names the mod: "com.someone.chalky" is Chalky and any last part
    /// containing "sweep" is a cleanup mod. Letters and digits only are compared, ignoring case,
    /// so "Simple_QOL" matches "simpleqol". GalsaVia's own GUIDs never count.
    /// </summary>
    internal static class PluginCompatibility
    {
        private const string OwnGuidPrefix = "com.galsavia.";

        public static PluginCompatibilityResult Evaluate(
            string[] loadedPluginGuids,
            bool autoDisableSweepWhenOtherSweepInstalled,
            bool allowManualSweepWhenOtherSweepInstalled,
            bool autoDisableChatTweaksWhenSimpleQoLInstalled)
        {
            var result = new PluginCompatibilityResult();
            // A null list is treated as empty, which yields the all-allowed default result.
            foreach (string guid in loadedPluginGuids ?? Array.Empty<string>())
            {
                string name = ModName(guid);
                // Empty means a null or empty GUID, one of this mod's own GUIDs, or a last part
                // with no letters or digits, such as after a trailing dot. None of these can match
                // anything below.
                if (name.Length == 0)
                {
                    continue;
                }

                // Matching is by substring, so a last part like "autosweeper" counts as a cleanup
                // mod. One GUID can also trip several of the checks below.
                if (name.Contains("sweep"))
                {
                    // The second condition lets each reason fire once, naming only the first
                    // matching GUID.
                    if (autoDisableSweepWhenOtherSweepInstalled && result.AutoSweepAllowed)
                    {
                        result.AutoSweepAllowed = false;
                        result.AddReason("Another cleanup mod is loaded (" + guid + "): GalsaVia Automatic Cleanup stands down to avoid double sweeping.");
                    }

                    if (!allowManualSweepWhenOtherSweepInstalled && result.ManualSweepAllowed)
                    {
                        result.ManualSweepAllowed = false;
                        result.AddReason("Another cleanup mod is loaded (" + guid + "): GalsaVia manual cleanup rests too.");
                    }
                }

                if ((name.Contains("simpleqol") || name.Contains("chattweaks"))
                    && autoDisableChatTweaksWhenSimpleQoLInstalled && result.ChatTweaksAllowed)
                {
                    result.ChatTweaksAllowed = false;
                    result.AddReason("A chat tweaks mod is loaded (" + guid + "): GalsaVia timestamps and leave notices are off.");
                }

                // Unlike the other gates, this one has no config switch: a Desync GUID always
                // turns host-health repairs off.
                if (name.Contains("desync") && result.HostHealthRepairsAllowed)
                {
                    result.HostHealthRepairsAllowed = false;
                    result.AddReason("Desync is loaded (" + guid + "): GalsaVia Host Health only watches and leaves repairs to it.");
                }

                // These flags accumulate with OR, so a later non-matching GUID never clears one
                // set earlier.
                result.HushLoaded |= name.Contains("hush");
                result.EchoLoaded |= name.Contains("echo");
                result.DesyncLoaded |= name.Contains("desync");
                result.ChalkyLoaded |= name.Contains("chalky");
                result.FomoLoaded |= name.Contains("fomo");
                result.AlphaLoaded |= name.Contains("alpha");
            }

            return result;
        }

        /// <summary>
        /// Display names of big QoL mods GalsaVia may overlap with, in the order first seen.
        /// </summary>
        public static IReadOnlyList<string> DetectHelperLikeMods(IEnumerable<string> loadedPluginGuids)
        {
            var detected = new List<string>();
            foreach (string guid in loadedPluginGuids ?? Array.Empty<string>())
            {
                string name = ModName(guid);
                // A name containing both strings is reported as TogetherPlus, because that test
                // runs first.
                string display = name.Contains("togetherplus") ? "TogetherPlus"
                    : name.Contains("simpleqol") ? "Simple_QOL"
                    : null;
                // The list check keeps each display name once, in first-seen order.
                if (display != null && !detected.Contains(display))
                {
                    detected.Add(display);
                }
            }

            return detected;
        }

        private static string ModName(string guid)
        {
            // The own-prefix test ignores case and runs on the whole GUID, before any reduction.
            if (string.IsNullOrEmpty(guid) || guid.StartsWith(OwnGuidPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            var name = new StringBuilder();
            // Takes the text after the last dot. With no dot, LastIndexOf gives -1, so the whole
            // GUID is used; for example, "SimpleQoL" becomes "simpleqol".
            foreach (char character in guid.Substring(guid.LastIndexOf('.') + 1))
            {
                if (char.IsLetterOrDigit(character))
                {
                    name.Append(char.ToLowerInvariant(character));
                }
            }

            return name.ToString();
        }
    }
}
