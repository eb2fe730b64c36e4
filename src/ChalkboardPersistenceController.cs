/*
 * Saves the three known game chalkboards to local binary files and lets the host or an assigned
 * Helper load or clear them for the whole lobby. Save, List, Delete, View and Boards act on this
 * computer only. Load and TryClear call ExecuteLoadAsHost or ExecuteClearAsHost directly when the
 * local player has host authority; otherwise they publish a Steam lobby member-data request that
 * the host reads in PollHostMemberDataRequests and routes through ProcessHelperClearRequest to the
 * same executors. Each shared change saves a backup snapshot first, writes the new grid, pushes it
 * to verified players through ApplyGridAndSync, and rolls back if anything throws. Nonces,
 * cooldowns, the last listed board-set signature and the rollback flag are shared static state,
 * and ResetRelayAndCooldownState wipes them whenever the lobby or the board set changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using GalsaVia.QoLTweaks.Core;
using HarmonyLib;
using PurrNet;
using Steamworks;
using UnityEngine;

namespace GalsaVia.QoLTweaks
{
    /// <summary>Lets any QoL player keep snapshots of the stage/classroom boards on their own computer.</summary>
    internal static class ChalkboardPersistenceController
    {
        /// <summary>
        /// A name is 1 to 40 characters: a letter or digit first, then letters, digits, underscores
        /// or hyphens, so no dot, slash or backslash can reach Path.Combine. "stage_1" passes,
        /// while "-x", "a.b" and any 41-character name fail.
        /// </summary>
        private static readonly Regex SafeName = new Regex("^[A-Za-z0-9][A-Za-z0-9_-]{0,39}$", RegexOptions.Compiled);
        /// <summary>
        /// Reflection handle for the DrawingManager's private selected-board index. It is null when
        /// that field doesn't exist, and callers then fall back to -1.
        /// </summary>
        private static readonly FieldInfo BoardIndexField = AccessTools.Field(typeof(DrawingManager), "_boardIndex");
        /// <summary>
        /// Holds the nonces of helper requests already accepted. The host re-reads the same lobby
        /// member data on every poll, so without this set one request would run again every 500 ms
        /// until it went stale.
        /// </summary>
        private static readonly HashSet<string> SeenClearNonces = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Keeps SeenClearNonces in insertion order so the oldest entry can be evicted once more
        /// than 128 are held.
        /// </summary>
        private static readonly Queue<string> ClearNonceOrder = new Queue<string>();
        /// <summary>
        /// Host-side Unix second at which each issuer's last request passed the checks, keyed by
        /// Steam ID text. It keeps at least 2 seconds between requests from one issuer.
        /// </summary>
        private static readonly Dictionary<string, long> LastClearRequestByIssuer = new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// Time of the last clear, keyed by "lobby|board fingerprint". It drives the
        /// ClearCooldownSeconds gap for each physical board.
        /// </summary>
        private static readonly Dictionary<string, DateTime> LastClearByBoard = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        /// <summary>
        /// Starts at MinValue so the first load passes the 8-second check. The cooldown is shared
        /// by every board, not tracked per board.
        /// </summary>
        private static DateTime _lastSharedRestoreUtc = DateTime.MinValue;
        private const string ChalkyGuid = "com.examplemodder.ontogether.chalky";
        /// <summary>
        /// Written with BinaryWriter.Write(string), so on disk it carries a length prefix. ReadGrid
        /// rejects any file whose first string differs.
        /// </summary>
        private const string Magic = "BSCH1";
        /// <summary>
        /// Upper bound for both grid width and height. It is checked on save through ValidateGrid
        /// and on load in ReadGrid.
        /// </summary>
        private const int MaxDimension = 512;
        private const int MaxColorIndex = 255;
        /// <summary>
        /// Steam lobby ID, as decimal text, last seen by the host poll. A different value triggers
        /// a full state reset.
        /// </summary>
        private static string _memberDataLobbyKey = string.Empty;
        /// <summary>
        /// Last signature computed by RefreshBoardSetState, kept so a changed board set can be
        /// detected.
        /// </summary>
        private static string _boardSetSignature = string.Empty;
        /// <summary>
        /// Boards records this signature and the Unix second below. Both are passed to
        /// TryAuthorizeDestructiveAction so load and clear can demand a recent listing of the same
        /// board set, and both go back to empty and 0 on any reset.
        /// </summary>
        private static string _lastListedBoardSetSignature = string.Empty;
        /// <summary>
        /// Host poll throttle: PollHostMemberDataRequests returns at once until the wall clock
        /// passes _nextMemberDataPollUnixMilliseconds.
        /// </summary>
        private const long MemberDataPollIntervalMilliseconds = 500;
        private static long _nextMemberDataPollUnixMilliseconds;
        private static long _lastListedBoardSetUnixSeconds;
        private const int ClearCooldownSeconds = 5;
        /// <summary>
        /// Set when a rollback repaint fails. It pauses load and clear until
        /// ResetRelayAndCooldownState clears it after a board-set or lobby change.
        /// </summary>
        private static bool _rollbackUnresolved;
        /// <summary>
        /// True when a plugin with the ChalkyGuid identifier is loaded through BepInEx's
        /// chainloader. Commands then return Status instead of acting.
        /// </summary>
        internal static bool ChalkyInstalled =>
            Chainloader.PluginInfos.ContainsKey(ChalkyGuid);
        /// <summary>
        /// The config entry must be explicitly true, so a missing entry counts as off, and Chalky
        /// must be absent. List and Delete check only ChalkyInstalled, so they still work while
        /// this is false.
        /// </summary>
        internal static bool Available =>
            Plugin.EnableChalkboardPersistence?.Value == true && !ChalkyInstalled;
        /// <summary>
        /// Snapshots live in a folder under BepInEx's config path as "&lt;name&gt;.bschalk".
        /// Writing creates a ".tmp" sibling, and replacing or deleting creates a ".bak" sibling.
        /// </summary>
        internal static string SaveDirectory => Path.Combine(Paths.ConfigPath, "GalsaViaChalkboards");
        internal static string Status()
        {
            if (ChalkyInstalled) return "Chalkboards: Chalky is installed, so GalsaVia's chalkboard tools stay off to avoid clashing with it.";
            // Either the local rollback flag or the transport controller's block pauses load and
            // clear. The log line records the transport's rollback state for diagnosis.
            bool blocked = _rollbackUnresolved || ChalkboardSnapshotTransportController.DestructiveActionsBlocked;
            if (blocked)
            {
                Plugin.Log?.LogInfo($"[GalsaViaChalk] status: rollback={ChalkboardSnapshotTransportController.RollbackState}; there is no authoritative drawing-owner identity.");
            }
            return "Chalkboards: " + (Available ? "on." : "off.")
                + " Boards 0 (Stage), 1 and 2 (Classroom) can be saved and viewed by anyone with QoL; the host or a Helper can load or clear them."
                + (blocked
                    ? " Undo: stuck, so load and clear stay paused until the boards reload or the game restarts."
                    : " Undo: ready.");
        }

        /// <summary>
        /// Sends the technical detail to the log and returns only the short text, so players see
        /// plain messages while the log keeps the authority and rollback detail.
        /// </summary>
        private static string WithLoggedDetail(string playerMessage, string detail)
        {
            Plugin.Log?.LogInfo("[GalsaViaChalk] " + detail);
            return playerMessage;
        }

        /// <summary>
        /// Needs no host authority because it only writes this computer's snapshot library. An
        /// empty board token means the board currently selected in the game (see TryResolve).
        /// </summary>
        internal static string Save(string name, string boardToken)
        {
            if (!Available) return Status();
            if (!TryResolve(name, boardToken, out string normalized, out QuadPainterGPU board, out int index, out string error)) return error;
            TrySaveResolved(normalized, board, index, out string message);
            return message;
        }

        /// <summary>
        /// Writes "&lt;name&gt;.bschalk.tmp" first and swaps it in only after a complete, flushed
        /// write, so an exception mid-write leaves the earlier save in place. Layout is the magic
        /// string, Int32 width, Int32 height, then width × height Int32 color indexes with x outer
        /// and y inner; a 2×3 board is the header plus 6 values (24 bytes). The host executors also
        /// call this to take a backup before a destructive change, using names that already match
        /// SafeName.
        /// </summary>
        private static bool TrySaveResolved(string normalized, QuadPainterGPU board, int index, out string message)
        {
            try
            {
                // Validation throws before any file is created, so a malformed grid never produces
                // a partial file.
                ValidateGrid(board.PaintColors);
                Directory.CreateDirectory(SaveDirectory);
                string path = Path.Combine(SaveDirectory, normalized + ".bschalk");
                string temporaryPath = path + ".tmp";
                using (FileStream stream = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None))
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    writer.Write(Magic);
                    writer.Write(board.PaintColors.Length);
                    writer.Write(board.PaintColors[0].Ints.Count);
                    for (int x = 0; x < board.PaintColors.Length; x++)
                        for (int y = 0; y < board.PaintColors[x].Ints.Count; y++)
                            writer.Write(board.PaintColors[x].Ints[y]);
                    // Flush(true) asks the OS to write the data through to disk before the rename
                    // below.
                    stream.Flush(true);
                }
                // File.Replace moves the previous save to ".bak", overwriting any older backup,
                // and puts the new file in place. File.Move covers the first save, because
                // File.Replace needs an existing destination.
                if (File.Exists(path))
                {
                    string backupPath = path + ".bak";
                    File.Replace(temporaryPath, path, backupPath, true);
                }
                else
                {
                    File.Move(temporaryPath, path);
                }
                message = WithLoggedDetail(
                    $"Saved board {index} as '{normalized}' on this computer.",
                    ChalkboardModerationController.BuildTruth("save", index, DescribeBoardScene(board, index), normalized, "not-needed", "not-observed"));
                return true;
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogWarning("Chalkboard save failed safely: " + exception.GetType().Name + ": " + exception.Message);
                message = "The board couldn't be saved. Your older save is still there.";
                return false;
            }
        }

        /// <summary>
        /// Checks run in order: the name, an explicit board index with its fingerprint, a recent
        /// matching /chalk boards listing with no pending rollback, and finally whether this player
        /// may issue at all. On the host the load runs here; a Helper only publishes a request, and
        /// the host repeats every check before acting.
        /// </summary>
        internal static string Load(string name, string boardToken)
        {
            if (!Available) return Status();
            if (!TryNormalizeName(name, out string normalized, out string nameError)) return nameError;
            if (!TryResolveBoard(boardToken, out QuadPainterGPU board, out int index, out string fingerprint, out string boardError)) return boardError;
            DrawingManager manager = MonoSingleton<DrawingManager>.I;
            if (!ChalkboardCommandPolicy.TryAuthorizeDestructiveAction(
                index,
                manager?.QuadPainterGPUS?.Count ?? 0,
                _lastListedBoardSetSignature,
                _lastListedBoardSetUnixSeconds,
                BuildBoardSetSignature(manager),
                DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                _rollbackUnresolved || ChalkboardSnapshotTransportController.DestructiveActionsBlocked,
                out string freshnessError))
                return freshnessError;
            if (!SteamIdModerationController.CanLocalIssue(out bool hostAuthorized, out string authorizationError))
                return authorizationError;
            // When CanLocalIssue grants host authority, this game acts directly, but still passes
            // through ExecuteLoadAsHost's checks with the local Steam ID as issuer. If Steam isn't
            // initialized the issuer is an empty string, and the authorization check decides.
            if (hostAuthorized)
            {
                string localSteamId = SteamManager.Initialized ? ((ulong)SteamUser.GetSteamID()).ToString() : string.Empty;
                ExecuteLoadAsHost(normalized, index, fingerprint, localSteamId, out string loadMessage);
                return loadMessage;
            }

            // The Helper path needs the lobby from Plugin. A Nil ID means there is no lobby to
            // carry member data.
            if (!Plugin.TryGetRescueLobby(out CSteamID lobby) || lobby == CSteamID.Nil)
                return "Your request couldn't reach the host. No board changed.";
            try
            {
                // Takes 16 hex characters from a fresh GUID. The host records this nonce so the
                // same member-data payload is acted on only once.
                string nonce = Guid.NewGuid().ToString("N").Substring(0, 16);
                // The payload carries the board index, fingerprint, issue time and name. With
                // these the host can reject stale requests and boards that moved or changed since
                // the Helper picked them.
                string payload = ChalkboardModerationPolicy.BuildRestoreMemberData(
                    index,
                    fingerprint,
                    DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    nonce,
                    normalized);
                // Member data stays on the lobby until it is overwritten. The host reads it by
                // polling, and a later request from this player replaces this one.
                SteamMatchmaking.SetLobbyMemberData(lobby, ChalkboardModerationPolicy.MemberDataKey, payload);
                return WithLoggedDetail(
                    $"Request sent quietly to the host to load '{normalized}' onto board {index}; they'll double-check before changing the board.",
                    ChalkboardModerationController.BuildTruth("load-request", index, DescribeBoardScene(board, index), normalized, "pending-host", "not-observed"));
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogWarning("Helper chalkboard restore request failed safely: " + exception.GetType().Name + ": " + exception.Message);
                return "Your request couldn't be sent. No board changed.";
            }
        }

        /// <summary>
        /// Serves both the host's own /chalk load and Helper requests, so it re-checks everything
        /// itself. It checks the name pattern (the name may come from remote member data), lobby
        /// ownership and issuer authority. It checks that the board at the index still has the
        /// expected fingerprint, that this game is the server for the board, that no rollback is
        /// pending, and the 8-second cooldown. It returns Complete, Partial when some compatible
        /// players weren't reached, or Rejected.
        /// </summary>
        private static ChalkboardClearResult ExecuteLoadAsHost(string normalized, int index, string expectedFingerprint, string issuerSteamId, out string message)
        {
            message = "No chalkboard changed.";
            if (!SafeName.IsMatch(normalized ?? string.Empty)
                || !SteamIdModerationController.TryGetOwnedHostLobby(out CSteamID hostLobby, out _)
                || !SteamIdModerationController.IsAuthorizedCurrentIssuer(issuerSteamId))
            {
                message = "Only the host or an assigned Helper can load a board for everyone.";
                return ChalkboardClearResult.Rejected;
            }
            // The index is turned back into text because TryResolveBoard parses a token. This also
            // recomputes the fingerprint from the current scene.
            if (!TryResolveBoard(index.ToString(CultureInfo.InvariantCulture), out QuadPainterGPU board, out int resolvedIndex, out string currentFingerprint, out string resolutionError))
            {
                message = resolutionError;
                return ChalkboardClearResult.Rejected;
            }
            // A different fingerprint means the board's scene, hierarchy path or position differs
            // from what the requester saw, so the request names a different board.
            if (resolvedIndex != index || !string.Equals(currentFingerprint, expectedFingerprint, StringComparison.Ordinal))
            {
                message = "That board changed since it was picked. No board changed; run /chalk boards again.";
                return ChalkboardClearResult.Rejected;
            }
            if (!board.isServer)
            {
                message = "Only the lobby host's game can change shared boards. No board changed.";
                return ChalkboardClearResult.Rejected;
            }
            if (_rollbackUnresolved || ChalkboardSnapshotTransportController.DestructiveActionsBlocked)
            {
                message = "An earlier board undo didn't finish, so load and clear stay paused until the boards reload or the game restarts.";
                return ChalkboardClearResult.Rejected;
            }
            // While _lastSharedRestoreUtc is MinValue the difference is huge and this passes.
            // After any load, complete or partial, every board waits 8 seconds.
            if ((DateTime.UtcNow - _lastSharedRestoreUtc).TotalSeconds < 8)
            {
                message = "A board was just loaded. Wait a few seconds before loading another.";
                return ChalkboardClearResult.Rejected;
            }

            string path = Path.Combine(SaveDirectory, normalized + ".bschalk");
            if (!File.Exists(path))
            {
                message = "The host has no saved board called '" + normalized + "'. Use /chalk list on the host's game.";
                return ChalkboardClearResult.Rejected;
            }
            // The backup name is "preload-b<index>-" plus a 16-character UTC stamp. For board 1
            // that is 27 characters, inside SafeName's 40-character limit.
            string preserveSaveName = "preload-b" + index + "-" + DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ", CultureInfo.InvariantCulture);
            // Stays null until the board is about to be written, which lets the catch tell whether
            // the board was touched.
            int[][] previousGrid = null;
            try
            {
                // The file is read and fully checked against this board's dimensions before any
                // backup or change, so a bad file fails with the board untouched.
                int[][] requestedGrid = ReadGrid(path, board);
                if (!TrySaveResolved(preserveSaveName, board, index, out string backupMessage))
                {
                    message = "The backup before loading couldn't be saved, so the board was left as it was.";
                    return ChalkboardClearResult.Rejected;
                }
                // Copied only after the backup succeeds, just before the write, to serve as the
                // in-memory rollback source.
                previousGrid = CopyGrid(board.PaintColors);
                ChalkboardDeliveryResult delivery = ApplyGridAndSync(board, requestedGrid);
                // The cooldown starts even on partial delivery, so repeating the same load waits
                // the 8 seconds.
                _lastSharedRestoreUtc = DateTime.UtcNow;
                string truth = ChalkboardModerationController.BuildTruth("load", index, DescribeBoardScene(board, index), preserveSaveName, "ready", "not-observed");
                if (!delivery.IsComplete)
                {
                    message = WithLoggedDetail(
                        $"Loaded '{normalized}' onto board {index}, but some players may not see it yet. Wait a few seconds, then load it again to be sure.",
                        $"load partial: attempted {delivery.Attempted}, sent {delivery.Sent}, skipped {delivery.Skipped}; repeating after the cooldown is retry-safe. " + truth);
                    return ChalkboardClearResult.Partial;
                }
                message = WithLoggedDetail(
                    $"Loaded '{normalized}' onto board {index}. A backup of the old board was saved first.",
                    truth);
                return ChalkboardClearResult.Complete;
            }
            catch (Exception exception)
            {
                // A null previousGrid means the exception came before the board was written, so
                // the board is already as it was.
                bool visiblyRestored = previousGrid == null;
                if (previousGrid != null)
                {
                    try
                    {
                        ApplyGridAndSync(board, previousGrid);
                        visiblyRestored = true;
                    }
                    catch (Exception rollbackException)
                    {
                        // The repaint failed, so only the cell values are written back, with
                        // nothing re-sent. The flags then pause load and clear, because other
                        // players may see a different board from the host.
                        RestoreGridValues(board, previousGrid);
                        _rollbackUnresolved = true;
                        ChalkboardSnapshotTransportController.MarkRollbackUnresolved("restore " + rollbackException.GetType().Name);
                        Plugin.Log?.LogError("Chalkboard restore rollback repaint failed after restoring grid values: " + rollbackException.GetType().Name + ": " + rollbackException.Message);
                    }
                }
                Plugin.Log?.LogWarning("Chalkboard restore rejected safely: " + exception.GetType().Name + ": " + exception.Message);
                message = WithLoggedDetail(
                    visiblyRestored
                        ? "Loading the board didn't work, so it was put back. A backup is saved as '" + preserveSaveName + "'."
                        : "Loading the board didn't work and it couldn't be put back fully. Load and clear are paused; a backup is saved as '" + preserveSaveName + "'.",
                    "restore failed; rollback=" + (visiblyRestored ? "restored" : "unresolved-blocking") + ", recovery snapshot='" + preserveSaveName + "', vanillaObserver=not-observed.");
                return ChalkboardClearResult.Rejected;
            }
        }

        /// <summary>
        /// Lists this computer's saves only, sorted by name and cut to 30. Backups and temp files
        /// end in ".bak" or ".tmp" and don't match the pattern. It works even when the feature is
        /// off in config.
        /// </summary>
        internal static string List()
        {
            if (ChalkyInstalled) return Status();
            // A missing folder means nothing was ever saved here.
            if (!Directory.Exists(SaveDirectory)) return "Chalkboard saves: none yet.";
            string[] names = Directory.GetFiles(SaveDirectory, "*.bschalk").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n).Take(30).ToArray();
            return WithLoggedDetail(
                names.Length == 0 ? "Chalkboard saves: none yet." : "Chalkboard saves: " + string.Join(", ", names) + ".",
                "list: authority=local-only, snapshot=local-library, rollback=" + (_rollbackUnresolved ? "unresolved" : "ready") + ", vanillaObserver=not-applicable.");
        }

        /// <summary>
        /// Copies the save to "&lt;name&gt;.bschalk.bak", overwriting any older backup of that
        /// name, before deleting it. The last deleted version can be restored by hand, but List
        /// doesn't show it.
        /// </summary>
        internal static string Delete(string name)
        {
            if (ChalkyInstalled) return Status();
            if (!TryNormalizeName(name, out string normalized, out string error)) return error;
            string path = Path.Combine(SaveDirectory, normalized + ".bschalk");
            if (!File.Exists(path)) return "There's no saved board called '" + normalized + "'. Use /chalk list to see your saves.";
            try
            {
                string backupPath = path + ".bak";
                File.Copy(path, backupPath, true);
                File.Delete(path);
                return WithLoggedDetail(
                    "Deleted your save '" + normalized + "'. A backup copy was kept as '" + Path.GetFileName(backupPath) + "'.",
                    ChalkboardCommandPolicy.BuildActionTruth("delete", -1, "local-save-library", "local-only", 0, Path.GetFileName(backupPath), "reversible-from-backup", "not-applicable"));
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogWarning("Chalkboard local delete failed safely: " + exception.GetType().Name + ": " + exception.Message);
                return "That save couldn't be deleted. It should still be there.";
            }
        }

        /// <summary>
        /// Boards already re-reads the board set through RefreshBoardSetState, so refreshing the
        /// map is just a Boards call with a different prefix.
        /// </summary>
        internal static string RefreshMap()
        {
            return "Boards found again. " + Boards();
        }

        /// <summary>
        /// Read-only: resolves and fingerprints the board and logs the result, writing nothing.
        /// </summary>
        internal static string View(string boardToken)
        {
            if (!Available) return Status();
            if (!TryResolveBoard(boardToken, out QuadPainterGPU board, out int index, out string fingerprint, out string error)) return error;
            return WithLoggedDetail(
                "Board " + index + " found and ready. Nothing was changed.",
                "view fingerprint=" + fingerprint + ". " + ChalkboardModerationController.BuildTruth("view", index, DescribeBoardScene(board, index), "none", _rollbackUnresolved ? "unresolved" : "ready", "not-observed"));
        }

        /// <summary>
        /// Besides describing the boards, this records the board-set signature and time that
        /// TryAuthorizeDestructiveAction later compares against, so running it opens the window for
        /// load and clear. RefreshBoardSetState must run first, because a reset inside it would
        /// erase the values just recorded.
        /// </summary>
        internal static string Boards()
        {
            if (!Available) return Status();
            DrawingManager manager = MonoSingleton<DrawingManager>.I;
            if (manager == null || manager.QuadPainterGPUS == null || manager.QuadPainterGPUS.Count == 0)
                return "Chalkboards are not ready in this scene.";
            RefreshBoardSetState(manager);
            _lastListedBoardSetSignature = _boardSetSignature;
            _lastListedBoardSetUnixSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Falls back to -1, so no board is marked selected, when the reflected field is
            // missing or returns null.
            int selected = (int?)BoardIndexField?.GetValue(manager) ?? -1;
            PlayerController controller = NetworkSingleton<TextChannelManager>.I?.MainPlayerController;
            // Without a local player no distances are computed and no board is marked nearest.
            Vector3 player = controller != null ? controller.transform.position : Vector3.zero;
            bool hasPlayer = controller != null;
            // Build 24259292 exposes boards 0 (Stage), 1 and 2 (Classroom).
            int nearest = -1;
            float closest = float.MaxValue;
            if (hasPlayer)
            {
                // Only the first three boards are considered. Because the comparison is a strict
                // "<", a tie keeps the lower index.
                for (int i = 0; i < Math.Min(manager.QuadPainterGPUS.Count, 3); i++)
                {
                    QuadPainterGPU candidate = manager.QuadPainterGPUS[i];
                    if (candidate == null) continue;
                    float distance = Vector3.Distance(player, candidate.transform.position);
                    if (distance < closest) { closest = distance; nearest = i; }
                }
            }
            List<string> known = new List<string>();
            foreach (ChalkboardCatalogEntry entry in ChalkboardCatalogPolicy.Build24259292)
            {
                int i = entry.Index;
                // Catalog entries beyond the scene's board count are still listed, so the player
                // can see which known board is missing.
                if (i >= manager.QuadPainterGPUS.Count) { known.Add(i + " " + entry.Label + " unavailable in current scene"); continue; }
                QuadPainterGPU board = manager.QuadPainterGPUS[i];
                if (board == null) { known.Add(i + " " + entry.Label + " unavailable"); continue; }
                string path = BuildHierarchyPath(board.transform);
                string scene = board.gameObject.scene.name ?? string.Empty;
                Vector3 position = board.transform.position;
                // A board whose position doesn't classify to its catalog label is reported as not
                // where expected. TryResolveBoard and TryResolve refuse the same boards, so it
                // can't be saved, loaded or cleared.
                string map = string.Equals(ChalkboardModerationPolicy.ClassifyBuild24259292Location(i, position.x, position.y, position.z), entry.Label, StringComparison.Ordinal)
                    ? "mapped"
                    : "AMBIGUOUS-MAPPING";
                string markers = (i == selected ? " selected" : string.Empty) + (i == nearest ? " nearest" : string.Empty);
                string distanceText = hasPlayer ? ", " + Vector3.Distance(player, position).ToString("0.0", CultureInfo.InvariantCulture) + "m away" : string.Empty;
                // Long paths keep their tail: a 150-character path becomes the ellipsis plus its
                // last 95 characters, 96 in all.
                string compactPath = path.Length <= 96 ? path : "…" + path.Substring(path.Length - 95);
                Plugin.Log?.LogInfo($"[GalsaViaChalk] board {i} {entry.Label} scene={SafeDisplayName(scene)} state={map} at ({position.x:0.0},{position.y:0.0},{position.z:0.0}) — {compactPath}");
                known.Add($"{i} {entry.Label}{distanceText}" + (string.Equals(map, "mapped", StringComparison.Ordinal) ? string.Empty : " (not where expected; locked)") + (markers.Length > 0 ? " [" + markers.Trim() + "]" : string.Empty));
            }
            string extra = manager.QuadPainterGPUS.Count > 3 ? " Other boards in this scene are left alone." : "";
            Plugin.Log?.LogInfo($"[GalsaViaChalk] boards: compatibleRecipients=" + ChalkboardModerationController.CountCompatibleRecipients() + ", snapshot=required-before-destructive-action, rollback=" + (_rollbackUnresolved ? "unresolved" : "ready") + ", vanillaObserver=not-observed.");
            return "Chalkboards: " + string.Join("; ", known) + "." + extra + " Anyone can view, save, or delete their own saves. The host or a Helper can load or clear within the next " + ChalkboardCommandPolicy.FreshListSeconds + " seconds.";
        }

        /// <summary>
        /// Uses the same gate order as Load. On success the host clears directly, while a Helper
        /// sends a clear request through lobby member data for the host's poll.
        /// </summary>
        internal static string TryClear(string boardToken)
        {
            if (!Available) return Status();
            if (!TryResolveBoard(boardToken, out QuadPainterGPU board, out int index, out string fingerprint, out string error))
                return error;
            DrawingManager manager = MonoSingleton<DrawingManager>.I;
            string currentSignature = BuildBoardSetSignature(manager);
            if (!ChalkboardCommandPolicy.TryAuthorizeDestructiveAction(
                index,
                manager?.QuadPainterGPUS?.Count ?? 0,
                _lastListedBoardSetSignature,
                _lastListedBoardSetUnixSeconds,
                currentSignature,
                DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                _rollbackUnresolved || ChalkboardSnapshotTransportController.DestructiveActionsBlocked,
                out string freshnessError))
                return freshnessError;

            if (!SteamIdModerationController.CanLocalIssue(out bool hostAuthorized, out string authorizationError))
                return authorizationError;
            if (hostAuthorized)
            {
                string localSteamId = SteamManager.Initialized ? ((ulong)SteamUser.GetSteamID()).ToString() : string.Empty;
                ExecuteClearAsHost(index, fingerprint, localSteamId, out string clearMessage);
                return clearMessage;
            }

            if (!Plugin.TryGetRescueLobby(out CSteamID lobby) || lobby == CSteamID.Nil)
                return "Your request couldn't reach the host. No board changed.";
            try
            {
                string nonce = Guid.NewGuid().ToString("N").Substring(0, 16);
                string payload = ChalkboardModerationPolicy.BuildMemberData(index, fingerprint, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), nonce);
                SteamMatchmaking.SetLobbyMemberData(lobby, ChalkboardModerationPolicy.MemberDataKey, payload);
                return WithLoggedDetail("Request sent quietly to the host; they'll double-check before changing the board.", ChalkboardModerationController.BuildTruth("clear-request", index, DescribeBoardScene(board, index), "host-pre-action-required", "pending-host", "not-observed"));
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogWarning("Helper chalkboard clear request failed safely: " + exception.GetType().Name + ": " + exception.Message);
                return "Your request couldn't be sent. No board changed.";
            }
        }

        /// <summary>
        /// Host-side routine meant to be called repeatedly; each call does at most one pass every
        /// 500 ms. It reads every other member's chalkboard member-data key and hands each
        /// parseable request to ProcessHelperClearRequest, which decides whether to act.
        /// </summary>
        internal static void PollHostMemberDataRequests()
        {
            long nowUnixMilliseconds = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (nowUnixMilliseconds < _nextMemberDataPollUnixMilliseconds) return;
            // The next slot is set before the availability check, so disabled and non-host states
            // are also checked only every 500 ms.
            _nextMemberDataPollUnixMilliseconds = nowUnixMilliseconds + MemberDataPollIntervalMilliseconds;
            if (!Available || !SteamIdModerationController.TryGetOwnedHostLobby(out CSteamID lobby, out string localSteamId))
                return;
            string lobbyKey = ((ulong)lobby).ToString();
            // A different lobby ID means new members and boards, so nonces, cooldowns, the listing
            // window and the rollback flag all start over.
            if (!string.Equals(_memberDataLobbyKey, lobbyKey, StringComparison.Ordinal))
            {
                _memberDataLobbyKey = lobbyKey;
                ResetRelayAndCooldownState();
            }
            // Keeps the board-set reset in step even when no command has run since the scene
            // changed.
            RefreshBoardSetState(MonoSingleton<DrawingManager>.I);
            int count = SteamMatchmaking.GetNumLobbyMembers(lobby);
            for (int i = 0; i < count; i++)
            {
                CSteamID sender = SteamMatchmaking.GetLobbyMemberByIndex(lobby, i);
                string senderSteamId = ((ulong)sender).ToString();
                // The host's own requests run directly in Load and TryClear, so its own member
                // data is never processed here.
                if (string.Equals(senderSteamId, localSteamId, StringComparison.Ordinal)) continue;
                string data = SteamMatchmaking.GetLobbyMemberData(lobby, sender, ChalkboardModerationPolicy.MemberDataKey);
                if (!ChalkboardModerationPolicy.TryParseMemberData(data, out ChalkboardClearRequest request)) continue;
                ProcessHelperClearRequest(lobby, senderSteamId, request);
            }
        }

        /// <summary>
        /// Called after a ban. It only logs and shows local guidance, because the game gives no way
        /// to tell which player drew on which board.
        /// </summary>
        internal static void NotifyModerationBoardReview(string targetSteamId)
        {
            if (!Available) return;
            Plugin.Log?.LogInfo($"[GalsaViaChalk] board review after ban of Steam …{Suffix(targetSteamId)}: the game exposes no authoritative drawing-owner identity, so no board was guessed or auto-cleared.");
            Plugin.AddLocalNotification(
                "Chalkboards after that ban: the game doesn't say who drew what, so no board was cleared automatically. " +
                "If unkind drawings remain, run /chalk boards, then /chalk clear <number>. A backup is saved before every clear.");
        }

        internal static bool PrepareForFullSnapshot(QuadPainterGPU board)
        {
            return ChalkboardSnapshotTransportController.PrepareForFullSnapshot(board);
        }

        /// <summary>
        /// A request passes only if it is fresh, its sender's identity resolves exactly, the sender
        /// appears in the lobby exactly once, the sender is an authorized issuer, and its nonce is
        /// new. The nonce is recorded before the 2-second check, so a request dropped as too soon
        /// isn't reconsidered on later polls.
        /// </summary>
        private static void ProcessHelperClearRequest(CSteamID lobby, string senderSteamId, ChalkboardClearRequest request)
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            long unixNow = now.ToUnixTimeSeconds();
            if (!ChalkboardModerationPolicy.IsFresh(request.IssuedUnixSeconds, unixNow) ||
                !PlayerIdentityEvidenceController.TryResolveExact(senderSteamId, out _, out _) ||
                CountLobbyMembers(lobby, senderSteamId) != 1 ||
                !SteamIdModerationController.IsAuthorizedCurrentIssuer(senderSteamId) ||
                !RememberClearNonce(request.Nonce)) return;

            // For example, after a request is accepted at second 100, another fresh one at 101 is
            // dropped (elapsed 1), while one at 102 goes through.
            if (LastClearRequestByIssuer.TryGetValue(senderSteamId, out long lastIssuedUnixSeconds))
            {
                long elapsed = unixNow - lastIssuedUnixSeconds;
                if (elapsed < 2)
                {
                    return;
                }
            }
            // Recorded before the action runs, so rejected requests and unknown actions also count
            // toward the gap.
            LastClearRequestByIssuer[senderSteamId] = unixNow;

            ChalkboardClearResult result;
            string message;
            // Matches the action text ordinally. Anything other than "load" or "clear" is ignored
            // without a notification.
            if (string.Equals(request.Action, "load", StringComparison.Ordinal))
            {
                result = ExecuteLoadAsHost(request.SnapshotName, request.BoardIndex, request.BoardFingerprint, senderSteamId, out message);
            }
            else if (string.Equals(request.Action, "clear", StringComparison.Ordinal))
            {
                result = ExecuteClearAsHost(request.BoardIndex, request.BoardFingerprint, senderSteamId, out message);
            }
            else
            {
                return;
            }

            Plugin.Log?.LogInfo("Host non-chat chalkboard " + request.Action + " request from Steam …" + Suffix(senderSteamId) + ": " + message);
            // The host gets a local notification for every request that reached an executor,
            // including rejected ones.
            Plugin.AddLocalNotification((result == ChalkboardClearResult.Complete
                ? "Helper board request done: "
                : result == ChalkboardClearResult.Partial
                    ? "Helper board request partly done: "
                    : "Helper board request not carried out: ") + message);
        }

        /// <summary>
        /// The clear counterpart of ExecuteLoadAsHost, with the same authority, fingerprint, server
        /// and rollback checks plus a 5-second cooldown per board. It saves a "modclear" backup
        /// before blanking the board.
        /// </summary>
        private static ChalkboardClearResult ExecuteClearAsHost(int index, string expectedFingerprint, string issuerSteamId, out string message)
        {
            message = "No chalkboard changed.";
            if (!SteamIdModerationController.TryGetOwnedHostLobby(out CSteamID hostLobby, out _) ||
                !SteamIdModerationController.IsAuthorizedCurrentIssuer(issuerSteamId))
            {
                message = "Only the host or an assigned Helper can clear a board for everyone.";
                return ChalkboardClearResult.Rejected;
            }

            if (!TryResolveBoard(index.ToString(CultureInfo.InvariantCulture), out QuadPainterGPU board, out int resolvedIndex, out string currentFingerprint, out string resolutionError))
            {
                message = resolutionError;
                return ChalkboardClearResult.Rejected;
            }
            if (resolvedIndex != index || !string.Equals(currentFingerprint, expectedFingerprint, StringComparison.Ordinal))
            {
                message = "That board changed since it was picked. No board changed; run /chalk boards again.";
                return ChalkboardClearResult.Rejected;
            }
            if (!board.isServer)
            {
                message = "Only the lobby host's game can change shared boards. No board changed.";
                return ChalkboardClearResult.Rejected;
            }
            if (_rollbackUnresolved || ChalkboardSnapshotTransportController.DestructiveActionsBlocked)
            {
                message = "An earlier board undo didn't finish, so load and clear stay paused until the boards reload or the game restarts.";
                return ChalkboardClearResult.Rejected;
            }
            // Keyed by lobby and fingerprint, so the cooldown follows the physical board rather
            // than only its index.
            string clearKey = ((ulong)hostLobby) + "|" + currentFingerprint;
            if (LastClearByBoard.TryGetValue(clearKey, out DateTime lastClear) && (DateTime.UtcNow - lastClear).TotalSeconds < ClearCooldownSeconds)
            {
                message = "That board was just cleared. Wait a few seconds, then run /chalk boards again.";
                return ChalkboardClearResult.Rejected;
            }

            // "modclear-b2-" plus the 16-character stamp is 28 characters, inside SafeName's
            // limit.
            string preserveSaveName = "modclear-b" + index + "-" + DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ", CultureInfo.InvariantCulture);
            if (!TrySaveResolved(preserveSaveName, board, index, out string backupMessage))
            {
                message = "The backup before clearing couldn't be saved, so the board was left as it was.";
                return ChalkboardClearResult.Rejected;
            }

            // Taken after the backup and outside the try, so if copying throws the board hasn't
            // been touched yet.
            int[][] previousGrid = CopyGrid(board.PaintColors);
            try
            {
                // New int arrays are zero-filled, so every cell becomes color index 0 at the
                // board's current size.
                int[][] blankGrid = CreateBlankGrid(board.PaintColors);
                ChalkboardDeliveryResult delivery = ApplyGridAndSync(board, blankGrid);
                // Recorded on partial delivery too. The host's board is already blank, so
                // repeating after the cooldown only resends the blank board.
                LastClearByBoard[clearKey] = DateTime.UtcNow;
                string truth = ChalkboardModerationController.BuildTruth("clear", index, DescribeBoardScene(board, index), preserveSaveName, "ready", "not-observed");
                if (!delivery.IsComplete)
                {
                    message = WithLoggedDetail(
                        $"Cleared board {index} (backup saved as '{preserveSaveName}'), but some players may still see the old drawing. " +
                        $"After {ClearCooldownSeconds} seconds, /chalk clear {index} is safe to run again.",
                        $"clear partial: attempted {delivery.Attempted}, sent {delivery.Sent}, skipped {delivery.Skipped}; retry-safe because the authoritative board is already blank. " + truth);
                    return ChalkboardClearResult.Partial;
                }
                message = WithLoggedDetail(
                    $"Cleared board {index}. A backup was saved first as '{preserveSaveName}'.",
                    $"clear complete: attempted {delivery.Attempted}, sent {delivery.Sent}, skipped {delivery.Skipped}. " + truth);
                return ChalkboardClearResult.Complete;
            }
            catch (Exception exception)
            {
                // Starts false because the exception may come after cells were written. Only a
                // successful re-apply of previousGrid counts as restored.
                bool visiblyRestored = false;
                try
                {
                    ApplyGridAndSync(board, previousGrid);
                    visiblyRestored = true;
                }
                catch (Exception rollbackException)
                {
                    RestoreGridValues(board, previousGrid);
                    _rollbackUnresolved = true;
                    ChalkboardSnapshotTransportController.MarkRollbackUnresolved("clear " + rollbackException.GetType().Name);
                    Plugin.Log?.LogError("Chalkboard clear rollback repaint failed: " + rollbackException.GetType().Name + ": " + rollbackException.Message);
                }
                Plugin.Log?.LogWarning("Chalkboard clear failed safely: " + exception.GetType().Name + ": " + exception.Message);
                message = WithLoggedDetail(
                    visiblyRestored
                        ? "Clearing the board didn't work, so it was put back. A backup is saved as '" + preserveSaveName + "'."
                        : "Clearing the board didn't work and it couldn't be put back fully. Load and clear are paused; a backup is saved as '" + preserveSaveName + "'.",
                    "clear failed; rollback=" + (visiblyRestored ? "restored" : "unresolved-blocking") + ", recovery snapshot='" + preserveSaveName + "', vanillaObserver=not-observed.");
                return ChalkboardClearResult.Rejected;
            }
        }

        /// <summary>
        /// Writes the grid into the board's cell lists and resets the render state through the
        /// snapshot transport. It then calls GetQuadImage_Original_1 with default player and RPC
        /// info, and sends GetQuadImage to each verified remote player whose roster slot still maps
        /// to the same network ID. Rows are checked one at a time, so a mismatch can throw after
        /// earlier rows were written, which is why callers keep previousGrid. Counts cover only
        /// compatible recipients: three compatible remote players, one with an out-of-range roster
        /// index, give attempted 3, sent 2, skipped 1.
        /// </summary>
        private static ChalkboardDeliveryResult ApplyGridAndSync(QuadPainterGPU board, int[][] grid)
        {
            if (board == null || board.PaintColors == null || grid == null || grid.Length != board.PaintColors.Length)
                throw new InvalidDataException("board grid dimensions changed");
            for (int x = 0; x < grid.Length; x++)
            {
                if (board.PaintColors[x].Ints == null || grid[x] == null || grid[x].Length != board.PaintColors[x].Ints.Count)
                    throw new InvalidDataException("board grid dimensions changed");
                for (int y = 0; y < grid[x].Length; y++)
                    board.PaintColors[x].Ints[y] = grid[x][y];
            }
            // If the pending-pixel queue and render texture can't be reset, this exception sends
            // the caller into its rollback.
            if (!ChalkboardSnapshotTransportController.PrepareForFullSnapshot(board))
            {
                throw new InvalidOperationException("full-board render replacement could not clear the pending-pixel queue and render texture");
            }
            board.GetQuadImage_Original_1(default(PlayerID), board.PaintColors, default(RPCInfo));
            // A null roster is treated as empty, so only the local call runs and all counts stay
            // 0.
            IReadOnlyList<PlayerIdentityEvidence> roster = PlayerIdentityEvidenceController.GetVerifiedRoster() ?? Array.Empty<PlayerIdentityEvidence>();
            PlayerPanelController panel = NetworkSingleton<PlayerPanelController>.I;
            string localId = PurrNetPlayerIdPolicy.Format((ulong)board.localPlayerForced.id);
            int sent = 0;
            int compatibleEligible = 0;
            int skipped = 0;
            foreach (PlayerIdentityEvidence evidence in roster)
            {
                // The local player is excluded both by its IsLocal flag and by matching the
                // board's forced local player ID.
                if (evidence == null || evidence.IsLocal || string.Equals(evidence.NetworkPlayerId, localId, StringComparison.Ordinal)) continue;
                bool compatibleRecipient = ChalkboardModerationController.IsCompatibleRecipient(evidence);
                if (compatibleRecipient) compatibleEligible++;
                int rosterIndex = evidence.RosterIndex;
                if (panel?.PlayerIDs == null || rosterIndex < 0 || rosterIndex >= panel.PlayerIDs.Count)
                {
                    if (compatibleRecipient) skipped++;
                    continue;
                }
                PlayerID recipient = panel.PlayerIDs[rosterIndex];
                // The panel's player at that roster slot must carry the same formatted network ID
                // as the verified evidence. Otherwise a reordered panel would send to the wrong
                // player.
                if (!string.Equals(PurrNetPlayerIdPolicy.Format((ulong)recipient.id), evidence.NetworkPlayerId, StringComparison.Ordinal) || recipient == board.localPlayerForced)
                {
                    if (compatibleRecipient) skipped++;
                    continue;
                }
                // Players who aren't compatible still receive the send but aren't counted. A
                // failed send is logged and counted as skipped without stopping the loop.
                try { board.GetQuadImage(recipient, board.PaintColors, default); if (compatibleRecipient) sent++; }
                catch (Exception exception)
                {
                    if (compatibleRecipient) skipped++;
                    Plugin.Log?.LogWarning("Chalkboard verified-recipient snapshot delivery skipped safely for roster " + rosterIndex + ": " + exception.GetType().Name + ": " + exception.Message);
                }
            }
            return new ChalkboardDeliveryResult(compatibleEligible, sent, skipped);
        }

        /// <summary>
        /// Validates first, so a ragged or out-of-range grid throws instead of being copied. Each
        /// row becomes a new array, so later writes to the board don't change the rollback source.
        /// </summary>
        private static int[][] CopyGrid(IntList[] grid)
        {
            ValidateGrid(grid);
            int[][] copy = new int[grid.Length][];
            for (int x = 0; x < grid.Length; x++) copy[x] = grid[x].Ints.ToArray();
            return copy;
        }

        /// <summary>
        /// Validates first, so a blank grid is never built for a board the writer would reject.
        /// </summary>
        private static int[][] CreateBlankGrid(IntList[] grid)
        {
            ValidateGrid(grid);
            int[][] copy = new int[grid.Length][];
            for (int x = 0; x < grid.Length; x++) copy[x] = new int[grid[x].Ints.Count];
            return copy;
        }

        /// <summary>
        /// Restores values only, with no repaint or send. Mismatched rows are skipped rather than
        /// throwing, because this runs inside a catch.
        /// </summary>
        private static void RestoreGridValues(QuadPainterGPU board, int[][] grid)
        {
            if (board?.PaintColors == null || grid == null || grid.Length != board.PaintColors.Length) return;
            for (int x = 0; x < grid.Length; x++)
            {
                if (grid[x] == null || board.PaintColors[x].Ints == null || grid[x].Length != board.PaintColors[x].Ints.Count) continue;
                for (int y = 0; y < grid[x].Length; y++) board.PaintColors[x].Ints[y] = grid[x][y];
            }
        }

        /// <summary>
        /// Requires an explicit index, parsed by the policy against the current board count, plus a
        /// board present at it, a catalog entry and a position that classifies to the catalog
        /// label. The fingerprint combines scene name, hierarchy path and position, and it is what
        /// requests and host checks compare.
        /// </summary>
        private static bool TryResolveBoard(string boardToken, out QuadPainterGPU board, out int index, out string fingerprint, out string error)
        {
            board = null;
            index = -1;
            fingerprint = string.Empty;
            DrawingManager manager = MonoSingleton<DrawingManager>.I;
            // Runs before parsing, so a changed board set resets cooldowns and the listing window
            // before any check reads them.
            RefreshBoardSetState(manager);
            if (!ChalkboardModerationPolicy.TryParseExplicitBoardIndex(boardToken, manager?.QuadPainterGPUS?.Count ?? 0, out index, out error))
                return false;
            board = manager.QuadPainterGPUS[index];
            if (board == null) { error = "Board " + index + " is unavailable. Run /chalk boards again."; return false; }
            if (!ChalkboardCatalogPolicy.TryGet(index, out ChalkboardCatalogEntry catalogEntry))
            {
                error = "Board " + index + " isn't one GalsaVia can save or clear. Use boards 0, 1, or 2.";
                return false;
            }
            string scene = board.gameObject.scene.name ?? string.Empty;
            string path = BuildHierarchyPath(board.transform);
            Vector3 position = board.transform.position;
            if (!string.Equals(ChalkboardModerationPolicy.ClassifyBuild24259292Location(index, position.x, position.y, position.z), catalogEntry.Label, StringComparison.Ordinal))
            {
                error = "Board " + index + " isn't where GalsaVia expects it, so nothing was done. Run /chalk boards again.";
                return false;
            }
            fingerprint = ChalkboardModerationPolicy.BuildBoardFingerprint(scene, path, position.x, position.y, position.z);
            return true;
        }

        /// <summary>
        /// Calls with an unchanged signature leave all state alone. Only a difference triggers the
        /// reset.
        /// </summary>
        private static void RefreshBoardSetState(DrawingManager manager)
        {
            string signature = BuildBoardSetSignature(manager);
            if (string.Equals(_boardSetSignature, signature, StringComparison.Ordinal)) return;
            _boardSetSignature = signature;
            ResetRelayAndCooldownState();
        }

        /// <summary>
        /// Builds one entry per board, "index:fingerprint" or "index:unavailable", joined with "|",
        /// e.g. "0:&lt;fp&gt;|1:unavailable|2:&lt;fp&gt;". Every board is included, not only the
        /// three catalog boards, so any change to the scene's list counts. A missing manager or an
        /// empty list gives "&lt;no-boards&gt;".
        /// </summary>
        private static string BuildBoardSetSignature(DrawingManager manager)
        {
            if (manager?.QuadPainterGPUS == null || manager.QuadPainterGPUS.Count == 0) return "<no-boards>";
            var parts = new List<string>(manager.QuadPainterGPUS.Count);
            for (int index = 0; index < manager.QuadPainterGPUS.Count; index++)
            {
                QuadPainterGPU candidate = manager.QuadPainterGPUS[index];
                if (candidate == null) { parts.Add(index.ToString(CultureInfo.InvariantCulture) + ":unavailable"); continue; }
                Vector3 position = candidate.transform.position;
                parts.Add(index.ToString(CultureInfo.InvariantCulture) + ":" + ChalkboardModerationPolicy.BuildBoardFingerprint(
                    candidate.gameObject.scene.name ?? string.Empty,
                    BuildHierarchyPath(candidate.transform),
                    position.x,
                    position.y,
                    position.z));
            }
            return string.Join("|", parts);
        }

        /// <summary>
        /// Clearing _rollbackUnresolved here is what lets load and clear resume after the boards
        /// reload. The transport controller is reset too, since it keeps its own block.
        /// </summary>
        private static void ResetRelayAndCooldownState()
        {
            SeenClearNonces.Clear();
            ClearNonceOrder.Clear();
            LastClearRequestByIssuer.Clear();
            LastClearByBoard.Clear();
            _lastSharedRestoreUtc = DateTime.MinValue;
            _lastListedBoardSetSignature = string.Empty;
            _lastListedBoardSetUnixSeconds = 0;
            _rollbackUnresolved = false;
            ChalkboardSnapshotTransportController.ResetForBoardSetChange();
        }

        /// <summary>
        /// Walks from the board up to the root and reverses the order with a stack, giving e.g.
        /// "Root[0]/Room[2]/Board[1]". The sibling indexes tell apart objects that share a name.
        /// </summary>
        private static string BuildHierarchyPath(Transform transform)
        {
            Stack<string> segments = new Stack<string>();
            for (Transform cursor = transform; cursor != null; cursor = cursor.parent)
            {
                segments.Push(SafeDisplayName(cursor.name) + "[" + cursor.GetSiblingIndex().ToString(CultureInfo.InvariantCulture) + "]");
            }
            return string.Join("/", segments.ToArray());
        }

        /// <summary>
        /// Line breaks become spaces and "|" becomes "/", so names can't split log lines or the
        /// "|"-separated signatures. Null or blank names become "Board".
        /// </summary>
        private static string SafeDisplayName(string value)
        {
            string cleaned = (value ?? "Board").Replace("\r", " ").Replace("\n", " ").Replace("|", "/").Trim();
            return cleaned.Length == 0 ? "Board" : cleaned;
        }

        /// <summary>
        /// Counts how many lobby slots carry this Steam ID; the caller requires exactly one.
        /// </summary>
        private static int CountLobbyMembers(CSteamID lobby, string steamId)
        {
            int count = 0;
            int members = SteamMatchmaking.GetNumLobbyMembers(lobby);
            for (int i = 0; i < members; i++)
            {
                CSteamID member = SteamMatchmaking.GetLobbyMemberByIndex(lobby, i);
                if (string.Equals(((ulong)member).ToString(), steamId, StringComparison.Ordinal)) count++;
            }
            return count;
        }

        /// <summary>
        /// Returns false for a nonce already held. When a 129th nonce is stored the oldest is
        /// dropped, so the set never holds more than 128.
        /// </summary>
        private static bool RememberClearNonce(string nonce)
        {
            if (!SeenClearNonces.Add(nonce)) return false;
            ClearNonceOrder.Enqueue(nonce);
            while (ClearNonceOrder.Count > 128) SeenClearNonces.Remove(ClearNonceOrder.Dequeue());
            return true;
        }

        /// <summary>
        /// Keeps the last six characters for logs. IDs of six characters or fewer are shown whole,
        /// and null becomes "unknown".
        /// </summary>
        private static string Suffix(string steamId) => steamId?.Length > 6 ? steamId.Substring(steamId.Length - 6) : (steamId ?? "unknown");

        /// <summary>
        /// Reads the format written by TrySaveResolved. The file is accepted only if its dimensions
        /// equal this board's current ones and lie between 1 and MaxDimension, every value is 0 to
        /// MaxColorIndex, and nothing follows the last value. A short file makes the reader throw
        /// EndOfStreamException, which callers catch like the other errors.
        /// </summary>
        private static int[][] ReadGrid(string path, QuadPainterGPU board)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                if (reader.ReadString() != Magic) throw new InvalidDataException("unsupported save version");
                int x = reader.ReadInt32();
                int y = reader.ReadInt32();
                if (x != board.PaintColors.Length || x < 1 || x > MaxDimension || y != board.PaintColors[0].Ints.Count || y < 1 || y > MaxDimension)
                    throw new InvalidDataException("board dimensions do not match this board");
                int[][] grid = new int[x][];
                for (int ix = 0; ix < x; ix++)
                {
                    grid[ix] = new int[y];
                    for (int iy = 0; iy < y; iy++)
                    {
                        int value = reader.ReadInt32();
                        if (value < 0 || value > MaxColorIndex) throw new InvalidDataException("invalid chalk color index");
                        grid[ix][iy] = value;
                    }
                }
                if (stream.Position != stream.Length) throw new InvalidDataException("unexpected trailing board data");
                return grid;
            }
        }

        /// <summary>
        /// Trims surrounding whitespace before matching, so " stage " is saved as "stage". Null is
        /// treated as empty and rejected.
        /// </summary>
        private static bool TryNormalizeName(string name, out string normalized, out string error)
        {
            normalized = (name ?? string.Empty).Trim();
            error = string.Empty;
            if (SafeName.IsMatch(normalized)) return true;
            error = "Chalkboard name must be 1-40 letters, numbers, underscores, or hyphens.";
            return false;
        }

        /// <summary>
        /// Yields "label@scene" for log detail, using "unmapped" for indexes outside the catalog
        /// and "unavailable" for a missing board.
        /// </summary>
        private static string DescribeBoardScene(QuadPainterGPU board, int index)
        {
            string label = ChalkboardCatalogPolicy.TryGet(index, out ChalkboardCatalogEntry catalogEntry)
                ? catalogEntry.Label
                : "unmapped";
            string scene = board?.gameObject.scene.name ?? "unavailable";
            return $"{label}@{SafeDisplayName(scene)}";
        }

        /// <summary>
        /// Save's resolver. Unlike TryResolveBoard it accepts an empty or non-numeric token and
        /// then uses the board selected in the game, and it returns no fingerprint. The same
        /// catalog and position checks apply.
        /// </summary>
        private static bool TryResolve(string name, string boardToken, out string normalized, out QuadPainterGPU board, out int index, out string error)
        {
            normalized = string.Empty;
            board = null;
            index = -1;
            error = string.Empty;
            if (!TryNormalizeName(name, out normalized, out error)) return false;
            DrawingManager manager = MonoSingleton<DrawingManager>.I;
            if (manager == null || manager.QuadPainterGPUS == null)
            {
                error = "Chalkboards are not ready in this scene.";
                return false;
            }
            RefreshBoardSetState(manager);
            index = !string.IsNullOrWhiteSpace(boardToken) && int.TryParse(boardToken, out int requestedIndex)
                ? requestedIndex
                : (int?)BoardIndexField?.GetValue(manager) ?? -1;
            // With 3 boards the message offers 0 to 2; with none, Math.Max makes it read 0 to 0.
            if (index < 0 || index >= manager.QuadPainterGPUS.Count)
            {
                error = $"Choose a board first or provide an index from 0 to {Math.Max(0, manager.QuadPainterGPUS.Count - 1)}.";
                return false;
            }
            board = manager.QuadPainterGPUS[index];
            if (board == null || !ChalkboardCatalogPolicy.TryGet(index, out _)) { error = "That board isn't one GalsaVia can save. Use boards 0, 1, or 2."; return false; }
            Vector3 position = board.transform.position;
            if (!string.Equals(ChalkboardModerationPolicy.ClassifyBuild24259292Location(index, position.x, position.y, position.z), ChalkboardCatalogPolicy.TryGet(index, out ChalkboardCatalogEntry catalogEntry) ? catalogEntry.Label : "unmapped", StringComparison.Ordinal))
            {
                error = "That board isn't where GalsaVia expects it. Run /chalk boards and pick 0, 1, or 2.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Width and height must be 1 to MaxDimension, every row as long as the first, and every
        /// value 0 to MaxColorIndex. A 512×512 board passes, while a 513-wide one or a row shorter
        /// than the first throws.
        /// </summary>
        private static void ValidateGrid(IntList[] grid)
        {
            if (grid == null || grid.Length < 1 || grid.Length > MaxDimension || grid[0].Ints == null || grid[0].Ints.Count < 1 || grid[0].Ints.Count > MaxDimension)
                throw new InvalidDataException("unsupported board dimensions");
            int length = grid[0].Ints.Count;
            foreach (IntList row in grid) if (row.Ints == null || row.Ints.Count != length || row.Ints.Any(value => value < 0 || value > MaxColorIndex)) throw new InvalidDataException("invalid board grid");
        }
    }
}
