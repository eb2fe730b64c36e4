/*
 * Handles the chat commands for lobby moderation: clone-incident housekeeping, read-only player
 * lookup, and a two-step preview-then-confirm flow for ban, kick, mute, unmute and unban. Each
 * handler first checks Lobby Safety access, then validates the target and stores one preview in
 * the shared _pendingModerationAction field. A later command ending in "confirm" goes to
 * ConfirmPendingModeration, which checks the action, the 30-second expiry, the lobby code and the
 * repeated target token. It then revalidates the target and sends the request through
 * SteamIdModerationController. Only one preview exists at a time, because each new preview
 * overwrites the last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using GalsaVia.QoLTweaks.Core;
using Steamworks;
using UnityEngine;

namespace GalsaVia.QoLTweaks
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Splits the arguments on spaces, and the first token picks the subcommand. For example,
        /// "/sidincident C012 resolve" gives ["C012","resolve"] and reaches the incident-ID branch,
        /// while an empty argument gives the status summary.
        /// </summary>
        private GalsaViaCommandResult HandleSidIncidentCommand(GalsaViaCommandContext context)
        {
            // The out value is discarded; the denial text is built by LobbySafetyDeniedResult, so
            // no incident data is shown before access is granted.
            if (!CanUseLobbySafety(out _))
                return LobbySafetyDeniedResult();
            // Null arguments become empty, and RemoveEmptyEntries collapses repeated spaces, so "
            // list " yields just ["list"].
            string[] parts = (context.Arguments ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || string.Equals(parts[0], "status", StringComparison.OrdinalIgnoreCase) || string.Equals(parts[0], "list", StringComparison.OrdinalIgnoreCase))
            {
                // Open incidents come from the open list; the closed count is every history entry
                // whose state is not Open.
                int open = CloneIncidentActionController.GetOpenIncidents().Count;
                int recent = CloneIncidentActionController.GetIncidentHistory().Count(item => item.State != CloneIncidentState.Open);
                return GalsaViaCommandResult.HandledWithMessages("Clone incidents: " + open + " open, " + recent + " closed locally. Use /sidincident <C001> resolve|dismiss, clear-player <verified player>, dismiss-all, clear-history, or clear-all.");
            }
            // Lowercased once so both the hyphenated and joined spellings of each alias match
            // regardless of case.
            string action = parts[0].ToLowerInvariant();
            if (action == "dismiss-all" || action == "dismissall")
            {
                // The boolean result is ignored; the controller's message is returned whether or
                // not anything was dismissed.
                CloneIncidentActionController.TryDismissAllOpenLocal(out string dismissAllMessage);
                return GalsaViaCommandResult.HandledWithMessages(dismissAllMessage);
            }
            if (action == "clear-history" || action == "clearhistory")
            {
                // ClearClosedHistory returns the number removed, which picks "record" for exactly
                // 1 and "records" otherwise, including 0.
                int cleared = CloneIncidentActionController.ClearClosedHistory();
                return GalsaViaCommandResult.HandledWithMessages("Cleared " + cleared + " closed local Clone Shield " + (cleared == 1 ? "record" : "records") + ". Open incidents and lobby moderation state were unchanged.");
            }
            if (action == "clear-all" || action == "clearall")
            {
                // Open incidents are dismissed before closed history is cleared; the dismiss
                // message is discarded and the reported count is only what ClearClosedHistory
                // returns.
                CloneIncidentActionController.TryDismissAllOpenLocal(out _);
                int cleared = CloneIncidentActionController.ClearClosedHistory();
                return GalsaViaCommandResult.HandledWithMessages("Cleared the local Clone Shield incident view (" + cleared + " archived record" + (cleared == 1 ? string.Empty : "s") + "). No bans, Helper state, or lobby moderation state changed.");
            }
            // A second token is required, so a bare "clear-player" skips this branch and ends at
            // the usage message.
            if ((action == "clear-player" || action == "clear-row" || action == "clearplayer" || action == "clearrow") && parts.Length >= 2)
            {
                // The remaining tokens are rejoined with single spaces so multi-word names still
                // resolve; "clear-player Big   Bob" looks up "Big Bob". A failed lookup refuses
                // without touching incidents.
                if (!PlayerIdentityEvidenceController.TryResolveLookup(string.Join(" ", parts.Skip(1)), out PlayerIdentityEvidence lobbyMember, out string memberError))
                    return GalsaViaCommandResult.HandledWithMessages("Clone incident player cleanup refused: " + memberError);
                CloneIncidentActionController.TryDismissOpenForVerifiedPlayer(lobbyMember.SteamId, out string message);
                return GalsaViaCommandResult.HandledWithMessages(message);
            }
            // Any first token starting with "C" or "c" plus a second token is treated as an
            // incident ID; whether the ID exists is left to the controller, and tokens after the
            // verb are ignored.
            if (parts.Length >= 2 && parts[0].StartsWith("C", StringComparison.OrdinalIgnoreCase))
            {
                // The ID keeps the case it was typed in, while the verb is lowercased; an unknown
                // verb falls through to the usage text.
                string id = parts[0]; string verb = parts[1].ToLowerInvariant();
                if (verb == "dismiss") { CloneIncidentActionController.TryDismissLocal(id, out string message); return GalsaViaCommandResult.HandledWithMessages(message); }
                if (verb == "resolve") { CloneIncidentActionController.TryResolveForLobby(id, out string message); return GalsaViaCommandResult.HandledWithMessages(message); }
            }
            // Reached for unknown actions and for incident IDs without a recognised verb.
            return GalsaViaCommandResult.HandledWithMessages("Clone incidents: use /sidincident status, <C001> resolve, <C001> dismiss, clear-player <verified player>, dismiss-all, clear-history, or clear-all. Clear actions are local-only.");
        }

        /// <summary>
        /// Read-only lookup: it lists, shows or copies player evidence but never creates a preview
        /// or sends a moderation request.
        /// </summary>
        private GalsaViaCommandResult HandleSidWhoCommand(GalsaViaCommandContext context)
        {
            if (!CanUseLobbySafety(out _))
                return LobbySafetyDeniedResult();
            string argument = (context.Arguments ?? string.Empty).Trim();
            // The prefix includes the trailing space, and the argument is already trimmed, so a
            // lone "copy" is not a copy request but a lookup for the text "copy".
            bool copyRequested = argument.StartsWith("copy ", StringComparison.OrdinalIgnoreCase);
            // The lookup query excludes the copy prefix; the list check below uses the full
            // argument instead.
            string query = copyRequested ? argument.Substring("copy ".Length).Trim() : argument;
            // Only the first token is compared, so "list anything" still shows the roster count.
            string[] parts = argument.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length > 0 && string.Equals(parts[0], "list", StringComparison.OrdinalIgnoreCase))
            {
                // Only the count is reported, keeping chat short; row details are left to the
                // Lobby Safety tab.
                var roster = PlayerIdentityEvidenceController.GetVerifiedRoster();
                return GalsaViaCommandResult.HandledWithMessages(
                    roster.Count == 0
                        ? "Lobby Safety: no player rows currently pass both native-roster and Steam-lobby verification."
                        : "Lobby Safety: " + roster.Count + " verified player row(s). Open the authorized Lobby Safety tab for paging, exact copy, profile verification, incident evidence, and host-validated actions without filling chat.");
            }
            // Reached only for an empty argument; "copy" followed by nothing was trimmed away
            // above and also lands here.
            if (string.IsNullOrWhiteSpace(argument))
                return GalsaViaCommandResult.HandledWithMessages(
                    "SID lookup: use /sidwho list, or /sidwho <C001 | partial display name | regex | partial Steam persona | 4+ SteamID digits | _host | _self>.",
                    "This command is read-only. /sidban still refuses names and requires preview plus confirmation.");
            // Matches are resolved against the query, which already has the copy prefix removed.
            var matches = PlayerIdentityEvidenceController.ResolveLookupMatches(query, out string matchError);
            // matchError may be null, so it is coalesced; a trailing period is trimmed so the
            // sentence does not end in ".)."
            if (matches.Count == 0)
            {
                return GalsaViaCommandResult.HandledWithMessages(
                    "Couldn't find that player (" + (matchError ?? string.Empty).Trim().TrimEnd('.') + "). Nothing was done.");
            }
            // Ambiguous queries never select anyone. Up to 8 rows are shown; with 11 matches, 8
            // rows appear followed by "3 more match(es)".
            if (matches.Count > 1)
            {
                var options = new List<string>
                {
                    "SID lookup: " + matches.Count + " verified current players match '" + query + "'. No player was selected and no moderation action was taken."
                };
                foreach (var match in matches.Take(8))
                    options.Add("row #" + (match.RosterIndex + 1) + " | " + match.DisplayName + " | " + match.SteamPersona + " | " + match.SteamId + " | " + match.Role);
                if (matches.Count > 8)
                    options.Add((matches.Count - 8) + " more match(es). Refine the query or use Lobby Safety's live filter.");
                options.Add("Read-only results only. Select the exact live row in Lobby Safety before any preview action.");
                return GalsaViaCommandResult.HandledWithMessages(options.ToArray());
            }
            // Exactly one match remains at this point, so index 0 is the unique result.
            PlayerIdentityEvidence lobbyMember = matches[0];
            if (copyRequested)
            {
                // Writes to the operating-system clipboard through Unity's GUIUtility; nothing is
                // posted to chat.
                GUIUtility.systemCopyBuffer = PlayerIdentityEvidenceController.BuildCopyableEvidence(lobbyMember);
                return GalsaViaCommandResult.HandledWithMessages(
                    "Player details copied (row #" + (lobbyMember.RosterIndex + 1) + ": name, Steam name, SteamID64, PlayerID and role). Nothing was sent to chat.");
            }
            // The full SteamID64 and a short suffix are both shown so the player can be compared
            // with a profile at a glance.
            var summary = new List<string>
            {
                "Found player | row #" + (lobbyMember.RosterIndex + 1) + " | " + lobbyMember.DisplayName,
                "SteamID64: " + lobbyMember.SteamId + " | PlayerID " + lobbyMember.NetworkPlayerId + " | ending …" + PlayerIdentityEvidenceController.Suffix(lobbyMember.SteamId) + " | " + lobbyMember.Role,
            };
            // The persona line is added only when a cached persona is present.
            if (!string.IsNullOrWhiteSpace(lobbyMember.SteamPersona))
                summary.Add("Cached Steam persona: " + lobbyMember.SteamPersona + ". Use the green profile button to open this exact account.");
            // An ordinal difference between the raw and displayed name is taken to mean the raw
            // name carries markup, which triggers the styling note.
            if (!string.Equals(lobbyMember.DisplayNameRaw, lobbyMember.DisplayName, StringComparison.Ordinal))
                summary.Add("Their name has hidden styling. Lobby Safety shows the exact text, and Local Audit keeps a copy if it's on.");
            summary.Add("Read-only evidence only. Recheck the profile before /sidban; cloned names never authorize or select a ban target.");
            return GalsaViaCommandResult.HandledWithMessages(summary.ToArray());
        }

        private GalsaViaCommandResult HandleIdentityResyncCommand(GalsaViaCommandContext context)
        {
            // Resync handling is delegated entirely to IdentityResyncController, including its own
            // access checks.
            return IdentityResyncController.HandleCommand(context);
        }

        /// <summary>
        /// First pass creates a 30-second ban preview; a second call ending in "confirm" goes to
        /// ConfirmPendingModeration, which revalidates before anything is sent.
        /// </summary>
        private GalsaViaCommandResult HandleSidBanCommand(GalsaViaCommandContext context)
        {
            if (!CanUseLobbySafety(out _))
                return LobbySafetyDeniedResult();
            string argument = (context.Arguments ?? string.Empty).Trim();
            // Confirmation is a bare "confirm" or a trailing " confirm", case-insensitive. "C003
            // confirm" yields the target "C003", and a bare "confirm" yields an empty target that
            // ConfirmPendingModeration refuses.
            bool confirmed = argument.Equals("confirm", StringComparison.OrdinalIgnoreCase) || argument.EndsWith(" confirm", StringComparison.OrdinalIgnoreCase);
            string targetQuery = confirmed
                ? (argument.Equals("confirm", StringComparison.OrdinalIgnoreCase) ? string.Empty : argument.Substring(0, argument.Length - " confirm".Length).Trim())
                : argument;
            // Confirmation skips the preview checks below; ConfirmPendingModeration repeats the
            // checks it needs.
            if (confirmed)
                return ConfirmPendingModeration("ban", targetQuery);
            if (string.IsNullOrWhiteSpace(targetQuery))
                return GalsaViaCommandResult.HandledWithMessages("SID ban: use a verified current row, C# incident, or exact SteamID64. The active host may also preview an exact off-roster SteamID64. Review the preview, then add confirm within 30 seconds.");
            // Also yields isHost, which decides whether an off-roster SteamID64 may be previewed.
            if (!SteamIdModerationController.CanLocalIssue(out bool isHost, out string sessionError))
                return GalsaViaCommandResult.HandledWithMessages("SID ban: " + sessionError);

            // A snapshot of verified live SteamIDs; any verification error aborts before a preview
            // exists.
            string[] currentVerified = PlayerIdentityEvidenceController.GetVerifiedCurrentSteamIds(out string verificationError).ToArray();
            if (!string.IsNullOrWhiteSpace(verificationError))
                return GalsaViaCommandResult.HandledWithMessages("SID ban: verified live roster unavailable: " + verificationError + ". No preview was created.");

            // "Offline" means a well-formed SteamID64 that is not in the verified live roster,
            // compared with ordinal equality.
            bool offlineSteamId = ModerationProtocolPolicy.IsSteamId64(targetQuery)
                && !currentVerified.Contains(targetQuery, StringComparer.Ordinal);
            // When isHost is false, this path treats the issuer as not the active host, so a
            // Helper cannot preview an off-roster ID.
            if (offlineSteamId && !isHost)
                return GalsaViaCommandResult.HandledWithMessages("SID ban: only the active lobby host can preview an exact SteamID64 that is not in the current lobby. Helpers must select a verified current player.");
            // Assigned either directly for an offline ID or by TryResolve for rows, incidents and
            // live IDs.
            ModerationTarget target;
            if (offlineSteamId)
            {
                // "none" is the marker for "no incident"; with it, the confirmation token becomes
                // the SteamID itself.
                target = new ModerationTarget(targetQuery, "none");
            }
            else if (!ModerationTargetResolver.TryResolve(
                targetQuery,
                currentVerified,
                out target,
                out string targetError))
            {
                // Resolution against the verified roster failed, so no preview is stored.
                return GalsaViaCommandResult.HandledWithMessages("SID ban: " + targetError);
            }
            // A protected victim can never be the ban target; the message shows only a six-digit
            // suffix of the account.
            if (CloneIncidentLedger.IsProtectedVictim(target.SteamId))
                return GalsaViaCommandResult.HandledWithMessages("SID ban blocked: " + FormatSteamIdSuffix(target.SteamId) + " is the protected victim in an open Clone Shield incident. Use the C# incident to target its suspect.");
            // The host and assigned Helpers are excluded as targets before any preview exists.
            if (SteamIdModerationController.IsAuthorizedCurrentIssuer(target.SteamId))
                return GalsaViaCommandResult.HandledWithMessages("SID ban blocked: the selected Steam account is the current host or an assigned Helper. No preview or pending action was created.");

            // Overwrites any earlier preview of any action, so only the latest preview can be
            // confirmed.
            _pendingModerationAction = BuildPendingModeration("ban", target, offlineSteamId);
            // The confirm token in the message is the incident ID when one was used, otherwise the
            // SteamID, matching what ConfirmPendingModeration expects.
            return GalsaViaCommandResult.HandledWithMessages("Ban preview for " + target.SteamId + (target.IncidentId == "none" ? string.Empty : " from " + target.IncidentId) +
                (offlineSteamId ? " (not in this lobby, so no kick happens): check their Steam profile, then type /sidban " + target.SteamId + " confirm within 30 s." : ": check their Steam profile, then type /sidban " + (target.IncidentId == "none" ? target.SteamId : target.IncidentId) + " confirm within 30 s."));
        }

        private GalsaViaCommandResult HandleSidKickCommand(GalsaViaCommandContext context)
        {
            return HandleSidLiveActionCommand(context, "kick", "SID kick");
        }

        private GalsaViaCommandResult HandleSidMuteCommand(GalsaViaCommandContext context)
        {
            return HandleSidLiveActionCommand(context, "mute", "SID mute");
        }

        private GalsaViaCommandResult HandleSidUnmuteCommand(GalsaViaCommandContext context)
        {
            return HandleSidLiveActionCommand(context, "unmute", "SID unmute");
        }

        /// <summary>
        /// Shared by kick, mute and unmute. The action string is stored in the preview and must
        /// match on confirm, and the label prefixes every message.
        /// </summary>
        private GalsaViaCommandResult HandleSidLiveActionCommand(GalsaViaCommandContext context, string action, string label)
        {
            if (!CanUseLobbySafety(out _))
                return LobbySafetyDeniedResult();
            string argument = (context.Arguments ?? string.Empty).Trim();
            // Same confirm parsing as the ban command: a trailing " confirm" is stripped, and a
            // bare "confirm" leaves an empty target.
            bool confirmed = argument.Equals("confirm", StringComparison.OrdinalIgnoreCase) || argument.EndsWith(" confirm", StringComparison.OrdinalIgnoreCase);
            string targetQuery = confirmed
                ? (argument.Equals("confirm", StringComparison.OrdinalIgnoreCase) ? string.Empty : argument.Substring(0, argument.Length - " confirm".Length).Trim())
                : argument;
            // Confirmation skips all preview-time checks here; revalidation happens in
            // ConfirmPendingModeration.
            if (confirmed)
                return ConfirmPendingModeration(action, targetQuery);
            // The help text is chosen by action; only kick and mute describe live-player effects.
            if (string.IsNullOrWhiteSpace(targetQuery))
                return GalsaViaCommandResult.HandledWithMessages(label + ": use a verified current row, C# incident, or exact SteamID64 of a player who is in the lobby now. " +
                    (action == "kick" ? "Kick = ban through the game's own flow, wait until the player is gone (max 20 s), then unban; if they are still here at 20 s the ban stays and you are told." :
                    action == "mute" ? "Mute = the host stops relaying that player's chat to everyone for this hosting session, including the host; the muted player's own messages stop appearing for them too, so they will notice. Voice is unaffected." :
                    "Unmute lifts a lobby-wide mute (an exact SteamID64 works even if the player already left)."));
            // isHost is obtained here but not used later in this method.
            if (!SteamIdModerationController.CanLocalIssue(out bool isHost, out string sessionError))
                return GalsaViaCommandResult.HandledWithMessages(label + ": " + sessionError);
            // Stays false except for an unmute by an exact off-roster SteamID64, which tells
            // confirmation to skip the live-roster recheck.
            bool targetWasOffline = false;
            string[] currentVerified = PlayerIdentityEvidenceController.GetVerifiedCurrentSteamIds(out string verificationError)
                .ToArray();
            // No preview is created while the verified roster cannot be read.
            if (!string.IsNullOrWhiteSpace(verificationError))
                return GalsaViaCommandResult.HandledWithMessages(label + ": verified live roster unavailable: " + verificationError + ". No preview was created.");
            ModerationTarget target;
            // Only unmute takes this path; kick and mute of an absent SteamID fail in TryResolve
            // against the live roster.
            if (action == "unmute" && ModerationProtocolPolicy.IsSteamId64(targetQuery) && !currentVerified.Contains(targetQuery, StringComparer.Ordinal))
            {
                // An exact SteamID64 may lift a lobby-wide mute after the player has left.
                target = new ModerationTarget(targetQuery, "none");
                targetWasOffline = true;
            }
            else if (!ModerationTargetResolver.TryResolve(targetQuery, currentVerified, out target, out string targetError))
            {
                return GalsaViaCommandResult.HandledWithMessages(label + ": " + targetError);
            }
            // The protected-victim guard does not apply to unmute, since lifting a mute does not
            // act against the player.
            if (action != "unmute" && CloneIncidentLedger.IsProtectedVictim(target.SteamId))
                return GalsaViaCommandResult.HandledWithMessages(label + " blocked: " + FormatSteamIdSuffix(target.SteamId) + " is the protected victim in an open Clone Shield incident.");
            // Host and Helper accounts are blocked as kick or mute targets but may still be
            // unmuted.
            if (action != "unmute" && SteamIdModerationController.IsAuthorizedCurrentIssuer(target.SteamId))
                return GalsaViaCommandResult.HandledWithMessages(label + " blocked: the selected Steam account is the current host or an assigned Helper. No preview or pending action was created.");
            _pendingModerationAction = BuildPendingModeration(action, target, targetWasOffline);
            // The token the user must repeat on confirm, built the same way
            // ConfirmPendingModeration builds its expected value.
            string confirmationToken = target.IncidentId == "none" ? target.SteamId : target.IncidentId;
            return GalsaViaCommandResult.HandledWithMessages(label + " preview for " + target.SteamId + (target.IncidentId == "none" ? string.Empty : " from " + target.IncidentId) + ": check their Steam profile, then type /sid" + action + " " + confirmationToken + " confirm within the countdown. The host checks the player is still here before acting; an assigned Helper's request goes through the host.");
        }

        /// <summary>
        /// Unban preview. The host resolves against the native banned list, while a Helper must
        /// give the exact ID for the host to resolve.
        /// </summary>
        private GalsaViaCommandResult HandleSidUnbanCommand(GalsaViaCommandContext context)
        {
            if (!CanUseLobbySafety(out _))
                return LobbySafetyDeniedResult();
            string argument = (context.Arguments ?? string.Empty).Trim();
            bool confirmed = argument.Equals("confirm", StringComparison.OrdinalIgnoreCase) || argument.EndsWith(" confirm", StringComparison.OrdinalIgnoreCase);
            string targetQuery = confirmed
                ? (argument.Equals("confirm", StringComparison.OrdinalIgnoreCase) ? string.Empty : argument.Substring(0, argument.Length - " confirm".Length).Trim())
                : argument;
            if (confirmed)
                return ConfirmPendingModeration("unban", targetQuery);
            // Shown only for an empty, unconfirmed argument.
            if (string.IsNullOrWhiteSpace(targetQuery))
                return GalsaViaCommandResult.HandledWithMessages("SID unban: host may use a full SteamID64 or unique 6+ digit suffix. Helpers must use the exact full SteamID64. Review the preview, then add confirm within 30 seconds.");
            if (!SteamIdModerationController.CanLocalIssue(out bool isHost, out string sessionError))
                return GalsaViaCommandResult.HandledWithMessages("SID unban: " + sessionError);
            ModerationTarget target;
            if (isHost)
            {
                // For the host, the candidate set is the banned SteamID list rather than the live
                // roster, so departed players can be targeted.
                if (!ModerationTargetResolver.TryResolve(targetQuery, SteamIdModerationController.GetBannedSteamIds(), out target, out string targetError))
                    return GalsaViaCommandResult.HandledWithMessages("SID unban: " + targetError);
            }
            else
            {
                // Non-hosts cannot read the ban list here, so only a well-formed SteamID64 is
                // accepted, wrapped without an incident.
                if (!ModerationProtocolPolicy.IsSteamId64(targetQuery))
                    return GalsaViaCommandResult.HandledWithMessages("SID unban: Helpers must provide the exact 17-digit SteamID64 so the host can resolve its host-owned native ban list safely.");
                target = new ModerationTarget(targetQuery, "none");
            }

            // Unban previews are never marked offline; ConfirmPendingModeration has no
            // revalidation branch for unban beyond the token check.
            _pendingModerationAction = BuildPendingModeration("unban", target, false);
            return GalsaViaCommandResult.HandledWithMessages("SID unban PREVIEW: " + target.SteamId + ". Use /sidunban " + target.SteamId + " confirm within 30 seconds.");
        }

        /// <summary>
        /// Validates the single stored preview against the confirm command, revalidates the target
        /// for ban, kick and mute, then sends the request. A failed token check keeps the preview
        /// so the user can retype it; most other failures clear it.
        /// </summary>
        private GalsaViaCommandResult ConfirmPendingModeration(string action, string query)
        {
            if (!CanUseLobbySafety(out _))
            {
                // Losing access discards the preview so it cannot be confirmed later after access
                // returns.
                _pendingModerationAction = null;
                return LobbySafetyDeniedResult();
            }
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            string lobbyCode = MonoSingleton<MultiplayerManager>.I?.LobbyCode ?? string.Empty;
            // A local copy is used so the fields stay available after the field is cleared below.
            PendingModerationAction actionRequest = _pendingModerationAction;
            // Action, expiry and lobby must all match. A preview made at 1000 expires at 1030:
            // confirming at 1030 passes, but at 1031 it fails because 1030 is less than 1031.
            if (actionRequest == null || actionRequest.Action != action || actionRequest.ExpiresUnixSeconds < now || !string.Equals(actionRequest.LobbyCode, lobbyCode, StringComparison.Ordinal))
            {
                _pendingModerationAction = null;
                return GalsaViaCommandResult.HandledWithMessages("SID " + action + ": preview expired or lobby changed. Start again so the target is revalidated.");
            }
            // A bare "confirm" is refused without clearing the preview, so the correct token can
            // still be sent before expiry.
            if (string.IsNullOrWhiteSpace(query))
                return GalsaViaCommandResult.HandledWithMessages("SID " + action + ": confirmation must repeat the previewed incident ID or full SteamID64; bare confirm is refused and no action was taken.");
            // Rebuilt exactly as the preview message chose it; compared case-insensitively, so
            // "c003" matches "C003".
            string expectedConfirmation = actionRequest.IncidentId == "none" ? actionRequest.TargetSteamId : actionRequest.IncidentId;
            if (!string.Equals(query, expectedConfirmation, StringComparison.OrdinalIgnoreCase))
                return GalsaViaCommandResult.HandledWithMessages("SID " + action + ": confirmation does not match the previewed target; no action was taken.");
            if (action == "ban")
            {
                // An offline ban is re-checked for host status, ID format and protected-victim
                // role, and for the target still being absent from the live roster.
                if (actionRequest.TargetWasOffline)
                {
                    if (!SteamIdModerationController.CanLocalIssue(out bool isHost, out string sessionError) || !isHost || !ModerationProtocolPolicy.IsSteamId64(actionRequest.TargetSteamId) ||
                        CloneIncidentLedger.IsProtectedVictim(actionRequest.TargetSteamId))
                    {
                        _pendingModerationAction = null;
                        return GalsaViaCommandResult.HandledWithMessages("SID ban offline revalidation failed: " + sessionError + " No action was taken.");
                    }
                    string[] currentSteamIds = PlayerIdentityEvidenceController
                        .GetVerifiedCurrentSteamIds(out string verificationError)
                        .ToArray();
                    if (!string.IsNullOrWhiteSpace(verificationError))
                    {
                        _pendingModerationAction = null;
                        return GalsaViaCommandResult.HandledWithMessages("SID ban offline revalidation failed: " + verificationError + ". No action was taken.");
                    }
                    // If the target joined after the preview, the offline path is refused so a
                    // live player is never banned without a live-player preview.
                    if (currentSteamIds.Contains(actionRequest.TargetSteamId, StringComparer.Ordinal))
                    {
                        _pendingModerationAction = null;
                        return GalsaViaCommandResult.HandledWithMessages("SID ban offline revalidation failed: that SteamID joined the verified live roster after preview. Start a new live-player preview; no ban or kick was attempted.");
                    }
                }
                else if (!ModerationTargetResolver.TryResolve(
                    actionRequest.IncidentId == "none" ? actionRequest.TargetSteamId : actionRequest.IncidentId,
                    SteamIdModerationController.GetCurrentPlayerSteamIds(),
                    out ModerationTarget refreshed,
                    out string refreshError) || !string.Equals(refreshed.SteamId, actionRequest.TargetSteamId, StringComparison.Ordinal) ||
                    CloneIncidentLedger.IsProtectedVictim(actionRequest.TargetSteamId))
                {
                    _pendingModerationAction = null;
                    // refreshError is null when resolution succeeded but the ID changed or the
                    // victim check failed, hence the fallback text.
                    return GalsaViaCommandResult.HandledWithMessages("SID ban revalidation failed: " + (refreshError ?? "target or victim role changed") + ". No action was taken.");
                }
            }
            else if (action == "kick" || action == "mute" || action == "unmute")
            {
                // Every kick and mute is rechecked, and so is an unmute of a live target; only an
                // offline-ID unmute skips the recheck.
                if (action != "unmute" || !actionRequest.TargetWasOffline)
                {
                    if (!ModerationTargetResolver.TryResolve(
                        actionRequest.IncidentId == "none" ? actionRequest.TargetSteamId : actionRequest.IncidentId,
                        SteamIdModerationController.GetCurrentPlayerSteamIds(),
                        out ModerationTarget refreshed,
                        out string refreshError) || !string.Equals(refreshed.SteamId, actionRequest.TargetSteamId, StringComparison.Ordinal) ||
                        (action != "unmute" && CloneIncidentLedger.IsProtectedVictim(actionRequest.TargetSteamId)))
                    {
                        _pendingModerationAction = null;
                        return GalsaViaCommandResult.HandledWithMessages("SID " + action + " revalidation failed: " + (refreshError ?? "target or victim role changed") + ". No action was taken.");
                    }
                }
            }
            // Cleared before sending so the same preview can never be sent twice, even when the
            // send fails.
            _pendingModerationAction = null;
            // All five actions go through the same request call; the returned message is shown
            // whether or not it was sent.
            bool sent = SteamIdModerationController.TrySendHelperRequest(action, actionRequest.TargetSteamId, actionRequest.IncidentId, out string message);
            // The note is limited to kick, mute and unmute requests that were sent.
            if (sent && action == "kick" || sent && action == "mute" || sent && action == "unmute")
            {
                // The note is added only when the issuer can issue but isHost is false.
                if (SteamIdModerationController.CanLocalIssue(out bool isHost, out _) && !isHost)
                    message += " The host acts only if its GalsaVia build accepts kick and mute (round 4 or later); an older host ignores this request silently.";
            }
            return GalsaViaCommandResult.HandledWithMessages((sent ? "SID " + action + ": " : "SID " + action + " rejected: ") + message);
        }

        /// <summary>
        /// Captures the action, target, current lobby code and an expiry 30 seconds from now;
        /// ConfirmPendingModeration compares against all of these.
        /// </summary>
        private static PendingModerationAction BuildPendingModeration(string action, ModerationTarget target, bool targetWasOffline)
        {
            return new PendingModerationAction
            {
                Action = action,
                TargetSteamId = target.SteamId,
                IncidentId = target.IncidentId,
                LobbyCode = MonoSingleton<MultiplayerManager>.I?.LobbyCode ?? string.Empty,
                TargetWasOffline = targetWasOffline,
                ExpiresUnixSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 30
            };
        }

        /// <summary>
        /// A Helper waiting for the host gets the controller's specific detail; every other denial
        /// state gets the shared generic message.
        /// </summary>
        private static GalsaViaCommandResult LobbySafetyDeniedResult()
        {
            var state = SteamIdModerationController.GetLocalAccessState(out _, out string detail);
            return GalsaViaCommandResult.HandledWithMessages(
                state == LobbySafetyAccessState.HelperWaitingForHost
                    ? detail + " Protected data stayed locked and no moderation request was sent."
                    : SteamIdModerationController.LobbySafetyDeniedMessage);
        }

        /// <summary>
        /// Null, empty or whitespace labels become "unknown"; any other value is returned
        /// unchanged.
        /// </summary>
        private static string SafeIncidentLabel(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "unknown" : value;
        }

        /// <summary>
        /// Finds the Steam lobby from the game's lobby code, falling back to the last reconnect
        /// code, and returns true only when Steam reports a non-nil owner for it.
        /// </summary>
        private static bool TryGetCurrentSteamLobby(out CSteamID lobbyId)
        {
            // Set to Nil first so every false return leaves a defined out value.
            lobbyId = CSteamID.Nil;
            // Returns early during plugin shutdown, before touching the game or Steam.
            if (PluginShutdownController.IsShuttingDown) return false;
            string lobbyCode = null;
            // Any exception from reading the game's lobby code is treated as no code, so the
            // reconnect fallback is tried.
            try { lobbyCode = MonoSingleton<MultiplayerManager>.I?.LobbyCode; }
            catch (Exception) { lobbyCode = null; }
            if (string.IsNullOrWhiteSpace(lobbyCode))
                lobbyCode = LastReconnectLobbyCode;
            // The code must parse as a nonzero unsigned 64-bit number and Steam must be
            // initialised; otherwise there is no lobby ID to build.
            if (!SteamManager.Initialized || !ulong.TryParse(lobbyCode, out ulong numeric) || numeric == 0) return false;
            lobbyId = new CSteamID(numeric);
            // A Nil owner means Steam has no usable owner for this lobby, so it is not treated as
            // current.
            return SteamMatchmaking.GetLobbyOwner(lobbyId) != CSteamID.Nil;
        }

        /// <summary>
        /// Empty when there is no plugin instance or no stored code, never null.
        /// </summary>
        internal static string LastReconnectLobbyCode => Instance?._lastReconnectLobbyCode ?? string.Empty;

        /// <summary>
        /// Narrows a player lookup to its SteamID; the lookup's error text passes through unchanged
        /// and steamId stays empty on failure.
        /// </summary>
        private static bool TryResolveLobbyMemberSteamId(string query, out string steamId, out string error)
        {
            steamId = string.Empty;
            if (!PlayerIdentityEvidenceController.TryResolveLookup(query, out PlayerIdentityEvidence lobbyMember, out error))
                return false;
            steamId = lobbyMember.SteamId;
            return true;
        }

        /// <summary>
        /// Keeps the last six characters: "12345678901234567" gives "Steam …234567", a shorter
        /// value is shown whole, and null gives "Steam …".
        /// </summary>
        private static string FormatSteamIdSuffix(string steamId)
        {
            string value = steamId ?? string.Empty;
            return "Steam …" + (value.Length > 6 ? value.Substring(value.Length - 6) : value);
        }

        /// <summary>
        /// Idempotent: a second call does nothing while the object exists, and DontDestroyOnLoad
        /// keeps the controller alive across scene loads.
        /// </summary>
        private void StartCloneShieldController()
        {
            if (_cloneShieldControllerObject != null)
                return;
            _cloneShieldControllerObject = new GameObject("GalsaVia_CloneShieldController");
            _cloneShieldControllerObject.AddComponent<CloneShieldController>();
            UnityEngine.Object.DontDestroyOnLoad(_cloneShieldControllerObject);
        }
    }
}
