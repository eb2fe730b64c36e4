using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>A mod directory or file with its creation time and size.</summary>
    internal sealed class ModSuiteItem
    {
        /// <summary>
        /// A null name becomes empty, so Name is never null. Sizes and ticks are stored as given;
        /// the policies below treat a negative size as zero.
        /// </summary>
        internal ModSuiteItem(string name, long createdUtcTicks, long bytes, bool isCurrent = false)
        {
            Name = name ?? string.Empty;
            CreatedUtcTicks = createdUtcTicks;
            Bytes = bytes;
            IsCurrent = isCurrent;
        }

        internal string Name { get; }
        internal long CreatedUtcTicks { get; }
        internal long Bytes { get; }
        internal bool IsCurrent { get; }
    }

    /// <summary>
    /// Pure layout policy for BepInEx/GalsaViaQoLModSuite (v0.2.7).
    ///
    /// One resettable folder instead of a tree of forever trees, so the mod can be
    /// ruled out of a graphics or save complaint.
    /// </summary>
    internal static class ModSuiteLayoutPolicy
    {
        internal const string RootFolderName = "GalsaViaQoLModSuite";
        internal const string TrackersFolderName = "trackers";
        internal const string LogsFolderName = "logs";
        internal const string ArchiveFolderName = "archive";

        internal const string MarkerFileName = "layout-v1.marker";
        internal const string ReadmeFileName = "README.txt";
        internal const string WorkRelaxFilePrefix = "work-relax-";

        internal const string HostJournalFileName = "host-journal.jsonl";
        internal const string RunMarkerFileName = "session-run-marker.v1";
        internal const string AttestationFileName = "community-ban-attestation.json";

        internal const string SessionFolderSuffix = "-session";
        internal const string SessionLogsArchiveKind = "session-logs";
        internal const string HostJournalArchiveKind = "host-journal";
        internal const string PreLayoutArchiveKind = "pre-0.2.7-layout";

        // Retention limits for raw sessions, archives and the whole folder.
        internal const int RawSessionsKept = 3;
        internal const int RawSessionDays = 3;
        /// <summary>
        /// This budget is shared by the sessions that survive the count and age rules. The current
        /// session can still push the total past it.
        /// </summary>
        internal const long RawLogsBudgetBytes = 24L * 1024 * 1024;
        internal const int ArchiveDays = 14;
        /// <summary>
        /// The ceiling covers the whole mod folder, tracker bytes included.
        /// </summary>
        internal const long FolderCeilingBytes = 1024L * 1024 * 1024;
        /// <summary>
        /// Applies only to archives younger than fourteen days. Pre-layout archives are left out of
        /// this total.
        /// </summary>
        internal const long ArchiveBudgetBytes = 48L * 1024 * 1024;

        internal const string LegacyAuditFolderName = "GalsaViaAudit";
        internal const string LegacyWorkRelaxFolderName = "GalsaViaWorkRelax";
        internal const string LegacyHostJournalFolderName = "host-journal";
        internal const string LegacyHostJournalFileName = "host-journal-v1.jsonl";
        internal const string LegacyRunMarkerFileName = "run-marker.v1";
        internal const string LegacyAttestationFileName = "community-ban-source-attestation.json";

        /// <summary>
        /// Names to evict, oldest first, until the mod folder is within its ceiling
        /// (1 GiB by default). Tracker bytes count toward the total; the current
        /// item is never evicted.
        /// </summary>
        internal static IList<string> FolderCeilingEvictions(
            IList<ModSuiteItem> evictable,
            long trackersBytes,
            long ceilingBytes = FolderCeilingBytes)
        {
            List<string> deletions = new List<string>();
            if (evictable == null || evictable.Count == 0)
            {
                return deletions;
            }

            // Negative sizes count as zero, so a bad size reading cannot hide bytes from the
            // ceiling. Example: 100 MiB of trackers plus items of 600 and 500 MiB gives 1200 MiB.
            // Evicting the older 600 MiB item leaves 600 MiB, so the loop stops there.
            long total = Math.Max(0L, trackersBytes)
                + evictable.Sum(item => Math.Max(0L, item.Bytes));
            foreach (ModSuiteItem item in evictable.OrderBy(item => item.CreatedUtcTicks))
            {
                if (total <= ceilingBytes)
                {
                    break;
                }

                // The current item still counts in the total. If it alone exceeds the ceiling,
                // every other item is evicted and the total stays over.
                if (item.IsCurrent)
                {
                    continue;
                }

                deletions.Add(item.Name);
                total -= Math.Max(0L, item.Bytes);
            }

            return deletions;
        }

        // 17-character local timestamp.
        internal static string Stamp(System.DateTime localTime)
        {
            return localTime.ToString("yyyy-MM-dd_HHmmss", CultureInfo.InvariantCulture);
        }

        internal static string SessionFolderName(System.DateTime localTime)
        {
            return Stamp(localTime) + SessionFolderSuffix;
        }

        internal static string ArchiveFileName(System.DateTime localTime, string kind)
        {
            return Stamp(localTime) + "-" + kind + ".zip";
        }

        internal static string ChatFileStem(string sessionStamp)
        {
            return sessionStamp + "-chat";
        }

        internal static string GameLogFileStem(string sessionStamp)
        {
            return sessionStamp + "-game-log";
        }

        internal static string SnapshotFileName(System.DateTime localTime)
        {
            return Stamp(localTime) + "-snapshot-game-log.log";
        }

        /// <summary>
        /// Recognises only names built by SessionFolderName: a parseable 17-character stamp
        /// followed by "-session". Any other folder is never selected as a session.
        /// </summary>
        internal static bool IsSessionFolderName(string name)
        {
            return name != null
                && name.EndsWith(SessionFolderSuffix, StringComparison.Ordinal)
                && name.Length == 17 + SessionFolderSuffix.Length
                && TryParseStamp(name.Substring(0, 17), out _);
        }

        internal static bool TryParseStamp(string stamp, out System.DateTime localTime)
        {
            // AssumeLocal matches Stamp, which formats local time. A null stamp is parsed as empty
            // and fails.
            return System.DateTime.TryParseExact(
                stamp ?? string.Empty,
                "yyyy-MM-dd_HHmmss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal,
                out localTime);
        }

        /// <summary>
        /// Keep the three newest sessions; reclaim anything older than three days
        /// or past the 24 MiB raw-log budget. The current session is never selected.
        /// </summary>
        internal static IList<string> SessionsToArchive(IList<ModSuiteItem> sessions, long nowUtcTicks)
        {
            List<string> deletions = new List<string>();
            if (sessions == null || sessions.Count == 0)
            {
                return deletions;
            }

            long cutoff = nowUtcTicks - TimeSpan.FromDays(RawSessionDays).Ticks;
            // Sorted newest first, so index i is the number of newer sessions. Index 3 and beyond
            // is past the kept count.
            List<ModSuiteItem> ordered = sessions.OrderByDescending(item => item.CreatedUtcTicks).ToList();
            List<ModSuiteItem> kept = new List<ModSuiteItem>();

            for (int i = 0; i < ordered.Count; i++)
            {
                ModSuiteItem item = ordered[i];
                // The current session survives both the count rule and the age rule. If it sits
                // fourth or later, up to four sessions remain.
                if (!item.IsCurrent && (i >= RawSessionsKept || item.CreatedUtcTicks < cutoff))
                {
                    deletions.Add(item.Name);
                    continue;
                }

                kept.Add(item);
            }

            long logs = kept.Sum(item => Math.Max(0L, item.Bytes));
            // kept is newest first, so walking backwards drops the oldest survivor first until the
            // logs fit 24 MiB. The current session is skipped even when it alone exceeds the
            // budget.
            for (int i = kept.Count - 1; i >= 0 && logs > RawLogsBudgetBytes; i--)
            {
                if (kept[i].IsCurrent)
                {
                    continue;
                }

                deletions.Add(kept[i].Name);
                logs -= Math.Max(0L, kept[i].Bytes);
            }

            return deletions;
        }

        /// <summary>
        /// Archives: 14 days, then oldest-first under 48 MiB.
        /// Pre-layout archives are exempt from the byte budget.
        /// </summary>
        internal static IList<string> ArchivesToDelete(IList<ModSuiteItem> archives, long nowUtcTicks)
        {
            List<string> deletions = new List<string>();
            if (archives == null || archives.Count == 0)
            {
                return deletions;
            }

            long cutoff = nowUtcTicks - TimeSpan.FromDays(ArchiveDays).Ticks;
            // Oldest first, so the byte-budget loop below removes the oldest archives before newer
            // ones.
            List<ModSuiteItem> ordered = archives.OrderBy(item => item.CreatedUtcTicks).ToList();
            List<ModSuiteItem> kept = new List<ModSuiteItem>();

            foreach (ModSuiteItem item in ordered)
            {
                if (item.CreatedUtcTicks < cutoff)
                {
                    deletions.Add(item.Name);
                    continue;
                }

                kept.Add(item);
            }

            // Pre-layout archives are neither counted nor deleted by the budget loop. They still
            // expire through the fourteen-day rule above.
            long bytes = kept
                .Where(item => !IsPreLayoutArchive(item.Name))
                .Sum(item => Math.Max(0L, item.Bytes));
            foreach (ModSuiteItem item in kept)
            {
                if (bytes <= ArchiveBudgetBytes)
                {
                    break;
                }

                if (IsPreLayoutArchive(item.Name))
                {
                    continue;
                }

                deletions.Add(item.Name);
                bytes -= Math.Max(0L, item.Bytes);
            }

            return deletions;
        }

        internal static bool IsPreLayoutArchive(string name)
        {
            // Matches names built by ArchiveFileName with the pre-layout kind.
            return name != null && name.EndsWith("-" + PreLayoutArchiveKind + ".zip", StringComparison.Ordinal);
        }

        /// <summary>
        /// True only for a path under one of the mod's owned roots. A .cfg file is
        /// never deletable.
        /// </summary>
        internal static bool IsDeletableOwnedPath(string candidate, string bepinexRoot, string configRoot)
        {
            // Any blank argument refuses deletion rather than guessing a root.
            if (string.IsNullOrWhiteSpace(candidate)
                || string.IsNullOrWhiteSpace(bepinexRoot)
                || string.IsNullOrWhiteSpace(configRoot))
            {
                return false;
            }

            string full;
            try
            {
                // GetFullPath folds "." and ".." segments, so a relative candidate is compared by
                // where it actually resolves. Trailing separators are trimmed so a root compares
                // equal to itself. A path that cannot be resolved throws and is refused.
                full = System.IO.Path.GetFullPath(candidate).TrimEnd(
                    System.IO.Path.DirectorySeparatorChar,
                    System.IO.Path.AltDirectorySeparatorChar);
            }
            catch (Exception)
            {
                return false;
            }

            // This check runs on the resolved path before the root check, so a .cfg file inside an
            // owned root is still kept.
            if (full.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            foreach (string root in OwnedRoots(bepinexRoot, configRoot))
            {
                if (IsInside(full, root))
                {
                    return true;
                }
            }

            return false;
        }

        internal static IEnumerable<string> OwnedRoots(string bepinexRoot, string configRoot)
        {
            // The current suite folder plus the legacy folders. The audit folder is owned under
            // both the BepInEx root and the config root.
            yield return System.IO.Path.Combine(bepinexRoot, RootFolderName);
            yield return System.IO.Path.Combine(bepinexRoot, LegacyAuditFolderName);
            yield return System.IO.Path.Combine(configRoot, LegacyAuditFolderName);
            yield return System.IO.Path.Combine(configRoot, LegacyWorkRelaxFolderName);
        }

        // Discriminating names only: "p_" and 64 lowercase hex digits, as .json or .json.bak.
        internal static bool IsLegacyWorkRelaxFileName(string name)
        {
            if (name == null)
            {
                return false;
            }

            string core = name.EndsWith(".json.bak", StringComparison.Ordinal)
                ? name.Substring(0, name.Length - ".json.bak".Length)
                : name.EndsWith(".json", StringComparison.Ordinal)
                    ? name.Substring(0, name.Length - ".json".Length)
                    : string.Empty;

            // 66 is two characters for "p_" plus 64 hex digits. Uppercase hex, or any other
            // suffix, does not match.
            return core.Length == 66
                && core.StartsWith("p_", StringComparison.Ordinal)
                && core.Substring(2).All(IsLowerHex);
        }

        private static bool IsLowerHex(char c)
        {
            return (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f');
        }

        private static bool IsInside(string full, string root)
        {
            string boundary;
            try
            {
                boundary = System.IO.Path.GetFullPath(root).TrimEnd(
                    System.IO.Path.DirectorySeparatorChar,
                    System.IO.Path.AltDirectorySeparatorChar);
            }
            catch (Exception)
            {
                return false;
            }

            // A separator is appended before the prefix test, so a sibling such as
            // "GalsaViaAuditOld" does not count as inside "GalsaViaAudit". The comparison ignores
            // case.
            return string.Equals(full, boundary, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(boundary + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Ownership of the sanctioned idle-sweep path.
    /// </summary>
    internal static class NativeAssetSweepPolicy
    {
        /// <summary>
        /// How close to a vanilla sweep boundary an automatic GalsaVia sweep is
        /// treated as already satisfied or deferred.
        /// </summary>
        internal const float VanillaBoundaryWindowSeconds = 60f;

        /// <summary>
        /// The native sweep counts as present only when all three pieces are found.
        /// </summary>
        public static bool IsPresent(
            bool mainSceneTimerPresent,
            bool settingsDurationPresent,
            bool unloadUnusedAssetsCallPresent)
        {
            return mainSceneTimerPresent
                && settingsDurationPresent
                && unloadUnusedAssetsCallPresent;
        }

        /// <summary>
        /// True means the automatic GalsaVia sweep should skip. New code reads the
        /// three-state resolver instead, which keeps positive absence distinct from failure.
        /// </summary>
        public static bool ShouldStandDown(
            bool mainSceneTimerPresent,
            bool settingsDurationPresent,
            bool unloadUnusedAssetsCallPresent,
            bool inspectionFailed)
        {
            // Both NativeGame and InspectionIncomplete stand the automatic sweep down.
            return ResolveOwnership(
                mainSceneTimerPresent,
                settingsDurationPresent,
                unloadUnusedAssetsCallPresent,
                inspectionFailed) != NativeAssetSweepOwnershipState.GalsaVia;
        }

        public static NativeAssetSweepOwnershipState ResolveOwnership(
            bool mainSceneTimerPresent,
            bool settingsDurationPresent,
            bool unloadUnusedAssetsCallPresent,
            bool inspectionFailed)
        {
            // Positive evidence is enough to yield; absent fields matter only when
            // inspection is complete. A failed inspection is never evidence of absence.
            if (!inspectionFailed
                && IsPresent(
                    mainSceneTimerPresent,
                    settingsDurationPresent,
                    unloadUnusedAssetsCallPresent))
            {
                return NativeAssetSweepOwnershipState.NativeGame;
            }

            // GalsaVia owns the sweep only when a complete inspection found none of the three
            // pieces. Finding one or two of them is treated as incomplete, not as absence.
            if (!inspectionFailed
                && !mainSceneTimerPresent
                && !settingsDurationPresent
                && !unloadUnusedAssetsCallPresent)
            {
                return NativeAssetSweepOwnershipState.GalsaVia;
            }

            return NativeAssetSweepOwnershipState.InspectionIncomplete;
        }

        public static bool AllowGalsaViaAutoSweep(bool nativeSweepPresent, bool compatibilityAllows, bool savedEnabled)
        {
            // The saved opt-out stands the automatic path down behind the compatibility gate.
            return compatibilityAllows && savedEnabled;
        }

        public static bool AllowGalsaViaManualSweep(bool nativeSweepPresent, bool compatibilityAllows)
        {
            // Operator-initiated sweeps remain available whenever compatibility allows.
            return compatibilityAllows;
        }

        public static NativeSweepCoordinationDecision DecideAutomaticSweep(
            bool automaticDue,
            bool galsaViaSweepRunning,
            bool vanillaStateAvailable,
            float vanillaTimerSeconds,
            float vanillaDurationSeconds,
            bool vanillaSweepActive)
        {
            // An automatic sweep is never started while a GalsaVia sweep is already running.
            if (!automaticDue || galsaViaSweepRunning)
            {
                return NativeSweepCoordinationDecision.Skip;
            }

            // A renamed field cannot be observed. Defer unless exact private state
            // proves GalsaVia may own this interval.
            if (!vanillaStateAvailable)
            {
                return NativeSweepCoordinationDecision.Defer;
            }

            // The timer and duration are distrusted if non-finite, if the timer is negative, or if
            // the duration is zero or less. A zero duration would make the remaining time
            // meaningless.
            if (float.IsNaN(vanillaTimerSeconds)
                || float.IsInfinity(vanillaTimerSeconds)
                || float.IsNaN(vanillaDurationSeconds)
                || float.IsInfinity(vanillaDurationSeconds)
                || vanillaTimerSeconds < 0f
                || vanillaDurationSeconds <= 0f)
            {
                return NativeSweepCoordinationDecision.Defer;
            }

            float remaining = vanillaDurationSeconds - vanillaTimerSeconds;
            // The timer is read as seconds since vanilla's last sweep, because remaining is
            // duration minus timer. Example with a 600 s duration: a timer of 30 is satisfied by
            // vanilla, 570 leaves 30 s and defers, and 300 runs.
            if (vanillaSweepActive || vanillaTimerSeconds <= VanillaBoundaryWindowSeconds)
            {
                return NativeSweepCoordinationDecision.SatisfiedByVanilla;
            }

            // Vanilla's next sweep is close.
            if (remaining <= VanillaBoundaryWindowSeconds)
            {
                return NativeSweepCoordinationDecision.Defer;
            }

            return NativeSweepCoordinationDecision.Run;
        }
    }
}
