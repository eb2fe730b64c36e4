/*
 * Decides whether a chat command's first reply message should appear as a toast, using fixed
 * case-insensitive command sets. ShouldToastFirstMessage strips leading slashes from the name.
 * Commands in ToastWhenConfirmed toast only when their last token is "confirm". Any other command
 * must be in Toasting. It then toasts on a bare call unless that call only reads a value, and
 * toasts with arguments unless the first argument asks for information.
 */
using System;
using System.Collections.Generic;

namespace GalsaVia.QoLTweaks.Core
{
    internal static class CommandToastPolicy
    {
        /// <summary>
        /// Commands that may toast, subject to the argument checks in ShouldToastFirstMessage; any
        /// command in no set here never toasts.
        /// </summary>
        private static readonly HashSet<string> Toasting =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                // Ordinary toasts are confirmation or explicit information, not command log filler.
                "bsqol", "fishaid", "rebind", "welcome", "hosthealth", "leavenotices",
                "timestamps", "chatreadability", "chatbackdrop", "chatoutline", "chatscale",
                "chatfont", "chatheight", "chatrows", "chatvanilla", "chatoutlinecolor",
                "blackoutlinecolor", "bettermove", "unlimitedconsumables", "reconnectguard",
                "reconnectmessage", "focusanywhere", "minimaplabels", "cloneshield",
                "playersaver", "copychat", "chatlinks", "auditlog", "qolmenu", "selfmove",
                "style", "styleui", "setpingcolor", "pingsound", "helper", "setname",
                "status", "brb", "afk", "back", "clearstatus", "statuscolor", "spoons", "setmood",
                "workon", "relaxon", "workoff", "relaxoff", "mode"
            };

        /// <summary>
        /// These toast only on a confirmed run, checked before Toasting; they appear in no other
        /// set.
        /// </summary>
        private static readonly HashSet<string> ToastWhenConfirmed =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "sidkick", "sidmute", "sidunmute", "sidban", "sidunban"
            };

        /// <summary>
        /// Read only by QuietCommandCount; ShouldToastFirstMessage returns false for these because
        /// they are not in Toasting or ToastWhenConfirmed.
        /// </summary>
        private static readonly HashSet<string> Quiet =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "motd", "announce", "assetsweep", "communitybans", "chalk", "chalksave",
                "chalkload", "chalklist", "sidlist", "sidincident", "sidwho",
                "idsync", "boop", "sagewave", "bluedevdebug"
            };

        /// <summary>
        /// A first argument equal to one of these words is taken as a query, so no toast follows
        /// unless the command is in FreeText.
        /// </summary>
        private static readonly HashSet<string> InformationWords =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "status", "?", "list", "help", "folder", "check", "path"
            };

        /// <summary>
        /// For these commands a call with no arguments only reports the current setting, so it does
        /// not toast.
        /// </summary>
        private static readonly HashSet<string> BareIsRead =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "chatscale", "chatfont", "chatheight", "chatrows", "chatoutline",
                "chatoutlinecolor", "blackoutlinecolor", "setname", "status",
                "statuscolor", "spoons", "selfmove", "helper", "pingsound",
                "setpingcolor", "setmood", "auditlog", "rebind"
            };

        /// <summary>
        /// The first argument of these commands is the user's own text, so a word such as "status"
        /// or "list" there is a value, not a query.
        /// </summary>
        private static readonly HashSet<string> FreeText =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "setname", "status", "statuscolor", "setmood"
            };

        internal static int ToastingCommandCount
        {
            // No shown name is in both sets, so the sum counts each confirmable or toasting
            // command once.
            get { return Toasting.Count + ToastWhenConfirmed.Count; }
        }

        internal static int QuietCommandCount
        {
            get { return Quiet.Count; }
        }

        internal static bool ShouldToastFirstMessage(
            string commandName,
            IReadOnlyList<string> tokens)
        {
            if (string.IsNullOrWhiteSpace(commandName))
            {
                return false;
            }

            // "/Rebind " becomes "Rebind", which matches "rebind" because the sets ignore case;
            // every leading slash is removed.
            string command = commandName.Trim().TrimStart('/');
            // A null token list or a null first token counts as no arguments.
            string firstToken = tokens != null && tokens.Count > 0
                ? (tokens[0] ?? string.Empty).Trim()
                : string.Empty;

            if (ToastWhenConfirmed.Contains(command))
            {
                // "sidkick 76561190000000000 confirm" toasts; a lone "confirm" does not, because
                // two tokens are required.
                bool hasTwoTokens = tokens != null && tokens.Count >= 2;
                return hasTwoTokens &&
                       string.Equals(
                           (tokens[tokens.Count - 1] ?? string.Empty).Trim(),
                           "confirm",
                           StringComparison.OrdinalIgnoreCase);
            }

            if (!Toasting.Contains(command))
            {
                return false;
            }

            // A bare "chatscale" only shows the value and returns false, while a bare "welcome"
            // returns true.
            if (firstToken.Length == 0)
            {
                return !BareIsRead.Contains(command);
            }

            // "chatscale help" returns false and "chatscale 1.2" returns true, while "setname
            // list" returns true because setname takes free text.
            return FreeText.Contains(command) ||
                   !InformationWords.Contains(firstToken);
        }
    }
}
