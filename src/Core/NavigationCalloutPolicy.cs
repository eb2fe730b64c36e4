/*
 * Builds the chat notification and help texts that tell the player which keys open the QoL menu
 * and the Style Helper. Each key is shown by its name, or by its slash command when
 * HotkeyLabelPolicy reports it unbound. Highlighted keywords are wrapped in bold and color
 * rich-text tags. Version, key names and colors are filtered before they are inserted, and each
 * falls back to a fixed default.
 */
using System;
using System.Text;

namespace GalsaVia.QoLTweaks.Core
{
    internal static class NavigationCalloutPolicy
    {
        /// <summary>
        /// Default keyword color, and the fallback whenever a given hex is not exactly six hex
        /// digits.
        /// </summary>
        internal const string NotificationKeywordHex = "0B6FA4";

        /// <summary>
        /// Uses HOME and INSERT as the menu and style key names.
        /// </summary>
        internal static string BuildPrimaryWelcomeMessage(string version)
        {
            return BuildPrimaryWelcomeMessage(version, "HOME", "INSERT");
        }

        internal static string BuildPrimaryWelcomeMessage(string version, string menuKeyName, string styleKeyName)
        {
            return "GalsaVia QoL v" + SanitizeVersion(version) + ": " +
                Highlight(KeyOrCommandKeyword(menuKeyName, "/qolmenu"), NotificationKeywordHex) + " opens QoL Menu. " +
                Highlight(KeyOrCommandKeyword(styleKeyName, "/styleui"), NotificationKeywordHex) +
                " opens Style Helper for names, status, Spoons, colors, and templates. " +
                "Change any key in the menu's Hotkeys section or with /rebind. " +
                "/bsqol opens the friendly guide; the full README is here: https://mods.example/p/qol-tweaks-beta/ . " +
                "/qol status shows what is on.";
        }

        internal static string BuildCommandBrowserHint()
        {
            return "open " + Highlight("SLASH COMMANDS", NotificationKeywordHex) + " by typing /, then press Tab or click a suggestion.";
        }

        internal static string BuildMenuNavigationHint(string keywordHex)
        {
            return BuildMenuNavigationHint(keywordHex, "HOME", "INSERT");
        }

        internal static string BuildMenuNavigationHint(string keywordHex, string menuKeyName, string styleKeyName)
        {
            return Highlight(KeyOrCommandKeyword(menuKeyName, "/qolmenu"), keywordHex) + " reopens this menu. " +
                Highlight(KeyOrCommandKeyword(styleKeyName, "/styleui"), keywordHex) + " opens Style Helper. Type / to browse " +
                Highlight("SLASH COMMANDS", keywordHex) + ".";
        }

        /// <summary>
        /// Unlike the other builders, this line goes through HotkeyLabelPolicy.KeyOrCommand and
        /// adds no highlight tags.
        /// </summary>
        internal static string BuildHelpBasicsLine(string menuKeyName, string styleKeyName)
        {
            return "GalsaVia basics: " +
                HotkeyLabelPolicy.KeyOrCommand(menuKeyName, "/qolmenu") + ", " +
                HotkeyLabelPolicy.KeyOrCommand(styleKeyName, "/styleui") + ", /qol status, /rebind to change hotkeys, /welcome for the quick-start overlay, and type / then Tab or click a suggestion.";
        }

        private static string KeyOrCommandKeyword(string keyName, string command)
        {
            if (!HotkeyLabelPolicy.IsUnbound(keyName))
            {
                return SanitizeKeyName(keyName);
            }

            return command;
        }

        private static string Highlight(string keyword, string hex)
        {
            return "<b><color=#" + SanitizeHex(hex) + ">" + keyword + "</color></b>";
        }

        /// <summary>
        /// Keeps only letters and digits and upper-cases them, so "Left Ctrl" becomes "LEFTCTRL"; a
        /// null, empty or all-symbol name becomes "HOME".
        /// </summary>
        private static string SanitizeKeyName(string keyName)
        {
            if (string.IsNullOrEmpty(keyName))
            {
                return "HOME";
            }

            StringBuilder output = new StringBuilder(keyName.Length);
            foreach (char value in keyName)
            {
                if (char.IsLetterOrDigit(value))
                {
                    output.Append(value);
                }
            }

            return output.Length > 0 ? output.ToString().ToUpperInvariant() : "HOME";
        }

        /// <summary>
        /// Keeps letters, digits, '.', '+' and '-', so "1.2.0 beta" becomes "1.2.0beta"; if nothing
        /// is left the result is "unknown".
        /// </summary>
        private static string SanitizeVersion(string version)
        {
            if (string.IsNullOrEmpty(version))
            {
                return "unknown";
            }

            StringBuilder output = new StringBuilder(version.Length);
            foreach (char value in version)
            {
                if (char.IsLetterOrDigit(value) || value == '.' || value == '+' || value == '-')
                {
                    output.Append(value);
                }
            }

            return output.Length > 0 ? output.ToString() : "unknown";
        }

        /// <summary>
        /// Accepts exactly six hex digits in either case and returns them upper-cased; a leading
        /// '#' makes seven characters and falls back to the default.
        /// </summary>
        private static string SanitizeHex(string hex)
        {
            if (hex == null || hex.Length != 6)
            {
                return NotificationKeywordHex;
            }

            foreach (char value in hex)
            {
                if (!Uri.IsHexDigit(value))
                {
                    return NotificationKeywordHex;
                }
            }

            return hex.ToUpperInvariant();
        }
    }
}
