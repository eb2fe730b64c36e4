/*
 * Keeps a per-session local audit folder with a JSON Lines transcript of chat, notifications and
 * moderation events, plus a running byte copy of BepInEx's LogOutput.log. The static Record
 * methods and commands all go through the one live instance, which opens its writers on demand in
 * EnsureInitialized. Update runs maintenance once per second: it copies new log bytes and compares
 * the host's native ban list against an in-memory snapshot. Both outputs roll over into numbered
 * part files at size caps, and older parts are deleted. A write failure closes both writers and
 * blocks reopening until ReconcileEnabledState clears the flag. Turning audit off moves the log
 * cursor to the end, so output written while off is skipped.
 */
using GalsaVia.QoLTweaks.Patches;
using PurrNet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace GalsaVia.QoLTweaks
{
    /// <summary>
    /// The static API talks only to _instance. The latest Awake takes that slot, and OnDestroy
    /// clears it only if it still points at this object.
    /// </summary>
    internal sealed class SessionAuditController : MonoBehaviour
    {
        /// <summary>
        /// Chat part cap of 2,097,152 bytes. It is checked before each write, so a part can pass
        /// the cap by one line.
        /// </summary>
        private const long MaxChatPartBytes = 2L * 1024L * 1024L;
        /// <summary>
        /// Game-log part cap of 8,388,608 bytes. It is also the byte budget for full catch-up
        /// copies during initialization, shutdown and snapshots.
        /// </summary>
        private const long MaxBepInExPartBytes = 8L * 1024L * 1024L;
        /// <summary>
        /// Includes the part being written, so at most two chat part files remain after a rollover
        /// prune.
        /// </summary>
        private const int MaxChatParts = 2;
        /// <summary>
        /// Same rule as for chat: the current game-log part plus one older part.
        /// </summary>
        private const int MaxBepInExParts = 2;
        /// <summary>
        /// Per-tick copy budget of 524,288 bytes. A larger backlog drains over later ticks instead
        /// of stalling one frame.
        /// </summary>
        private const int MirrorChunkBytes = 512 * 1024;
        /// <summary>
        /// Set in Awake and read by every static entry point.
        /// </summary>
        private static SessionAuditController _instance;


        /// <summary>
        /// Last known native ban list, keyed by SteamID with ordinal comparison. PollNativeBanStore
        /// diffs against it only after _nativeBanSnapshotReady is set.
        /// </summary>
        private readonly Dictionary<string, NativeBanRecord> _nativeBanSnapshot =
            new Dictionary<string, NativeBanRecord>(StringComparer.Ordinal);

        /// <summary>
        /// Supplies the copy buffer. Acquire gets the source length, the position and the remaining
        /// budget, and a null result ends the copy loop.
        /// </summary>
        private readonly Core.AuditMirrorTransferBuffer _bepInExMirrorBuffer = new Core.AuditMirrorTransferBuffer();

        /// <summary>
        /// Holds at most one armed moderation action. A second Arm call replaces the first.
        /// </summary>
        private static PendingModerationSave _pendingModerationSave;

        /// <summary>
        /// Every field defaults to an empty string, so replaying it into RecordModeration never
        /// passes null.
        /// </summary>
        private sealed class PendingModerationSave
        {
            internal string Action = string.Empty;
            internal string Source = string.Empty;
            internal string SteamId = string.Empty;
            internal string DisplayNameRaw = string.Empty;
            internal string Persona = string.Empty;
            internal string IssuerSteamId = string.Empty;
            internal string IncidentId = string.Empty;
            internal string TargetRole = string.Empty;
        }

        /// <summary>
        /// Stays empty until the first successful initialization. After that it never changes, so
        /// re-enabling continues in the same folder.
        /// </summary>
        private string _sessionDirectory = string.Empty;
        /// <summary>
        /// Prefix for the README and for the chat and game-log file stems.
        /// </summary>
        private string _sessionStamp = string.Empty;
        private string _chatPath = string.Empty;
        private string _bepInExPath = string.Empty;
        private StreamWriter _chatWriter;
        private FileStream _bepInExWriter;
        /// <summary>
        /// Read position in LogOutput.log. Bytes before it are treated as already copied or
        /// deliberately skipped.
        /// </summary>
        private long _bepInExSourceOffset;
        /// <summary>
        /// Part numbers start at 1, and part 1 gets no suffix (see PartName).
        /// </summary>
        private int _chatPart = 1;
        private int _bepInExPart = 1;
        /// <summary>
        /// Unscaled time at which Update next does maintenance.
        /// </summary>
        private float _nextMaintenanceAt;
        private bool _nativeBanSnapshotReady;
        /// <summary>
        /// Set by any open or write failure. It makes EnsureInitialized do nothing until
        /// ReconcileEnabledState resets it.
        /// </summary>
        private bool _initializationFailed;
        /// <summary>
        /// Remembers a pause so ReconcileEnabledState can write the resumed notice.
        /// </summary>
        private bool _wasDisabled;
        /// <summary>
        /// Set on pause so the first ban poll after resuming rebuilds its baseline without logging
        /// every existing ban again.
        /// </summary>
        private bool _suppressNextBanBaselineEvents;

        internal const string OffText = "Local Audit is off (that's the default). Type /auditlog on if you'd like to keep local log copies.";
        internal const string WriteTroubleText = "Local Audit is on but couldn't save files just now. Try /auditlog on again in a moment.";
        internal const string SnapshotFailedText = "The snapshot couldn't be saved this time. Nothing was lost; try again in a moment.";
        internal const string ResumedText = "Local Audit is back on. Anything from while it was off wasn't saved.";

        internal static string AuditRoot => ModSuitePaths.Current.Logs;
        /// <summary>
        /// Needs the config entry to exist and be true, and the layout not to be legacy. It is read
        /// on every access, so a config change takes effect at the next check.
        /// </summary>
        internal static bool Enabled => Plugin.EnableLocalAuditExports != null &&
            Plugin.EnableLocalAuditExports.Value &&
            !ModSuitePaths.Current.LegacyMode;
        /// <summary>
        /// The ?? fallback applies only when there is no instance. An instance that has not
        /// initialized returns its empty strings.
        /// </summary>
        internal static string CurrentSessionDirectory => _instance?._sessionDirectory ?? AuditRoot;
        internal static string CurrentChatPath => _instance?._chatPath ?? Path.Combine(AuditRoot, "chat-audit-not-started.jsonl");
        internal static string CurrentBepInExPath => _instance?._bepInExPath ?? Path.Combine(AuditRoot, "bepinex-not-started.log");

        private void Awake()
        {
            _instance = this;
            DontDestroyOnLoad(gameObject);
            EnsureInitialized();
            // Receives the session directory, which is still empty if audit was off or could not
            // create its root at startup.
            ModSuitePaths.RunRetentionInBackground(_sessionDirectory);
        }

        private void Update()
        {
            // Uses unscaled time so maintenance keeps running when the game's time scale is zero.
            if (Time.unscaledTime < _nextMaintenanceAt)
                return;

            _nextMaintenanceAt = Time.unscaledTime + 1f;
            // While disabled, every throttled tick repeats PauseCapture, so the log cursor keeps
            // following the end of LogOutput.log.
            if (!Enabled)
            {
                PauseCapture();
                return;
            }

            // Returns at once when both writers are open or after a failure, so this costs little
            // each second.
            EnsureInitialized();
            MirrorBepInExLog(MirrorChunkBytes);
            PollNativeBanStore();
        }

        private void OnDestroy()
        {
            if (Enabled)
            {
                // The full 8 MiB budget, rather than the per-tick chunk, gets a larger backlog out
                // before the writers close.
                MirrorBepInExLog((int)MaxBepInExPartBytes);
                PollNativeBanStore();
            }
            CloseWriters();
            if (ReferenceEquals(_instance, this))
                _instance = null;
        }

        /// <summary>
        /// Writes one chat record. Host and helper viewers get identity fields from the sender
        /// context; other clients get blank identity fields and a redacted classification.
        /// </summary>
        internal static void RecordChat(string displayNameRaw, string messageRaw, bool isLocal, int senderIndex, AuthoritativeChatSenderContext senderContext)
        {
            if (!Enabled || _instance == null)
                return;

            _instance.EnsureInitialized();
            // The writer can still be null after an initialization failure.
            if (_instance._chatWriter == null)
                return;

            var privilegedViewer = Plugin.CanUseLobbySafety(out bool isHost);
            var identityClassification = privilegedViewer ?
                "unverified-current-row" : "redacted-normal-client";
            // A privileged host gives "host", a privileged non-host gives "helper", and anyone
            // else gives "normal-client".
            var viewerRole = privilegedViewer ? isHost ? "host" : "helper" : "normal-client";
            var trustedRole = string.Empty;
            var trustedSteamId = string.Empty;
            var trustedRosterNameRaw = string.Empty;
            var trustedPersona = string.Empty;
            // Starts from the caller's index. It is replaced by the native row index only when the
            // exact tuple was captured.
            var trustedIndex = senderIndex;
            // Comparing to true treats a null sender context as unverified.
            if (privilegedViewer && senderContext?.ExactTupleCaptured == true)
            {
                identityClassification = "verified-current-row";
                trustedRole = senderContext.Role;
                trustedSteamId = senderContext.SteamId;
                trustedRosterNameRaw = senderContext.RosterNameRaw;
                trustedPersona = senderContext.SteamPersona;
                trustedIndex = senderContext.NativeRowIndex;
            }

            _instance.AppendChatLine(Core.SessionAuditPolicy.BuildChatRecord(
                UtcNow(),
                isLocal ? "local" : "global",
                trustedIndex,
                identityClassification,
                viewerRole,
                trustedRole,
                trustedSteamId,
                displayNameRaw ?? string.Empty,
                trustedRosterNameRaw,
                trustedPersona,
                messageRaw ?? string.Empty,
                CurrentAuditLobbyId()));
        }

        internal static void RecordNotification(string text)
        {
            if (!Enabled || _instance == null)
                return;

            _instance.EnsureInitialized();
            _instance.AppendChatLine(Core.SessionAuditPolicy.BuildNotificationRecord(
                UtcNow(), text ?? string.Empty, CurrentAuditLobbyId()));
        }

        internal static void RecordRunMarker(string classification, string ageBucket, string markerPath)
        {
            if (!Enabled || _instance == null)
                return;

            _instance.EnsureInitialized();
            // Only the file name of markerPath is kept; its directory is dropped. No lobby id is
            // attached to this record.
            _instance.AppendChatLine(Core.SessionAuditPolicy.BuildRunMarkerRecord(
                UtcNow(),
                classification ?? string.Empty,
                ageBucket ?? string.Empty,
                Path.GetFileName(markerPath ?? string.Empty)));
        }

        internal static void RecordIdentityResync(string source, string outcome, int targetedRows,
            int healedRows, int lockedRows, long durationMilliseconds, string reason)
        {
            if (!Enabled || _instance == null)
                return;

            _instance.EnsureInitialized();
            // CR and LF become spaces so the record stays on one line, and "|" becomes "/" because
            // "|" separates the fields built below. For example, "a|b\nc" becomes "a/b c".
            var safeReason = (reason ?? string.Empty)
                .Replace("\r", " ").Replace("\n", " ").Replace("|", "/").Trim();
            // Caps the reason at 160 characters after cleaning.
            if (safeReason.Length > 160)
                safeReason = safeReason.Substring(0, 160);
            // Negative counts and durations are clamped to 0, so a count of -3 is written as 0.
            var line = "identity-resync|" +
                "source=" + (source ?? string.Empty) +
                "|outcome=" + (outcome ?? string.Empty) +
                "|targetedRows=" + Math.Max(0, targetedRows) +
                "|healedRows=" + Math.Max(0, healedRows) +
                "|lockedRows=" + Math.Max(0, lockedRows) +
                "|durationMilliseconds=" + Math.Max(0L, durationMilliseconds) +
                "|reason=" + safeReason;
            _instance.AppendChatLine(Core.SessionAuditPolicy.BuildNotificationRecord(
                UtcNow(), line, string.Empty));
        }

        internal static void RecordModeration(string action, string source, string outcome,
            string steamId, string displayNameRaw, string persona,
            string issuerSteamId = "", string incidentId = "", string targetRole = "")
        {
            // Needs host or helper rights; the isHost value itself is not used here.
            if (!Enabled || _instance == null || !Plugin.CanUseLobbySafety(out bool isHost))
                return;

            _instance.EnsureInitialized();
            // Keeps the ban snapshot in step with bans recorded here, so the next poll does not
            // report them again as added or removed. This applies only once a baseline exists and
            // the id passes the SteamID64 check.
            if (_instance._nativeBanSnapshotReady && Core.ModerationProtocolPolicy.IsSteamId64(steamId))
            {
                if (string.Equals(action, "ban-added", StringComparison.Ordinal))
                    _instance._nativeBanSnapshot[steamId] = new NativeBanRecord(steamId, displayNameRaw);
                else if (string.Equals(action, "ban-removed", StringComparison.Ordinal))
                    _instance._nativeBanSnapshot.Remove(steamId);
            }
            _instance.AppendChatLine(Core.SessionAuditPolicy.BuildModerationRecord(
                UtcNow(), action ?? string.Empty, source ?? string.Empty,
                outcome ?? string.Empty, steamId ?? string.Empty,
                displayNameRaw ?? string.Empty, persona ?? string.Empty,
                CurrentAuditLobbyId(), issuerSteamId ?? string.Empty,
                incidentId ?? string.Empty, targetRole ?? string.Empty));
        }

        internal static void ArmPersistedModerationAudit(string action, string source,
            string steamId, string displayNameRaw, string persona,
            string issuerSteamId, string incidentId, string targetRole)
        {
            // Host only; helpers cannot arm a pending save.
            if (!Enabled || _instance == null || !Plugin.CanUseLobbySafety(out bool isHost) || !isHost)
                return;
            _pendingModerationSave = new PendingModerationSave
            {
                Action = action ?? string.Empty,
                Source = source ?? string.Empty,
                SteamId = steamId ?? string.Empty,
                DisplayNameRaw = displayNameRaw ?? string.Empty,
                Persona = persona ?? string.Empty,
                IssuerSteamId = issuerSteamId ?? string.Empty,
                IncidentId = incidentId ?? string.Empty,
                TargetRole = targetRole ?? string.Empty
            };
        }

        internal static void CancelPersistedModerationAudit()
        {
            _pendingModerationSave = null;
        }

        /// <summary>
        /// With an armed entry, writes it as "persisted" and then reloads the snapshot from the
        /// store so the next diff does not repeat it. Without one, a normal diff runs, tagged as a
        /// save observation.
        /// </summary>
        internal static void CapturePersistedNativeBanSave()
        {
            if (!Enabled || _instance == null || !Plugin.CanUseLobbySafety(out bool isHost) || !isHost)
            {
                // Off, missing instance or not host: the armed entry is dropped so it cannot
                // attach to a later save.
                _pendingModerationSave = null;
                return;
            }

            var pending = _pendingModerationSave;
            // Taken and cleared before recording, so each armed entry is recorded at most once.
            _pendingModerationSave = null;
            if (pending != null)
            {
                RecordModeration(pending.Action, pending.Source, "persisted",
                    pending.SteamId, pending.DisplayNameRaw, pending.Persona,
                    pending.IssuerSteamId, pending.IncidentId, pending.TargetRole);
                _instance.SynchronizeNativeBanSnapshot();
            }
            else
            {
                _instance.PollNativeBanStore("native-ban-save-observed");
            }
        }

        internal static string StatusText()
        {
            if (!Enabled)
                return OffText;

            if (_instance == null || _instance._initializationFailed ||
                _instance._chatWriter == null || _instance._bepInExWriter == null)
            {
                return WriteTroubleText;
            }

            return "Local Audit is on. Your files are in " + CurrentSessionDirectory +
                ". A snapshot saves the newest 8 MB of your game log as one file; the 2 newest are kept for each session.";
        }

        internal static string CopyAuditFolder()
        {
            // Works even when audit is off; with no instance it copies the audit root.
            GUIUtility.systemCopyBuffer = CurrentSessionDirectory;
            return "Local Audit folder copied. It stays on this computer until you choose to share it.";
        }

        /// <summary>
        /// Order matters: open the writers, catch up the game-log copy, write roster and ban
        /// records, flush both files, and only then copy LogOutput.log into the session folder. The
        /// saved path is put on the clipboard.
        /// </summary>
        internal static string SnapshotNow()
        {
            if (!Enabled || _instance == null)
                return OffText;

            _instance.EnsureInitialized();
            if (_instance._initializationFailed || _instance._chatWriter == null || _instance._bepInExWriter == null)
            {
                Plugin.Log?.LogWarning("Local audit snapshot failed: one or both local writers are unavailable.");
                return SnapshotFailedText;
            }

            _instance.MirrorBepInExLog((int)MaxBepInExPartBytes);
            // Checked again because copying the log can close the writers through
            // MarkCaptureFailed.
            if (_instance._initializationFailed || _instance._chatWriter == null || _instance._bepInExWriter == null)
            {
                Plugin.Log?.LogWarning("Local audit snapshot failed while mirroring BepInEx output.");
                return SnapshotFailedText;
            }

            _instance.WriteRosterCheckpoint();
            _instance.PollNativeBanStore("native-ban-store-observed");
            var logPath = Path.Combine(BepInEx.Paths.BepInExRootPath, "LogOutput.log");

            try
            {
                _instance._chatWriter.Flush();
                _instance._bepInExWriter.Flush();
            }
            catch (Exception ex)
            {
                _instance.MarkCaptureFailed("snapshot flush", ex);
                return SnapshotFailedText;
            }

            if (!Core.AuditSnapshotPolicy.TryCreate(logPath, _instance._sessionDirectory, DateTime.Now,
                out var snapshotPath, out var byteCount, out var safeFailure))
            {
                Plugin.Log?.LogWarning("Local audit snapshot failed while copying the true BepInEx LogOutput.log: " + safeFailure);
                return SnapshotFailedText;
            }

            GUIUtility.systemCopyBuffer = snapshotPath;
            Plugin.Log?.LogInfo("Local audit snapshot saved: " + byteCount + " bytes from the true BepInEx LogOutput.log.");
            return "Snapshot saved: " + snapshotPath + ". Its file path is copied, ready to paste.";
        }

        /// <summary>
        /// On enable after a pause, jumps the cursor past output written while off and clears the
        /// failure flag so opening is retried. The resumed notice is written only after the writers
        /// reopen; if opening fails, AppendChatLine drops it.
        /// </summary>
        internal static void ReconcileEnabledState()
        {
            if (_instance == null)
                return;

            if (Enabled)
            {
                // Captured before the flag is reset, so the notice decision below still sees the
                // pause.
                var wasDisabled = _instance._wasDisabled;
                if (_instance._wasDisabled)
                {
                    _instance.AdvanceBepInExSourceOffsetToEnd();
                    _instance._wasDisabled = false;
                }
                _instance._initializationFailed = false;
                _instance.EnsureInitialized();
                if (wasDisabled)
                {
                    _instance.AppendChatLine(Core.SessionAuditPolicy.BuildNotificationRecord(
                        UtcNow(), ResumedText, CurrentAuditLobbyId()));
                }
            }
            else
            {
                _instance.PauseCapture();
            }
        }

        private void EnsureInitialized()
        {
            if (_initializationFailed || !Enabled)
                return;
            // Opening is skipped only when both writers are open.
            if (_chatWriter != null && _bepInExWriter != null)
                return;

            try
            {
                Directory.CreateDirectory(AuditRoot);
                // The folder and README are created once per instance; later calls reopen files in
                // the same folder.
                if (string.IsNullOrWhiteSpace(_sessionDirectory))
                {
                    var startedAt = DateTime.Now;
                    _sessionStamp = Core.ModSuiteLayoutPolicy.Stamp(startedAt);
                    _sessionDirectory = Path.Combine(
                        AuditRoot,
                        Core.ModSuiteLayoutPolicy.SessionFolderName(startedAt));
                    Directory.CreateDirectory(_sessionDirectory);
                    // The README is written as UTF-8 without a byte-order mark, with CRLF line
                    // endings.
                    File.WriteAllText(Path.Combine(_sessionDirectory, _sessionStamp + "-README.txt"),
                        "GalsaVia QoL local session audit\r\n" +
                        "Contains a chat/notification JSONL transcript and a running mirror of BepInEx/LogOutput.log.\r\n" +
                        "Chat raw fields are the rendered UI arguments seen after the game's/mods' earlier patches, not a pristine network payload.\r\n" +
                        "Exact SteamID/persona enrichment is written only while this client is the verified host or an assigned Helper.\r\n" +
                        "The BepInEx mirror faithfully preserves whatever the game and installed mods already write, which may include player identifiers.\r\n" +
                        "These files are never uploaded automatically. Review them before sharing.\r\n",
                        new UTF8Encoding(false));
                }
                // Append mode by default, so reopening after a pause continues the current part
                // file.
                OpenChatWriter();
                OpenBepInExWriter();
                // Copies up to 8 MiB of existing log output right after opening.
                MirrorBepInExLog((int)MaxBepInExPartBytes);
            }
            catch (Exception ex)
            {
                // Any failure closes both writers, so the pair is either open together or closed
                // together.
                _initializationFailed = true;
                CloseWriters();
                Plugin.Log?.LogWarning("Local audit export could not start: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private void OpenChatWriter(bool truncate = false)
        {
            _chatPath = Path.Combine(_sessionDirectory,
                PartName(Core.ModSuiteLayoutPolicy.ChatFileStem(_sessionStamp), _chatPart, ".jsonl"));
            // Truncate is used on rollover so a new part starts empty even if the file already
            // exists. FileShare.Read lets other readers open it, and AutoFlush pushes each line to
            // disk.
            _chatWriter = new StreamWriter(new FileStream(
                _chatPath,
                truncate ? FileMode.Create : FileMode.Append,
                FileAccess.Write,
                FileShare.Read), new UTF8Encoding(false))
            { AutoFlush = true };
        }

        private void OpenBepInExWriter(bool truncate = false)
        {
            _bepInExPath = Path.Combine(_sessionDirectory,
                PartName(Core.ModSuiteLayoutPolicy.GameLogFileStem(_sessionStamp), _bepInExPart, ".log"));
            // A raw stream, because log bytes are copied unchanged. It is flushed at the end of
            // each copy pass, not after each write.
            _bepInExWriter = new FileStream(
                _bepInExPath,
                truncate ? FileMode.Create : FileMode.Append,
                FileAccess.Write,
                FileShare.Read);
        }

        private void AppendChatLine(string line)
        {
            // Null or whitespace-only records are dropped.
            if (_chatWriter == null || string.IsNullOrWhiteSpace(line))
                return;

            try
            {
                // Rollover check before writing. For example, at 2,097,152 bytes the writer closes
                // and part 2 opens as "<stem>.part02.jsonl", then older parts are pruned.
                if (_chatWriter.BaseStream.Length >= MaxChatPartBytes)
                {
                    _chatWriter.Dispose();
                    _chatWriter = null;
                    _chatPart++;
                    OpenChatWriter(true);
                    PruneAuditParts("chat-audit*.jsonl", _chatPath, MaxChatParts);
                }
                _chatWriter.WriteLine(line);
            }
            catch (Exception ex)
            {
                MarkCaptureFailed("chat write", ex);
            }
        }

        /// <summary>
        /// Copies log bytes from the cursor forward, up to maximumBytes per call, rolling over
        /// parts when needed. A missing LogOutput.log is ignored and the cursor is left as is.
        /// </summary>
        private void MirrorBepInExLog(int maximumBytes)
        {
            if (_bepInExWriter == null || maximumBytes <= 0)
                return;

            var logPath = Path.Combine(BepInEx.Paths.BepInExRootPath, "LogOutput.log");
            try
            {
                // Sharing ReadWrite and Delete keeps this read from blocking the process that
                // writes the log.
                using (var source = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // A source shorter than the cursor means the log was truncated or replaced, so
                    // copying restarts from byte 0.
                    if (source.Length < _bepInExSourceOffset)
                        _bepInExSourceOffset = 0;
                    source.Position = _bepInExSourceOffset;

                    var remaining = maximumBytes;
                    while (remaining > 0 && source.Position < source.Length)
                    {
                        // Checked before each chunk, so a part can pass 8 MiB by at most one
                        // chunk.
                        if (_bepInExWriter.Length >= MaxBepInExPartBytes)
                        {
                            _bepInExWriter.Dispose();
                            _bepInExWriter = null;
                            _bepInExPart++;
                            OpenBepInExWriter(true);
                            PruneAuditParts("bepinex*.log", _bepInExPath, MaxBepInExParts);
                        }

                        var buffer = _bepInExMirrorBuffer.Acquire(source.Length, source.Position, remaining);
                        if (buffer == null)
                            break;

                        // Reads no more than the budget allows. The cursor moves only by the bytes
                        // actually read and written.
                        var read = source.Read(buffer, 0, Math.Min(buffer.Length, remaining));
                        if (read <= 0)
                            break;
                        _bepInExWriter.Write(buffer, 0, read);
                        _bepInExSourceOffset += read;
                        remaining -= read;
                    }
                    _bepInExWriter.Flush();
                }
            }
            catch (FileNotFoundException)
            {
            }
            catch (Exception ex)
            {
                MarkCaptureFailed("BepInEx mirror", ex);
            }
        }

        /// <summary>
        /// Host only. On the first successful read it records a baseline; after that it logs added,
        /// removed and renamed bans. For example, snapshot {A:"x", B:"y"} and store {B:"z", C:"w"}
        /// give C added, A removed and B renamed.
        /// </summary>
        private void PollNativeBanStore(string observedSource = "native-ban-store-observed")
        {
            if (!Plugin.CanUseLobbySafety(out var isHost) || !isHost)
                return;

            // If the store cannot be read, the snapshot is left unchanged and nothing is recorded.
            if (!SteamIdModerationController.TryGetNativeBanRecords(out var now, out var failure))
            {
                Plugin.Log?.LogDebug("Native ban audit observation skipped safely: " + failure);
                return;
            }

            if (!_nativeBanSnapshotReady)
            {
                foreach (var record in now)
                {
                    _nativeBanSnapshot[record.SteamId] = record;
                    // Each existing ban is logged as "ban-existing" unless the baseline follows a
                    // pause.
                    if (!_suppressNextBanBaselineEvents)
                        WriteNativeBanChange("ban-existing", record, observedSource);
                }
                _nativeBanSnapshotReady = true;
                _suppressNextBanBaselineEvents = false;
                return;
            }

            // If the store returns a SteamID more than once, the first record is kept.
            var current = now.GroupBy(record => record.SteamId, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
            var added = now.Where(record => !_nativeBanSnapshot.ContainsKey(record.SteamId)).ToArray();
            var removed = _nativeBanSnapshot.Values.Where(prior => !current.ContainsKey(prior.SteamId)).ToArray();
            var renamed = now.Where(record => _nativeBanSnapshot.TryGetValue(record.SteamId, out var prior) &&
                !string.Equals(record.DisplayNameRaw, prior.DisplayNameRaw, StringComparison.Ordinal)).ToArray();

            // The snapshot is replaced before the events are written. The writes below pass
            // through RecordModeration, which changes the snapshot again in the same direction.
            _nativeBanSnapshot.Clear();
            foreach (var pair in current)
                _nativeBanSnapshot[pair.Key] = pair.Value;

            foreach (var record in added)
                WriteNativeBanChange("ban-added", record, observedSource);
            foreach (var record in removed)
                WriteNativeBanChange("ban-removed", record, observedSource);
            foreach (var record in renamed)
                WriteNativeBanChange("ban-name-updated", record, observedSource);
        }

        /// <summary>
        /// Baseline rows always get the source "native-ban-store-baseline", whatever source is
        /// passed. The persona is looked up live through the Steam friends API.
        /// </summary>
        private void WriteNativeBanChange(string action, NativeBanRecord record, string source = "native-ban-store-observed")
        {
            RecordModeration(action, action == "ban-existing" ?
                "native-ban-store-baseline" : source, "persisted",
                record.SteamId, record.DisplayNameRaw, ReadSteamPersona(record.SteamId));
        }

        /// <summary>
        /// Replaces the snapshot with the store contents without writing any events, and marks the
        /// baseline ready. If the store cannot be read, the snapshot is kept.
        /// </summary>
        private void SynchronizeNativeBanSnapshot()
        {
            if (!SteamIdModerationController.TryGetNativeBanRecords(out var current, out _))
                return;

            _nativeBanSnapshot.Clear();
            foreach (var record in current)
                _nativeBanSnapshot[record.SteamId] = record;
            _nativeBanSnapshotReady = true;
            _suppressNextBanBaselineEvents = false;
        }

        /// <summary>
        /// Writes one moderation record per verified roster entry. The outcome field holds the
        /// role, and the target-role field holds role, index and player id; for example role R,
        /// index 3 and id 7 give "R;rosterIndex=3;playerId=7".
        /// </summary>
        private void WriteRosterCheckpoint()
        {
            if (!Plugin.CanUseLobbySafety(out _))
                return;
            foreach (var evidence in PlayerIdentityEvidenceController.GetVerifiedRoster())
            {
                RecordModeration("roster-checkpoint", "manual-audit-snapshot", evidence.Role,
                    evidence.SteamId, evidence.DisplayNameRaw, evidence.SteamPersona,
                    string.Empty, string.Empty,
                    evidence.Role + ";rosterIndex=" + evidence.RosterIndex +
                    ";playerId=" + evidence.NetworkPlayerId);
            }
        }

        /// <summary>
        /// Each flush and dispose has its own try, so a failure on one writer still lets the other
        /// close. Flags and the cursor are left alone.
        /// </summary>
        private void CloseWriters()
        {
            try { _chatWriter?.Flush(); }
            catch { }
            try { _chatWriter?.Dispose(); }
            catch { }

            try { _bepInExWriter?.Flush(); }
            catch { }
            try { _bepInExWriter?.Dispose(); }
            catch { }

            // The references are cleared so the rest of the code sees closed writers as null.
            _chatWriter = null;
            _bepInExWriter = null;
        }

        private void MarkCaptureFailed(string operation, Exception ex)
        {
            // Stops EnsureInitialized from reopening on the next tick.
            _initializationFailed = true;
            CloseWriters();
            Plugin.Log?.LogWarning("Local audit paused: the " + operation + " could not be written (" +
                ex.GetType().Name + ": " + ex.Message + "). Type /auditlog on to try again.");
        }

        private void PauseCapture()
        {
            CloseWriters();
            // Moves the cursor to the end so log output from the off period is never copied.
            AdvanceBepInExSourceOffsetToEnd();
            _nativeBanSnapshot.Clear();
            _nativeBanSnapshotReady = false;
            // Drops the ban baseline and marks it to be rebuilt without "ban-existing" records on
            // resume.
            _suppressNextBanBaselineEvents = true;
            _wasDisabled = true;
        }

        private void AdvanceBepInExSourceOffsetToEnd()
        {
            try
            {
                using (var source = new FileStream(Path.Combine(BepInEx.Paths.BepInExRootPath, "LogOutput.log"),
                    FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // The cursor is set to the current length. A missing file leaves it unchanged,
                    // and other errors are only logged at debug level.
                    _bepInExSourceOffset = source.Length;
                }
            }
            catch (FileNotFoundException)
            {
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogDebug("BepInEx audit opt-out cursor update skipped safely: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private void PruneAuditParts(string pattern, string currentPath, int maximumParts)
        {
            try
            {
                // Lists matching parts except the current file (full path, case-insensitive),
                // oldest write time first.
                var old = new DirectoryInfo(_sessionDirectory).GetFiles(pattern)
                    .Where(file => !string.Equals(file.FullName, currentPath, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(file => file.LastWriteTimeUtc)
                    .ToArray();
                // Deletes enough old parts to leave maximumParts-1 beside the current one. With a
                // cap of 2 and two older parts, one is deleted. An error ends the loop.
                var over = Math.Max(0, old.Length + 1 - maximumParts);
                for (var i = 0; i < over; i++)
                    old[i].Delete();
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogDebug("Local audit old-part cleanup skipped safely: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static string PartName(string stem, int part, string extension)
        {
            // Part 1 keeps the plain stem; later parts get a two-digit suffix, so part 3 becomes
            // "stem.part03.log".
            return part <= 1 ? stem + extension : stem + ".part" + part.ToString("00") + extension;
        }

        private static string UtcNow()
        {
            // UTC time to milliseconds with a literal trailing Z.
            return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        }

        private static string CurrentLobbyId()
        {
            try
            {
                // Returns the lobby's 64-bit id in decimal when a lobby is found and is not Nil.
                // Any exception gives an empty string.
                return Plugin.TryGetRescueLobby(out var lobby) && lobby != Steamworks.CSteamID.Nil
                    ? ((ulong)lobby).ToString()
                    : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string CurrentAuditLobbyId()
        {
            // Only host and helper viewers get a lobby id in their records.
            return Plugin.CanUseLobbySafety(out _) ? CurrentLobbyId() : string.Empty;
        }

        private static string ReadSteamPersona(string steamId)
        {
            try
            {
                // A non-numeric id or any Steam API exception gives an empty persona.
                return ulong.TryParse(steamId, out var value)
                    ? Steamworks.SteamFriends.GetFriendPersonaName(new Steamworks.CSteamID(value)) ?? string.Empty
                    : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
