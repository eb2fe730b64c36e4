using System;
using System.IO;
using System.Linq;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>Copies a bounded tail of the live game log into an audit session directory.</summary>
    internal static class AuditSnapshotPolicy
    {
        public const int MaxRetainedSnapshots = 2;
        private const string SnapshotSuffix = "-snapshot-game-log.log";
        /// <summary>
        /// Copies the BepInEx log in a read-only streaming fashion. It never locks, truncates,
        /// or otherwise mutates the live log being diagnosed. Failures remain visible to the
        /// caller and do not alter the existing snapshots.
        /// </summary>
        public static bool TryCreate(string sourceLogPath, string sessionDirectory, DateTime localNow, out string snapshotPath, out long capturedBytes, out string error)
        {
            snapshotPath = string.Empty;
            capturedBytes = 0L;
            error = string.Empty;

            // This stays empty until the temporary name is chosen, so a failure before that point
            // makes the cleanup in the catch block a no-op.
            string partial = string.Empty;
            try
            {
                if (string.IsNullOrWhiteSpace(sourceLogPath) || !File.Exists(sourceLogPath))
                {
                    throw new FileNotFoundException("The true BepInEx LogOutput.log was not found.", sourceLogPath);
                }

                if (string.IsNullOrWhiteSpace(sessionDirectory))
                {
                    throw new ArgumentException("The audit session directory is unavailable.", nameof(sessionDirectory));
                }

                string sessionRoot = Path.GetFullPath(sessionDirectory);
                Directory.CreateDirectory(sessionRoot);

                // A whole-second filename is deterministic and easy to correlate; CreateNew + the short exists
                // test make accidental same-second overwrites impossible to treat as success.
                string destination = Path.Combine(sessionRoot, ModSuiteLayoutPolicy.SnapshotFileName(localNow));
                if (File.Exists(destination))
                {
                    throw new IOException("A snapshot was already taken this second; try again in a moment.");
                }

                partial = destination + ".tmp";
                // Sharing ReadWrite and Delete lets the game keep appending to, rotating or
                // deleting its log while this read is open.
                using (var source = new FileStream(
                    sourceLogPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete,
                    64 * 1024,
                    FileOptions.SequentialScan))
                {
                    // Length is read once, so bytes the game appends after this point are not
                    // copied and the snapshot ends at a fixed boundary.
                    long captureEnd = source.Length;
                    // Keeps at most the last 8 MiB. For example, a 10 MiB log starts at offset 2
                    // MiB, while a 3 MiB log is copied whole from 0.
                    long boundedOffset = Math.Max(0L, captureEnd - LocalFileBudgetPolicy.AuditSnapshotMaxBytes);
                    source.Position = boundedOffset;
                    if (boundedOffset > 0L)
                    {
                        // A truncated tail starts at the next whole line rather than mid-line.
                        int next;
                        // If no newline follows the offset, this consumes the rest of the stream
                        // and the copy loop below writes nothing.
                        do
                        {
                            next = source.ReadByte();
                        }
                        while (next >= 0 && next != '\n');
                    }

                    // CreateNew makes a leftover .tmp with the same name fail this attempt instead
                    // of being reused.
                    using (var target = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.SequentialScan))
                    {
                        var buffer = new byte[64 * 1024];

                        // Fixed-size reads accept short reads until the boundary captured above is reached. A
                        // zero read is diagnosed rather than producing a silent short snapshot.
                        while (source.Position < captureEnd)
                        {
                            int toRead = (int)Math.Min(buffer.Length, captureEnd - source.Position);
                            int read = source.Read(buffer, 0, toRead);
                            if (read <= 0)
                            {
                                throw new EndOfStreamException("The live BepInEx log changed before its captured boundary could be copied.");
                            }

                            target.Write(buffer, 0, read);
                            capturedBytes += read;
                        }

                        // Flush(true) writes through to disk before the rename, so the final name
                        // only ever appears on fully written content.
                        target.Flush(true);
                    }
                }

                File.Move(partial, destination); // no process/session race can overwrite an already-named snapshot
                snapshotPath = destination;
                // Pruning runs only after the new snapshot has its final name, so a failed copy
                // never removes older snapshots.
                PruneSnapshots(sessionRoot, destination);
                return true;
            }
            catch (Exception exception)
            {
                // Outputs are reset so a caller never receives a path or byte count from an
                // attempt that failed.
                error = exception.Message;
                TryDeleteFile(partial);
                snapshotPath = string.Empty;
                capturedBytes = 0L;
                return false;
            }
        }

        /// <summary>
        /// Files are ranked by descending ordinal name. Only those past the first
        /// MaxRetainedSnapshots are deleted.
        /// </summary>
        private static void PruneSnapshots(string sessionRoot, string keepPath)
        {
            var directory = new DirectoryInfo(sessionRoot);
            // The trailing separator stops a sibling directory that merely shares the prefix, such
            // as "logs2" next to "logs", from matching.
            string normalizedSessionRoot = sessionRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
                Path.DirectorySeparatorChar;

            foreach (FileInfo candidate in directory.GetFiles("*" + SnapshotSuffix)
                .OrderByDescending(file => file.Name, StringComparer.Ordinal)
                .Skip(MaxRetainedSnapshots))
            {
                string candidatePath = Path.GetFullPath(candidate.FullName);
                // The snapshot just written is never deleted, even if its name sorts past the
                // retained count.
                if (!candidatePath.StartsWith(normalizedSessionRoot, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(candidatePath, keepPath, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                candidate.Delete();
            }
        }

        private static void TryDeleteFile(string path)
        {
            // Cleanup errors are swallowed so the message reported is the one from the original
            // failure.
            try { if (!string.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
