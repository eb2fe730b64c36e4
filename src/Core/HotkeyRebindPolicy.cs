/*
 * Decides whether a key name may be used for a GalsaVia hotkey, using three case-insensitive name
 * sets: a whitelist of non-typing keys plus "None", the six modifier keys reserved for fly
 * movement, and keys that produce text while typing. IsUnsafeSavedBinding screens a name loaded
 * from saved settings, IsAssignableKey is a plain yes/no check for a new binding, and
 * TryValidateCandidate also explains each refusal and rejects a key another hotkey already holds.
 * The class keeps no mutable state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// Rules for which key names a GalsaVia hotkey may use. Every lookup ignores case, so "f1" and
    /// "F1" are the same key.
    /// </summary>
    internal static class HotkeyRebindPolicy
    {
        /// <summary>
        /// Whitelist of bindable names. It also holds the six fly-movement modifiers, so every
        /// check that uses it must also consult ReservedForFlyMovement; "None" is the unbind value.
        /// </summary>
        private static readonly HashSet<string> AllowedKeyNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "F1", "F2", "F3", "F4", "F5", "F6", "F7", "F8", "F9", "F10", "F11", "F12", "F13", "F14", "F15",
            "Home", "End", "Insert", "Delete", "PageUp", "PageDown",
            "UpArrow", "DownArrow", "LeftArrow", "RightArrow",
            "Pause", "CapsLock", "ScrollLock", "Numlock", "Print", "SysReq", "Break", "Menu",
            "LeftWindows", "RightWindows", "AltGr",
            "LeftControl", "RightControl", "LeftShift", "RightShift", "LeftAlt", "RightAlt",
            "None",
        };

        private static readonly HashSet<string> ReservedForFlyMovement = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "LeftControl", "RightControl", "LeftShift", "RightShift", "LeftAlt", "RightAlt",
        };

        /// <summary>
        /// Keys that produce characters or editing actions while someone types; only
        /// IsUnsafeSavedBinding consults this set.
        /// </summary>
        private static readonly HashSet<string> TypingKeyNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Space", "Return", "Tab", "Backspace", "Escape", "KeypadEnter",
            "Comma", "Period", "Slash", "Backslash", "Semicolon", "Quote", "BackQuote",
            "Minus", "Equals", "LeftBracket", "RightBracket", "LeftCurlyBracket", "RightCurlyBracket",
            "Plus", "Underscore", "Colon", "Less", "Greater", "Question", "At", "Hash", "Dollar",
            "Percent", "Ampersand", "Asterisk", "LeftParen", "RightParen", "Caret", "Exclaim",
            "DoubleQuote", "Pipe", "Tilde",
        };

        /// <summary>
        /// Returns true when a saved name must not be kept. Blank names, single letters, any name
        /// starting with Alpha or Keypad, typing keys and fly modifiers all count as unsafe; any
        /// other name returns false, even one the whitelist lacks.
        /// </summary>
        internal static bool IsUnsafeSavedBinding(string keyName)
        {
            if (string.IsNullOrWhiteSpace(keyName))
            {
                return true;
            }

            // The name is trimmed before testing, so " a " is judged as the single letter a and
            // rejected.
            var value = keyName.Trim();
            return (value.Length == 1 && char.IsLetter(value[0]))
                || value.StartsWith("Alpha", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith("Keypad", StringComparison.OrdinalIgnoreCase)
                || TypingKeyNames.Contains(value)
                || ReservedForFlyMovement.Contains(value);
        }

        internal static bool IsAssignableKey(string keyName)
        {
            // Unlike IsUnsafeSavedBinding this does not trim, so " F1" fails the whitelist lookup;
            // a null or blank name returns false before any set is consulted.
            return !string.IsNullOrWhiteSpace(keyName)
                && AllowedKeyNames.Contains(keyName)
                && !ReservedForFlyMovement.Contains(keyName);
        }

        /// <summary>
        /// Rules run in a fixed order and the first failure sets the message: blank, not
        /// whitelisted, fly modifier, then already bound. "None" passes before the duplicate check,
        /// so several hotkeys may be unbound at once. A null list of other bindings skips the
        /// duplicate check.
        /// </summary>
        internal static bool TryValidateCandidate(string candidateKeyName, IEnumerable<string> otherBoundKeyNames, out string rejectionReason)
        {
            if (string.IsNullOrWhiteSpace(candidateKeyName))
            {
                rejectionReason = "No key name given.";
                return false;
            }

            if (!AllowedKeyNames.Contains(candidateKeyName))
            {
                rejectionReason = candidateKeyName + " would also fire while typing in chat or a slash command — pick a function key, Home/End/Insert/Delete/Page Up/Page Down, or an arrow key instead.";
                return false;
            }

            if (ReservedForFlyMovement.Contains(candidateKeyName))
            {
                rejectionReason = candidateKeyName + " is a fly-movement modifier GalsaVia already uses — pick another.";
                return false;
            }

            if (string.Equals(candidateKeyName, "None", StringComparison.OrdinalIgnoreCase))
            {
                rejectionReason = null;
                return true; // unbinding is always allowed
            }

            // FirstOrDefault yields null when no other binding matches ignoring case; the
            // candidate is non-blank here, so any match is non-empty.
            var duplicate = otherBoundKeyNames == null ? null : otherBoundKeyNames.FirstOrDefault(other => string.Equals(other, candidateKeyName, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(duplicate))
            {
                rejectionReason = candidateKeyName + " is already bound to another GalsaVia hotkey — pick another.";
                return false;
            }

            rejectionReason = null;
            return true;
        }
    }
}
