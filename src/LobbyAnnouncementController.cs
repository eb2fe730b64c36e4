/*
 * Three features share this code. LobbyAnnouncementController writes a short text into the local
 * player's Steam lobby member data. On a throttled Poll it scans the members and accepts entries
 * only from the lobby owner and from published helpers. It drops entries already seen by sender
 * and nonce and rate-limits each sender before showing a toast and a local notification; the same
 * pass shows the host's message of the day once per visit. MentionPingController watches the
 * focused chat input, offers up to five @mention suggestions in an IMGUI popup and completes one
 * on Tab or click. MenuDisplayScaleRuntime resolves the menu scale on every read and applies it to
 * GUI.matrix between paired Apply and Restore calls.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Cinemachine;
using HarmonyLib;
using PurrNet;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using GalsaVia.QoLTweaks.Core;
using GameControlsSettings = ControlsSettings;
using GameTextWindow = TextWindow;

namespace GalsaVia.QoLTweaks
{
    /// <summary>
    /// Announcements travel through this client's own lobby member data under "galsavia_announce".
    /// Each Send overwrites the previous one, and receivers read only the host's and the published
    /// helpers' values.
    /// </summary>
    internal static class LobbyAnnouncementController
    {
        /// <summary>
        /// Poll does its Steam reads at most once per this many seconds of the caller's clock.
        /// </summary>
        private const float PollIntervalSeconds = 2f;
        /// <summary>
        /// Keys are sender id, '|', nonce; Add returning false is how a repeated announcement is
        /// skipped. Cleared whenever the lobby changes.
        /// </summary>
        private static readonly HashSet<string> SeenAnnouncements = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Steam time at which the last announcement from each sender id was accepted, fed to
        /// ShouldAcceptFromSender as a per-sender rate limit; cleared together with
        /// SeenAnnouncements.
        /// </summary>
        private static readonly Dictionary<string, long> LastAcceptedBySender =
            new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// Time before which Poll returns at once; it starts at 0, so the first call runs.
        /// </summary>
        private static float _nextPollAt;
        /// <summary>
        /// Decimal lobby id that the two collections above currently describe.
        /// </summary>
        private static string _seenLobbyKey = string.Empty;
        /// <summary>
        /// Visit key for which the MOTD has been shown or deliberately suppressed.
        /// </summary>
        private static string _motdShownForVisit = string.Empty;
        /// <summary>
        /// Steam time of this client's last successful Send, checked by CanSend; 0 until the first
        /// send.
        /// </summary>
        private static long _lastSentUnixSeconds;

        /// <summary>
        /// Checks run in order: empty text, sender role, send rate, then lobby membership. Each
        /// failure returns a user-facing message and leaves all state unchanged. On success the
        /// text is written to member data, replacing any earlier announcement from this client.
        /// </summary>
        internal static string Send(string rawText)
        {
            string text = LobbyAnnouncementPolicy.Sanitize(rawText);
            if (text.Length == 0)
                return "Announce: add a short message, like /announce Restarting in 5 minutes.";
            bool isHost;
            // Only the host or a helper whose assignment is ready may send; isHost picks the toast
            // wording below.
            LobbySafetyAccessState accessState =
                SteamIdModerationController.GetLocalAccessState(out isHost, out _);
            if (accessState != LobbySafetyAccessState.Host &&
                accessState != LobbySafetyAccessState.HelperReady)
            {
                return "Announce: only the lobby host or a Helper the host assigned can " +
                       "send announcements.";
            }
            // Same Steam-or-local clock that Poll uses, so senders and receivers compare
            // timestamps on one scale.
            long now = SteamNowUnixSeconds();
            if (!LobbyAnnouncementPolicy.CanSend(_lastSentUnixSeconds, now))
            {
                return "Announce: please wait " +
                       LobbyAnnouncementPolicy.MinSecondsBetweenSends +
                       " seconds between announcements.";
            }
            if (!Plugin.TryGetRescueLobby(out CSteamID lobby) || lobby == CSteamID.Nil)
                return "Announce: you need to be in a lobby first.";
            // The first 16 hex digits of a new GUID form the nonce that receivers deduplicate on.
            string nonce = Guid.NewGuid().ToString("N").Substring(0, 16);
            SteamMatchmaking.SetLobbyMemberData(
                lobby,
                LobbyAnnouncementPolicy.MemberDataKey,
                LobbyAnnouncementPolicy.Build(now, nonce, text));
            // Recorded only after the write, so a refused attempt never starts the cooldown.
            _lastSentUnixSeconds = now;
            string localId = ((ulong)SteamUser.GetSteamID()).ToString(
                System.Globalization.CultureInfo.InvariantCulture);
            // When the sender is host or helper, its own Poll reads this entry back; marking it
            // seen stops the toast shown below from appearing twice.
            SeenAnnouncements.Add(localId + "|" + nonce);
            Plugin.Instance?.ShowHostAnnouncementToast(
                LobbyAnnouncementPolicy.FormatToast(isHost, text));
            return "Announcement sent to everyone with GalsaVia QoL: " + text;
        }

        /// <summary>
        /// Shows the owner's MOTD to non-owners at most once per lobby visit. The visit is marked
        /// done when the quiet-reconnect rule suppresses it or after a successful parse. A missing
        /// or unparsable MOTD leaves the visit unmarked, so a later poll in the same visit can
        /// still show it.
        /// </summary>
        private static void ShowHostMotdOncePerVisit(CSteamID lobby, string owner)
        {
            string localId = ((ulong)SteamUser.GetSteamID()).ToString(
                System.Globalization.CultureInfo.InvariantCulture);
            if (string.Equals(owner, localId, StringComparison.Ordinal))
                return;
            if (!Plugin.TryGetCurrentLobbyVisitKey(out string visitKey) ||
                !LobbyMotdPolicy.ShouldShow(visitKey, _motdShownForVisit)) return;
            if (!WelcomeRepeatPolicy.ShouldShowHostMessage(
                    Plugin.IsQuietReconnectVisit(visitKey)))
            {
                _motdShownForVisit = visitKey;
                return;
            }
            // The MOTD is read from lobby-wide data, not member data, and is parsed against the
            // owner id.
            string rawJson = SteamMatchmaking.GetLobbyData(lobby, "galsavia_motd");
            if (!LobbyMotdPolicy.TryParse(rawJson, owner, out string motd)) return;
            _motdShownForVisit = visitKey;
            string notification = LobbyMotdPolicy.FormatToast(motd);
            Plugin.Instance?.ShowHostAnnouncementToast(notification);
            Plugin.AddLocalNotification(notification);
        }

        /// <summary>
        /// Prefers Steam's server time so clients agree; a zero result or any exception falls back
        /// to this machine's UTC clock.
        /// </summary>
        private static long SteamNowUnixSeconds()
        {
            try
            {
                uint steamTime = SteamUtils.GetServerRealTime();
                if (steamTime != 0) return steamTime;
            }
            catch (Exception) { }
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        /// <summary>
        /// now is the caller's time in seconds. Example: a call at 10.5 runs and sets the next run
        /// to 12.5, so calls at 11 and 12 return early.
        /// </summary>
        internal static void Poll(float now)
        {
            if (now < _nextPollAt) return;
            _nextPollAt = now + PollIntervalSeconds;
            try
            {
                if (!Plugin.TryGetRescueLobby(out CSteamID lobby) ||
                    lobby == CSteamID.Nil || !SteamManager.Initialized)
                    return;
                string lobbyKey = ((ulong)lobby).ToString(
                    System.Globalization.CultureInfo.InvariantCulture);
                // Entering a different lobby drops dedupe and rate state, so nonces and timestamps
                // from the old lobby cannot block new ones.
                if (!string.Equals(_seenLobbyKey, lobbyKey, StringComparison.Ordinal))
                {
                    _seenLobbyKey = lobbyKey;
                    SeenAnnouncements.Clear();
                    LastAcceptedBySender.Clear();
                }
                string owner = ((ulong)SteamMatchmaking.GetLobbyOwner(lobby)).ToString(
                    System.Globalization.CultureInfo.InvariantCulture);
                // Called before the member scan, so in a given pass the MOTD toast is raised
                // before any announcement toasts.
                ShowHostMotdOncePerVisit(lobby, owner);
                HashSet<string> helpers = SteamIdModerationController.GetPublishedHelpers(lobby, owner);
                // One timestamp for the whole pass, used both to validate entries and as the
                // accepted time recorded per sender.
                long steamNow = SteamNowUnixSeconds();
                int memberCount = SteamMatchmaking.GetNumLobbyMembers(lobby);
                for (int memberIndex = 0; memberIndex < memberCount; memberIndex++)
                {
                    CSteamID member = SteamMatchmaking.GetLobbyMemberByIndex(lobby, memberIndex);
                    string memberId = ((ulong)member).ToString(
                        System.Globalization.CultureInfo.InvariantCulture);
                    bool isHost = string.Equals(memberId, owner, StringComparison.Ordinal);
                    // Members who are neither owner nor published helper are ignored, whatever
                    // their member data holds.
                    if (!isHost && !helpers.Contains(memberId)) continue;
                    string rawAnnouncement = SteamMatchmaking.GetLobbyMemberData(
                        lobby, member, LobbyAnnouncementPolicy.MemberDataKey);
                    if (!LobbyAnnouncementPolicy.TryParse(
                            rawAnnouncement,
                            steamNow,
                            out LobbyAnnouncement announcement)) continue;
                    // The nonce is marked seen before the rate check, so an announcement refused
                    // by ShouldAcceptFromSender is not retried on later polls.
                    if (!SeenAnnouncements.Add(memberId + "|" + announcement.Nonce)) continue;
                    // 0 for a sender with no accepted announcement in this lobby.
                    long lastSenderTimestamp =
                        LastAcceptedBySender.TryGetValue(memberId, out long previousTimestamp)
                            ? previousTimestamp
                            : 0L;
                    if (!LobbyAnnouncementPolicy.ShouldAcceptFromSender(
                            lastSenderTimestamp,
                            steamNow)) continue;
                    // Stores the receive time, not the announcement's own timestamp.
                    LastAcceptedBySender[memberId] = steamNow;
                    string notification = LobbyAnnouncementPolicy.FormatToast(
                        isHost,
                        announcement.Text);
                    Plugin.Instance?.ShowHostAnnouncementToast(notification);
                    Plugin.AddLocalNotification(notification);
                }
            }
            catch (Exception exception)
            {
                // Any failure abandons only this pass; _nextPollAt is already advanced, so the
                // next attempt comes after the interval.
                Plugin.Log?.LogDebug("Lobby announcement poll skipped: " +
                                     exception.GetType().Name + ": " + exception.Message);
            }
        }
    }

    /// <summary>
    /// Update refreshes suggestions only when the chat text, caret or lobby access change; OnGUI
    /// draws them; Tab or a click inserts a mention.
    /// </summary>
    internal sealed class MentionPingController : MonoBehaviour
    {
        private const float AutocompleteCooldownSeconds = 0.15f;
        private const int MaxSuggestions = 5;

        /// <summary>
        /// -1 so the first Tab is never blocked by the cooldown.
        /// </summary>
        private float _lastAutocompleteAt = -1f;
        private GUIStyle _popupStyle;
        private GUIStyle _popupHeaderStyle;
        private GUIStyle _popupButtonStyle;
        /// <summary>
        /// Current popup entries; when empty, OnGUI draws nothing.
        /// </summary>
        private IReadOnlyList<string> _suggestions = Array.Empty<string>();
        private int _mentionStart = -1;
        private int _mentionCaret = -1;
        private string _mentionQuery = string.Empty;
        /// <summary>
        /// Reset to empty text and caret -1 whenever the feature is off or the input unfocused, so
        /// regaining focus always forces a refresh.
        /// </summary>
        private string _lastObservedInputText = string.Empty;
        private int _lastObservedCaret = -1;
        private string _lastThemeKey = string.Empty;
        private int _renderedTextureGeneration;
        /// <summary>
        /// Part of the change check, so a change in lobby access re-runs RefreshSuggestions even
        /// when text and caret stay the same.
        /// </summary>
        private bool _lastLobbyPingAccess;

        private void Update()
        {
            if (Plugin.EnablePingMentions == null || !Plugin.EnablePingMentions.Value)
            {
                ClearSuggestions();
                _lastObservedInputText = string.Empty;
                _lastObservedCaret = -1;
                return;
            }

            TMP_InputField input = GetChatInput();
            if (input == null || !input.isFocused)
            {
                ClearSuggestions();
                _lastObservedInputText = string.Empty;
                _lastObservedCaret = -1;
                return;
            }

            string currentText = input.text ?? string.Empty;
            int currentCaret = input.caretPosition;
            bool currentLobbyAccess = Plugin.CanUseLobbySafety(out _);
            if (!string.Equals(currentText, _lastObservedInputText, StringComparison.Ordinal) ||
                currentCaret != _lastObservedCaret ||
                currentLobbyAccess != _lastLobbyPingAccess)
            {
                _lastObservedInputText = currentText;
                _lastObservedCaret = currentCaret;
                _lastLobbyPingAccess = currentLobbyAccess;
                RefreshSuggestions(input);
            }

            // Tab completes at most once per cooldown window, measured in unscaled time so the
            // game's time scale does not affect it.
            if (!Input.GetKeyDown(KeyCode.Tab) || Time.unscaledTime - _lastAutocompleteAt < AutocompleteCooldownSeconds)
                return;

            // With no suggestions, the empty preferred match makes TryAutocomplete fall back to
            // FindBestMentionMatch.
            if (TryAutocomplete(input, _suggestions.Count > 0 ? _suggestions[0] : string.Empty))
                _lastAutocompleteAt = Time.unscaledTime;
        }

        private void OnGUI()
        {
            if (_suggestions == null || _suggestions.Count == 0)
                return;

            EnsurePopupStyles();
            const float width = 340f;
            // The popup is sized to its content and anchored near the bottom-left. With 3
            // suggestions the height is 44 + 90 = 134, and on a 1080-pixel screen y = 1080 - 134 -
            // 118 = 828; the floor of 36 keeps it on screen when the window is short.
            float height = 44f + _suggestions.Count * 30f;
            float x = 36f;
            float y = Mathf.Max(36f, Screen.height - height - 118f);
            GUILayout.BeginArea(new Rect(x, y, width, height), _popupStyle);
            GUILayout.Label("GalsaVia @ mention suggestions - Tab completes the first match", _popupHeaderStyle);
            for (int index = 0; index < _suggestions.Count; index++)
            {
                string suggestion = _suggestions[index];
                GUIContent content = new GUIContent(
                    suggestion.Equals("lobby", StringComparison.OrdinalIgnoreCase)
                        ? "@lobby - ping everyone using compatible ping mods"
                        : "@" + suggestion,
                    "Click or press Tab to complete the mention.");
                if (GUILayout.Button(content, _popupButtonStyle, GUILayout.Height(26f)))
                {
                    // Re-fetched because OnGUI holds no input reference; a click passes its own
                    // suggestion instead of the first match.
                    TMP_InputField input = GetChatInput();
                    if (input != null)
                        TryAutocomplete(input, suggestion);
                }
            }
            GUILayout.EndArea();
        }

        /// <summary>
        /// Maps the configured mode to an SFXManager sound, and any unrecognised mode plays the
        /// click. Does nothing when the ping sound setting is off or missing, and logs instead of
        /// throwing on failure.
        /// </summary>
        public static void PlayConfiguredPing()
        {
            if (Plugin.EnablePingSound == null || !Plugin.EnablePingSound.Value) return;
            try
            {
                SFXManager sfx = MonoSingleton<SFXManager>.I;
                if (sfx != null)
                {
                    switch (Plugin.GetPingSoundMode())
                    {
                        case "change": sfx.PlayUIChange(); break;
                        case "error": sfx.PlayUIError(); break;
                        case "task": sfx.PlayTaskComplete(); break;
                        case "ticket": sfx.PlayEarnTicket(); break;
                        default: sfx.PlayUIClick(); break;
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("Ping Mentions sound skipped safely: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static TMP_InputField GetChatInput()
        {
            // Any failure reaching the UI manager is treated as no chat input.
            try { return MonoSingleton<UIManager>.I?.MessageInput; }
            catch { return null; }
        }

        private void RefreshSuggestions(TMP_InputField input)
        {
            if (!TryFindMentionContext(input, out int atIndex, out int caret, out string query))
            {
                ClearSuggestions();
                return;
            }

            _mentionStart = atIndex;
            _mentionCaret = caret;
            _mentionQuery = query;
            _suggestions = PlayerMentionProvider.FindMentionMatches(query, MaxSuggestions);
        }

        private static bool TryAutocomplete(TMP_InputField input, string preferredMatch)
        {
            // The context is read again from the live input, so a suggestion cannot be spliced in
            // at a stale position.
            if (!TryFindMentionContext(input, out int atIndex, out int caret, out string query))
                return false;

            string match = string.IsNullOrWhiteSpace(preferredMatch)
                ? PlayerMentionProvider.FindBestMentionMatch(query)
                : preferredMatch;
            if (string.IsNullOrWhiteSpace(match))
                return false;

            bool lobbyPingAllowed;
            // Completing the lobby mention also requires lobby safety access.
            if (string.Equals(match, "lobby", StringComparison.OrdinalIgnoreCase) &&
                !Plugin.CanUseLobbySafety(out lobbyPingAllowed))
                return false;

            string mentionName = MentionNamePolicy.ToMentionInsertionToken(match);
            if (string.IsNullOrWhiteSpace(mentionName))
                return false;

            string currentText = input.text ?? string.Empty;
            string before = currentText.Substring(0, atIndex);
            string after = currentText.Substring(caret);
            string replacement = "@" + mentionName + " ";
            input.text = before + replacement + after;
            input.caretPosition = before.Length + replacement.Length;
            // Selecting and reactivating keeps focus in the chat field after the programmatic edit
            // or a button click.
            input.Select();
            input.ActivateInputField();
            return true;
        }

        private static bool TryFindMentionContext(TMP_InputField input, out int atIndex, out int caret, out string query)
        {
            atIndex = -1;
            caret = -1;
            query = string.Empty;
            string text = input.text ?? string.Empty;
            // Clamped into 0..length so a caret beyond the text cannot break the Substring calls.
            caret = Math.Max(0, Math.Min(input.caretPosition, text.Length));
            if (caret <= 0)
                return false;

            atIndex = text.LastIndexOf('@', caret - 1);
            if (atIndex < 0)
                return false;

            if (atIndex > 0 && !char.IsWhiteSpace(text[atIndex - 1]))
                return false;

            query = text.Substring(atIndex + 1, caret - atIndex - 1);
            return !string.IsNullOrWhiteSpace(query) &&
                   query.IndexOfAny(new[] { ' ', '\t', '\r', '\n' }) < 0;
        }

        private void ClearSuggestions()
        {
            _suggestions = Array.Empty<string>();
            _mentionStart = -1;
            _mentionCaret = -1;
            _mentionQuery = string.Empty;
        }

        /// <summary>
        /// Styles are rebuilt only when none exist yet, the theme key or runtime texture generation
        /// changed, or the theme's textures were destroyed; otherwise the cached styles are reused.
        /// </summary>
        private void EnsurePopupStyles()
        {
            GalsaViaUiThemePalette theme = GalsaViaUiTheme.Current;
            if (_popupStyle != null &&
                string.Equals(_lastThemeKey, theme.Key, StringComparison.Ordinal) &&
                _renderedTextureGeneration == GalsaViaUiTheme.RuntimeTextureGeneration &&
                GalsaViaUiTheme.AreRuntimeTexturesAlive()) return;
            _lastThemeKey = theme.Key;
            _popupStyle = new GUIStyle(GUI.skin.box)
            {
                padding = new RectOffset(10, 10, 8, 10),
                normal = { background = GalsaViaUiTheme.GetSolidTexture(theme.PreviewBackground), textColor = theme.PreviewText }
            };
            _popupHeaderStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                fontStyle = FontStyle.Bold,
                normal = { textColor = theme.PopupHeaderText }
            };
            _popupButtonStyle = GalsaViaUiTheme.CreateNeutralButtonStyle(GUI.skin.button, theme, 13);
            _popupButtonStyle.alignment = TextAnchor.MiddleLeft;
            _renderedTextureGeneration = GalsaViaUiTheme.RuntimeTextureGeneration;
        }
    }

    internal static class MenuDisplayScaleRuntime
    {
        /// <summary>
        /// Resolved from config and DPI on every access, so a change to either takes effect on the
        /// next read.
        /// </summary>
        internal static MenuDisplayScaleResult Current
        {
            get
            {
                // A missing config entry is passed as 0 percent for the policy to resolve.
                return MenuDisplayScalePolicy.Resolve(
                    Plugin.MenuUiScalePercent?.Value ?? 0,
                    Screen.dpi);
            }
        }

        internal static float LogicalScreenWidth
        {
            get { return Current.ToLogicalPixels(Screen.width); }
        }

        internal static float LogicalScreenHeight
        {
            get { return Current.ToLogicalPixels(Screen.height); }
        }

        /// <summary>
        /// Multiplies every component by the scale: at 1.5, (10, 20, 100, 40) becomes (15, 30, 150,
        /// 60).
        /// </summary>
        internal static Rect ToPhysicalRect(Rect logicalRect)
        {
            float scale = Current.Scale;
            return new Rect(
                logicalRect.x * scale,
                logicalRect.y * scale,
                logicalRect.width * scale,
                logicalRect.height * scale);
        }

        /// <summary>
        /// Scales all later IMGUI drawing about the origin. Callers must hand the returned matrix
        /// to Restore when done, or the scale stays applied to other GUI code.
        /// </summary>
        internal static void Apply(out Matrix4x4 previous)
        {
            previous = GUI.matrix;
            float scale = Current.Scale;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
        }

        internal static void Restore(Matrix4x4 previous)
        {
            GUI.matrix = previous;
        }
    }
}
