/*
 * Persists one local profile's ledger as a JSON file, with a .tmp file for staging and a .bak file
 * holding the previous copy. Each save runs under a lock, writes the temp file in full, and then
 * swaps it in with File.Replace, or File.Move when no primary exists yet. Load reads the primary
 * and, if that fails, falls back to the backup and rewrites the primary from it. SaveInBackground
 * runs at most one non-flushing save on the thread pool at a time, tracked by an in-flight flag
 * and a reset event that WaitForBackgroundWrite blocks on.
 */
using System;
using System.IO;
using GalsaVia.QoLTweaks.Core;
using UnityEngine;
using PurrNet;

namespace GalsaVia.QoLTweaks
{
    internal sealed class WorkRelaxLedgerStore
    {
        /// <summary>
        /// Subfolder created under the configuration path that FromConfigPath is given.
        /// </summary>
        private const string LedgerDirectoryName = "GalsaViaWorkRelax";
        /// <summary>
        /// Serializes Load and every synchronous or background Save on this instance. Separate
        /// instances pointing at the same file do not share this lock.
        /// </summary>
        private readonly object _writerGate = new object();
        private readonly string _path;
        private readonly string _profileKey;
        /// <summary>
        /// Set while no background write is pending. It starts set, so a wait made before any
        /// background save returns at once.
        /// </summary>
        private readonly System.Threading.ManualResetEvent _backgroundIdle =
            new System.Threading.ManualResetEvent(true);
        /// <summary>
        /// 1 while a background save is queued or running, 0 otherwise. It only changes through
        /// Interlocked or Volatile calls, so concurrent callers see a consistent value.
        /// </summary>
        private int _writeInFlight;

        /// <summary>
        /// Static, so these counters are shared by all instances and reflect the most recent Save
        /// on any store.
        /// </summary>
        internal static long LastWrittenBytes { get; private set; }
        internal static int WriteCount { get; private set; }

        /// <summary>
        /// The file name is prefix + key + ".json". A null prefix counts as empty, so "x_" with key
        /// k gives "x_k.json".
        /// </summary>
        private WorkRelaxLedgerStore(string ledgerDirectory, string profileKey, string fileNamePrefix = "")
        {
            if (string.IsNullOrWhiteSpace(ledgerDirectory))
                throw new ArgumentException("A ledger directory is required.", "ledgerDirectory");
            if (!IsValidProfileKey(profileKey))
                throw new ArgumentException("The profile key is invalid.", "profileKey");
            _profileKey = profileKey;
            _path = Path.Combine(
                ledgerDirectory,
                (fileNamePrefix ?? string.Empty) + profileKey + ".json");
        }

        public static WorkRelaxLedgerStore FromConfigPath(string configPath, string profileKey)
        {
            if (string.IsNullOrWhiteSpace(configPath))
                throw new ArgumentException("A configuration path is required.", "configPath");
            return new WorkRelaxLedgerStore(
                Path.Combine(configPath, LedgerDirectoryName), profileKey, "");
        }

        internal static WorkRelaxLedgerStore ForLedgerDirectory(
            string ledgerDirectory, string profileKey, string fileNamePrefix = "")
        {
            return new WorkRelaxLedgerStore(ledgerDirectory, profileKey, fileNamePrefix);
        }

        /// <summary>
        /// Returns (primary, false, "") on success, (null, false, primaryError) when both files
        /// fail, and (backup, true, primaryError) after a recovery. primaryError is empty when the
        /// primary file was simply missing.
        /// </summary>
        public WorkRelaxLedgerLoadResult Load()
        {
            lock (_writerGate)
            {
                string primaryError = string.Empty;
                if (TryLoad(_path, out WorkRelaxLedger primary, out primaryError))
                    return new WorkRelaxLedgerLoadResult(primary, false, string.Empty);

                string backupPath = _path + ".bak";
                if (!TryLoad(backupPath, out WorkRelaxLedger backup, out string backupError))
                    return new WorkRelaxLedgerLoadResult(null, false, primaryError);

                // The count is bumped before the repair, so the rewritten primary records this
                // recovery.
                backup.Recovery.RecoveryCount++;
                // IO errors from the repair are not caught and propagate out of Load.
                RepairPrimaryFromBackup(backup);
                return new WorkRelaxLedgerLoadResult(backup, true, primaryError);
            }
        }

        public void Save(WorkRelaxLedger ledger)
        {
            // Public saves always force the data to disk.
            Save(ledger, true);
        }

        internal bool IsWriteInFlight
        {
            get { return System.Threading.Volatile.Read(ref _writeInFlight) == 1; }
        }

        internal bool SaveInBackground(WorkRelaxLedger snapshot, Action<Exception> completed = null)
        {
            if (snapshot == null) throw new ArgumentNullException("snapshot");
            // Claims the flag atomically. If another background save is in flight, this snapshot
            // is dropped rather than queued.
            if (System.Threading.Interlocked.CompareExchange(ref _writeInFlight, 1, 0) != 0)
                return false;
            // The event is reset only after the flag is claimed, so waiters block until this
            // worker finishes.
            _backgroundIdle.Reset();
            bool queued;
            try
            {
                queued = System.Threading.ThreadPool.QueueUserWorkItem(_ =>
                {
                    Exception error = null;
                    // Background saves skip Flush(true). They still take _writerGate, so they wait
                    // behind any synchronous Save or Load.
                    try { Save(snapshot, false); }
                    catch (Exception ex) { error = ex; }
                    finally
                    {
                        // The flag is cleared and the event set before the callback runs, so the
                        // callback can start another background save.
                        System.Threading.Interlocked.Exchange(ref _writeInFlight, 0);
                        _backgroundIdle.Set();
                    }
                    // Callback exceptions are swallowed because they would otherwise escape on a
                    // pool thread.
                    try { completed?.Invoke(error); } catch { }
                });
            }
            catch
            {
                queued = false;
            }
            // Undoes the claim when queuing failed, so later calls are not locked out and waiters
            // are released.
            if (!queued)
            {
                System.Threading.Interlocked.Exchange(ref _writeInFlight, 0);
                _backgroundIdle.Set();
            }
            return queued;
        }

        internal bool WaitForBackgroundWrite(int timeoutMilliseconds)
        {
            // Infinite (-1) waits without limit. Other negative timeouts are clamped to 0, which
            // turns the call into an immediate poll.
            return _backgroundIdle.WaitOne(timeoutMilliseconds == System.Threading.Timeout.Infinite
                ? timeoutMilliseconds
                : Math.Max(0, timeoutMilliseconds));
        }

        private void Save(WorkRelaxLedger ledger, bool flushToDisk)
        {
            if (ledger == null) throw new ArgumentNullException("ledger");
            lock (_writerGate)
            {
                if (!string.Equals(ledger.ProfileKey, _profileKey, StringComparison.Ordinal))
                    throw new InvalidOperationException("The ledger belongs to a different local profile.");
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                // The timestamp is written onto the caller's object before serialization. It
                // therefore appears in the file, and stays on the object even if the write later
                // fails.
                ledger.Recovery.LastSuccessfulSaveUtcTicks = DateTime.UtcNow.Ticks;
                string temp = _path + ".tmp";
                string json = WorkRelaxLedgerCodec.Serialize(ledger);
                WriteFlushed(temp, json, flushToDisk);
                // The counters update after the temp file is written but before the swap, so a
                // failing Replace or Move still counts as a write.
                LastWrittenBytes = System.Text.Encoding.UTF8.GetByteCount(json);
                WriteCount++;
                if (File.Exists(_path))
                {
                    // Replace moves the current primary to .bak and the temp file into its place,
                    // ignoring metadata errors.
                    File.Replace(temp, _path, _path + ".bak", true);
                }
                else
                {
                    File.Move(temp, _path);
                }
            }
        }

        /// <summary>
        /// Returns false with an empty error when the file is missing. IO, serialization and
        /// argument exceptions become "TypeName: message". Any other exception propagates to the
        /// caller.
        /// </summary>
        private bool TryLoad(string path, out WorkRelaxLedger ledger, out string error)
        {
            ledger = null;
            error = string.Empty;
            if (!File.Exists(path))
                return false;
            try
            {
                ledger = WorkRelaxLedgerCodec.Deserialize(File.ReadAllText(path, System.Text.Encoding.UTF8));
                if (!string.Equals(ledger.ProfileKey, _profileKey, StringComparison.Ordinal))
                {
                    ledger = null;
                    error = "The ledger belongs to a different local profile.";
                    return false;
                }
                return true;
            }
            catch (Exception ex) when (
                ex is System.IO.IOException ||
                ex is System.Runtime.Serialization.SerializationException ||
                ex is ArgumentException)
            {
                error = ex.GetType().Name + ": " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Passing null as the backup name discards the broken primary and leaves the existing .bak
        /// untouched as a second copy.
        /// </summary>
        private void RepairPrimaryFromBackup(WorkRelaxLedger backup)
        {
            string temp = _path + ".tmp";
            WriteFlushed(temp, WorkRelaxLedgerCodec.Serialize(backup), true);
            if (File.Exists(_path))
            {
                File.Replace(temp, _path, null, true);
            }
            else
            {
                File.Move(temp, _path);
            }
        }

        /// <summary>
        /// FileMode.Create truncates any leftover temp file from an earlier failed save.
        /// Flush(true) asks the OS to write through its buffers to disk.
        /// </summary>
        private static void WriteFlushed(string path, string json, bool flushToDisk)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(json);
            using (FileStream stream = new FileStream(
                path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                if (flushToDisk) stream.Flush(true);
            }
        }

        /// <summary>
        /// Accepts "p_" followed by exactly 64 lowercase hex digits (2 + 64 = 66 chars). "p_" + 64
        /// 'A's fails because uppercase is rejected.
        /// </summary>
        private static bool IsValidProfileKey(string profileKey)
        {
            if (profileKey == null || profileKey.Length != 66 ||
                !profileKey.StartsWith("p_", StringComparison.Ordinal))
                return false;
            for (int i = 2; i < profileKey.Length; i++)
            {
                char value = profileKey[i];
                if ((value < '0' || value > '9') && (value < 'a' || value > 'f'))
                    return false;
            }
            return true;
        }
    }

    internal sealed class WorkRelaxLedgerLoadResult
    {
        public WorkRelaxLedgerLoadResult(
            WorkRelaxLedger ledger, bool recoveredFromBackup, string primaryError)
        {
            Ledger = ledger;
            RecoveredFromBackup = recoveredFromBackup;
            PrimaryError = primaryError ?? string.Empty;
        }
        public WorkRelaxLedger Ledger { get; }
        public bool RecoveredFromBackup { get; }
        public string PrimaryError { get; }
    }

    internal sealed class WorkRelaxObservationState
    {
        internal WorkRelaxObservationState(
            NativeStatisticsSnapshot before, string source, WorkRelaxObservationKind kind)
        {
            Before = before;
            Source = source;
            Kind = kind;
        }
        internal NativeStatisticsSnapshot Before { get; }
        internal string Source { get; }
        internal WorkRelaxObservationKind Kind { get; }
    }
}
