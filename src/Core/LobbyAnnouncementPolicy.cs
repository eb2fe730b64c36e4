/*
 * Builds, sanitizes and validates short pipe-delimited lobby messages, and makes the show-or-drop
 * decisions around them. Sanitize is the shared filter: both LobbyAnnouncementPolicy and
 * LobbyMotdPolicy run outgoing text through it, and on parse they accept only text it leaves
 * unchanged. Announcements carry an issue time and a nonce, and are bounded by age and by send and
 * receive spacing. The MOTD is bound to the owner's Steam ID. WelcomeRepeatPolicy reads the lobby
 * id out of a visit key to suppress overlays on a quiet reconnect, and LobbyMutePolicy drops
 * messages from muted senders.
 */
using System;
using System.Globalization;
using System.Text;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>One one-to-all lobby announcement.</summary>
    internal readonly struct LobbyAnnouncement
    {
        /// <summary>
        /// Performs no validation; TryParse constructs it only after every check has passed.
        /// </summary>
        internal LobbyAnnouncement(long issuedUnixSeconds, string nonce, string text)
        {
            IssuedUnixSeconds = issuedUnixSeconds;
            Nonce = nonce;
            Text = text;
        }
        internal long IssuedUnixSeconds { get; }
        internal string Nonce { get; }
        internal string Text { get; }
    }

    internal static class LobbyAnnouncementPolicy
    {
        internal const string Version = "announce1";
        internal const string MemberDataKey = "galsavia_announce";
        /// <summary>
        /// Counted in UTF-16 chars, not bytes or visible glyphs.
        /// </summary>
        internal const int MaxTextLength = 160;
        internal const long MaxAgeSeconds = 120;
        /// <summary>
        /// Sending and receiving have separate gates: 10 s between sends in CanSend, and 5 s
        /// between accepts in ShouldAcceptFromSender.
        /// </summary>
        internal const long MinSecondsBetweenSends = 10;
        /// <summary>
        /// An announcement issued at 1000 is accepted for now 995..1120, which allows 5 s of sender
        /// clock ahead and 120 s of age.
        /// </summary>
        private const long MaxFutureClockSkewSeconds = 5;
        internal const long MinSecondsBetweenReceives = 5;

        /// <summary>
        /// Drops '&lt;', '&gt;', '|' and Unicode format characters, collapses runs of whitespace or
        /// control characters into one space, leaves no leading or trailing space, and stops at 160
        /// chars. Both TryParse methods rely on sanitized text coming back unchanged.
        /// </summary>
        internal static string Sanitize(string text)
        {
            StringBuilder output = new StringBuilder();
            bool pendingSpace = false;
            string value = text ?? string.Empty;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                // '|' separates the fields of both payload formats, so removing it keeps the text
                // in a single field.
                if (c == '<' || c == '>' || c == '|')
                {
                    continue;
                }

                UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(c);
                if (category == UnicodeCategory.Format)
                {
                    continue;
                }

                // pendingSpace turns on only once output has text, so leading whitespace vanishes.
                // A pending space is written only before the next kept char, so trailing
                // whitespace is never emitted.
                if (char.IsWhiteSpace(c) || char.IsControl(c))
                {
                    pendingSpace = output.Length > 0;
                    continue;
                }

                if (pendingSpace)
                {
                    // A space is written only if there is room for it plus one more char. At 158
                    // chars, " x" still fits and reaches 160; at 159, the loop stops without
                    // adding the space.
                    if (output.Length + 1 >= MaxTextLength)
                    {
                        break;
                    }
                    output.Append(' ');
                    pendingSpace = false;
                }

                output.Append(c);
                if (output.Length >= MaxTextLength)
                {
                    // Cutting at 160 could split a surrogate pair, so the lone high surrogate is
                    // removed and the result can be shorter than 160.
                    if (char.IsHighSurrogate(output[output.Length - 1]))
                    {
                        output.Length--;
                    }

                    // Removing the surrogate can expose a space written just before it, and that
                    // trailing space is trimmed here.
                    while (output.Length > 0 && output[output.Length - 1] == ' ')
                    {
                        output.Length--;
                    }
                    break;
                }
            }
            return output.ToString();
        }

        /// <summary>
        /// Only the text is sanitized; the issue time and nonce are inserted as given. A nonce that
        /// fails IsNonce, or text that sanitizes to empty, yields a payload TryParse refuses.
        /// </summary>
        internal static string Build(long issuedUnixSeconds, string nonce, string text)
        {
            return Version + "|" +
                   issuedUnixSeconds.ToString(CultureInfo.InvariantCulture) + "|" +
                   nonce + "|" + Sanitize(text);
        }

        /// <summary>
        /// Needs exactly four fields: the "announce1" tag, an unsigned integer issue time, a valid
        /// nonce, and non-empty text that Sanitize leaves unchanged. The age window is checked
        /// after that. On failure, announcement is the default value, whose strings are null.
        /// </summary>
        internal static bool TryParse(string value, long nowUnixSeconds, out LobbyAnnouncement announcement)
        {
            announcement = default(LobbyAnnouncement);
            string[] parts = (value ?? string.Empty).Split(new char[] { '|' });
            long issued;
            if (parts.Length != 4 ||
                !string.Equals(parts[0], Version, StringComparison.Ordinal) ||
                !long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out issued) ||
                !IsNonce(parts[2]) ||
                parts[3].Length == 0 ||
                !string.Equals(Sanitize(parts[3]), parts[3], StringComparison.Ordinal))
            {
                return false;
            }

            long age = nowUnixSeconds - issued;
            if (age < -MaxFutureClockSkewSeconds || age > MaxAgeSeconds)
            {
                return false;
            }

            announcement = new LobbyAnnouncement(issued, parts[2], parts[3]);
            return true;
        }

        /// <summary>
        /// A last-sent time of 0 or less means nothing has been sent yet. Otherwise at least 10 s
        /// must pass: after a send at 1000, now 1010 passes and 1009 does not, and a clock that
        /// moved backwards also fails.
        /// </summary>
        internal static bool CanSend(long lastSentUnixSeconds, long nowUnixSeconds)
        {
            return lastSentUnixSeconds <= 0 ||
                   nowUnixSeconds - lastSentUnixSeconds >= MinSecondsBetweenSends;
        }

        /// <summary>
        /// Same shape as CanSend with the 5 s receive gap: after an accept at 1000, the next one is
        /// allowed from 1005.
        /// </summary>
        internal static bool ShouldAcceptFromSender(long lastAcceptedUnixSeconds, long nowUnixSeconds)
        {
            return lastAcceptedUnixSeconds <= 0 ||
                   nowUnixSeconds - lastAcceptedUnixSeconds >= MinSecondsBetweenReceives;
        }

        internal static string FormatToast(bool isHost, string text)
        {
            return (isHost ? "Host announcement: " : "Helper announcement: ") + text;
        }

        /// <summary>
        /// Only ASCII letters and digits, 8 to 32 long. The value must be non-null; TryParse passes
        /// only Split results, which never are.
        /// </summary>
        private static bool IsNonce(string value)
        {
            if (value.Length < 8 || value.Length > 32)
            {
                return false;
            }
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if ((c < '0' || c > '9') && (c < 'a' || c > 'z') && (c < 'A' || c > 'Z'))
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>The lobby owner's message of the day.</summary>
    internal static class LobbyMotdPolicy
    {
        internal const string Version = "motd1";
        internal const string DefaultMessage = "Welcome to my lobby!";

        /// <summary>
        /// Null, empty or whitespace-only configuration, or text made only of stripped characters,
        /// falls back to DefaultMessage, so the MOTD text is never empty.
        /// </summary>
        internal static string Effective(string configured)
        {
            string sanitized = LobbyAnnouncementPolicy.Sanitize(configured);
            return sanitized.Length == 0 ? DefaultMessage : sanitized;
        }

        /// <summary>
        /// The owner ID is inserted unchecked; TryParse later requires it to pass
        /// ModerationProtocolPolicy.IsSteamId64 and to equal the expected owner.
        /// </summary>
        internal static string Build(string ownerSteamId, string configured)
        {
            return Version + "|" + ownerSteamId + "|" + Effective(configured);
        }

        /// <summary>
        /// Needs three fields: the "motd1" tag, an owner ID equal to expectedOwnerSteamId, and
        /// non-empty text that Sanitize leaves unchanged. A well-formed payload naming a different
        /// owner is refused.
        /// </summary>
        internal static bool TryParse(string value, string expectedOwnerSteamId, out string text)
        {
            text = string.Empty;
            string[] parts = (value ?? string.Empty).Split(new char[] { '|' });
            if (parts.Length != 3 ||
                !string.Equals(parts[0], Version, StringComparison.Ordinal) ||
                !ModerationProtocolPolicy.IsSteamId64(expectedOwnerSteamId ?? string.Empty) ||
                !string.Equals(parts[1], expectedOwnerSteamId, StringComparison.Ordinal) ||
                parts[2].Length == 0 ||
                !string.Equals(LobbyAnnouncementPolicy.Sanitize(parts[2]), parts[2], StringComparison.Ordinal))
            {
                return false;
            }

            text = parts[2];
            return true;
        }

        /// <summary>
        /// Shows at most once per visit key: an empty current key never shows, and a key equal to
        /// the last shown key is suppressed.
        /// </summary>
        internal static bool ShouldShow(string currentVisitKey, string lastShownVisitKey)
        {
            return !string.IsNullOrEmpty(currentVisitKey) &&
                   !string.Equals(currentVisitKey, lastShownVisitKey, StringComparison.Ordinal);
        }

        internal static string FormatToast(string text)
        {
            return "Message from the host: " + text;
        }
    }

    /// <summary>Decides when the per-visit welcome overlays (welcome, tip, host message)
    /// are suppressed because the scene load is a quiet reconnect to the same lobby.</summary>
    internal static class WelcomeRepeatPolicy
    {
        private const string ScenePrefix = "|scene:";

        /// <summary>The bare lobby id of a visit key, or empty when there is none.</summary>
        internal static string LobbyIdOf(string visitKey)
        {
            if (string.IsNullOrEmpty(visitKey))
            {
                return string.Empty;
            }

            // Expects "provider:lobbyId|scene:...". For example, "steam:123|scene:Main" gives
            // "123", while "steam|scene:a:b" fails because its first ':' comes after the scene
            // marker.
            int providerEnd = visitKey.IndexOf(':');
            int sceneStart = visitKey.IndexOf(ScenePrefix, StringComparison.Ordinal);
            if (providerEnd < 0 || sceneStart < 0 || providerEnd > sceneStart)
            {
                return string.Empty;
            }

            // Only the "steam" and "code" providers are recognized; any other provider yields an
            // empty id.
            string provider = visitKey.Substring(0, providerEnd);
            if (!string.Equals(provider, "steam", StringComparison.Ordinal) &&
                !string.Equals(provider, "code", StringComparison.Ordinal))
            {
                return string.Empty;
            }

            // The id is trimmed. "steam:|scene:x" gives an empty id, which callers then treat as
            // no lobby.
            return visitKey.Substring(providerEnd + 1, sceneStart - providerEnd - 1).Trim();
        }

        /// <summary>True when the visit's lobby is the reconnect target and also the lobby
        /// left before the drop. Any empty value counts as not quiet.</summary>
        internal static bool IsQuietReconnectReturn(
            string visitKey,
            string reconnectTargetLobbyId,
            string lobbyIdBeforeDrop)
        {
            // Both reference ids are trimmed to match LobbyIdOf's trimmed result, and all
            // comparisons are ordinal and case-sensitive.
            string lobbyId = LobbyIdOf(visitKey);
            return lobbyId.Length > 0 &&
                   string.Equals(lobbyId, (reconnectTargetLobbyId ?? string.Empty).Trim(), StringComparison.Ordinal) &&
                   string.Equals(lobbyId, (lobbyIdBeforeDrop ?? string.Empty).Trim(), StringComparison.Ordinal);
        }

        internal static bool ShouldShowWelcome(bool quietReconnectReturn)
        {
            return !quietReconnectReturn;
        }

        /// <summary>
        /// A tip already shown in this session stays hidden even when the visit is not a quiet
        /// reconnect.
        /// </summary>
        internal static bool ShouldShowTip(bool tipShownThisSession, bool quietReconnectReturn)
        {
            return !tipShownThisSession && !quietReconnectReturn;
        }

        internal static bool ShouldShowHostMessage(bool quietReconnectReturn)
        {
            return !quietReconnectReturn;
        }
    }

    /// <summary>Pure lobby-mute decisions.</summary>
    internal static class LobbyMutePolicy
    {
        /// <summary>True only for a unique matching roster row.</summary>
        internal static bool TryResolveSender(int matchingRowCount)
        {
            return matchingRowCount == 1;
        }

        /// <summary>The receive-path gate.</summary>
        internal static bool ShouldDrop(string senderSteamId, System.Collections.Generic.ICollection<string> mutedSteamIds)
        {
            // A null or empty sender, or a null mute list, never drops. Matching uses the
            // collection's own Contains, so a set built with a custom comparer applies that
            // comparer.
            return !string.IsNullOrEmpty(senderSteamId) &&
                   mutedSteamIds != null &&
                   mutedSteamIds.Contains(senderSteamId);
        }

        /// <summary>True for exactly the mute and unmute actions.</summary>
        internal static bool IsMuteAction(string action)
        {
            return string.Equals(action, "mute", StringComparison.Ordinal) ||
                   string.Equals(action, "unmute", StringComparison.Ordinal);
        }
    }

}
