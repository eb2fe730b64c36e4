/*
 * Holds the size and count limits for local audit files and the host journal. MigrateLocalAudit is
 * true only when audit is enabled and migration has already happened.
 */
namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>Shared local-file capacity constants and migration decision.</summary>
    internal static class LocalFileBudgetPolicy
    {
        internal const long AuditChatPartBytes = 2L * 1024 * 1024;
        internal const int AuditChatParts = 2;
        internal const long AuditMirrorPartBytes = 8L * 1024 * 1024;
        internal const int AuditMirrorParts = 2;
        internal const int AuditSnapshotsPerSession = 2;
        internal const long AuditSnapshotMaxBytes = 8L * 1024 * 1024;
        internal const int AuditRetainedSessions = 3;
        /// <summary>
        /// 48 MiB in total; for comparison, two 2 MiB chat parts plus two 8 MiB mirror parts use 20
        /// MiB of it.
        /// </summary>
        internal const long AuditFolderBudgetBytes = 48L * 1024 * 1024;
        internal const long HostJournalMaxBytes = 512L * 1024;

        internal static bool MigrateLocalAudit(bool configuredEnabled, bool alreadyMigrated)
        {
            return alreadyMigrated && configuredEnabled;
        }
    }
}
