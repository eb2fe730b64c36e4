/*
 * Hides the Steam lobby owner's avatar on this client while the owner publishes a fresh "hide"
 * entry in lobby member data, and puts back every enabled flag it changed once that entry says
 * "show", goes stale or stops matching. Tick throttles the polling and checks the binding,
 * PollOwnerMemberData parses and binds, HideCurrentVisuals disables and snapshots, and RestoreAll
 * writes the snapshots back; these share the static dictionaries and binding fields. The same file
 * caps TMP input field lengths by object name and swaps one constant distance check in two chat
 * methods for a configurable squared range. It also rewrites chat @mentions into coloured labels
 * with an optional ping, and on the minimap adds ID-card click handlers and friend colours on a
 * two-second refresh.
 */
using HarmonyLib;
using Steamworks;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GalsaVia.QoLTweaks.Patches {
    internal static class HostVisibilityProtocolPatch {
        /// <summary>
        /// Each dictionary keeps an object's enabled value from the first time it was hidden; later
        /// hides never overwrite it, so a restore puts back the original state rather than false.
        /// </summary>
        private static readonly Dictionary<Renderer, bool> RendererStates = new Dictionary<Renderer, bool>();
        private static readonly Dictionary<Canvas, bool> CanvasStates = new Dictionary<Canvas, bool>();
        private static readonly Dictionary<TMP_Text, bool> TextStates = new Dictionary<TMP_Text, bool>();
        /// <summary>
        /// AccessTools.Field yields null when a private field is absent, which is why every use
        /// below goes through ?. and a type test.
        /// </summary>
        private static readonly FieldInfo PlayerCanvasesField = AccessTools.Field(typeof(PlayerController), "_canvases");
        private static readonly FieldInfo PlayerCanvasField = AccessTools.Field(typeof(PlayerController), "_playerCanvas");
        private static readonly FieldInfo PlayerNameTextField = AccessTools.Field(typeof(PlayerController), "_playerNameText");
        private static readonly FieldInfo TextBubbleCanvasField = AccessTools.Field(typeof(TextBubbleController), "_textBubbleCanvas");
        private static readonly FieldInfo TextBubbleTextField = AccessTools.Field(typeof(TextBubbleController), "_textBubble");
        private static readonly FieldInfo TextBubbleNameTextField = AccessTools.Field(typeof(TextBubbleController), "_nameText");
        /// <summary>
        /// The owner's player root now being hidden; null means no binding, and Tick then skips its
        /// validation.
        /// </summary>
        private static Transform _hostRoot;
        private static float _nextValidationAt;
        /// <summary>
        /// Starting at -100 makes the 8-second freshness test in Tick fail until a payload has been
        /// accepted.
        /// </summary>
        private static float _lastReceivedAt = -100f;
        /// <summary>
        /// Lets HideCurrentVisuals log only when the total snapshot count changes, not on every
        /// poll.
        /// </summary>
        private static int _lastReportedHiddenCount;
        private static string _ownerSteam = string.Empty;
        private const string MemberDataKey = "galsavia_visibility_v2";
        /// <summary>
        /// Used twice: as the maximum age of the payload's own timestamp and as the longest local
        /// gap Tick allows since the last accepted payload.
        /// </summary>
        private const int MemberDataExpirySeconds = 8;

        /// <summary>
        /// Runs at most every 0.5 s of unscaled time. After polling, a live binding is dropped and
        /// restored if any check fails: lobby gone, owner changed, payload stale, root inactive, or
        /// owner missing from the panel. For example, with a last acceptance at 100.0 s and a tick
        /// at 108.6 s, the gap of 8.6 exceeds 8, so everything is restored.
        /// </summary>
        internal static void Tick() {
            if (Time.unscaledTime < _nextValidationAt) return;
            _nextValidationAt = Time.unscaledTime + 0.5f;
            PollOwnerMemberData();
            // The poll may already have restored and cleared the binding, so a null root ends the
            // tick here.
            if (_hostRoot == null) return;

            var panel = PlayerPanelController.I;
            if (!Plugin.TryGetRescueLobby(out CSteamID lobby)
                || !string.Equals(SteamMatchmaking.GetLobbyOwner(lobby).ToString(), _ownerSteam, StringComparison.Ordinal)
                || Time.unscaledTime - _lastReceivedAt > MemberDataExpirySeconds
                || _hostRoot.gameObject == null
                || !_hostRoot.gameObject.activeInHierarchy
                || panel?.PlayerSteamIDs == null
                || !panel.PlayerSteamIDs.Contains(_ownerSteam)) RestoreAll();
        }

        /// <summary>
        /// A malformed or out-of-window payload returns without touching state, so any existing
        /// hide lasts only until Tick's 8-second expiry restores it. Exceptions are logged and
        /// swallowed, keeping whatever state existed when they were thrown.
        /// </summary>
        private static void PollOwnerMemberData() {
            try {
                // Without Steam or a lobby there is no owner to follow, so hidden visuals are
                // restored at once.
                if (!SteamManager.Initialized || !Plugin.TryGetRescueLobby(out CSteamID lobby) || lobby == CSteamID.Nil) {
                    RestoreAll();
                    return;
                }
                CSteamID owner = SteamMatchmaking.GetLobbyOwner(lobby);
                string ownerSteam = owner.ToString();
                string localSteam = SteamUser.GetSteamID().ToString();
                if (!Core.HostVisibilityReceiverPolicy.ShouldConsumeRemoteOwnerState(ownerSteam, localSteam)) {
                    // Lobby owner instances never consume their own member metadata; any
                    // tracked hidden state is released without replay.
                    ReleaseTrackedStateWithoutRestore("local owner heartbeat ignored");
                    return;
                }

                // A null payload becomes an empty string, which splits into one part and fails the
                // length check below.
                string payload = SteamMatchmaking.GetLobbyMemberData(lobby, owner, MemberDataKey) ?? string.Empty;
                // Format: v2|hide or show|unix_seconds|nonce
                string[] parts = payload.Split('|');
                // Needs exactly four fields, version "v2", mode "hide" or "show", a numeric
                // timestamp and a nonce of 4 to 16 characters; for example "v2|hide|123|ab" is
                // rejected because its nonce has only two characters.
                if (parts.Length != 4 || parts[0] != "v2"
                    || (parts[1] != "hide" && parts[1] != "show")
                    || !long.TryParse(parts[2], out long writtenAt)
                    || parts[3].Length < 4 || parts[3].Length > 16) return;
                // char.IsLetterOrDigit also accepts non-ASCII letters and digits.
                foreach (char ch in parts[3]) if (!char.IsLetterOrDigit(ch)) return;

                // Age uses this machine's UTC clock; the window -2..8 tolerates an owner clock up
                // to two seconds ahead. A payload written nine seconds ago is ignored.
                long age = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - writtenAt;
                if (age < -2 || age > MemberDataExpirySeconds) return;
                _lastReceivedAt = Time.unscaledTime;

                if (parts[1] == "show") {
                    RestoreAll();
                    // RestoreAll sets the throttle to zero; putting the 0.5 s delay back stops the
                    // next Tick from polling again at once.
                    _nextValidationAt = Time.unscaledTime + 0.5f;
                    return;
                }

                var panel = PlayerPanelController.I;
                // Returning here, or at the row checks below, leaves any existing binding in place
                // until Tick's checks release it.
                if (panel?.PlayerSteamIDs == null || panel.PlayerTransforms == null) return;
                // Exactly one active row must carry the owner's ID: two active rows are rejected
                // with a debug log, and none returns silently without hiding.
                int duplicateRows = 0;
                int owningRow = -1;
                // Bounded by the shorter list so both indexes stay valid.
                for (int i = 0; i < panel.PlayerSteamIDs.Count && i < panel.PlayerTransforms.Count; i++) {
                    if (!string.Equals(panel.PlayerSteamIDs[i], ownerSteam, StringComparison.Ordinal)) continue;
                    var candidate = panel.PlayerTransforms[i]?.transform;
                    if (candidate == null || candidate.gameObject == null || !candidate.gameObject.activeInHierarchy) continue;
                    if (owningRow >= 0) duplicateRows++;
                    else owningRow = i;
                }
                if (duplicateRows > 0 || owningRow < 0) {
                    if (duplicateRows > 0) Plugin.Log?.LogDebug("GalsaVia hidden visibility poll rejected duplicate active owner rows.");
                    return;
                }
                Transform playerRoot = panel.PlayerTransforms[owningRow]?.transform;
                if (playerRoot == null) return;

                // Moving to a different row or owner first restores the old avatar, so its
                // snapshots are never mixed with the new one's.
                if (_hostRoot != playerRoot || !string.Equals(_ownerSteam, ownerSteam, StringComparison.Ordinal)) {
                    // A new owner or owner row restores the previous binding before taking over.
                    RestoreAll();
                    _hostRoot = playerRoot;
                    _ownerSteam = ownerSteam;
                }
                _ownerSteam = ownerSteam;
                _lastReceivedAt = Time.unscaledTime;
                // Runs on every accepted "hide" poll, so renderers or texts that appear under the
                // root later are also captured and disabled.
                HideCurrentVisuals();
            } catch (Exception e) {
                Plugin.Log?.LogDebug("GalsaVia hidden visibility poll failed closed: " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Disables every renderer under the root, inactive ones included, then the player's
        /// canvases, name text and speech-bubble parts reached through reflection. Each capture
        /// helper records the original enabled flag only the first time it sees an object.
        /// </summary>
        private static void HideCurrentVisuals() {
            if (_hostRoot == null) return;

            foreach (var renderer in _hostRoot.GetComponentsInChildren<Renderer>(true)) {
                if (renderer == null) continue;
                if (!RendererStates.ContainsKey(renderer)) RendererStates[renderer] = renderer.enabled;
                renderer.enabled = false;
            }

            // The controller may sit on the root or on any descendant, including inactive ones.
            var playerController = _hostRoot.GetComponent<PlayerController>()
                                   ?? _hostRoot.GetComponentInChildren<PlayerController>(true);
            if (playerController != null) {
                // The type pattern fails on null or on a different field type, so a changed or
                // missing field is simply skipped.
                if (PlayerCanvasesField?.GetValue(playerController) is List<Canvas> canvases) {
                    foreach (var canvas in canvases) CaptureAndHideCanvas(canvas);
                }

                // The extra != null uses Unity's overloaded check, which treats destroyed objects
                // as null.
                if (PlayerCanvasField?.GetValue(playerController) is GameObject playerCanvas && playerCanvas != null) {
                    CaptureAndHideCanvas(playerCanvas.GetComponent<Canvas>());
                }

                CaptureAndHideText(PlayerNameTextField?.GetValue(playerController) as TMP_Text);
                var bubble = playerController.GetComponentInChildren<TextBubbleController>(true);
                if (bubble != null) {
                    CaptureAndHideCanvas(TextBubbleCanvasField?.GetValue(bubble) as Canvas);
                    CaptureAndHideText(TextBubbleTextField?.GetValue(bubble) as TMP_Text);
                    CaptureAndHideText(TextBubbleNameTextField?.GetValue(bubble) as TMP_Text);
                }
            }

            // Counts snapshot entries, which can include objects destroyed since they were
            // captured.
            int count = RendererStates.Count + CanvasStates.Count + TextStates.Count;
            if (count != _lastReportedHiddenCount) {
                _lastReportedHiddenCount = count;
                // Only the last four characters of the owner ID reach the log.
                string suffix = _ownerSteam.Length > 4 ? _ownerSteam.Substring(_ownerSteam.Length - 4) : _ownerSteam;
                Plugin.Log?.LogDebug("GalsaVia hidden visibility receiver: owner *" + suffix + ", avatar visuals hidden=" + count + ".");
            }
        }

        private static void CaptureAndHideCanvas(Canvas canvas) {
            if (canvas == null) return;
            if (!CanvasStates.ContainsKey(canvas)) CanvasStates[canvas] = canvas.enabled;
            canvas.enabled = false;
        }

        private static void CaptureAndHideText(TMP_Text text) {
            if (text == null) return;
            if (!TextStates.ContainsKey(text)) TextStates[text] = text.enabled;
            text.enabled = false;
        }

        /// <summary>
        /// Writes each saved flag back, skipping keys Unity reports as destroyed, then clears the
        /// snapshots and the binding. _lastReceivedAt is left as it is, and the throttle is reset
        /// to zero so the next Tick polls immediately.
        /// </summary>
        internal static void RestoreAll() {
            int count = RendererStates.Count + CanvasStates.Count + TextStates.Count;
            foreach (var item in RendererStates) if (item.Key != null) item.Key.enabled = item.Value;
            foreach (var item in CanvasStates) if (item.Key != null) item.Key.enabled = item.Value;
            foreach (var item in TextStates) if (item.Key != null) item.Key.enabled = item.Value;
            ClearVisualSnapshots();
            _hostRoot = null;
            _nextValidationAt = 0f;
            _ownerSteam = string.Empty;
            _lastReportedHiddenCount = 0;
            if (count > 0) Plugin.Log?.LogDebug("GalsaVia hidden visibility receiver: restored=" + count + ".");
        }

        /// <summary>
        /// Drops the snapshots without writing anything back, so objects keep their current enabled
        /// state; unlike RestoreAll it also expires freshness and leaves the throttle alone.
        /// </summary>
        private static void ReleaseTrackedStateWithoutRestore(string reason) {
            int count = RendererStates.Count + CanvasStates.Count + TextStates.Count;
            ClearVisualSnapshots();
            _hostRoot = null;
            _ownerSteam = string.Empty;
            _lastReceivedAt = -100f;
            _lastReportedHiddenCount = 0;
            if (count > 0) Plugin.Log?.LogDebug("GalsaVia hidden visibility receiver: released=" + count + " without replay (" + reason + ").");
        }

        private static void ClearVisualSnapshots() {
            RendererStates.Clear();
            CanvasStates.Clear();
            TextStates.Clear();
        }
    }

    /// <summary>
    /// After any TMP input field enables, the policy maps the field's object name to a limit; a
    /// null result keeps the field's own characterLimit.
    /// </summary>
    [HarmonyPatch(typeof(TMP_InputField))]
    internal static class InputFieldLimitPatch {
        [HarmonyPatch("OnEnable")]
        [HarmonyPostfix]
        static void OnEnablePostfix(TMP_InputField __instance) {
            if (__instance == null) return;
            var limit = Core.InputFieldLimitPolicy.GetLimit(
                __instance.name,
                Plugin.LockedMaxIdCardCharacters,
                Plugin.LockedMaxSessionNameCharacters,
                Plugin.LockedMaxChatCharacters);
            if (limit.HasValue) __instance.characterLimit = limit.Value;
        }
    }

    /// <summary>
    /// HasExpectedCoverage records whether the transpiler found and replaced exactly one distance
    /// constant, and is set when Harmony runs the transpiler during patching.
    /// </summary>
    [HarmonyPatch(typeof(TextBubbleController), "ShowTextBubble_Original_1")]
    internal static class LocalChatBubbleRangePatch {
        internal static bool HasExpectedCoverage { get; private set; }
        [HarmonyTranspiler]
        static System.Collections.Generic.IEnumerable<CodeInstruction> ShowTextBubbleTranspiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions) {
            List<CodeInstruction> output = LocalChatRangeTranspiler.Apply(instructions, "speech bubble", out bool applied);
            HasExpectedCoverage = applied;
            return output;
        }
    }

    [HarmonyPatch(typeof(TextChannelManager), "OnChannelMessageReceived")]
    internal static class LocalChatRangePatch {
        internal static bool HasExpectedCoverage { get; private set; }
        [HarmonyTranspiler]
        static System.Collections.Generic.IEnumerable<CodeInstruction> OnChannelMessageReceivedTranspiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions) {
            List<CodeInstruction> output = LocalChatRangeTranspiler.Apply(instructions, "chat window", out bool applied);
            HasExpectedCoverage = applied;
            return output;
        }
    }

    internal static class LocalChatRangeTranspiler {
        /// <summary>
        /// Turns each instruction into an opcode name and operand text for the policy, which
        /// returns matching indexes. Anything other than one match returns the list unchanged with
        /// a warning. On a match the constant load becomes a call to a static, parameterless method
        /// returning float, so the stack still holds one float. Because the same instruction object
        /// is edited, its labels and exception blocks stay attached.
        /// </summary>
        internal static List<CodeInstruction> Apply(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions,
            string place,
            out bool applied) {
            List<CodeInstruction> output = new List<CodeInstruction>(instructions);
            var opcodes = output.Select(instruction => instruction.opcode.Name).ToArray();
            var operands = output.Select(instruction => DescribeOperand(instruction)).ToArray();
            var gateIndexes = Core.LocalChatRangePolicy.FindGateConstantIndexes(opcodes, operands);
            applied = gateIndexes.Length == 1;
            if (!applied) {
                Plugin.Log?.LogWarning("Local chat range (" + place + ") expected one 5 m distance check but found " + gateIndexes.Length + "; it keeps the game's range.");
                return output;
            }

            var instruction = output[gateIndexes[0]];
            instruction.opcode = OpCodes.Call;
            instruction.operand = AccessTools.Method(typeof(LocalChatRangeTranspiler), nameof(CurrentSquaredMeters));
            return output;
        }

        /// <summary>
        /// Because the patched code calls this on every run, a changed setting takes effect without
        /// repatching.
        /// </summary>
        internal static float CurrentSquaredMeters() {
            return Plugin.LocalChatRangeSquaredMeters;
        }

        /// <summary>
        /// Floats use round-trip "R" with the invariant culture, so 25f is "25" and decimals always
        /// use '.', whatever the user's locale.
        /// </summary>
        private static string DescribeOperand(CodeInstruction instruction) {
            return instruction.operand is float number
                ? number.ToString("R", CultureInfo.InvariantCulture)
                : (instruction.operand?.ToString() ?? string.Empty);
        }
    }

    /// <summary>
    /// Prefix on the five-argument AddMessageUI overload; text and userName are replaced by
    /// reference before the original builds the message.
    /// </summary>
    [HarmonyPatch(typeof(TextChannelManager), nameof(TextChannelManager.AddMessageUI),
        new Type[] { typeof(string), typeof(string), typeof(bool), typeof(int), typeof(bool) })]
    internal static class MentionHighlighterPatch {
        static readonly Regex MentionRegex = Core.MentionNamePolicy.MentionReferenceRegex;

        [HarmonyPrefix]
        static void Prefix(ref string text, ref string userName, bool isLocal, int senderIndex) {
            // Slash commands, blank messages, a negative sender index and a disabled or missing
            // setting all leave the message untouched.
            if (Plugin.EnablePingMentions == null || !Plugin.EnablePingMentions.Value) return;
            if (string.IsNullOrWhiteSpace(text) || text.StartsWith("/", StringComparison.Ordinal)) return;
            if (senderIndex < 0) return;

            try {
                string localName = Core.PlayerMentionProvider.GetLocalPlayerName();
                bool shouldPing = false;
                string mentionColor = "#" + Plugin.GetPingMentionColor();

                // Group 1 is the requested name. "@lobby" is styled and pings only for a sender
                // the plugin authorises; an unauthorised sender or an unresolved name keeps the
                // original match text.
                text = MentionRegex.Replace(text, match => {
                    string requestedName = match.Groups[1].Value;

                    if (string.Equals(requestedName, "lobby", StringComparison.OrdinalIgnoreCase)) {
                        if (!Plugin.IsLobbyMassPingAuthorized(ChatSenderContextPatch.CurrentSenderSteamId)) return match.Value;
                        shouldPing = true;
                        return "<size=115%><b><color=" + mentionColor + ">@lobby</color></b></size>";
                    }

                    string actualName = Core.PlayerMentionProvider.FindBestMentionMatch(requestedName);
                    if (string.IsNullOrWhiteSpace(actualName)) return match.Value;

                    string displayName = Core.MentionNamePolicy.ToMentionDisplayLabel(actualName);
                    if (Core.MentionNamePolicy.IsLocalMentionMatch(actualName, localName, requestedName)) {
                        shouldPing = true;
                    }

                    // Falls back to a label built from the requested name when the resolved
                    // display label is blank.
                    string displayLabel = string.IsNullOrWhiteSpace(displayName) ? Core.MentionNamePolicy.ToMentionDisplayName(requestedName) : displayName;
                    return "<size=115%><b><color=" + mentionColor + ">@" + displayLabel + "</color></b></size>";
                });

                if (shouldPing) {
                    // The highlight colour is followed by "30", so a six-digit "RRGGBB" value
                    // becomes the eight-digit "#RRGGBB30" with that pair as alpha. The sound plays
                    // once per message, however many mentions it holds.
                    text = "<mark=#" + Plugin.GetPingHighlightColor() + "30><b><color=" + mentionColor + ">[PING]</color></b> " + text + "</mark>";
                    userName = "<b><color=" + mentionColor + ">" + userName + "</color></b>";
                    MentionPingController.PlayConfiguredPing();
                }
            }
            catch (Exception e) {
                Plugin.Log?.LogWarning("Ping Mentions skipped message highlight safely: " + e.GetType().Name + ": " + e.Message);
            }
        }
    }

    /// <summary>
    /// Postfix on minimap position updates, throttled to one refresh every two seconds of unscaled
    /// time.
    /// </summary>
    [HarmonyPatch(typeof(MapManager), nameof(MapManager.UpdatePosition))]
    internal static class MiniMapPlayerLabelPatch {
        private static readonly FieldInfo PlayerIconsField = AccessTools.Field(typeof(MapManager), "_playerIcons");
        private const float RefreshIntervalSeconds = 2f;
        private const float FailureLogRepeatSeconds = 30f;
        /// <summary>
        /// When a plugin with this GUID is loaded, friend colouring is skipped here.
        /// </summary>
        private const string MiniMapFriendsGuid = "com.modauthor.minimapfriends";
        private static readonly Color FriendColor = new Color(0.24f, 0.86f, 0.35f, 1f);
        private static readonly Dictionary<string, bool> FriendCache =
            new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// Both maps are keyed by the icon GameObject's instance ID, since pooled icons can be
        /// reused for other players.
        /// </summary>
        private static readonly Dictionary<int, MiniMapIdCardClickHandler> OwnedHandlersByIconInstanceId =
            new Dictionary<int, MiniMapIdCardClickHandler>();
        private static readonly Dictionary<int, bool> AppliedFriendColorStateByIconInstanceId =
            new Dictionary<int, bool>();
        private static float _nextRefreshAt;
        private static float _nextFailureLogAt;

        [HarmonyPostfix]
        static void Postfix(MapManager __instance) {
            if (__instance == null) return;
            if (Time.unscaledTime < _nextRefreshAt) return;
            _nextRefreshAt = Time.unscaledTime + RefreshIntervalSeconds;

            try {
                if (!(PlayerIconsField?.GetValue(__instance) is List<RectTransform> icons) || icons.Count == 0) return;

                var panel = PlayerPanelController.I;
                bool applyFriendColors = Plugin.ShouldApplyMiniMapFriendColors
                    && !BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(MiniMapFriendsGuid);
                if ((!Plugin.ShouldApplyMiniMapPlayerLabels && !applyFriendColors)
                    || panel == null || panel.IDInfos == null || panel.PlayerSteamIDs == null
                    || panel.PlayerIDs == null || panel.PlayerTransforms == null
                    || panel.PlayerItemControllers == null) {
                    // Handlers are removed when both features are off or any panel list is
                    // missing; icon colours are not changed here.
                    SetAllIconEnhancementsEnabled(icons, false);
                    return;
                }

                // The smallest of all six lists, so every index below it is valid in each. For
                // example, six icons with five Steam IDs give five, and the sixth icon loses its
                // click handler.
                int playerCount = Math.Min(icons.Count, Math.Min(panel.IDInfos.Count,
                    Math.Min(panel.PlayerSteamIDs.Count,
                    Math.Min(panel.PlayerIDs.Count,
                    Math.Min(panel.PlayerTransforms.Count, panel.PlayerItemControllers.Count)))));
                for (int i = 0; i < icons.Count; i++) {
                    var icon = icons[i];
                    if (icon == null) continue;
                    if (i >= playerCount) {
                        ConfigureIconClick(icon, -1, string.Empty, string.Empty, null, null, false);
                        continue;
                    }
                    string steam = panel.PlayerSteamIDs[i] ?? string.Empty;
                    string purrId = Core.PurrNetPlayerIdPolicy.Format(panel.PlayerIDs[i].id);
                    var networkTransform = panel.PlayerTransforms[i];
                    var itemController = panel.PlayerItemControllers[i];
                    // The click is enabled only for a 64-bit Steam ID with a non-empty formatted
                    // player ID and an existing transform and row.
                    bool hasIntegrityBoundCard = Core.ModerationProtocolPolicy.IsSteamId64(steam)
                        && !string.IsNullOrWhiteSpace(purrId)
                        && networkTransform != null
                        && itemController != null;
                    ConfigureIconClick(
                        icon,
                        i,
                        steam,
                        purrId,
                        itemController,
                        networkTransform,
                        Plugin.ShouldApplyMiniMapPlayerLabels && hasIntegrityBoundCard);

                    var graphic = icon.GetComponent<Graphic>();
                    if (graphic != null) {
                        ApplyFriendColorIfChanged(icon, graphic, applyFriendColors && IsSteamFriendCached(steam));
                    }
                }
            }
            catch (Exception e) {
                if (Time.unscaledTime >= _nextFailureLogAt) {
                    _nextFailureLogAt = Time.unscaledTime + FailureLogRepeatSeconds;
                    Plugin.Log?.LogWarning("MiniMap ID Click skipped safely: " + e.GetType().Name + ": " + e.Message);
                }
            }
        }

        /// <summary>
        /// Non-numeric IDs are cached as false. A friendship change is seen only after the cache is
        /// cleared by overflow or ClearAll.
        /// </summary>
        private static bool IsSteamFriendCached(string steamId) {
            if (string.IsNullOrWhiteSpace(steamId)) return false;
            // SteamFriends.GetFriendRelationship is not free, so the result is
            // cached per Steam ID.
            if (FriendCache.TryGetValue(steamId, out bool cached)) return cached;

            bool isFriend = UInt64.TryParse(steamId, out UInt64 id)
                && SteamFriends.GetFriendRelationship(new CSteamID(id)) == EFriendRelationship.k_EFriendRelationshipFriend;
            // Cleared in full once it holds more than 256 entries, so it never grows past 257.
            if (FriendCache.Count > 256) FriendCache.Clear();
            FriendCache[steamId] = isFriend;
            return isFriend;
        }

        /// <summary>
        /// Sets the colour when the friend state for this icon changes, or when something else has
        /// changed the graphic's colour. The policy may then move the icon to the last sibling,
        /// which Unity UI draws above its siblings.
        /// </summary>
        private static void ApplyFriendColorIfChanged(RectTransform icon, Graphic graphic, bool isFriend) {
            if (icon == null || graphic == null) return;
            int iconId = icon.gameObject.GetInstanceID();
            var desired = isFriend ? FriendColor : Color.white;
            // Track the applied friend state per icon instance so a toggle never leaves a stale green.
            if (!AppliedFriendColorStateByIconInstanceId.TryGetValue(iconId, out bool appliedFriend)
                || appliedFriend != isFriend) {
                graphic.color = desired;
                if (AppliedFriendColorStateByIconInstanceId.Count > 256) {
                    AppliedFriendColorStateByIconInstanceId.Clear();
                }
                AppliedFriendColorStateByIconInstanceId[iconId] = isFriend;
            } else if (graphic.color != desired) {
                graphic.color = desired;
            }
            var parent = icon.parent;
            if (Core.MiniMapFriendVisualPolicy.ShouldMoveToLastSibling(
                isFriend,
                icon.GetSiblingIndex(),
                parent == null ? 0 : parent.childCount)) {
                icon.SetAsLastSibling();
            }
        }

        /// <summary>
        /// Looks first for the handler this patch recorded for the icon, then for any handler
        /// component already on it. When disabled, that handler is destroyed; otherwise it is
        /// reused or added, recorded against the icon ID and given the row and transform it is
        /// expected to match.
        /// </summary>
        private static void ConfigureIconClick(RectTransform icon, int playerIndex, string steamId, string playerId,
            PlayerItemController expectedRow, PurrNet.NetworkTransform expectedTransform,
            bool enabled) {
            if (icon == null) return;
            int iconId = icon.gameObject.GetInstanceID();
            OwnedHandlersByIconInstanceId.TryGetValue(iconId, out MiniMapIdCardClickHandler handler);
            // Pooled map icons can outlive panel changes; a disabled icon never keeps a stale handler.
            if (handler == null) handler = icon.GetComponent<MiniMapIdCardClickHandler>();
            if (!enabled) {
                if (handler != null) handler.DisableAndDestroy();
                return;
            }
            if (handler == null) handler = icon.gameObject.AddComponent<MiniMapIdCardClickHandler>();
            OwnedHandlersByIconInstanceId[iconId] = handler;
            handler.SetOwnerIconInstanceId(iconId);
            handler.Configure(playerIndex, steamId, playerId, expectedRow, expectedTransform, enabled);
        }

        /// <summary>
        /// Forwards to NativeIdCardController with the "minimap-id" source tag and the OrdinaryUser
        /// caller kind, passing the expected row and transform along.
        /// </summary>
        internal static void OpenIdCardFromMiniMap(
            int playerIndex,
            string steamId,
            string playerId,
            PlayerItemController expectedRow,
            PurrNet.NetworkTransform expectedTransform) {
            NativeIdCardController.TryOpen(
                "minimap-id",
                steamId,
                playerIndex,
                playerId,
                expectedRow,
                expectedTransform,
                true,
                Core.NativeIdCardCallerKind.OrdinaryUser);
        }

        /// <summary>
        /// Destroys every handler found on the listed icons, whether or not it is in the
        /// owned-handler map.
        /// </summary>
        private static void SetAllIconEnhancementsEnabled(List<RectTransform> icons, bool enabled) {
            foreach (var icon in icons) {
                if (icon == null) continue;
                var handler = icon.GetComponent<MiniMapIdCardClickHandler>();
                if (handler != null) handler.DisableAndDestroy();
            }
        }

        /// <summary>
        /// The handlers are copied and the map cleared before any handler is destroyed, so the loop
        /// walks the copy. Zeroing both timers lets the next map update refresh and log again at
        /// once.
        /// </summary>
        internal static void ClearAll() {
            var handlers = new List<MiniMapIdCardClickHandler>(OwnedHandlersByIconInstanceId.Values);
            OwnedHandlersByIconInstanceId.Clear();
            foreach (var handler in handlers) {
                if (handler != null) handler.DisableAndDestroy();
            }
            FriendCache.Clear();
            AppliedFriendColorStateByIconInstanceId.Clear();
            _nextRefreshAt = 0f;
            _nextFailureLogAt = 0f;
        }

        /// <summary>
        /// Removes the entry only if it still points to this exact handler, so a replaced handler
        /// cannot unregister its successor.
        /// </summary>
        internal static void UnregisterOwnedHandler(int iconInstanceId, MiniMapIdCardClickHandler handler) {
            if (OwnedHandlersByIconInstanceId.TryGetValue(iconInstanceId, out var current) && current == handler) {
                OwnedHandlersByIconInstanceId.Remove(iconInstanceId);
            }
        }
    }
}
