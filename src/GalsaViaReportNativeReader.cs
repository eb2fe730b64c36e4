/*
 * Reads player data from the running game through reflection and turns it into plain observations,
 * and also supplies theme colors for the report UI. Journal moods are read in a single call.
 * Achievements are read through a session object that is built once and then asked for batches
 * until it reports Complete, so the work can be spread across frames. Two static resolvers fetch
 * mood-face and pomodoro sprites from game singletons, cache what they find, and probe again at
 * most every five seconds of unscaled time. Failures become user-facing warning strings or a false
 * return rather than exceptions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using GalsaVia.QoLTweaks.Core;
using UnityEngine;

namespace GalsaVia.QoLTweaks
{
    internal static class GalsaViaReportNativeReader
    {
        /// <summary>
        /// Covers public and non-public, instance and static members, so a member is found whatever
        /// its visibility. Read uses it, and it is also passed into each achievement session.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Every out value is set first, so each early return leaves an empty, unavailable result
        /// with a warning. moodsAvailable becomes true once the entries collection is reached, even
        /// if it yields no usable entry, so an empty array with true means the journal was read and
        /// holds nothing. moods is assigned only after the whole loop, so an exception partway
        /// through discards every entry read so far. One example is a Feel value that
        /// Convert.ToInt32 cannot handle.
        /// </summary>
        internal static void ReadMoods(out NativeMoodObservation[] moods, out bool moodsAvailable, out string warning)
        {
            moods = Array.Empty<NativeMoodObservation>();
            moodsAvailable = false;
            warning = string.Empty;
            // The assembly is matched by simple name with an ordinal comparison. If it is absent,
            // assembly is null and the ?. below yields a null type, which leads to the "doesn't
            // share" warning.
            var assembly = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(item => string.Equals(item.GetName().Name, "Assembly-CSharp", StringComparison.Ordinal));
            try
            {
                var dataType = assembly?.GetType("DataManager", false);
                if (dataType == null)
                {
                    warning = "This game version doesn't share Journal check-ins.";
                    return;
                }

                // A missing manager, a null PlayerData, or a JournalDatas2 value that is not
                // IEnumerable all leave entries null and lead to the "try Refresh" warning below.
                var manager = NativeManagerCache.FindLiveObject(dataType);
                var playerData = manager == null ? null : Read(manager, dataType, "PlayerData");
                var entries = playerData == null ? null : Read(playerData, playerData.GetType(), "JournalDatas2") as IEnumerable;
                var observations = new List<NativeMoodObservation>();
                if (entries != null)
                {
                    foreach (var entry in entries)
                    {
                        if (entry == null) continue;
                        var type = entry.GetType();
                        var feel = Read(entry, type, "Feel");
                        var date = Read(entry, type, "Time");
                        // An entry without a Feel or Time value is skipped rather than failing the
                        // whole read.
                        if (feel == null || date == null) continue;
                        observations.Add(new NativeMoodObservation(Convert.ToInt32(feel, CultureInfo.InvariantCulture), ToTicks(date)));
                    }

                    moods = observations.ToArray();
                    moodsAvailable = true;
                    return;
                }

                warning = "Journal check-ins can't be read right now; try Refresh in a moment.";
                return;
            }
            catch (Exception exception)
            {
                warning = "Journal check-ins couldn't be read this time; nothing was changed (" + exception.GetType().Name + ").";
                return;
            }
        }

        /// <summary>
        /// Returns a fresh session. The caller drives it by calling ReadNextAchievementBatch until
        /// Complete is true.
        /// </summary>
        internal static GalsaViaAchievementReadSession BeginAchievementRead()
        {
            return new GalsaViaAchievementReadSession(Flags);
        }

        /// <summary>
        /// A name that passes the privacy check is read directly. Any other name goes to
        /// ReadNonJournalMember, which refuses members of the journal entry types. A field is tried
        /// before a property of the same name, and a field holding null also falls back to the
        /// property. The result is null when neither exists.
        /// </summary>
        private static object Read(object target, Type type, string name)
        {
            if (!GalsaViaReportPrivacyPolicy.IsAllowedJournalMember(name))
            {
                return ReadNonJournalMember(target, type, name);
            }

            var field = type.GetField(name, Flags);
            var value = field?.GetValue(target);
            if (value != null) return value;
            var property = type.GetProperty(name, Flags);
            return property?.GetValue(target, null);
        }

        private static object ReadNonJournalMember(object target, Type type, string name)
        {
            // The check uses the simple type name, so it blocks members of any type with these
            // names, in any namespace, that the policy does not allow.
            if (string.Equals(type.Name, "JournalData2", StringComparison.Ordinal)
                || string.Equals(type.Name, "JournalData", StringComparison.Ordinal))
            {
                return null;
            }

            var field = type.GetField(name, Flags);
            var value = field?.GetValue(target);
            if (value != null) return value;
            var property = type.GetProperty(name, Flags);
            return property?.GetValue(target, null);
        }

        /// <summary>
        /// A DateTime is converted to UTC ticks, and ToUniversalTime treats an Unspecified kind as
        /// local. A long is returned unchanged as if it already held ticks. Any other value is
        /// formatted with the invariant culture and parsed; a string without an offset is taken as
        /// local time and shifted to UTC. An unparseable value gives 0, and the caller still
        /// records that observation.
        /// </summary>
        private static long ToTicks(object value)
        {
            if (value is DateTime time) return time.ToUniversalTime().Ticks;
            if (value is long raw) return raw;
            if (DateTime.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeLocal, out var parsed)) return parsed.Ticks;
            return 0L;
        }
    }

    /// <summary>
    /// Keeps state across batches. _values holds every enum value, _next points at the next one to
    /// read, and _observations accumulates results. The constructor resolves everything once. If
    /// that fails, Complete is already true and Available false, so every batch call returns at
    /// once.
    /// </summary>
    internal sealed class GalsaViaAchievementReadSession
    {
        internal string Warning { get; private set; } = string.Empty;
        private readonly UnityEngine.Object _manager;
        private readonly MethodInfo _getAchievement;
        private readonly IList _achievementInfos;
        private readonly FieldInfo _achievementSpriteField;
        /// <summary>
        /// Index into _values of the next achievement to read. It only moves forward.
        /// </summary>
        private int _next;
        private readonly object[] _values = Array.Empty<object>();
        private readonly List<NativeAchievementObservation> _observations = new List<NativeAchievementObservation>();
        /// <summary>
        /// Keyed by the enum member name, the same key that the matching observation uses.
        /// </summary>
        private readonly Dictionary<string, UnityEngine.Sprite> _sprites = new Dictionary<string, UnityEngine.Sprite>(StringComparer.Ordinal);

        internal GalsaViaAchievementReadSession(BindingFlags flags)
        {
            try
            {
                var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(item => string.Equals(item.GetName().Name, "Assembly-CSharp", StringComparison.Ordinal));
                var manager = assembly?.GetType("AchievementManager", false);
                var achievement = assembly?.GetType("Achievement", false);
                // Achievement must be an enum, because its values are listed with Enum.GetValues
                // and the method lookup below needs a parameter of exactly this type.
                if (manager == null || achievement == null || !achievement.IsEnum)
                {
                    Warning = "This game version doesn't share achievements.";
                    Complete = true;
                    return;
                }

                _manager = NativeManagerCache.FindLiveObject(manager);
                // Asking for explicit parameter types selects the GetAchievement overload that
                // takes one Achievement. If there is none, the result is null and the session ends
                // with the "try Refresh" warning.
                _getAchievement = manager.GetMethod("GetAchievement", flags, null, new[] { achievement }, null);
                if (_manager == null || _getAchievement == null)
                {
                    Warning = "Achievements can't be read right now; try Refresh in a moment.";
                    Complete = true;
                    return;
                }

                _values = Enum.GetValues(achievement).Cast<object>().ToArray();
                // An enum with no members makes the session complete at once yet still available,
                // meaning it was read and has zero achievements.
                Complete = _values.Length == 0;
                Available = true;
                // Sprite lookup is optional. This inner try keeps a failure here from ending the
                // session, which then reads unlock states without sprites. The lookup searches
                // public instance members only.
                try
                {
                    var container = manager.GetProperty("AchievementContainer", BindingFlags.Instance | BindingFlags.Public)?.GetValue(_manager);
                    _achievementInfos = container?.GetType().GetField("AchievementInfos", BindingFlags.Instance | BindingFlags.Public)?.GetValue(container) as IList;
                    var infoType = assembly?.GetType("AchievementInfo", false);
                    _achievementSpriteField = infoType?.GetField("AchievementSprite", BindingFlags.Instance | BindingFlags.Public);
                }
                catch (Exception)
                {
                    _achievementInfos = null;
                    _achievementSpriteField = null;
                }
            }
            catch (Exception exception)
            {
                Warning = "Achievements couldn't be read this time; nothing was changed (" + exception.GetType().Name + ").";
                Complete = true;
            }
        }

        /// <summary>
        /// Both default to false until the constructor sets them.
        /// </summary>
        internal bool Complete { get; private set; }
        internal bool Available { get; private set; }
        /// <summary>
        /// Observations and Sprites return new copies on each access, so callers can read partial
        /// progress between batches without touching the session's own collections.
        /// </summary>
        internal NativeAchievementObservation[] Observations { get { return _observations.ToArray(); } }
        internal Dictionary<string, UnityEngine.Sprite> Sprites { get { return new Dictionary<string, UnityEngine.Sprite>(_sprites, StringComparer.Ordinal); } }

        /// <summary>
        /// Uses the enum value's integer as an index into AchievementInfos, which matches only when
        /// that list is ordered by enum value; for example, value 3 reads element 3. An
        /// out-of-range index, a null entry, a non-Sprite value or an exception leaves that key
        /// without a sprite.
        /// </summary>
        private void TryReadSprite(object value, string key)
        {
            if (_achievementInfos == null || _achievementSpriteField == null) return;
            try
            {
                var index = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                if (index < 0 || index >= _achievementInfos.Count) return;
                var info = _achievementInfos[index];
                if (info == null) return;
                var sprite = _achievementSpriteField.GetValue(info) as UnityEngine.Sprite;
                if (sprite != null && sprite != null)
                {
                    _sprites[key] = sprite;
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Each call reads at least one value, even when maximum is zero or negative. For example,
        /// with 10 values, _next at 8 and maximum 5, end = min(10, 13) = 10, so two values are read
        /// and Complete becomes true. With maximum 0, end is _next + 1.
        /// </summary>
        internal void ReadNextAchievementBatch(int maximum)
        {
            if (Complete) return;
            var end = Math.Min(_values.Length, _next + Math.Max(1, maximum));
            while (_next < end)
            {
                var value = _values[_next];
                try
                {
                    // A static method is invoked with a null target. A result that is not a boxed
                    // bool, including null, counts as locked.
                    var unlocked = _getAchievement.Invoke(_getAchievement.IsStatic ? null : _manager, new[] { value }) as bool? ?? false;
                    // An enum's ToString gives the member name, which keys both the observation
                    // and the sprite.
                    var key = value.ToString() ?? string.Empty;
                    _observations.Add(new NativeAchievementObservation(key, unlocked));
                    TryReadSprite(value, key);
                }
                catch (Exception exception)
                {
                    Warning = "Achievements couldn't be read this time; nothing was changed (" + exception.GetType().Name + ").";
                    Available = false;
                    Complete = true;
                    _observations.Clear();
                    return;
                }

                // Advances only after a successful read, because the failure path returns before
                // reaching here.
                _next++;
            }

            // Recomputed after every batch, so the caller stops once the last value has been read.
            Complete = _next >= _values.Length;
        }
    }

    /// <summary>
    /// Its state is static and shared by every caller: the last known statistics manager, the
    /// cached faces, the last logged reason and the next allowed probe time.
    /// </summary>
    internal static class GalsaViaJournalMoodTextureResolver
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// Measured against Time.unscaledTime, so the cooldown still runs out while the game's time
        /// scale is zero.
        /// </summary>
        private const float SingletonProbeCooldownSeconds = 5f;
        private static UnityEngine.Component _statisticManager;
        private static IReadOnlyList<UnityEngine.Sprite> _cached;
        private static string _loggedReason;
        private static float _nextSingletonProbeAt;

        /// <summary>
        /// Null and the already-known instance are ignored. A different instance replaces the old
        /// one and drops the cache, so the next TryResolve reads from it.
        /// </summary>
        internal static void ObserveStatisticManager(UnityEngine.Component statisticManager)
        {
            if (statisticManager == null || statisticManager == _statisticManager) return;
            _statisticManager = statisticManager;
            _cached = null;
        }

        internal static bool TryResolve(out IReadOnlyList<UnityEngine.Sprite> faces)
        {
            // Unity's overloaded == makes destroyed sprites compare equal to null, so a cache
            // whose sprites were destroyed is rebuilt instead of returned.
            if (_cached != null && _cached.Count == JournalMoodFaceResolutionPolicy.RequiredFaceCount && _cached.All(item => item != null))
            {
                faces = _cached;
                return true;
            }

            faces = Array.Empty<UnityEngine.Sprite>();
            var manager = _statisticManager;
            // With no known manager, the scene singleton is probed at most once per cooldown. A
            // manager found this way is kept for later calls.
            if (manager == null)
            {
                manager = TryProbeSceneSingleton();
                if (manager != null) _statisticManager = manager;
            }
            var fieldFound = false;
            var count = 0;
            var missing = 0;
            try
            {
                if (manager != null)
                {
                    var field = manager.GetType().GetField("_moodIcons", Flags);
                    fieldFound = field != null;
                    if (field?.GetValue(manager) is IEnumerable values)
                    {
                        // OfType drops null references and non-Sprite items, so count is the
                        // number of sprite references found. Destroyed sprites are still
                        // references, so they stay in the list and are counted in missing by
                        // Unity's null check. Only the first RequiredFaceCount sprites are used:
                        // extra ones are ignored, and too few means failure.
                        var sprites = values.Cast<object>().OfType<UnityEngine.Sprite>().ToList();
                        count = sprites.Count;
                        var five = sprites.Take(JournalMoodFaceResolutionPolicy.RequiredFaceCount).ToList();
                        missing = five.Count(item => item == null);
                        if (five.Count == JournalMoodFaceResolutionPolicy.RequiredFaceCount && missing == 0)
                        {
                            _cached = five.AsReadOnly();
                            // Clearing the logged reason means a later failure is logged again,
                            // even if its reason matches an earlier one.
                            _loggedReason = null;
                            faces = _cached;
                            return true;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // An exception returns before Describe is called and leaves _cached as it was.
                LogReasonOnce("reading the game's _moodIcons failed: " + exception.GetType().Name);
                return false;
            }

            // Reached when the manager is missing, the field is missing, its value is not
            // enumerable, or it has too few or destroyed sprites. Describe receives these facts to
            // build the reason.
            LogReasonOnce(JournalMoodFaceResolutionPolicy.Describe(manager != null, fieldFound, count, missing));
            return false;
        }

        private static UnityEngine.Component TryProbeSceneSingleton()
        {
            var now = UnityEngine.Time.unscaledTime;
            // Returns null during the cooldown. The next probe time is set before the attempt, so
            // a failed or throwing probe also waits the full period.
            if (now < _nextSingletonProbeAt) return null;
            _nextSingletonProbeAt = now + SingletonProbeCooldownSeconds;
            try
            {
                var manager = StatisticManager.I;
                // Because the comparison uses Unity's null check, a destroyed singleton comes back
                // as a plain null.
                return manager != null ? manager : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Logs at debug level only when the reason differs from the last one logged, so
        /// alternating reasons are each logged again. If Plugin.Log is null, nothing is written.
        /// </summary>
        private static void LogReasonOnce(string reason)
        {
            if (string.IsNullOrEmpty(reason) || string.Equals(reason, _loggedReason, StringComparison.Ordinal)) return;
            _loggedReason = reason;
            Plugin.Log?.LogDebug("GalsaVia Report Journal faces fell back to plain labels because " + reason + ".");
        }
    }

    /// <summary>
    /// Caches each sprite separately. Success means the pomodoro sprite was found, and the break
    /// sprite may still be null.
    /// </summary>
    internal static class GalsaViaPomodoroIconResolver
    {
        private const float ProbeCooldownSeconds = 5f;
        private static UnityEngine.Sprite _pomodoro;
        private static UnityEngine.Sprite _break;
        private static float _nextProbeAt;

        internal static bool TryResolve(out UnityEngine.Sprite pomodoro, out UnityEngine.Sprite breakSprite)
        {
            // When both cached sprites are still alive by Unity's null check, the controller is
            // not probed again.
            if (_pomodoro != null && _break != null)
            {
                pomodoro = _pomodoro;
                breakSprite = _break;
                return true;
            }

            // The out values take whatever is cached before any early return, so callers during
            // the cooldown still get partial results.
            pomodoro = _pomodoro;
            breakSprite = _break;
            var now = UnityEngine.Time.unscaledTime;
            if (now < _nextProbeAt) return pomodoro != null;
            _nextProbeAt = now + ProbeCooldownSeconds;
            try
            {
                var controller = PomodoroController.I;
                if (controller == null) return pomodoro != null;
                // Only non-null values overwrite the cache, so an earlier sprite is kept if the
                // controller lacks one for the moment.
                if (controller.PomoSprite != null)
                {
                    _pomodoro = controller.PomoSprite;
                }

                // A private field read through reflection. A missing field or a non-Sprite value
                // gives null, which leaves _break unchanged.
                var breakBackground = typeof(PomodoroController).GetField("_breakBgSprite", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(controller) as UnityEngine.Sprite;
                if (breakBackground != null)
                {
                    _break = breakBackground;
                }
            }
            catch (Exception)
            {
            }

            pomodoro = _pomodoro;
            breakSprite = _break;
            return pomodoro != null;
        }
    }

    /// <summary>
    /// The twelve constructor colors are fixed. Every other property is derived on each access,
    /// with set overrides chosen by comparing Key, case-insensitively, against theme names.
    /// Color.Lerp clamps t to the range 0 to 1, and t is the fraction moved toward the second
    /// color.
    /// </summary>
    internal sealed class GalsaViaUiThemePalette
    {
        public GalsaViaUiThemePalette(string key, string displayName, UnityEngine.Color window, UnityEngine.Color panel, UnityEngine.Color header, UnityEngine.Color headerText, UnityEngine.Color labelText, UnityEngine.Color smallText, UnityEngine.Color buttonText, UnityEngine.Color activeButtonText, UnityEngine.Color fieldText, UnityEngine.Color previewBackground)
        {
            Key = key;
            DisplayName = displayName;
            Window = window;
            Panel = panel;
            Header = header;
            HeaderText = headerText;
            LabelText = labelText;
            SmallText = smallText;
            ButtonText = buttonText;
            ActiveButtonText = activeButtonText;
            FieldText = fieldText;
            PreviewBackground = previewBackground;
        }

        public string Key { get; }
        public string DisplayName { get; }
        public UnityEngine.Color Window { get; }
        public UnityEngine.Color Panel { get; }
        public UnityEngine.Color Header { get; }
        public UnityEngine.Color HeaderText { get; }
        public UnityEngine.Color LabelText { get; }
        public UnityEngine.Color SmallText { get; }
        public UnityEngine.Color ButtonText { get; }
        public UnityEngine.Color ActiveButtonText { get; }
        public UnityEngine.Color FieldText { get; }
        public UnityEngine.Color PreviewBackground { get; }

        /// <summary>
        /// Selects most of the dark-theme overrides below.
        /// </summary>
        public bool IsMidnightDock => string.Equals(Key, "Midnight Dock", StringComparison.OrdinalIgnoreCase);
        public bool UsesWarmContent => string.Equals(Key, "GalsaVia Harbor", StringComparison.OrdinalIgnoreCase) || string.Equals(Key, "Vanilla Cream OT", StringComparison.OrdinalIgnoreCase) || string.Equals(Key, "OG", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Outside the one named theme, the section panel sits 16% of the way from Panel toward
        /// Window. For example, a Panel gray of 0.2 and a white Window give 0.2 + 0.8 × 0.16 =
        /// 0.328 per channel.
        /// </summary>
        public UnityEngine.Color SectionPanel => string.Equals(Key, "GalsaVia Harbor", StringComparison.OrdinalIgnoreCase) ? new UnityEngine.Color(0.975f, 0.945f, 0.885f) : UnityEngine.Color.Lerp(Panel, Window, 0.16f);
        public UnityEngine.Color SectionBorder => string.Equals(Key, "GalsaVia Harbor", StringComparison.OrdinalIgnoreCase) ? new UnityEngine.Color(0.65f, 0.52f, 0.39f) : string.Equals(Key, "Vanilla Cream OT", StringComparison.OrdinalIgnoreCase) ? UnityEngine.Color.Lerp(Header, FieldText, 0.40f) : UnityEngine.Color.Lerp(Header, LabelText, 0.30f);
        /// <summary>
        /// Built on SectionPanel, so a theme's fixed section color also feeds its field colors.
        /// Warm themes move 44% toward white, and the others 10%.
        /// </summary>
        public UnityEngine.Color FieldBackground => IsMidnightDock ? new UnityEngine.Color(0.045f, 0.065f, 0.105f) : UnityEngine.Color.Lerp(SectionPanel, UnityEngine.Color.white, UsesWarmContent ? 0.44f : 0.10f);
        public UnityEngine.Color FieldHoverBackground => IsMidnightDock ? new UnityEngine.Color(0.075f, 0.115f, 0.165f) : UnityEngine.Color.Lerp(FieldBackground, Header, 0.10f);
        public UnityEngine.Color FieldFocusedBackground => IsMidnightDock ? new UnityEngine.Color(0.055f, 0.135f, 0.165f) : UnityEngine.Color.Lerp(FieldBackground, UnityEngine.Color.white, 0.16f);
        public UnityEngine.Color FieldBorder => IsMidnightDock ? new UnityEngine.Color(0.28f, 0.42f, 0.56f) : SectionBorder;
        /// <summary>
        /// Outside Midnight Dock, this depends on ActiveAccent and DarkStateText, so changing
        /// either one moves the focused border color too.
        /// </summary>
        public UnityEngine.Color FieldFocusedBorder => IsMidnightDock ? new UnityEngine.Color(0.24f, 0.72f, 0.78f) : UnityEngine.Color.Lerp(ActiveAccent, DarkStateText, 0.18f);
        public UnityEngine.Color ActiveAccent => string.Equals(Key, "GalsaVia Harbor", StringComparison.OrdinalIgnoreCase) ? new UnityEngine.Color(0.91f, 0.49f, 0.39f) : Header;
        public UnityEngine.Color EnabledAccent => string.Equals(Key, "GalsaVia Harbor", StringComparison.OrdinalIgnoreCase) ? new UnityEngine.Color(0.39f, 0.55f, 0.24f) : UnityEngine.Color.Lerp(Header, new UnityEngine.Color(0.45f, 0.80f, 0.36f), 0.58f);
        /// <summary>
        /// Six hex digits with no leading '#'.
        /// </summary>
        public string NavigationKeywordHex => IsMidnightDock ? "70D6FF" : "005A85";
        public UnityEngine.Color DisabledAccent => string.Equals(Key, "GalsaVia Harbor", StringComparison.OrdinalIgnoreCase) ? new UnityEngine.Color(0.68f, 0.65f, 0.61f) : IsMidnightDock ? new UnityEngine.Color(0.26f, 0.31f, 0.39f) : UnityEngine.Color.Lerp(ButtonText, Window, 0.58f);
        /// <summary>
        /// The base for many text colors below. Midnight Dock uses Window, one named theme uses
        /// Header, and every other theme uses FieldText.
        /// </summary>
        public UnityEngine.Color DarkStateText => IsMidnightDock ? Window : string.Equals(Key, "GalsaVia Harbor", StringComparison.OrdinalIgnoreCase) ? Header : FieldText;
        public UnityEngine.Color ActiveStateText => IsMidnightDock ? ActiveButtonText : DarkStateText;
        public UnityEngine.Color EnabledButtonText => DarkStateText;
        public UnityEngine.Color DisabledButtonText => IsMidnightDock ? new UnityEngine.Color(0.84f, 0.89f, 0.94f) : DarkStateText;
        public UnityEngine.Color ExperimentalButtonText => DarkStateText;
        public UnityEngine.Color NeutralButtonAccent => IsMidnightDock ? UnityEngine.Color.Lerp(Panel, UnityEngine.Color.white, 0.12f) : UnityEngine.Color.Lerp(Panel, ButtonText, 0.30f);
        public UnityEngine.Color NeutralButtonText => IsMidnightDock ? ButtonText : DarkStateText;
        public UnityEngine.Color PreviewText => string.Equals(Key, "OG", StringComparison.OrdinalIgnoreCase) || string.Equals(Key, "Vanilla Cream OT", StringComparison.OrdinalIgnoreCase) ? UnityEngine.Color.white : LabelText;
        public UnityEngine.Color PopupHeaderText => IsMidnightDock ? ActiveButtonText : DarkStateText;
        public UnityEngine.Color PopupBodyText => IsMidnightDock ? LabelText : DarkStateText;
        public UnityEngine.Color PopupHintText => IsMidnightDock ? UnityEngine.Color.Lerp(SmallText, LabelText, 0.35f) : DarkStateText;
        public UnityEngine.Color ComfortAccent => IsMidnightDock ? new UnityEngine.Color(0.42f, 0.76f, 0.49f) : new UnityEngine.Color(0.39f, 0.55f, 0.24f);
        public UnityEngine.Color ChatAccent => IsMidnightDock ? new UnityEngine.Color(0.32f, 0.72f, 0.82f) : new UnityEngine.Color(0.10f, 0.56f, 0.62f);
        public UnityEngine.Color IdentityAccent => IsMidnightDock ? new UnityEngine.Color(0.55f, 0.63f, 0.91f) : new UnityEngine.Color(0.47f, 0.40f, 0.68f);
        public UnityEngine.Color PersonalizationAccent => IsMidnightDock ? new UnityEngine.Color(0.82f, 0.55f, 0.73f) : new UnityEngine.Color(0.72f, 0.39f, 0.50f);
        public UnityEngine.Color AccessibilityAccent => IsMidnightDock ? new UnityEngine.Color(0.66f, 0.45f, 0.98f) : new UnityEngine.Color(0.50f, 0.30f, 0.80f);
        /// <summary>
        /// The same orange in every theme. Only the border derived from it changes.
        /// </summary>
        public UnityEngine.Color ExperimentalAccent => new UnityEngine.Color(1.00f, 0.42f, 0.08f);
        public UnityEngine.Color ExperimentalBorder => IsMidnightDock ? ExperimentalAccent : UnityEngine.Color.Lerp(ExperimentalAccent, DarkStateText, 0.35f);

        public UnityEngine.Color FooterBackground => string.Equals(Key, "GalsaVia Harbor", StringComparison.OrdinalIgnoreCase) ? new UnityEngine.Color(0.055f, 0.075f, 0.115f) : UnityEngine.Color.Lerp(Header, Window, 0.30f);
        public UnityEngine.Color FooterText => string.Equals(Key, "GalsaVia Harbor", StringComparison.OrdinalIgnoreCase) ? new UnityEngine.Color(0.84f, 0.93f, 0.98f) : HeaderText;
        /// <summary>
        /// Midnight Dock reuses its fixed focused-field border color for the footer border.
        /// </summary>
        public UnityEngine.Color FooterBorder => IsMidnightDock ? FieldFocusedBorder : string.Equals(Key, "GalsaVia Harbor", StringComparison.OrdinalIgnoreCase) ? SectionBorder : DarkStateText;
    }
}
