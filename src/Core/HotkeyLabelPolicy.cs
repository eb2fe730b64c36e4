/*
 * Treats a blank key name, or "None" in any case after trimming, as unbound. KeyOrCommand then
 * shows only the command, otherwise "Key or command".
 */
namespace GalsaVia.QoLTweaks.Core
{
    internal static class HotkeyLabelPolicy
    {
        internal static bool IsUnbound(string keyName)
        {
            return string.IsNullOrWhiteSpace(keyName) || string.Equals(keyName.Trim(), "None", System.StringComparison.OrdinalIgnoreCase);
        }

        internal static string KeyOrCommand(string keyName, string command)
        {
            return IsUnbound(keyName) ? command : keyName.Trim() + " or " + command;
        }
    }
}
