/*
 * Mutable result that StyleHelperNamePolicy.DetectCurrentState fills: the recovered base name,
 * status text and colour, spoon settings, legacy-repair flags and a drift summary. The defaults
 * match that policy's fallbacks.
 */
namespace GalsaVia.QoLTweaks.Core
{
    internal sealed class DetectedDisplayNameState
    {
        public bool SpoonsEnabled { get; set; }
        public bool RepairedLegacyMarkup { get; set; }
        public bool UsedPlainTextFallback { get; set; }
        public string BaseName { get; set; } = string.Empty;
        public string StatusMessage { get; set; } = string.Empty;
        public string StatusColor { get; set; } = "FFD45D";
        public int SpoonCount { get; set; } = 5;
        public string SpoonLabel { get; set; } = "sp";
        public string DriftSummary { get; set; } = string.Empty;
    }
}
