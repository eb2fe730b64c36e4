/*
 * Runs memory sweeps, sends local chat notices and toasts, handles outgoing chat commands,
 * migrates the saved status-style name, and passes lobby-safety actions from the QoL menu to the
 * command handlers. A sweep starts in RunSweep, which checks manual permission and takes the
 * single-slot _sweepOperationGate. It then starts CompleteSweepOperation, which steps the game's
 * own SweepRoutine found by reflection, or falls back to Resources.UnloadUnusedAssets.
 * FinishSweepOperation must run on every ending path to release the gate. The menu helpers build a
 * GalsaViaCommandContext shaped like a typed slash command, so menu and chat go through the same
 * handlers and checks.
 */
using BepInEx;
using BepInEx.Configuration;
using GalsaVia.QoLTweaks.Core;
using HarmonyLib;
using PurrNet;
using PurrNet.Utils;
using Steamworks;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Reflection.Emit;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using static MessageManager;

namespace GalsaVia.QoLTweaks
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Reads the game's private _sweepTimer and _sweepUI fields on MainSceneManager and
        /// SweepDuration on SettingsData by reflection. It returns true only when all three were
        /// read; on false, every out value is zero or false, so callers can treat false as "no
        /// reading".
        /// </summary>
        private static bool ReadNativeSweepCoordinationState(out float vanillaTimerSeconds, out float vanillaDurationSeconds,
            out bool vanillaSweepActive)
        {
            // Out parameters must be assigned on every path, including the early return below, so
            // they get neutral values before anything can fail.
            vanillaTimerSeconds = 0f;
            vanillaDurationSeconds = 0f;
            vanillaSweepActive = false;

            try
            {
                var manager = MonoSingleton<MainSceneManager>.I;
                var settings = MonoSingleton<DataManager>.I?.SettingsData;
                var managerType = AccessTools.TypeByName("MainSceneManager");
                var settingsType = AccessTools.TypeByName("SettingsData");
                var timerField = AccessTools.Field(managerType, "_sweepTimer");
                var uiField = AccessTools.Field(managerType, "_sweepUI");
                var durationField = AccessTools.Field(settingsType, "SweepDuration");
                // Any missing singleton or field name gives false instead of an exception, so a
                // renamed game field only disables this reading.
                if (manager == null || settings == null || timerField == null || uiField == null || durationField == null)
                    return false;

                // Convert.ToSingle accepts any numeric field type, such as an int or a double; a
                // value that cannot convert throws and lands in the catch.
                vanillaTimerSeconds = Convert.ToSingle(timerField.GetValue(manager));
                vanillaDurationSeconds = Convert.ToSingle(durationField.GetValue(settings));
                var indicator = uiField.GetValue(manager) as UnityEngine.GameObject;
                // activeSelf checks only the indicator's own flag, not whether its parents are
                // active.
                vanillaSweepActive = indicator != null && indicator.activeSelf;
                return true;
            }
            catch
            {
                // The values are reset again because a throw on the duration or indicator read
                // would otherwise leave a timer value already written.
                vanillaTimerSeconds = 0f;
                vanillaDurationSeconds = 0f;
                vanillaSweepActive = false;
                return false;
            }
        }

        /// <summary>
        /// Returns true only when the sweep coroutine was started. requireManualPermission marks a
        /// player-requested sweep: only such calls are checked against ManualSweepAllowed, shown a
        /// notice, and have their refusal text recorded.
        /// </summary>
        internal bool RunSweep(string reason, bool requireManualPermission)
        {
            // Cleared first so that DescribeManualSweep after a successful start does not report a
            // refusal left over from an earlier call.
            _lastManualSweepRefusalNotice = string.Empty;
            if (requireManualPermission && !ManualSweepAllowed)
            {
                Log.LogWarning("Skipping asset cleanup via " + reason +
                               ": a compatibility guard is active.");
                AnswerManualSweep(ManualSweepPausedNotice, reason);
                _lastManualSweepRefusalNotice = ManualSweepPausedNotice;
                return false;
            }

            int sequence;
            // Only one sweep can hold the gate at a time. A second trigger while one runs is
            // refused here, and its sequence is still logged.
            if (!_sweepOperationGate.TryStart(reason, out sequence))
            {
                Log.LogInfo(string.Format(
                    "[GalsaViaSweep] utc={0:O}; phase=skip; seq={1}; trigger={2}; activeTrigger={3}; reason=operation-in-flight",
                    DateTime.UtcNow, sequence, SanitizeSweepLogValue(reason),
                    SanitizeSweepLogValue(_sweepOperationGate.ActiveReason)));
                // Automatic triggers are refused silently, with only the log line.
                if (requireManualPermission)
                {
                    AnswerManualSweep(ManualSweepBusyNotice, reason);
                    _lastManualSweepRefusalNotice = ManualSweepBusyNotice;
                }

                return false;
            }

            // If the coroutine cannot start, the gate taken above must be released in the catch,
            // or every later sweep would be refused as in-flight.
            try
            {
                _activeSweepOperationCoroutine =
                    StartCoroutine(CompleteSweepOperation(sequence, reason));
                return true;
            }
            catch (Exception error)
            {
                _sweepOperationGate.Complete(sequence);
                _activeSweepOperationCoroutine = null;
                Log.LogWarning(string.Format(
                    "[GalsaViaSweep] utc={0:O}; phase=failed; seq={1}; trigger={2}; error={3}",
                    DateTime.UtcNow, sequence, SanitizeSweepLogValue(reason), error.GetType().Name));
                if (requireManualPermission)
                {
                    AnswerManualSweep(ManualSweepFailedNotice, reason);
                    _lastManualSweepRefusalNotice = ManualSweepFailedNotice;
                }

                return false;
            }
        }

        /// <summary>
        /// The reason must equal "manual hotkey" exactly (ordinal) to get both a local chat notice
        /// and a toast; any other reason gets only the toast.
        /// </summary>
        private void AnswerManualSweep(string notice, string reason)
        {
            if (string.Equals(reason, "manual hotkey", StringComparison.Ordinal))
                AddLocalNotificationWithToast(notice);
            else
                ShowToast(notice);
        }

        /// <summary>
        /// Builds the menu status from whether the sweep started and the refusal notice RunSweep
        /// stored; after a successful start that notice is empty.
        /// </summary>
        private string DescribeManualSweep(bool started)
        {
            return SweepMenuActionPolicy.BuildCompletionMessage(
                started, _lastManualSweepRefusalNotice);
        }

        /// <summary>
        /// Set only while the native SweepRoutine is being created by reflection, so other code can
        /// tell this plugin's call apart from the game's own calls.
        /// </summary>
        internal static bool IsQolSweepCreatingNativeRoutine { get; private set; }

        /// <summary>
        /// Looks up a parameterless SweepRoutine on the manager's runtime type and invokes it.
        /// Returns true only with a non-null IEnumerator. A missing manager or method, or any
        /// thrown error, gives false so the caller uses the compatibility cleanup.
        /// </summary>
        private static bool TryCreateNativeSweepRoutine(out IEnumerator nativeSweepRoutine)
        {
            nativeSweepRoutine = null;
            try
            {
                var manager = MonoSingleton<MainSceneManager>.I;
                if (manager == null)
                    return false;
                var method = AccessTools.Method(manager.GetType(), "SweepRoutine", Type.EmptyTypes);
                if (method == null)
                    return false;

                // The finally block clears the flag even when Invoke throws, so it never stays set
                // after this call.
                IsQolSweepCreatingNativeRoutine = true;
                try
                {
                    // The 'as' cast yields null if the method returns something that is not an
                    // IEnumerator, which makes the result false.
                    nativeSweepRoutine = method.Invoke(manager, null) as IEnumerator;
                }
                finally
                {
                    IsQolSweepCreatingNativeRoutine = false;
                }

                return nativeSweepRoutine != null;
            }
            catch (Exception error)
            {
                Log?.LogWarning("Native sweep routine was unavailable; using compatibility cleanup: " +
                                error.GetType().Name + ": " + error.Message);
                nativeSweepRoutine = null;
                return false;
            }
        }

        /// <summary>
        /// Coroutine that does the sweep itself. It takes managed and native memory readings, steps
        /// the native routine or the fallback unload, optionally forces a GC, logs before/after
        /// figures, and always ends through FinishSweepOperation.
        /// </summary>
        private IEnumerator CompleteSweepOperation(int sequence, string reason)
        {
            // GetTotalMemory(false) does not force a collection, so the reading includes garbage
            // not yet collected.
            long managedBeforeBytes = GC.GetTotalMemory(false);
            var memoryBefore = SweepMemoryProbe.Capture();
            Stopwatch stopwatch = Stopwatch.StartNew();
            // Bytes are divided by 1048576 to give MiB, for example 52428800 bytes logs as 50.0.
            Log.LogInfo(string.Format(
                "[GalsaViaSweep] utc={0:O}; phase=start; seq={1}; trigger={2}; managedBeforeMiB={3:0.0}; " +
                "forceGc={4}; nativeAllocMiB={5}; nativeReservedMiB={6}; monoHeapMiB={7}; monoUsedMiB={8}",
                DateTime.UtcNow, sequence, SanitizeSweepLogValue(reason), managedBeforeBytes / 1048576.0,
                ForceManagedGcCollect.Value,
                SweepMemoryReadingPolicy.FormatMiB(memoryBefore.AllocatedBytes),
                SweepMemoryReadingPolicy.FormatMiB(memoryBefore.ReservedBytes),
                SweepMemoryReadingPolicy.FormatMiB(memoryBefore.MonoHeapBytes),
                SweepMemoryReadingPolicy.FormatMiB(memoryBefore.MonoUsedBytes)));

            bool nativeSweepFailed = false;
            // The native routine is stepped by hand instead of being yielded whole, because C#
            // does not allow yield return inside a try that has a catch. Catching around MoveNext
            // lets a failure in the game's routine switch to the fallback instead of ending this
            // coroutine with the gate still held.
            if (TryCreateNativeSweepRoutine(out var nativeSweepRoutine))
            {
                while (true)
                {
                    bool moved;
                    object current = null;
                    try
                    {
                        moved = nativeSweepRoutine.MoveNext();
                        if (moved)
                            current = nativeSweepRoutine.Current;
                    }
                    catch (Exception error)
                    {
                        Log.LogWarning(string.Format(
                            "[GalsaViaSweep] utc={0:O}; phase=native-fallback; seq={1}; trigger={2}; error={3}",
                            DateTime.UtcNow, sequence, SanitizeSweepLogValue(reason), error.GetType().Name));
                        nativeSweepFailed = true;
                        moved = false;
                        current = null;
                    }

                    if (!moved)
                        break;
                    // Each value the native routine yields is passed on, so Unity applies the same
                    // wait it would for the game's own coroutine.
                    yield return current;
                }
            }

            // The fallback runs when no native routine exists or when it threw partway; in the
            // second case some native steps have already run.
            if (nativeSweepRoutine == null || nativeSweepFailed)
            {
                AsyncOperation unloadOperation;
                try
                {
                    unloadOperation = Resources.UnloadUnusedAssets();
                }
                catch (Exception error)
                {
                    // This failure path has to release the gate itself through
                    // FinishSweepOperation before yield break, or all later sweeps would be
                    // refused.
                    stopwatch.Stop();
                    Log.LogWarning(string.Format(
                        "[GalsaViaSweep] utc={0:O}; phase=failed; seq={1}; trigger={2}; elapsedMs={3}; error={4}",
                        DateTime.UtcNow, sequence, SanitizeSweepLogValue(reason), stopwatch.ElapsedMilliseconds,
                        error.GetType().Name));
                    FinishSweepOperation(sequence, reason);
                    if (SweepMenuActionPolicy.ShouldAnnounceRunFailure(reason))
                        AddLocalNotificationWithToast(ManualSweepRunFailedNotice);
                    yield break;
                }

                // Yielding the AsyncOperation waits for the unload to finish, so the
                // after-readings reflect it.
                if (unloadOperation != null)
                    yield return unloadOperation;
            }

            // The optional full collection runs after asset unloading, so the managed reading that
            // follows includes its effect.
            if (ForceManagedGcCollect.Value)
                GC.Collect();

            stopwatch.Stop();
            long managedAfterBytes = GC.GetTotalMemory(false);
            // Example: 52428800 bytes before and 41943040 after gives -10.0; the format string
            // prints a plus sign for gains and plain 0.0 for no change.
            double managedDeltaMiB = (managedAfterBytes - managedBeforeBytes) / 1048576.0;
            var memoryAfter = SweepMemoryProbe.Capture();
            Log.LogInfo(string.Format(
                "[GalsaViaSweep] utc={0:O}; phase=complete; seq={1}; trigger={2}; elapsedMs={3}; managedBeforeMiB={4:0.0}; " +
                "managedAfterMiB={5:0.0}; managedDeltaMiB={6:+0.0;-0.0;0.0}; forceGc={7}; " +
                "nativeAllocAfterMiB={8}; nativeAllocDeltaMiB={9}; nativeReservedAfterMiB={10}; " +
                "monoHeapAfterMiB={11}; monoUsedAfterMiB={12}; monoUsedDeltaMiB={13}",
                DateTime.UtcNow, sequence, SanitizeSweepLogValue(reason), stopwatch.ElapsedMilliseconds,
                managedBeforeBytes / 1048576.0, managedAfterBytes / 1048576.0,
                managedDeltaMiB, ForceManagedGcCollect.Value,
                SweepMemoryReadingPolicy.FormatMiB(memoryAfter.AllocatedBytes),
                SweepMemoryReadingPolicy.FormatDeltaMiB(memoryBefore.AllocatedBytes, memoryAfter.AllocatedBytes),
                SweepMemoryReadingPolicy.FormatMiB(memoryAfter.ReservedBytes),
                SweepMemoryReadingPolicy.FormatMiB(memoryAfter.MonoHeapBytes),
                SweepMemoryReadingPolicy.FormatMiB(memoryAfter.MonoUsedBytes),
                SweepMemoryReadingPolicy.FormatDeltaMiB(memoryBefore.MonoUsedBytes, memoryAfter.MonoUsedBytes)));
            // Only a sweep that reaches this point is counted; the unload-failure path above
            // returns before this and is never counted.
            SessionSummaryController.NoteSweep();
            FinishSweepOperation(sequence, reason);

            // Whether to announce completion depends on both the NotifyOnSweep setting and the
            // trigger reason.
            if (SweepSettingsPolicy.ShouldNotifyOnSweep(NotifyOnSweep.Value, reason))
            {
                AddLocalNotification(SweepCompletedNotice);
                ShowToast(SweepCompletedNotice);
            }
        }

        /// <summary>
        /// Shared by the success and failure paths. It releases the gate and clears the coroutine
        /// handle. Only for the "automatic timer" reason does it also give the schedule this finish
        /// time and the interval setting; realtimeSinceStartup is not affected by time scale.
        /// </summary>
        private void FinishSweepOperation(int sequence, string reason)
        {
            _sweepOperationGate.Complete(sequence);
            _activeSweepOperationCoroutine = null;
            if (string.Equals(reason, "automatic timer", StringComparison.Ordinal))
                _sweepSchedule.MarkAutomaticAttemptFinished(
                    UnityEngine.Time.realtimeSinceStartupAsDouble,
                    SweepIntervalMinutes.Value);
        }

        /// <summary>
        /// Sweep log lines are semicolon-separated key=value pairs, so a semicolon in the trigger
        /// becomes a comma and line breaks become spaces; " menu;x\n" is trimmed and logged as
        /// "menu,x". A null or blank value logs as "unspecified".
        /// </summary>
        private static string SanitizeSweepLogValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "unspecified";
            return value.Trim().Replace(";", ",").Replace("\r", " ").Replace("\n", " ");
        }

        /// <summary>
        /// Reads the local clock and four config entries on every call, so setting changes apply to
        /// the next prefix.
        /// </summary>
        internal static string BuildTimestampPrefix()
        {
            return TimestampFormatter.BuildPrefix(
                DateTime.Now, Use24HourTime.Value,
                TimestampSizePercent.Value, TimestampColor.Value);
        }

        /// <summary>
        /// Does nothing until the plugin and its config entry exist. Once the policy agrees, the
        /// toast is shown and the flag is saved at once, so the hint appears at most once across
        /// sessions. A missing toast setting counts as toasts off.
        /// </summary>
        internal static void ShowOutfitSlotsHintOnce(int extraRowsReady)
        {
            if (Instance == null || OutfitSlotsHintShown == null)
                return;

            bool showNotification =
                OutfitSlotsHintPolicy.ShouldShow(
                    OutfitSlotsHintShown.Value,
                    EnableToastNotifications?.Value ?? false,
                    extraRowsReady);
            if (!showNotification)
                return;

            Instance.ShowToast("Your extra outfit slots are ready: styles 4 to 9 sit below the game's three in the style list. Pick one to make it yours.");
            OutfitSlotsHintShown.Value = true;
            Instance.Config.Save();
        }

        /// <summary>
        /// The toast is shown first; the return value reports only whether the chat notice was
        /// added.
        /// </summary>
        internal static bool AddLocalNotificationWithToast(string text)
        {
            Instance?.ShowToast(text);
            return AddLocalNotification(text);
        }

        /// <summary>
        /// A missing EnableHostAnnouncements entry counts as disabled.
        /// </summary>
        internal void ShowHostAnnouncementToast(string text)
        {
            if (EnableHostAnnouncements?.Value ?? false)
                ShowToastUnchecked(text, true);
        }

        /// <summary>
        /// Returns false when no TextChannelManager exists or when adding throws; only the thrown
        /// case is logged.
        /// </summary>
        internal static bool AddLocalNotification(string text)
        {
            try
            {
                var manager = NetworkSingleton<TextChannelManager>.I;
                if (manager == null)
                    return false;

                manager.AddNotification(text);
                return true;
            }
            catch (Exception error)
            {
                Log?.LogWarning("Could not show local notification: " + error.GetType().Name + ": " + error.Message);
                return false;
            }
        }

        /// <summary>
        /// Prefixes the message with a cyan bold GalsaVia label in rich-text tags; the warning form
        /// below differs only in the yellow label.
        /// </summary>
        internal static string FormatGalsaViaNotice(string message)
        {
            return "<color=#70D6FF><b>GalsaVia</b></color> " + message;
        }

        internal static string FormatGalsaViaWarning(string message)
        {
            return "<color=#FFD45D><b>GalsaVia</b></color> " + message;
        }

        /// <summary>
        /// Blank action becomes "Notice" and blank detail adds nothing, so there is no trailing
        /// space. For example, ("Sweep", " done ") gives the cyan label, a gold bold "Sweep", and
        /// then " done".
        /// </summary>
        internal static string FormatGalsaViaAction(string action, string detail, bool warning = false)
        {
            string labelColor = warning ? "FFD45D" : "70D6FF";
            string safeAction = string.IsNullOrWhiteSpace(action) ? "Notice" : action.Trim();
            string safeDetail = string.IsNullOrWhiteSpace(detail) ? string.Empty : " " + detail.Trim();
            return "<color=#" + labelColor + "><b>GalsaVia</b></color> " +
                   "<color=#FFD700><b>" + safeAction + "</b></color>" + safeDetail;
        }

        /// <summary>
        /// The return value says whether the chat message should go on as normal: true passes it
        /// through (not ready, null, undecodable or not a known command), and false means it was
        /// handled here and goes no further.
        /// </summary>
        internal static bool HandleOutgoingChatCommand(byte[] message)
        {
            if (Instance == null || message == null || Instance._commandRegistry == null)
                return true;

            string text;
            try
            {
                // The bytes are decoded as UTF-16 little-endian (Encoding.Unicode); text in any
                // other encoding will not parse as a command and passes through.
                text = Encoding.Unicode.GetString(message).Trim();
            }
            catch (Exception error)
            {
                Log?.LogWarning("GalsaVia command decode failed: " + error.GetType().Name + ": " + error.Message);
                return true;
            }

            var result = Instance._commandRegistry.TryExecute(text);
            if (!result.Handled)
                return true;

            // Replies go to local chat only; nothing is sent to other players from here.
            foreach (var responseMessage in result.Messages)
                AddLocalNotification(responseMessage);

            // The lowercased command name, or "unknown" if parsing fails, is used both in the log
            // line and to look up the command definition.
            string loggedCommand = Core.GalsaViaCommandRegistry.TryParse(text, out var commandName, out var parsedArguments)
                ? commandName.ToLowerInvariant()
                : "unknown";
            if (result.Messages.Count > 0)
            {
                // When a definition matches, the toast policy gets its Name; otherwise it gets the
                // typed name.
                var commandDefinition = System.Linq.Enumerable.FirstOrDefault(
                    Instance._commandRegistry.Commands,
                    candidate => candidate.Matches(loggedCommand));
                // Arguments are split on single spaces with empty entries dropped, so "add  123"
                // becomes ["add", "123"].
                string[] arguments = (parsedArguments ?? string.Empty)
                    .Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                if (Core.CommandToastPolicy.ShouldToastFirstMessage(
                        commandDefinition?.Name ?? loggedCommand, arguments))
                {
                    // Only the first reply is summarized into a toast, even when there are
                    // several.
                    Instance.ShowToast(Core.ToastPolicy.Summarize(result.Messages[0]));
                }
            }

            // Parsed command/arguments may be identity or moderation data.
            Log?.LogInfo("GalsaVia command handled locally: /" +
                         loggedCommand + " (arguments redacted).");
            return false;
        }

        /// <summary>
        /// Returns an empty list until the registry exists; CanSuggestCommand hides moderation
        /// commands the local player cannot use.
        /// </summary>
        internal static System.Collections.Generic.IReadOnlyList<string> GetCommandSuggestions(string input, int maxResults)
        {
            if (Instance == null || Instance._commandRegistry == null)
                return Array.Empty<string>();

            return Instance._commandRegistry.Suggest(input, maxResults, CanSuggestCommand);
        }

        /// <summary>
        /// Passes the saved base name to DetectCurrentState together with the current status and
        /// spoon settings, and stores the base name it returns. If that differs from the saved one,
        /// the old value goes to the rollback entry and the new one is stored. It also stamps the
        /// migration target version. Config is saved once, and only if something changed.
        /// </summary>
        private void ApplyStyleStateMigration()
        {
            string configuredBase = (StatusBaseName?.Value ?? string.Empty).Trim();
            bool persistedChange = false;
            bool repairedLegacyEncoding = false;
            bool usedPlainFallback = false;
            if (!string.IsNullOrWhiteSpace(configuredBase))
            {
                // Missing config entries fall back to "()" brackets and a spoon count of 5.
                var detectedState = StyleHelperNamePolicy.DetectCurrentState(
                    configuredBase,
                    configuredBase,
                    StatusMessage?.Value ?? string.Empty,
                    GetStatusColor(),
                    StatusBrackets?.Value ?? "()",
                    ShouldApplySpoons,
                    SpoonCount?.Value ?? 5,
                    GetSpoonLabel(),
                    BuildStatusSuffix(),
                    BuildSpoonSuffix());
                string normalizedBase = (detectedState.BaseName ?? string.Empty).Trim();
                if (!string.Equals(normalizedBase, configuredBase, StringComparison.Ordinal))
                {
                    // The backup is written only while it is empty, so later runs never overwrite
                    // the first saved original.
                    if (StatusBaseNameLegacyBackup != null &&
                        string.IsNullOrEmpty(StatusBaseNameLegacyBackup.Value))
                        StatusBaseNameLegacyBackup.Value = configuredBase;
                    StatusBaseName.Value = normalizedBase;
                    repairedLegacyEncoding = true;
                    usedPlainFallback = detectedState.UsedPlainTextFallback;
                    persistedChange = true;
                }
            }

            if (StyleStateMigrationVersion != null &&
                !string.Equals(StyleStateMigrationVersion.Value, StyleStateMigrationTarget, StringComparison.Ordinal))
            {
                StyleStateMigrationVersion.Value = StyleStateMigrationTarget;
                persistedChange = true;
            }

            if (!persistedChange)
                return;

            Config.Save();
            if (repairedLegacyEncoding)
            {
                // Only lengths and the fallback flag are logged, never the name text.
                Log?.LogWarning("Status Helper repaired legacy local style state without exposing its contents. " +
                                "beforeLength=" + configuredBase.Length +
                                ", afterLength=" + (StatusBaseName.Value ?? string.Empty).Length +
                                ", plainTextFallback=" + usedPlainFallback +
                                ". The original remains in the local rollback config entry.");
            }
        }

        internal static bool CanUseLobbySafety(out bool isHost)
        {
            return SteamIdModerationController.CanLocalIssue(out isHost, out _);
        }

        internal static bool ShouldShowLobbySafetyTab(
            out LobbySafetyAccessState state,
            out string reason)
        {
            return SteamIdModerationController.ShouldShowLocalSurface(
                out state,
                out reason);
        }

        /// <summary>
        /// Comparing with true turns a missing plugin or window into false.
        /// </summary>
        internal static bool IsStyleHelperVisible =>
            Instance?._styleHelperWindow?.IsVisible == true;

        /// <summary>
        /// Only the host qualifies; a Helper who passes the lobby-safety check still gets false.
        /// </summary>
        internal static bool CanManageHelpers()
        {
            bool isHost;
            return CanUseLobbySafety(out isHost) && isHost;
        }

        /// <summary>
        /// Trims, strips leading slashes and lowercases before comparing, so "  /LobbyMod " matches
        /// "lobbymod".
        /// </summary>
        internal static bool IsHelperManagementCommandName(string commandName)
        {
            string normalized = (commandName ?? string.Empty).Trim().TrimStart('/').ToLowerInvariant();
            return normalized == "helper"
                || normalized == "lobbyhelper"
                || normalized == "lobbymod"
                || normalized == "modhelper"
                || normalized == "moderationhelper";
        }

        /// <summary>
        /// Accepts every helper-management name plus the listed SID and incident command names,
        /// after the same normalization.
        /// </summary>
        internal static bool IsLobbySafetyCommandName(string commandName)
        {
            string normalized = (commandName ?? string.Empty).Trim().TrimStart('/').ToLowerInvariant();
            return IsHelperManagementCommandName(normalized)
                || normalized == "sidlist"
                || normalized == "sidwho"
                || normalized == "sidlookup"
                || normalized == "sidban"
                || normalized == "sidunban"
                || normalized == "unbansid"
                || normalized == "sidkick"
                || normalized == "sidmute"
                || normalized == "sidunmute"
                || normalized == "sidincident"
                || normalized == "cloneincident";
        }

        /// <summary>
        /// helper is suggested only to the host, and the listed SID commands only to players who
        /// pass the lobby-safety check; any other command, including one not named here, is always
        /// suggested.
        /// </summary>
        private static bool CanSuggestCommand(Core.GalsaViaCommand command)
        {
            if (command == null)
                return false;
            if (command.Matches("helper"))
                return CanManageHelpers();
            if (command.Matches("sidlist") || command.Matches("sidwho") || command.Matches("sidban") ||
                command.Matches("sidunban") || command.Matches("sidincident") ||
                command.Matches("sidkick") || command.Matches("sidmute") || command.Matches("sidunmute"))
                return CanUseLobbySafety(out _);
            return true;
        }

        /// <summary>
        /// Unban targets are shown only to the host and come from the saved ban list, first 12
        /// entries. Other actions get incident IDs. Anyone failing the lobby-safety check gets an
        /// empty list.
        /// </summary>
        internal static System.Collections.Generic.IReadOnlyList<string> GetModerationTargetSuggestions(bool unban)
        {
            if (!CanUseLobbySafety(out bool isHost))
                return Array.Empty<string>();
            if (unban)
            {
                if (!isHost)
                    return Array.Empty<string>();
                return SteamIdModerationController.GetBannedSteamIds()
                    .Take(12).ToArray();
            }

            // Reverse puts the end of the incident snapshot first. The list is capped at 12
            // entries, the same cap as the ban list above.
            var suggestions = System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Take(
                        System.Linq.Enumerable.Reverse(CloneIncidentLedger.Snapshot),
                        12),
                    item => item.Id));
            return suggestions.Length == 0 ? Array.Empty<string>() : suggestions;
        }

        /// <summary>
        /// Identity lookup suggestions are returned only after the lobby-safety check passes.
        /// </summary>
        internal static System.Collections.Generic.IReadOnlyList<string> GetIdentityLookupSuggestions()
        {
            if (!CanUseLobbySafety(out _))
                return Array.Empty<string>();
            return PlayerIdentityEvidenceController.GetLookupSuggestions();
        }

        /// <summary>
        /// Runs the same handler as typing /sidlist with no arguments and posts every reply to
        /// local chat. With more than one reply, the menu gets a short pointer to chat; with one,
        /// it gets that reply; with none, it gets a fallback line.
        /// </summary>
        internal string ShowCloneEvidenceFromQolMenu()
        {
            var result = HandleSidListCommand(
                new Core.GalsaViaCommandContext("/sidlist", "sidlist", string.Empty));
            foreach (string message in result.Messages)
                AddLocalNotification(message);

            string summary = result.Messages.Count > 1
                ? "Clone Shield evidence was sent to local chat."
                : result.Messages.FirstOrDefault() ?? "No Clone Shield evidence is available.";
            return summary;
        }

        /// <summary>
        /// Maps the access state to a summary that is both posted to local chat and returned. The
        /// reason text from the controller is shown for the waiting and default states.
        /// </summary>
        internal string CheckModerationAccessFromQolMenu()
        {
            var state = SteamIdModerationController.GetLocalAccessState(
                out bool isHost,
                out string reason);
            string summary;
            switch (state)
            {
                case LobbySafetyAccessState.Host:
                    summary = "Helper / Safety access: you are the current lobby host.";
                    break;
                case LobbySafetyAccessState.HelperReady:
                    summary = "Helper / Safety access: this host added you as a Helper. " +
                              "The host still rechecks and performs each moderation action.";
                    break;
                case LobbySafetyAccessState.HelperWaitingForHost:
                    summary = "Helper / Safety waiting: " + reason;
                    break;
                default:
                    summary = "Helper / Safety access: " + reason;
                    break;
            }

            AddLocalNotification(summary);
            return summary;
        }

        /// <summary>
        /// Builds the same context as typing the command, for example add with "123" gives "/helper
        /// add 123", command "helper", arguments "add 123", so the handler's own Steam ID checks
        /// apply.
        /// </summary>
        internal string UpdateHelperFromQolMenu(string steamId, bool add)
        {
            string arguments = (add ? "add " : "remove ") + steamId;
            var result = HandleHelperCommand(new Core.GalsaViaCommandContext(
                "/helper " + arguments,
                "helper",
                arguments));
            string summary = result.Messages.FirstOrDefault() ?? "Helpers: no change.";

            AddLocalNotification(summary);
            return summary;
        }

        /// <summary>
        /// Same as typing "/helper reset"; the first reply, or a no-change line, is posted and
        /// returned.
        /// </summary>
        internal string ResetHelpersFromQolMenu()
        {
            var result = HandleHelperCommand(new Core.GalsaViaCommandContext(
                "/helper reset", "helper", "reset"));
            string summary = result.Messages.FirstOrDefault() ?? "Helpers: no change.";
            AddLocalNotification(summary);
            return summary;
        }

        /// <summary>
        /// Each preview/confirm pair differs only by a trailing "confirm" argument, like typing the
        /// command twice in chat; the first reply is returned.
        /// </summary>
        internal string PreviewSidBanFromQolMenu(string steamId)
        {
            var result = HandleSidBanCommand(new Core.GalsaViaCommandContext(
                "/sidban " + steamId, "sidban", steamId));
            foreach (string message in result.Messages)
                AddLocalNotification(message);
            return result.Messages.FirstOrDefault() ?? "SID ban preview was not available.";
        }

        internal string ConfirmSidBanFromQolMenu(string steamId)
        {
            var result = HandleSidBanCommand(new Core.GalsaViaCommandContext(
                "/sidban " + steamId + " confirm", "sidban", steamId + " confirm"));
            foreach (string message in result.Messages)
                AddLocalNotification(message);
            return result.Messages.FirstOrDefault() ?? "SID ban confirmation was not available.";
        }

        /// <summary>
        /// The action is joined into the command, so "kick" with target "123" becomes "/sidkick
        /// 123", command "sidkick", label "SID kick".
        /// </summary>
        internal string PreviewSidLiveActionFromQolMenu(string action, string steamId)
        {
            var result = HandleSidLiveActionCommand(new Core.GalsaViaCommandContext(
                "/sid" + action + " " + steamId, "sid" + action, steamId),
                action, "SID " + action);
            foreach (string message in result.Messages)
                AddLocalNotification(message);
            return result.Messages.FirstOrDefault()
                ?? "SID " + action + " preview was not available.";
        }

        internal string ConfirmSidLiveActionFromQolMenu(string action, string steamId)
        {
            var result = HandleSidLiveActionCommand(new Core.GalsaViaCommandContext(
                "/sid" + action + " " + steamId + " confirm", "sid" + action, steamId + " confirm"),
                action, "SID " + action);
            foreach (string message in result.Messages)
                AddLocalNotification(message);
            return result.Messages.FirstOrDefault()
                ?? "SID " + action + " confirmation was not available.";
        }

        internal string PreviewSidUnbanFromQolMenu(string steamId)
        {
            var result = HandleSidUnbanCommand(new Core.GalsaViaCommandContext(
                "/sidunban " + steamId, "sidunban", steamId));
            foreach (string message in result.Messages)
                AddLocalNotification(message);
            return result.Messages.FirstOrDefault() ?? "SID unban preview was not available.";
        }

        internal string ConfirmSidUnbanFromQolMenu(string steamId)
        {
            var result = HandleSidUnbanCommand(new Core.GalsaViaCommandContext(
                "/sidunban " + steamId + " confirm", "sidunban", steamId + " confirm"));
            foreach (string message in result.Messages)
                AddLocalNotification(message);
            return result.Messages.FirstOrDefault() ?? "SID unban confirmation was not available.";
        }

        /// <summary>
        /// With no pending action this reports not ready with 0. Otherwise the policy compares the
        /// requested action and target with the pending one, the current lobby code (empty when
        /// there is no MultiplayerManager) with the stored one, and the current Unix time with the
        /// expiry.
        /// </summary>
        internal ModerationConfirmationReadiness GetModerationConfirmationReadiness(string action, string target)
        {
            var pending = _pendingModerationAction;
            if (pending == null)
                return new ModerationConfirmationReadiness(false, 0);
            return ModerationProtocolPolicy.EvaluateConfirmation(
                action,
                target,
                MonoSingleton<MultiplayerManager>.I?.LobbyCode ?? string.Empty,
                DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                pending.Action,
                pending.TargetSteamId,
                pending.IncidentId,
                pending.LobbyCode,
                pending.ExpiresUnixSeconds);
        }

        /// <summary>
        /// The ID must resolve exactly to a live identity record; the resolved SteamId is copied,
        /// not the string passed in.
        /// </summary>
        internal string CopySteamIdFromQolMenu(string steamId)
        {
            if (!CanUseLobbySafety(out _))
                return SteamIdModerationController.LobbySafetyDeniedMessage;
            if (!PlayerIdentityEvidenceController.TryResolveExact(
                    steamId,
                    out PlayerIdentityEvidence evidence,
                    out string reason))
            {
                return "Steam ID copy failed safely: " + reason + ". Re-select a verified active row.";
            }

            GUIUtility.systemCopyBuffer = evidence.SteamId;
            return "Copied exact SteamID64 " + evidence.SteamId + ".";
        }

        /// <summary>
        /// Host only. All three checks must pass: the string is a SteamID64, the ban records
        /// loaded, and an exact ordinal match exists among them. A blank reason is replaced with a
        /// generic one.
        /// </summary>
        internal string CopySavedBanSteamIdFromQolMenu(string steamId)
        {
            if (!CanManageHelpers())
                return "Only the verified current host can copy saved native-ban identities.";

            bool loaded = SteamIdModerationController.TryGetNativeBanRecords(
                out var visibleRecords,
                out string reason);
            if (!ModerationProtocolPolicy.IsSteamId64(steamId) || !loaded ||
                !visibleRecords.Any(record => string.Equals(
                    record.SteamId, steamId, StringComparison.Ordinal)))
            {
                reason = string.IsNullOrWhiteSpace(reason)
                    ? "that exact native-ban row is no longer available"
                    : reason;
                return "Saved SteamID64 copy failed safely: " + reason + ". Refresh the list.";
            }

            GUIUtility.systemCopyBuffer = steamId;
            return "Copied saved native-ban SteamID64 " + steamId + ".";
        }

        /// <summary>
        /// The message shows a 1-based row number, so RosterIndex 0 appears as #1, and only the ID
        /// suffix from the evidence controller.
        /// </summary>
        internal string CopyIdentityEvidenceFromQolMenu(string steamId)
        {
            if (!CanUseLobbySafety(out _))
                return SteamIdModerationController.LobbySafetyDeniedMessage;
            if (!PlayerIdentityEvidenceController.TryResolveExact(
                    steamId,
                    out PlayerIdentityEvidence evidence,
                    out string reason))
            {
                return "Identity evidence copy failed safely: " + reason + ". Re-select a verified active row.";
            }

            GUIUtility.systemCopyBuffer = PlayerIdentityEvidenceController
                .BuildCopyableEvidence(evidence);
            return "Copied the verified live identity record for row #" +
                   (evidence.RosterIndex + 1) + " and Steam …" +
                   PlayerIdentityEvidenceController.Suffix(evidence.SteamId) + ".";
        }

        /// <summary>
        /// Needs an exact live record, an initialized Steam API and a non-zero numeric ID; the
        /// "steamid" overlay dialog then opens that user's profile.
        /// </summary>
        internal string OpenSteamProfileFromQolMenu(string steamId)
        {
            if (!CanUseLobbySafety(out _))
                return SteamIdModerationController.LobbySafetyDeniedMessage;
            if (!PlayerIdentityEvidenceController.TryResolveExact(
                    steamId,
                    out PlayerIdentityEvidence evidence,
                    out string reason) || !SteamManager.Initialized ||
                !ulong.TryParse(evidence.SteamId, out ulong numericSteamId) || numericSteamId == 0)
            {
                return "Steam profile could not open safely: " + reason + ". Re-select a verified active row.";
            }

            SteamFriends.ActivateGameOverlayToUser("steamid", new CSteamID(numericSteamId));
            return "Opened the selected Steam profile for verification.";
        }
    }
}
