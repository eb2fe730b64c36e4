/*
 * Builds the one-line /qol reply for local chat. It joins the sweep ownership wording, the
 * automatic and manual cleanup clauses and the menu key text into a fixed sentence.
 */
namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// The short /qol status line for local chat. The full field list goes to the log separately.
    /// </summary>
    internal static class QolStatusTextPolicy
    {
        internal static string BuildPlayerSummary(
            NativeAssetSweepOwnershipState ownership,
            bool autoSweepActive,
            bool manualSweepAllowed,
            string qolMenuKeyName)
        {
            string automatic = autoSweepActive ? "Automatic Cleanup is on" : "Automatic Cleanup is off";
            string manual = manualSweepAllowed
                ? "/sweep runs a cleanup now"
                : "manual cleanup is resting because another cleanup mod is installed";
            // The hotkey text comes from HotkeyLabelPolicy.KeyOrCommand, given the key name and
            // the /qolmenu command.
            return "GalsaVia QoL status: " + automatic + " (" + DescribeOwnership(ownership) + "); " + manual + ". " +
                HotkeyLabelPolicy.KeyOrCommand(qolMenuKeyName, "/qolmenu") +
                " opens QoL Menu. The full status is in the BepInEx log.";
        }

        private static string DescribeOwnership(NativeAssetSweepOwnershipState ownership)
        {
            switch (ownership)
            {
                case NativeAssetSweepOwnershipState.NativeGame:
                    return "the game's own cleanup also runs, untouched";
                case NativeAssetSweepOwnershipState.GalsaVia:
                    return "the game has no cleanup of its own";
                case NativeAssetSweepOwnershipState.InspectionIncomplete:
                    return "the game's own cleanup could not be fully checked";
                // Every state not named above gets the not-checked wording, including any value
                // added to the enum later.
                default:
                    return "the game's own cleanup has not been checked yet";
            }
        }
    }
}
