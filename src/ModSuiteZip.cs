/*
 * Writes a zip of named source files to a temporary path, reopens it to check that it holds
 * exactly the expected entry names with their recorded lengths, and only then moves it to its real
 * name. ModSuiteMigration.Run calls it both for the first move and for packing leftovers, and any
 * failure becomes a false result plus a message.
 */
namespace GalsaVia.QoLTweaks
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;

    // Small ZIP helper for the audit archive.  Every write goes to a temp file, the copy is read back and checked
    // entry by entry, and only then moved to the real name.
    internal static class ModSuiteZip
    {
        /// <summary>
        /// Each entry pairs a zip entry name with a full source path. Returns true only after the
        /// checked zip has reached zipPath; otherwise error holds the exception type and message,
        /// and the temporary file is deleted if it can be.
        /// </summary>
        internal static bool TryCreate(string zipPath, IList<KeyValuePair<string, string>> entries, out string error)
        {
            error = string.Empty;
            string temporary = zipPath + ".tmp";
            try
            {
                // An existing archive is never overwritten: a zip of the same name makes this call
                // fail.
                if (File.Exists(zipPath))
                {
                    throw new IOException("an archive with this name already exists");
                }

                Directory.CreateDirectory(Path.GetDirectoryName(zipPath) ?? ".");
                Dictionary<string, long> expected = new Dictionary<string, long>(StringComparer.Ordinal);
                using (FileStream output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
                using (ZipArchive archive = new ZipArchive(output, ZipArchiveMode.Create))
                {
                    foreach (KeyValuePair<string, string> entry in entries)
                    {
                        string name = entry.Key;
                        // Repeated names get a numeric suffix, so a second a/b.txt becomes
                        // a/b.txt.2 and a third a/b.txt.3.
                        for (int duplicate = 2; expected.ContainsKey(name); duplicate++)
                        {
                            name = entry.Key + "." + duplicate;
                        }

                        ZipArchiveEntry archiveEntry = archive.CreateEntry(name, CompressionLevel.Optimal);
                        long length;
                        using (FileStream source = new FileStream(entry.Value, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (Stream destination = archiveEntry.Open())
                        {
                            source.CopyTo(destination);
                            // The length is read after the copy, and expected is keyed by the name
                            // actually used, suffix included.
                            length = source.Length;
                        }

                        expected[name] = length;
                    }
                }

                using (FileStream check = new FileStream(temporary, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (ZipArchive archive = new ZipArchive(check, ZipArchiveMode.Read))
                {
                    // Fails when the entry count differs, or when any entry's name is not in
                    // expected or its uncompressed length differs from the recorded one.
                    if (archive.Entries.Count != expected.Count
                        || archive.Entries.Any(entry => { long length; return !expected.TryGetValue(entry.FullName, out length) || entry.Length != length; }))
                    {
                        throw new IOException("the packed copy did not match the originals");
                    }
                }

                File.Move(temporary, zipPath);
                return true;
            }
            catch (Exception exception)
            {
                error = exception.GetType().Name + ": " + exception.Message;
                try
                {
                    if (File.Exists(temporary))
                    {
                        File.Delete(temporary);
                    }
                }
                catch (Exception)
                {
                }

                return false;
            }
        }
    }
}
