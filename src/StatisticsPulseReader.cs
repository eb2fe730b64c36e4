/*
 * Reads the game's statistics and achievement state through reflection against the Assembly-CSharp
 * assembly. TryResolveSurface finds that assembly, checks it with StatisticsTypeResolutionPolicy
 * and resolves four types. The capture methods then get a live manager object from
 * NativeManagerCache and read members by name through ReadRequiredMember. Each public Try method
 * reports failure as false plus a reason string, catching exceptions rather than letting them
 * escape. NativeManagerCache keeps one found Unity object per type and, after a failed search,
 * lets the cooldown policy decide when to search again. NativeBanRecord normalises a saved ban's
 * id and display name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using GalsaVia.QoLTweaks.Core;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GalsaVia.QoLTweaks
{
    internal sealed class StatisticsPulseReader
    {
        /// <summary>
        /// Instance, static, public and non-public flags together let members be found whatever
        /// their accessibility or whether they are static.
        /// </summary>
        private const BindingFlags ReadFlags = BindingFlags.Instance | BindingFlags.Static
            | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Chains TryCaptureNative into StatisticsPulseSnapshot.TryCreate; snapshot is non-null
        /// only when both succeed.
        /// </summary>
        public bool TryCapturePulse(out StatisticsPulseSnapshot snapshot,
            out string unavailableReason)
        {
            snapshot = null;
            unavailableReason = string.Empty;
            try
            {
                // Achievement counts are passed as null; the card shows "Press Refresh to count"
                // until Refresh adds them.
                if (!TryCaptureNative(out NativeStatisticsSnapshot native,
                    out unavailableReason)
                    || !StatisticsPulseSnapshot.TryCreate(
                        native, achievementsUnlocked: null, achievementsTotal: null, out snapshot))
                {
                    // When the failing step left no reason, this fallback reason is filled in.
                    if (string.IsNullOrEmpty(unavailableReason))
                        unavailableReason = "Native statistics contain an invalid focus duration.";
                    return false;
                }
                return true;
            }
            catch (Exception exception)
            {
                // Any exception clears a partly assigned snapshot so callers never see one
                // alongside false.
                snapshot = null;
                unavailableReason = "Native statistics read failed: "
                    + exception.GetType().Name;
                return false;
            }
        }

        /// <summary>Reads the complete native aggregate without deriving session age from its minute totals.</summary>
        public bool TryCaptureNative(out NativeStatisticsSnapshot snapshot,
            out string unavailableReason)
        {
            snapshot = null;
            unavailableReason = string.Empty;
            try
            {
                if (!TryResolveSurface(out StatisticsSurface surface, out unavailableReason))
                    return false;

                // Also returns null while a recent miss is still in its cooldown, so "not live"
                // can appear briefly after the manager appears.
                Object dataManager = NativeManagerCache.FindLiveObject(surface.DataManagerType);
                if (dataManager == null)
                {
                    unavailableReason = "Native DataManager is not live.";
                    return false;
                }

                object statisticsData = ReadRequiredMember(
                    dataManager, surface.DataManagerType, "StatisticsData");
                // The type check rejects a value of a different type stored under the same member
                // name.
                if (statisticsData == null || !surface.StatisticsDataType.IsInstanceOfType(statisticsData))
                {
                    unavailableReason = "Native StatisticsData is unavailable.";
                    return false;
                }

                var totals = new Dictionary<string, double>(StringComparer.Ordinal);
                int[] perDay = null;
                // Every listed name must resolve. A missing member throws MissingMemberException,
                // and a repeated name makes totals.Add throw; the catch below reports either as a
                // reason naming the exception type.
                foreach (string name in NativeStatisticsSnapshot.FieldNames)
                {
                    object value = ReadRequiredMember(
                        statisticsData, surface.StatisticsDataType, name);
                    if (string.Equals(name, "FocusSessionsPerDay", StringComparison.Ordinal))
                    {
                        // FocusSessionsPerDay must be an int array and is kept separate from the
                        // numeric totals.
                        perDay = value as int[];
                        if (perDay == null)
                        {
                            unavailableReason = "Native FocusSessionsPerDay is unavailable.";
                            return false;
                        }
                        continue;
                    }
                    totals.Add(name, Convert.ToDouble(value, CultureInfo.InvariantCulture));
                }
                return NativeStatisticsSnapshot.TryCreate(
                    totals, perDay, out snapshot, out unavailableReason);
            }
            catch (Exception exception)
            {
                snapshot = null;
                unavailableReason = "Native statistics read failed: "
                    + exception.GetType().Name;
                return false;
            }
        }

        public bool TryCountAchievements(out int unlocked, out int total,
            out string unavailableReason)
        {
            unlocked = 0;
            total = 0;
            unavailableReason = string.Empty;
            try
            {
                if (!TryResolveSurface(out StatisticsSurface surface, out unavailableReason)) return false;
                Object manager = NativeManagerCache.FindLiveObject(surface.AchievementManagerType);
                if (manager == null)
                {
                    unavailableReason = "Native AchievementManager is not live.";
                    return false;
                }
                // The lookup needs a GetAchievement overload whose single parameter is exactly the
                // Achievement type.
                MethodInfo getAchievement = surface.AchievementManagerType.GetMethod(
                    "GetAchievement", ReadFlags, null, new[] { surface.AchievementType }, null);
                if (getAchievement == null)
                {
                    unavailableReason = "Native achievement reader is unavailable.";
                    return false;
                }
                Array values = Enum.GetValues(surface.AchievementType);
                // Total counts every value the enum reports, whether or not it is unlocked.
                total = values.Length;
                foreach (object value in values)
                {
                    object result = getAchievement.Invoke(
                        getAchievement.IsStatic ? null : manager, new[] { value });
                    // Only a boxed true counts as unlocked; any other result, including null,
                    // counts as locked.
                    if (result is bool unlockedValue && unlockedValue) unlocked += 1;
                }
                return true;
            }
            catch (Exception exception)
            {
                // Counts are reset so a partial tally is not returned with false.
                unlocked = 0;
                total = 0;
                unavailableReason = "Native achievement read failed: " + exception.GetType().Name;
                return false;
            }
        }

        private static bool TryResolveSurface(out StatisticsSurface surface,
            out string unavailableReason)
        {
            surface = null;
            unavailableReason = string.Empty;
            // Takes the first loaded assembly named Assembly-CSharp.
            System.Reflection.Assembly assembly = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => string.Equals(a.GetName().Name, "Assembly-CSharp", StringComparison.Ordinal));
            // The policy is given the name and a probe that reports whether a type name exists in
            // that assembly.
            if (assembly == null || !StatisticsTypeResolutionPolicy.IsExactGameSurface(
                assembly.GetName().Name, name => assembly.GetType(name, false) != null))
            {
                unavailableReason = "Native statistics are not available on this game build.";
                return false;
            }
            Type dataType = assembly.GetType("StatisticsData", false);
            Type managerType = assembly.GetType("DataManager", false);
            Type achievementManagerType = assembly.GetType("AchievementManager", false);
            Type achievementType = assembly.GetType("Achievement", false);
            // Achievement must be an enum because TryCountAchievements enumerates its values.
            if (dataType == null || managerType == null || achievementManagerType == null
                || achievementType == null || !achievementType.IsEnum)
            {
                unavailableReason = "Native statistics surface is incomplete.";
                return false;
            }
            surface = new StatisticsSurface(dataType, managerType, achievementManagerType, achievementType);
            return true;
        }

        private sealed class StatisticsSurface
        {
            public StatisticsSurface(Type statisticsDataType, Type dataManagerType,
                Type achievementManagerType, Type achievementType)
            { StatisticsDataType = statisticsDataType; DataManagerType = dataManagerType; AchievementManagerType = achievementManagerType; AchievementType = achievementType; }
            public Type StatisticsDataType { get; }
            public Type DataManagerType { get; }
            public Type AchievementManagerType { get; }
            public Type AchievementType { get; }
        }

        /// <summary>
        /// A field is tried before a property, and a property needs a getter, which may be
        /// non-public. Static members are read with a null target. Example: a name with neither a
        /// field nor a readable property throws MissingMemberException, which the public callers
        /// turn into a reason string.
        /// </summary>
        private static object ReadRequiredMember(object target, Type ownerType, string name)
        {
            FieldInfo field = ownerType.GetField(name, ReadFlags);
            if (field != null) return field.GetValue(field.IsStatic ? null : target);
            PropertyInfo property = ownerType.GetProperty(name, ReadFlags);
            MethodInfo getter = property?.GetGetMethod(nonPublic: true);
            if (getter != null) return getter.Invoke(getter.IsStatic ? null : target, null);
            throw new MissingMemberException(ownerType.FullName, name);
        }
    }

    /// <summary>
    /// Centralises bounded discovery of Unity-owned singletons.
    /// </summary>
    internal static class NativeManagerCache
    {
        /// <summary>
        /// One cached object per type; entries are dropped on a failed search.
        /// </summary>
        private static readonly Dictionary<Type, Object> LiveObjects = new Dictionary<Type, Object>();
        /// <summary>
        /// Unscaled time of the last failed search per type, used for the cooldown.
        /// </summary>
        private static readonly Dictionary<Type, float> LastMissAt = new Dictionary<Type, float>();

        internal static Object FindLiveObject(Type type)
        {
            if (type == null) return null;
            Object cached;
            // Unity's overloaded equality treats a destroyed object as null, so a destroyed cached
            // manager falls through to a new search.
            if (LiveObjects.TryGetValue(type, out cached) && cached != null)
                return cached;
            // Unscaled time keeps the cooldown independent of Time.timeScale.
            float now = Time.unscaledTime;
            if (!NativeLookupCooldownPolicy.ShouldScan(
                LastMissAt.TryGetValue(type, out float lastMissAt) ? lastMissAt : -1f, now, 5f))
                return null;

            // FindObjectsOfTypeAll also returns inactive objects; the first non-null result is
            // cached and its miss record cleared.
            Object[] objects = Resources.FindObjectsOfTypeAll(type);
            if (objects != null)
            {
                foreach (Object candidate in objects)
                {
                    if (candidate == null) continue;
                    LiveObjects[type] = candidate;
                    LastMissAt.Remove(type);
                    return candidate;
                }
            }
            // A failed search removes any stale cache entry and starts a new cooldown from now.
            LiveObjects.Remove(type);
            LastMissAt[type] = now;
            return null;
        }

        /// <summary>
        /// Empties both dictionaries, so the next lookup for every type searches immediately.
        /// </summary>
        internal static void Clear()
        {
            LiveObjects.Clear();
            LastMissAt.Clear();
        }
    }

    internal sealed class NativeBanRecord
    {
        /// <summary>
        /// Null inputs become empty strings. The display name has rich-text tags stripped and is
        /// trimmed, and a name left empty becomes "Saved ban".
        /// </summary>
        internal NativeBanRecord(string steamId, string displayNameRaw)
        {
            SteamId = steamId ?? string.Empty;
            DisplayNameRaw = displayNameRaw ?? string.Empty;
            DisplayName = PlayerMentionProvider.StripRichText(DisplayNameRaw).Trim();
            if (DisplayName.Length == 0) DisplayName = "Saved ban";
        }
        internal string SteamId { get; }
        internal string DisplayNameRaw { get; }
        internal string DisplayName { get; }
    }
}
