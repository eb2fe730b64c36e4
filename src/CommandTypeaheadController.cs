/*
 * Watches the game's chat input each frame and, while the text before the caret starts with "/" or
 * "./", shows an immediate-mode popup of matching commands or arguments that Tab or a click can
 * insert. Update spots text or caret changes and rebuilds the list through RefreshSuggestions and
 * BuildSuggestions. BuildSuggestions first tries argument completion: fixed tables, moderation
 * targets, identity lookups and incident IDs. If that does not apply, it asks Plugin for command
 * lines. Update writes the shared _suggestions list, OnGUI draws it, and Tab inserts its first
 * entry. TryAutocomplete rewrites only the text before the caret and keeps the rest, and nothing
 * is sent until the player presses Enter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

namespace GalsaVia.QoLTweaks
{
    /// <summary>
    /// A Unity component whose Update and OnGUI callbacks drive everything. All state is per
    /// instance except the static argument table.
    /// </summary>
    internal sealed class CommandTypeaheadController : MonoBehaviour
    {
        /// <summary>
        /// Minimum gap, in unscaled seconds, between two successful Tab completions. Further Tab
        /// presses within 0.15 s after a completion are ignored.
        /// </summary>
        private const float AutocompleteCooldownSeconds = 0.15f;
        /// <summary>
        /// Cap on command-name suggestions for a normal partial query such as "/chat".
        /// </summary>
        private const int MaxSuggestions = 7;
        /// <summary>
        /// Cap used when browsing all commands with a bare "/" or "./", and for most argument
        /// lists.
        /// </summary>
        private const int MaxBrowserSuggestions = 64;
        /// <summary>
        /// Rows drawn before the popup stops growing and turns on a vertical scrollbar. Each row
        /// takes a 40-pixel slot in OnGUI.
        /// </summary>
        private const int MaxVisibleSuggestions = 8;

        /// <summary>
        /// Time of the last successful completion. Starting at -1 lets the first Tab pass the
        /// cooldown check, because unscaledTime is never negative.
        /// </summary>
        private float _lastAutocompleteAt = -1f;
        /// <summary>
        /// Text and caret seen on the previous focused frame. Update rebuilds suggestions only when
        /// either one differs. Both are reset on focus loss, so the next focused frame always
        /// rebuilds.
        /// </summary>
        private string _lastObservedInputText = string.Empty;
        private int _lastObservedCaret = -1;
        /// <summary>
        /// Scroll offset of the suggestion list, kept between OnGUI calls because the IMGUI scroll
        /// view returns the new position instead of storing it.
        /// </summary>
        private Vector2 _scrollPosition;
        /// <summary>
        /// Current suggestions, replaced as a whole by RefreshSuggestions and ClearSuggestions.
        /// OnGUI draws them, and the Tab handler in Update inserts element 0.
        /// </summary>
        private IReadOnlyList<CommandSuggestion> _suggestions = Array.Empty<CommandSuggestion>();
        /// <summary>
        /// The popup styles and background texture are built lazily by EnsurePopupStyles and
        /// rebuilt when the theme or its textures change.
        /// </summary>
        private GUIStyle _popupStyle;
        private GUIStyle _popupHeaderStyle;
        private GUIStyle _popupButtonStyle;
        private GUIStyle _popupHintStyle;
        private Texture2D _popupBackgroundTexture;
        /// <summary>
        /// Theme key and texture generation the current styles were built from. OnGUI compares them
        /// on every call to decide whether to rebuild.
        /// </summary>
        private string _lastThemeKey = string.Empty;
        private int _renderedTextureGeneration;

        /// <summary>
        /// Argument choices per command name without the slash, looked up case-insensitively. Each
        /// alias gets its own array because Choice writes the alias into the label and completion.
        /// An empty array means there is nothing to suggest, so TryBuildArgumentSuggestions returns
        /// false and the command list is shown instead. The table is built once, when the class is
        /// first used.
        /// </summary>
        private static readonly Dictionary<string, IReadOnlyList<CommandSuggestion>> ArgumentSuggestions = new Dictionary<string, IReadOnlyList<CommandSuggestion>>(StringComparer.OrdinalIgnoreCase)
        {
            ["timestamps"]        = new[] { Choice("timestamps", "on", "enable chat and notice timestamps"), Choice("timestamps", "off", "disable chat and notice timestamps"), Choice("timestamps", "12", "use 12-hour AM/PM"), Choice("timestamps", "24", "use 24-hour time"), Choice("timestamps", "reset", "restore enabled 12-hour defaults"), Choice("timestamps", "status", "show timestamp state and format") },
            ["tt"]                = new[] { Choice("tt", "on", "enable chat and notice timestamps"), Choice("tt", "off", "disable chat and notice timestamps"), Choice("tt", "12", "use 12-hour AM/PM"), Choice("tt", "24", "use 24-hour time"), Choice("tt", "reset", "restore enabled 12-hour defaults"), Choice("tt", "status", "show timestamp state and format") },
            ["chatreadability"]   = Toggle("chatreadability"),
            ["chatread"]          = Toggle("chatread"),
            ["chatbackdrop"]      = Toggle("chatbackdrop"),
            ["chatbg"]            = Toggle("chatbg"),
            ["chatoutline"]       = new[] { Choice("chatoutline", "75", "default outline"), Choice("chatoutline", "50", "lighter outline"), Choice("chatoutline", "100", "crisp outline"), Choice("chatoutline", "status", "show current intensity") },
            ["outline"]           = new[] { Choice("outline", "75", "default outline"), Choice("outline", "50", "lighter outline"), Choice("outline", "100", "crisp outline"), Choice("outline", "status", "show current intensity") },
            ["chatscale"]         = new[] { Choice("chatscale", "100", "vanilla whole chat UI"), Choice("chatscale", "125", "larger whole chat UI"), Choice("chatscale", "150", "extra large whole chat UI"), Choice("chatscale", "reset", "return whole UI to vanilla"), Choice("chatscale", "status", "show current whole UI scale") },
            ["chatresize"]        = new[] { Choice("chatresize", "100", "vanilla whole chat UI"), Choice("chatresize", "125", "larger whole chat UI"), Choice("chatresize", "150", "extra large whole chat UI"), Choice("chatresize", "reset", "return whole UI to vanilla"), Choice("chatresize", "status", "show current whole UI scale") },
            ["cr"]                = new[] { Choice("cr", "100", "vanilla whole chat UI"), Choice("cr", "125", "larger whole chat UI"), Choice("cr", "150", "extra large whole chat UI"), Choice("cr", "reset", "return whole UI to vanilla"), Choice("cr", "status", "show current whole UI scale") },
            ["chatfont"]          = ChatFontChoices("chatfont"),
            ["chatfontsize"]      = ChatFontChoices("chatfontsize"),
            ["cf"]                = ChatFontChoices("cf"),
            ["chatheight"]        = ChatHeightChoices("chatheight"),
            ["chatstretch"]       = ChatHeightChoices("chatstretch"),
            ["chath"]             = ChatHeightChoices("chath"),
            ["chatrows"]          = ChatHistoryChoices("chatrows"),
            ["chathistory"]       = ChatHistoryChoices("chathistory"),
            ["chatr"]             = ChatHistoryChoices("chatr"),
            ["chatvanilla"]       = Array.Empty<CommandSuggestion>(),
            ["chatreset"]         = Array.Empty<CommandSuggestion>(),
            ["chatdefault"]       = Array.Empty<CommandSuggestion>(),
            ["chatoutlinecolor"]  = HexColor("chatoutlinecolor", "normal outline"),
            ["outlinecolor"]      = HexColor("outlinecolor", "normal outline"),
            ["blackoutlinecolor"] = HexColor("blackoutlinecolor", "black text outline"),
            ["blackchatoutline"]  = HexColor("blackchatoutline", "black text outline"),
            ["blackoutline"]      = HexColor("blackoutline", "black text outline"),
            ["bettermove"]        = Toggle("bettermove"),
            ["bm"]                = Toggle("bm"),
            ["reconnectguard"]    = Toggle("reconnectguard"),
            ["rg"]                = Toggle("rg"),
            ["reconnectmessage"]  = Toggle("reconnectmessage"),
            ["rm"]                = Toggle("rm"),
            ["focusanywhere"]     = Toggle("focusanywhere"),
            ["fa"]                = Toggle("fa"),
            ["minimaplabels"]     = Toggle("minimaplabels"),
            ["mml"]               = Toggle("mml"),
            ["playersaver"]       = PlayerRenderSaverChoices("playersaver"),
            ["rendercull"]        = PlayerRenderSaverChoices("rendercull"),
            ["playercull"]        = PlayerRenderSaverChoices("playercull"),
            ["chalk"]             = ChalkboardChoices("chalk"),
            ["chalkboard"]        = ChalkboardChoices("chalkboard"),
            ["communitybans"]     = CommunityBanChoices("communitybans"),
            ["communityban"]      = CommunityBanChoices("communityban"),
            ["bansync"]           = CommunityBanChoices("bansync"),
            ["cloneshield"]       = Toggle("cloneshield"),
            ["cloneguard"]        = Toggle("cloneguard"),
            ["identityshield"]    = Toggle("identityshield"),
            ["idsync"]            = IdentityResyncChoices("idsync"),
            ["identitysync"]      = IdentityResyncChoices("identitysync"),
            ["rostersync"]        = IdentityResyncChoices("rostersync"),
            ["auditlog"]          = AuditLogChoices("auditlog"),
            ["sessionaudit"]      = AuditLogChoices("sessionaudit"),
            ["localaudit"]        = AuditLogChoices("localaudit"),
            ["motd"]              = new[] { Choice("motd", "clear", "host: go back to the default welcome message") },
            ["workon"]           = Array.Empty<CommandSuggestion>(),
            ["relaxon"]          = Array.Empty<CommandSuggestion>(),
            ["workoff"]          = Array.Empty<CommandSuggestion>(),
            ["relaxoff"]         = Array.Empty<CommandSuggestion>(),
            ["mode"]             = new[] { Choice("mode", "work", "classify new activity as Work"), Choice("mode", "relax", "classify new activity as Relax") },
            ["rebind"]           = RebindChoices("rebind"),
            ["bind"]             = RebindChoices("bind"),
            ["kb"]               = RebindChoices("kb"),
            ["keys"]             = RebindChoices("keys"),
            ["assetsweep"]       = CleanupChoices("assetsweep"),
            ["sweep"]            = CleanupChoices("sweep"),
            ["as"]               = CleanupChoices("as"),
            ["hosthealth"]       = ToggleWithRun("hosthealth"),
            ["hh"]               = ToggleWithRun("hh"),
            ["leavenotices"]     = Toggle("leavenotices"),
            ["ln"]               = Toggle("ln"),
            ["fishaid"]          = Toggle("fishaid"),
            ["autofish"]         = Toggle("autofish"),
            ["selfmove"]         = SelfMoveChoices("selfmove"),
            ["bluemove"]         = SelfMoveChoices("bluemove"),
            ["qolmove"]          = SelfMoveChoices("qolmove"),
            ["copychat"]         = Toggle("copychat"),
            ["ccopy"]            = Toggle("ccopy"),
            ["chatlinks"]        = Toggle("chatlinks"),
            ["clinks"]           = Toggle("clinks"),
            ["spoons"]           = new[]
            {
                Choice("spoons", "0", "empty spoon drawer"), Choice("spoons", "1", "show [1/5sp]"), Choice("spoons", "2", "show [2/5sp]"),
                Choice("spoons", "3", "show [3/5sp]"), Choice("spoons", "4", "show [4/5sp]"), Choice("spoons", "5", "show [5/5sp]"),
                Choice("spoons", "off", "hide spoon tag"), Choice("spoons", "on", "show spoon tag"), Choice("spoons", "status", "show spoon state"), Choice("spoons", "reset", "restore hidden [5/5sp] default")
            },
            ["setmood"] = new[] { Choice("setmood", "energy", "show [x/5energy]"), Choice("setmood", "spoons", "show [x/5spoons]"), Choice("setmood", "default", "restore [x/5sp]"), Choice("setmood", "reset", "restore [x/5sp]"), Choice("setmood", "status", "show current custom label") },
            ["spoonlabel"] = new[] { Choice("spoonlabel", "energy", "show [x/5energy]"), Choice("spoonlabel", "spoons", "show [x/5spoons]"), Choice("spoonlabel", "default", "restore [x/5sp]"), Choice("spoonlabel", "reset", "restore [x/5sp]"), Choice("spoonlabel", "status", "show current custom label") },
            ["helper"] = new[] { Choice("helper", "add", "host: authorize a current lobby player"), Choice("helper", "remove", "host: revoke a Helper"), Choice("helper", "list", "show the host-scoped Helper list"), Choice("helper", "reset", "host: remove every Helper") },
            ["lobbyhelper"] = HelperAlias("lobbyhelper"), ["lobbymod"] = HelperAlias("lobbymod"), ["modhelper"] = HelperAlias("modhelper"), ["moderationhelper"] = HelperAlias("moderationhelper"),
            ["brb"] = Array.Empty<CommandSuggestion>(), ["afk"] = Array.Empty<CommandSuggestion>(), ["back"] = Array.Empty<CommandSuggestion>(),
            ["pingsound"] = new[] { Choice("pingsound", "on", "enable ping sound"), Choice("pingsound", "off", "disable ping sound"), Choice("pingsound", "status", "show sound status"), Choice("pingsound", "click", "soft UI click"), Choice("pingsound", "change", "UI change chirp"), Choice("pingsound", "error", "stronger alert"), Choice("pingsound", "task", "task-complete sound"), Choice("pingsound", "ticket", "ticket reward sound") },
            ["setpingcolor"] = new[] { Choice("setpingcolor", "FFD700", "classic ping yellow highlight"), Choice("setpingcolor", "9B59B6", "purple message highlight"), Choice("setpingcolor", "00C7BE", "cyan message highlight"), Choice("setpingcolor", "FF6B8A", "pink message highlight") },
            ["statuscolor"] = HexColor("statuscolor", "status").Concat(new[] { Choice("statuscolor", "reset", "restore warm gold status color") }).ToArray(),
            ["setname"] = new[] { Choice("setname", "reset", "restore your current Steam persona name") },
            ["bsqol"] = QolChoices("bsqol"),
            ["qol"] = QolChoices("qol"),
            ["style"] = StyleChoices("style"),
            ["sty"] = StyleChoices("sty"),
            ["styleui"] = Array.Empty<CommandSuggestion>(),
            ["sui"] = Array.Empty<CommandSuggestion>()
        };

        /// <summary>
        /// One popup row. Label is the drawn text, Completion is the command text inserted for
        /// command rows, and ArgumentToken is the word inserted for argument rows. IsArgument picks
        /// which of the two TryAutocomplete uses.
        /// </summary>
        private readonly struct CommandSuggestion
        {
            public CommandSuggestion(string label, string completion, string argumentToken, string hint, bool isArgument)
            {
                // Nulls become empty strings, so the later StartsWith, Length and
                // IsNullOrWhiteSpace checks never see null.
                Label = label ?? string.Empty;
                Completion = completion ?? string.Empty;
                ArgumentToken = argumentToken ?? string.Empty;
                Hint = hint ?? string.Empty;
                IsArgument = isArgument;
            }

            public string Label { get; }
            public string Completion { get; }
            public string ArgumentToken { get; }
            public string Hint { get; }
            public bool IsArgument { get; }

            /// <summary>
            /// Turns one registry line from Plugin into a command row with IsArgument false.
            /// </summary>
            public static CommandSuggestion FromRegistryLine(string line)
            {
                string safeLine = line ?? string.Empty;
                // Split with a limit of 2 returns the text up to the first space, so "/cmd arg -
                // text" gives "/cmd". A line that starts with a space gives an empty Completion,
                // which BuildSuggestions filters out.
                string completion = safeLine.Split(new[] { ' ' }, 2)[0];
                // Adding 3 to IndexOf skips the " - " separator itself. Lines without the
                // separator get a generic hint.
                string hint = safeLine.Contains(" - ")
                    ? safeLine.Substring(safeLine.IndexOf(" - ", StringComparison.Ordinal) + 3)
                    : "complete command";
                // Label keeps the whole line. Because IsArgument is false, completing this row
                // replaces everything before the caret with Completion.
                return new CommandSuggestion(safeLine, completion, string.Empty, hint, false);
            }
        }

        /// <summary>
        /// Runs every frame: it checks focus, rebuilds suggestions only when the input changed, and
        /// then handles Tab.
        /// </summary>
        private void Update()
        {
            TMP_InputField input = GetChatInput();
            // A missing or unfocused chat box hides the popup and forgets the observed text and
            // caret. Reopening chat with the same text therefore still counts as a change and
            // refreshes the list.
            if (input == null || !input.isFocused)
            {
                ClearSuggestions();
                _lastObservedInputText = string.Empty;
                _lastObservedCaret = -1;
                return;
            }

            string currentText = input.text ?? string.Empty;
            int currentCaret = input.caretPosition;
            // The ordinal comparison makes any character change, including case, trigger a
            // rebuild. Moving the caret alone also rebuilds, because suggestions depend only on
            // the text before it.
            if (!string.Equals(currentText, _lastObservedInputText, StringComparison.Ordinal)
                || currentCaret != _lastObservedCaret)
            {
                _lastObservedInputText = currentText;
                _lastObservedCaret = currentCaret;
                RefreshSuggestions(input);
            }

            // GetKeyDown is true only on the frame the key goes down, so one press tries at most
            // one completion.
            if (!Input.GetKeyDown(KeyCode.Tab))
            {
                return;
            }

            // Unscaled time keeps the cooldown working while the game's time scale is slowed or
            // zero.
            if (Time.unscaledTime - _lastAutocompleteAt < AutocompleteCooldownSeconds)
            {
                return;
            }

            // Tab always uses the first suggestion. The timestamp moves only when the completion
            // actually happened, so a rejected attempt does not block the next press.
            if (_suggestions.Count > 0 && TryAutocomplete(input, _suggestions[0]))
            {
                _lastAutocompleteAt = Time.unscaledTime;
            }
        }

        /// <summary>
        /// Draws the popup whenever at least one suggestion exists. Unity may call OnGUI several
        /// times per frame, once per GUI event, so the same layout calls must repeat on each pass.
        /// </summary>
        private void OnGUI()
        {
            if (_suggestions == null || _suggestions.Count == 0)
            {
                return;
            }

            EnsurePopupStyles();

            // Worked layout for a 1920x1080 screen: the width is Clamp(1896, 300, 560) = 560. With
            // 10 suggestions the list shows 8 rows, so listHeight is 320 and popupHeight is 58 +
            // 320 = 378.
            float popupWidth = Mathf.Clamp(Screen.width - 24f, 300f, 560f);
            float visibleRows = Mathf.Min(_suggestions.Count, MaxVisibleSuggestions);
            float listHeight = visibleRows * 40f;
            float popupHeight = 58f + listHeight;
            // Clamping the constant 36 keeps the popup on narrow screens. With Screen.width 320
            // the width is 300, the upper bound is Max(8, 12) = 12, and X becomes 12.
            float popupX = Mathf.Clamp(36f, 8f, Mathf.Max(8f, Screen.width - popupWidth - 8f));
            // Keeps the bottom edge 118 pixels above the screen bottom, but never lets the top go
            // above y = 36. With the numbers above, Y = 1080 - 378 - 118 = 584.
            float popupY = Mathf.Max(36f, Screen.height - popupHeight - 118f);
            Rect popupRect = new Rect(popupX, popupY, popupWidth, popupHeight);
            // The texture is drawn under the area on its own, and is also set as the box style's
            // background.
            if (_popupBackgroundTexture != null)
            {
                GUI.DrawTexture(popupRect, _popupBackgroundTexture);
            }
            GUILayout.BeginArea(popupRect, _popupStyle);
            GUILayout.Label("GalsaVia commands • Tab completes the first match", _popupHeaderStyle);
            // The hint line mentions scrolling only when there are more rows than fit.
            GUILayout.Label(_suggestions.Count > MaxVisibleSuggestions
                ? "Scroll for more. Nothing sends until you press Enter."
                : "Nothing sends until you press Enter.", _popupHintStyle);

            // The vertical scrollbar is forced on only when the list exceeds the visible rows. The
            // view is 4 pixels taller than the rows' 40-pixel slots.
            _scrollPosition = GUILayout.BeginScrollView(
                _scrollPosition,
                false,
                _suggestions.Count > MaxVisibleSuggestions,
                GUILayout.Width(popupWidth - 24f),
                GUILayout.Height(listHeight + 4f));

            for (int index = 0; index < _suggestions.Count; index++)
            {
                CommandSuggestion suggestion = _suggestions[index];
                // Each button carries the hint as its tooltip content. A click completes that
                // particular suggestion, not the first one.
                if (GUILayout.Button(new GUIContent(suggestion.Label, suggestion.Hint), _popupButtonStyle, GUILayout.Width(popupWidth - 48f), GUILayout.Height(36f)))
                {
                    // The chat input is looked up again at click time. If it is gone, the click
                    // does nothing.
                    TMP_InputField input = GetChatInput();
                    if (input != null)
                    {
                        // Clicks bypass the Tab cooldown and do not update _lastAutocompleteAt.
                        TryAutocomplete(input, suggestion);
                    }
                }
            }

            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        /// <summary>
        /// Recomputes _suggestions from the live input. Outside a slash command the list is
        /// emptied, which makes OnGUI draw nothing.
        /// </summary>
        private void RefreshSuggestions(TMP_InputField input)
        {
            string currentText = input.text ?? string.Empty;
            if (!IsSlashCommandContext(currentText, input.caretPosition))
            {
                ClearSuggestions();
                return;
            }

            _suggestions = BuildSuggestions(currentText, input.caretPosition);
        }

        /// <summary>
        /// Only the text before the caret is considered. Editing in the middle of a line therefore
        /// completes the word at the caret and keeps what follows.
        /// </summary>
        private static IReadOnlyList<CommandSuggestion> BuildSuggestions(string text, int caretPosition)
        {
            // The caret is clamped to the range 0 to text.Length, so a caret at 20 in a
            // 12-character line uses all 12 characters.
            string current = text.Substring(0, Math.Max(0, Math.Min(caretPosition, text.Length)));
            // Argument completion wins whenever it claims the input, even with an empty result. An
            // empty result then hides the popup instead of listing commands.
            if (TryBuildArgumentSuggestions(current, out IReadOnlyList<CommandSuggestion> argumentSuggestions))
            {
                return argumentSuggestions;
            }

            // A bare "/" or "./" browses up to 64 commands. Anything longer shows up to 7.
            int commandLimit = IsCommandBrowserQuery(current) ? MaxBrowserSuggestions : MaxSuggestions;
            // Each line from Plugin becomes a command row, and rows with a blank first word are
            // dropped.
            return Plugin.GetCommandSuggestions(current, commandLimit)
                .Select(CommandSuggestion.FromRegistryLine)
                .Where(suggestion => !string.IsNullOrWhiteSpace(suggestion.Completion))
                .ToArray();
        }

        /// <summary>
        /// Returns true when it handles this argument position and false to send BuildSuggestions
        /// back to the command list. A true result with no entries is how the popup is made to show
        /// nothing.
        /// </summary>
        private static bool TryBuildArgumentSuggestions(string current, out IReadOnlyList<CommandSuggestion> suggestions)
        {
            suggestions = Array.Empty<CommandSuggestion>();
            // Leading spaces are ignored, matching IsSlashCommandContext.
            string trimmed = current.TrimStart();
            if (!trimmed.StartsWith("/", StringComparison.Ordinal) && !trimmed.StartsWith("./", StringComparison.Ordinal))
            {
                return false;
            }

            // "./" is tested first, so "/x" and "./x" both give the body "x".
            string body = trimmed.StartsWith("./", StringComparison.Ordinal) ? trimmed.Substring(2) : trimmed.Substring(1);
            int firstSpace = body.IndexOf(' ');
            // Without a space the player is still typing the command name, so command completion
            // handles it.
            if (firstSpace < 0)
            {
                return false;
            }

            // "/chatscale   12" gives command "chatscale", argumentPrefix "12" after TrimStart,
            // lastSpace -1 and currentToken "12". "/sidwho copy ab" gives argumentPrefix "copy
            // ab", lastSpace 4 and currentToken "ab".
            string command = body.Substring(0, firstSpace);
            string argumentPrefix = body.Substring(firstSpace + 1).TrimStart();
            // lastSpace >= 0 means at least one argument word is already finished and the caret is
            // on a later one. A trailing space gives an empty token, which matches every choice.
            int lastSpace = argumentPrefix.LastIndexOf(' ');
            string currentToken = lastSpace >= 0 ? argumentPrefix.Substring(lastSpace + 1) : argumentPrefix;
            // When the local player may not use helper management or lobby safety, returning true
            // with an empty list hides the popup instead of falling back to command names.
            if (Plugin.IsHelperManagementCommandName(command) && !Plugin.CanManageHelpers())
            {
                suggestions = Array.Empty<CommandSuggestion>();
                return true;
            }
            if (Plugin.IsLobbySafetyCommandName(command) && !Plugin.CanUseLobbySafety(out _))
            {
                suggestions = Array.Empty<CommandSuggestion>();
                return true;
            }

            // The incident commands have their own word-by-word logic in BuildIncidentSuggestions.
            // Its result is returned with true even when it is empty.
            if (string.Equals(command, "sidincident", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "cloneincident", StringComparison.OrdinalIgnoreCase))
            {
                suggestions = BuildIncidentSuggestions(command, argumentPrefix, currentToken, lastSpace);
                return true;
            }


            // These commands take a target first and then the word confirm.
            if (string.Equals(command, "sidban", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "sidunban", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "unbansid", StringComparison.OrdinalIgnoreCase))
            {
                // Any second or later word may only be confirm, filtered by the current token.
                if (lastSpace >= 0)
                {
                    suggestions = new[] { Choice(command, "confirm", "confirm the exact previewed target within 30 seconds") }
                        .Where(choice => choice.ArgumentToken.StartsWith(currentToken, StringComparison.OrdinalIgnoreCase))
                        .ToArray();
                    // An empty result returns false, so BuildSuggestions falls back to the Plugin
                    // command lookup for the whole text.
                    return suggestions.Count > 0;
                }

                // The flag passed to GetModerationTargetSuggestions is false for sidban and true
                // for the unban names, and the hint follows the same split.
                suggestions = Plugin.GetModerationTargetSuggestions(!string.Equals(command, "sidban", StringComparison.OrdinalIgnoreCase))
                    .Where(value => value.StartsWith(currentToken, StringComparison.OrdinalIgnoreCase))
                    .Take(MaxBrowserSuggestions)
                    .Select(value => Choice(command, value, string.Equals(command, "sidban", StringComparison.OrdinalIgnoreCase) ? "Clone Shield suspect; preview before confirming" : "on the game's ban list; preview before confirming"))
                    .ToArray();
                return suggestions.Count > 0;
            }

            if (string.Equals(command, "sidwho", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "sidlookup", StringComparison.OrdinalIgnoreCase))
            {
                // After "copy ", the next word is an identity value, and "list" is left out of
                // this position.
                if (lastSpace >= 0 && argumentPrefix.StartsWith("copy ", StringComparison.OrdinalIgnoreCase))
                {
                    suggestions = Plugin.GetIdentityLookupSuggestions()
                        .Where(value => !string.Equals(value, "list", StringComparison.OrdinalIgnoreCase)
                            && value.StartsWith(currentToken, StringComparison.OrdinalIgnoreCase))
                        .Take(MaxBrowserSuggestions)
                        .Select(value => Choice(command, value, "copy this uniquely verified live identity record locally"))
                        .ToArray();
                    return suggestions.Count > 0;
                }

                // For the first word, the identity values plus the copy subcommand are matched by
                // prefix and capped at 64. "list" gets its own hint.
                suggestions = Plugin.GetIdentityLookupSuggestions()
                    .Concat(new[] { "copy" })
                    .Where(value => value.StartsWith(currentToken, StringComparison.OrdinalIgnoreCase))
                    .Take(MaxBrowserSuggestions)
                    .Select(value => Choice(command, value, value == "list" ? "open the matched player list in Lobby Safety" : "check this player before any action"))
                    .ToArray();
                return suggestions.Count > 0;
            }

            // The lookup is case-insensitive through the dictionary's comparer. Commands not in
            // the table fall back to the command list.
            if (!ArgumentSuggestions.TryGetValue(command, out IReadOnlyList<CommandSuggestion> choices))
            {
                return false;
            }

            // Every word position of a table command uses the same table, matched by prefix
            // against the token under the caret. An empty table or no match returns false.
            suggestions = choices
                .Where(choice => choice.ArgumentToken.StartsWith(currentToken, StringComparison.OrdinalIgnoreCase))
                .Take(MaxBrowserSuggestions)
                .ToArray();
            return suggestions.Count > 0;
        }


        /// <summary>
        /// Builds incident suggestions by word position. The first word comes from fixed actions
        /// and open incident IDs, and the second word depends on the first.
        /// </summary>
        private static IReadOnlyList<CommandSuggestion> BuildIncidentSuggestions(string command, string argumentPrefix, string currentToken, int lastSpace)
        {
            if (lastSpace >= 0)
            {
                // action is everything before the last space. Once two or more words are finished
                // it contains a space, matches neither branch below, and gives an empty list.
                string action = argumentPrefix.Substring(0, lastSpace).Trim();
                if (string.Equals(action, "clear-player", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(action, "clear-row", StringComparison.OrdinalIgnoreCase))
                {
                    return Plugin.GetIdentityLookupSuggestions()
                        .Where(value => !string.Equals(value, "list", StringComparison.OrdinalIgnoreCase)
                            && value.StartsWith(currentToken, StringComparison.OrdinalIgnoreCase))
                        .Take(MaxBrowserSuggestions)
                        .Select(value => Choice(command, value, "clear local incident flags only after this verified row resolves uniquely"))
                        .ToArray();
                }

                // A single word longer than one character that starts with C is taken as an
                // incident ID. For example, "/cloneincident c12 r" offers resolve with a hint
                // naming C12.
                if (action.Length > 1
                    && action.StartsWith("C", StringComparison.OrdinalIgnoreCase)
                    && action.IndexOf(' ') < 0)
                {
                    return new[]
                    {
                        Choice(command, "resolve", "host-validated resolution for " + action.ToUpperInvariant()),
                        Choice(command, "dismiss", "clear " + action.ToUpperInvariant() + " on this client only")
                    }.Where(choice => choice.ArgumentToken.StartsWith(currentToken, StringComparison.OrdinalIgnoreCase)).ToArray();
                }

                return Array.Empty<CommandSuggestion>();
            }

            // The fixed actions come before incident IDs, so Tab prefers an action when both match
            // the typed prefix.
            CommandSuggestion[] actions =
            {
                Choice(command, "status", "list open and closed Clone Shield incidents"),
                Choice(command, "dismiss-all", "clear every open incident on this client only"),
                Choice(command, "clear-player", "choose one verified player and clear their local incident flags"),
                Choice(command, "clear-history", "remove closed incident history only"),
                Choice(command, "clear-all", "dismiss open incidents locally and clear closed history")
            };
            // Open incidents are read from CloneIncidentActionController on each rebuild, and each
            // one is offered by its Id.
            IEnumerable<CommandSuggestion> incidentIds = CloneIncidentActionController.GetOpenIncidents()
                .Select(incident => Choice(command, incident.Id, "choose this incident, then resolve or dismiss"));
            return actions.Concat(incidentIds)
                .Where(choice => choice.ArgumentToken.StartsWith(currentToken, StringComparison.OrdinalIgnoreCase))
                .Take(MaxBrowserSuggestions)
                .ToArray();
        }

        /// <summary>
        /// True only for a bare "/" or "./", ignoring surrounding whitespace.
        /// </summary>
        private static bool IsCommandBrowserQuery(string current)
        {
            string trimmed = (current ?? string.Empty).Trim();
            return string.Equals(trimmed, "/", StringComparison.Ordinal)
                || string.Equals(trimmed, "./", StringComparison.Ordinal);
        }

        /// <summary>
        /// Inserts a suggestion at the caret and leaves the text after the caret untouched. It
        /// returns false only when the input is missing or Completion is blank.
        /// </summary>
        private static bool TryAutocomplete(TMP_InputField input, CommandSuggestion suggestion)
        {
            if (input == null || string.IsNullOrWhiteSpace(suggestion.Completion))
            {
                return false;
            }

            string currentText = input.text ?? string.Empty;
            int safeCaret = Math.Max(0, Math.Min(input.caretPosition, currentText.Length));
            string beforeCaret = currentText.Substring(0, safeCaret);
            string suffix = currentText.Substring(safeCaret);
            // Argument rows replace only the word under the caret. Command rows replace all text
            // before the caret with Completion and a space, so "/chatf" with Completion
            // "/chatfont" becomes "/chatfont ".
            string replacement = suggestion.IsArgument
                ? ReplaceCurrentArgument(beforeCaret, suggestion.ArgumentToken)
                : suggestion.Completion + " ";
            // The new text and caret differ from the observed ones, so the next Update rebuilds
            // suggestions for the new position.
            input.text = replacement + suffix;
            // The caret lands just after the inserted trailing space, ready for the next word.
            input.caretPosition = replacement.Length;
            // Keeping the chat box selected and active matters: an unfocused box makes Update
            // clear the popup on the next frame.
            input.Select();
            input.ActivateInputField();
            return true;
        }

        /// <summary>
        /// Swaps the partial word after the last space for the chosen token plus a space, so
        /// "/chatscale 12" with token "125" becomes "/chatscale 125 ". If there is no space, the
        /// token is simply appended.
        /// </summary>
        private static string ReplaceCurrentArgument(string beforeCaret, string argumentToken)
        {
            int lastSpace = beforeCaret.LastIndexOf(' ');
            return lastSpace < 0
                ? beforeCaret + argumentToken + " "
                : beforeCaret.Substring(0, lastSpace + 1) + argumentToken + " ";
        }

        /// <summary>
        /// Applies the same prefix rule as the argument parsing to the text before the clamped
        /// caret. Blank text never counts as a command.
        /// </summary>
        private static bool IsSlashCommandContext(string text, int caretPosition)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            int safeCaret = Math.Max(0, Math.Min(caretPosition, text.Length));
            string trimmed = text.Substring(0, safeCaret).TrimStart();
            return trimmed.StartsWith("/", StringComparison.Ordinal) || trimmed.StartsWith("./", StringComparison.Ordinal);
        }

        /// <summary>
        /// Reads the chat input field from the UI manager singleton. Any exception is treated the
        /// same as having no input.
        /// </summary>
        private static TMP_InputField GetChatInput()
        {
            try
            {
                return MonoSingleton<UIManager>.I?.MessageInput;
            }
            catch
            {
                return null;
            }
        }

        private void ClearSuggestions()
        {
            _suggestions = Array.Empty<CommandSuggestion>();
        }

        /// <summary>
        /// Builds the popup styles on first use and again whenever the theme key or the theme's
        /// runtime texture generation changes, or its textures are no longer alive. It is called
        /// from OnGUI, where GUI.skin is available.
        /// </summary>
        private void EnsurePopupStyles()
        {
            GalsaViaUiThemePalette theme = GalsaViaUiTheme.Current;
            if (_popupStyle != null
                && string.Equals(_lastThemeKey, theme.Key, StringComparison.Ordinal)
                && _renderedTextureGeneration == GalsaViaUiTheme.RuntimeTextureGeneration
                && GalsaViaUiTheme.AreRuntimeTexturesAlive())
            {
                return;
            }
            _lastThemeKey = theme.Key;

            // The texture generation is recorded at the end of this method, so the check above can
            // tell when the theme's textures were rebuilt.
            _popupBackgroundTexture = GalsaViaUiTheme.GetSolidTexture(PopupBackground(theme));

            // Box style with the darkened theme panel as background and padding of 10, 10, 8 and
            // 10.
            _popupStyle = new GUIStyle(GUI.skin.box)
            {
                padding = new RectOffset(10, 10, 8, 10),
                normal = { background = _popupBackgroundTexture, textColor = theme.PopupBodyText }
            };
            _popupHeaderStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                fontStyle = FontStyle.Bold,
                normal = { textColor = theme.PopupHeaderText }
            };
            _popupHintStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 11,
                normal = { textColor = theme.PopupHintText }
            };
            // Buttons start from the theme's neutral style, then are left-aligned and wrapped for
            // the long label lines.
            _popupButtonStyle = GalsaViaUiTheme.CreateNeutralButtonStyle(GUI.skin.button, theme, 13);
            _popupButtonStyle.alignment = TextAnchor.MiddleLeft;
            _popupButtonStyle.wordWrap = true;
            _popupButtonStyle.clipping = TextClipping.Overflow;
            _renderedTextureGeneration = GalsaViaUiTheme.RuntimeTextureGeneration;
        }

        /// <summary>
        /// Darkens the theme panel to 72% in each channel and forces full opacity. A panel of (0.2,
        /// 0.3, 0.4) becomes (0.144, 0.216, 0.288, 1), and a null theme falls back to a fixed dark
        /// blue.
        /// </summary>
        private static Color PopupBackground(GalsaViaUiThemePalette theme)
        {
            Color panel = theme?.Panel ?? new Color(0.06f, 0.07f, 0.11f, 1f);
            return new Color(panel.r * 0.72f, panel.g * 0.72f, panel.b * 0.72f, 1f);
        }


        /// <summary>
        /// The on, off and status choices shared by the many simple toggle commands.
        /// </summary>
        private static IReadOnlyList<CommandSuggestion> Toggle(string command)
        {
            return new[] { Choice(command, "on", "turn this feature on"), Choice(command, "off", "turn this feature off"), Choice(command, "status", "show current state") };
        }

        /// <summary>
        /// Adds repair for the host, or request for a ready helper, on top of status and refresh.
        /// The static table calls this once when it is built, so the extra choice reflects the
        /// access state at that moment.
        /// </summary>
        private static IReadOnlyList<CommandSuggestion> IdentityResyncChoices(string command)
        {
            List<CommandSuggestion> choices = new List<CommandSuggestion>
            {
                Choice(command, "status", "check player matching"),
                Choice(command, "refresh", "redraw the player list")
            };

            // Both out values are discarded; only the access state decides the extra choice.
            LobbySafetyAccessState accessState = SteamIdModerationController.GetLocalAccessState(
                out _, out _);
            if (accessState == LobbySafetyAccessState.Host)
            {
                choices.Add(Choice(command, "repair", "host: recheck player matches"));
            }
            else if (accessState == LobbySafetyAccessState.HelperReady)
            {
                choices.Add(Choice(command, "request", "ask the host to recheck"));
            }

            return choices;
        }

        /// <summary>
        /// Choices for the audit log commands: on, off, status, snapshot and path.
        /// </summary>
        private static IReadOnlyList<CommandSuggestion> AuditLogChoices(string command)
        {
            return new[]
            {
                Choice(command, "on", "start saving your chat and game log copies"),
                Choice(command, "off", "stop saving; existing files stay"),
                Choice(command, "status", "show where your copies are saved"),
                Choice(command, "snapshot", "save the newest 8 MB of the game log"),
                Choice(command, "path", "copy your log folder path")
            };
        }


        /// <summary>
        /// Key names that can be rebound, plus reset.
        /// </summary>
        private static IReadOnlyList<CommandSuggestion> RebindChoices(string command)
        {
            return new[] { Choice(command, "qolmenu", "change the QoL menu key"), Choice(command, "stylemenu", "change the Style Helper key"), Choice(command, "fly", "change the Noclip/Fly key"), Choice(command, "sweep", "change the manual cleanup key"), Choice(command, "reset", "put every key back to its default") };
        }


        /// <summary>
        /// Movement subcommands. The ranges in the hints are text only and are not enforced here.
        /// </summary>
        private static IReadOnlyList<CommandSuggestion> SelfMoveChoices(string command)
        {
            return new[] { Choice(command, "status", "show your movement settings"), Choice(command, "save", "remember where you're standing"), Choice(command, "teleport", "go back to your saved spot"), Choice(command, "fly", "turn fly on or off"), Choice(command, "speed", "set walk speed (0.25 to 5)"), Choice(command, "jump", "set jump height (0.25 to 5)"), Choice(command, "gravity", "set gravity (0.1 to 5)"), Choice(command, "reset", "put movement back to normal") };
        }


        /// <summary>
        /// Cleanup subcommands, with now listed first so Tab picks it for an empty token.
        /// </summary>
        private static IReadOnlyList<CommandSuggestion> CleanupChoices(string command)
        {
            return new[] { Choice(command, "now", "run one manual cleanup now"), Choice(command, "on", "enable GalsaVia Automatic Cleanup"), Choice(command, "off", "disable GalsaVia Automatic Cleanup"), Choice(command, "status", "show Automatic Cleanup status") };
        }

        /// <summary>
        /// Toggle choices with a run entry added at the end.
        /// </summary>
        private static IReadOnlyList<CommandSuggestion> ToggleWithRun(string command)
        {
            return Toggle(command).Concat(new[] { Choice(command, "run", "run a manual check now") }).ToArray();
        }

        /// <summary>
        /// Four preset hex colors plus status. The label argument starts each preset hint, so
        /// statuscolor gets hints like "status warm".
        /// </summary>
        private static IReadOnlyList<CommandSuggestion> HexColor(string command, string label)
        {
            return new[] { Choice(command, "000000", label + " black"), Choice(command, "FFFFFF", label + " white"), Choice(command, "FFD45D", label + " warm"), Choice(command, "70D6FF", label + " cool"), Choice(command, "status", "show current color") };
        }

        /// <summary>
        /// Keyword and numeric presets for the chat window height commands. The numbers are
        /// inserted as plain text.
        /// </summary>
        private static IReadOnlyList<CommandSuggestion> ChatHeightChoices(string command)
        {
            return new[] { Choice(command, "on", "moderate taller chat window"), Choice(command, "off", "vanilla chat window"), Choice(command, "toggle", "switch taller window on or off"), Choice(command, "100", "vanilla chat window"), Choice(command, "140", "taller chat window"), Choice(command, "180", "very tall chat window"), Choice(command, "reset", "return to vanilla window"), Choice(command, "status", "show current window size") };
        }

        /// <summary>
        /// Keyword and numeric presets for the chat font size commands, in the same layout as
        /// ChatHeightChoices.
        /// </summary>
        private static IReadOnlyList<CommandSuggestion> ChatFontChoices(string command)
        {
            return new[] { Choice(command, "on", "larger message text"), Choice(command, "off", "vanilla chat text"), Choice(command, "toggle", "switch larger message text on or off"), Choice(command, "100", "vanilla chat text"), Choice(command, "125", "larger message text"), Choice(command, "150", "extra large message text"), Choice(command, "reset", "return to vanilla text"), Choice(command, "status", "show current font size") };
        }

        /// <summary>
        /// Row-count presets for the chat history commands, plus reset and status.
        /// </summary>
        private static IReadOnlyList<CommandSuggestion> ChatHistoryChoices(string command)
        {
            return new[] { Choice(command, "50", "lighter busy-lobby scrollback"), Choice(command, "100", "lighter busy-lobby scrollback"), Choice(command, "150", "balanced default"), Choice(command, "250", "maximum scrollback; highest UI cost"), Choice(command, "reset", "restore the 150-row default"), Choice(command, "status", "show configured retained rows") };
        }

        /// <summary>
        /// Keyword and numeric presets for the render saver commands. The numeric entries are
        /// inserted the same way as keywords.
        /// </summary>
        private static IReadOnlyList<CommandSuggestion> PlayerRenderSaverChoices(string command)
        {
            return new[] { Choice(command, "on", "hide far/overflow remote renderers locally"), Choice(command, "off", "restore all remote renderers"), Choice(command, "toggle", "switch local render saver on or off"), Choice(command, "status", "show visible and hidden counts"), Choice(command, "reset", "restore default radius and visible count"), Choice(command, "radius", "set hide radius in meters"), Choice(command, "max", "set closest visible player count"), Choice(command, "45", "default radius hint"), Choice(command, "32", "default closest visible hint") };
        }

        /// <summary>
        /// Chalkboard subcommands, with boards first so Tab picks it for an empty token.
        /// </summary>
        private static IReadOnlyList<CommandSuggestion> ChalkboardChoices(string command)
        {
            return new[] { Choice(command, "boards", "show which board is 0, 1, and 2"), Choice(command, "view", "look at one board without changing it"), Choice(command, "clear", "host or Helper: clear one board (a backup is saved first)"), Choice(command, "status", "show whether chalkboards are ready"), Choice(command, "list", "list your saved boards and backups"), Choice(command, "save", "save a board under a name"), Choice(command, "load", "host or Helper: ask to put a saved board back"), Choice(command, "delete", "delete one of your saves (a backup is kept)"), Choice(command, "refresh", "find boards 0-2 again") };
        }

        /// <summary>
        /// Subcommands for the community ban list commands.
        /// </summary>
        private static IReadOnlyList<CommandSuggestion> CommunityBanChoices(string command)
        {
            return new[] { Choice(command, "status", "show the Community Safety List state"), Choice(command, "refresh", "check the community ban list now; it only adds names, never kicks or bans"), Choice(command, "on", "turn Community Safety List checks on"), Choice(command, "off", "turn Community Safety List checks off"), Choice(command, "attestation", "show technical list details") };
        }

        /// <summary>
        /// Text styling subcommands for the style commands.
        /// </summary>
        private static IReadOnlyList<CommandSuggestion> StyleChoices(string command)
        {
            return new[] { Choice(command, "color", "wrap text with Color A"), Choice(command, "bold", "toggle bold styling"), Choice(command, "italic", "toggle italic styling"), Choice(command, "gradient", "use Color A to B"), Choice(command, "gradient3", "use Color A to B to C"), Choice(command, "status", "build colored status text: status #HEX text") };
        }

        /// <summary>
        /// Only status and hosthealth are offered for the qol commands.
        /// </summary>
        private static IReadOnlyList<CommandSuggestion> QolChoices(string command)
        {
            return new[] { Choice(command, "status", "show the current feature summary"), Choice(command, "hosthealth", "run one host-health check") };
        }

        /// <summary>
        /// The same four choices as the helper entry, rebuilt per alias so each label shows the
        /// alias name.
        /// </summary>
        private static IReadOnlyList<CommandSuggestion> HelperAlias(string command)
        {
            return new[] { Choice(command, "add", "host: authorize a current lobby player"), Choice(command, "remove", "host: revoke a Helper"), Choice(command, "list", "show the host-scoped Helper list"), Choice(command, "reset", "host: remove every Helper") };
        }

        /// <summary>
        /// Builds an argument row, e.g. Label "/chatscale 125 - larger whole chat UI", Completion
        /// "/chatscale" and token "125". The label always uses "/", even when the player typed
        /// "./".
        /// </summary>
        private static CommandSuggestion Choice(string command, string token, string hint)
        {
            return new CommandSuggestion("/" + command + " " + token + " - " + hint, "/" + command, token, hint, true);
        }
    }
}
