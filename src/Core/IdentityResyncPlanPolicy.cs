/*
 * Parses an /idsync chat command into a plan saying whether it is allowed, which action to take,
 * whether it is read-only and whether it needs an authoritative capture. Plan accepts three
 * command aliases and at most one argument word, defaulting to status, and limits repair to the
 * host and request to a ready Helper. Every refusal is a Denied plan carrying the message to show.
 */
using System;

namespace GalsaVia.QoLTweaks.Core
{
    internal sealed class IdentityResyncPlan
    {
        internal IdentityResyncPlan(
            bool allowed,
            IdentityResyncAction action,
            bool readOnly,
            bool requiresAuthoritativeCapture,
            string reason)
        {
            Allowed = allowed;
            Action = action;
            ReadOnly = readOnly;
            RequiresAuthoritativeCapture = requiresAuthoritativeCapture;
            Reason = reason ?? string.Empty;
        }

        internal bool Allowed { get; }

        internal IdentityResyncAction Action { get; }

        internal bool ReadOnly { get; }

        internal bool RequiresAuthoritativeCapture { get; }

        /// <summary>
        /// /idsync never writes native identity.
        /// </summary>
        internal bool MayWriteNativeIdentity => false;

        internal string Reason { get; }
    }

    internal static class IdentityResyncPlanPolicy
    {
        internal static IdentityResyncPlan Plan(
            string commandName,
            string arguments,
            IdentityResyncAccess access)
        {
            // Normalize trims, strips leading slashes and lowercases, so "/IdSync" and "idsync"
            // both match.
            var normalized = Normalize(commandName);
            if (normalized != "idsync"
                && normalized != "identitysync"
                && normalized != "rostersync")
            {
                return Denied("That isn't a player matching command.");
            }

            // Only spaces split words and empty entries are dropped, so "  refresh " is one word
            // while "refresh now" is denied.
            var parts = (arguments ?? string.Empty).Split(
                new[] { ' ' },
                StringSplitOptions.RemoveEmptyEntries);
            var subcommand = parts.Length == 0 ? "status" : parts[0].Trim().ToLowerInvariant();
            if (parts.Length > 1)
            {
                return Denied("/idsync takes one word: status, refresh, repair, or request.");
            }

            // Status and its two aliases are read-only without capture; refresh is not read-only
            // but needs no capture; only repair requires an authoritative capture.
            if (subcommand == "status" || subcommand == "?" || subcommand == "help")
            {
                return new IdentityResyncPlan(
                    true,
                    IdentityResyncAction.Status,
                    true,
                    false,
                    "Show player matching status.");
            }

            if (subcommand == "refresh")
            {
                return new IdentityResyncPlan(
                    true,
                    IdentityResyncAction.RefreshLocalSurfaces,
                    false,
                    false,
                    "Redraw the player list from what the game already shows.");
            }

            if (subcommand == "repair")
            {
                // Any access other than Host is refused, Helpers included.
                return access == IdentityResyncAccess.Host
                    ? new IdentityResyncPlan(
                        true,
                        IdentityResyncAction.RepairIncompleteRows,
                        false,
                        true,
                        "The host can recheck player matches once.")
                    : Denied("Only the lobby host can recheck player matches. An assigned Helper can use /idsync request to ask the host.");
            }

            if (subcommand == "request")
            {
                // A Helper still connecting gets a retry message; every other access, Host
                // included, gets the default refusal.
                switch (access)
                {
                    case IdentityResyncAccess.HelperReady:
                        return new IdentityResyncPlan(
                            true,
                            IdentityResyncAction.PublishHostRequest,
                            false,
                            false,
                            "An assigned Helper can ask the host to recheck player matches.");
                    case IdentityResyncAccess.HelperWaitingForHost:
                        return Denied("Your Helper access is still connecting to the host. Try again in a few seconds.");
                    default:
                        return Denied("Only an assigned Helper can ask the host to recheck player matches.");
                }
            }

            return Denied("/idsync takes one word: status, refresh, repair, or request.");
        }

        /// <summary>
        /// Denied plans are not allowed, use action Denied, are marked read-only and need no
        /// capture.
        /// </summary>
        private static IdentityResyncPlan Denied(string reason)
        {
            return new IdentityResyncPlan(
                false,
                IdentityResyncAction.Denied,
                true,
                false,
                reason);
        }

        private static string Normalize(string value)
        {
            return (value ?? string.Empty)
                .Trim()
                .TrimStart('/')
                .ToLowerInvariant();
        }
    }
}
