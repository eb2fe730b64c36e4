/*
 * Declares the main BepInEx plugin class for the game and the shared state it keeps: coroutine
 * handles, overlay and window objects, hotkey rebind and welcome flags, fixed tuning constants,
 * user-facing notice texts, and static handles to every configuration entry. Static read-only
 * properties turn raw config values into ready-to-use settings by clamping them through the Core
 * policy classes, falling back to policy defaults or fixed literals while an entry is still null.
 * Feature gates combine three inputs: the cached sweep-ownership detection, the compatibility
 * result held on the instance, and the config toggles. Gates that read through Instance report
 * false while it is null, so nothing gated that way applies before the plugin has started.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using GalsaVia.QoLTweaks.Core;
using HarmonyLib;
using PurrNet;
using PurrNet.Steam;
using Steamworks;
using UnityEngine;

namespace GalsaVia.QoLTweaks
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInProcess("OnTogether.exe")]
    [BepInProcess("On-Together")]
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Private spoon label text; the SpoonLabel config entry declared below holds the user's
        /// own value.
        /// </summary>
        private const string DefaultSpoonLabel = "sp";

        /// <summary>
        /// BepInEx identifies the plugin by this GUID, and BaseUnityPlugin names its default config
        /// file after it. Changing the string therefore starts a fresh config file and breaks any
        /// plugin that depends on the old GUID.
        /// </summary>
        public const string PluginGuid = "com.galsavia.ontogether.qoltweaks.beta";
        public const string PluginName = "GalsaVia QoL Tweaks - Beta";
        /// <summary>
        /// PluginDisplayVersion, PluginBuildIdentity and StyleStateMigrationTarget are all built
        /// from this constant at compile time, so one edit here updates all three.
        /// </summary>
        public const string PluginVersion = "0.2.7";
        public const string PluginDisplayVersion = PluginVersion;
        public const string PluginReleaseDate = "2026-10-25";

        /// <summary>
        /// Internal identity string made of the version, a plus sign and a fixed build suffix, the
        /// same shape as semantic-version build metadata. The public version strings carry no
        /// suffix.
        /// </summary>
        internal const string PluginBuildIdentity = PluginVersion + "+20261025.round5h-rc7";
        /// <summary>
        /// Because this marker embeds PluginVersion, every version bump yields a different target
        /// string even when the suffix stays the same.
        /// </summary>
        private const string StyleStateMigrationTarget = PluginVersion + "-legacy-style-repair-v1";

        /// <summary>
        /// Handles returned by Unity's StartCoroutine for each background task; StopCoroutine needs
        /// such a handle, and a null field means no handle is currently held for that task.
        /// </summary>
        private Coroutine _sweepCoroutine;
        private Coroutine _activeSweepOperationCoroutine;
        /// <summary>
        /// Two sweep flags kept as a pair: one records whether a sweep holds an override of the
        /// run-in-background setting, the other keeps the value seen before that override.
        /// </summary>
        private bool _ownsSweepRunInBackgroundOverride;
        private bool _runInBackgroundBeforeSweepOverride;
        private Coroutine _compatibilityRefreshCoroutine;
        private Coroutine _hostHealthCoroutine;
        private Coroutine _communityBanListCoroutine;
        private Coroutine _managedReconnectCoroutine;
        private Coroutine _replacementLobbyDiscoveryCoroutine;
        private Coroutine _cleanMenuReconnectCoroutine;
        private Coroutine _reconnectAnnouncementCoroutine;
        private Coroutine _welcomeMessageCoroutine;
        private Coroutine _rescueReceiverCapabilityCoroutine;
        /// <summary>
        /// Starts null; most gates below test it for null before reading its flags, so they report
        /// false until it is assigned.
        /// </summary>
        private PluginCompatibilityResult _compatibility;
        private GalsaViaCommandRegistry _commandRegistry;
        /// <summary>
        /// Reconnect bookkeeping. The attempt counter, the active flags and the generation counters
        /// together describe one reconnect effort. HostReconnectLaneHealthy reads
        /// _managedReconnectActive and _cleanMenuReconnectActive directly.
        /// </summary>
        private int _managedReconnectAttempt;
        private bool _managedReconnectActive;
        private bool _managedReconnectSuccessAnnounced;
        private int _reconnectReadySampleCount;
        private bool _replacementLobbyDiscoveryAttempted;
        private bool _lastLobbyRejoinInProgress;
        private bool _reconnectMenuFallbackInProgress;
        private bool _cleanMenuReconnectActive;
        private int _cleanMenuReconnectGeneration;
        private int _reconnectBudgetGenerationsUsed;
        /// <summary>
        /// Starts as an empty string rather than null, so the first real health log key always
        /// differs from it.
        /// </summary>
        private string _lastHostHealthLogKey = string.Empty;
        /// <summary>
        /// GameObjects that carry the feature controllers; holding each one lets that controller be
        /// located or destroyed as a single object.
        /// </summary>
        private GameObject _mentionPingControllerObject;
        private GameObject _commandTypeaheadControllerObject;
        private GameObject _chatReadabilityControllerObject;
        private GameObject _cloneShieldControllerObject;
        private GameObject _playerRenderSaverControllerObject;
        private GameObject _performanceOverlayControllerObject;
        private GameObject _sessionAuditControllerObject;
        private GameObject _sessionRunMarkerControllerObject;
        private StyleHelperWindow _styleHelperWindow;
        private QolMenuWindow _qolMenuWindow;
        /// <summary>
        /// State of one pending hotkey rebind: the entry to write, its label and target, plus the
        /// frame and times it began. Because these are single fields rather than a collection, only
        /// one rebind can be pending at a time.
        /// </summary>
        private ConfigEntry<KeyCode> _pendingRebindEntry;
        private string _pendingRebindLabel;
        private HotkeyBindTarget _pendingRebindTarget;
        private int _pendingRebindStartFrame;
        /// <summary>
        /// Nullable, so "not active yet" is a separate state from a timestamp of zero.
        /// </summary>
        private float? _pendingRebindActiveSince;
        private float _pendingRebindRequestedAt;
        private string _lastAnnouncedRebindRejection = string.Empty;
        private GUIStyle _toastStyle;
        private bool _welcomeOverlayVisible;
        private bool _otherQolModNoticeShown;
        private GUIStyle _welcomeOverlayBoxStyle;
        private GUIStyle _welcomeOverlayBodyStyle;
        private GUIStyle _welcomeOverlayTitleStyle;
        /// <summary>
        /// Window IDs handed to Unity's GUI.Window. IMGUI tells windows apart by ID, so the
        /// welcome, toast and guide overlays each use a distinct value.
        /// </summary>
        private const int WelcomeOverlayWindowId = 47062;
        private const int ToastWindowId = 47063;
        private const string SteamIdMismatchAlertText = "GalsaVia found a player whose Steam ID doesn't match Steam's own record. Their ID card and Helper tools stay locked; check Host Tools before trusting that name.";
        private const float ToastMinHeight = 36f;
        private const float ToastSpacing = 6f;
        /// <summary>
        /// Recomputed on every read from the configured percent and the current Screen.height, so a
        /// resolution change takes effect on the next toast with no cache to clear. An unbound
        /// entry passes 0 to ToastPolicy.ResolveScale.
        /// </summary>
        private static float ToastScale => ToastPolicy.ResolveScale(ToastScalePercent?.Value ?? 0, Screen.height);
        /// <summary>
        /// Width follows from Screen.width and the scale above, so it also tracks resolution
        /// changes on each read.
        /// </summary>
        private static float ToastWidth => ToastPolicy.ComputeWidth(Screen.width, ToastScale);
        /// <summary>
        /// Falls back to ToastPolicy.DefaultHoldSeconds while the entry is null and then clamps, so
        /// callers always receive a value that has passed ToastPolicy.ClampHoldSeconds.
        /// </summary>
        internal static float LockedToastHoldSeconds => ToastPolicy.ClampHoldSeconds(ToastHoldSeconds?.Value ?? ToastPolicy.DefaultHoldSeconds);
        /// <summary>
        /// Fixed layout sizes for the welcome overlay title bar and its row of buttons.
        /// </summary>
        private const float WelcomeOverlayTitleHeight = 26f;
        private const float WelcomeOverlayButtonHeight = 28f;
        private const int WelcomeOverlayButtonCount = 4;
        /// <summary>
        /// Cached GUI.Window callbacks. A field lets one delegate instance be reused, whereas
        /// converting a method group at each call creates a new delegate.
        /// </summary>
        private GUI.WindowFunction _toastWindowFunction;
        private GUI.WindowFunction _welcomeOverlayWindowFunction;

        private const int GuideOverlayWindowId = 47064;
        private bool _guideOverlayVisible;
        private Vector2 _guideOverlayScroll;
        private GUI.WindowFunction _guideOverlayWindowFunction;
        private GUIStyle _guideOverlayHeadingStyle;
        private IReadOnlyList<GuideSection> _guideSections;
        private string _guideSectionsKey;
        private float _welcomeOverlayBodyHeight;
        private GalsaViaReportWindow _galsaViaReportWindow;
        private bool _welcomeMessageShownForLobby;
        private bool _welcomePrimaryShownForLobby;
        private bool _welcomeContextShownForLobby;
        private bool _welcomeTipShownThisSession;
        /// <summary>
        /// Static, so the quiet-visit decision belongs to the type rather than to one Plugin
        /// instance.
        /// </summary>
        private static bool _quietTrackedVisitIsReconnectReturn;
        private static bool _quietTrackedVisitDecided;
        private PendingModerationAction _pendingModerationAction;
        private float _nextModerationCapabilityPublishAt;
        private bool _hadLobbySafetyAccess;
        /// <summary>
        /// Fixed tuning kept as constants instead of config entries, so users cannot change them.
        /// The health interval is 300 seconds, which is five minutes, and the warning threshold is
        /// 12 hours.
        /// </summary>
        internal const int LockedHostHealthIntervalSeconds = 300;
        internal const bool LockedHostHealthRefreshLobbyMetadata = true;
        internal const bool LockedHostHealthRequestPersonaRefresh = true;
        internal const bool LockedHostHealthShowNotifications = false;
        internal const int LockedHostHealthWarnAfterHours = 12;
        /// <summary>
        /// Reconnect tuning, all constants. Names ending in Seconds are durations; the others are
        /// counts, such as 3 attempts per run and 5 generations per lobby.
        /// </summary>
        internal const bool LockedReconnectRequireVisibleLobby = true;
        internal const bool LockedReconnectManageHostKick = false;
        internal const bool LockedReconnectUseLobbyGrace = true;
        internal const int LockedReconnectLobbyGraceSeconds = 20;
        internal const int LockedReconnectRetryIntervalSeconds = 5;
        internal const int LockedReconnectMaxAttempts = 3;
        internal const int LockedReconnectPostConnectValidationSeconds = 8;
        internal const int LockedReconnectReadyStabilitySeconds = 2;
        internal const int LockedReconnectCleanupTimeoutSeconds = 10;
        internal const int LockedReconnectJoinValidationTimeoutSeconds = 45;
        internal const int LockedReconnectMaxGenerationsPerLobby = 5;
        internal const int LockedReconnectBudgetIdleResetSeconds = 120;
        /// <summary>
        /// The count in this notice is literal text, not built from any constant, so it does not
        /// follow a change to a reconnect limit.
        /// </summary>
        internal const string ReconnectBudgetSpentNotice = "GalsaVia tried to reconnect 5 times, so it's resting now. You can rejoin from the menu when the host is back.";
        internal const string HostLobbyLostNotice = "Steam dropped your lobby, so new players can't join and host tools are locked. Host again when you're ready.";
        internal const bool LockedReconnectShowNotifications = true;
        internal const string LockedReconnectAnnouncementMessage = "I'm back after a connection hiccup (GalsaVia QoL).";
        /// <summary>
        /// Reconnect notices for each stage and outcome, kept as constants so every caller shows
        /// the same wording.
        /// </summary>
        internal const string ReconnectStartingNotice = "Connection dropped. GalsaVia is getting you back in…";
        internal const string ReconnectJoiningNotice = "Reconnecting to your lobby now.";
        internal const string ReconnectIncompleteNotice = "That reconnect didn't finish. GalsaVia is stepping back to the menu.";
        internal const string ReconnectStoppedNotice = "Reconnect stopped. You can rejoin from the menu whenever you're ready.";
        internal const string ReconnectLobbyNotFoundNotice = "GalsaVia couldn't find your lobby again, so you're back at the menu. You can rejoin from there.";
        internal const string ReconnectSearchingNotice = "Looking for your host's new lobby…";
        internal const string ReconnectFoundNewLobbyNotice = "Found your host's new lobby. Reconnecting.";
        internal const int LockedReconnectAnnouncementDelaySeconds = 3;

        /// <summary>
        /// Backing cache for sweep ownership detection; null means detection has not run yet.
        /// </summary>
        private static NativeAssetSweepOwnershipState? _nativeAssetSweepOwnership;
        internal const string FolderTidiedNotice = "GalsaVia tidied its files into one folder: BepInEx/GalsaViaQoLModSuite.";
        internal const string FolderTidyRetryNotice = "GalsaVia couldn't tidy its files this time. Nothing was changed; it will try again next time you start the game.";
        private bool _configFileExistedAtStartup;
        private static bool _sweepAutosaveDeferralLogged;
        /// <summary>
        /// The resolved flag is kept apart from the cached FieldInfo, so a null field value can
        /// coexist with a record that the lookup already ran.
        /// </summary>
        private static bool _autosaveTimerFieldResolved;
        private static FieldInfo _autosaveTimerField;
        /// <summary>
        /// Manual sweep notices, one for each refusal or failure case: paused for another cleanup
        /// mod, already busy, failed to start, or failed to finish.
        /// </summary>
        internal const string ManualSweepPausedNotice = "Cleanup is resting because another cleanup mod is already doing it.";
        internal const string ManualSweepBusyNotice = "Cleanup is already running.";
        internal const string ManualSweepFailedNotice = "Cleanup couldn't start this time. Try again in a moment.";
        internal const string ManualSweepRunFailedNotice = "Cleanup couldn't finish this time. Try again in a moment.";
        internal const string SweepCompletedNotice = "GalsaVia cleanup is done.";
        internal const string ReconnectBackInNotice = "You're back in the lobby. Welcome back!";
        internal const string SomethingWentWrongNotice = "Something went wrong; try again, or restart the game if it keeps happening.";
        /// <summary>
        /// Lazy cache. The first read calls DetectNativeAssetSweepOwnership, stores the result in
        /// the nullable field and returns it. Later reads return the stored value and skip
        /// detection for as long as the field stays set.
        /// </summary>
        internal static NativeAssetSweepOwnershipState NativeAssetSweepOwnership => _nativeAssetSweepOwnership ?? (_nativeAssetSweepOwnership = DetectNativeAssetSweepOwnership()).Value;
        /// <summary>
        /// Any state other than Unknown counts as detected. An owner that is not the native game
        /// still blocks GalsaVia's own sweep here, but only NativeGame counts as verified below.
        /// </summary>
        internal static bool NativeAssetSweepDetected => NativeAssetSweepOwnership != NativeAssetSweepOwnershipState.Unknown;
        internal static bool NativeAssetSweepOwnershipVerified => NativeAssetSweepOwnership == NativeAssetSweepOwnershipState.NativeGame;
        /// <summary>
        /// Needs both Instance and its compatibility result.
        /// NativeAssetSweepPolicy.AllowGalsaViaAutoSweep then decides from three inputs: the
        /// detection flag, the compatibility verdict and EnableAutoSweep. An unbound toggle reads
        /// as false.
        /// </summary>
        internal static bool AutoSweepAllowed => Instance != null && Instance._compatibility != null
            && NativeAssetSweepPolicy.AllowGalsaViaAutoSweep(NativeAssetSweepDetected, Instance._compatibility.AutoSweepAllowed, EnableAutoSweep?.Value ?? false);
        /// <summary>
        /// Same shape as AutoSweepAllowed but with no config toggle: the manual path depends only
        /// on detection and the compatibility verdict.
        /// </summary>
        internal static bool ManualSweepAllowed => Instance != null && Instance._compatibility != null
            && NativeAssetSweepPolicy.AllowGalsaViaManualSweep(NativeAssetSweepDetected, Instance._compatibility.ManualSweepAllowed);
        /// <summary>
        /// Cleanup counts as healthy when the game's own sweep is verified, even with GalsaVia's
        /// auto sweep turned off.
        /// </summary>
        internal static bool HostCleanupLaneHealthy => NativeAssetSweepOwnershipVerified || AutoSweepAllowed;
        /// <summary>
        /// Reads false while any reconnect run is in progress, so it reports the lane as ready only
        /// when the guard is on and idle. An unbound EnableReconnectGuard counts as off.
        /// </summary>
        internal static bool HostReconnectLaneHealthy => Instance != null && (EnableReconnectGuard?.Value ?? false)
            && !Instance._managedReconnectActive && !Instance._cleanMenuReconnectActive;
        internal static bool ChatTweaksAllowed => Instance != null && Instance._compatibility.ChatTweaksAllowed;
        /// <summary>
        /// Checks both Instance and _compatibility for null before reading the repair flag.
        /// </summary>
        internal static bool HostHealthRepairsAllowed => Instance != null && Instance._compatibility != null && Instance._compatibility.HostHealthRepairsAllowed;
        /// <summary>
        /// These three also require ChatTweaksAllowed, so a compatibility verdict that blocks chat
        /// tweaks overrides the individual toggles. For example, EnableChatTimestamps set to true
        /// with chat tweaks blocked still gives false.
        /// </summary>
        internal static bool ShouldApplyChatTimestamps => ChatTweaksAllowed && EnableChatTimestamps.Value;
        internal static bool ShouldApplyNotificationTimestamps => ChatTweaksAllowed && EnableNotificationTimestamps.Value;
        internal static bool ShouldApplyLeaveNotifications => ChatTweaksAllowed && EnableLeaveNotifications.Value;
        /// <summary>
        /// The remaining gates depend only on their own entry; a null entry reads as false, so
        /// nothing applies before config binding.
        /// </summary>
        internal static bool ShouldApplyChatReadability => EnableChatReadability != null && EnableChatReadability.Value;
        internal static bool ShouldApplyPersistentChatBackdrop => EnablePersistentChatBackdrop != null && EnablePersistentChatBackdrop.Value;
        internal static bool ShouldApplyBlackNamesOutline => BlackNamesOutline != null && BlackNamesOutline.Value;
        internal static bool ShouldApplyBetterMove => EnableBetterMove != null && EnableBetterMove.Value;
        internal static bool ShouldApplyUnlimitedConsumables => EnableUnlimitedConsumables != null && EnableUnlimitedConsumables.Value;
        internal static bool ShouldApplyNoclipFly => EnableNoclipFly != null && EnableNoclipFly.Value;

        /// <summary>
        /// Both have private setters, so only this class assigns the shared logger and the current
        /// instance.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log { get; private set; }
        internal static Plugin Instance { get; private set; }
        /// <summary>
        /// Clamped limits. Each reads its entry, falls back to the policy default while the entry
        /// is null, and passes the result through the policy clamp. An out-of-range value in the
        /// config file is therefore corrected on read, and the getter leaves the file unchanged.
        /// </summary>
        internal static int LockedMaxIdCardCharacters => InputFieldLimitPolicy.ClampProfileCharacters(MaxProfileCharacters?.Value ?? InputFieldLimitPolicy.DefaultMaxProfileCharacters);
        internal static int LockedMaxSessionNameCharacters => InputFieldLimitPolicy.ClampSessionNameCharacters(MaxSessionNameCharacters?.Value ?? InputFieldLimitPolicy.DefaultMaxSessionNameCharacters);
        internal static int LockedMaxChatCharacters => InputFieldLimitPolicy.ClampChatCharacters(MaxChatCharacters?.Value ?? InputFieldLimitPolicy.DefaultMaxChatCharacters);
        internal static int LockedChatOutlineIntensityPercent => ChatReadabilityStylePolicy.ClampOutlineIntensityPercent(ChatOutlineIntensity?.Value ?? ChatReadabilityStylePolicy.DefaultOutlineIntensityPercent);
        internal static int LockedChatUiScalePercent => ChatAccessibilityScalePolicy.ClampScalePercent(ChatUiScalePercent?.Value ?? ChatAccessibilityScalePolicy.DefaultScalePercent);
        /// <summary>
        /// Passes 0 when the entry is unbound and also hands Screen.dpi to
        /// MenuDisplayScalePolicy.Resolve, so the same config can resolve differently on displays
        /// with different DPI.
        /// </summary>
        internal static MenuDisplayScaleResult LockedMenuDisplayScale => MenuDisplayScalePolicy.Resolve(MenuUiScalePercent?.Value ?? 0, Screen.dpi);
        internal static int LockedChatFontSizePercent => ChatFontSizePolicy.ClampFontSizePercent(ChatFontSizePercent?.Value ?? ChatFontSizePolicy.DefaultFontSizePercent);
        internal static int LockedChatWindowHeightPercent => ChatWindowHeightPolicy.ClampHeightPercent(ChatWindowHeightPercent?.Value ?? ChatWindowHeightPolicy.DefaultHeightPercent);
        internal static int LockedChatHistoryRows => ChatHistoryLimitPolicy.ClampRows(ChatHistoryRows?.Value ?? ChatHistoryLimitPolicy.DefaultRows);
        internal static float LockedLocalChatRangeMeters => LocalChatRangePolicy.ClampMeters(LocalChatRangeMeters?.Value ?? LocalChatRangePolicy.DefaultMeters);
        /// <summary>
        /// The squared range is computed from the already clamped meters, so an out-of-range
        /// setting is limited before squaring. A squared range can be compared with squared
        /// distances without taking a square root.
        /// </summary>
        internal static float LocalChatRangeSquaredMeters => LocalChatRangePolicy.ResolveSquaredMeters(LockedLocalChatRangeMeters);
        /// <summary>
        /// These two fall back to literal defaults, 45 meters and 32 players, rather than to policy
        /// constants, so changing a policy default does not move them.
        /// </summary>
        internal static int LockedPlayerRenderSaverRadiusMeters => PlayerRenderSaverPolicy.ClampRadiusMeters(PlayerRenderSaverRadiusMeters?.Value ?? 45);
        internal static int LockedPlayerRenderSaverMaxVisiblePlayers => PlayerRenderSaverPolicy.ClampMaxVisiblePlayers(PlayerRenderSaverMaxVisiblePlayers?.Value ?? 32);
        /// <summary>
        /// Movement multipliers fall back to 1.0, the neutral factor, before clamping.
        /// </summary>
        internal static float LockedSelfSpeedMultiplier => SelfMovementPolicy.ClampSpeed(SelfSpeedMultiplier?.Value ?? 1.0f);
        internal static float LockedSelfJumpMultiplier => SelfMovementPolicy.ClampJump(SelfJumpMultiplier?.Value ?? 1.0f);
        internal static float LockedSelfGravityMultiplier => SelfMovementPolicy.ClampGravity(SelfGravityMultiplier?.Value ?? 1.0f);
        /// <summary>
        /// NormalizeHexColor receives null when the entry is unbound, together with a fallback hex
        /// string: 000000 here and C0C0C0 for the black-chat variant on the next line.
        /// </summary>
        internal static string LockedChatOutlineColorHex => ChatReadabilityStylePolicy.NormalizeHexColor(ChatOutlineColor?.Value, "000000");
        internal static string LockedBlackChatOutlineColorHex => ChatReadabilityStylePolicy.NormalizeHexColor(BlackChatOutlineColor?.Value, "C0C0C0");

        /// <summary>
        /// Config entries, each null until bound; that is why most readers above use
        /// null-conditional access with a fallback value.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<bool> EnableAutoSweep { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> AutoDisableSweepWhenAndrewSweepInstalled { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> AllowManualSweepWhenAndrewSweepInstalled { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<int> SweepIntervalMinutes { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> NotifyOnSweep { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> ForceManagedGcCollect { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> EnableManualSweepHotkey { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<KeyCode> ManualSweepKey { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<KeyCode> QolMenuKey { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<KeyCode> StyleMenuKey { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<KeyCode> NoclipFlyKey { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> EnableToastNotifications { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> EnableHostAnnouncements { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<string> HostMotd { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> EnableWelcomeOverlay { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> EnableVivoxPositionRateGuard { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> EnableChatTimestamps { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> EnableNotificationTimestamps { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> Use24HourTime { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<int> TimestampSizePercent { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<string> TimestampColor { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> AutoDisableChatTweaksWhenSimpleQoLInstalled { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> EnableChatReadability { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> EnablePersistentChatBackdrop { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<int> ChatOutlineIntensity { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<int> ChatUiScalePercent { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<int> MenuUiScalePercent { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<int> ChatFontSizePercent { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<int> ChatWindowHeightPercent { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<int> ChatHistoryRows { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<float> LocalChatRangeMeters { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<string> ChatOutlineColor { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<string> BlackChatOutlineColor { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> BlackNamesOutline { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> EnableBetterMove { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> EnableUnlimitedConsumables { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> EnableNoclipFly { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<int> FlyPrecisionPercent { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<string> FlyRotateButton { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> EnableExtendedZoom { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> EnableFishingAid { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<float> FishingAidReactionSeconds { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<float> FishingAidClicksPerSecond { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<float> FishingAidReleaseSeconds { get; private set; }
        /// <summary>
        /// Saved position and movement tuning for the local player; the three multipliers are meant
        /// to be read through the clamped Locked properties above.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<string> SelfSavedPosition { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<float> SelfSpeedMultiplier { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<float> SelfJumpMultiplier { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<float> SelfGravityMultiplier { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<string> StatusBaseName { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<string> StatusMessage { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<string> StatusColor { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<string> StatusBrackets { get; private set; }
        /// <summary>
        /// Spoon settings: an on/off toggle, a count, a label, and a UTC update stamp stored as a
        /// string.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<bool> EnableSpoons { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<int> SpoonCount { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<string> SpoonLabel { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<string> SpoonsUpdatedUtc { get; private set; }
        /// <summary>
        /// Style-state backup slot and migration marker, both stored as strings in the config file.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<string> StatusBaseNameLegacyBackup { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<string> StyleStateMigrationVersion { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> EnableLeaveNotifications { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> EnableWelcomeMessage { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<float> ToastHoldSeconds { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<int> ToastScalePercent { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> EnableReconnectGuard { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<int> ReconnectRejoinHoldSeconds { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> EnableReconnectAnnouncement { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> EnableHostHealthMonitor { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> EnableCommunityBanListSync { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> EnableFocusAnywhere { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> EnableEnhancedPlayerPanel { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> EnableCloneShield { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> EnablePlayerRenderSaver { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> EnablePerformanceOverlay { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<float> PerformanceOverlayRefreshSeconds { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<int> PerformanceOverlayFontSize { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<float> PerformanceOverlayOffsetX { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<float> PerformanceOverlayOffsetY { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<float> PerformanceOverlayWidth { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<int> PlayerRenderSaverRadiusMeters { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<int> PlayerRenderSaverMaxVisiblePlayers { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> EnableLocalAuditExports { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> EnablePingMentions { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> EnablePingSound { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<string> PingHighlightColor { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<string> PingMentionColor { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<string> PingSoundMode { get; private set; }
        /// <summary>
        /// Each delegate or helper list entry is paired with an OwnerSteamId entry stored as a
        /// separate string.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<string> LobbyPingDelegates { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<string> LobbyPingDelegateOwnerSteamId { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<string> LobbyModerationDelegates { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<string> LobbyModerationDelegateOwnerSteamId { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<string> LobbyHelpers { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<string> LobbyHelperOwnerSteamId { get; private set; }
        /// <summary>
        /// Counts entries by running LobbyPingAuthorizationPolicy.ParseDelegates over LobbyHelpers,
        /// passing null straight through when the entry is unbound. The ping and moderation
        /// delegate counts return this same number, so all three are always equal and the
        /// LobbyPingDelegates and LobbyModerationDelegates entries play no part in them.
        /// </summary>
        internal static int LockedLobbyHelperCount => LobbyPingAuthorizationPolicy.ParseDelegates(LobbyHelpers?.Value).Length;
        internal static int LockedLobbyPingDelegateCount => LockedLobbyHelperCount;
        internal static int LockedLobbyModerationDelegateCount => LockedLobbyHelperCount;
        internal static BepInEx.Configuration.ConfigEntry<bool> EnableChatCopy { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> EnableChatUrlLinks { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> EnableStyleUi { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> OutfitSlotsHintShown { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> EnableChalkboardPersistence { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<string> ConfigMigrationVersion { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> EnableExtendedAvatarStyles { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> EnableMiniMapPlayerLabels { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> EnableMiniMapFriendColors { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<string> UiThemePreset { get; private set; }
        /// <summary>
        /// Raw limit entries behind LockedMaxChatCharacters, LockedMaxIdCardCharacters and
        /// LockedMaxSessionNameCharacters; read those properties to get clamped values.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<int> MaxChatCharacters { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<int> MaxProfileCharacters { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<int> MaxSessionNameCharacters { get; private set; }
    }
}
