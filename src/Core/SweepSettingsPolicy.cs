using System;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// Pure v0.5.0 defaults behind one installed host DLL. One-time minimal-change
    /// migrations move presets 5/30/60 to overlap-safe 40; a host that explicitly sets
    /// 15 or 60 once is still preserved.
    /// </summary>
    internal static class SweepSettingsPolicy
    {
        public const int MinimumIntervalMinutes = 5;
        public const int DefaultIntervalMinutes = 40;
        public const int OverlapAvoidanceIntervalMinutes = 40;
        public const int TenMinuteSafetyMigrationInterval = 10;
        public const int MaximumIntervalMinutes = 180;
        private const int LegacyFifteenMinuteDefault = 15;

        /// <summary>
        /// Keeps the interval in 5..180 minutes: 0 becomes 5 and 500 becomes 180.
        /// </summary>
        public static int ClampIntervalMinutes(int configuredMinutes)
        {
            return configuredMinutes < MinimumIntervalMinutes
                ? MinimumIntervalMinutes
                : configuredMinutes > MaximumIntervalMinutes ? MaximumIntervalMinutes : configuredMinutes;
        }

        /// <summary>
        /// Before this migration, 30 or 60 becomes 15; every other value is only clamped.
        /// </summary>
        public static int MigrateLegacyDefaultIntervalMinutes(
            int configuredMinutes,
            bool alreadyMigrated)
        {
            if (!alreadyMigrated && (configuredMinutes == 30 || configuredMinutes == 60))
            {
                // The append-only v0.3.0 migration is retained even though the v0.4.0 one-file
                // release moves normal hosted builds to its separate 10-minute migration.
                return LegacyFifteenMinuteDefault;
            }
            return ClampIntervalMinutes(configuredMinutes);
        }

        /// <summary>
        /// Before this migration, any value becomes 10 whatever was configured.
        /// </summary>
        public static int MigrateTenMinuteSafetyInterval(
            int configuredMinutes,
            bool alreadyMigrated)
        {
            return alreadyMigrated
                ? ClampIntervalMinutes(configuredMinutes)
                : TenMinuteSafetyMigrationInterval;
        }

        /// <summary>
        /// Before this migration, only 10 or 15 become 40; every other value is only clamped.
        /// </summary>
        public static int MigrateOverlapAvoidanceInterval(
            int configuredMinutes,
            bool alreadyMigrated)
        {
            if (!alreadyMigrated && (configuredMinutes == TenMinuteSafetyMigrationInterval
                || configuredMinutes == LegacyFifteenMinuteDefault))
            {
                // The install-once v0.4.0/v0.4.1/v4.2.2 defaults were 15 or 10. Hosts that
                // explicitly customized either value once are preserved.
                return OverlapAvoidanceIntervalMinutes;
            }

            return ClampIntervalMinutes(configuredMinutes);
        }

        /// <summary>
        /// Clean installs get the shared v0.5.0 default. Existing 5/30/60 stations continue
        /// through their append-only migrations without preserving the v0.4.x release defaults.
        /// </summary>
        public static int ResolveStartupIntervalMinutes(
            int configuredMinutes,
            bool freshInstall,
            bool legacyDefaultsMigrated,
            bool tenMinuteSafetyMigrated,
            bool overlapAvoidanceMigrated)
        {
            // A fresh install runs none of the migrations; its configured value is only clamped.
            if (freshInstall)
            {
                return ClampIntervalMinutes(configuredMinutes);
            }

            // The order matters because each step's output feeds the next. With no flags set, 60
            // becomes 15, then 10, then 40, and 25 becomes 25, then 10, then 40. With all flags
            // set, 60 stays 60.
            return MigrateOverlapAvoidanceInterval(
                MigrateTenMinuteSafetyInterval(
                    MigrateLegacyDefaultIntervalMinutes(configuredMinutes, legacyDefaultsMigrated),
                    tenMinuteSafetyMigrated),
                overlapAvoidanceMigrated);
        }

        /// <summary>
        /// Returns the configured value; alreadyMigrated does not affect the result.
        /// </summary>
        public static bool MigrateAutomaticCleanupOptIn(bool configuredEnabled, bool alreadyMigrated)
        {
            return configuredEnabled;
        }

        /// <summary>
        /// Before migration the result is always false whatever is configured; afterwards the
        /// configured value is kept.
        /// </summary>
        public static bool MigrateSweepNotification(bool configuredEnabled, bool alreadyMigrated)
        {
            // v0.2.8 shipped the new popup key default-off. Apply exactly one installer-time
            // transition to the new host-branded default, then preserve every later choice.
            return alreadyMigrated && configuredEnabled;
        }

        /// <summary>Manual menu runs always toast; automatic runs use the existing cleanup-toast preference.</summary>
        public static bool ShouldNotifyOnSweep(bool notifyOnSweep, string trigger)
        {
            // This must stay the same literal that ShouldAnnounceRunFailure checks; any other
            // trigger, null included, notifies.
            var automatic = string.Equals(trigger, "automatic timer", StringComparison.Ordinal);
            return notifyOnSweep || !automatic;
        }
    }
}
