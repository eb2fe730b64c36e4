/*
 * Handles the plugin's chat commands for chalkboards, outline colors, on/off settings, asset
 * sweeps, timestamps, the community ban list and local audit exports, and runs two repeating
 * coroutines for host health and ban-list maintenance. Most command handlers read the first token,
 * match it against fixed words, change a ConfigEntry, call Config.Save and return a message
 * through GalsaViaCommandResult.HandledWithMessages. For host health, RestartHostHealthLoop starts
 * HostHealthLoop, which calls RunHostHealthCheck on a timer. That check gathers Steam and game
 * state in CaptureHostHealthInput, passes it to HostHealthPolicy.Evaluate, and carries out the
 * returned actions, such as RefreshLobbyMetadataHeartbeat. The fields _lastHostHealthLogKey,
 * _hostHealthStartedAt and _lastHostHealthHeartbeatLogKey persist across checks and control
 * logging and the session-age figure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalsaVia.QoLTweaks.Core;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace GalsaVia.QoLTweaks
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Dispatches /chalk subcommands to ChalkboardPersistenceController; an empty command
        /// counts as status. Save needs at least a name and takes an optional board index, while
        /// load needs both a name and an index. View and clear pass an empty string when the index
        /// is missing, so the controller checks the index. Any unknown word gets the usage line.
        /// </summary>
        private GalsaViaCommandResult HandleChalkCommand(GalsaViaCommandContext context)
        {
            // Only the action token is trimmed and lowercased, so "LOAD" matches "load". Names and
            // indices after it are passed on exactly as typed.
            string action = context.Tokens.Count > 0 ? context.Tokens[0].Trim().ToLowerInvariant() : "status";
            if (action == "status" || action == "help" || action == "?")
            {
                return GalsaViaCommandResult.HandledWithMessages(
                    ChalkboardPersistenceController.Status(),
                    "Use /chalk boards or /chalk refresh to map exact indices 0-2. Local: view/save/list/delete/refresh. Shared: Host-direct or authenticated Helper-to-Host load/clear after a fresh map. Legacy /chalksave, /chalkload, and /chalklist remain available.");
            }

            if (action == "boards" || action == "where" || action == "here")
            {
                return GalsaViaCommandResult.HandledWithMessages(ChalkboardPersistenceController.Boards());
            }

            if (action == "refresh")
            {
                return GalsaViaCommandResult.HandledWithMessages(ChalkboardPersistenceController.RefreshMap());
            }

            if (action == "view")
            {
                string viewToken = context.Tokens.Count > 1 ? context.Tokens[1] : string.Empty;
                return GalsaViaCommandResult.HandledWithMessages(
                    ChalkboardPersistenceController.View(viewToken));
            }

            if (action == "clear")
            {
                string clearToken = context.Tokens.Count > 1 ? context.Tokens[1] : string.Empty;
                return GalsaViaCommandResult.HandledWithMessages(
                    ChalkboardPersistenceController.TryClear(clearToken));
            }

            if (action == "save")
            {
                // "/chalk save" alone gives Tokens = ["save"], a count of 1, so the usage hint is
                // returned and nothing is saved.
                if (context.Tokens.Count < 2)
                {
                    return GalsaViaCommandResult.HandledWithMessages("Chalkboard save: use /chalk save name [board index].");
                }
                // A missing board index reaches Save as an empty string rather than null.
                string boardToken = context.Tokens.Count > 2 ? context.Tokens[2] : string.Empty;
                return GalsaViaCommandResult.HandledWithMessages(
                    ChalkboardPersistenceController.Save(context.Tokens[1], boardToken));
            }

            if (action == "load" || action == "restore")
            {
                // Load needs three tokens: action, name and index. "/chalk load mine" has only
                // two, so it returns the hint to map the boards first.
                if (context.Tokens.Count < 3)
                {
                    return GalsaViaCommandResult.HandledWithMessages("Chalkboard restore: first run /chalk boards, then use /chalk load name <exact board index 0-2>.");
                }
                return GalsaViaCommandResult.HandledWithMessages(
                    ChalkboardPersistenceController.Load(context.Tokens[1], context.Tokens[2]));
            }

            if (action == "list")
            {
                return GalsaViaCommandResult.HandledWithMessages(ChalkboardPersistenceController.List());
            }

            if (action == "delete")
            {
                if (context.Tokens.Count < 2)
                {
                    return GalsaViaCommandResult.HandledWithMessages("Chalkboard local delete: use /chalk delete name.");
                }
                return GalsaViaCommandResult.HandledWithMessages(
                    ChalkboardPersistenceController.Delete(context.Tokens[1]));
            }

            return GalsaViaCommandResult.HandledWithMessages("Chalkboards: /chalk boards|refresh, view <index>, save name [index], list, delete name, load name <index>, or clear <index>. Index 3 is never accepted.");
        }

        /// <summary>
        /// Reports the counters that PlayerRenderSaverController stored on its last run together
        /// with the locked radius and cap. Nothing is recomputed here, so the numbers can lag
        /// behind the scene.
        /// </summary>
        private static string BuildPlayerRenderSaverStatus()
        {
            return string.Format(
                "Player Render Saver: {0}, radius={1}m, maxVisible={2}, candidates={3}, visible={4}, hidden={5}, renderersSuppressed={6}, state={7}. " +
                "Local-only optimization; chat and player list stay visible.",
                FormatToggleState(ShouldApplyPlayerRenderSaver),
                LockedPlayerRenderSaverRadiusMeters,
                LockedPlayerRenderSaverMaxVisiblePlayers,
                PlayerRenderSaverController.LastCandidateRemotePlayers,
                PlayerRenderSaverController.LastVisibleRemotePlayers,
                PlayerRenderSaverController.LastHiddenRemotePlayers,
                PlayerRenderSaverController.LastSuppressedRenderers,
                PlayerRenderSaverController.LastRuntimeState);
        }

        /// <summary>
        /// One handler serves each outline-color setting, and the caller supplies the label, config
        /// entry and fallback color. Any token other than status is treated as a color, and a
        /// successful change is saved and pushed to the chat lines already on screen.
        /// </summary>
        private GalsaViaCommandResult HandleOutlineColorCommand(
            GalsaViaCommandContext context,
            string label,
            ConfigEntry<string>? entry,
            string fallback)
        {
            if (entry == null)
            {
                // A null entry means config binding has not run yet, so the method returns before
                // reading any tokens.
                return GalsaViaCommandResult.HandledWithMessages($"{label}: config is not ready yet.");
            }

            // The token is trimmed but not lowercased. The status check below ignores case, and
            // the color text reaches the normalizer exactly as typed.
            string action = context.Tokens.Count > 0 ? context.Tokens[0].Trim() : "status";
            if (string.Equals(action, "status", StringComparison.OrdinalIgnoreCase) ||
                action == "?")
            {
                return GalsaViaCommandResult.HandledWithMessages(
                    $"{label}: #{ChatReadabilityStylePolicy.NormalizeHexColor(entry.Value, fallback)}.");
            }

            // An empty fallback makes an invalid color come back empty, which is how a bad value
            // is detected on the next line.
            string normalized = ChatReadabilityStylePolicy.NormalizeHexColor(action, string.Empty);
            if (string.IsNullOrEmpty(normalized))
            {
                return GalsaViaCommandResult.HandledWithMessages($"{label}: use a six-character hex color like #000000, or status.");
            }

            entry.Value = normalized;
            Config.Save();
            // Refreshing visible chat applies the new color at once instead of only to later
            // messages.
            Patches.ChatReadabilityPatch.RefreshVisibleChat();
            return GalsaViaCommandResult.HandledWithMessages($"{label}: #{normalized}.");
        }

        private static string BuildGalsaViaClueCommandName()
        {
            // The command name is built at runtime by passing a fixed string through
            // DecodeCommandName.
            return DecodeCommandName("cmvftdmvft");
        }

        /// <summary>
        /// Subtracts one from every character code and returns the result as a new string. An empty
        /// input returns an empty string.
        /// </summary>
        private static string DecodeCommandName(string encoded)
        {
            char[] chars = encoded.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                chars[i] = (char)(chars[i] - 1);
            }
            return new string(chars);
        }

        /// <summary>
        /// Shared handler for boolean settings. An empty command means toggle. The order of checks
        /// is status first, then the optional extra action, then on/off/toggle parsing. afterChange
        /// runs only after a value has been assigned and saved.
        /// </summary>
        private GalsaViaCommandResult HandleToggleCommand(
            GalsaViaCommandContext context,
            string label,
            ConfigEntry<bool> configEntry,
            Action? afterChange = null,
            string? actionToken = null,
            Func<string>? actionHandler = null)
        {
            string action = context.Tokens.Count > 0
                ? context.Tokens[0].Trim().ToLowerInvariant()
                : "toggle";
            if (action == "status" || action == "?")
            {
                return GalsaViaCommandResult.HandledWithMessages($"{label}: {FormatToggleState(configEntry.Value)}.");
            }
            // "run" and "now" are treated as the same word, so a command whose actionToken is
            // "now" also accepts "run", and the reverse. Without an actionHandler a generic
            // completion message is returned.
            if (!string.IsNullOrWhiteSpace(actionToken) &&
                (action == actionToken || (actionToken == "run" && action == "now") || (actionToken == "now" && action == "run")))
            {
                return GalsaViaCommandResult.HandledWithMessages(actionHandler?.Invoke() ?? $"{label}: action complete.");
            }

            // Toggle words and an empty token resolve to the opposite of the current value.
            // Unknown words give null.
            bool? requested = ParseToggleRequestWithCurrent(action, configEntry.Value);
            if (requested == null)
            {
                return GalsaViaCommandResult.HandledWithMessages($"{label}: use on, off, toggle, or status.");
            }

            // The value is assigned, saved and afterChange is run even when the request matches
            // the current value, so "on" while already on still restarts anything hooked to the
            // change.
            configEntry.Value = requested.Value;
            Config.Save();
            afterChange?.Invoke();
            return GalsaViaCommandResult.HandledWithMessages($"{label}: {FormatToggleState(configEntry.Value)}.");
        }

        /// <summary>
        /// A bare command runs a manual sweep here instead of toggling, unlike the default in
        /// HandleToggleCommand.
        /// </summary>
        private GalsaViaCommandResult HandleAssetSweepCommand(GalsaViaCommandContext context)
        {
            // With no tokens, the manual sweep runs with the manual-permission requirement. It
            // does not toggle the setting.
            if (context.Tokens.Count == 0)
            {
                return GalsaViaCommandResult.HandledWithMessages(DescribeManualSweep(RunSweep("manual command", requireManualPermission: true)));
            }

            // Any token goes to the shared toggle handler. "now" or "run" sweeps, and a change to
            // the setting restarts the sweep loop through RestartSweepLoop.
            return HandleToggleCommand(
                context,
                "Automatic Cleanup",
                EnableAutoSweep,
                RestartSweepLoop,
                "now",
                () => DescribeManualSweep(RunSweep("manual command", requireManualPermission: true)));
        }

        /// <summary>
        /// Controls chat and join/leave timestamps together. "12" and "24" change only the clock
        /// format, "reset" turns both kinds on with the 12-hour format, and other words fall
        /// through to on/off/toggle.
        /// </summary>
        private GalsaViaCommandResult HandleTimestampCommand(GalsaViaCommandContext context)
        {
            string action = context.Tokens.Count > 0
                ? context.Tokens[0].Trim().ToLowerInvariant()
                : "toggle";
            if (action == "status" || action == "?")
            {
                return GalsaViaCommandResult.HandledWithMessages($"Timestamps: chat={FormatToggleState(EnableChatTimestamps.Value)}, join/leave={FormatToggleState(EnableNotificationTimestamps.Value)}, format={(Use24HourTime.Value ? "24-hour" : "12-hour AM/PM")}.");
            }

            if (action == "12" || action == "12h" || action == "12hr")
            {
                Use24HourTime.Value = false;
                Config.Save();
                return GalsaViaCommandResult.HandledWithMessages("Timestamps: 12-hour format with AM/PM.");
            }

            if (action == "24" || action == "24h" || action == "24hr")
            {
                Use24HourTime.Value = true;
                Config.Save();
                return GalsaViaCommandResult.HandledWithMessages("Timestamps: 24-hour format.");
            }

            if (action == "reset" || action == "default")
            {
                EnableChatTimestamps.Value = true;
                EnableNotificationTimestamps.Value = true;
                Use24HourTime.Value = false;
                Config.Save();
                return GalsaViaCommandResult.HandledWithMessages("Timestamps: reset to enabled 12-hour AM/PM defaults.");
            }

            // Timestamps count as on only when both settings are on. With chat on and
            // notifications off, the current value is false, so "toggle" turns them on.
            bool? requested = ParseToggleRequestWithCurrent(action, EnableChatTimestamps.Value && EnableNotificationTimestamps.Value);
            if (requested == null)
            {
                return GalsaViaCommandResult.HandledWithMessages("Timestamps: use on, off, toggle, status, 12, 24, or reset.");
            }

            // Only the chat setting is assigned directly. The sync call then copies it to the
            // notification setting, so both always end up with the same value.
            EnableChatTimestamps.Value = requested.Value;
            SyncNotificationTimestampsWithChatTimestamps("timestamp command");
            Config.Save();
            return GalsaViaCommandResult.HandledWithMessages($"Timestamps: {FormatToggleState(EnableChatTimestamps.Value)}.");
        }

        /// <summary>
        /// Makes the join/leave notification setting match the chat timestamp setting. It does
        /// nothing when they already match. It saves through Instance, so the save is skipped when
        /// no plugin instance is set, and it logs the reason it was given.
        /// </summary>
        private static void SyncNotificationTimestampsWithChatTimestamps(string reason)
        {
            if (EnableNotificationTimestamps.Value == EnableChatTimestamps.Value)
            {
                return;
            }

            EnableNotificationTimestamps.Value = EnableChatTimestamps.Value;
            Instance?.Config.Save();
            Log?.LogInfo($"Timestamps: synced join/leave/system notices with chat timestamps via {reason}.");
        }

        /// <summary>
        /// Callers pass tokens already lowercased. The toggle words and the empty string return
        /// null, the same result as an unknown word, so only ParseToggleRequestWithCurrent can tell
        /// the two apart.
        /// </summary>
        private static bool? ParseToggleRequest(string token)
        {
            switch (token)
            {
                case "enable":
                case "on":
                case "true":
                case "yes":
                case "enabled":
                case "1":
                    return true;
                case "disable":
                case "off":
                case "false":
                case "no":
                case "disabled":
                case "0":
                    return false;
                case "toggle":
                case "t":
                case "":
                    return null;
            }

            // bool.TryParse ignores case and surrounding whitespace, so a form such as " True " is
            // still read after the exact matches above miss it.
            return bool.TryParse(token, out bool parsed)
                ? parsed
                : (bool?)null;
        }

        /// <summary>
        /// Adds the current value to the parse. "t" with current true gives false, an empty or
        /// whitespace token also inverts, and a word such as "maybe" stays null so the caller can
        /// show usage.
        /// </summary>
        private bool? ParseToggleRequestWithCurrent(string token, bool current)
        {
            bool? parsed = ParseToggleRequest(token);
            if (parsed != null)
            {
                return parsed;
            }

            return string.IsNullOrWhiteSpace(token) || token == "toggle" || token == "t"
                ? !current
                : (bool?)null;
        }

        private static string FormatToggleState(bool enabled)
        {
            return enabled ? "on" : "off";
        }
        /// <summary>
        /// Always stops any running health loop before deciding whether to start a new one. Call it
        /// after changing the monitor setting or repair permission so the change takes effect; if
        /// either is off, no loop runs afterwards.
        /// </summary>
        private void RestartHostHealthLoop()
        {
            if (_hostHealthCoroutine != null)
            {
                StopCoroutine(_hostHealthCoroutine);
                _hostHealthCoroutine = null;
            }

            if (EnableHostHealthMonitor.Value && HostHealthRepairsAllowed)
            {
                _hostHealthCoroutine = StartCoroutine(HostHealthLoop());
            }
        }

        /// <summary>
        /// Waits 30 seconds before the first check, then checks every
        /// LockedHostHealthIntervalSeconds. Real-time waits ignore Time.timeScale. The loop ends
        /// only when StopCoroutine is called on it.
        /// </summary>
        private System.Collections.IEnumerator HostHealthLoop()
        {
            yield return new WaitForSecondsRealtime(30f);

            while (true)
            {
                RunHostHealthCheck("automatic timer");
                yield return new WaitForSecondsRealtime(LockedHostHealthIntervalSeconds);
            }
        }

        private string RunHostHealthCheck(string reason)
        {
            // A run counts as manual when the reason text contains "manual" in any case. "manual
            // command" is manual and "automatic timer" is not. Manual runs still go ahead when the
            // monitor is disabled.
            bool manual = reason.IndexOf("manual", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!EnableHostHealthMonitor.Value && !manual)
            {
                return "Host Health is disabled.";
            }

            HostHealthInput input = CaptureHostHealthInput(
                out System.Nullable<Steamworks.CSteamID> lobbyId,
                out string[] playerSteamIds);
            PlayerLimitCompanionStatus playerLimitStatus = CapturePlayerLimitCompanionStatusWithLobby();

            HostHealthDecision decision = HostHealthPolicy.Evaluate(input);
            // The repair permission is read once, so the metadata actions and the closing message
            // below agree for this check.
            bool metadataRepairsAllowed = HostHealthRepairsAllowed;

            // When the policy declines to diagnose, for example because this client does not own
            // the lobby, the check stops here and no state or journal entry changes. Only manual
            // runs log this at info level.
            if (!decision.ShouldRunDiagnostics)
            {
                if (manual)
                {
                    Log.LogInfo($"Host Health skipped via {reason}: local player is not the host/lobby owner.");
                }
                else
                {
                    Log.LogDebug($"Host Health skipped via {reason}: local player is not the host/lobby owner.");
                }

                return "Host Health: only the lobby host runs these checks.";
            }

            // The issue text is also the state key. No issues gives "healthy", and two issues join
            // as, for example, "LobbyOwnerInvalid, HostPersonaEmpty".
            string issues = decision.Issues.Count == 0
                ? "healthy"
                : string.Join(", ", decision.Issues.Select(issue => issue.ToString()).ToArray());

            string healthKey = issues;
            // The previous key is kept before it is overwritten so the lobby-lost notice can
            // confirm that the last state was healthy.
            string? previousHealthKey = _lastHostHealthLogKey;
            bool healthStateChanged = !string.Equals(_lastHostHealthLogKey, healthKey, StringComparison.Ordinal);
            _lastHostHealthLogKey = healthKey;
            // Automatic checks log only when the state changes. The first check after load always
            // logs because the stored key starts null.
            if (manual || healthStateChanged)
            {
                Log.LogInfo($"Host Health check via {reason}: {issues}. {playerLimitStatus.ToDiagnosticText()}.");
            }

            // The journal gets an entry on every diagnosed check, whether or not the state
            // changed.
            HostJournalController.RecordHostHealth(input.LobbyValid, issues);

            if (metadataRepairsAllowed && decision.Actions.Contains(HostHealthAction.RefreshLobbyMetadata))
            {
                RefreshLobbyMetadataHeartbeat(lobbyId, playerLimitStatus);
            }

            if (metadataRepairsAllowed && decision.Actions.Contains(HostHealthAction.RequestPersonaRefresh))
            {
                RequestPersonaRefresh(playerSteamIds);
            }

            if (decision.Issues.Count > 0 && (manual || healthStateChanged))
            {
                Log.LogWarning(
                    $"Host Health diagnostic issue via {reason}: {issues}. No recreate-lobby warning is emitted without join-failure evidence.");
            }

            // The toast appears only on a transition from exactly "healthy" to a state that calls
            // for the notice. If the lobby is already lost on the first check, the previous key is
            // null and no toast is shown.
            if (decision.Actions.Contains(HostHealthAction.NotifyHostLobbyLost)
                && healthStateChanged
                && string.Equals(previousHealthKey, "healthy", StringComparison.Ordinal))
            {
                AddLocalNotificationWithToast(HostLobbyLostNotice);
            }

            string response = metadataRepairsAllowed
                ? "GalsaVia refreshes your lobby listing for you."
                : "Another mod handles lobby repairs, so GalsaVia just watches.";
            return $"Host Health: {DescribeHostHealthForPlayer(decision.Issues)}. {response}";
        }

        /// <summary>
        /// Turns issues into short player-facing phrases. Issues without a phrase fall back to
        /// their enum name, and an empty sequence gives "all good".
        /// </summary>
        private static string DescribeHostHealthForPlayer(System.Collections.Generic.IEnumerable<HostHealthIssue> issues)
        {
            var parts = new System.Collections.Generic.List<string>();
            foreach (HostHealthIssue issue in issues)
            {
                switch (issue)
                {
                    case HostHealthIssue.LobbyOwnerInvalid:
                        parts.Add("Steam lost your lobby, so new players can't join");
                        break;
                    case HostHealthIssue.HostIdentityLost:
                        parts.Add("the game lost track of you as host");
                        break;
                    case HostHealthIssue.HostMissingFromPlayerList:
                        parts.Add("you're missing from the player list");
                        break;
                    case HostHealthIssue.HostPersonaEmpty:
                        parts.Add("your Steam name hasn't loaded yet");
                        break;
                    default:
                        parts.Add(issue.ToString());
                        break;
                }
            }

            return parts.Count == 0 ? "all good" : string.Join("; ", parts.ToArray());
        }

        /// <summary>
        /// Always restarts the maintenance coroutine, even when sync is off, because the loop
        /// itself checks the setting on each cycle. The 45-second next-attempt time matches the
        /// loop's first wait so the displayed schedule is correct.
        /// </summary>
        private void StartCommunityBanListMaintenance()
        {
            if (_communityBanListCoroutine != null)
            {
                StopCoroutine(_communityBanListCoroutine);
            }

            _communityBanListCoroutine = StartCoroutine(CommunityBanListMaintenanceLoop());
            if (EnableCommunityBanListSync?.Value == true)
            {
                CommunityBanListController.SetNextAttempt(DateTime.UtcNow.AddSeconds(45));
            }
            else
            {
                CommunityBanListController.MarkDisabled();
            }
        }

        /// <summary>
        /// After a 45-second start, each cycle reconciles only while sync is enabled. A success
        /// waits 21600 seconds (6 hours) before the next cycle. A failure, or a disabled cycle,
        /// waits 900 seconds (15 minutes).
        /// </summary>
        private System.Collections.IEnumerator CommunityBanListMaintenanceLoop()
        {
            yield return new WaitForSecondsRealtime(45f);

            while (true)
            {
                bool completed = false;
                bool succeeded = false;
                if (EnableCommunityBanListSync?.Value == true)
                {
                    // Yielding the reconcile routine pauses this loop until it finishes. The
                    // callback sets both flags, so if it is never called, completed stays false.
                    yield return CommunityBanListController.ReconcileFromSource(result =>
                    {
                        succeeded = result;
                        completed = true;
                    });
                }
                else
                {
                    CommunityBanListController.MarkDisabled();
                }

                // For example, a reconcile that reports true sets both flags and waits 21600
                // seconds, while false or no callback waits 900 seconds.
                float delay = completed && succeeded
                    ? 21600f
                    : 900f;
                // The next-attempt time is published only while enabled, so a disabled list does
                // not show a pending retry.
                if (EnableCommunityBanListSync?.Value == true)
                {
                    CommunityBanListController.SetNextAttempt(DateTime.UtcNow.AddSeconds(delay));
                }
                yield return new WaitForSecondsRealtime(delay);
            }
        }

        /// <summary>
        /// A menu-triggered refresh that returns right away, before any result is known. It refuses
        /// when sync is off or a refresh is already running. Otherwise it starts a separate
        /// coroutine that does not change the maintenance loop's timer.
        /// </summary>
        internal string RefreshCommunityBanListFromQolMenu()
        {
            if (EnableCommunityBanListSync?.Value != true)
            {
                return "Community BanData refresh is off. Enable the local opt-in first.";
            }

            if (CommunityBanListController.RefreshInFlight)
            {
                Log?.LogInfo($"Community BanData detailed status: {CommunityBanListController.StatusText()}");
                return "Community BanData refresh is already running. " +
                    CommunityBanListController.FriendlyStatusText();
            }

            StartCoroutine(RunCommunityBanManualRefresh());
            return "Checking the Community Safety List now. It only adds names; it never kicks or bans.";
        }

        /// <summary>
        /// Applies a menu change to the sync setting through the same restart path that the command
        /// handler uses.
        /// </summary>
        internal void ReconcileCommunityBanMaintenanceFromQolMenu()
        {
            StartCommunityBanListMaintenance();
        }

        /// <summary>
        /// Runs one reconcile, then logs the detailed status and posts the friendly status as a
        /// local notification. The log wording reflects the success flag.
        /// </summary>
        private System.Collections.IEnumerator RunCommunityBanManualRefresh()
        {
            bool succeeded = false;
            yield return CommunityBanListController.ReconcileFromSource(result => succeeded = result);
            Log?.LogInfo(
                $"Community BanData manual refresh {(succeeded ? "completed. " : "failed closed. ")}" +
                CommunityBanListController.StatusText());
            AddLocalNotification(CommunityBanListController.FriendlyStatusText());
        }

        private GalsaViaCommandResult HandleCommunityBanCommand(GalsaViaCommandContext context)
        {
            string action = context.Tokens.Count > 0
                ? context.Tokens[0].Trim().ToLowerInvariant()
                : "status";
            // The detailed status is logged on every /communitybans call, including unknown
            // subcommands, before any action is handled.
            Log?.LogInfo($"Community BanData detailed status: {CommunityBanListController.StatusText()}");

            if (action == "status" || action == "?")
            {
                return GalsaViaCommandResult.HandledWithMessages(
                    CommunityBanListController.FriendlyStatusText());
            }

            if (action == "attestation")
            {
                return GalsaViaCommandResult.HandledWithMessages(
                    CommunityBanListController.FriendlyStatusText(),
                    "Attestation: local GalsaViaQoLModSuite/trackers/community-ban-attestation.json (list facts only, no player names).");
            }

            if (action == "refresh" || action == "validate")
            {
                return GalsaViaCommandResult.HandledWithMessages(RefreshCommunityBanListFromQolMenu());
            }

            // After "on" or "off" is saved, the maintenance restart marks the list disabled or
            // schedules the first attempt, and the returned status reflects that.
            if (action == "on" || action == "off")
            {
                EnableCommunityBanListSync.Value = action == "on";
                Config.Save();
                StartCommunityBanListMaintenance();
                return GalsaViaCommandResult.HandledWithMessages(
                    CommunityBanListController.FriendlyStatusText());
            }

            return GalsaViaCommandResult.HandledWithMessages(
                "Community BanData: use /communitybans status, refresh, on, off, or attestation. Refresh is local/additive and never performs a live moderation action.");
        }

        private GalsaViaCommandResult HandleAuditLogCommand(GalsaViaCommandContext context)
        {
            // Reads the whole argument string rather than the first token, so "status now" matches
            // nothing and gets the usage text.
            string action = (context.Arguments ?? string.Empty).Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(action) || action == "status" || action == "?")
            {
                return GalsaViaCommandResult.HandledWithMessages(SessionAuditController.StatusText());
            }

            if (action == "on")
            {
                EnableLocalAuditExports.Value = true;
                Config.Save();
                // The audit controller reconciles after each save so exporting starts or stops
                // according to the new setting.
                SessionAuditController.ReconcileEnabledState();
                return GalsaViaCommandResult.HandledWithMessages(SessionAuditController.StatusText());
            }

            if (action == "off")
            {
                EnableLocalAuditExports.Value = false;
                Config.Save();
                SessionAuditController.ReconcileEnabledState();
                return GalsaViaCommandResult.HandledWithMessages(
                    "Local Audit is off. Your saved files stay on this computer; type /auditlog on to turn it back on.");
            }

            if (action == "path" || action == "folder" || action == "copy")
            {
                return GalsaViaCommandResult.HandledWithMessages(
                    SessionAuditController.CopyAuditFolder());
            }

            if (action == "snapshot" || action == "flush")
            {
                return GalsaViaCommandResult.HandledWithMessages(
                    SessionAuditController.SnapshotNow());
            }

            return GalsaViaCommandResult.HandledWithMessages(
                "Local Audit: type /auditlog status, on, off, path, or snapshot. Your files stay on this computer and are never uploaded.");
        }

        /// <summary>
        /// Collects host health input from several sources, each in its own try block. One failed
        /// read leaves its default value (false, empty string or 0) while the rest are still
        /// gathered. The out parameters are set first so callers always get null or an empty array
        /// on failure.
        /// </summary>
        private HostHealthInput CaptureHostHealthInput(
            out System.Nullable<Steamworks.CSteamID> lobbyId,
            out string[] playerSteamIds)
        {
            lobbyId = null;
            playerSteamIds = Array.Empty<string>();

            bool localHost = false;
            try
            {
                // Host status comes from PurrNet's main network manager. Any exception counts as
                // not host and is not logged.
                localHost = PurrNet.NetworkManager.main != null && PurrNet.NetworkManager.main.isHost;
            }
            catch
            {
                localHost = false;
            }

            bool lobbyValid = false;
            string lobbyOwnerSteamId = string.Empty;
            try
            {
                MultiplayerManager? multiplayer = MonoSingleton<MultiplayerManager>.I;
                lobbyValid = multiplayer != null && multiplayer.LobbyStatus;
                string? lobbyCode = multiplayer?.LobbyCode;
                // The lobby code is read as a numeric Steam lobby ID. A blank or non-numeric code
                // leaves lobbyId null and the owner ID empty.
                if (!string.IsNullOrWhiteSpace(lobbyCode) &&
                    ulong.TryParse(lobbyCode, out ulong lobbyRaw))
                {
                    lobbyId = new Steamworks.CSteamID(lobbyRaw);
                    // The owner ID is written as a decimal 64-bit number, the same format as the
                    // local SteamID below, so the policy can compare the strings.
                    lobbyOwnerSteamId = ((ulong)Steamworks.SteamMatchmaking.GetLobbyOwner(lobbyId.Value)).ToString();
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning($"Host Health could not read Steam lobby owner: {ex.GetType().Name}: {ex.Message}");
            }

            string localSteamId = string.Empty;
            try
            {
                localSteamId = ((ulong)Steamworks.SteamUser.GetSteamID()).ToString();
            }
            catch (Exception ex)
            {
                Log.LogWarning($"Host Health could not read local SteamID: {ex.GetType().Name}: {ex.Message}");
            }

            int serverCount = 0;
            try
            {
                PlayerPanelController? panel = NetworkSingleton<PlayerPanelController>.I;
                if (panel != null)
                {
                    // Blank IDs are dropped. serverCount counts the player entries flagged as
                    // server, and is 0 when the list is null.
                    playerSteamIds = panel.PlayerSteamIDs?
                        .Where(value => !string.IsNullOrWhiteSpace(value))
                        .ToArray() ?? Array.Empty<string>();
                    serverCount = panel.PlayerIDs?.Count(playerId => playerId.isServer) ?? 0;
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning($"Host Health could not read player panel state: {ex.GetType().Name}: {ex.Message}");
            }

            string hostPersona = string.Empty;
            try
            {
                // The persona is looked up only when TryParseSteamId accepts the owner ID.
                // Otherwise it stays empty.
                if (TryParseSteamId(lobbyOwnerSteamId, out Steamworks.CSteamID hostId))
                {
                    hostPersona = Steamworks.SteamFriends.GetFriendPersonaName(hostId);
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning($"Host Health could not read host persona: {ex.GetType().Name}: {ex.Message}");
            }

            // The start time is set on the first capture, not at plugin load. A first capture at
            // unscaledTime 100 and a later one at 7300 give 7200 / 3600 = 2.0 hours.
            if (_hostHealthStartedAt < 0f)
            {
                _hostHealthStartedAt = Time.unscaledTime;
            }

            // Math.Max stops the figure from going below zero.
            double elapsedHours = Math.Max(0d, (Time.unscaledTime - _hostHealthStartedAt) / 3600d);

            return new HostHealthInput(
                localHost,
                lobbyValid,
                localSteamId,
                lobbyOwnerSteamId,
                playerSteamIds,
                serverCount,
                hostPersona,
                elapsedHours,
                LockedHostHealthWarnAfterHours);
        }

        /// <summary>
        /// Does nothing during shutdown. Otherwise it writes two heartbeat keys, Unix seconds under
        /// the plugin's own key and DateTime ticks under "heartbeat", then rewrites the surface
        /// keys and publishes player-limit metadata. The result is logged only when
        /// HostHealthHeartbeatLogPolicy reports a changed key.
        /// </summary>
        private static void RefreshLobbyMetadataHeartbeat(
            System.Nullable<Steamworks.CSteamID> lobbyId,
            PlayerLimitCompanionStatus playerLimitStatus)
        {
            if (PluginShutdownController.IsShuttingDown)
            {
                return;
            }

            try
            {
                // A null or zero lobby ID means no lobby can be addressed, so it logs a warning
                // and writes nothing.
                if (lobbyId == null || ((ulong)lobbyId.Value) == 0)
                {
                    Log.LogWarning("Host Health H1: cannot refresh lobby metadata because lobby ID is unavailable.");
                    return;
                }

                string heartbeatUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
                string legacyHeartbeatTicks = DateTime.UtcNow.Ticks.ToString();

                bool qolHeartbeat = Steamworks.SteamMatchmaking.SetLobbyData(
                    lobbyId.Value,
                    "galsavia_qol_heartbeat",
                    heartbeatUtc);
                bool legacyHeartbeat = Steamworks.SteamMatchmaking.SetLobbyData(
                    lobbyId.Value,
                    "heartbeat",
                    legacyHeartbeatTicks);

                int refreshedSurfaceKeys = RefreshLongRunningLobbySurfaceMetadata(lobbyId.Value);
                PublishPlayerLimitCompanionMetadata(lobbyId.Value, playerLimitStatus);

                // Success means at least one heartbeat write worked. The surface-key and
                // player-limit results do not affect this branch.
                if (qolHeartbeat || legacyHeartbeat)
                {
                    // A null player-limit status is shown as "PlayerLimit=unknown", both in the
                    // log and in the change key.
                    string statusText = playerLimitStatus?.ToDiagnosticText() ?? "PlayerLimit=unknown";
                    string heartbeatKey = HostHealthHeartbeatLogPolicy.BuildKey(
                        legacyHeartbeat,
                        refreshedSurfaceKeys,
                        statusText);
                    if (HostHealthHeartbeatLogPolicy.ShouldLog(
                        _lastHostHealthHeartbeatLogKey,
                        heartbeatKey))
                    {
                        // The key is stored only when a log is written, so the next comparison is
                        // against the last logged state.
                        _lastHostHealthHeartbeatLogKey = heartbeatKey;
                        Log.LogInfo(
                            $"Host Health H1: refreshed Steam lobby heartbeat metadata at {heartbeatUtc}; " +
                            $"heartbeatCompat={(legacyHeartbeat ? "ok" : "failed")}; " +
                            $"preservedSurfaceKeys={refreshedSurfaceKeys}; {statusText}. " +
                            "Logged on change only; the lobby count is in the host journal.");
                    }
                }
                else
                {
                    Log.LogWarning("Host Health H1: SteamMatchmaking.SetLobbyData returned false.");
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning($"Host Health H1 refresh failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads each of six lobby keys and writes the same value back. Blank values are skipped,
        /// and each key has its own try block so one failure does not stop the rest. It returns the
        /// number of successful writes, from 0 to 6.
        /// </summary>
        private static int RefreshLongRunningLobbySurfaceMetadata(Steamworks.CSteamID lobbyId)
        {
            int refreshed = 0;
            foreach (string key in new[] { "Name", "focus", "mature", "chill", "break", "modded" })
            {
                try
                {
                    string? value = Steamworks.SteamMatchmaking.GetLobbyData(lobbyId, key);
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        continue;
                    }

                    if (Steamworks.SteamMatchmaking.SetLobbyData(lobbyId, key, value))
                    {
                        refreshed++;
                    }
                }
                catch (Exception ex)
                {
                    Log.LogDebug($"Host Health H1: skipped lobby surface metadata key '{key}': {ex.GetType().Name}: {ex.Message}");
                }
            }

            return refreshed;
        }
    }
}
