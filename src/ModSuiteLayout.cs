/*
 * ModSuiteLayout turns a BepInEx root, a config root and a legacy flag into a fixed set of folder
 * and file paths, all computed once in the constructor and exposed read-only. Root, Trackers, Logs
 * and Archive are derived the same way in both modes. The work/relax, journal, run-marker and
 * attestation paths switch between legacy folders and the Trackers folder. ModSuiteMigrationResult
 * is an immutable record of one migration's outcome.
 */
using System.IO;
using GalsaVia.QoLTweaks.Core;

namespace GalsaVia.QoLTweaks
{
    /// <summary>
    /// Resolved file locations. Legacy mode keeps the older paths under the config folder and
    /// GalsaViaAudit; otherwise tracker files live in GalsaViaQoLModSuite/trackers. Root, Logs and
    /// Archive are computed in both modes.
    /// </summary>
    internal sealed class ModSuiteLayout
    {
        private ModSuiteLayout(string bepinexRoot, string configRoot, bool legacyMode)
        {
            BepInExRoot = bepinexRoot;
            ConfigRoot = configRoot;
            LegacyMode = legacyMode;
            Root = Path.Combine(bepinexRoot, ModSuiteLayoutPolicy.RootFolderName);
            Trackers = Path.Combine(Root, ModSuiteLayoutPolicy.TrackersFolderName);
            Logs = Path.Combine(Root, ModSuiteLayoutPolicy.LogsFolderName);
            Archive = Path.Combine(Root, ModSuiteLayoutPolicy.ArchiveFolderName);
            // Computed in both modes but used only by the legacy branch.
            string legacyAuditRoot = Path.Combine(bepinexRoot, ModSuiteLayoutPolicy.LegacyAuditFolderName);
            if (legacyMode)
            {
                WorkRelaxDirectory = Path.Combine(configRoot, ModSuiteLayoutPolicy.LegacyWorkRelaxFolderName);
                // Legacy work/relax files carry no name prefix; the new layout adds
                // WorkRelaxFilePrefix.
                WorkRelaxFilePrefix = string.Empty;
                HostJournalPath = Path.Combine(legacyAuditRoot, ModSuiteLayoutPolicy.LegacyHostJournalFolderName, ModSuiteLayoutPolicy.LegacyHostJournalFileName);
                RunMarkerPath = Path.Combine(legacyAuditRoot, ModSuiteLayoutPolicy.LegacyRunMarkerFileName);
                // The legacy attestation sits under the config root, while the legacy journal and
                // run marker sit under the BepInEx root.
                AttestationPath = Path.Combine(configRoot, ModSuiteLayoutPolicy.LegacyAuditFolderName, ModSuiteLayoutPolicy.LegacyAttestationFileName);
            }
            else
            {
                WorkRelaxDirectory = Trackers;
                WorkRelaxFilePrefix = ModSuiteLayoutPolicy.WorkRelaxFilePrefix;
                HostJournalPath = Path.Combine(Trackers, ModSuiteLayoutPolicy.HostJournalFileName);
                RunMarkerPath = Path.Combine(Trackers, ModSuiteLayoutPolicy.RunMarkerFileName);
                AttestationPath = Path.Combine(Trackers, ModSuiteLayoutPolicy.AttestationFileName);
            }
        }

        internal static ModSuiteLayout For(string bepinexRoot, string configRoot, bool legacyMode)
        {
            return new ModSuiteLayout(bepinexRoot, configRoot, legacyMode);
        }

        internal string BepInExRoot { get; }
        internal string ConfigRoot { get; }
        internal bool LegacyMode { get; }
        internal string Root { get; }
        internal string Trackers { get; }
        internal string Logs { get; }
        internal string Archive { get; }
        internal string WorkRelaxDirectory { get; }
        internal string WorkRelaxFilePrefix { get; }
        internal string HostJournalPath { get; }
        internal string RunMarkerPath { get; }
        internal string AttestationPath { get; }
        /// <summary>
        /// Null in legacy mode, so callers must handle the case of no journal archive folder.
        /// </summary>
        internal string HostJournalArchiveDirectory
        {
            get { return LegacyMode ? null : Archive; }
        }
    }

    internal sealed class ModSuiteMigrationResult
    {
        internal ModSuiteMigrationResult(bool layoutReady, bool movedOldFiles, string summary)
        {
            LayoutReady = layoutReady;
            MovedOldFiles = movedOldFiles;
            Summary = summary;
        }

        /// <summary>
        /// ModSuitePaths installs the new layout only when this is true.
        /// </summary>
        internal bool LayoutReady { get; }
        internal bool MovedOldFiles { get; }
        internal string Summary { get; }
    }
}
