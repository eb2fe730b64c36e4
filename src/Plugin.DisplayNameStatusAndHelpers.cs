/*
 * Composes the local player's display name from a base name, a status suffix and a spoon suffix,
 * and writes it to the game's player data, the text-channel manager and the UI label, rolling
 * every part back if any readback differs. Config entries are the shared state: draft-based
 * builders format a DisplayNameDraft, and the parameterless overloads wrap current config in a
 * draft so both paths format the same way. The same class also resolves ping colors and sound
 * mode, handles /pingsound, starts persistent controller objects once each, and republishes a
 * rescue-receiver capability into Steam lobby member data on a repeating coroutine. It also keeps
 * a host-scoped helper list in config with mirrored legacy keys and summarizes open clone
 * incidents.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Collections;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GalsaVia.QoLTweaks.Core;
using GalsaVia.QoLTweaks.Patches;
using HarmonyLib;
using Cinemachine;
using PurrNet;
using PurrNet.Logging;
using PurrNet.Packing;
using Steamworks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using TMPro;

namespace GalsaVia.QoLTweaks
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Validates the composed name first, then changes native state in a fixed order and reads
        /// each value back. applied becomes true only after every readback matches and config is
        /// saved. Any exception restores the config and native values captured before the first
        /// write. Every path returns a handled result.
        /// </summary>
        private GalsaViaCommandResult TryApplyDisplayNameDraft(DisplayNameDraft draft, string successMessage, out bool applied)
        {
            applied = false;
            if (draft == null)
            {
                return GalsaViaCommandResult.HandledWithMessages("Status Helper: player name is not ready yet.");
            }

            // With expected patch coverage the full LockedMaxIdCardCharacters limit applies;
            // without it the limit is capped at 1000. For example, a limit of 4000 would drop to
            // 1000 without coverage, and a limit of 500 would stay 500.
            int validationLimit = PlayerIdInfoLimitPatch.HasExpectedCoverage ? LockedMaxIdCardCharacters : Math.Min(LockedMaxIdCardCharacters, 1000);
            // Suffixes come from the draft, not live config, so unsaved draft values are checked
            // here. A failure returns the feedback before anything has been written.
            if (!DisplayNameMutationPolicy.TryCompose(
                    draft.BaseName,
                    BuildStatusSuffix(draft),
                    BuildSpoonSuffix(draft),
                    validationLimit,
                    out string composedDisplayName,
                    out string validationFeedback))
            {
                // Only the base-name length, the limit and the reason are logged, not the name
                // text.
                Log?.LogWarning("Status Helper rejected a display-name draft before mutation. " +
                                $"baseLength={(draft.BaseName ?? string.Empty).Length}, limit={validationLimit}, " +
                                $"reason={validationFeedback}");
                return GalsaViaCommandResult.HandledWithMessages(validationFeedback);
            }

            DataManager dataManager;
            // Any exception from the singleton accessor is treated the same as a missing instance:
            // player data is reported as not ready.
            try
            {
                dataManager = MonoSingleton<DataManager>.I;
            }
            catch
            {
                dataManager = null;
            }

            if (dataManager == null || dataManager.PlayerData == null)
            {
                return GalsaViaCommandResult.HandledWithMessages("Status Helper: player data is not ready yet.");
            }

            TextChannelManager textChannelManager;
            try
            {
                textChannelManager = NetworkSingleton<TextChannelManager>.I;
            }
            catch
            {
                textChannelManager = null;
            }

            if (textChannelManager == null || textChannelManager.MainCustomizationController == null)
            {
                return GalsaViaCommandResult.HandledWithMessages("Your player info is still loading. Try again in a moment.");
            }

            // These snapshots are taken before the first write so the catch block has values to
            // restore.
            DisplayNameDraft previousConfig = CaptureDisplayNameDraft(captureLiveBase: false);
            string previousPlayerDataName = dataManager.PlayerData.Name;
            string previousChannelName = textChannelManager.UserName;
            UIManager uiManager = null;
            string previousUiName = string.Empty;
            try
            {
                uiManager = MonoSingleton<UIManager>.I;
                if (uiManager != null && uiManager.PlayerText != null)
                {
                    previousUiName = uiManager.PlayerText.text;
                }

                // Player data is written and saved first because the serialized id info read next
                // is built from it.
                dataManager.PlayerData.Name = composedDisplayName;
                dataManager.SavePlayerData();

                PlayerIDInfo idInfo = dataManager.PlayerData.GetPlayerIdInfo();
                string readBackPlayerDataName = dataManager.PlayerData.Name;
                // The serialized name is decoded as UTF-16 and trailing NUL padding is trimmed
                // before comparing. If the serializer truncated the name, the lengths differ and
                // the throw below triggers the rollback.
                string readBackSerializedName = Encoding.Unicode.GetString(idInfo.Name ?? new byte[0]).TrimEnd('\0');
                if (!string.Equals(readBackPlayerDataName, composedDisplayName, StringComparison.Ordinal) ||
                    !string.Equals(readBackSerializedName, composedDisplayName, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        "native display-name readback did not match the requested value " +
                        $"(requested={composedDisplayName.Length}, playerData={(readBackPlayerDataName ?? string.Empty).Length}, serialized={readBackSerializedName.Length})");
                }

                // The channel and customization controller receive the same idInfo that passed the
                // readback check above.
                textChannelManager.UserName = composedDisplayName;
                textChannelManager.MainCustomizationController.UpdatePlayerInfo(idInfo);
                if (uiManager != null && uiManager.PlayerText != null)
                {
                    uiManager.PlayerText.text = composedDisplayName;
                }

                // A throw here or below goes to the catch, which undoes the player data save
                // already made.
                if (!string.Equals(textChannelManager.UserName, composedDisplayName, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("text-channel display-name readback did not match the requested value");
                }

                if (uiManager != null && uiManager.PlayerText != null &&
                    !string.Equals(uiManager.PlayerText.text, composedDisplayName, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("local UI display-name readback did not match the requested value");
                }

                // Config is committed only after every native write has been verified, so a failed
                // apply never leaves config ahead of the game state.
                CommitDisplayNameDraft(draft);
                Config.Save();
                applied = true;
                return GalsaViaCommandResult.HandledWithMessages(successMessage);
            }
            catch (Exception ex)
            {
                // Config is restored first, then native values; the native restore is best-effort
                // and stops at its first error.
                RestoreDisplayNameConfig(previousConfig);
                TryRestoreNativeDisplayName(dataManager, previousPlayerDataName, textChannelManager, previousChannelName, uiManager, previousUiName);
                Log.LogWarning($"Status Helper update failed: {ex.GetType().Name}: {ex.Message}");
                return GalsaViaCommandResult.HandledWithMessages(SomethingWentWrongNotice);
            }
        }

        /// <summary>
        /// Normalizes before storing: names are trimmed, the color falls back to the default hex,
        /// blank brackets become "()", the count is clamped to 0–5 and the label is filtered. All
        /// eight entries are overwritten, so it also serves to restore a captured snapshot.
        /// </summary>
        private static void CommitDisplayNameDraft(DisplayNameDraft draft)
        {
            StatusBaseName.Value = (draft.BaseName ?? string.Empty).Trim();
            StatusMessage.Value = (draft.StatusMessage ?? string.Empty).Trim();
            StatusColor.Value = GetNormalizedStatusColor(draft.StatusColor);
            StatusBrackets.Value = string.IsNullOrWhiteSpace(draft.StatusBrackets) ? "()" : draft.StatusBrackets;
            EnableSpoons.Value = draft.SpoonsEnabled;
            SpoonCount.Value = ClampSpoons(draft.SpoonCount);
            SpoonLabel.Value = GetSpoonLabel(draft.SpoonLabel);
            SpoonsUpdatedUtc.Value = draft.SpoonsUpdatedUtc ?? string.Empty;
        }

        /// <summary>
        /// A null snapshot is ignored. A failed save is swallowed so a rollback can't raise a
        /// second error.
        /// </summary>
        private static void RestoreDisplayNameConfig(DisplayNameDraft previous)
        {
            if (previous == null)
            {
                return;
            }

            CommitDisplayNameDraft(previous);
            try
            {
                Instance?.Config.Save();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Restores in the same order as the apply. Any exception silently abandons the remaining
        /// steps; for example, a failed player data save leaves the channel name and UI label
        /// unrestored.
        /// </summary>
        private static void TryRestoreNativeDisplayName(DataManager dataManager, string playerName, TextChannelManager textChannelManager, string channelName, UIManager uiManager, string uiName)
        {
            try
            {
                if (dataManager?.PlayerData != null)
                {
                    dataManager.PlayerData.Name = playerName;
                    dataManager.SavePlayerData();
                }

                if (textChannelManager != null)
                {
                    textChannelManager.UserName = channelName;
                    if (textChannelManager.MainCustomizationController != null)
                    {
                        if (dataManager?.PlayerData != null)
                        {
                            textChannelManager.MainCustomizationController.UpdatePlayerInfo(dataManager.PlayerData.GetPlayerIdInfo());
                        }
                    }
                }

                if (uiManager != null && uiManager.PlayerText != null)
                {
                    uiManager.PlayerText.text = uiName;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uses only live config for both suffixes, unlike TryApplyDisplayNameDraft, which uses a
        /// draft.
        /// </summary>
        private static string BuildStatusDisplayName(string baseName)
        {
            string statusSuffix = BuildStatusSuffix();
            string spoonSuffix = BuildSpoonSuffix();
            return DisplayNameCompositionPolicy.Compose(baseName, statusSuffix, spoonSuffix);
        }

        /// <summary>
        /// Missing config entries fall back to an empty status, the normalized default color and
        /// "()" brackets.
        /// </summary>
        private static string BuildStatusSuffix()
        {
            return BuildStatusSuffix(new DisplayNameDraft
            {
                StatusMessage = StatusMessage?.Value ?? string.Empty,
                StatusColor = GetStatusColor(),
                StatusBrackets = StatusBrackets?.Value ?? "()"
            });
        }

        /// <summary>
        /// A null draft yields an empty status, the default color FFD45D and "()" brackets.
        /// Whitespace-only brackets pass through unchanged here; only CommitDisplayNameDraft
        /// replaces them.
        /// </summary>
        private static string BuildStatusSuffix(DisplayNameDraft draft)
        {
            string status = draft?.StatusMessage ?? string.Empty;
            string color = GetNormalizedStatusColor(draft?.StatusColor);
            string brackets = draft?.StatusBrackets ?? "()";
            return StatusSuffixPolicy.Build(status, color, brackets);
        }

        /// <summary>
        /// A missing SpoonCount entry counts as 5, and visibility follows ShouldApplySpoons.
        /// </summary>
        internal static string BuildSpoonSuffix()
        {
            return BuildSpoonSuffix(new DisplayNameDraft
            {
                SpoonsEnabled = ShouldApplySpoons,
                SpoonCount = SpoonCount?.Value ?? 5,
                SpoonLabel = GetSpoonLabel()
            });
        }

        /// <summary>
        /// Returns empty when spoons are disabled. For example, count 7 with label "spoons" clamps
        /// to 5, giving "[5/5spoons]" with no space, which is then passed to BuildColorTag with
        /// color 70FFBD.
        /// </summary>
        private static string BuildSpoonSuffix(DisplayNameDraft draft)
        {
            if (draft == null || !draft.SpoonsEnabled)
            {
                return string.Empty;
            }

            int value = ClampSpoons(draft.SpoonCount);
            string payload = $"[{value}/5{GetSpoonLabel(draft.SpoonLabel)}]";
            return RichTextStyleBuilder.BuildColorTag("70FFBD", payload);
        }

        /// <summary>
        /// For example, count 3, spoons not applied and no stamp give "3/5" plus the label,
        /// followed by ", hidden, not stamped yet".
        /// </summary>
        private static string FormatSpoonStatus()
        {
            int value = ClampSpoons(SpoonCount?.Value ?? 5);
            string updated = SpoonsUpdatedUtc?.Value ?? string.Empty;
            string updatedText = string.IsNullOrWhiteSpace(updated) ? "not stamped yet" : "updated " + updated;
            string visibility = ShouldApplySpoons ? "visible" : "hidden";
            return $"{value}/5{GetSpoonLabel()}, {visibility}, {updatedText}";
        }

        private static string GetSpoonLabel()
        {
            return GetSpoonLabel(SpoonLabel?.Value);
        }

        private static string GetSpoonLabel(string value)
        {
            // A null value uses DefaultSpoonLabel. Only letters, digits, '-' and '_' are kept, up
            // to 12 characters. If nothing survives the filter, the default is used.
            string filtered = new string((value ?? DefaultSpoonLabel)
                .Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_')
                .Take(12)
                .ToArray());
            // The filter already removes whitespace, so this check only catches an empty result.
            // For example, "my spoons!" becomes "myspoons", and "!!!" falls back to the default.
            return string.IsNullOrWhiteSpace(filtered) ? DefaultSpoonLabel : filtered;
        }

        /// <summary>
        /// Keeps counts within 0–5 inclusive, so -2 becomes 0 and 9 becomes 5.
        /// </summary>
        private static int ClampSpoons(int value)
        {
            if (value < 0) return 0;
            if (value > 5) return 5;
            return value;
        }

        /// <summary>
        /// Stores the UTC time in round-trip "O" (ISO 8601) format. Nothing happens if the config
        /// entry is missing.
        /// </summary>
        private static void StampSpoonsUpdated()
        {
            if (SpoonsUpdatedUtc != null)
            {
                SpoonsUpdatedUtc.Value = DateTime.UtcNow.ToString("O");
            }
        }

        /// <summary>
        /// A non-blank configured base name wins. Otherwise the current player data name is used,
        /// trimmed, and any exception reading it gives an empty string.
        /// </summary>
        private static string GetStatusBaseName()
        {
            string configuredBaseName = (StatusBaseName.Value ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(configuredBaseName))
            {
                return configuredBaseName;
            }

            try
            {
                string currentName = MonoSingleton<DataManager>.I?.PlayerData?.Name;
                return (currentName ?? string.Empty).Trim();
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string GetStatusColor()
        {
            return GetNormalizedStatusColor(StatusColor?.Value);
        }

        /// <summary>
        /// Returns empty when Steam isn't initialized or the persona lookup throws.
        /// </summary>
        private static string GetSteamPersonaName()
        {
            try
            {
                if (!SteamManager.Initialized)
                {
                    return string.Empty;
                }

                return (SteamFriends.GetPersonaName() ?? string.Empty).Trim();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Any value RichTextStyleBuilder can't normalize falls back to FFD45D.
        /// </summary>
        private static string GetNormalizedStatusColor(string value)
        {
            return RichTextStyleBuilder.TryNormalizeHex(value, out string normalized)
                ? normalized
                : "FFD45D";
        }

        /// <summary>
        /// Falls back to 9B59B6 when the configured highlight color can't be normalized.
        /// </summary>
        internal static string GetPingHighlightColor()
        {
            return RichTextStyleBuilder.TryNormalizeHex(PingHighlightColor.Value, out string normalized) ? normalized : "9B59B6";
        }

        /// <summary>
        /// Falls back to FFD700 when the configured mention color can't be normalized.
        /// </summary>
        internal static string GetPingMentionColor()
        {
            return RichTextStyleBuilder.TryNormalizeHex(PingMentionColor.Value, out string normalized) ? normalized : "FFD700";
        }

        /// <summary>
        /// The value is trimmed and lowercased, so " Click " yields "click". Anything outside the
        /// five known modes, or a missing entry, yields "ticket".
        /// </summary>
        internal static string GetPingSoundMode()
        {
            string mode = (PingSoundMode?.Value ?? "ticket").Trim().ToLowerInvariant();
            return mode == "click" || mode == "change" || mode == "error" || mode == "task" || mode == "ticket" ? mode : "ticket";
        }

        /// <summary>
        /// Arguments are lowercased, so "/pingsound Click" works. Choosing a mode also turns the
        /// sound on, saves config and plays the new sound at once. An unknown argument only returns
        /// usage text.
        /// </summary>
        private GalsaViaCommandResult HandlePingSoundCommand(GalsaViaCommandContext context)
        {
            string argument = (context.Arguments ?? string.Empty).Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(argument) || argument == "status")
            {
                return GalsaViaCommandResult.HandledWithMessages("Ping Sound: " + (EnablePingSound.Value ? "on" : "off") + ", mode=" + GetPingSoundMode() + ". Use /pingsound click|change|error|task|ticket|on|off.");
            }

            if (argument == "on" || argument == "off")
            {
                EnablePingSound.Value = argument == "on";
                Config.Save();
                return GalsaViaCommandResult.HandledWithMessages("Ping Sound: " + (EnablePingSound.Value ? "on." : "off."));
            }

            if (argument == "click" || argument == "change" || argument == "error" || argument == "task" || argument == "ticket")
            {
                PingSoundMode.Value = argument;
                EnablePingSound.Value = true;
                Config.Save();
                MentionPingController.PlayConfiguredPing();
                return GalsaViaCommandResult.HandledWithMessages("Ping Sound mode set to " + argument + ".");
            }

            return GalsaViaCommandResult.HandledWithMessages("Ping Sound: use /pingsound click, change, error, task, ticket, on, off, or status.");
        }

        /// <summary>
        /// Each Start*Controller method creates one named GameObject carrying its controller and
        /// marks it DontDestroyOnLoad so it survives scene loads.
        /// </summary>
        private void StartMentionPingController()
        {
            // Unity's overloaded null check also treats a destroyed object as null, so a
            // controller destroyed elsewhere is recreated on the next call.
            if (_mentionPingControllerObject != null)
            {
                return;
            }

            _mentionPingControllerObject = new GameObject("GalsaVia_MentionPingController");
            _mentionPingControllerObject.AddComponent<MentionPingController>();
            UnityEngine.Object.DontDestroyOnLoad(_mentionPingControllerObject);
        }

        private void StartCommandTypeaheadController()
        {
            if (_commandTypeaheadControllerObject != null)
            {
                return;
            }

            _commandTypeaheadControllerObject = new GameObject("GalsaVia_CommandTypeaheadController");
            _commandTypeaheadControllerObject.AddComponent<CommandTypeaheadController>();
            UnityEngine.Object.DontDestroyOnLoad(_commandTypeaheadControllerObject);
        }

        private void StartChatReadabilityController()
        {
            if (_chatReadabilityControllerObject != null)
            {
                return;
            }

            _chatReadabilityControllerObject = new GameObject("GalsaVia_ChatReadabilityController");
            _chatReadabilityControllerObject.AddComponent<ChatReadabilityController>();
            UnityEngine.Object.DontDestroyOnLoad(_chatReadabilityControllerObject);
        }

        private void StartSessionAuditController()
        {
            if (_sessionAuditControllerObject != null)
            {
                return;
            }

            _sessionAuditControllerObject = new GameObject("GalsaVia_SessionAuditController");
            _sessionAuditControllerObject.AddComponent<SessionAuditController>();
            UnityEngine.Object.DontDestroyOnLoad(_sessionAuditControllerObject);
        }

        private void StartSessionRunMarkerController()
        {
            if (_sessionRunMarkerControllerObject != null)
            {
                return;
            }

            _sessionRunMarkerControllerObject = new GameObject("GalsaVia_SessionRunMarkerController");
            _sessionRunMarkerControllerObject.AddComponent<SessionRunMarkerController>();
            UnityEngine.Object.DontDestroyOnLoad(_sessionRunMarkerControllerObject);
        }

        /// <summary>
        /// Requires a current Steam lobby, a non-blank sender id that
        /// PlayerIdentityEvidenceController resolves exactly, and then authorization from
        /// SteamIdModerationController. Failing any check denies.
        /// </summary>
        internal static bool IsLobbyMassPingAuthorized(string senderSteamId)
        {
            if (!TryGetCurrentSteamLobby(out CSteamID lobbyId))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(senderSteamId) || !PlayerIdentityEvidenceController.TryResolveExact(senderSteamId, out _, out _))
            {
                return false;
            }

            return SteamIdModerationController.IsAuthorizedCurrentIssuer(senderSteamId);
        }
        /// <summary>
        /// Stopping any running loop first keeps exactly one publisher coroutine alive across
        /// repeated calls.
        /// </summary>
        private void StartRescueReceiverCapabilityPublisher()
        {
            if (_rescueReceiverCapabilityCoroutine != null)
            {
                StopCoroutine(_rescueReceiverCapabilityCoroutine);
            }

            _rescueReceiverCapabilityCoroutine = StartCoroutine(RescueReceiverCapabilityLoop());
        }

        /// <summary>
        /// Publishes immediately, then waits in real time, unaffected by Time.timeScale, for the
        /// policy interval. The loop runs until the coroutine is stopped.
        /// </summary>
        private IEnumerator RescueReceiverCapabilityLoop()
        {
            while (true)
            {
                PublishRescueReceiverCapability();
                yield return new WaitForSecondsRealtime(RescueReceiverCapabilityPolicy.PublishIntervalSeconds);
            }
        }

        /// <summary>
        /// During shutdown this returns without publishing or clearing. Otherwise, any failed
        /// condition, an empty payload or an exception clears the published key instead of leaving
        /// stale data.
        /// </summary>
        private void PublishRescueReceiverCapability()
        {
            if (PluginShutdownController.IsShuttingDown)
            {
                return;
            }

            try
            {
                // The local-member check guards against a lobby id that still resolves after the
                // local player has left that lobby.
                if (!OptInRescuePatch.IsReceiverAvailable || !SteamManager.Initialized || !TryGetRescueLobby(out CSteamID lobbyId) || lobbyId == CSteamID.Nil || !IsLocalCurrentLobbyMember(lobbyId))
                {
                    ClearRescueReceiverCapability();
                    return;
                }

                // When the lobby changes, the key is cleared in the previous lobby before
                // publishing to the new one.
                if (_rescueReceiverCapabilityLobby != CSteamID.Nil && _rescueReceiverCapabilityLobby != lobbyId)
                {
                    ClearRescueReceiverCapability();
                }

                string payload = RescueReceiverCapabilityPolicy.BuildPayload(PluginVersion, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                if (payload.Length == 0)
                {
                    ClearRescueReceiverCapability();
                    return;
                }
                SteamMatchmaking.SetLobbyMemberData(lobbyId, RescueReceiverCapabilityPolicy.MemberDataKey, payload);
                // The lobby is recorded only after a successful set, so
                // ClearRescueReceiverCapability knows where to remove the key.
                _rescueReceiverCapabilityLobby = lobbyId;
            }
            catch
            {
                ClearRescueReceiverCapability();
            }
        }

        /// <summary>
        /// Does nothing during shutdown, not even reset the field. Otherwise the field is reset
        /// before the Steam call, so a failed clear is not retried. The Steam call is skipped if
        /// nothing was published or Steam isn't initialized.
        /// </summary>
        private void ClearRescueReceiverCapability()
        {
            if (PluginShutdownController.IsShuttingDown)
            {
                return;
            }

            CSteamID lobby = _rescueReceiverCapabilityLobby;
            _rescueReceiverCapabilityLobby = CSteamID.Nil;
            if (lobby == CSteamID.Nil || !SteamManager.Initialized)
            {
                return;
            }
            try
            {
                SteamMatchmaking.SetLobbyMemberData(lobby, RescueReceiverCapabilityPolicy.MemberDataKey, string.Empty);
            }
            catch
            {
                // No error is shown for a non-essential receiver-capability refresh.
            }
        }

        /// <summary>
        /// Prefers the recorded lobby and otherwise uses the snapshot's lobby. It checks the
        /// snapshot's SteamWasReady instead of live Steam state, has no shutdown check, and
        /// swallows any error.
        /// </summary>
        private void ClearRescueReceiverCapability(SteamRuntimeSnapshot snapshot)
        {
            CSteamID lobby = _rescueReceiverCapabilityLobby != CSteamID.Nil ? _rescueReceiverCapabilityLobby : snapshot?.Lobby ?? CSteamID.Nil;
            _rescueReceiverCapabilityLobby = CSteamID.Nil;
            if (snapshot == null || !snapshot.SteamWasReady || lobby == CSteamID.Nil)
            {
                return;
            }
            try
            {
                SteamMatchmaking.SetLobbyMemberData(lobby, RescueReceiverCapabilityPolicy.MemberDataKey, string.Empty);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Linear scan of the lobby's members, compared against the local Steam id. A lobby
        /// reporting zero members gives false.
        /// </summary>
        private static bool IsLocalCurrentLobbyMember(CSteamID lobby)
        {
            CSteamID local = SteamUser.GetSteamID();
            int count = SteamMatchmaking.GetNumLobbyMembers(lobby);
            for (int index = 0; index < count; index++)
            {
                if (SteamMatchmaking.GetLobbyMemberByIndex(lobby, index) == local)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns false with Nil during shutdown so callers stop touching the lobby.
        /// </summary>
        internal static bool TryGetRescueLobby(out CSteamID lobbyId)
        {
            if (PluginShutdownController.IsShuttingDown)
            {
                lobbyId = CSteamID.Nil;
                return false;
            }
            return TryGetCurrentSteamLobby(out lobbyId);
        }

        /// <summary>
        /// Passes two gates: CanManageHelpers, then the local user must be both the Steam lobby
        /// owner and the network host. With no argument the action defaults to "list".
        /// </summary>
        private GalsaViaCommandResult HandleHelperCommand(GalsaViaCommandContext context)
        {
            if (!CanManageHelpers())
            {
                return GalsaViaCommandResult.HandledWithMessages("Helper management is available only to the current lobby host. No Helper details were shown.");
            }

            if (!TryGetCurrentSteamLobby(out CSteamID lobby))
            {
                return GalsaViaCommandResult.HandledWithMessages("Helpers: join a lobby first.");
            }

            CSteamID owner = SteamMatchmaking.GetLobbyOwner(lobby);
            if (owner == CSteamID.Nil || SteamUser.GetSteamID() != owner || NetworkManager.main == null || !NetworkManager.main.isHost)
            {
                return GalsaViaCommandResult.HandledWithMessages("Helpers: this function is host only. You are not the current lobby host.");
            }

            // Splits into at most two parts, so "add" followed by a multi-word name keeps the
            // whole name in parts[1].
            string[] parts = (context.Arguments ?? string.Empty).Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            string action = parts.Length > 0 ? parts[0].ToLowerInvariant() : "list";
            string ownerSteamId = owner.ToString();
            // importLegacy is true, so even "list" migrates legacy delegate lists into the unified
            // entry.
            HashSet<string> helpers = GetUnifiedHelpersForOwner(ownerSteamId, importLegacy: true);

            if (action == "list" || action == "status")
            {
                string text = helpers.Count == 0 ? "none" : string.Join(", ", helpers.Select(FormatSteamIdSuffix));
                return GalsaViaCommandResult.HandledWithMessages("Helpers: " + text + ". One host-scoped list grants @lobby and host-validated moderation requests.");
            }

            // After clearing, the host capability is republished and highlights are refreshed so
            // other clients and labels drop former helpers.
            if (action == "reset" || action == "clear")
            {
                SaveUnifiedHelpers(ownerSteamId, Array.Empty<string>());
                SteamIdModerationController.PublishHostCapability();
                PlayerIdentityRoleHighlightController.RefreshAll();
                return GalsaViaCommandResult.HandledWithMessages("Helpers: cleared. Only the host remains authorized.");
            }

            // "revoke" behaves the same as "remove", because only "add" sets wantsAdd.
            if ((action != "add" && action != "remove" && action != "revoke") || parts.Length < 2)
            {
                return GalsaViaCommandResult.HandledWithMessages("Helpers: use /helper add <current player>, remove <current player>, list, or reset.");
            }

            if (!TryResolveLobbyMemberSteamId(parts[1], out string helperSteamId, out string resolveError))
            {
                return GalsaViaCommandResult.HandledWithMessages("Helpers: " + resolveError);
            }
            // The host is rejected as a helper because the host is already authorized.
            if (helperSteamId == ownerSteamId)
            {
                return GalsaViaCommandResult.HandledWithMessages("Helpers: the host is already authorized.");
            }

            bool wantsAdd = action == "add";
            // HashSet Add and Remove report whether the set changed. The list is saved and
            // republished even when nothing changed.
            bool changed = wantsAdd ? helpers.Add(helperSteamId) : helpers.Remove(helperSteamId);
            SaveUnifiedHelpers(ownerSteamId, helpers);
            SteamIdModerationController.PublishHostCapability();
            PlayerIdentityRoleHighlightController.RefreshAll();
            return GalsaViaCommandResult.HandledWithMessages("Helpers: " + (changed ? (wantsAdd ? "authorized " : "revoked ") : "no change for ") + FormatSteamIdSuffix(helperSteamId) + ". Helpers may use @lobby and request host-validated moderation actions.");
        }

        /// <summary>
        /// Merges the unified list with the legacy ping and moderation delegate lists, each paired
        /// with its owner id. The legacy lists are replaced by empty strings when importLegacy is
        /// false. The result is parsed into an ordinal set of Steam id strings.
        /// </summary>
        internal static HashSet<string> GetUnifiedHelpersForOwner(string ownerSteamId, bool importLegacy)
        {
            string merged = UnifiedHelperPolicy.MergeForOwner(
                ownerSteamId,
                LobbyHelpers?.Value ?? string.Empty,
                LobbyHelperOwnerSteamId?.Value ?? string.Empty,
                importLegacy ? LobbyPingDelegates?.Value ?? string.Empty : string.Empty,
                importLegacy ? LobbyPingDelegateOwnerSteamId?.Value ?? string.Empty : string.Empty,
                importLegacy ? LobbyModerationDelegates?.Value ?? string.Empty : string.Empty,
                importLegacy ? LobbyModerationDelegateOwnerSteamId?.Value ?? string.Empty : string.Empty);
            HashSet<string> result = new HashSet<string>(LobbyPingAuthorizationPolicy.ParseDelegates(merged), StringComparer.Ordinal);
            // When importing, the result is written back if the stored owner differs or the stored
            // text differs from the merge, so later reads find the merged list directly.
            if (importLegacy && (LobbyHelperOwnerSteamId == null || !string.Equals(LobbyHelperOwnerSteamId.Value, ownerSteamId, StringComparison.Ordinal) || !string.Equals(LobbyHelpers?.Value ?? string.Empty, merged, StringComparison.Ordinal)))
            {
                SaveUnifiedHelpers(ownerSteamId, result);
            }
            return result;
        }

        /// <summary>
        /// A null list is saved as empty. The same serialized text and owner go to all three key
        /// pairs, and saving is skipped if Instance is null.
        /// </summary>
        private static void SaveUnifiedHelpers(string ownerSteamId, IEnumerable<string> helpers)
        {
            string serialized = LobbyPingAuthorizationPolicy.SerializeDelegates(helpers ?? Array.Empty<string>());
            LobbyHelpers.Value = serialized;
            LobbyHelperOwnerSteamId.Value = ownerSteamId;

            // Compatibility mirrors let a downgraded build still see the same host-scoped list.
            LobbyPingDelegates.Value = serialized;
            LobbyPingDelegateOwnerSteamId.Value = ownerSteamId;
            LobbyModerationDelegates.Value = serialized;
            LobbyModerationDelegateOwnerSteamId.Value = ownerSteamId;
            Instance?.Config.Save();
        }

        /// <summary>
        /// Gated by CanUseLobbySafety. At most three incidents are shown, newest first by
        /// LastObservedUnixSeconds. For example, five incidents produce a header, three lines and a
        /// "2 more" line.
        /// </summary>
        private GalsaViaCommandResult HandleSidListCommand(GalsaViaCommandContext context)
        {
            if (!CanUseLobbySafety(out _))
            {
                return LobbySafetyDeniedResult();
            }

            IReadOnlyList<CloneIncident> incidents = CloneIncidentLedger.Snapshot;
            if (incidents.Count == 0)
            {
                return GalsaViaCommandResult.HandledWithMessages("Clone Shield evidence: no open current-lobby incidents. Open the Lobby Safety tab for the verified roster, Helper controls, and closed history.");
            }

            const int PreviewLimit = 3;
            List<string> lines = new List<string>();
            lines.Add($"Clone Shield: {incidents.Count} open incident(s). Open the Lobby Safety tab for exact IDs, profile buttons, highlights, preview, resolve, and dismiss controls.");
            foreach (CloneIncident incident in incidents.OrderByDescending(item => item.LastObservedUnixSeconds).Take(PreviewLimit))
            {
                // The "Steam …" prefix is stripped from each formatted suffix so every line shows
                // "…" followed by the id suffix once.
                lines.Add($"{incident.Id} | protected victim …{FormatSteamIdSuffix(incident.VictimSteamId).Replace("Steam …", string.Empty)} | suspect …{FormatSteamIdSuffix(incident.SuspectSteamId).Replace("Steam …", string.Empty)} | {incident.MatchType}.");
            }
            if (incidents.Count > PreviewLimit)
            {
                lines.Add($"{incidents.Count - PreviewLimit} more open incident(s) are available in Lobby Safety without filling chat.");
            }
            return GalsaViaCommandResult.HandledWithMessages(lines.ToArray());
        }
    }
}
