/*
 * Handles chat commands and Style Helper or companion calls that change the local player's display
 * name, status text, status color and spoon or mood suffix, along with a few menu and easter-egg
 * commands. Most changes follow one path: CaptureDisplayNameDraft snapshots the stored config
 * values into a DisplayNameDraft, the caller edits one or two fields, and TryApplyDisplayNameDraft
 * validates and applies it, returning messages plus an applied flag. The field
 * _lastStatusBeforePreset carries state between calls, so a BRB or AFK preset can later be undone
 * by the back command. The QoL menu and Style Helper windows are created lazily on first use.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using GalsaVia.QoLTweaks.Core;
using GalsaVia.QoLTweaks.Contracts;
using GalsaVia.QoLTweaks.Patches;
using HarmonyLib;
using PurrNet;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GalsaVia.QoLTweaks
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Routes the QoL command by its first token, lowercased, so "STATUS" and "status" behave
        /// alike. Only status, hosthealth and the help, guide and faq aliases are recognized; any
        /// other token, such as "commands", gets the plain text list.
        /// </summary>
        private GalsaViaCommandResult HandleGalsaViaQoLCommand(GalsaViaCommandContext context)
        {
            // With no tokens the subcommand defaults to "help", so the bare command opens the
            // guide overlay rather than printing the text list.
            var sub = context.Tokens.Count > 0 ? context.Tokens[0].ToLowerInvariant() : "help";
            if (sub == "status")
            {
                // The detailed status goes to the log first, and only the shorter built message is
                // returned to chat.
                LogDetailedQolStatus();
                return GalsaViaCommandResult.HandledWithMessages(BuildQolStatusMessage());
            }
            if (sub == "hosthealth")
            {
                return GalsaViaCommandResult.HandledWithMessages(RunHostHealthCheck("manual command"));
            }

            if (sub == "help" || sub == "guide" || sub == "faq")
            {
                return GalsaViaCommandResult.HandledWithMessages(
                    ShowGuideOverlayNow() + " Type /bsqol commands for the text list of commands.");
            }

            // The first line is built from the live hotkey config, so the help text stays correct
            // after a rebind.
            var messages = new List<string>
            {
                NavigationCalloutPolicy.BuildHelpBasicsLine(QolMenuKey.Value.ToString(), StyleMenuKey.Value.ToString()),
                "Chat: /timestamps, /chatreadability, /chatbackdrop, /chatoutline, /chatscale, /chatfont, /chatheight, /chatrows, /chatvanilla, /copychat, /chatlinks.",
                "Style: /style, /setname, /status, /clearstatus, /brb, /afk, /back, /spoons, /setmood.",
                "Comfort: /as, /bettermove, /rg, /fa, /minimaplabels, /cloneshield. Large-lobby drawing relief is under Home > Toggles. Chalkboards: /chalk boards, then authorized Host/Helper /chalk clear <index>. Type / to browse commands."
            };
            // The extra line is added only when CanUseLobbySafety succeeds, and isHost picks the
            // Host wording or the Helper wording.
            if (CanUseLobbySafety(out var isHost))
            {
                messages.Add(isHost
                    ? "Host-only Helper management and evidence tools are grouped in Lobby Safety. /idsync status is read-only, refresh is local-only, and verified Host repair runs one bounded exact-correlation transaction."
                    : "This host assigned you as a Helper. /idsync status is read-only, refresh is local-only, and /idsync request uses authenticated member data for current-Host revalidation.");
            }
            return GalsaViaCommandResult.HandledWithMessages(messages.ToArray());
        }

        /// <summary>
        /// Creates the QoL menu window on first use, then toggles it. If creation still leaves the
        /// field null, the generic notice is returned instead of dereferencing it.
        /// </summary>
        private GalsaViaCommandResult HandleQolMenuCommand(GalsaViaCommandContext context)
        {
            if (_qolMenuWindow == null)
            {
                StartQolMenuWindow();
            }

            if (_qolMenuWindow == null)
            {
                return GalsaViaCommandResult.HandledWithMessages(SomethingWentWrongNotice);
            }

            // Each call flips visibility, so repeating the command alternates open and closed. The
            // reply does not say which state resulted.
            _qolMenuWindow.ToggleVisible();
            return GalsaViaCommandResult.HandledWithMessages("QoL menu toggled. Use the GalsaVia window to manage QoL features.");
        }

        private GalsaViaCommandResult HandleStyleCommand(GalsaViaCommandContext context)
        {
            // RichTextStyleBuilder owns any /i, /b, and /color markup used by this command;
            // Plugin must not maintain a competing plain-versus-markup length calculation.
            var result = RichTextStyleBuilder.TryBuild(context.Arguments, LockedMaxIdCardCharacters);
            if (!result.Success)
            {
                return GalsaViaCommandResult.HandledWithMessages(result.Message);
            }

            // Only the system clipboard is written here; the player's name is left unchanged until
            // the text is pasted somewhere.
            GUIUtility.systemCopyBuffer = result.GeneratedText;
            return GalsaViaCommandResult.HandledWithMessages($"Style Helper: copied {result.RawLength}/{LockedMaxIdCardCharacters} chars. Paste into an ID/name/profile/room field.");
        }

        /// <summary>
        /// The config toggle is checked before any window is created, so a disabled Style Helper
        /// never builds its window.
        /// </summary>
        private GalsaViaCommandResult HandleStyleUiCommand(GalsaViaCommandContext context)
        {
            if (!EnableStyleUi.Value)
            {
                return GalsaViaCommandResult.HandledWithMessages("Style Helper is turned off. Turn it on in the QoL menu Toggles.");
            }

            if (_styleHelperWindow == null)
            {
                StartStyleHelperWindow();
            }

            if (_styleHelperWindow == null)
            {
                return GalsaViaCommandResult.HandledWithMessages(SomethingWentWrongNotice);
            }

            _styleHelperWindow.ToggleVisible();
            // IsVisible is read after the toggle, so the reply describes the new state.
            return GalsaViaCommandResult.HandledWithMessages(_styleHelperWindow.IsVisible
                ? "Style Helper opened. Build and copy your name or status text there."
                : "Style Helper closed.");
        }

        /// <summary>
        /// Convenience overload that discards the applied flag and returns only the message.
        /// </summary>
        internal string TryApplyStyledNameFromStyleUi(string styledName)
        {
            return TryApplyStyledNameFromStyleUi(styledName, out _);
        }

        /// <summary>
        /// Applies markup-bearing text as the base name. The length test uses value.Length, so
        /// rich-text tags count against LockedMaxIdCardCharacters, which is why the error suggests
        /// fewer per-letter colors.
        /// </summary>
        internal string TryApplyStyledNameFromStyleUi(string styledName, out bool applied)
        {
            applied = false;
            var value = (styledName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(value))
            {
                return "Style Helper: build a style before applying it to your name.";
            }

            if (value.Length > LockedMaxIdCardCharacters)
            {
                return $"Style Helper: styled name is too long ({value.Length}/{LockedMaxIdCardCharacters}). Shorten it or use fewer per-letter colors.";
            }

            // captureLiveBase is false because BaseName is overwritten on the next line; the
            // live-name fallback only fills a blank base and would be thrown away.
            var draft = CaptureDisplayNameDraft(captureLiveBase: false);
            draft.BaseName = value;
            var result = TryApplyDisplayNameDraft(draft, "Style Helper: name updated.", out applied);
            // Returns the first message from the apply result, or the success text if none came
            // back, even when applied is false.
            return result.Messages.Count > 0 ? result.Messages[0] : "Style Helper: name updated.";
        }

        internal string TryApplyPlainNameFromStyleUi(string plainName)
        {
            return TryApplyPlainNameFromStyleUi(plainName, out _);
        }

        internal string TryApplyPlainNameFromStyleUi(string plainName, out bool applied)
        {
            applied = false;
            var value = (plainName ?? string.Empty).Trim();
            // The editor's placeholder "YOURNAMEHERE" is rejected case-insensitively, the same as
            // an empty name.
            if (string.IsNullOrWhiteSpace(value) || string.Equals(value, "YOURNAMEHERE", StringComparison.OrdinalIgnoreCase))
            {
                return "Style Helper: type your name first.";
            }

            if (value.Length > LockedMaxIdCardCharacters)
            {
                return $"Style Helper: name is too long ({value.Length}/{LockedMaxIdCardCharacters}).";
            }

            var draft = CaptureDisplayNameDraft(captureLiveBase: false);
            draft.BaseName = value;
            var result = TryApplyDisplayNameDraft(draft, "Style Helper: name updated.", out applied);
            return result.Messages.Count > 0 ? result.Messages[0] : "Style Helper: name updated.";
        }

        internal string TryApplyStatusFromStyleUi(string plainName, string status, string color)
        {
            return TryApplyStatusFromStyleUi(plainName, status, color, out _);
        }

        /// <summary>
        /// Sets status text and color while keeping the name. A blank or placeholder name leaves
        /// the captured base in place, and captureLiveBase true lets a blank stored base fall back
        /// to the detected live name.
        /// </summary>
        internal string TryApplyStatusFromStyleUi(string plainName, string status, string color, out bool applied)
        {
            applied = false;
            var draft = CaptureDisplayNameDraft(captureLiveBase: true);
            var cleanedName = (plainName ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(cleanedName) && !string.Equals(cleanedName, "YOURNAMEHERE", StringComparison.OrdinalIgnoreCase))
            {
                draft.BaseName = cleanedName;
            }

            // An empty or null status is stored as empty, so this path can also clear the status.
            draft.StatusMessage = (status ?? string.Empty).Trim();
            // An unparseable color is skipped silently. The status is still applied with the
            // previously stored color.
            if (RichTextStyleBuilder.TryNormalizeHex(color, out var normalizedColor))
            {
                draft.StatusColor = normalizedColor;
            }

            var result = TryApplyDisplayNameDraft(draft, "Style Helper: status updated.", out applied);
            return result.Messages.Count > 0 ? result.Messages[0] : "Style Helper: status updated.";
        }

        internal string TryClearStatusFromStyleUi()
        {
            return TryClearStatusFromStyleUi(out _);
        }

        /// <summary>
        /// Clears only the status text. Base name, color and spoon fields keep their captured
        /// values.
        /// </summary>
        internal string TryClearStatusFromStyleUi(out bool applied)
        {
            var draft = CaptureDisplayNameDraft(captureLiveBase: true);
            draft.StatusMessage = string.Empty;
            var result = TryApplyDisplayNameDraft(draft, "Style Helper: status cleared.", out applied);
            return result.Messages.Count > 0 ? result.Messages[0] : "Style Helper: status cleared.";
        }

        internal string GetCurrentPlayerDisplayNameForStyleUi()
        {
            return GetStatusBaseName();
        }

        /// <summary>
        /// Strips markup from the detected base name for the plain-text editor field; the styled
        /// variant below returns it untouched.
        /// </summary>
        internal string GetCurrentPlayerPlainNameForStyleUi()
        {
            return RichTextStyleBuilder.ToPlainStyleEditorText(GetCurrentDisplayNameStateForStyleUi().BaseName);
        }

        internal string GetCurrentPlayerStyledNameForStyleUi()
        {
            return GetCurrentDisplayNameStateForStyleUi().BaseName;
        }

        /// <summary>
        /// Combines the live in-game name with the stored base, status and spoon settings and their
        /// prebuilt suffixes, so the policy can tell the base apart from the appended parts. Null
        /// config entries fall back to "()" brackets and a count of 5.
        /// </summary>
        internal DetectedDisplayNameState GetCurrentDisplayNameStateForStyleUi()
        {
            return StyleHelperNamePolicy.DetectCurrentState(
                GetLivePlayerDisplayName(),
                GetStatusBaseName(),
                StatusMessage?.Value ?? string.Empty,
                GetStatusColor(),
                StatusBrackets?.Value ?? "()",
                ShouldApplySpoons,
                SpoonCount?.Value ?? 5,
                GetSpoonLabel(),
                BuildStatusSuffix(),
                BuildSpoonSuffix());
        }

        /// <summary>
        /// Prefers the PlayerData name and falls back to the text-channel user name. Each lookup
        /// swallows its own exceptions, so a failure in the first still tries the second.
        /// </summary>
        private static string GetLivePlayerDisplayName()
        {
            try
            {
                var playerDataName = MonoSingleton<DataManager>.I?.PlayerData?.Name?.Trim();
                // A whitespace-only PlayerData name counts as missing and falls through to the
                // chat user name.
                if (!string.IsNullOrWhiteSpace(playerDataName))
                {
                    return playerDataName;
                }
            }
            catch
            {
            }

            try
            {
                return NetworkSingleton<TextChannelManager>.I?.UserName?.Trim() ?? string.Empty;
            }
            catch
            {
                // Returns empty rather than null when both sources fail, so callers can trim or
                // compare without a null check.
                return string.Empty;
            }
        }

        /// <summary>
        /// With no argument it reports the current color. Otherwise it accepts only what
        /// TryNormalizeHex accepts, then stores and saves the normalized value at once.
        /// </summary>
        private GalsaViaCommandResult HandleSetPingColorCommand(GalsaViaCommandContext context)
        {
            var value = context.Arguments.Trim();
            if (string.IsNullOrWhiteSpace(value))
            {
                return GalsaViaCommandResult.HandledWithMessages($"Ping Mentions color: #{GetPingHighlightColor()}.");
            }

            if (!RichTextStyleBuilder.TryNormalizeHex(value, out var normalized))
            {
                return GalsaViaCommandResult.HandledWithMessages("Ping Mentions: expected a hex color like #9B59B6.");
            }

            PingHighlightColor.Value = normalized;
            // Config.Save persists the new color immediately instead of waiting for another save.
            Config.Save();
            // The reply wraps the code in a color tag so the user sees a preview of the chosen
            // color.
            return GalsaViaCommandResult.HandledWithMessages($"Ping Mentions color set to <color=#{normalized}>#{normalized}</color>.");
        }

        /// <summary>
        /// Falls back to "You" when no base name is stored yet. The string returned by the tracker
        /// is appended to the reply.
        /// </summary>
        private GalsaViaCommandResult HandleGalsaViaClueCommand(GalsaViaCommandContext context)
        {
            var player = GetStatusBaseName();
            if (string.IsNullOrWhiteSpace(player))
            {
                player = "You";
            }

            // The first argument is the discovery key and the second the description passed to the
            // tracker; the returned text is shown as is.
            var discovery = EasterEggTracker.Discover("command_clue", "the secret GalsaVia clue glyph");
            return GalsaViaCommandResult.HandledWithMessages(
                $"♥☻ {player} found a Clue! ☻♥ Screenshot this to @quietotter (Otter) in Discord to make him giggle. {discovery}");
        }

        private GalsaViaCommandResult HandleBoopCommand(GalsaViaCommandContext context)
        {
            // Another tracked discovery; only the key and description differ from the clue
            // command.
            var discovery = EasterEggTracker.Discover("command_boop", "the respectful server boop");
            return GalsaViaCommandResult.HandledWithMessages(
                $"Boop accepted. The lobby turtle has been emotionally supported. {discovery}");
        }

        private GalsaViaCommandResult HandleSageWaveCommand(GalsaViaCommandContext context)
        {
            var discovery = EasterEggTracker.Discover("command_sagewave", "the tiny Sage wave from behind the UI");
            return GalsaViaCommandResult.HandledWithMessages(
                $"Sage waves from the menu bar, then pretends nothing happened. {discovery}");
        }

        /// <summary>
        /// Empty arguments report the stored name. The words reset and default take the Steam
        /// persona name, and anything else becomes the new base name unchanged.
        /// </summary>
        private GalsaViaCommandResult HandleSetNameCommand(GalsaViaCommandContext context)
        {
            var value = context.Arguments.Trim();
            if (string.IsNullOrWhiteSpace(value))
            {
                return GalsaViaCommandResult.HandledWithMessages($"Status Helper name: {GetStatusBaseName()}.");
            }

            if (string.Equals(value, "reset", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "default", StringComparison.OrdinalIgnoreCase))
            {
                var personaName = GetSteamPersonaName();
                // When the persona name is not available yet, it returns before any draft is
                // built, so nothing changes.
                if (string.IsNullOrWhiteSpace(personaName))
                {
                    return GalsaViaCommandResult.HandledWithMessages("Status Helper: Steam persona name is not ready yet; no name change was made.");
                }

                var resetDraft = CaptureDisplayNameDraft(captureLiveBase: false);
                resetDraft.BaseName = personaName;
                // The apply result is returned directly, so its messages, success or failure,
                // reach chat.
                return TryApplyDisplayNameDraft(resetDraft, "Status Helper: name reset to your current Steam persona name.", out _);
            }

            var draft = CaptureDisplayNameDraft(captureLiveBase: false);
            draft.BaseName = value;
            return TryApplyDisplayNameDraft(draft, "Status Helper: name updated.", out _);
        }

        /// <summary>
        /// An empty argument reports the raw stored status. Any text replaces the status through
        /// the draft path.
        /// </summary>
        private GalsaViaCommandResult HandleStatusCommand(GalsaViaCommandContext context)
        {
            var value = context.Arguments.Trim();
            if (string.IsNullOrWhiteSpace(value))
            {
                var current = StatusMessage.Value;
                return GalsaViaCommandResult.HandledWithMessages(string.IsNullOrWhiteSpace(current)
                    ? "Status Helper: no status set. Use /status BRB or /clearstatus."
                    : $"Status Helper status: {current}.");
            }

            var draft = CaptureDisplayNameDraft(captureLiveBase: true);
            draft.StatusMessage = value;
            var result = TryApplyDisplayNameDraft(draft, "Status Helper: status updated.", out var applied);
            // After a manual status is applied, the remembered pre-preset status is forgotten, so
            // a later back command will not bring back an older status over this one.
            if (applied)
            {
                _lastStatusBeforePreset = string.Empty;
            }

            return result;
        }

        /// <summary>
        /// Applies a preset status and remembers what it replaced, so the back command can restore
        /// it. The memory is updated only when the apply succeeds.
        /// </summary>
        private GalsaViaCommandResult SetPresetStatus(string status)
        {
            var draft = CaptureDisplayNameDraft(captureLiveBase: true);
            var current = (draft.StatusMessage ?? string.Empty).Trim();
            var restoredStatus = _lastStatusBeforePreset;
            // When the current status is already BRB or AFK, the earlier remembered value is kept.
            // For example, "Cooking" then BRB remembers "Cooking", then AFK sees "BRB" and still
            // keeps "Cooking" for the back command.
            if (!string.Equals(current, "BRB", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(current, "AFK", StringComparison.OrdinalIgnoreCase))
            {
                restoredStatus = current;
            }

            draft.StatusMessage = status;
            var result = TryApplyDisplayNameDraft(draft, $"Status Helper: status set to {status}.", out var applied);
            if (applied)
            {
                _lastStatusBeforePreset = restoredStatus;
            }

            return result;
        }

        /// <summary>
        /// Restores the remembered status, or clears the status when nothing is remembered. After a
        /// success the memory is emptied, so a second back clears the status.
        /// </summary>
        private GalsaViaCommandResult HandleBackStatusCommand(GalsaViaCommandContext context)
        {
            var draft = CaptureDisplayNameDraft(captureLiveBase: true);
            var previousStatus = (_lastStatusBeforePreset ?? string.Empty).Trim();
            draft.StatusMessage = previousStatus;
            var message = string.IsNullOrWhiteSpace(previousStatus)
                ? "Status Helper: back cleared your BRB/AFK status."
                : $"Status Helper: back restored {previousStatus}.";
            var result = TryApplyDisplayNameDraft(draft, message, out var applied);
            if (applied)
            {
                _lastStatusBeforePreset = string.Empty;
            }

            return result;
        }

        /// <summary>
        /// Clears the status and, on success, also the pre-preset memory, so a later back command
        /// has nothing to restore.
        /// </summary>
        private GalsaViaCommandResult HandleClearStatusCommand(GalsaViaCommandContext context)
        {
            var draft = CaptureDisplayNameDraft(captureLiveBase: true);
            draft.StatusMessage = string.Empty;
            var result = TryApplyDisplayNameDraft(draft, "Status Helper: status cleared.", out var applied);
            if (applied)
            {
                _lastStatusBeforePreset = string.Empty;
            }

            return result;
        }

        /// <summary>
        /// Status color command. Empty reports the color, reset and default restore FFD45D, and any
        /// other value must pass TryNormalizeHex. Stored colors carry no '#', which the replies
        /// add.
        /// </summary>
        private GalsaViaCommandResult HandleStatusColorCommand(GalsaViaCommandContext context)
        {
            var value = context.Arguments.Trim();
            if (string.IsNullOrWhiteSpace(value))
            {
                return GalsaViaCommandResult.HandledWithMessages($"Status Helper color: #{GetStatusColor()}.");
            }

            if (string.Equals(value, "reset", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "default", StringComparison.OrdinalIgnoreCase))
            {
                var resetDraft = CaptureDisplayNameDraft(captureLiveBase: true);
                // The default is stored without '#', the same form as the values TryNormalizeHex
                // returns below.
                resetDraft.StatusColor = "FFD45D";
                return TryApplyDisplayNameDraft(resetDraft, "Status Helper color: reset to #FFD45D.", out _);
            }

            if (!RichTextStyleBuilder.TryNormalizeHex(value, out var normalized))
            {
                return GalsaViaCommandResult.HandledWithMessages("Status Helper: expected a hex color like #FFD45D.");
            }

            var draft = CaptureDisplayNameDraft(captureLiveBase: true);
            draft.StatusColor = normalized;
            return TryApplyDisplayNameDraft(draft, $"Status Helper color: #{normalized}.", out _);
        }

        /// <summary>
        /// Keywords are checked in order: empty or status, off, reset or default, on, and then a
        /// number. Only the reset and number branches refresh the timestamp; on and off change
        /// visibility alone.
        /// </summary>
        private GalsaViaCommandResult HandleSpoonsCommand(GalsaViaCommandContext context)
        {
            var value = context.Arguments.Trim();
            if (string.IsNullOrWhiteSpace(value) || string.Equals(value, "status", StringComparison.OrdinalIgnoreCase))
            {
                return GalsaViaCommandResult.HandledWithMessages($"Spoons: {FormatSpoonStatus()}.");
            }

            if (string.Equals(value, "off", StringComparison.OrdinalIgnoreCase))
            {
                var offDraft = CaptureDisplayNameDraft(captureLiveBase: true);
                offDraft.SpoonsEnabled = false;
                return TryApplyDisplayNameDraft(offDraft, "Spoons: hidden.", out _);
            }

            if (string.Equals(value, "reset", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "default", StringComparison.OrdinalIgnoreCase))
            {
                var resetDraft = CaptureDisplayNameDraft(captureLiveBase: true);
                resetDraft.SpoonCount = 5;
                resetDraft.SpoonLabel = DefaultSpoonLabel;
                // Reset leaves spoons hidden, unlike the numeric form, so the user must turn them
                // on again.
                resetDraft.SpoonsEnabled = false;
                // The "O" format writes a round-trip ISO 8601 UTC timestamp.
                resetDraft.SpoonsUpdatedUtc = DateTime.UtcNow.ToString("O");
                return TryApplyDisplayNameDraft(resetDraft, "Spoons: reset to hidden default [5/5sp]. Use /spoons on when you want it visible.", out _);
            }

            if (string.Equals(value, "on", StringComparison.OrdinalIgnoreCase))
            {
                var onDraft = CaptureDisplayNameDraft(captureLiveBase: true);
                onDraft.SpoonsEnabled = true;
                return TryApplyDisplayNameDraft(onDraft, $"Spoons: visible as [{ClampSpoons(onDraft.SpoonCount)}/5{GetSpoonLabel(onDraft.SpoonLabel)}].", out _);
            }

            // int.TryParse also accepts negative or large numbers; ClampSpoons bounds them before
            // they are stored.
            if (!int.TryParse(value, out var requested))
            {
                return GalsaViaCommandResult.HandledWithMessages("Spoons: use /spoons 0 through /spoons 5, /spoons status, /spoons on, /spoons off, or /spoons reset.");
            }

            var draft = CaptureDisplayNameDraft(captureLiveBase: true);
            draft.SpoonCount = ClampSpoons(requested);
            // Setting a count makes spoons visible as well, so "/spoons 3" works even when they
            // were hidden.
            draft.SpoonsEnabled = true;
            draft.SpoonsUpdatedUtc = DateTime.UtcNow.ToString("O");
            return TryApplyDisplayNameDraft(draft, $"Spoons: set to [{draft.SpoonCount}/5{GetSpoonLabel(draft.SpoonLabel)}].", out _);
        }

        /// <summary>
        /// Sets the spoon-suffix label. Default and reset substitute DefaultSpoonLabel, which then
        /// goes through the same character filter as user input.
        /// </summary>
        private GalsaViaCommandResult HandleSetMoodCommand(GalsaViaCommandContext context)
        {
            var value = context.Arguments.Trim();
            if (string.IsNullOrWhiteSpace(value) || string.Equals(value, "status", StringComparison.OrdinalIgnoreCase))
            {
                return GalsaViaCommandResult.HandledWithMessages($"Mood label: {GetSpoonLabel()}. Use /setmood energy, /setmood spoons, or /setmood default.");
            }

            if (string.Equals(value, "default", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "reset", StringComparison.OrdinalIgnoreCase))
            {
                value = DefaultSpoonLabel;
            }

            // Keeps letters, digits, '-' and '_' and cuts the result to 12 characters. For
            // example, "low energy!!" becomes "lowenergy", and "supercalifragilistic" becomes
            // "supercalifra".
            var label = new string(value.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').Take(12).ToArray());
            // Input made only of dropped characters, such as "!!!", leaves an empty label and is
            // rejected before any draft is built.
            if (string.IsNullOrWhiteSpace(label))
            {
                return GalsaViaCommandResult.HandledWithMessages("Mood label: use 1-12 letters/numbers, '-' or '_'. Example: /setmood energy.");
            }

            var draft = CaptureDisplayNameDraft(captureLiveBase: true);
            draft.SpoonLabel = label;
            // Changing the label also turns spoons on and refreshes the timestamp, like setting a
            // count.
            draft.SpoonsEnabled = true;
            draft.SpoonsUpdatedUtc = DateTime.UtcNow.ToString("O");
            return TryApplyDisplayNameDraft(draft, $"Mood label: now [{ClampSpoons(draft.SpoonCount)}/5{label}]. /setmood default restores [x/5sp].", out _);
        }

        /// <summary>
        /// Pushes the currently stored visibility back through the apply path without changing its
        /// value.
        /// </summary>
        internal string ApplySpoonVisibilityFromMenu()
        {
            bool applied;
            return TrySetSpoonVisibilityFromMenu(ShouldApplySpoons, out applied);
        }

        /// <summary>
        /// Sets spoon visibility from the menu. The reply comes from the apply result when it has
        /// messages, otherwise from a short fallback based on the requested state.
        /// </summary>
        internal string TrySetSpoonVisibilityFromMenu(bool enabled, out bool applied)
        {
            var draft = CaptureDisplayNameDraft(captureLiveBase: true);
            draft.SpoonsEnabled = enabled;
            var result = TryApplyDisplayNameDraft(
                draft,
                enabled ? $"Spoons: visible as [{ClampSpoons(draft.SpoonCount)}/5{GetSpoonLabel(draft.SpoonLabel)}]." : "Spoons: hidden.",
                out applied);

            return result.Messages.Count > 0
                ? result.Messages[0]
                : enabled ? "Spoons: visible." : "Spoons: hidden.";
        }

        /// <summary>
        /// Applies the full spoon state from the Style Helper. The count is clamped and the label
        /// passed through GetSpoonLabel, but the timestamp is stored as given, with null becoming
        /// empty.
        /// </summary>
        internal string TryApplySpoonsFromStyleUi(int count, string label, bool enabled, string updatedUtc, out bool applied)
        {
            var draft = CaptureDisplayNameDraft(captureLiveBase: true);
            draft.SpoonCount = ClampSpoons(count);
            draft.SpoonLabel = GetSpoonLabel(label);
            draft.SpoonsEnabled = enabled;
            draft.SpoonsUpdatedUtc = updatedUtc ?? string.Empty;

            var result = TryApplyDisplayNameDraft(
                draft,
                enabled ? $"Spoons: visible as [{draft.SpoonCount}/5{draft.SpoonLabel}]." : "Spoons: hidden.",
                out applied);

            return result.Messages.Count > 0
                ? result.Messages[0]
                : "Spoons updated.";
        }

        internal void CaptureLiveStyledBaseBeforeSuffixChange()
        {
        }

        /// <summary>
        /// Reapplies the stored settings unchanged with the given success text, without the
        /// live-name fallback for a blank base.
        /// </summary>
        private GalsaViaCommandResult ApplyStatusNameToPlayerData(string successMessage)
        {
            return TryApplyDisplayNameDraft(CaptureDisplayNameDraft(captureLiveBase: false), successMessage, out _);
        }

        /// <summary>
        /// Snapshots the stored name, status and spoon config into a new draft. Null config entries
        /// get defaults: empty text, "()" brackets and a count of 5.
        /// </summary>
        private DisplayNameDraft CaptureDisplayNameDraft(bool captureLiveBase)
        {
            var draft = new DisplayNameDraft
            {
                BaseName = GetStatusBaseName(),
                StatusMessage = StatusMessage?.Value ?? string.Empty,
                StatusColor = GetStatusColor(),
                StatusBrackets = StatusBrackets?.Value ?? "()",
                SpoonsEnabled = ShouldApplySpoons,
                SpoonCount = ClampSpoons(SpoonCount?.Value ?? 5),
                SpoonLabel = GetSpoonLabel(),
                SpoonsUpdatedUtc = SpoonsUpdatedUtc?.Value ?? string.Empty
            };

            // The live fallback runs only when the stored base is blank. It uses the detected base
            // only if that base still has visible text after markup is removed, so a name made
            // only of tags is ignored.
            if (captureLiveBase && string.IsNullOrWhiteSpace(draft.BaseName))
            {
                var liveName = GetCurrentDisplayNameStateForStyleUi().BaseName;
                if (!string.IsNullOrWhiteSpace(RichTextStyleBuilder.ToPlainStyleEditorText(liveName)))
                {
                    draft.BaseName = liveName;
                }
            }

            return draft;
        }

        // Companion access is deliberately narrow. These methods expose the live
        // StyleHelper state and reuse this plugin's validation/apply paths, rather than
        // letting Companion touch PlayerData, ID Card text, Steam metadata, or network sync.
        public string GetCompanionStyledBase()
        {
            // Returns the stored base only, with no live-name fallback, and never returns null.
            return CaptureDisplayNameDraft(captureLiveBase: false).BaseName ?? string.Empty;
        }

        /// <summary>
        /// A null base becomes empty, and validation of it is left to TryApplyDisplayNameDraft. The
        /// return value is the applied flag, and the message falls back to success or failure text
        /// when the result has none.
        /// </summary>
        public bool TryApplyCompanionStyledBase(string baseName, out string resultMessage)
        {
            var draft = CaptureDisplayNameDraft(captureLiveBase: false);
            draft.BaseName = baseName ?? string.Empty;
            var result = TryApplyDisplayNameDraft(draft, "Companion style change applied through GalsaVia QoL.", out var applied);
            resultMessage = result.Messages.Count > 0
                ? result.Messages[0]
                : applied ? "Companion style change applied through GalsaVia QoL." : "Companion style change failed.";
            return applied;
        }

        public bool TrySetCompanionHostRoleLabel(string richText, out string resultMessage)
        {
            // Delegates to the local Host label override; nothing is validated here.
            return PlayerRoleLabelController.TrySetLocalHostLabelOverride(richText, out resultMessage);
        }

        public bool TryClearCompanionHostRoleLabel(out string resultMessage)
        {
            return PlayerRoleLabelController.TryClearLocalHostLabelOverride(out resultMessage);
        }

        /// <summary>
        /// Creates the QoL menu if needed and then asks it to show the Host Console. False is
        /// returned when either step fails, with the access message.
        /// </summary>
        public bool TryFocusCompanionHostConsole(out string resultMessage)
        {
            if (_qolMenuWindow == null)
            {
                StartQolMenuWindow();
            }

            if (_qolMenuWindow == null || !_qolMenuWindow.ShowHostConsole())
            {
                resultMessage = "Host Console unavailable; current verified host access is required.";
                return false;
            }

            resultMessage = "GalsaVia Host Console opened.";
            return true;
        }
        /// <summary>
        /// Both out keys are always assigned, defaulting to Home and Insert. The return value is
        /// true only when both config entries exist, so a false result means the keys are defaults,
        /// not bound values.
        /// </summary>
        public bool TryGetCompanionHotkeys(out KeyCode qolMenuKey, out KeyCode styleMenuKey)
        {
            qolMenuKey = QolMenuKey?.Value ?? KeyCode.Home;
            styleMenuKey = StyleMenuKey?.Value ?? KeyCode.Insert;
            return QolMenuKey != null && StyleMenuKey != null;
        }

        /// <summary>
        /// Identity lookup that takes both an exact Steam id and an exact PurrNet id, forwarded as
        /// is to the badge controller.
        /// </summary>
        public bool TryResolveCompanionIdentityTruthV1(ulong exactSteamId, ulong exactPurrNetId, out GalsaViaIdentityTruthSnapshotV1 truth, out string resultMessage)
        {
            return PlayerBadgeController.TryResolveFreshIdentityTruth(exactSteamId, exactPurrNetId, out truth, out resultMessage);
        }

        /// <summary>
        /// Steam-id-only lookup that fills the same V1 snapshot type as the two-id version.
        /// </summary>
        public bool TryResolveCompanionIdentityTruthV2(ulong exactSteamId, out GalsaViaIdentityTruthSnapshotV1 truth, out string resultMessage)
        {
            return PlayerBadgeController.TryResolveFreshIdentityTruthBySteam(exactSteamId, out truth, out resultMessage);
        }

        /// <summary>
        /// Capability snapshot for one Steam id, passed straight to the badge controller.
        /// </summary>
        public bool TryResolveCompanionClientCapabilitySnapshotV1(ulong exactSteamId, out GalsaViaClientCapabilitySnapshotV1 snapshot, out string resultMessage)
        {
            return PlayerBadgeController.TryResolveFreshClientCapabilitySnapshotBySteam(exactSteamId, out snapshot, out resultMessage);
        }
    }
}
