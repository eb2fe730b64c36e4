/*
 * Tracks one-time config migrations in a ledger string of ';'-separated marker names and provides
 * helpers that move a setting to a new default. The intended order is to check
 * HasCompletedMigration, pass that result as alreadyMigrated to the Migrate helpers, and then
 * store the ledger returned by RecordMigration. The Migrate helpers change a value only if it
 * still equals the old default and the migration has not run, so a user's own choice is kept.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GalsaVia.QoLTweaks.Core
{
    internal static class ConfigMigrationPolicy
    {
        internal const string FinalDefaultsV2Migration = "final-defaults-v2";
        internal const string SweepFifteenMinuteV1Migration = "sweep-15-default-v1";
        internal const string SweepTenMinuteSafetyV2Migration = "sweep-10-safety-v2";
        internal const string SweepAutomaticOptInV3Migration = "sweep-auto-opt-in-v3";
        internal const string CommunityBanAnyClientOptInV1Migration = "community-ban-any-client-opt-in-v1";
        internal const string SweepFortyMinuteOverlapV4Migration = "sweep-40-overlap-v4";
        internal const string SweepNotifyQuietV5Migration = "sweep-notify-quiet-v5";
        internal const string LocalAuditOffV6Migration = "local-audit-off-v6";
        /// <summary>
        /// The ledger as it reads once every migration listed here has been recorded.
        /// </summary>
        internal const string CurrentMigrationLedger =
            FinalDefaultsV2Migration + ";" +
            SweepFifteenMinuteV1Migration + ";" +
            SweepTenMinuteSafetyV2Migration + ";" +
            SweepAutomaticOptInV3Migration + ";" +
            CommunityBanAnyClientOptInV1Migration + ";" +
            SweepFortyMinuteOverlapV4Migration + ";" +
            SweepNotifyQuietV5Migration + ";" +
            LocalAuditOffV6Migration;

        /// <summary>
        /// An older marker that also counts as completing FinalDefaultsV2Migration.
        /// </summary>
        private const string LegacyVersionDerivedV2Marker = "0.2.0-final-defaults-v2";

        public static bool HasCompletedMigration(string ledger, string migration)
        {
            if (string.IsNullOrWhiteSpace(migration))
            {
                return false;
            }

            // Empty entries are dropped and markers are trimmed, then compared case-sensitively;
            // "a; final-defaults-v2 ;" counts as having final-defaults-v2.
            string[] markers = (ledger ?? string.Empty).Split(
                new[] { ';' },
                StringSplitOptions.RemoveEmptyEntries);
            foreach (string rawMarker in markers)
            {
                string marker = rawMarker.Trim();
                if (string.Equals(marker, migration, StringComparison.Ordinal) ||
                    (string.Equals(migration, FinalDefaultsV2Migration, StringComparison.Ordinal) &&
                     string.Equals(marker, LegacyVersionDerivedV2Marker, StringComparison.Ordinal)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Removes blank and repeated markers while keeping first-seen order, then appends the
        /// migration if it is non-empty, has no ';', and is not already complete. For example,
        /// "x;;x; y" with "z" becomes "x;y;z". Recording final-defaults-v2 into a ledger holding
        /// only the legacy marker adds nothing.
        /// </summary>
        public static string RecordMigration(string ledger, string migration)
        {
            List<string> markers = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            string[] raw = (ledger ?? string.Empty).Split(
                new[] { ';' },
                StringSplitOptions.RemoveEmptyEntries);
            foreach (string rawMarker in raw)
            {
                string marker = rawMarker.Trim();
                if (marker.Length > 0 && seen.Add(marker))
                {
                    markers.Add(marker);
                }
            }

            string requested = (migration ?? string.Empty).Trim();
            string normalized = string.Join(";", markers.ToArray());
            if (requested.Length > 0 &&
                requested.IndexOf(';') < 0 &&
                !HasCompletedMigration(normalized, requested) &&
                seen.Add(requested))
            {
                markers.Add(requested);
            }

            return string.Join(";", markers.ToArray());
        }

        /// <summary>
        /// Current 10, old default 10 and new default 40 gives 40 when not migrated; current 12, or
        /// any value once migrated, stays unchanged.
        /// </summary>
        public static int MigrateOldDefaultInt(
            int currentValue,
            int oldDefault,
            int newDefault,
            bool alreadyMigrated)
        {
            return alreadyMigrated || currentValue != oldDefault
                ? currentValue
                : newDefault;
        }

        public static string MigrateOldDefaultString(
            string currentValue,
            string oldDefault,
            string newDefault,
            bool alreadyMigrated)
        {
            // Compared ignoring case, so "Default" matches an old default of "default"; null
            // matches a null old default.
            return alreadyMigrated ||
                   !string.Equals(currentValue, oldDefault, StringComparison.OrdinalIgnoreCase)
                ? currentValue
                : newDefault;
        }

        public static bool MigrateOldDefaultBool(
            bool currentValue,
            bool oldDefault,
            bool newDefault,
            bool alreadyMigrated)
        {
            return alreadyMigrated || currentValue != oldDefault
                ? currentValue
                : newDefault;
        }

        /// <summary>
        /// Returns true only when spoons is enabled, this migration has not run, and
        /// spoonsUpdatedUtc is null, empty or not parseable as a date; a parseable timestamp keeps
        /// spoons enabled.
        /// </summary>
        public static bool ShouldDisableDefaultSpoons(
            bool enabled,
            string spoonsUpdatedUtc,
            bool alreadyMigrated)
        {
            if (alreadyMigrated || !enabled)
            {
                return false;
            }

            DateTimeOffset ignored;
            return !DateTimeOffset.TryParse(
                spoonsUpdatedUtc,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AllowLeadingWhite |
                DateTimeStyles.AllowTrailingWhite |
                DateTimeStyles.AllowInnerWhite |
                DateTimeStyles.AssumeUniversal,
                out ignored);
        }
    }
}
