/*
 * Maps an input field's name to the character limit to apply, or to null, which leaves the field
 * alone. GetLimit checks ID-card names first, then session-name names, then chat-like names. It
 * clamps the matching configured cap to 1..4000 through the shared Clamp helper. Null or empty
 * names, and names that match none of the groups, get no limit.
 */
using System;
using System.Collections.Generic;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>Extends the game's character-limited fields to the configured caps.</summary>
    internal static class InputFieldLimitPolicy
    {
        public const int DefaultMaxChatCharacters = 4000;
        public const int ChatWrapWarningCharacters = 3000;
        public const int DefaultMaxProfileCharacters = 4000;
        public const int DefaultMaxSessionNameCharacters = 4000;
        /// <summary>
        /// Also serves as the floor for the profile and session-name caps, not only for chat.
        /// </summary>
        public const int MinChatCharacters = 1;
        public const int AbsoluteMaxChatCharacters = 4000;
        public const int AbsoluteMaxProfileCharacters = 4000;
        public const int AbsoluteMaxSessionNameCharacters = 4000;

        /// <summary>
        /// Exact, case-sensitive names; both entries receive the session-name cap.
        /// </summary>
        private static readonly HashSet<string> SessionNameFields = new HashSet<string>(StringComparer.Ordinal)
        {
            "InputField_SesionName",
            "InputField_SessionName"
        };

        /// <summary>
        /// Exact ordinal matches. These are checked before chat matching, so a name listed here
        /// never reaches the chat substring test.
        /// </summary>
        private static readonly HashSet<string> IdCardFields = new HashSet<string>(StringComparer.Ordinal)
        {
            "InputField_Name",
            "InputField_DateOfBirth",
            "InputField_HoroscopeSign",
            "InputField_Location",
            "InputField_AreaOfStudy",
            "InputField_FavoriteQuote",
            "NameInputField",
            "DateOfBirthInputField",
            "HoroscopeSignInputField",
            "LocationInputField",
            "AreaOfStudyInputField",
            "FavoriteQuoteInputField"
        };

        /// <summary>
        /// Listed names match exactly; any other name still reaches the case-insensitive substring
        /// test in LooksLikeChatInput.
        /// </summary>
        private static readonly HashSet<string> ChatInputFields = new HashSet<string>(StringComparer.Ordinal)
        {
            "InputField_Chat",
            "InputField_Message",
            "InputField_ChatMessage",
            "ChatInputField",
            "MessageInputField"
        };

        /// <summary>
        /// For example, "InputField_Name" with maxIdCardCharacters 0 returns 1, "LobbyChatBox" with
        /// 9000 returns 4000, and "InputField_Password" returns null.
        /// </summary>
        public static int? GetLimit(
            string fieldName,
            int maxIdCardCharacters,
            int maxSessionNameCharacters,
            int maxChatCharacters)
        {
            if (string.IsNullOrEmpty(fieldName))
            {
                return null;
            }

            if (IdCardFields.Contains(fieldName))
            {
                return ClampProfileCharacters(maxIdCardCharacters);
            }

            if (SessionNameFields.Contains(fieldName))
            {
                return ClampSessionNameCharacters(maxSessionNameCharacters);
            }

            if (LooksLikeChatInput(fieldName))
            {
                return ClampChatCharacters(maxChatCharacters);
            }

            return null;
        }

        /// <summary>
        /// Below 1 becomes 1 and above 4000 becomes 4000. The three clamps differ only in which
        /// absolute cap they pass, and all three caps are 4000.
        /// </summary>
        public static int ClampChatCharacters(int value) => Clamp(value, MinChatCharacters, AbsoluteMaxChatCharacters);

        public static int ClampProfileCharacters(int value) => Clamp(value, MinChatCharacters, AbsoluteMaxProfileCharacters);

        public static int ClampSessionNameCharacters(int value) => Clamp(value, MinChatCharacters, AbsoluteMaxSessionNameCharacters);

        /// <summary>Resolves the effective hidden-input limit for the native Create-Session panel.</summary>
        public static int ResolveCreateSessionNameLimit(int currentCharacterLimit, int configuredSessionNameCharacters)
        {
            // The create menu builds one session-name field when the panel
            // opens. Applying the configured value here makes the cap visible
            // on the very first create after startup.
            return ClampSessionNameCharacters(configuredSessionNameCharacters);
        }

        /// <summary>
        /// After the exact set, any name containing "chat" or "message" in any letter case counts
        /// as chat, so "PrivateMessageBox" gets the chat cap.
        /// </summary>
        private static bool LooksLikeChatInput(string fieldName)
        {
            if (ChatInputFields.Contains(fieldName))
            {
                return true;
            }

            return fieldName.IndexOf("chat", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   fieldName.IndexOf("message", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The bounds are inclusive and min must not exceed max; every caller passes 1 and 4000.
        /// </summary>
        private static int Clamp(int value, int min, int max)
        {
            if (value < min)
            {
                return min;
            }

            if (value > max)
            {
                return max;
            }

            return value;
        }
    }
}
