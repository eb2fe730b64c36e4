/*
 * Builds the plugin's chat command table and provides one host-only action that opens the Steam
 * overlay on a typed SteamID64 for someone not in the lobby. RegisterGalsaViaCommands creates a
 * fresh registry and stores it in _commandRegistry. It first lets WorkRelaxCommandPolicy add its
 * own commands through a mode getter and setter. It then registers each command with a name, help
 * text, aliases, a handler that takes a command context, and a final flag, which is true only for
 * the last four. Many on/off features share HandleToggleCommand, passing a display label and their
 * config entry, and sometimes an after-change action or an extra verb. The profile opener runs a
 * chain of checks, returns a message at the first one that fails, and touches the overlay only
 * after all of them pass.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Linq;
using Steamworks;
using GalsaVia.QoLTweaks.Core;
namespace GalsaVia.QoLTweaks
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Every path returns a message for the menu to show, and only the last path has a side
        /// effect. The checks run in this order: permission, ID format, lobby coverage, lobby
        /// membership, then Steam readiness. Each check depends on the one before it, so reordering
        /// them could open a profile that should have been refused.
        /// </summary>
        internal string OpenOfflineSteamProfileFromQolMenu(string steamId)
        {
            // The permission gate comes first, so a caller who is not allowed gets no parsing, no
            // lobby lookup and no Steam call.
            if (!CanManageHelpers())
            {
                return "Only the verified current host can inspect an off-roster profile from this form.";
            }

            ulong parsed;
            // Three checks must all pass. The text must satisfy the policy's SteamID64 format
            // rule, TryParse must fit it into a ulong (a number above ulong.MaxValue fails here),
            // and the parsed value must not be zero. Only the parsed number is used for the
            // overlay call later.
            if (!ModerationProtocolPolicy.IsSteamId64(steamId) || !ulong.TryParse(steamId, out parsed) || parsed == 0UL)
            {
                return "Steam profile could not open safely: enter one exact 17-digit SteamID64.";
            }

            string coverageFailure;
            // A non-blank coverageFailure means the verified list may be missing people. The
            // method therefore refuses rather than trust a membership test against a partial
            // roster.
            IReadOnlyList<string> currentIds = PlayerIdentityEvidenceController.GetVerifiedCurrentSteamIds(out coverageFailure);
            if (!string.IsNullOrWhiteSpace(coverageFailure))
            {
                return "Steam profile could not open safely while current lobby coverage is incomplete: " +
                    coverageFailure;
            }

            // The match uses the caller's original string with ordinal comparison, not the parsed
            // number, so a hit depends on the exact same text appearing in the verified list. A
            // hit redirects the host to the live row for that player.
            if (currentIds.Contains(steamId, StringComparer.Ordinal))
            {
                return "That SteamID64 is currently in the lobby. Select its verified live row instead.";
            }

            // This is checked last among the guards, so lobby and format problems are reported
            // even when Steam is down. The overlay call below needs the Steam API to be
            // initialized.
            if (!SteamManager.Initialized)
            {
                return "Steam profile could not open safely because Steam is not initialized.";
            }

            // Opens the Steam overlay's user page for the parsed ID. The method reports success as
            // soon as the request is made; it does not confirm that the overlay actually appeared.
            SteamFriends.ActivateGameOverlayToUser("steamid", new CSteamID(parsed));
            return "Opened the exact off-roster Steam profile for verification.";
        }

        /// <summary>
        /// Rebuilds the whole command table. Because the registry is replaced, running this again
        /// drops every earlier registration rather than adding to it.
        /// </summary>
        private void RegisterGalsaViaCommands()
        {
            _commandRegistry = new GalsaViaCommandRegistry();
            // The work/relax commands go in before the plugin's own, through a getter for the
            // current mode and WorkRelaxRuntimeController.SetMode as the setter.
            WorkRelaxCommandPolicy.RegisterCommands(
                _commandRegistry,
                () =>
                {
                    // When TryGetCurrentMode fails, the getter returns null instead of a default
                    // enum value. The policy can then tell "no mode known" apart from a real mode.
                    WorkRelaxMode mode;
                    return WorkRelaxRuntimeController.TryGetCurrentMode(out mode)
                        ? mode
                        : (WorkRelaxMode?)null;
                },
                WorkRelaxRuntimeController.SetMode);

            // Registration always passes a name, help text, an alias array (possibly empty), a
            // handler and a flag. This entry's help text points users at the status and hosthealth
            // commands for checks.
            _commandRegistry.Register(new GalsaViaCommand(
                "bsqol",
                "Open the GalsaVia guide pop-up (status, hosthealth for checks)",
                new[] { "qol", "guide", "faq" },
                HandleGalsaViaQoLCommand,
                false));

            // If the first token is "status" in any letter case, the command reports the aid's
            // runtime status and changes nothing. Any other input, including no tokens, goes to
            // the shared toggle handler. The Count check keeps Tokens[0] from throwing on a bare
            // /fishaid.
            _commandRegistry.Register(new GalsaViaCommand(
                "fishaid",
                "Accessibility fishing aid: take out your rod (H) near water and it fishes for you (/fishaid on|off|status)",
                new[] { "autofish" },
                context => context.Tokens.Count > 0 && string.Equals(context.Tokens[0], "status", StringComparison.OrdinalIgnoreCase)
                    ? GalsaViaCommandResult.HandledWithMessages(new[] { Patches.FishingAidRuntime.Status() })
                    : HandleToggleCommand(context, "Fishing Aid", EnableFishingAid),
                false));

            _commandRegistry.Register(new GalsaViaCommand(
                "motd",
                "Host: set the welcome QoL players see when they join (/motd <text>, /motd clear, /motd to view)",
                Array.Empty<string>(),
                HandleMotdCommand,
                false));
            // All tokens are joined with single spaces before sending, so tokens "restart", "in",
            // "5" become "restart in 5". Whatever Send returns is shown as the only message.
            _commandRegistry.Register(new GalsaViaCommand(
                "announce",
                "Host or Helper: send a heads-up toast to everyone with QoL (restarts, breaks)",
                Array.Empty<string>(),
                context => GalsaViaCommandResult.HandledWithMessages(new[] { LobbyAnnouncementController.Send(string.Join(" ", context.Tokens)) }),
                false));
            // Both the toggle and the one-off run for cleanup live in HandleAssetSweepCommand;
            // "as" is among its aliases.
            _commandRegistry.Register(new GalsaViaCommand(
                "assetsweep",
                "Toggle GalsaVia Automatic Cleanup or run one cleanup now",
                new[] { "sweep", "as" },
                HandleAssetSweepCommand,
                false));
            _commandRegistry.Register(new GalsaViaCommand(
                "rebind",
                "Change the key for the QoL menu, Style Helper, Fly, or Run Cleanup",
                new[] { "bind", "kb", "keys" },
                HandleRebindCommand,
                false));
            _commandRegistry.Register(new GalsaViaCommand(
                "welcome",
                "Reopen the welcome overlay now, even if you closed it or turned it off",
                new[] { "howto" },
                HandleWelcomeOverlayCommand,
                false));
            // Besides the label and config entry, this passes an after-change action that restarts
            // the health loop. It also pairs the extra verb "run" with an immediate check tagged
            // "manual command", so one command covers both toggling and checking on demand.
            _commandRegistry.Register(new GalsaViaCommand(
                "hosthealth",
                "Toggle Host Health or run a check now",
                new[] { "hh" },
                context => HandleToggleCommand(
                    context,
                    "Host Health",
                    EnableHostHealthMonitor,
                    () => RestartHostHealthLoop(),
                    "run",
                    () => RunHostHealthCheck("manual command")),
                false));
            _commandRegistry.Register(new GalsaViaCommand(
                "leavenotices",
                "Toggle leave notices",
                new[] { "ln" },
                context => HandleToggleCommand(context, "Leave Notices", EnableLeaveNotifications),
                false));
            _commandRegistry.Register(new GalsaViaCommand(
                "timestamps",
                "Toggle chat and notification timestamps",
                new[] { "tt" },
                HandleTimestampCommand,
                false));
            _commandRegistry.Register(new GalsaViaCommand(
                "chatreadability",
                "Toggle local chat text outline and shadow",
                new[] { "chatread" },
                context => HandleToggleCommand(context, "Chat Readability", EnableChatReadability),
                false));
            _commandRegistry.Register(new GalsaViaCommand(
                "chatbackdrop",
                "Toggle persistent local chat backdrop readability",
                new[] { "chatbg" },
                context => HandleToggleCommand(context, "Chat Backdrop", EnablePersistentChatBackdrop),
                false));
            // The chat sizing commands below each have their own handler, because they take a
            // number rather than on/off. The ranges in their help text are only what users are
            // told here.
            _commandRegistry.Register(new GalsaViaCommand(
                "chatoutline",
                "Set chat outline intensity from 25 to 100",
                new[] { "outline" },
                HandleChatOutlineCommand,
                false));
            _commandRegistry.Register(new GalsaViaCommand(
                "chatscale",
                "Set whole local chat UI accessibility scale from 75 to 200 percent",
                new[] { "chatresize", "cr" },
                HandleChatScaleCommand,
                false));
            _commandRegistry.Register(new GalsaViaCommand(
                "chatfont",
                "Set local chat message font size from 75 to 200 percent",
                new[] { "chatfontsize", "cf" },
                HandleChatFontCommand,
                false));
            _commandRegistry.Register(new GalsaViaCommand(
                "chatheight",
                "Resize local chat window height from 100 to 200 percent without scaling text",
                new[] { "chatstretch", "chath" },
                HandleChatHeightCommand,
                false));
            _commandRegistry.Register(new GalsaViaCommand(
                "chatrows",
                "Set retained chat rows from 25 to 250; default/reset is 150",
                new[] { "chathistory", "chatr" },
                HandleChatHistoryCommand,
                false));
            _commandRegistry.Register(new GalsaViaCommand(
                "chatvanilla",
                "Reset whole chat UI scale, message font size, and window height to vanilla",
                new[] { "chatreset", "chatdefault" },
                HandleChatVanillaCommand,
                false));
            // Both outline-color commands share one handler and differ only by label, config entry
            // and the six-digit hex string passed last: "000000" for normal outline, "C0C0C0" for
            // black text.
            _commandRegistry.Register(new GalsaViaCommand(
                "chatoutlinecolor",
                "Set normal chat outline color as hex",
                new[] { "outlinecolor" },
                context => HandleOutlineColorCommand(context, "Normal outline", ChatOutlineColor, "000000"),
                false));
            _commandRegistry.Register(new GalsaViaCommand(
                "blackoutlinecolor",
                "Set true-black chat/name outline color as hex",
                new[] { "blackchatoutline", "blackoutline" },
                context => HandleOutlineColorCommand(context, "Black text outline", BlackChatOutlineColor, "C0C0C0"),
                false));
            _commandRegistry.Register(new GalsaViaCommand(
                "bettermove",
                "Toggle Shift run and Ctrl slow-walk",
                new[] { "bm" },
                context => HandleToggleCommand(context, "BetterMove", EnableBetterMove),
                false));
            _commandRegistry.Register(new GalsaViaCommand(
                "unlimitedconsumables",
                "Toggle reusable canteen items and chalk",
                new[] { "consumables", "infiniteconsumables" },
                context => HandleToggleCommand(context, "Reusable Consumables", EnableUnlimitedConsumables),
                false));
            // The after-change action reads the config after the toggle is applied. Only when it
            // ends up off does it stop any managed reconnect, tagged "disabled by command".
            // Turning the guard on starts nothing here.
            _commandRegistry.Register(new GalsaViaCommand(
                "reconnectguard",
                "Toggle Reconnect Guard",
                new[] { "rg" },
                context => HandleToggleCommand(
                    context,
                    "Reconnect Guard",
                    EnableReconnectGuard,
                    () =>
                    {
                        // This reads EnableReconnectGuard.Value again rather than relying on what
                        // the user typed, so it acts on the stored result.
                        if (!EnableReconnectGuard.Value)
                        {
                            StopManagedReconnect("disabled by command");
                        }
                    }),
                false));
            _commandRegistry.Register(new GalsaViaCommand(
                "reconnectmessage",
                "Toggle reconnect success message",
                new[] { "rm" },
                context => HandleToggleCommand(context, "Reconnect Message", EnableReconnectAnnouncement),
                false));
            _commandRegistry.Register(new GalsaViaCommand(
                "focusanywhere",
                "Toggle Focus Anywhere",
                new[] { "fa" },
                context => HandleToggleCommand(context, "Focus Anywhere", EnableFocusAnywhere),
                false));
            _commandRegistry.Register(new GalsaViaCommand(
                "minimaplabels",
                "Toggle local minimap dot-to-ID-card clicks",
                new[] { "mml" },
                context => HandleToggleCommand(context, "MiniMap ID Click", EnableMiniMapPlayerLabels),
                false));
            _commandRegistry.Register(new GalsaViaCommand(
                "cloneshield",
                "Toggle public alerts when someone newly copies your avatar or styled name",
                new[] { "cloneguard", "identityshield" },
                context => HandleToggleCommand(context, "Clone Shield", EnableCloneShield),
                false));
            // Unlike the plain toggles, the render saver has its own handler, so it can accept
            // more than on/off.
            _commandRegistry.Register(new GalsaViaCommand(
                "playersaver",
                "Toggle local-only distant player render saver for large lobbies",
                new[] { "rendercull", "playercull" },
                HandlePlayerRenderSaverCommand,
                false));
            _commandRegistry.Register(new GalsaViaCommand(
                "communitybans",
                "Local additive community BanData status or refresh",
                new[] { "communityban", "bansync" },
                HandleCommunityBanCommand,
                false));
            _commandRegistry.Register(new GalsaViaCommand(
                "chalk",
                "View/save/delete local chalk data or request exact authorized load/clear actions",
                new[] { "chalkboard" },
                HandleChalkCommand,
                false));
            _commandRegistry.Register(new GalsaViaCommand(
                "chalksave",
                "Save the current chalkboard locally: /chalksave name [board index]",
                Array.Empty<string>(),
                HandleChalkSaveCommand,
                false));
            _commandRegistry.Register(new GalsaViaCommand(
                "chalkload",
                "Authorized exact shared chalkboard restore: /chalkload name board-index",
                new[] { "chalkrestore" },
                HandleChalkLoadCommand,
                false));
            // The list is produced by ChalkboardPersistenceController.List and shown as a single
            // message; the command ignores any tokens.
            _commandRegistry.Register(new GalsaViaCommand(
                "chalklist",
                "List local GalsaVia chalkboard saves",
                Array.Empty<string>(),
                context => GalsaViaCommandResult.HandledWithMessages(new[] { ChalkboardPersistenceController.List() }),
                false));
            _commandRegistry.Register(new GalsaViaCommand(
                "copychat",
                "Toggle right-click-to-copy chat messages",
                new[] { "ccopy" },
                context => HandleToggleCommand(context, "Chat Copy", EnableChatCopy),
                false));
            _commandRegistry.Register(new GalsaViaCommand(
                "chatlinks",
                "Toggle safe chat link opening",
                new[] { "clinks" },
                context => HandleToggleCommand(context, "Chat Links", EnableChatUrlLinks),
                false));
            _commandRegistry.Register(new GalsaViaCommand(
                "auditlog",
                "Local Audit: keep a copy of your chat and the game log on this computer",
                new[] { "sessionaudit", "localaudit" },
                HandleAuditLogCommand,
                false));
            // This menu command is separate from /bsqol, which opens the guide pop-up instead.
            _commandRegistry.Register(new GalsaViaCommand(
                "qolmenu",
                "Open the GalsaVia QoL menu",
                new[] { "qm" },
                HandleQolMenuCommand,
                false));
            _commandRegistry.Register(new GalsaViaCommand(
                "selfmove",
                "Self movement: status, save, teleport, fly, speed, jump, gravity, or reset",
                new[] { "bluemove", "qolmove" },
                HandleSelfMovementCommand,
                false));
            _commandRegistry.Register(new GalsaViaCommand(
                "style",
                "Build styled name or status text you can paste",
                new[] { "sty" },
                HandleStyleCommand,
                false));
            _commandRegistry.Register(new GalsaViaCommand(
                "styleui",
                "Open Style Helper for names, status, Spoons, colors, and templates",
                new[] { "sui" },
                HandleStyleUiCommand,
                false));
            _commandRegistry.Register(new GalsaViaCommand(
                "setpingcolor",
                "Set GalsaVia mention highlight color",
                Array.Empty<string>(),
                HandleSetPingColorCommand,
                false));
            _commandRegistry.Register(new GalsaViaCommand(
                "pingsound",
                "Toggle or choose GalsaVia local ping sound",
                Array.Empty<string>(),
                HandlePingSoundCommand,
                false));
            // The helper command has four aliases, the most of any command in this table.
            _commandRegistry.Register(new GalsaViaCommand(
                "helper",
                "Host-managed helpers: add, remove, list, or reset",
                new[] { "lobbyhelper", "lobbymod", "modhelper", "moderationhelper" },
                HandleHelperCommand,
                false));
            _commandRegistry.Register(new GalsaViaCommand(
                "sidlist",
                "Show local Clone Shield incident evidence and Steam ID suffixes",
                Array.Empty<string>(),
                HandleSidListCommand,
                false));
            _commandRegistry.Register(new GalsaViaCommand(
                "sidincident",
                "Review, resolve, or locally clear Clone Shield incidents",
                new[] { "cloneincident" },
                HandleSidIncidentCommand,
                false));
            _commandRegistry.Register(new GalsaViaCommand(
                "sidwho",
                "Find verified live players by name, persona, SteamID digits, or regex",
                new[] { "sidlookup" },
                HandleSidWhoCommand,
                false));
            // A single command name covers status, local refresh, host repair and helper requests;
            // HandleIdentityResyncCommand tells them apart.
            _commandRegistry.Register(new GalsaViaCommand(
                "idsync",
                "Identity status/local refresh, Host repair, or authenticated Helper request",
                new[] { "identitysync", "rostersync" },
                HandleIdentityResyncCommand,
                false));

            // The moderation commands from here through sidunban each have their own
            // preview-or-confirm handler. The help text for each describes how the host carries
            // out the action.
            _commandRegistry.Register(new GalsaViaCommand(
                "sidkick",
                "Preview or confirm a kick: the host bans, waits until the player is gone (max 20 s), then unbans",
                Array.Empty<string>(),
                HandleSidKickCommand,
                false));

            _commandRegistry.Register(new GalsaViaCommand(
                "sidmute",
                "Preview or confirm a lobby-wide mute: the host stops relaying that player's chat (this hosting session)",
                Array.Empty<string>(),
                HandleSidMuteCommand,
                false));

            _commandRegistry.Register(new GalsaViaCommand(
                "sidunmute",
                "Preview or confirm lifting a lobby-wide mute",
                Array.Empty<string>(),
                HandleSidUnmuteCommand,
                false));

            _commandRegistry.Register(new GalsaViaCommand(
                "sidban",
                "Preview or confirm a Steam ID ban checked by the host",
                Array.Empty<string>(),
                HandleSidBanCommand,
                false));
            _commandRegistry.Register(new GalsaViaCommand(
                "sidunban",
                "Preview or confirm removal from the host's Steam ID ban list",
                new[] { "unbansid" },
                HandleSidUnbanCommand,
                false));
            _commandRegistry.Register(new GalsaViaCommand(
                "setname",
                "Set your GalsaVia base display name",
                Array.Empty<string>(),
                HandleSetNameCommand,
                false));
            _commandRegistry.Register(new GalsaViaCommand(
                "status",
                "Set your GalsaVia status message",
                new[] { "setstatus", "set-status" },
                HandleStatusCommand,
                false));
            // BRB and AFK both go through SetPresetStatus with fixed text and ignore the context,
            // so "/afk lunch" still sets plain AFK.
            _commandRegistry.Register(new GalsaViaCommand(
                "brb",
                "Set your GalsaVia status to BRB",
                Array.Empty<string>(),
                context => SetPresetStatus("BRB"),
                false));
            _commandRegistry.Register(new GalsaViaCommand(
                "afk",
                "Set your GalsaVia status to AFK",
                Array.Empty<string>(),
                context => SetPresetStatus("AFK"),
                false));
            // "back" relies on state that SetPresetStatus and the status commands keep, so it can
            // restore the status saved before BRB/AFK or clear it.
            _commandRegistry.Register(new GalsaViaCommand(
                "back",
                "Restore your status from before BRB/AFK, or clear it",
                Array.Empty<string>(),
                HandleBackStatusCommand,
                false));
            _commandRegistry.Register(new GalsaViaCommand(
                "clearstatus",
                "Clear your GalsaVia status message",
                new[] { "clear-status" },
                HandleClearStatusCommand,
                false));
            _commandRegistry.Register(new GalsaViaCommand(
                "statuscolor",
                "Set your GalsaVia status color",
                Array.Empty<string>(),
                HandleStatusColorCommand,
                false));
            _commandRegistry.Register(new GalsaViaCommand(
                "spoons",
                "Set, show, or hide your optional spoon tag",
                Array.Empty<string>(),
                HandleSpoonsCommand,
                false));
            _commandRegistry.Register(new GalsaViaCommand(
                "setmood",
                "Customize the short label shown in your optional 0/5 tag",
                new[] { "spoonlabel" },
                HandleSetMoodCommand,
                false));
            // This name is computed by BuildGalsaViaClueCommandName when registration runs, not
            // written as a literal. This entry and the three after it pass true as the last
            // argument and carry internal or removed help text.
            _commandRegistry.Register(new GalsaViaCommand(
                BuildGalsaViaClueCommandName(),
                "GalsaVia internal",
                Array.Empty<string>(),
                HandleGalsaViaClueCommand,
                true));
            _commandRegistry.Register(new GalsaViaCommand(
                "boop",
                "GalsaVia internal",
                Array.Empty<string>(),
                HandleBoopCommand,
                true));
            _commandRegistry.Register(new GalsaViaCommand(
                "sagewave",
                "GalsaVia internal",
                Array.Empty<string>(),
                HandleSageWaveCommand,
                true));
            // The retired diagnostics name stays registered, so typing it still returns the
            // redirect notice below.
            _commandRegistry.Register(new GalsaViaCommand(
                "bluedevdebug",
                "Removed; use the QoL menu's Local Audit snapshot",
                Array.Empty<string>(),
                HandleRetiredDeveloperDiagnosticsCommand,
                true));
        }

        /// <summary>
        /// Ignores the context and returns one formatted notice that points users to the Local
        /// Audit snapshot in the QoL menu. The notice itself says it was shown only on the caller's
        /// screen.
        /// </summary>
        private GalsaViaCommandResult HandleRetiredDeveloperDiagnosticsCommand(
            GalsaViaCommandContext context)
        {
            return GalsaViaCommandResult.HandledWithMessages(new[]
            {
                FormatGalsaViaNotice(
                    "/bluedevdebug was removed. To share logs, open the QoL menu, turn on Local Audit Exports, then use Snapshot Now or Copy Audit Folder. This message stayed on your screen only.")
            });
        }
    }
}
