/*
 * Startup wiring, per-frame polling and the on-screen IMGUI overlays for the plugin. Awake binds
 * and migrates config, inspects the game, applies Harmony patches one patch type at a time, and
 * then starts the controllers and loops. Update stops early during shutdown. Otherwise it either
 * runs a pending hotkey rebind capture or dispatches hotkeys, then polls the moderation and
 * session controllers, publishing moderation capability at most every 5 seconds. OnGUI draws
 * toasts, then the welcome overlay, then the guide overlay. These share the _toasts list, the
 * visibility flags and lazily built GUIStyles. ShowToast and ShowToastUnchecked fill the list;
 * DrawToasts expires and draws it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GalsaVia.QoLTweaks.Core;
using HarmonyLib;
using PurrNet;
using PurrNet.Steam;
using UnityEngine;

namespace GalsaVia.QoLTweaks
{
    public sealed partial class Plugin
    {
        /// <summary>
        /// True when any of the three locked multipliers differs from 1 by more than 0.001. For
        /// example, a speed of 1.0005 counts as untouched and 1.002 turns tuning on.
        /// </summary>
        internal static bool ShouldApplySelfMovementTuning => Math.Abs(LockedSelfSpeedMultiplier - 1f) > 0.001f || Math.Abs(LockedSelfJumpMultiplier - 1f) > 0.001f || Math.Abs(LockedSelfGravityMultiplier - 1f) > 0.001f;
        /// <summary>
        /// Each flag below returns false while its config entry is null, so reading a flag before
        /// BindConfig has run gives false instead of throwing.
        /// </summary>
        internal static bool ShouldApplySpoons => EnableSpoons != null && EnableSpoons.Value;
        internal static bool ShouldApplyFocusAnywhere => EnableFocusAnywhere != null && EnableFocusAnywhere.Value;
        internal static bool ShouldApplyEnhancedPlayerPanel => EnableEnhancedPlayerPanel != null && EnableEnhancedPlayerPanel.Value;
        internal static bool ShouldApplyCloneShield => EnableCloneShield != null && EnableCloneShield.Value;
        /// <summary>
        /// Also needs PlayerRenderSaverPolicy.Retired to be false, so the config value alone cannot
        /// turn this on.
        /// </summary>
        internal static bool ShouldApplyPlayerRenderSaver => GalsaVia.QoLTweaks.Core.PlayerRenderSaverPolicy.Retired == false && EnablePlayerRenderSaver != null && EnablePlayerRenderSaver.Value;
        /// <summary>
        /// Also false whenever IsPluginLoaded reports the named plugin id, so this feature steps
        /// aside when that plugin is present.
        /// </summary>
        internal static bool ShouldApplyChatCopy => EnableChatCopy != null && EnableChatCopy.Value && !IsPluginLoaded("com.modauthor.ontogether.copychat");
        internal static bool ShouldApplyChatUrlLinks => EnableChatUrlLinks != null && EnableChatUrlLinks.Value;
        internal static bool ShouldApplyMiniMapPlayerLabels => EnableMiniMapPlayerLabels != null && EnableMiniMapPlayerLabels.Value;
        internal static bool ShouldApplyMiniMapFriendColors => EnableMiniMapFriendColors != null && EnableMiniMapFriendColors.Value;
        /// <summary>
        /// Uses reflection to check whether the game's scene manager has a sweep timer, a
        /// sweep-duration setting, and a call to Resources.UnloadUnusedAssets inside its Update.
        /// The last argument to ResolveOwnership is true on every early exit and in the catch. It
        /// is false only after the Update body has been scanned to the end or to a match.
        /// </summary>
        private static NativeAssetSweepOwnershipState DetectNativeAssetSweepOwnership()
        {
            bool hasTimer = false;
            bool hasDuration = false;
            bool hasNativeSweep = false;
            try
            {
                // Falls back to the second type name only when the first one cannot be resolved.
                Type sceneType = AccessTools.TypeByName("MainSceneManager") ?? AccessTools.TypeByName("AssetLoadingManager");
                Type settingsType = AccessTools.TypeByName("SettingsData");
                if (sceneType == null || settingsType == null)
                    return NativeAssetSweepPolicy.ResolveOwnership(hasTimer, hasDuration, hasNativeSweep, true);
                hasTimer = AccessTools.Field(sceneType, "_sweepTimer") != null;
                hasDuration = AccessTools.Field(settingsType, "SweepDuration") != null;
                // Looks up the parameterless Update only; an overload that takes arguments is not
                // inspected.
                MethodInfo update = AccessTools.Method(sceneType, "Update", Type.EmptyTypes, null);
                if (update == null)
                    return NativeAssetSweepPolicy.ResolveOwnership(hasTimer, hasDuration, hasNativeSweep, true);
                // GetOriginalInstructions returns the method's unpatched IL, so patches applied
                // later in Awake do not affect this scan.
                foreach (CodeInstruction instruction in PatchProcessor.GetOriginalInstructions(update))
                {
                    // Only instructions whose operand is a MethodInfo, meaning calls, are
                    // relevant; field loads, constants and the rest are skipped.
                    if (!(instruction.operand is MethodInfo method))
                        continue;
                    // Matches by full type name and method name with ordinal comparison, and needs
                    // zero parameters. The first match ends the scan.
                    if (string.Equals(method.DeclaringType?.FullName, "UnityEngine.Resources", StringComparison.Ordinal)
                        && string.Equals(method.Name, "UnloadUnusedAssets", StringComparison.Ordinal)
                        && method.GetParameters().Length == 0)
                    {
                        hasNativeSweep = true;
                        break;
                    }
                }
                return NativeAssetSweepPolicy.ResolveOwnership(hasTimer, hasDuration, hasNativeSweep, false);
            }
            catch
            {
                // Whatever flags were set before the exception are kept and passed through,
                // together with the incomplete marker.
                return NativeAssetSweepPolicy.ResolveOwnership(hasTimer, hasDuration, hasNativeSweep, true);
            }
        }
    
        /// <summary>
        /// The third argument is fixed at false. Active needs an instance, that instance enabled, a
        /// live controller object and the config value, which is treated as false when the entry is
        /// null.
        /// </summary>
        public static bool IsPerformanceOverlayActive => PerformanceOverlayOwnershipPolicy.IsActive(Instance != null, Instance != null && Instance.enabled, false, Instance?._performanceOverlayControllerObject != null, EnablePerformanceOverlay?.Value ?? false);
    

        /// <summary>
        /// Order matters here. Log is assigned before anything that logs. Config binding and
        /// migrations finish before the compatibility scan. Harmony patches go on only after the
        /// compatibility refresh. Controllers and loops start last, so they see the final config
        /// and patch state.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // Forwards every log event from this plugin's logger to the session summary; the
            // handler is not removed in this file.
            Log.LogEvent += SessionSummaryController.OnLogEvent;
            // Recorded before BindConfig runs, so it reflects whether the config file existed
            // before this session touched it.
            _configFileExistedAtStartup = System.IO.File.Exists(Config.ConfigFilePath);
            BindConfig();
            ApplyOneTimeConfigMigration();
            InitializeModSuiteFolder();
            ApplyStyleStateMigration();
            SyncNotificationTimestampsWithChatTimestamps("startup config normalization");
            RegisterGalsaViaCommands();
            RefreshCompatibility("initial BepInEx loaded-plugin scan");
            WorkRelaxRuntimeController.TryInitialize();
            // Only one message is logged here and neither branch changes behaviour. When neither
            // flag is set, nothing is logged.
            if (NativeAssetSweepOwnershipVerified)
                Log.LogInfo("The native game cleanup timer is present and remains untouched. GalsaVia Automatic Cleanup is a separate user-controlled loop; explicit manual cleanup remains available when compatibility allows it.");
            else if (NativeAssetSweepDetected)
                Log.LogWarning("Native asset-cleanup inspection is incomplete. GalsaVia will not alter native behavior; its separate automatic loop remains user-controlled and explicit manual cleanup remains available when compatibility allows it.");
            ApplyHarmonyPatchesFailOpen();
            StartRescueReceiverCapabilityPublisher();
            RestartSweepLoop();
            RestartHostHealthLoop();
            StartCommunityBanListMaintenance();
            StartMentionPingController();
            StartCommandTypeaheadController();
            StartChatReadabilityController();
            StartSessionAuditController();
            StartSessionRunMarkerController();
            StartCloneShieldController();
            StartPlayerRenderSaverController();
            StartPerformanceOverlayController();
            StartStyleHelperWindow();
            // The handle is kept in a field rather than discarded.
            _compatibilityRefreshCoroutine = StartCoroutine(RefreshCompatibilityAfterLoadSettles());
            StartWelcomeMessageLoop();
            Log.LogInfo($"{PluginName} {PluginVersion} loaded. Build={PluginBuildIdentity}, NativeAssetSweep={NativeAssetSweepDetected}, AutoSweep={AutoSweepAllowed}, ChatTweaksAllowed={ChatTweaksAllowed}.");
        }

        /// <summary>
        /// Times the folder initializer and logs its summary. It then picks at most one notice: the
        /// tidied notice if old files were moved, otherwise the retry notice if the layout is not
        /// ready. Nothing is shown when the layout is ready and nothing moved. Any exception is
        /// logged as a warning and startup continues.
        /// </summary>
        private void InitializeModSuiteFolder()
        {
            try
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // Warnings raised inside the initializer are passed straight to this plugin's log.
                var result = ModSuitePaths.InitializeAtStartup(
                    message => Log.LogWarning(message));
                Log.LogInfo($"[GalsaViaFiles] {result.Summary}; folder=BepInEx/GalsaViaQoLModSuite"
                    + (result.LayoutReady ? string.Empty : " (old places in use this session)")
                    + $"; ms={sw.ElapsedMilliseconds}.");
                string notice = result.MovedOldFiles
                    ? FolderTidiedNotice
                    : result.LayoutReady ? null : FolderTidyRetryNotice;
                if (notice != null)
                    StartCoroutine(ShowToastAfterLoad(notice));
            }
            catch (Exception ex)
            {
                Log.LogWarning($"[GalsaViaFiles] folder check skipped safely: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Waits 20 seconds of real time, unaffected by Time.timeScale, before showing the toast.
        /// ShowToast still checks the toast setting at that point, so turning toasts off meanwhile
        /// suppresses it.
        /// </summary>
        private System.Collections.IEnumerator ShowToastAfterLoad(string notice)
        {
            yield return new UnityEngine.WaitForSecondsRealtime(20f);
            ShowToast(notice);
        }

        /// <summary>
        /// Walks every type in this assembly. A type counts as a patch type if the type itself, or
        /// any of its methods, carries HarmonyPatch; inherited attributes count, and
        /// AccessTools.all includes non-public and static methods. Each qualifying type is patched
        /// on its own.
        /// </summary>
        private void ApplyHarmonyPatchesFailOpen()
        {
            foreach (Type patchType in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                bool hasPatchAttribute = patchType.GetCustomAttributes(typeof(HarmonyPatch), true).Length > 0;
                if (!hasPatchAttribute)
                {
                    foreach (MethodInfo method in patchType.GetMethods(AccessTools.all))
                    {
                        if (method.GetCustomAttributes(typeof(HarmonyPatch), true).Length <= 0)
                            continue;
                        hasPatchAttribute = true;
                        break;
                    }
                }
                if (hasPatchAttribute)
                    ApplyHarmonyPatchTypeFailOpen(patchType);
            }
        }

        /// <summary>
        /// Patching each type inside its own try means a failing type is logged and skipped, while
        /// the types before and after it still get patched.
        /// </summary>
        private void ApplyHarmonyPatchTypeFailOpen(Type patchType)
        {
            try
            {
                PatchClassProcessor processor = _harmony.CreateClassProcessor(patchType);
                processor.Patch();
            }
            catch (Exception ex)
            {
                Log.LogError($"Harmony patch type '{patchType.FullName}' skipped after compatibility failure: {ex.GetType().Name}: {ex.Message}. Continuing with compatible controllers; Home, Insert, sweep, and menu startup remain available.");
            }
        }
    

        private void Update()
        {
            // Once a network escape hatch has requested teardown, do not poll live Steam,
            // lobby moderation, cloning, chat, or overlay controls while waiting to quit.
            if (PluginShutdownController.IsShuttingDown)
                return;
            // Live Steam state is captured first, so every check later in this frame reads the
            // same snapshot.
            SteamRuntimeFacade.CaptureLive();
            bool textInputFocused = IsAnyTextInputFocused();
            // While a rebind is pending, the normal hotkeys below are not dispatched at all that
            // frame.
            if (_pendingRebindEntry != null)
            {
                float now = Time.unscaledTime;
                // Capture only counts while the user is not typing somewhere; a game chat/name field
                // would otherwise swallow the waiting key.
                _pendingRebindActiveSince = HotkeyInputGatePolicy.AdvanceCaptureClock(_pendingRebindActiveSince, textInputFocused, now);
                if (HotkeyInputGatePolicy.IsRebindCaptureExpired(_pendingRebindActiveSince, _pendingRebindRequestedAt, now))
                {
                    // The label is copied before ClearPendingRebind, so the messages still have it
                    // afterwards.
                    string timedOutLabel = _pendingRebindLabel;
                    ClearPendingRebind();
                    AddLocalNotification($"Rebind timed out for {timedOutLabel}; nothing changed. Try again from the Hotkeys menu or /rebind.");
                    ShowToast($"Rebind timed out for {timedOutLabel}.");
                    Log?.LogInfo($"Hotkey rebind timed out for {timedOutLabel}.");
                }
                else if (HotkeyInputGatePolicy.ShouldEvaluateRebindCapture(textInputFocused))
                {
                    if (Input.GetKeyDown(KeyCode.Escape))
                    {
                        string cancelledLabel = _pendingRebindLabel;
                        ClearPendingRebind();
                        AddLocalNotification($"Rebind cancelled for {cancelledLabel}.");
                        ShowToast($"Rebind cancelled for {cancelledLabel}.");
                        Log?.LogInfo($"Hotkey rebind cancelled for {cancelledLabel}.");
                    }
                    else if (Input.anyKeyDown && Time.frameCount > _pendingRebindStartFrame)
                    {
                        // Scans the capturable keys in order. The first key that is down, other
                        // than Escape, is decided, and the loop breaks whether that key is
                        // accepted or rejected. This handles one key per frame.
                        foreach (KeyCode kc in CapturableKeyCodes)
                        {
                            if (kc == KeyCode.Escape) continue; // Esc is the cancel key
                            if (!Input.GetKeyDown(kc)) continue;
                            string candidate = kc.ToString();
                            string reason;
                            // The candidate is checked against the names of the other hotkeys; on
                            // failure, reason holds the text shown to the user.
                            if (!HotkeyRebindPolicy.TryValidateCandidate(candidate, GetOtherHotkeyNames(_pendingRebindTarget), out reason))
                            {
                                // A rejection is announced only when the key differs from the last
                                // one announced, so holding or repeating the same bad key does not
                                // spam toasts. The log line still fires every time.
                                if (HotkeyInputGatePolicy.ShouldAnnounceRejection(candidate, _lastAnnouncedRebindRejection))
                                {
                                    _lastAnnouncedRebindRejection = candidate;
                                    AddLocalNotification("Rebind: " + reason);
                                    ShowToast("Rebind: " + reason);
                                }
                                Log?.LogInfo($"Hotkey rebind rejected for {_pendingRebindLabel}: {reason}");
                                break;
                            }
                            // Config.Save runs right after the assignment, so the new binding is
                            // persisted immediately rather than at shutdown.
                            _pendingRebindEntry.Value = kc;
                            Config.Save();
                            AddLocalNotification($"{_pendingRebindLabel} is now bound to {kc}.");
                            ShowToast($"{_pendingRebindLabel} is now bound to {kc}.");
                            Log?.LogInfo($"Hotkey {_pendingRebindLabel} rebound to {kc} via in-game capture.");
                            ClearPendingRebind();
                            break;
                        }
                    }
                }
            }
            else if (HotkeyInputGatePolicy.ShouldDispatchHotkeys(textInputFocused))
            {
            if (Input.GetKeyDown(QolMenuKey.Value))
                ToggleQolMenuFromHotkey();
            if (Input.GetKeyDown(StyleMenuKey.Value))
                ToggleStyleUiFromHotkey();
            if (Input.GetKeyDown(NoclipFlyKey.Value))
                ToggleNoclipFlyFromHotkey();
            if (Input.GetKeyDown(ManualSweepKey.Value))
                RunSweep("manual hotkey", true);
            }
            // Everything from here runs every frame, whether a rebind is pending or a text field
            // has focus.
            LobbyAnnouncementController.Poll(Time.unscaledTime);
            if (PlayerIdentityEvidenceController.ConsumeSteamIdMismatchAlert())
                AddLocalNotificationWithToast(SteamIdMismatchAlertText);
            if (Time.unscaledTime >= _nextModerationCapabilityPublishAt)
            {
                // Throttles this block to once every 5 seconds of unscaled time.
                _nextModerationCapabilityPublishAt = Time.unscaledTime + 5f;
                SteamIdModerationController.PublishHostCapability();
                SteamIdModerationController.RefreshLobbyDataIfNotMember();
                bool hasLobbySafetyAccess = CanUseLobbySafety(out _);
                bool lobbySafetyAccessChanged = _hadLobbySafetyAccess != hasLobbySafetyAccess;
                // Only losing access clears the pending moderation action; gaining access leaves
                // it alone.
                if (_hadLobbySafetyAccess && !hasLobbySafetyAccess)
                    _pendingModerationAction = null;
                _hadLobbySafetyAccess = hasLobbySafetyAccess;
                // A change in either direction invalidates the roster cache and refreshes role
                // highlights. The toast appears only on gaining access while the local state is
                // HelperReady.
                if (lobbySafetyAccessChanged)
                {
                    PlayerIdentityEvidenceController.InvalidateRosterCache();
                    GalsaVia.QoLTweaks.Patches.PlayerIdentityRoleHighlightController.RefreshAll();
                    if (hasLobbySafetyAccess && SteamIdModerationController.GetLocalAccessState(out _, out _) == LobbySafetyAccessState.HelperReady)
                        ShowToast("Helper tools are on for you in this lobby.");
                }
            }
            SteamIdModerationController.PollHostMemberDataRequests();
            SteamIdModerationController.TickPendingKicks();
            CloneIncidentActionController.PollHostMemberDataRequests();
            ChalkboardPersistenceController.PollHostMemberDataRequests();
            IdentityResyncController.Tick();
            // UTC ticks are passed every frame, and each controller decides for itself whether its
            // work is due.
            WorkRelaxRuntimeController.TryInitializeIfDue(DateTime.UtcNow.Ticks);
            WorkRelaxRuntimeController.FlushIfDue(DateTime.UtcNow.Ticks);
            SessionSummaryController.Tick(DateTime.UtcNow.Ticks);
        }

        private void ToggleQolMenuFromHotkey()
        {
            ToggleQolMenuWindow($"{QolMenuKey.Value} key");
        }

        /// <summary>
        /// The window is started lazily on first use. If it still does not exist, a warning is
        /// logged and nothing is toggled.
        /// </summary>
        private void ToggleQolMenuWindow(string via)
        {
            if (_qolMenuWindow == null)
                StartQolMenuWindow();
            if (_qolMenuWindow == null)
            {
                Log?.LogWarning($"QoL menu requested via {via}, but the QoL menu window could not start.");
                return;
            }
            _qolMenuWindow.ToggleVisible();
            Log?.LogInfo($"QoL menu toggled via {via}.");
        }

        private void ToggleStyleUiFromHotkey()
        {
            string result = ToggleStyleUiFromQolMenu();
            ShowToast(result);
            Log?.LogInfo($"Style Helper toggled via {StyleMenuKey.Value} key. {result}");
        }

        private void ToggleNoclipFlyFromHotkey()
        {
            string result = ToggleNoclipFlyFromQolMenu();
            AddLocalNotification(result);
            ShowToast(result);
            Log?.LogInfo($"Self noclip/fly toggled via {NoclipFlyKey.Value} key. {result}");
        }

        internal void ToggleQolMenuFromOverlayButton()
        {
            ToggleQolMenuWindow("the overlay's QoL Menu button");
        }

        internal void ToggleStyleUiFromOverlayButton()
        {
            string result = ToggleStyleUiFromQolMenu();
            ShowToast(result);
            Log?.LogInfo("Style Helper toggled via the overlay's Style Helper button. " + result);
        }
        /// <summary>
        /// Drops the toast when the text is blank, the toast setting is unbound, or the setting is
        /// off.
        /// </summary>
        internal void ShowToast(string text)
        {
            if (string.IsNullOrWhiteSpace(text) || EnableToastNotifications == null || !EnableToastNotifications.Value)
                return;
            ShowToastUnchecked(text, false);
        }

        /// <summary>
        /// Skips the toast-setting check, so pinned and internal toasts get through. A text that
        /// matches a still-visible toast is ignored. After adding, entries chosen by IndexToEvict
        /// are removed until the count is back to MaxVisible.
        /// </summary>
        private void ShowToastUnchecked(string text, bool pinned)
        {
            if (string.IsNullOrWhiteSpace(text))
                return;
            if (ToastPolicy.IsDuplicateOfVisible(text, _toasts, Time.unscaledTime, LockedToastHoldSeconds))
                return;
            _toasts.Add(new ToastEntry(text, Time.unscaledTime, pinned));
            while (_toasts.Count > ToastPolicy.MaxVisible)
                _toasts.RemoveAt(ToastPolicy.IndexToEvict(_toasts));
        }
        private void OnGUI()
        {
            if (PluginShutdownController.IsShuttingDown)
                return;
            // A lower depth draws on top, so these overlays render in front of the game's own
            // IMGUI.
            GUI.depth = -200; // in front of native game UI
            DrawToasts();
            DrawWelcomeOverlay();
            DrawGuideOverlay();
        }

        private void DrawToasts()
        {
            if (_toasts.Count == 0)
                return;
            float now = Time.unscaledTime;
            // Iterates backwards so that RemoveAt does not shift entries that are still to be
            // checked.
            for (int i = _toasts.Count - 1; i >= 0; i--)
            {
                if (ToastPolicy.IsExpired(now - _toasts[i].ShownAt, LockedToastHoldSeconds))
                    _toasts.RemoveAt(i);
            }
            if (_toasts.Count == 0)
                return;

            float scale = ToastScale;
            int fontSize = Mathf.RoundToInt(14f * scale);
            // The style is rebuilt only when the scaled font size changes. For example, scale 1.5
            // gives font 21 and padding 15, 15, 12, 12.
            if (_toastStyle == null || _toastStyle.fontSize != fontSize)
            {
                _toastStyle = new GUIStyle(GUI.skin.box)
                {
                    alignment = TextAnchor.MiddleCenter,
                    wordWrap = true,
                    fontSize = fontSize,
                    padding = new RectOffset(Mathf.RoundToInt(10f * scale), Mathf.RoundToInt(10f * scale),
                        Mathf.RoundToInt(8f * scale), Mathf.RoundToInt(8f * scale)),
                    normal = { textColor = Color.white }
                };
            }

            // Sums each toast's height, taken as the larger of the scaled minimum and the wrapped
            // text height, plus spacing. DrawToastWindowContents uses the same formula, so the
            // window fits the stack exactly.
            float totalHeight = 0f;
            for (int i = 0; i < _toasts.Count; i++)
                totalHeight += Mathf.Max(ToastMinHeight * ToastScale,
                    _toastStyle.CalcHeight(new GUIContent(_toasts[i].Text), ToastWidth)) + ToastSpacing;

            // Centered horizontally, 24 pixels below the top edge.
            Rect area = new Rect((Screen.width - ToastWidth) / 2f, 24f, ToastWidth, totalHeight);
            // The window delegate is cached in a field so no new delegate is allocated each GUI
            // pass. GUIStyle.none gives the window no frame of its own.
            GUI.Window(ToastWindowId, area, _toastWindowFunction ?? (_toastWindowFunction = DrawToastWindowContents), GUIContent.none, GUIStyle.none);
            GUI.BringWindowToFront(ToastWindowId);
        }

        private void DrawToastWindowContents(int windowId)
        {
            float now = Time.unscaledTime;
            float y = 0f;
            Color originalColor = GUI.color;
            for (int i = 0; i < _toasts.Count; i++)
            {
                // Alpha comes from each toast's age. GUI.color is restored after the loop so later
                // GUI drawing is not faded.
                float alpha = ToastPolicy.ComputeAlpha(now - _toasts[i].ShownAt, LockedToastHoldSeconds);
                float height = Mathf.Max(ToastMinHeight * ToastScale,
                    _toastStyle.CalcHeight(new GUIContent(_toasts[i].Text), ToastWidth));
                GUI.color = new Color(1f, 1f, 1f, alpha);
                GUI.Box(new Rect(0f, y, ToastWidth, height), _toasts[i].Text, _toastStyle);
                y += height + ToastSpacing;
            }
            GUI.color = originalColor;
        }
    
        private void DrawWelcomeOverlay()
        {
            if (!_welcomeOverlayVisible)
            {
                return;
            }
            // Escape is consumed with Use so other GUI code does not also react to it. It only
            // closes the overlay and does not change the setting.
            if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
            {
                Event.current.Use();
                DismissWelcomeOverlay();
                return;
            }
            // The three styles are built once. DrawGuideOverlay builds the same set if it happens
            // to draw first.
            if (_welcomeOverlayBoxStyle == null)
            {
                _welcomeOverlayBoxStyle = new GUIStyle(GUI.skin.box)
                {
                    padding = new RectOffset(16, 16, 16, 16)
                };
                _welcomeOverlayBoxStyle.onNormal.background = _welcomeOverlayBoxStyle.normal.background;
                _welcomeOverlayBodyStyle = new GUIStyle(GUI.skin.label)
                {
                    wordWrap = true,
                    fontSize = 14,
                    alignment = TextAnchor.UpperLeft,
                    normal = { textColor = Color.white }
                };
                _welcomeOverlayTitleStyle = new GUIStyle(_welcomeOverlayBodyStyle)
                {
                    fontSize = 18,
                    fontStyle = FontStyle.Bold
                };
            }
            // Build the body per frame so a changed hotkey is reflected the next time the window is drawn.
            _welcomeOverlayBody = WelcomeOverlayPolicy.BuildBody(PluginVersion, QolMenuKey.Value.ToString(), StyleMenuKey.Value.ToString(), NoclipFlyKey.Value.ToString(), ManualSweepKey.Value.ToString());
            // 440 is the window width and 32 is the box's left plus right padding (16 each),
            // leaving 408 pixels for body wrapping.
            _welcomeOverlayBodyHeight = _welcomeOverlayBodyStyle.CalcHeight(new GUIContent(_welcomeOverlayBody), 440f - 32f);
            // The height is assembled from padding, title, body, buttons and margins. It must stay
            // in step with the layout in DrawWelcomeOverlayWindowContents, or the buttons get
            // clipped or leave a gap.
            float windowHeight = WelcomeOverlayPolicy.WindowHeight(
                _welcomeOverlayBoxStyle.padding.vertical, WelcomeOverlayTitleHeight, _welcomeOverlayBodyHeight,
                WelcomeOverlayButtonCount, WelcomeOverlayButtonHeight,
                _welcomeOverlayBodyStyle.margin.vertical, GUI.skin.button.margin.vertical);
            Rect windowRect = new Rect((Screen.width - 440f) / 2f, (Screen.height - windowHeight) / 2f, 440f, windowHeight);
            GalsaViaWindowHoverScope.RegisterWindow(WelcomeOverlayWindowId, windowRect, 30);
            GUI.Window(WelcomeOverlayWindowId, windowRect, _welcomeOverlayWindowFunction ?? (_welcomeOverlayWindowFunction = DrawWelcomeOverlayWindowContents), string.Empty, _welcomeOverlayBoxStyle);
            GUI.BringWindowToFront(WelcomeOverlayWindowId);
        }

        /// <summary>
        /// The title and body heights used here are the same values passed to WindowHeight, which
        /// keeps the computed window size accurate.
        /// </summary>
        private void DrawWelcomeOverlayWindowContents(int windowId)
        {
            GUILayout.BeginVertical();
            GUILayout.Label("Welcome to GalsaVia QoL", _welcomeOverlayTitleStyle, GUILayout.Height(WelcomeOverlayTitleHeight));
            GUILayout.Space(6f);
            GUILayout.Label(_welcomeOverlayBody, _welcomeOverlayBodyStyle, GUILayout.Height(_welcomeOverlayBodyHeight));
            GUILayout.Space(10f);
            // The welcome overlay is dismissed before the guide opens, so only the guide stays
            // visible.
            if (GUILayout.Button("Open the full guide", GUILayout.Height(WelcomeOverlayButtonHeight)))
            {
                DismissWelcomeOverlay();
                ShowGuideOverlayNow();
            }
            GUILayout.Space(6f);
            if (GUILayout.Button("Read the full README on Thunderstore", GUILayout.Height(WelcomeOverlayButtonHeight)))
            {
                Application.OpenURL("https://thunderstore.io/c/on-together/p/ExampleAuthor/QoL_Tweaks_Beta/");
            }
            GUILayout.Space(6f);
            if (GUILayout.Button("Got it", GUILayout.Height(WelcomeOverlayButtonHeight)))
            {
                DismissWelcomeOverlay();
            }
            GUILayout.Space(6f);
            if (GUILayout.Button("Don't show this again", GUILayout.Height(WelcomeOverlayButtonHeight)))
            {
                TurnOffWelcomeOverlay();
            }
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Closes the overlay, stores the setting as off and saves it when the entry is bound, then
        /// tells the user how to turn it back on.
        /// </summary>
        internal void TurnOffWelcomeOverlay()
        {
            DismissWelcomeOverlay();
            if (EnableWelcomeOverlay != null)
            {
                EnableWelcomeOverlay.Value = false;
                Config.Save();
            }
            AddLocalNotificationWithToast("Welcome Overlay off. Turn it back on in Toggles, or type /welcome any time.");
        }

        internal void DismissWelcomeOverlay()
        {
            _welcomeOverlayVisible = false;
        }

        internal string ShowWelcomeOverlayNow()
        {
            _welcomeOverlayVisible = true;
            return "Welcome overlay opened.";
        }

        /// <summary>
        /// Scroll is reset so the guide always opens at the top.
        /// </summary>
        internal string ShowGuideOverlayNow()
        {
            _guideOverlayVisible = true;
            _guideOverlayScroll = Vector2.zero;
            return "GalsaVia guide opened. Close it with Esc or the Close button.";
        }

        private void DrawGuideOverlay()
        {
            if (!_guideOverlayVisible)
            {
                return;
            }
            if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
            {
                Event.current.Use();
                _guideOverlayVisible = false;
                return;
            }
            if (_welcomeOverlayBoxStyle == null)
            {
                _welcomeOverlayBoxStyle = new GUIStyle(GUI.skin.box)
                {
                    padding = new RectOffset(16, 16, 16, 16)
                };
                _welcomeOverlayBoxStyle.onNormal.background = _welcomeOverlayBoxStyle.normal.background;
                _welcomeOverlayBodyStyle = new GUIStyle(GUI.skin.label)
                {
                    wordWrap = true,
                    fontSize = 14,
                    alignment = TextAnchor.UpperLeft,
                    normal = { textColor = Color.white }
                };
                _welcomeOverlayTitleStyle = new GUIStyle(_welcomeOverlayBodyStyle)
                {
                    fontSize = 18,
                    fontStyle = FontStyle.Bold
                };
            }
            if (_guideOverlayHeadingStyle == null)
            {
                _guideOverlayHeadingStyle = new GUIStyle(_welcomeOverlayBodyStyle)
                {
                    fontSize = 15,
                    fontStyle = FontStyle.Bold
                };
            }
            // The window is clamped to the screen with margins. For example, on a 480-pixel-wide
            // screen the width becomes 448 instead of 520.
            float windowWidth = Mathf.Min(520f, Screen.width - 32f);
            float windowHeight = Mathf.Min(620f, Screen.height - 48f);
            Rect windowRect = new Rect((Screen.width - windowWidth) / 2f, (Screen.height - windowHeight) / 2f, windowWidth, windowHeight);
            GalsaViaWindowHoverScope.RegisterWindow(GuideOverlayWindowId, windowRect, 30);
            GUI.Window(GuideOverlayWindowId, windowRect, _guideOverlayWindowFunction ?? (_guideOverlayWindowFunction = DrawGuideOverlayWindowContents), string.Empty, _welcomeOverlayBoxStyle);
            GUI.BringWindowToFront(GuideOverlayWindowId);
        }

        private void DrawGuideOverlayWindowContents(int windowId)
        {
            GUILayout.BeginVertical();
            GUILayout.Label("GalsaVia QoL guide", _welcomeOverlayTitleStyle, GUILayout.Height(WelcomeOverlayTitleHeight));
            GUILayout.Space(6f);
            _guideOverlayScroll = GUILayout.BeginScrollView(_guideOverlayScroll, GUILayout.ExpandHeight(true));
            // The four hotkeys joined with "|" form a cache key, so the sections are rebuilt only
            // when a hotkey changes, not on every GUI pass.
            string hotkeyKey = QolMenuKey.Value + "|" + StyleMenuKey.Value + "|" + NoclipFlyKey.Value + "|" + ManualSweepKey.Value;
            if (_guideSections == null || !string.Equals(_guideSectionsKey, hotkeyKey, StringComparison.Ordinal))
            {
                _guideSectionsKey = hotkeyKey;
                _guideSections = GuideOverlayPolicy.BuildSections(PluginVersion, QolMenuKey.Value.ToString(), StyleMenuKey.Value.ToString(), NoclipFlyKey.Value.ToString(), ManualSweepKey.Value.ToString());
            }
            foreach (GuideSection section in _guideSections)
            {
                GUILayout.Label(section.Heading, _guideOverlayHeadingStyle);
                GUILayout.Label(section.Body, _welcomeOverlayBodyStyle);
                GUILayout.Space(8f);
            }
            GUILayout.EndScrollView();
            GUILayout.Space(8f);
            if (GUILayout.Button("Read the full README on Thunderstore", GUILayout.Height(WelcomeOverlayButtonHeight)))
            {
                Application.OpenURL("https://thunderstore.io/c/on-together/p/ExampleAuthor/QoL_Tweaks_Beta/");
            }
            GUILayout.Space(6f);
            // Close only hides the guide; unlike the welcome overlay, it has no saved setting to
            // turn off.
            if (GUILayout.Button("Close", GUILayout.Height(WelcomeOverlayButtonHeight)))
            {
                _guideOverlayVisible = false;
            }
            GUILayout.EndVertical();
        }
    }
}
