/*
 * Keeps an in-memory and on-disk journal of host moderation actions and host status. RecordAction
 * stamps each row with the current surface and the one-shot target note, stores it in the action
 * ring and appends a flushed JSON line, then clears the note. RecordCoverage and RecordHostHealth
 * update cached status fields, and RecordStatus turns them into a row only while the local peer is
 * the network host, letting HostJournalStatusPolicy throttle disk writes. HostJournalFile appends
 * lines and rotates a full file into a ZIP archive, falling back to a .prev copy. Disk failures
 * are swallowed so the in-memory rings keep working.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using PurrNet;
using UnityEngine;
using GalsaVia.QoLTweaks.Core;

namespace GalsaVia.QoLTweaks
{
    internal static class HostJournalController
    {
        private const string DefaultSurface = "command or menu";
        private static readonly HostJournalRing ActionRing = new HostJournalRing(100);
        private static readonly HostJournalRing StatusRing = new HostJournalRing(20);
        /// <summary>
        /// _latestStatus is replaced on every host status update, even when the write throttle
        /// skips the row; the key and write time are the throttle's memory.
        /// </summary>
        private static HostJournalRow _latestStatus;
        private static int _statusChangeCount;
        private static string _lastStatusKey;
        private static long _lastStatusWriteUtcTicks;
        /// <summary>
        /// BeginSurface sets this and EndSurface restores the default; action rows record whatever
        /// value is current when they are built.
        /// </summary>
        private static string _surface = DefaultSurface;
        /// <summary>
        /// Target note fields are one-shot: NoteTarget sets them and RecordAction clears them after
        /// each row.
        /// </summary>
        private static string _noteName = string.Empty;
        private static string _notePurrNetId = string.Empty;
        private static string _noteLabel = string.Empty;
        private static string _lastHostHealth = "not checked yet";
        /// <summary>
        /// Last coverage values, kept so a status row triggered by RecordHostHealth still carries
        /// the most recent counts.
        /// </summary>
        private static bool _lobbyValid;
        private static int _steamCount;
        private static int _steamLimit;
        private static int _liveRoster;
        private static int _transportVerified;
        /// <summary>
        /// Once set, later write failures stay silent for the rest of the process, though Write
        /// still attempts each append.
        /// </summary>
        private static bool _fileFailureLogged;

        internal static string FilePath
        {
            get { return ModSuitePaths.Current.HostJournalPath; }
        }

        internal static IReadOnlyList<HostJournalRow> SnapshotActionsNewestFirst()
        {
            return ActionRing.SnapshotNewestFirst();
        }

        internal static IReadOnlyList<HostJournalRow> SnapshotStatusNewestFirst()
        {
            return StatusRing.SnapshotNewestFirst();
        }

        internal static HostJournalRow LatestStatus
        {
            get { return _latestStatus; }
        }

        internal static int StatusChangeCount
        {
            get { return _statusChangeCount; }
        }

        internal static void BeginSurface(string surface)
        {
            _surface = string.IsNullOrWhiteSpace(surface) ? DefaultSurface : surface;
        }

        internal static void EndSurface()
        {
            _surface = DefaultSurface;
        }

        internal static void NoteTarget(string name, string purrNetId, string label)
        {
            _noteName = name ?? string.Empty;
            _notePurrNetId = purrNetId ?? string.Empty;
            _noteLabel = label ?? string.Empty;
        }

        /// <summary>
        /// The role is HOST when issuer and owner match ordinally, including when both are null.
        /// The finally clears the note even if building the row throws, so a stale target cannot
        /// attach to the next action.
        /// </summary>
        internal static void RecordAction(string action, string issuerSteamId, string ownerSteamId, string targetSteamId, bool success, string result)
        {
            try
            {
                string role = string.Equals(issuerSteamId, ownerSteamId, StringComparison.Ordinal) ? "HOST" : "HELPER";
                HostJournalRow row = HostJournalRow.ForAction(DateTime.UtcNow.Ticks, issuerSteamId, role, _surface,
                    action, targetSteamId, _noteName, _notePurrNetId, _noteLabel, success, result);
                ActionRing.Add(row);
                // Action rows are flushed to disk; status rows are not.
                Write(row, true);
                SessionSummaryController.NoteJournalRow(true);
            }
            finally
            {
                NoteTarget(string.Empty, string.Empty, string.Empty);
            }
        }

        internal static void RecordCoverage(bool lobbyValid, int steamCount, int steamLimit, int liveRoster, int transportVerified)
        {
            _lobbyValid = lobbyValid;
            _steamCount = steamCount;
            _steamLimit = steamLimit;
            _liveRoster = liveRoster;
            _transportVerified = transportVerified;
            if (IsNetworkHostNow()) SessionSummaryController.NoteRoster(steamCount);
            RecordStatus();
        }

        internal static void RecordHostHealth(bool lobbyValid, string hostHealth)
        {
            _lobbyValid = lobbyValid;
            _lastHostHealth = hostHealth ?? string.Empty;
            RecordStatus();
        }

        /// <summary>
        /// Status rows are built only on the network host; the cached fields are still updated by
        /// the callers either way.
        /// </summary>
        private static void RecordStatus()
        {
            // A client must never report host/native-lane state as its own.
            if (!IsNetworkHostNow())
                return;

            long nowUtcTicks = DateTime.UtcNow.Ticks;
            var row = HostJournalRow.ForStatus(nowUtcTicks, true, _lobbyValid, _steamCount,
                _steamLimit, _liveRoster, _transportVerified, _lastHostHealth);
            _latestStatus = row;

            string statusKey = row.StatusKey();
            // If the policy allows a write with an unchanged key, the row is written but
            // StatusChangeCount is not incremented.
            if (!HostJournalStatusPolicy.ShouldWrite(_lastStatusKey, statusKey, _lastStatusWriteUtcTicks, nowUtcTicks))
                return;

            bool semanticChange = !string.Equals(_lastStatusKey, statusKey, StringComparison.Ordinal);
            _lastStatusKey = statusKey;
            _lastStatusWriteUtcTicks = nowUtcTicks;
            if (semanticChange) _statusChangeCount++;
            StatusRing.Add(row);
            Write(row, false);
            SessionSummaryController.NoteJournalRow(false);
        }

        /// <summary>
        /// Any exception while reading NetworkManager.main is treated as not being host.
        /// </summary>
        private static bool IsNetworkHostNow()
        {
            try
            {
                var main = NetworkManager.main;
                return main != null && main.isHost;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void Write(HostJournalRow row, bool flushToDisk)
        {
            try
            {
                // Exceptions from rotation or appending end here, so callers never see a file
                // error.
                HostJournalFile.Append(FilePath, HostJournalFormat.ToJsonLine(row),
                    HostJournalFile.DefaultMaxBytes, flushToDisk, ModSuitePaths.Current.HostJournalArchiveDirectory);
            }
            catch (Exception ex)
            {
                if (!_fileFailureLogged)
                {
                    _fileFailureLogged = true;
                    Plugin.Log?.LogWarning("Host journal file could not be written (" + ex.GetType().Name + ": " + ex.Message + "). The in-game journal box keeps working; later rows are not retried to disk this session.");
                }
            }
        }
    }

    internal static class HostJournalFile
    {
        internal const string FileName = "host-journal-v1.jsonl";
        internal const long DefaultMaxBytes = LocalFileBudgetPolicy.HostJournalMaxBytes;

        /// <summary>
        /// These overloads default to flushing and to no archive directory, in which case rotation
        /// can only produce the .prev copy.
        /// </summary>
        internal static bool Append(string path, string line, long maxBytes)
        {
            return Append(path, line, maxBytes, true);
        }

        internal static bool Append(string path, string line, long maxBytes, bool flushToDisk)
        {
            return Append(path, line, maxBytes, flushToDisk, null);
        }

        /// <summary>
        /// Rotates when the existing size plus the new line would exceed maxBytes: with a 1000-byte
        /// limit, a 990-byte file and a 20-byte line make 1010, so the old content is archived or
        /// moved and the line starts a fresh file. Returns whether rotation happened.
        /// </summary>
        internal static bool Append(string path, string line, long maxBytes, bool flushToDisk, string archiveDirectory)
        {
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

            // Lines end in "\n" and are written without a BOM.
            byte[] bytes = new UTF8Encoding(false).GetBytes(line + "\n");
            bool rotated = false;
            // Archive the full journal into a ZIP before starting a new file; the .prev
            // copy is the fallback when the archive cannot be created.
            if (File.Exists(path) && new FileInfo(path).Length + bytes.Length > maxBytes &&
                TryArchivePage(path, archiveDirectory))
            {
                rotated = true;
            }
            else if (File.Exists(path) && new FileInfo(path).Length + bytes.Length > maxBytes)
            {
                string rotatedPath = path + ".prev";
                if (File.Exists(rotatedPath)) File.Delete(rotatedPath);
                // A file already over the limit keeps only its tail in .prev; otherwise it is
                // moved whole.
                if (new FileInfo(path).Length > maxBytes)
                {
                    WriteTail(path, rotatedPath, maxBytes);
                    File.Delete(path);
                }
                else
                {
                    File.Move(path, rotatedPath);
                }
                rotated = true;
            }

            // FileShare.Read lets other readers open the journal while it is appended; Flush(true)
            // pushes the bytes through to disk.
            using (var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read))
            {
                stream.Write(bytes, 0, bytes.Length);
                if (flushToDisk) stream.Flush(true);
            }
            return rotated;
        }

        /// <summary>
        /// Returns false without an archive directory or when the ZIP cannot be created; the
        /// journal is deleted only after the archive exists. Local time is used for the archive
        /// names.
        /// </summary>
        private static bool TryArchivePage(string path, string archiveDirectory)
        {
            if (string.IsNullOrEmpty(archiveDirectory)) return false;
            DateTime now = DateTime.Now;
            string zipPath = Path.Combine(archiveDirectory,
                ModSuiteLayoutPolicy.ArchiveFileName(now, ModSuiteLayoutPolicy.HostJournalArchiveKind));
            var entries = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string,string>>();
            entries.Add(new System.Collections.Generic.KeyValuePair<string,string>(
                ModSuiteLayoutPolicy.Stamp(now) + "-host-journal.jsonl", path));
            string error;
            if (!ModSuiteZip.TryCreate(zipPath, entries, out error)) return false;
            File.Delete(path);
            return true;
        }

        /// <summary>
        /// Seeks to the last maxBytes and, unless that is the file start, skips through the next
        /// newline so the copy begins on a whole line: a 1500-byte file with a 1000-byte limit
        /// starts reading at offset 500. The result can be shorter than maxBytes.
        /// </summary>
        private static void WriteTail(string source, string destination, long maxBytes)
        {
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                input.Position = Math.Max(0L, input.Length - maxBytes);
                if (input.Position > 0L)
                {
                    int ch;
                    do { ch = input.ReadByte(); } while (ch >= 0 && ch != '\n');
                }
                input.CopyTo(output);
            }
        }
    }
}
