/*
 * Records process-run state in a marker file on disk and writes periodic session summaries to the
 * plugin log. On Awake the controller reads any marker left by an earlier run. It classifies that
 * marker by checking whether the recorded process is still alive and has the same start time,
 * reports the result and heartbeat age to the audit controller, and then writes a fresh running
 * marker. Update then re-stamps the heartbeat every five real-time seconds until shutdown begins,
 * and MarkCleanClose stamps a clean close through the static instance. SessionSummaryController
 * keeps static counters fed by log events, sweeps, journal rows and roster updates, and formats
 * them into one log line on its cadence or at shutdown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Linq;
using BepInEx.Logging;
using GalsaVia.QoLTweaks.Core;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GalsaVia.QoLTweaks
{
    /// <summary>
    /// Owns one durable run-marker file, replaced atomically on each heartbeat.
    /// </summary>
    internal sealed class SessionRunMarkerController : MonoBehaviour
    {
        /// <summary>
        /// Lock taken only by MarkCleanClose around its read, replace and write of the instance
        /// marker.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Set by the most recent Awake; MarkCleanClose reaches the marker through it because it is
        /// static.
        /// </summary>
        private static SessionRunMarkerController _instance;
        private string _path = string.Empty;
        private SessionRunMarker _current;
        /// <summary>
        /// Deadline on realtimeSinceStartup, so heartbeats keep their pace when Time.timeScale is
        /// changed or zero.
        /// </summary>
        private float _nextHeartbeatAt;

        private void Awake()
        {
            _instance = this;
            _path = ModSuitePaths.Current.RunMarkerPath;
            // The directory must exist before AtomicWrite creates its temporary file beside the
            // marker.
            Directory.CreateDirectory(Path.GetDirectoryName(_path));

            // The prior marker has to be read and classified before it is overwritten below;
            // ReadPriorHeartbeatUtcTicks reads the same file a second time, still before that
            // overwrite.
            SessionRunClassification priorKind = ReadAndClassifyPrior();
            SessionAuditController.RecordRunMarker(
                priorKind.ToString().ToLowerInvariant(), AgeBucket(ReadPriorHeartbeatUtcTicks()), _path);

            Process process = Process.GetCurrentProcess();
            long processStart = SafeProcessStartUtcTicks(process);
            long now = DateTime.UtcNow.Ticks;
            // If the process start time cannot be read, SafeProcessStartUtcTicks gives 0 and the
            // current time is stored in its place, so the start field is not left at zero.
            _current = SessionRunMarkerPolicy.CreateRunning(
                Plugin.PluginBuildIdentity, process.Id,
                processStart > 0 ? processStart : now, now, "runtime");
            AtomicWrite(_path, SessionRunMarkerPolicy.Serialize(_current));
            // The first heartbeat comes five seconds after the initial write.
            _nextHeartbeatAt = Time.realtimeSinceStartup + 5f;
        }

        private void Update()
        {
            // Once shutdown starts, no further running heartbeat is written, so a marker stamped
            // by MarkCleanClose is not replaced by this loop.
            if (PluginShutdownController.IsShuttingDown || _current == null
                || Time.realtimeSinceStartup < _nextHeartbeatAt) return;

            // The next deadline is measured from now rather than from the old deadline, so a long
            // frame stall produces one write, not a burst of catch-up writes.
            _nextHeartbeatAt = Time.realtimeSinceStartup + 5f;
            _current = SessionRunMarkerPolicy.WithHeartbeat(
                _current, DateTime.UtcNow.Ticks, "runtime");
            AtomicWrite(_path, SessionRunMarkerPolicy.Serialize(_current));
        }

        internal static void MarkCleanClose()
        {
            lock (Sync)
            {
                // No write happens if Awake never ran or no path was resolved.
                if (_instance == null || _instance._current == null
                    || string.IsNullOrEmpty(_instance._path)) return;

                _instance._current = SessionRunMarkerPolicy.CreateCleanClose(
                    _instance._current, DateTime.UtcNow.Ticks);
                AtomicWrite(_instance._path,
                    SessionRunMarkerPolicy.Serialize(_instance._current));
            }
        }

        private SessionRunClassification ReadAndClassifyPrior()
        {
            if (!TryReadMarker(out SessionRunMarker prior)) {
                // An existing file that could not be read or parsed is Uncertain; no file at all
                // is None.
                return File.Exists(_path)
                    ? SessionRunClassification.Uncertain
                    : SessionRunClassification.None;
            }

            bool alive = false;
            bool sameProcess = false;
            try
            {
                // GetProcessById throws when no process has that id, and StartTime can throw for
                // an inaccessible process; the catch below treats either case as not alive.
                using (Process process = Process.GetProcessById(prior.ProcessId))
                {
                    alive = !process.HasExited;
                    // Matching start times separate the original process from an unrelated one
                    // that reused the same id.
                    sameProcess = SafeProcessStartUtcTicks(process) == prior.StartedUtcTicks;
                }
            }
            catch
            {
                alive = false;
                sameProcess = false;
            }

            return SessionRunMarkerPolicy.ClassifyPrior(
                prior, DateTime.UtcNow.Ticks, alive, sameProcess);
        }

        private long ReadPriorHeartbeatUtcTicks()
        {
            // Zero means no readable prior marker; AgeBucket maps it to "unknown".
            return TryReadMarker(out SessionRunMarker prior) ? prior.HeartbeatUtcTicks : 0L;
        }

        private bool TryReadMarker(out SessionRunMarker marker)
        {
            marker = null;
            try {
                return File.Exists(_path)
                    && SessionRunMarkerPolicy.TryParse(File.ReadAllText(_path), out marker);
            } catch { return false; }
        }

        private static string AgeBucket(long heartbeatUtcTicks)
        {
            if (heartbeatUtcTicks <= 0) return "unknown";
            // Integer seconds, clamped at zero for heartbeats in the future. Example: 40.7 s old
            // truncates to 40 and gives "16-60s"; exactly 300 s still gives "1-5m".
            long age = Math.Max(0L, (DateTime.UtcNow.Ticks - heartbeatUtcTicks)
                / TimeSpan.TicksPerSecond);
            if (age <= 15) return "0-15s";
            if (age <= 60) return "16-60s";
            if (age <= 300) return "1-5m";
            return "over-5m";
        }

        private static long SafeProcessStartUtcTicks(Process process)
        {
            // Zero stands for an unreadable start time.
            try { return process.StartTime.ToUniversalTime().Ticks; }
            catch { return 0L; }
        }

        private static void AtomicWrite(string path, string content)
        {
            // The full content goes to path.tmp first, so the marker path is only ever swapped for
            // a completely written file. An existing marker is replaced via File.Replace with a
            // .bak copy that is then deleted. If Replace fails, the temporary file is removed and
            // the old marker stays. Exceptions from the initial write or from Move are not caught
            // here.
            string temporary = path + ".tmp";
            string backup = path + ".bak";
            File.WriteAllText(temporary, content);
            if (File.Exists(path))
            {
                try { File.Replace(temporary, path, backup, ignoreMetadataErrors: true); TryDelete(backup); }
                catch { TryDelete(temporary); }
            }
            else File.Move(temporary, path);
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }

    /// <summary>
    /// Owns only cadence and process-lifetime counters. Each feature module still
    /// owns its durable policy; this class does not reach into native game state.
    /// </summary>
    internal static class SessionSummaryController
    {
        /// <summary>
        /// Zero means the summary has not started; Start and OnShutdown use it as that flag.
        /// </summary>
        private static long _startUtcTicks;
        private static long _lastWriteUtcTicks;
        private static double _heapStartMiB;
        private static bool _hosted;
        private static int _peakPlayers;
        /// <summary>
        /// Minus one means no roster has been seen, so the first NoteRoster sets a baseline without
        /// counting joins.
        /// </summary>
        private static int _lastSteamCount = -1;
        private static int _joins;
        private static int _sweeps;
        private static int _journalActions;
        private static int _journalStatus;
        private static int _warnings;
        private static int _errors;

        /// <summary>
        /// Only the first call sets the baseline. The heap is in MiB, so 52,428,800 bytes gives
        /// 50.0.
        /// </summary>
        internal static void Start(long nowUtcTicks)
        {
            if (_startUtcTicks != 0) return;
            _startUtcTicks = nowUtcTicks;
            _lastWriteUtcTicks = nowUtcTicks;
            _heapStartMiB = GC.GetTotalMemory(forceFullCollection: false) / (1024.0 * 1024.0);
        }

        internal static void OnLogEvent(object sender, LogEventArgs args)
        {
            if (args == null) return;
            // Warning is tested first and returns, so a level carrying both warning and error bits
            // counts once, as a warning.
            if ((args.Level & LogLevel.Warning) != 0){ ++_warnings; return; }
            if ((args.Level & (LogLevel.Error | LogLevel.Fatal)) != 0) ++_errors;
        }

        internal static void NoteSweep() { ++_sweeps; }
        internal static void NoteJournalRow(bool action)
        { _hosted = true; if (action) ++_journalActions; else ++_journalStatus; }

        /// <summary>
        /// Joins count only increases between consecutive calls. Example: counts 2, 4, 3, 5 give a
        /// baseline of 2, then joins of 2 and 2, so joins is 4 and peak is 5; the drop to 3
        /// subtracts nothing.
        /// </summary>
        internal static void NoteRoster(int steamCount)
        {
            _hosted = true;
            if (steamCount > _peakPlayers) _peakPlayers = steamCount;
            if (_lastSteamCount >= 0 && steamCount > _lastSteamCount) _joins += steamCount - _lastSteamCount;
            _lastSteamCount = steamCount;
        }

        internal static void Tick(long nowUtcTicks)
        {
            // Calling Start here lets the first tick begin the session, since Start ignores later
            // calls; "6h" labels cadence-driven writes.
            Start(nowUtcTicks);
            if (!SessionSummaryPolicy.IsDue(_lastWriteUtcTicks, nowUtcTicks)) return;
            _lastWriteUtcTicks = nowUtcTicks;
            Write("6h", nowUtcTicks);
        }

        internal static void OnShutdown(string trigger)
        {
            // A session that never started produces no summary.
            if (_startUtcTicks != 0)
                Write(trigger, DateTime.UtcNow.Ticks);
        }

        private static void Write(string trigger, long nowUtcTicks)
        {
            try {
                // Duration is in minutes: 5,400 seconds of ticks gives 90.0. Journal size adds the
                // current file and its .prev copy. Any exception is swallowed, so a failed summary
                // never reaches Tick or shutdown callers.
                string fields = SessionSummaryPolicy.Format(
                    trigger, (nowUtcTicks - _startUtcTicks) / (double)TimeSpan.TicksPerMinute, _hosted,
                    _peakPlayers, _joins, _sweeps, WorkRelaxLedgerStore.LastWrittenBytes,
                    WorkRelaxLedgerStore.WriteCount, _journalActions, _journalStatus,
                    _heapStartMiB, GC.GetTotalMemory(false) / (1024.0 * 1024.0), _warnings, _errors,
                    FileBytes(HostJournalController.FilePath) + FileBytes(HostJournalController.FilePath + ".prev"),
                    ModSuiteMigration.FolderBytes(new DirectoryInfo(ModSuitePaths.Current.Root)));
                Plugin.Log?.LogInfo(fields);
            }
            catch (Exception) { }
        }

        private static long FileBytes(string path)
        {
            // A missing or unreadable file counts as zero bytes.
            try { return File.Exists(path) ? new FileInfo(path).Length : 0; }
            catch (Exception) { return 0; }
        }
    }
}
