/*
 * Moves the mod's old files from the BepInEx and config folders into one new folder layout, once,
 * and packs a verified zip of what it moved. Run picks its path by a marker file. Without the
 * marker, old files are copied and checked byte for byte with SameBytes, packed with
 * ModSuiteZip.TryCreate, and the readme and marker are written; only then does RemoveOldLayout
 * delete the old copies. With the marker, only leftovers are packed and removed.
 * SelectOldSessionsToKeep limits which old audit session folders go into the zip, and Entry turns
 * each source path into a zip entry name.
 */
namespace GalsaVia.QoLTweaks
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using GalsaVia.QoLTweaks.Core;

    internal static class ModSuiteMigration
    {
        /// <summary>
        /// EnsureReadme compares the existing file against this whole text, so changing any
        /// character here rewrites the readme on the next start.
        /// </summary>
        internal const string ReadmeText =
            "GalsaVia QoL Tweaks keeps all of its own files in this one folder.\r\n" +
            "\r\n" +
            "trackers\\   Your Work / Relax history, the host journal (only when you host) and a few small status files.\r\n" +
            "             Files ending in .bak are automatic rescue copies. Please leave this folder alone while playing.\r\n" +
            "logs\\       The optional local chat and game-log copy (Local Audit Exports, off unless you turn it on).\r\n" +
            "             One folder per game session, named with the date and time it started (your local time).\r\n" +
            "archive\\    Older sessions and older journal pages, packed into .zip files you can open with a double-click.\r\n" +
            "             Zips are kept for 14 days and about 48 MB in total, then the oldest are removed.\r\n" +
            "             Whatever happens, this whole folder never stays over 1 GB: the oldest files go first.\r\n" +
            "\r\n" +
            "Nothing here is ever uploaded. Logs can contain player names and chat, so read them before you share them.\r\n" +
            "The game's own saves, BepInEx's log and every .cfg settings file are not stored here and are never touched.\r\n" +
            "\r\n" +
            "Coming from an older version? Your files were moved here once. A copy of the old folders (with up to your\r\n" +
            "12 newest old log sessions from the last 14 days, about 96 MB at most) is in archive\\<date>-pre-0.2.7-layout.zip\r\n" +
            "for 14 days. If you go back to an older version, it starts a fresh Work / Relax history; unzip that copy into\r\n" +
            "BepInEx to bring the old history back.\r\n";

        // Limits for the old audit session folders that are packed into the pre-move archive.
        internal const int PreLayoutSessionsKept = 12;
        internal const int PreLayoutSessionDays = 14;
        /// <summary>
        /// 96 MiB, that is 100,663,296 bytes, checked against the summed FolderBytes of the
        /// sessions selected so far.
        /// </summary>
        internal const long PreLayoutSessionBudgetBytes = 96L * 1024L * 1024L;

        /// <summary>
        /// Walks the sessions newest first by creation time. A session is kept only while fewer
        /// than 12 are kept, it is not older than the age cutoff, and it still fits the byte
        /// budget; every other session adds one to dropped. The loop does not stop at the first
        /// misfit. With sizes 40, 50, 10 and 5 MB, the first two are kept (90 MB), the 10 MB one is
        /// dropped (100 &gt; 96), and the 5 MB one is still kept (95 MB).
        /// </summary>
        internal static List<DirectoryInfo> SelectOldSessionsToKeep(
            IEnumerable<DirectoryInfo> oldSessions,
            DateTime nowUtc,
            out int dropped)
        {
            List<DirectoryInfo> selected = new List<DirectoryInfo>();
            dropped = 0;
            long selectedBytes = 0;
            // Sessions created before this cutoff, 14 days before nowUtc, are dropped whatever
            // their size.
            DateTime oldest = nowUtc.AddDays(-PreLayoutSessionDays);
            foreach (DirectoryInfo directory in oldSessions.OrderByDescending(directory => directory.CreationTimeUtc))
            {
                // A folder that is missing or cannot be read counts as 0 bytes here, so it never
                // uses up budget.
                long bytes = FolderBytes(directory);
                if (selected.Count >= PreLayoutSessionsKept ||
                    directory.CreationTimeUtc < oldest ||
                    selectedBytes + bytes > PreLayoutSessionBudgetBytes)
                {
                    dropped++;
                    continue;
                }

                selected.Add(directory);
                selectedBytes += bytes;
            }

            return selected;
        }

        /// <summary>
        /// The copy list, extra files and session folders are scanned once up front and shared by
        /// both paths below, so what gets archived and what RemoveOldLayout deletes come from the
        /// same scan. localNow names the archive and stamps the marker; it is converted to UTC only
        /// for the session age check. log may be null, and every call checks it first.
        /// </summary>
        internal static ModSuiteMigrationResult Run(string bepinexRoot, string configRoot, DateTime localNow, Action<string> log)
        {
            ModSuiteLayout layout = ModSuiteLayout.For(bepinexRoot, configRoot, false);
            string marker = Path.Combine(layout.Root, ModSuiteLayoutPolicy.MarkerFileName);
            List<KeyValuePair<string, string>> copies = BuildCopyList(bepinexRoot, configRoot, layout);
            List<string> extraZipSources = BuildExtraZipSources(bepinexRoot);
            List<DirectoryInfo> oldSessions = OldSessionFolders(bepinexRoot);

            // After the first successful move the old folders are never used again.
            // Re-running only tidies verified leftovers.
            if (File.Exists(marker))
            {
                try
                {
                    int leftoverDropped;
                    List<DirectoryInfo> kept = SelectOldSessionsToKeep(oldSessions, localNow.ToUniversalTime(), out leftoverDropped);
                    // Leftovers to pack are copy sources whose new copy is missing or differs, the
                    // extra journal page, and every file of the sessions that pass the limits. A
                    // source whose new copy matches is left out because its content already lives
                    // in the new layout.
                    List<string> old = copies.Where(copy => !SameBytes(copy.Key, copy.Value))
                        .Select(copy => copy.Key)
                        .Concat(extraZipSources)
                        .Concat(kept.SelectMany(session => session.GetFiles("*", SearchOption.AllDirectories)).Select(file => file.FullName))
                        .ToList();
                    // With nothing to pack, no empty zip is made and removal goes ahead directly.
                    if (old.Count > 0)
                    {
                        string copyArchive = Path.Combine(layout.Archive, ModSuiteLayoutPolicy.ArchiveFileName(localNow, ModSuiteLayoutPolicy.PreLayoutArchiveKind));
                        List<KeyValuePair<string, string>> oldEntries = old.Select(file => Entry(bepinexRoot, configRoot, file)).ToList();
                        string copyError;
                        // If packing fails, nothing is deleted; the leftovers wait for the next
                        // start while the layout is still reported ready.
                        if (!ModSuiteZip.TryCreate(copyArchive, oldEntries, out copyError))
                        {
                            if (log != null)
                            {
                                log("Old GalsaVia files found after the move could not be packed (" + copyError + "); they stay where they are until next start.");
                            }

                            EnsureReadme(layout);
                            return new ModSuiteMigrationResult(true, false, "layout ready; old leftovers kept");
                        }
                    }

                    // Removal covers all old sessions, including those past the limits that were
                    // never packed. leftoverDropped counts those and is only mentioned when
                    // something was actually removed.
                    int leftoverRemoved = RemoveOldLayout(bepinexRoot, configRoot, copies, extraZipSources, oldSessions, log);
                    EnsureReadme(layout);
                    return new ModSuiteMigrationResult(true, false,
                        leftoverRemoved == 0
                            ? "layout ready"
                            : "layout ready; removed " + leftoverRemoved + " old leftovers" + (leftoverDropped > 0 ? " (" + leftoverDropped + " old sessions past the limits not kept)" : string.Empty));
                }
                catch (Exception leftoversError)
                {
                    // Any exception here leaves the marker in place, so the next start takes this
                    // leftovers path again rather than a full move.
                    if (log != null)
                    {
                        log("Old GalsaVia leftovers could not be tidied this time (" + leftoversError.GetType().Name + "); the new folder stays in use and they are tried again next start.");
                    }

                    return new ModSuiteMigrationResult(true, false, "layout ready; old leftovers kept");
                }
            }

            try
            {
                Directory.CreateDirectory(layout.Trackers);
                Directory.CreateDirectory(layout.Logs);
                Directory.CreateDirectory(layout.Archive);

                // Without old data, no archive is made, but the readme, the marker and the cleanup
                // still run.
                bool hadOldData = copies.Count > 0 || extraZipSources.Count > 0 || oldSessions.Count > 0;
                int oldSessionsNotKept = 0;
                // A move that copies old files stands on a verified archive of everything it moved.
                if (hadOldData)
                {
                    foreach (KeyValuePair<string, string> copy in copies)
                    {
                        // Copies only when the destination is missing or differs, so a retry after
                        // a partly finished attempt skips files already in place. The second check
                        // then verifies the copy, and a mismatch throws, failing the whole attempt
                        // before anything old is removed.
                        if (!File.Exists(copy.Value) || !SameBytes(copy.Key, copy.Value))
                        {
                            File.Copy(copy.Key, copy.Value, overwrite: true);
                        }

                        if (!SameBytes(copy.Key, copy.Value))
                        {
                            throw new IOException("copy check failed for " + Path.GetFileName(copy.Key));
                        }
                    }

                    // The entries list every copy source and extra file, plus all files of the
                    // sessions kept by SelectOldSessionsToKeep; its dropped count goes into
                    // oldSessionsNotKept for the result message.
                    List<KeyValuePair<string, string>> archiveEntries = new List<KeyValuePair<string, string>>();
                    foreach (KeyValuePair<string, string> copy in copies)
                    {
                        archiveEntries.Add(Entry(bepinexRoot, configRoot, copy.Key));
                    }

                    foreach (string extra in extraZipSources)
                    {
                        archiveEntries.Add(Entry(bepinexRoot, configRoot, extra));
                    }

                    foreach (DirectoryInfo session in SelectOldSessionsToKeep(oldSessions, localNow.ToUniversalTime(), out oldSessionsNotKept))
                    {
                        foreach (FileInfo file in session.GetFiles("*", SearchOption.AllDirectories))
                        {
                            archiveEntries.Add(Entry(bepinexRoot, configRoot, file.FullName));
                        }
                    }

                    // Every attempt packs the current files. A retry after a failed start then
                    // also archives what was logged since; an earlier attempt's zip is kept.
                    string copyArchive = Path.Combine(layout.Archive, ModSuiteLayoutPolicy.ArchiveFileName(localNow, ModSuiteLayoutPolicy.PreLayoutArchiveKind));
                    string copyError;
                    // A failed zip throws, so neither the marker nor any removal happens.
                    if (!ModSuiteZip.TryCreate(copyArchive, archiveEntries, out copyError))
                    {
                        throw new IOException("the copy of the old folders could not be packed: " + copyError);
                    }
                }

                EnsureReadme(layout);
                // Run only tests whether the marker exists. It is written after the copies and the
                // zip but before any old file is deleted, so a removal that stops halfway is
                // finished by the leftovers path on the next start. It is written as UTF-8 without
                // a byte-order mark.
                File.WriteAllText(marker,
                    "GalsaVia QoL folder layout 1, written " +
                    localNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "\r\n",
                    new UTF8Encoding(false));

                // Even without old data, RemoveOldLayout is called to clear stray temp files and
                // empty old folders.
                if (!hadOldData)
                {
                    RemoveOldLayout(bepinexRoot, configRoot, copies, extraZipSources, oldSessions, log);
                    return new ModSuiteMigrationResult(true, false, "new folder created");
                }

                RemoveOldLayout(bepinexRoot, configRoot, copies, extraZipSources, oldSessions, log);
                // The message counts copied files only; extra files and session files are packed
                // but not counted.
                return new ModSuiteMigrationResult(true, true,
                    "moved " + copies.Count + " files" +
                    (oldSessionsNotKept > 0 ? "; " + oldSessionsNotKept + " old audit sessions past the limits were not kept" : string.Empty));
            }
            catch (Exception error)
            {
                // The marker never got written, so the next start retries from the beginning.  Everything that was
                // moved was copied and verified byte-for-byte before any old copy was removed.
                if (log != null)
                {
                    log("GalsaVia folder move did not finish (" + error.GetType().Name + ": " + error.Message + "); old files are untouched and stay in use this session.");
                }

                return new ModSuiteMigrationResult(false, false, "move retried next start");
            }
        }

        // The files that are copied into the new layout and checked against the old ones.
        private static List<KeyValuePair<string, string>> BuildCopyList(string bepinexRoot, string configRoot, ModSuiteLayout layout)
        {
            List<KeyValuePair<string, string>> copies = new List<KeyValuePair<string, string>>();

            string workRelaxLocation = Path.Combine(configRoot, "GalsaViaWorkRelax");
            if (Directory.Exists(workRelaxLocation))
            {
                // GetFiles with p_* searches only the top folder and is just a first filter;
                // IsLegacyWorkRelaxFileName decides. Each kept file lands in layout.Trackers with
                // a work-relax- prefix, so p_1.json becomes work-relax-p_1.json.
                foreach (FileInfo file in new DirectoryInfo(workRelaxLocation).GetFiles("p_*"))
                {
                    if (ModSuiteLayoutPolicy.IsLegacyWorkRelaxFileName(file.Name))
                    {
                        copies.Add(new KeyValuePair<string, string>(file.FullName, Path.Combine(layout.Trackers, "work-relax-" + file.Name)));
                    }
                }
            }

            string legacyAudit = Path.Combine(bepinexRoot, "GalsaViaAudit");
            // Each pair is added only when its source exists, so the list never names a missing
            // file and copies.Count counts real files.
            AddIfExists(copies, Path.Combine(legacyAudit, "host-journal", "host-journal-v1.jsonl"), layout.HostJournalPath);
            AddIfExists(copies, Path.Combine(legacyAudit, "run-marker.v1"), layout.RunMarkerPath);

            string legacyConfigAudit = Path.Combine(configRoot, "GalsaViaAudit");
            string attestation = Path.Combine(legacyConfigAudit, "community-ban-source-attestation.json");
            AddIfExists(copies, attestation, layout.AttestationPath);
            // The .bak rescue copy travels with the attestation, under the new attestation path
            // plus .bak.
            AddIfExists(copies, attestation + ".bak", layout.AttestationPath + ".bak");

            return copies;
        }

        // Old files that are only packed into the archive and then removed.
        private static List<string> BuildExtraZipSources(string bepinexRoot)
        {
            List<string> extras = new List<string>();
            // The previous journal page gets no place in the new layout; it is only packed into
            // the archive and then deleted.
            string prev = Path.Combine(bepinexRoot, "GalsaViaAudit", "host-journal", "host-journal-v1.jsonl.prev");
            if (File.Exists(prev))
            {
                extras.Add(prev);
            }

            return extras;
        }

        private static List<DirectoryInfo> OldSessionFolders(string bepinexRoot)
        {
            string auditRoot = Path.Combine(bepinexRoot, "GalsaViaAudit");
            // Only top-level folders named session-* count, and a missing audit root gives an
            // empty list.
            return Directory.Exists(auditRoot)
                ? new DirectoryInfo(auditRoot).GetDirectories("session-*").ToList()
                : new List<DirectoryInfo>();
        }

        private static void AddIfExists(List<KeyValuePair<string, string>> copies, string source, string destination)
        {
            if (File.Exists(source))
            {
                copies.Add(new KeyValuePair<string, string>(source, destination));
            }
        }

        /// <summary>
        /// Builds a zip entry name relative to its root, plus the full source path. With config
        /// root C:\G\BepInEx\config, C:\G\BepInEx\config\GalsaViaWorkRelax\p_1.json becomes
        /// "config/GalsaViaWorkRelax/p_1.json". The config root is tested first, so a file under
        /// both roots gets the config/ prefix.
        /// </summary>
        private static KeyValuePair<string, string> Entry(string bepinexRoot, string configRoot, string source)
        {
            // GetFullPath on all three paths makes the prefix test work for relative inputs too.
            // The trailing separator keeps a sibling such as C:\G\BepInExOld from matching the
            // C:\G\BepInEx root. A file under neither root keeps only its name, and TryCreate adds
            // a numeric suffix if that name repeats.
            string fullSource = Path.GetFullPath(source);
            string configSeparated = Path.GetFullPath(configRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string bepinexSeparated = Path.GetFullPath(bepinexRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string entry = fullSource.StartsWith(configSeparated, StringComparison.OrdinalIgnoreCase)
                ? "config/" + fullSource.Substring(configSeparated.Length)
                : fullSource.StartsWith(bepinexSeparated, StringComparison.OrdinalIgnoreCase)
                    ? fullSource.Substring(bepinexSeparated.Length)
                    : Path.GetFileName(fullSource);
            // Zip entry names use forward slashes whatever separator the path had.
            return new KeyValuePair<string, string>(entry.Replace('\\', '/'), fullSource);
        }

        /// <summary>
        /// Returns the number of old files and session folders deleted; temp files and empty
        /// folders are removed without being counted. Every deletion first passes
        /// IsDeletableOwnedPath, and each failure is swallowed or logged, so one locked file does
        /// not stop the rest.
        /// </summary>
        private static int RemoveOldLayout(
            string bepinexRoot,
            string configRoot,
            IEnumerable<KeyValuePair<string, string>> copies,
            IEnumerable<string> extras,
            IEnumerable<DirectoryInfo> oldSessions,
            Action<string> log)
        {
            int removed = 0;
            foreach (string file in copies.Select(copy => copy.Key).Concat(extras))
            {
                if (TryDeleteOwnedFile(file, bepinexRoot, configRoot))
                {
                    removed++;
                }
            }

            foreach (DirectoryInfo session in oldSessions)
            {
                if (!ModSuiteLayoutPolicy.IsDeletableOwnedPath(session.FullName, bepinexRoot, configRoot))
                {
                    continue;
                }

                try
                {
                    // If the recursive delete fails, the folder stays. On the next start its files
                    // are offered for packing again if it still passes the limits.
                    session.Delete(recursive: true);
                    removed++;
                }
                catch (Exception error)
                {
                    if (log != null)
                    {
                        log("An old GalsaVia audit folder could not be removed yet (" + error.GetType().Name + "); it will be tried again next start.");
                    }
                }
            }

            // Stray temp files from the old writers (run-marker.v1.tmp, the attestation .tmp and the Work / Relax
            // .json.tmp files) go as well, only under the owned roots.
            string legacyAudit = Path.Combine(bepinexRoot, "GalsaViaAudit");
            TryDeleteOwnedFile(Path.Combine(legacyAudit, "run-marker.v1") + ".tmp", bepinexRoot, configRoot);
            TryDeleteOwnedFile(
                Path.Combine(configRoot, "GalsaViaAudit", "community-ban-source-attestation.json") + ".tmp",
                bepinexRoot,
                configRoot);
            string workRelaxLocation = Path.Combine(configRoot, "GalsaViaWorkRelax");
            if (Directory.Exists(workRelaxLocation))
            {
                foreach (FileInfo file in new DirectoryInfo(workRelaxLocation).GetFiles("p_*.json.tmp"))
                {
                    TryDeleteOwnedFile(file.FullName, bepinexRoot, configRoot);
                }
            }

            // Children go before parents: host-journal must be removed first for GalsaViaAudit to
            // become empty.
            TryDeleteEmptyOwnedDirectory(Path.Combine(legacyAudit, "host-journal"), bepinexRoot, configRoot);
            TryDeleteEmptyOwnedDirectory(legacyAudit, bepinexRoot, configRoot);
            TryDeleteEmptyOwnedDirectory(Path.Combine(configRoot, "GalsaViaAudit"), bepinexRoot, configRoot);
            TryDeleteEmptyOwnedDirectory(workRelaxLocation, bepinexRoot, configRoot);

            return removed;
        }

        private static bool TryDeleteOwnedFile(string path, string bepinexRoot, string configRoot)
        {
            // Returns true only when the file existed, is owned, and was deleted; a delete error
            // is swallowed and reported as false.
            if (!File.Exists(path) || !ModSuiteLayoutPolicy.IsDeletableOwnedPath(path, bepinexRoot, configRoot))
            {
                return false;
            }

            try
            {
                File.Delete(path);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void TryDeleteEmptyOwnedDirectory(string path, string bepinexRoot, string configRoot)
        {
            try
            {
                // Directory.Delete without recursion only ever runs on a folder found empty and
                // owned. An exception from any of the checks or from the delete is swallowed.
                if (Directory.Exists(path)
                    && Directory.EnumerateFileSystemEntries(path).Any() == false
                    && ModSuiteLayoutPolicy.IsDeletableOwnedPath(path, bepinexRoot, configRoot))
                {
                    Directory.Delete(path);
                }
            }
            catch (Exception)
            {
                // Non-empty or locked folders stay.
            }
        }

        private static void EnsureReadme(ModSuiteLayout layout)
        {
            string path = Path.Combine(layout.Root, ModSuiteLayoutPolicy.ReadmeFileName);
            // The whole file is read and compared, so a readme changed by hand is put back to
            // ReadmeText on every Run call that reaches this point.
            if (!File.Exists(path) || File.ReadAllText(path) != ReadmeText)
            {
                Directory.CreateDirectory(layout.Root);
                File.WriteAllText(path, ReadmeText, new UTF8Encoding(false));
            }
        }

        internal static bool SameBytes(string first, string second)
        {
            if (!File.Exists(first) || !File.Exists(second))
            {
                return false;
            }

            // Different lengths answer false without hashing either file.
            if (new FileInfo(first).Length != new FileInfo(second).Length)
            {
                return false;
            }

            // Both files are opened with FileShare.ReadWrite, so a file another writer still holds
            // open can still be read, and equal SHA-256 hashes are taken as equal content. A
            // missing file on either side gives false, which Run treats as a copy not yet done.
            using (SHA256 sha = SHA256.Create())
            {
                byte[] firstHash;
                byte[] secondHash;
                using (FileStream stream = new FileStream(first, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    firstHash = sha.ComputeHash(stream);
                }

                using (FileStream stream = new FileStream(second, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    secondHash = sha.ComputeHash(stream);
                }

                return firstHash.SequenceEqual(secondHash);
            }
        }

        internal static long FolderBytes(DirectoryInfo directory)
        {
            try
            {
                // Sums every file in all subfolders; a missing folder or any enumeration error
                // gives 0.
                return directory.Exists
                    ? directory.GetFiles("*", SearchOption.AllDirectories).Sum(file => file.Length)
                    : 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }
}
