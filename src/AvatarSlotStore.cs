/*
 * Keeps a fixed set of avatar slot files on disk: the main file plus three numbered backups,
 * consulted newest first. Loading reads every generation and parses the first one that
 * AvatarSlotStoreFormat accepts, reporting which file served. Saving formats the slots, skips the
 * write if the text is unchanged, and writes a flushed temp file. It then shifts each parseable
 * backup one step outward along the format's rotation plan and swaps the temp file in over the
 * main file. A copy of the serving file can be stamped aside before a reimport.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GalsaVia.QoLTweaks.Core;

namespace GalsaVia.QoLTweaks
{
    /// <summary>
    /// Filesystem side of AvatarSlotStoreFormat: writes are atomic, fsynced,
    /// then generationally rotated with last-good-content classification.
    /// </summary>
    internal static class AvatarSlotStore
    {
        /// <summary>
        /// Number of .bak generations kept behind the main file; FilesInTrustOrder returns
        /// BackupCount + 1 paths.
        /// </summary>
        const int BackupCount = 3;

        // Newest first: the main file, then .bak1 through .bak3.
        internal static string[] FilesInTrustOrder(string mainPath)
        {
            // For "slots.txt" this yields slots.txt, slots.txt.bak1, slots.txt.bak2,
            // slots.txt.bak3, and that index order is what ChooseFirstValid ranks by.
            var ordered = new string[BackupCount + 1];
            ordered[0] = mainPath;
            for (int i = 1; i <= BackupCount; i++)
                ordered[i] = mainPath + ".bak" + i;
            return ordered;
        }

        internal static bool AnyFileExists(string mainPath)
        {
            foreach (string path in FilesInTrustOrder(mainPath))
                if (File.Exists(path)) return true;
            return false;
        }

        /// <summary>
        /// Any read failure is folded into null, so an unreadable file is treated exactly like a
        /// missing one by the chooser and the parser.
        /// </summary>
        static string ReadOrNull(string path)
        {
            try { return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : null; }
            catch (Exception) { return null; }
        }

        internal static bool TryLoad(string mainPath, int slotCount,
            out int selectedSlot, out string[] names, out string[] payloads, out string usedFile)
        {
            return TryLoad(mainPath, slotCount, out selectedSlot,
                out _, out names, out payloads, out usedFile);
        }

        internal static bool TryLoad(string mainPath, int slotCount,
            out int selectedSlot, out string legacyConfigHash,
            out string[] names, out string[] payloads, out string usedFile)
        {
            // Outputs are set before any file is touched so a false return still leaves callers
            // with -1, nulls and empty arrays of slotCount length.
            selectedSlot = -1;
            legacyConfigHash = null;
            names = new string[slotCount];
            payloads = new string[slotCount];
            usedFile = null;

            var files = FilesInTrustOrder(mainPath);
            var contents = new string[files.Length];
            for (int i = 0; i < files.Length; i++) contents[i] = ReadOrNull(files[i]);
            // A negative index means no generation parsed, including the case where none of the
            // four files exist.
            int chosen = AvatarSlotStoreFormat.ChooseFirstValid(contents, slotCount);
            if (chosen < 0) return false;

            usedFile = files[chosen];
            return AvatarSlotStoreFormat.TryParse(contents[chosen], slotCount,
                out selectedSlot, out legacyConfigHash, out names, out payloads);
        }

        // Keep a timestamped copy of whatever generation served the import,
        // so the old profile survives a later failure.
        internal static string BackupBeforeReimport(string mainPath, string loadedFile, DateTime stamp)
        {
            // Timestamp uses the invariant culture so the suffix is stable across locales; two
            // backups in the same second overwrite each other because Copy is told to overwrite.
            string destination = mainPath + ".pre-reimport-"
                + stamp.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
            File.Copy(loadedFile, destination, true);
            return destination;
        }

        internal static void Save(string mainPath, int selectedSlot,
            IReadOnlyList<string> names, IReadOnlyList<string> payloads)
        {
            Save(mainPath, selectedSlot, null, names, payloads);
        }

        internal static void Save(string mainPath, int selectedSlot, string legacyConfigHash,
            IReadOnlyList<string> names, IReadOnlyList<string> payloads)
        {
            string directory = Path.GetDirectoryName(mainPath);
            // GetDirectoryName gives an empty string for a bare file name, in which case the
            // current directory is used and nothing is created.
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

            string content = AvatarSlotStoreFormat.Format(selectedSlot, legacyConfigHash, names, payloads);
            string previous = ReadOrNull(mainPath);
            // Unchanged content returns before the temp write, so saving identical slots never
            // rotates the backups.
            if (string.Equals(previous, content, StringComparison.Ordinal)) return;

            string temp = mainPath + ".tmp";
            WriteToDisk(temp, content);

            // Each backup generation is moved one step outward only if its
            // content parses, so a corrupt file cannot displace the last good
            // image.
            string previousContent = null;
            foreach (var step in AvatarSlotStoreFormat.RotationPlan(FilesInTrustOrder(mainPath)))
            {
                // The step whose source is the main file is not moved here; its destination is
                // kept for File.Replace, which moves the old main file there itself.
                if (string.Equals(step.Key, mainPath, StringComparison.Ordinal))
                {
                    previousContent = step.Value;
                    continue;
                }
                if (AvatarSlotStoreFormat.TryParse(ReadOrNull(step.Key), names.Count,
                        out _, out _, out _))
                    MoveOver(step.Key, step.Value);
            }

            // On a first save there is nothing to replace, so the temp file simply becomes the
            // main file.
            if (!File.Exists(mainPath))
            {
                File.Move(temp, mainPath);
                return;
            }

            bool previousWasValid = AvatarSlotStoreFormat.TryParse(previous, names.Count,
                out _, out _, out _);
            // With a null backup path File.Replace discards the old main file, so content that did
            // not parse never lands in a backup slot.
            File.Replace(temp, mainPath, previousWasValid ? previousContent : null);
        }

        static void WriteToDisk(string path, string text)
        {
            // UTF-8 without a byte-order mark; FileMode.Create truncates any leftover temp file
            // from an earlier interrupted save.
            var bytes = new UTF8Encoding(false).GetBytes(text);
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes the bytes through to the disk before the file is renamed into
                // place.
                stream.Flush(true);
            }
        }

        static void MoveOver(string source, string destination)
        {
            // The existing destination is deleted first because File.Move refuses to overwrite.
            if (File.Exists(destination)) File.Delete(destination);
            File.Move(source, destination);
        }
    }
}
