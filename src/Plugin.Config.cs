/*
 * Binds the plugin's user settings on the BepInEx config file and attaches handlers that react
 * when some of them change. Each Config.Bind call returns an entry whose Value is either what the
 * file already holds under that section and key, or the default given here. That entry is kept on
 * a Plugin property for the rest of the plugin to read. An entry's type is the type of its
 * default, so 1f makes a float entry and KeyCode.F8 a KeyCode entry. Besides whatever
 * ApplyStartupHotkeyRepair does, the only value this method assigns itself is the noclip reset.
 */
using System;
using HarmonyLib;
using GalsaVia.QoLTweaks.Core;
using GalsaVia.QoLTweaks.Patches;
using UnityEngine;

namespace GalsaVia.QoLTweaks
{
    public sealed partial class Plugin : BepInEx.BaseUnityPlugin
    {
        /// <summary>
        /// Binds every user setting and wires the handlers that react when a setting is switched
        /// off. Order matters in two places: the hotkey repair runs only after the hotkey entries
        /// exist, and the noclip reset runs after its change handler is subscribed.
        /// </summary>
        private void BindConfig()
        {
            // Entries seeded from these first-run defaults take the default only when the key is
            // not yet in the config file. Config.Bind returns any value already saved, so changing
            // a default here never overrides an existing player's choice.
            var defaults = PublicFirstRunDefaults.Current;
            // The defaults local is read once, so every first-run default in this method comes
            // from the same PublicFirstRunDefaults.Current snapshot.
            EnableAutoSweep = Config.Bind("Asset Sweep", "EnableAutoSweep", defaults.AutomaticCleanup,
                "Run GalsaVia Automatic Cleanup on its own timer (40 minutes by default, never right before or after the game's autosave). Existing saved off choices remain off; manual cleanup remains available.");
            // The section and key strings are the identity the config file stores a value under.
            // Renaming either one, here or anywhere below, leaves the saved value behind and the
            // entry starts over from its default.
            AutoDisableSweepWhenAndrewSweepInstalled = Config.Bind("Asset Sweep", "AutoDisableSweepWhenAndrewSweepInstalled", true,
                "Disable GalsaVia auto sweep if Kestrel Sweep is installed. On by default to avoid double sweeping.");
            // This entry takes its first-run default from the snapshot, while the entry just above
            // it uses a fixed true. They are independent switches in the same Asset Sweep section.
            AllowManualSweepWhenAndrewSweepInstalled = Config.Bind("Asset Sweep", "AllowManualSweepWhenAndrewSweepInstalled", defaults.ManualCleanupWithOverlappingSweepMod,
                "Keep GalsaVia manual cleanup separate when another cleanup mod is installed. Off by default avoids two cleanup tools acting at once.");
            // The 40 here is the same 40 minutes quoted in the EnableAutoSweep and NotifyOnSweep
            // descriptions, so change them together. No acceptable-value range is attached to this
            // or any other binding in this method. The ranges given in the descriptions are only
            // text, and the file can hold any value of the entry's type.
            SweepIntervalMinutes = Config.Bind("Asset Sweep", "SweepIntervalMinutes", SweepSettingsPolicy.DefaultIntervalMinutes,
                "Minutes between GalsaVia automatic cleanups. Safe range 5 to 180. Used only when GalsaVia Automatic Cleanup is explicitly enabled; the game native interval is never changed.");
            // The default is a fixed false. This binding only stores the flag and shows nothing by
            // itself.
            NotifyOnSweep = Config.Bind("Asset Sweep", "NotifyOnSweep", false,
                "Show an in-game notification when GalsaVia runs an automatic cleanup. Off by default since 0.2.7 (a toast every 40 minutes is noise in a cozy session); a cleanup you trigger yourself always confirms.");
            // Also a fixed false. Nothing in this method calls GC.Collect, so the flag acts only
            // where other code reads it.
            ForceManagedGcCollect = Config.Bind("Asset Sweep", "ForceManagedGcCollect", false,
                "Also run GC.Collect after a GalsaVia-coordinated cleanup. Off by default for smoother play.");
            // Still bound so the key keeps its entry in the file. Nothing in this method reads its
            // value.
            EnableManualSweepHotkey = Config.Bind("Asset Sweep", "EnableManualSweepHotkey", true,
                "Deprecated compatibility key retained so existing configs still load. ManualSweepKey always remains active; menu and slash-command cleanup remain available.");
            // KeyCode.F8 makes this an enum entry, stored in the file by key name. The same holds
            // for the three Hotkeys entries below.
            ManualSweepKey = Config.Bind("Asset Sweep", "ManualSweepKey", KeyCode.F8,
                "Hotkey for Run Cleanup (one memory cleanup now).");
            // The menu, Style Helper and noclip hotkeys share the Hotkeys section, while the
            // cleanup hotkey stays in Asset Sweep, so the hotkeys live in two sections of the
            // file.
            QolMenuKey = Config.Bind("Hotkeys", "QolMenuKey", KeyCode.Home,
                "Hotkey to open or close the GalsaVia QoL menu. Set to None to disable this hotkey; /qolmenu always remains available.");
            StyleMenuKey = Config.Bind("Hotkeys", "StyleMenuKey", KeyCode.Insert,
                "Hotkey to toggle Style Helper. Set to None to disable this hotkey.");
            // NoclipFlyKey is a separate entry from EnableNoclipFly further down. The key setting
            // persists like any other entry, unlike the fly on state.
            NoclipFlyKey = Config.Bind("Hotkeys", "NoclipFlyKey", KeyCode.End,
                "Hotkey to toggle self-only noclip/fly mode without opening the QoL menu. Set to None to disable this hotkey.");
            // Called only once the four KeyCode entries above have been bound. Keep it below those
            // Bind calls so the entries already hold their loaded values when it runs.
            ApplyStartupHotkeyRepair();
            // The toast switch, hold time and scale are in the Notifications section, but HostMotd
            // between them is bound to the Host section. The order of these lines does not follow
            // the file's sections.
            EnableToastNotifications = Config.Bind("Notifications", "EnableToastNotifications", true,
                "Shows a brief on-screen toast alongside the usual chat notification for hotkey toggles and rebinds, so it's visible even in a busy, fast-scrolling chat.");
            HostMotd = Config.Bind("Host", "HostMotd", string.Empty,
                "Short welcome QoL players see when they join a lobby you host (toast + chat). Leave empty for \"Welcome to my lobby!\". Set it in-game with /motd or the QoL menu.");
            // Both the first-run value and the entry's type come from
            // ToastPolicy.DefaultHoldSeconds, so changing that constant's type changes how the
            // saved value is read.
            ToastHoldSeconds = Config.Bind("Notifications", "ToastHoldSeconds", ToastPolicy.DefaultHoldSeconds,
                "Seconds a toast stays fully visible before it fades (2-15). Raise it if toasts disappear before you finish reading.");
            // 0 is a mode, not a size: it means Auto. Any other value is read as a percent, so 150
            // asks for toasts one and a half times normal size.
            ToastScalePercent = Config.Bind("Notifications", "ToastScalePercent", 0,
                "Toast size: 0 = Auto (grows with your screen resolution from 1080p, never smaller than normal), or 75-200 percent.");
            EnableHostAnnouncements = Config.Bind("Notifications", "EnableHostAnnouncements", true,
                "Shows heads-up toasts the lobby host or an assigned Helper sends with /announce (restarts, breaks). Separate from Toast Pop-ups; the chat line always appears.");
            // This overlay switch and EnableWelcomeMessage further down are separate entries, so
            // turning one off leaves the other as it was.
            EnableWelcomeOverlay = Config.Bind("Notifications", "EnableWelcomeOverlay", true,
                "Shows a dismissible welcome overlay every time you join a lobby, with a quick how-to and your current hotkeys. Its Don't show this again button turns this off. Chat welcome message is a separate toggle.");
            // Performance Safety is its own section string, distinct from the Performance and
            // Performance Overlay sections further down.
            EnableVivoxPositionRateGuard = Config.Bind("Performance Safety", "EnableVivoxPositionRateGuard", true,
                "Coalesce the game's per-frame Vivox 3D-position requests to the Unity-recommended 4 Hz. Disable only for compatibility testing.");
            EnableChatTimestamps = Config.Bind("Chat", "EnableChatTimestamps", true,
                "Add local timestamps before player names.");
            EnableNotificationTimestamps = Config.Bind("Chat", "EnableNotificationTimestamps", true,
                "Add local timestamps before system notifications.");
            // Use24HourTime, TimestampSizePercent and TimestampColor are single entries shared by
            // both timestamp switches above; neither switch has its own copy of them.
            Use24HourTime = Config.Bind("Chat", "Use24HourTime", false,
                "Use 24-hour timestamps when timestamp features are enabled. Off uses 12-hour time with AM/PM.");
            // A plain 60 makes this an int entry, so the file value is read as a whole number.
            TimestampSizePercent = Config.Bind("Chat", "TimestampSizePercent", 60,
                "Timestamp text size percentage. Clamped from 40 to 100.");
            // Color settings in this method are plain strings without a leading #. This binding
            // does not check their length or hex digits, and the same is true of every color entry
            // below.
            TimestampColor = Config.Bind("Chat", "TimestampColor", "F5EDE1",
                "Timestamp color as a six-character hex code.");
            AutoDisableChatTweaksWhenSimpleQoLInstalled = Config.Bind("Chat", "AutoDisableChatTweaksWhenSimpleQoLInstalled", true,
                "Disable GalsaVia timestamps and leave notices if Simple_QOL/ChatTweaks-style mods are installed.");
            EnableChatReadability = Config.Bind("Chat Readability", "EnableChatReadability", true,
                "Add local outline and shadow to chat text so white or colored messages stay readable on bright backgrounds.");
            EnablePersistentChatBackdrop = Config.Bind("Chat Readability", "EnablePersistentChatBackdrop", true,
                "Keep the local chat panel/backdrop easier to read when the game exposes it. Local UI only; does not rewrite messages.");
            // The description states 75 as the default, but the value comes from
            // ChatReadabilityStylePolicy.DefaultOutlineIntensityPercent, so changing that constant
            // means changing this text too. The same pairing applies to the defaults quoted for
            // the chat scale, font size, height, history and range entries below.
            ChatOutlineIntensity = Config.Bind("Chat Readability", "ChatOutlineIntensity", ChatReadabilityStylePolicy.DefaultOutlineIntensityPercent,
                "Chat outline strength from 25 to 100. Default 75 keeps chat readable with a stronger outline; 100 is the crispest outline.");
            ChatUiScalePercent = Config.Bind("Chat Readability", "ChatUiScalePercent", ChatAccessibilityScalePolicy.DefaultScalePercent,
                "Local chat UI accessibility scale from 75 to 200 percent. Default 100 keeps vanilla sizing; larger values enlarge the chat panel and visible message text.");
            // This follows the same convention as ToastScalePercent: 0 selects Auto and 75-200 is
            // a fixed percent. The default comes from the first-run defaults.
            MenuUiScalePercent = Config.Bind("Accessibility", "MenuUiScalePercent", defaults.MenuScalePercent,
                "GalsaVia menu and tooltip scale. Default 0 (Auto) picks a display-aware scale; 75-200 sets it by hand. Chat sizing remains separate.");
            // Chat font size, chat window height and chat UI scale are three separate entries, so
            // raising one leaves the other two at their saved values.
            ChatFontSizePercent = Config.Bind("Chat Readability", "ChatFontSizePercent", ChatFontSizePolicy.DefaultFontSizePercent,
                "Local chat message font size from 75 to 200 percent. Default 100 keeps vanilla text size; larger values enlarge message text without scaling the whole chat shell.");
            ChatWindowHeightPercent = Config.Bind("Chat Readability", "ChatWindowHeightPercent", ChatWindowHeightPolicy.DefaultHeightPercent,
                "Local chat window height from 100 to 200 percent. Default 100 keeps vanilla size; larger values add vertical chat space without scaling text.");
            ChatHistoryRows = Config.Bind("Chat Readability", "ChatHistoryRows", ChatHistoryLimitPolicy.DefaultRows,
                "Retained chat rows from 25 to 250. Default 150 balances useful scrollback with large-lobby UI cost; GalsaVia never lowers a higher vanilla or other-mod limit.");
            LocalChatRangeMeters = Config.Bind("Chat Readability", "LocalChatRangeMeters", LocalChatRangePolicy.DefaultMeters,
                "How far away a local chat line can be and still show in your own chat window, from 5 to 25 meters. Default 15; 5 is the game's own range. This only changes what you see; global chat has no range.");
            ChatOutlineColor = Config.Bind("Chat Readability", "ChatOutlineColor", "000000",
                "Six-character hex color for the normal local chat outline path. Default 000000.");
            BlackChatOutlineColor = Config.Bind("Chat Readability", "BlackChatOutlineColor", "C0C0C0",
                "Six-character hex color for true-black styled chat/name outline path. Default C0C0C0 light grey.");
            BlackNamesOutline = Config.Bind("Chat Readability", "BlackNamesOutline", true,
                "Use the black-text outline color for true-black chat/name rows. On by default so black styled names and messages stay readable; turn off to force the normal outline color.");
            // BetterMove and the consumables switch get no change handler in this method, unlike
            // fly, zoom and the fishing aid below.
            EnableBetterMove = Config.Bind("BetterMove", "EnableBetterMove", true,
                "Hold Shift to run or Ctrl to slow-walk. This changes only your character and is safe to turn off.");
            EnableUnlimitedConsumables = Config.Bind("Consumables", "EnableUnlimitedConsumables", true,
                "Once you own a canteen item, chalk color, or fishing bait, using it no longer lowers its count. Clothing, rods, and bobbers stay vanilla. Turn this off to restore normal item use immediately.");
            // The default is off, and the block further down forces it off again on every load
            // whatever the file says.
            EnableNoclipFly = Config.Bind("Self Movement", "EnableNoclipFly", false,
                "Self-only noclip/fly mode. Always reset off when GalsaVia loads or unloads. Controls: WASD, Space/E up, Ctrl/Q down, Shift boost, Alt precision, middle mouse rotates.");
            // FlyPrecisionPercent and FlyRotateButton take both their default and their type from
            // FlyCameraPolicy constants.
            FlyPrecisionPercent = Config.Bind("Self Movement", "FlyPrecisionPercent", FlyCameraPolicy.DefaultPrecisionPercent,
                "Fly speed while holding Alt, as a percent of normal fly speed (5-50). Lower is finer for careful positioning.");
            FlyRotateButton = Config.Bind("Self Movement", "FlyRotateButton", FlyCameraPolicy.DefaultRotateButton,
                "Mouse button that rotates the camera while flying: Mouse2 (middle, default), Mouse3, Mouse4, or Mouse1 (right, same as normal play).");
            EnableExtendedZoom = Config.Bind("Self Movement", "EnableExtendedZoom", true,
                "Scroll zoom reaches much closer and farther than normal (0.2x-4x the game's range) everywhere except desk mode. Turning it off snaps the camera back into the normal range.");
            // Off by default. The three timing entries below are bound either way, so their saved
            // values stay in the file while the aid is off.
            EnableFishingAid = Config.Bind("Accessibility", "EnableFishingAid", false,
                "Accessibility fishing aid for sore or unsteady hands. Off by default. Take out your rod with the fishing key (H) near water and stand still: it finds the water, casts, answers bites, plays the reel mini-game, and recasts until you put the rod away. A cast by hand sets your preferred spot.");
            // Each timing default comes from FishingAidPolicy rather than a literal, so first-run
            // values follow that class.
            FishingAidReactionSeconds = Config.Bind("Accessibility", "FishingAidReactionSeconds", FishingAidPolicy.DefaultReactionSeconds,
                "Seconds the fishing aid waits before answering a bite (0.1-1.5).");
            FishingAidClicksPerSecond = Config.Bind("Accessibility", "FishingAidClicksPerSecond", FishingAidPolicy.DefaultClicksPerSecond,
                "Clicks per second in the reel mini-game's last round (3-15).");
            FishingAidReleaseSeconds = Config.Bind("Accessibility", "FishingAidReleaseSeconds", FishingAidPolicy.DefaultReleaseSeconds,
                "Seconds a catch stays on screen before the fishing aid presses Release/Recycle so it can cast again sooner (0.2-5).");
            // Any change, on or off, resets the fishing aid runtime, so each toggle starts the aid
            // from a reset state.
            EnableFishingAid.SettingChanged += delegate { FishingAidRuntime.Reset(); };
            // Each handler is attached after its own Bind, so the value loaded from the file
            // raises nothing; these handlers react only to later changes. Because they are
            // anonymous delegates, they cannot be removed by reference.
            EnableExtendedZoom.SettingChanged += delegate
            {
                // Only the off transition acts: the camera is put back into the vanilla range at
                // once. Turning zoom on does nothing here.
                if (!EnableExtendedZoom.Value) SelfMovementPatch.RestoreVanillaCamera();
            };
            EnableNoclipFly.SettingChanged += delegate
            {
                // Only the off transition is handled. Turning fly on changes nothing here, and
                // switching it off releases the fly-rotate cursor.
                if (!EnableNoclipFly.Value) SelfMovementPatch.ReleaseFlyRotateCursor();
            };
            // The position is a single string. This binding neither parses nor checks the x,y,z
            // text.
            SelfSavedPosition = Config.Bind("Self Movement", "SavedPosition", string.Empty,
                "Local saved self-teleport position in x,y,z format.");
            // The three multipliers are float entries because their defaults are 1f, the neutral
            // value the descriptions call vanilla.
            SelfSpeedMultiplier = Config.Bind("Self Movement", "SpeedMultiplier", 1f,
                "Self-only movement speed multiplier. 1 is vanilla; range 0.25 to 5.");
            SelfJumpMultiplier = Config.Bind("Self Movement", "JumpMultiplier", 1f,
                "Self-only jump-height multiplier. 1 is vanilla; range 0.25 to 5.");
            SelfGravityMultiplier = Config.Bind("Self Movement", "GravityMultiplier", 1f,
                "Self-only gravity/fall multiplier. 1 is vanilla; range 0.1 to 5.");

            // Noclip/fly never survives a restart, even if the file says true. Setting Value
            // raises SettingChanged, and the handler is already subscribed above, so this also
            // calls ReleaseFlyRotateCursor during startup. Config.Save writes the off state back
            // to the file. It runs only when fly was found on, so an ordinary start does not
            // rewrite the file.
            if (EnableNoclipFly.Value)
            {
                EnableNoclipFly.Value = false;
                Config.Save();
            }

            // The status entries are plain strings with no checks here. StatusBrackets holds both
            // bracket characters in one string, so a single key stores the pair.
            StatusBaseName = Config.Bind("Status Helper", "StatusBaseName", string.Empty,
                "Base display name used by GalsaVia /setname and /status.");
            StatusMessage = Config.Bind("Status Helper", "StatusMessage", string.Empty,
                "Current GalsaVia status text appended to your display name.");
            StatusColor = Config.Bind("Status Helper", "StatusColor", "FFD45D",
                "Six-character hex color for GalsaVia status text.");
            StatusBrackets = Config.Bind("Status Helper", "StatusBrackets", "()",
                "Two characters used around GalsaVia status text.");
            // The tag switch defaults to off while SpoonCount defaults to 5, so the count stays in
            // the file whether or not the tag is shown.
            EnableSpoons = Config.Bind("Spoons", "EnableSpoons", false,
                "Optional compact social-battery tag for your GalsaVia display name. Use /spoons on, Save Spoons, or Show Tag if you want it visible.");
            SpoonCount = Config.Bind("Spoons", "SpoonCount", 5,
                "Social battery from 0 to 5. Use /spoons 3 or Style Helper > Status.");
            // The default is the DefaultSpoonLabel constant rather than a literal.
            // SpoonsUpdatedUtc below is kept as text with no time format check here.
            SpoonLabel = Config.Bind("Spoons", "SpoonLabel", DefaultSpoonLabel,
                "Short custom label used after 0/5. Use /setmood label; default is sp.");
            SpoonsUpdatedUtc = Config.Bind("Spoons", "SpoonsUpdatedUtc", string.Empty,
                "UTC timestamp for the last spoon update.");
            // No change handler is attached to the style, avatar, chalkboard or text limit entries
            // in this method.
            EnableStyleUi = Config.Bind("Style Helper", "EnableStyleUi", true,
                "Enable the GalsaVia /styleui preset and clipboard helper window.");
            EnableExtendedAvatarStyles = Config.Bind("Avatar Styles", "EnableExtendedAvatarStyles", true,
                "Adds six extra outfit slots (4 to 9) below the game's three in the avatar screen's style list. They start on. Styles 1 to 3 stay the game's own and never change; if you turn this off, your extra outfits wait for you.");
            OutfitSlotsHintShown = Config.Bind("Avatar Styles", "OutfitSlotsHintShown", false,
                "Set to true after GalsaVia showed its one-time note about the extra outfit slots. Set it back to false to see the note again.");
            EnableChalkboardPersistence = Config.Bind("Chalkboards", "EnableChalkboardPersistence", true,
                "Save chalkboards locally. Only the host can restore a saved board for the lobby. Automatically stands down when Chalky is installed.");
            // The three text limits take their first-run defaults from the snapshot. The 4000
            // quoted in the descriptions is only text, so it has to be kept in step with those
            // values by hand.
            MaxChatCharacters = Config.Bind("Text Limits", "MaxChatCharacters", defaults.ChatTextLimit,
                "Default 4000 (the maximum). Lower it if very long chat lines wrap oddly with rich-text tags or after a game update.");
            MaxProfileCharacters = Config.Bind("Text Limits", "MaxProfileCharacters", defaults.ProfileTextLimit,
                "Default 4000 for names, ID cards, and styled profile text. Lower it if another mod or future game update needs a shorter limit.");
            MaxSessionNameCharacters = Config.Bind("Text Limits", "MaxSessionNameCharacters", defaults.RoomNameLimit,
                "Default 4000 for room/session names. Long room names can still look visually messy in the game's own UI.");
            // Leave notices are a plain switch here. Nothing in this method turns it off when
            // other chat mods are found.
            EnableLeaveNotifications = Config.Bind("Notifications", "EnableLeaveNotifications", true,
                "Show a local notification when a player leaves. Auto-disabled when overlapping chat mods are detected.");
            EnableWelcomeMessage = Config.Bind("Notifications", "EnableWelcomeMessage", true,
                "Show GalsaVia QoL navigation tips once each time you join a lobby.");
            // Only the guard's off transition is handled further down. The hold seconds entry
            // keeps its value either way.
            EnableReconnectGuard = Config.Bind("Reconnect Guard", "EnableReconnectGuard", true,
                "Try one guarded rejoin after the game reports a real disconnect, then stop safely if the lobby is not playable.");
            // The default comes from LockedReconnectLobbyGraceSeconds rather than a literal, so
            // the constant and this setting's first-run value stay in step.
            ReconnectRejoinHoldSeconds = Config.Bind("Reconnect Guard", "ReconnectRejoinHoldSeconds",
                LockedReconnectLobbyGraceSeconds,
                "Seconds Reconnect Guard waits on the clean menu before rejoining, so the host can clear your old connection first (an instant rejoin can break the lobby player count). Safe range 10 to 120; adjustable in the QoL menu.");
            EnableReconnectGuard.SettingChanged += delegate
            {
                // Turning the guard off calls StopManagedReconnect with the reason text, instead
                // of leaving a managed reconnect to run on. Turning it on starts nothing here.
                if (!EnableReconnectGuard.Value) StopManagedReconnect("Reconnect Guard turned off");
            };
            // The announcement switch is independent of EnableReconnectGuard and keeps its value
            // while the guard is off.
            EnableReconnectAnnouncement = Config.Bind("Reconnect Guard", "EnableReconnectAnnouncement", true,
                "Send a small in-game chat message after GalsaVia auto reconnect succeeds.");
            EnableHostHealthMonitor = Config.Bind("Host Health", "EnableHostHealthMonitor", true,
                "Quiet background checks for long-running lobbies. Most useful for hosts; use /hh run for a manual check.");
            // The first-run default for the community list switch comes from the snapshot, like
            // the cleanup and overlay switches.
            EnableCommunityBanListSync = Config.Bind("Lobby Safety", "EnableCommunityBanListSync", defaults.CommunitySafetyList,
                "On by default. GalsaVia checks the public community safety list locally and adds only verified missing entries to your game's own list. Existing entries are never changed or removed, and a refresh never kicks a player.");
            EnableFocusAnywhere = Config.Bind("Focus Anywhere", "EnableFocusAnywhere", true,
                "Allow focus mode from most places instead of only vanilla focus surfaces.");
            EnableEnhancedPlayerPanel = Config.Bind("Enhanced Player Panel", "EnableEnhancedPlayerPanel", true,
                "Add local @mention and ID-card buttons, plus a verified Steam-ID tooltip on the native green profile button. Native player-panel actions remain available.");
            EnableEnhancedPlayerPanel.SettingChanged += delegate
            {
                // Turning the panel off clears everything PlayerPanelSurfaceController added.
                // Turning it on adds nothing here.
                if (!EnableEnhancedPlayerPanel.Value) PlayerPanelSurfaceController.ClearAll();
            };
            // The panel off handler above clears panel surfaces only. It does not change this
            // entry.
            EnableCloneShield = Config.Bind("Enhanced Player Panel", "EnableCloneShield", true,
                "Send one cautious public alert when someone newly matches your full avatar/outfit or exact styled name. The alert is a clue, not an automatic moderation action.");
            // Bound even though its description says the feature has no effect. This keeps its
            // saved value, and the radius and count entries below keep theirs too.
            EnablePlayerRenderSaver = Config.Bind("Performance", "EnablePlayerRenderSaver", defaults.PlayerRenderSaver,
                "Retired for now (it caused visual glitches); this setting has no effect and nothing is hidden. Kept so the feature can return later.");
            // The overlay's on state and its X and Y offsets default from the snapshot, while
            // refresh, font size and width use literals. 0.25f and 320f make float entries, and 13
            // makes an int entry.
            EnablePerformanceOverlay = Config.Bind("Performance Overlay", "EnablePerformanceOverlay", defaults.PerformanceOverlay,
                "On by default. The draggable FPS/PING/RAM bar with WORK/RELAX; drag it anywhere, or turn it off in Toggles.");
            PerformanceOverlayRefreshSeconds = Config.Bind("Performance Overlay", "RefreshSeconds", 0.25f,
                "Overlay refresh interval. Runtime clamps 0.25 to 5 seconds.");
            PerformanceOverlayFontSize = Config.Bind("Performance Overlay", "FontSize", 13,
                "Overlay font size. Runtime clamps 8 to 32.");
            PerformanceOverlayOffsetX = Config.Bind("Performance Overlay", "OffsetX", defaults.PerformanceOverlayOffsetX,
                "Saved draggable overlay X position.");
            PerformanceOverlayOffsetY = Config.Bind("Performance Overlay", "OffsetY", defaults.PerformanceOverlayOffsetY,
                "Saved draggable overlay Y position.");
            PerformanceOverlayWidth = Config.Bind("Performance Overlay", "Width", 320f,
                "Overlay width. Runtime keeps at least 320 pixels so FPS/PING/RAM remain one straight line.");
            // The plain int literals 45 and 32 make both of these int entries.
            PlayerRenderSaverRadiusMeters = Config.Bind("Performance", "PlayerRenderSaverRadiusMeters",
                45,
                "Player Render Saver keeps remote players inside this distance visible. Safe range 10 to 250 meters.");
            PlayerRenderSaverMaxVisiblePlayers = Config.Bind("Performance", "PlayerRenderSaverMaxVisiblePlayers", 32,
                "Player Render Saver also keeps this many closest remote players visible. Safe range 1 to 128.");
            EnablePingMentions = Config.Bind("Ping Mentions", "EnablePingMentions", true,
                "Highlight personal mentions, offer simple autocomplete, and play a local ping sound when you are mentioned. Lobby-wide pings are limited to the current host and assigned Helpers.");
            EnablePingSound = Config.Bind("Ping Mentions", "EnablePingSound", true,
                "Play the local UI ping sound when a message mentions you.");
            PingHighlightColor = Config.Bind("Ping Mentions", "PingHighlightColor", "9B59B6",
                "Six-character hex color for mentioned-message background highlight.");
            PingMentionColor = Config.Bind("Ping Mentions", "PingMentionColor", "FFD700",
                "Six-character hex color for @mention text.");
            // Free text: this binding accepts any string, including one that is not among the
            // names the description lists.
            PingSoundMode = Config.Bind("Ping Mentions", "PingSoundMode", "ticket",
                "Local mention ping sound: click, change, error, task, or ticket. Default ticket. Use /pingsound off to mute.");
            // All helper IDs live in one string. This method never splits or matches them.
            LobbyHelpers = Config.Bind("Helpers", "LobbyHelpers", string.Empty,
                "Exact SteamID64 values assigned by the current lobby host. Helpers may use @lobby and request host-validated moderation actions.");
            // This is stored beside LobbyHelpers so the helper list is tied to the host who
            // granted it, not carried to another host's lobby.
            LobbyHelperOwnerSteamId = Config.Bind("Helpers", "LobbyHelperOwnerSteamId", string.Empty,
                "Steam ID of the host who granted the helper list; prevents permissions carrying across unrelated hosts.");
            // The legacy helper entries stay bound so their saved values can still be read and
            // imported into Helpers.
            LobbyPingDelegates = Config.Bind("Legacy Helpers", "LobbyPingDelegates", string.Empty,
                "Legacy @lobby helper list. GalsaVia imports matching host-scoped entries into Helpers.");
            // Each legacy list keeps its own owner entry, the same list-and-owner pairing as
            // LobbyHelpers and LobbyHelperOwnerSteamId.
            LobbyPingDelegateOwnerSteamId = Config.Bind("Legacy Helpers", "LobbyPingDelegateOwnerSteamId", string.Empty,
                "Legacy @lobby helper host scope retained for safe migration.");
            LobbyModerationDelegates = Config.Bind("Legacy Helpers", "LobbyModerationDelegates", string.Empty,
                "Legacy moderation helper list. GalsaVia imports matching host-scoped entries into Helpers.");
            LobbyModerationDelegateOwnerSteamId = Config.Bind("Legacy Helpers", "LobbyModerationDelegateOwnerSteamId", string.Empty,
                "Legacy moderation helper host scope retained for safe migration.");
            EnableChatCopy = Config.Bind("Chat Copy", "EnableChatCopy", true,
                "Ctrl-left-click a chat message to copy only its text while plain left-click stays with the vanilla ID card. Right-click remains supported where the game delivers it. Local-only; no names, timestamps, or status labels.");
            EnableChatUrlLinks = Config.Bind("Chat Copy", "EnableChatUrlLinks", true,
                "Highlight safe http/https links. Shift-left-click once copies and warns; repeat within 10 seconds to open. Plain left-click remains the vanilla ID card.");
            EnableMiniMapPlayerLabels = Config.Bind("MiniMap", "EnableMiniMapPlayerLabels", true,
                "Local minimap ID-click helper. Dot click can open ID cards when player index data resolves safely. Floating name labels were removed because they can cause FPS/CPU lag in large lobbies.");
            EnableMiniMapPlayerLabels.SettingChanged += delegate
            {
                // Turning labels off clears the minimap label state at once. Turning them on adds
                // nothing here.
                if (!EnableMiniMapPlayerLabels.Value) MiniMapPlayerLabelPatch.ClearAll();
            };
            // Unlike the labels switch above, friend colors get no handler, so turning them off
            // triggers nothing in this method.
            EnableMiniMapFriendColors = Config.Bind("MiniMap", "EnableMiniMapFriendColors", true,
                "Color Steam friends green on the local minimap using cached Steam relationship checks. Automatically stands down when MinimapFriends is installed.");
            // The theme default comes from the snapshot, and the entry's type is the type of
            // defaults.Theme.
            UiThemePreset = Config.Bind("Style Helper", "UiThemePreset", defaults.Theme,
                "Menu theme: GalsaVia Harbor, Midnight Dock, Vanilla Cream OT, or OG. Midnight Dock is the public default; existing saved choices are preserved.");
            EnableLocalAuditExports = Config.Bind("Local Audit", "EnableLocalAuditExports", false,
                "Optional, off by default. Keeps a local copy of chat and the game log in BepInEx/GalsaViaQoLModSuite/logs, one folder per session. The newest 3 sessions (or 3 days, or 24 MB, whichever comes first) stay as plain files; older ones are zipped into archive and kept 14 days, about 48 MB in total. The whole GalsaVia folder never stays over 1 GB. One session is at most about 20 MB plus 2 snapshots of up to 8 MB. Steam IDs are added only while you host or are a Helper. Never uploaded. Use /auditlog on, off, snapshot or folder.");
            // Unlike the off-only handlers above, this reconciles on every change, in either
            // direction.
            EnableLocalAuditExports.SettingChanged += delegate { SessionAuditController.ReconcileEnabledState(); };
            // The three Internal entries default to empty strings, and none of them is read in
            // this method.
            ConfigMigrationVersion = Config.Bind("Internal", "ConfigMigrationVersion", string.Empty,
                "Tracks one-time GalsaVia QoL default migrations. Safe to ignore.");
            StatusBaseNameLegacyBackup = Config.Bind("Internal", "StatusBaseNameLegacyBackup", string.Empty,
                "One local rollback copy of a malformed pre-0.2.0 styled base repaired by GalsaVia. Safe to leave unchanged.");
            StyleStateMigrationVersion = Config.Bind("Internal", "StyleStateMigrationVersion", string.Empty,
                "Tracks the idempotent pre-0.2.0 style-state repair. Safe to ignore.");
        }
    }
}
