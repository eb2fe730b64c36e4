/*
 * Runs retention over the mod suite's folder in three passes that share one normalized
 * current-session path. First, stamped session folders under Logs that the policy selects are
 * zipped into Archive and then deleted. Next, abandoned ".zip.tmp" files are cleared and the
 * policy picks stamped zips to delete. Last, EnforceFolderCeiling evicts old zips and session
 * folders while the whole root is over the byte ceiling. Every deletion first passes
 * IsDeletableOwnedPath, and failures are swallowed so one locked item never stops the remaining
 * steps.
 */
namespace GalsaVia.QoLTweaks;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalsaVia.QoLTweaks.Core;

internal static class ModSuiteRetention
{
    /// <summary>
    /// Returns "skipped" in legacy mode or when the root is missing; otherwise it returns a summary
    /// of archived sessions, pruned zips and, only when nonzero, ceiling evictions. nowUtcTicks
    /// goes to the policy calls, while the temp-file age check uses the real clock.
    /// </summary>
    internal static string Run(
        ModSuiteLayout layout,
        string currentSessionDirectory,
        long nowUtcTicks,
        long ceilingBytes = ModSuiteLayoutPolicy.FolderCeilingBytes)
    {
        if (layout.LegacyMode || !Directory.Exists(layout.Root))
        {
            return "skipped";
        }

        var archived = 0;
        var pruned = 0;
        // Normalized the same way as each candidate folder below (full path, trailing separator
        // trimmed) so the case-insensitive comparison can flag the live session; a null or blank
        // input becomes empty, so no folder is marked active.
        var current = string.IsNullOrWhiteSpace(currentSessionDirectory)
            ? string.Empty
            : Path.GetFullPath(currentSessionDirectory).TrimEnd(Path.DirectorySeparatorChar);
        if (Directory.Exists(layout.Logs))
        {
            var map = new Dictionary<string, DirectoryInfo>(StringComparer.Ordinal);
            var items = new List<ModSuiteItem>();
            foreach (var directory in new DirectoryInfo(layout.Logs).GetDirectories())
            {
                // The name check runs first, so Substring(0, 17) only sees names the policy
                // accepted; the first 17 characters hold the stamp, and folders failing either
                // check are never archived or deleted.
                if (!ModSuiteLayoutPolicy.IsSessionFolderName(directory.Name)
                    || !ModSuiteLayoutPolicy.TryParseStamp(directory.Name.Substring(0, 17), out var stamp))
                {
                    continue;
                }

                // The policy returns names, so this map turns each chosen name back into its
                // DirectoryInfo.
                map[directory.Name] = directory;
                var isActive = string.Equals(
                    Path.GetFullPath(directory.FullName).TrimEnd(Path.DirectorySeparatorChar),
                    current,
                    StringComparison.OrdinalIgnoreCase);
                items.Add(new ModSuiteItem(
                    directory.Name,
                    stamp.ToUniversalTime().Ticks,
                    ModSuiteMigration.FolderBytes(directory),
                    isActive));
            }

            foreach (var name in ModSuiteLayoutPolicy.SessionsToArchive(items, nowUtcTicks))
            {
                var session = map[name];
                // Zip entry names are "<session>/<relative path>" with forward slashes; for
                // session S holding sub\a.log this gives "S/sub/a.log", and the +1 skips the
                // separator after the session path.
                var files = session.GetFiles("*", SearchOption.AllDirectories)
                    .Select(file => new KeyValuePair<string, string>(
                        name + "/" + file.FullName.Substring(session.FullName.Length + 1).Replace('\\', '/'),
                        file.FullName))
                    .ToList();
                var zip = Path.Combine(layout.Archive, name.Substring(0, 17) + "-session-logs.zip");
                // An empty session skips zipping, an existing zip is kept rather than overwritten,
                // and a failed zip leaves the folder in place so logs are not deleted without an
                // archive.
                if (files.Count > 0 && !File.Exists(zip) && !ModSuiteZip.TryCreate(zip, files, out _))
                {
                    continue;
                }
                if (!ModSuiteLayoutPolicy.IsDeletableOwnedPath(session.FullName, layout.BepInExRoot, layout.ConfigRoot))
                {
                    continue;
                }

                try
                {
                    // Recursive delete; archived counts only sessions that were actually removed.
                    session.Delete(true);
                    archived++;
                }
                catch (Exception)
                {
                    // Leave this one local session for the next startup; never abort every other step.
                }
            }
        }

        if (Directory.Exists(layout.Archive))
        {
            var archiveMap = new Dictionary<string, FileInfo>(StringComparer.Ordinal);
            var archiveItems = new List<ModSuiteItem>();
            foreach (var file in new DirectoryInfo(layout.Archive).GetFiles())
            {
                // Temp zips untouched for over ten minutes are treated as abandoned and deleted;
                // younger ones fall through to the next check, which skips them because they don't
                // end in ".zip".
                if (file.Name.EndsWith(".zip.tmp", StringComparison.Ordinal)
                    && file.LastWriteTimeUtc < DateTime.UtcNow.AddMinutes(-10)
                    && ModSuiteLayoutPolicy.IsDeletableOwnedPath(file.FullName, layout.BepInExRoot, layout.ConfigRoot))
                {
                    try
                    {
                        file.Delete();
                    }
                    catch (Exception)
                    {
                    }

                    continue;
                }

                // The length check guards the Substring; only ".zip" files whose first 17
                // characters parse as a stamp become candidates, and archives are never flagged
                // active.
                if (!file.Name.EndsWith(".zip", StringComparison.Ordinal)
                    || file.Name.Length < 17
                    || !ModSuiteLayoutPolicy.TryParseStamp(file.Name.Substring(0, 17), out var stamp))
                {
                    continue;
                }
                archiveMap[file.Name] = file;
                archiveItems.Add(new ModSuiteItem(file.Name, stamp.ToUniversalTime().Ticks, file.Length, false));
            }

            foreach (var name in ModSuiteLayoutPolicy.ArchivesToDelete(archiveItems, nowUtcTicks))
            {
                var file = archiveMap[name];
                if (!ModSuiteLayoutPolicy.IsDeletableOwnedPath(file.FullName, layout.BepInExRoot, layout.ConfigRoot))
                {
                    continue;
                }
                try
                {
                    file.Delete();
                    pruned++;
                }
                catch (Exception)
                {
                    // Keep going; retention must never leave the enabled suite down.
                }
            }
        }

        // Runs last so the size it measures already reflects the archiving and pruning above.
        var evictedCount = EnforceFolderCeiling(layout, current, ceilingBytes);
        return $"archived {archived} sessions, removed {pruned} old zips"
            + (evictedCount > 0 ? $", removed {evictedCount} oldest items over the size ceiling" : string.Empty);
    }

    /// <summary>
    /// Returns how many items were removed, and 0 at once when the root is within the ceiling.
    /// </summary>
    private static int EnforceFolderCeiling(ModSuiteLayout layout, string current, long ceilingBytes)
    {
        var rootBytes = ModSuiteMigration.FolderBytes(new DirectoryInfo(layout.Root));
        if (rootBytes <= ceilingBytes)
        {
            return 0;
        }

        var paths = new Dictionary<string, FileSystemInfo>(StringComparer.Ordinal);
        var items = new List<ModSuiteItem>();
        if (Directory.Exists(layout.Archive))
        {
            foreach (var file in new DirectoryInfo(layout.Archive).GetFiles("*.zip"))
            {
                if (file.Name.Length >= 17 && ModSuiteLayoutPolicy.TryParseStamp(file.Name.Substring(0, 17), out var stamp))
                {
                    // The "archive/" and "logs/" prefixes keep a zip and a folder from sharing a
                    // key in the one map.
                    var key = "archive/" + file.Name;
                    paths[key] = file;
                    items.Add(new ModSuiteItem(key, stamp.ToUniversalTime().Ticks, file.Length, false));
                }
            }
        }

        if (Directory.Exists(layout.Logs))
        {
            foreach (var directory in new DirectoryInfo(layout.Logs).GetDirectories())
            {
                if (!ModSuiteLayoutPolicy.IsSessionFolderName(directory.Name)
                    || !ModSuiteLayoutPolicy.TryParseStamp(directory.Name.Substring(0, 17), out var stamp))
                {
                    continue;
                }
                var key = "logs/" + directory.Name;
                paths[key] = directory;
                var isActive = string.Equals(
                    Path.GetFullPath(directory.FullName).TrimEnd(Path.DirectorySeparatorChar),
                    current,
                    StringComparison.OrdinalIgnoreCase);
                items.Add(new ModSuiteItem(
                    key,
                    stamp.ToUniversalTime().Ticks,
                    ModSuiteMigration.FolderBytes(directory),
                    isActive));
            }
        }

        // Bytes outside the candidates cannot be evicted; with a 120 MB root and candidates
        // summing 90 MB, 30 MB is fixed and counted toward the ceiling by the policy.
        var nonEvictableBytes = rootBytes - items.Sum(item => item.Bytes);
        var removed = 0;
        foreach (var key in ModSuiteLayoutPolicy.FolderCeilingEvictions(items, nonEvictableBytes, ceilingBytes))
        {
            var item = paths[key];
            if (!ModSuiteLayoutPolicy.IsDeletableOwnedPath(item.FullName, layout.BepInExRoot, layout.ConfigRoot))
            {
                continue;
            }
            try
            {
                // FileSystemInfo.Delete on a directory is not recursive, so folders go through
                // Delete(true).
                if (item is DirectoryInfo directory)
                {
                    directory.Delete(true);
                }
                else
                {
                    item.Delete();
                }
                removed++;
            }
            catch (Exception)
            {
                // Another process may own it; skip and keep checking the ceiling safely.
            }
        }

        return removed;
    }
}
