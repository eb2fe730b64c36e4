/*
 * Tests for the maintenance features: cleanup sweeps, the stats bar, the voice position guard, the
 * roster and network stability guards, config migration, local audit exports, chalkboard save and
 * restore, and moving old files into the suite folder. The scene tests go through Run, which
 * points EngineHost.Output at a fresh StringWriter and lets an optional prepare step lay out files
 * in a new temporary game folder. Run then starts a GameScene there, and afterwards always quits,
 * restores console output and deletes the folder. Assertions read the captured log, the chat rows,
 * the last GUI pass and the config file on disk. The last tests call the static policy classes
 * directly with chosen numbers.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using GalsaVia.QoLTweaks.Core;
using GalsaVia.QoLTweaks.Example;
using PurrNet;
using UnityEngine;
using Xunit;

namespace GalsaVia.QoLTweaks.Tests.Jobs
{
    public class MaintenanceJobTests
    {
        /// <summary>
        /// The config file is named after the plugin GUID. Config reads it and WriteConfig writes
        /// it, so a config seeded by a prepare step is the same file the scene loads at start.
        /// </summary>
        private const string ConfigName = Plugin.PluginGuid + ".cfg";

        /// <summary>Starts the scene in a fresh game folder (prepare may lay out files first), runs the body, then quits and cleans up.</summary>
        private static void Run(Action<GameScene, string, StringWriter> body, Action<string> prepare = null)
        {
            // A GUID in "N" format gives each run its own hex-only folder name, so leftovers from
            // one test cannot leak into another.
            string gameFolder = Path.Combine(Path.GetTempPath(), "qol-maintenance-" + Guid.NewGuid().ToString("N"));
            var log = new StringWriter();
            // Output is redirected before prepare and Start, so messages logged during startup,
            // such as the migration notice, end up in the log that the body checks.
            EngineHost.Output = log;
            // Prepare runs before the scene starts because startup reads the folder. The folder
            // does not exist yet at this point, so prepare must create whatever it writes;
            // WriteConfig does this.
            prepare?.Invoke(gameFolder);
            GameScene scene = GameScene.Start(new GameSceneOptions { GameFolder = gameFolder });
            // Everything after Start sits in try/finally, so a failed assertion still shuts the
            // scene down, restores output and removes the folder.
            try
            {
                body(scene, gameFolder, log);
            }
            finally
            {
                // In OldFilesMoveIntoTheSuiteFolderAndTheCrashedRunIsNoted the body already sends
                // :quit, so the scene receives it twice in that test.
                scene.Execute(":quit");
                // Output goes back to the console so later output no longer lands in this test's
                // writer.
                EngineHost.Output = Console.Out;
                // The recursive delete removes everything the scene and prepare wrote, including
                // config, logs and archives.
                Directory.Delete(gameFolder, true);
            }
        }

        /// <summary>
        /// Returns the raw text of the plugin config so assertions can search for "Key = value"
        /// lines exactly as written on disk.
        /// </summary>
        private static string Config(string gameFolder) => File.ReadAllText(Path.Combine(gameFolder, "BepInEx", "config", ConfigName));

        /// <summary>
        /// Joins the text of every "box" record from the last GUI pass with newlines; these tests
        /// treat box records as the on-screen notices.
        /// </summary>
        private static string Toasts() => string.Join("\n", EngineHost.LastGuiPass.Where(r => r.Kind == "box").Select(r => r.Text));

        [Fact]
        public void CleanupRunsFromHotkeyAndCommandAndTheAutomaticLoopWaitsOutTheAutosave()
        {
            Run((scene, folder, log) =>
            {
                // The game's sweep timer is set to 123. Reading a value between 0 and 1 afterwards
                // then shows the game's own sweep routine reset it as part of the hotkey cleanup.
                MonoSingleton<MainSceneManager>.I._sweepTimer = 123f;
                scene.Execute(":key F8");
                // The pattern needs the first sweep sequence number, the hotkey trigger and a
                // memory figure after completion, all on one log entry.
                Assert.Matches(@"\[GalsaViaSweep\].*phase=complete; seq=1; trigger=manual hotkey;.*managedAfterMiB=\d", log.ToString());
                Assert.InRange(MonoSingleton<MainSceneManager>.I._sweepTimer, 0f, 1f); // the game's own sweep routine ran
                Assert.Contains(scene.ChatRows(), row => row.EndsWith("GalsaVia cleanup is done."));

                // Turning automatic cleanup off still leaves the manual command working, and the
                // sequence number carries on to 2.
                scene.Execute("/assetsweep off");
                scene.Execute("/assetsweep");
                Assert.Contains("seq=2; trigger=manual command", log.ToString());
                scene.Execute("/assetsweep status");
                Assert.EndsWith("Automatic Cleanup: off.", scene.ChatRows().Last());

                // 15 minutes is 900 s. The 880 s wait stays short of that, so no timer sweep
                // appears yet. The next 60 s wait crosses 900, so the sweep falls due in that
                // span.
                Plugin.SweepIntervalMinutes.Value = 15;
                scene.Execute("/assetsweep on");
                scene.Execute(":wait 880");
                Assert.DoesNotContain("trigger=automatic timer", log.ToString());
                scene.Execute(":wait 60");
                string text = log.ToString();
                // Searching for the deferral line, and then for completion only in the text after
                // it, proves the automatic sweep was first held back for the autosave and only
                // completed later.
                int deferred = text.IndexOf("automatic sweep deferred: the game autosaves", StringComparison.Ordinal);
                Assert.True(deferred > 0);
                Assert.Contains("phase=complete; seq=3; trigger=automatic timer", text.Substring(deferred));
                // Matches the 20 s hold-back after a save that AutosaveBoundaryPolicy applies in
                // AutomaticCleanupSchedulingRules.
                Assert.True(MonoSingleton<DataManager>.I.saveTimer >= 20f);
            });
        }

        [Fact]
        public void CleanupRestsWhileAnotherCleanupModIsLoaded()
        {
            Run((scene, folder, log) =>
            {
                // Another mod finishes loading after GalsaVia; the delayed recheck picks it up.
                Chainloader.PluginInfos["com.othermodder.assetsweeper"] = new PluginInfo();
                // Four seconds gives the delayed recheck time to see the plugin that was
                // registered after startup.
                scene.Execute(":wait 4");
                scene.Execute(":key F8");
                scene.Execute("/assetsweep");
                // Both the F8 hotkey and the /assetsweep command must be refused with the paused
                // notice, in chat and as a toast, and neither may log a sweep start.
                Assert.Contains(scene.ChatRows(), row => row.EndsWith(Plugin.ManualSweepPausedNotice));
                Assert.Contains(Plugin.ManualSweepPausedNotice, Toasts());
                Assert.DoesNotContain("phase=start", log.ToString());
                Assert.Contains("Another cleanup mod is loaded (com.othermodder.assetsweeper)", log.ToString());
            });

            // Two sweep-like plugin GUIDs with flags (true, false, true) block both automatic and
            // manual cleanup and give one reason each, so Reasons holds 2.
            PluginCompatibilityResult both = PluginCompatibility.Evaluate(new[] { "com.galsavia.sweeptools", "a.b.Andrew_Sweep" }, true, false, true);
            Assert.False(both.AutoSweepAllowed);
            Assert.False(both.ManualSweepAllowed);
            Assert.Equal(2, both.Reasons.Count);
            // With the second flag true, a foreign sweep plugin still blocks the automatic loop
            // but leaves manual cleanup allowed.
            PluginCompatibilityResult manualKept = PluginCompatibility.Evaluate(new[] { "a.b.sweep" }, true, true, true);
            Assert.False(manualKept.AutoSweepAllowed);
            Assert.True(manualKept.ManualSweepAllowed);
            // A GUID under the com.galsavia prefix does not block manual cleanup even with the
            // second flag false.
            Assert.True(PluginCompatibility.Evaluate(new[] { "com.galsavia.sweep" }, true, false, true).ManualSweepAllowed);
        }

        [Fact]
        public void StatsBarShowsLiveFiguresAndItsButtonsDragAndCloseWork()
        {
            Run((scene, folder, log) =>
            {
                // A round trip of 0.12 s shows as "PING 120 ms". FPS 30 matches the scene's 30
                // frames a second noted in the voice test.
                NetworkStandIn.RoundTripSeconds = 0.12f;
                scene.Execute(":wait 1");
                Assert.Contains(EngineHost.LastGuiPass, r => Regex.IsMatch(r.Text, @"^FPS 30  PING 120 ms  RAM \d+ MB$"));

                scene.Execute(":click QoL Menu");
                Assert.Contains(EngineHost.LastGuiPass, r => r.Text.Contains("GalsaVia QoL Menu"));
                scene.Execute(":click RELAX");
                Assert.Contains("Relax mode: your time now counts as Relax.", Toasts());
                Assert.True(WorkRelaxRuntimeController.TryGetCurrentMode(out WorkRelaxMode mode) && mode == WorkRelaxMode.Relax);

                // Grab the figures and drag the bar 200 px right and 100 px down.
                WorkRelaxOverlayLayout layout = WorkRelaxOverlayLayoutPolicy.ResolveForViewport(Plugin.PerformanceOverlayWidth.Value, Screen.width, 28f);
                float x = Plugin.PerformanceOverlayOffsetX.Value + layout.Metrics.X + 5f;
                float y = Plugin.PerformanceOverlayOffsetY.Value + layout.Metrics.Y + 5f;
                // GUI y grows downward while mouse y grows upward, so the mouse is placed at
                // Screen.height - y. Moving "100 px down" therefore subtracts 100 from the mouse
                // y.
                EngineHost.MousePosition = new Vector3(x, Screen.height - y, 0f);
                scene.Execute(":hold Mouse0");
                EngineHost.MousePosition = new Vector3(x + 200f, Screen.height - y - 100f, 0f);
                // An empty command advances one frame so the drag sees the moved mouse before the
                // button is released.
                scene.Execute("");
                scene.Execute(":release Mouse0");
                // The offsets start at 12 and 174 and move by the drag: 12 + 200 = 212 and 174 +
                // 100 = 274. Both are written to the config on release.
                Assert.Contains("OffsetX = " + (12 + 200), Config(folder));
                Assert.Contains("OffsetY = " + (174 + 100), Config(folder));

                // Closing the bar shows a notice, saves EnablePerformanceOverlay = false and stops
                // the FPS line from being drawn in the next pass.
                scene.Execute(":click ×");
                Assert.Contains("Stats bar hidden.", Toasts());
                Assert.Contains("EnablePerformanceOverlay = false", Config(folder));
                Assert.DoesNotContain(EngineHost.LastGuiPass, r => r.Text.StartsWith("FPS "));
            });
        }

        [Fact]
        public void VoiceGuardForwardsAtMostFourPositionsPerSecondForEachParticipant()
        {
            Run((scene, folder, log) =>
            {
                scene.Execute(":join Remy");
                var voice = Unity.Services.Vivox.VivoxServiceInternal.Instance;
                GameObject me = scene.LocalPlayer.gameObject;
                GameObject remy = scene.Players.Single(p => p.Name == "Remy").Controller.gameObject;
                voice.Clear();
                scene.Execute(":wait 1"); // the game's voice manager sends both positions every frame, 30 times
                // The game sends 30 positions a second for each player, and the guard lets 3 or 4
                // through depending on where the one-second window falls against the frames.
                Assert.InRange(voice.CallCount(me), 3, 4);
                Assert.InRange(voice.CallCount(remy), 3, 4);
                // The total equals the sum for the two players, so nothing else was forwarded in
                // that second.
                Assert.Equal(voice.CallCount(me) + voice.CallCount(remy), voice.TotalCalls);
            });
        }

        [Fact]
        public void RetiredRenderSaverAnswersEveryFormAndHidesNobody()
        {
            Run((scene, folder, log) =>
            {
                scene.Execute(":join Remy");
                // The remote player is moved 300 units away so a working render saver would have
                // had someone far enough to hide.
                scene.Execute(":move Remy 300 0 300");
                // Valid, tuning and nonsense forms alike must all get the same retired message.
                foreach (string line in new[] { "/playersaver on", "/rendercull radius 5", "/playercull max 1", "/playersaver nonsense" })
                {
                    scene.Execute(line);
                    Assert.EndsWith("Player Render Saver is retired for now: it caused visual glitches. Nothing is hidden; every player draws normally.", scene.ChatRows().Last());
                }
                // Every player object stays active after the commands, so nothing was hidden.
                Assert.All(scene.Players, p => Assert.True(p.Controller.gameObject.activeSelf));
            });
        }

        [Fact]
        public void StabilityGuardsDropBadRosterRegistrationsAndEarlyObserverUpdates()
        {
            Run((scene, folder, log) =>
            {
                GameScene.Player remy = scene.Join("Remy", 76561198000000042UL);
                var customization = remy.Controller.GetComponent<PlayerCustomizationController>();
                var netTransform = remy.Controller.GetComponent<NetworkTransform>();
                int rows = scene.Panel.PlayerSteamIDs.Count;

                // Registering the same ID with the same transform again leaves the row count
                // unchanged. The empty ID is rejected and logged as reject-invalid.
                customization.UpdateOnNewPeopleJoin("76561198000000042", netTransform, "vivox-76561198000000042");
                customization.UpdateOnNewPeopleJoin("", netTransform, "vivox-x");
                Assert.Equal(rows, scene.Panel.PlayerSteamIDs.Count);
                Assert.Contains("action=reject-invalid", log.ToString());

                // Remy rejoins with a new avatar: the stale row is replaced, not doubled.
                var newTransform = new GameObject("Player_Remy2").AddComponent<NetworkTransform>();
                customization.UpdateOnNewPeopleJoin("76561198000000042", newTransform, "vivox-76561198000000042");
                Assert.Equal(rows, scene.Panel.PlayerSteamIDs.Count);
                Assert.Same(newTransform, scene.Panel.PlayerTransforms.Last());
                Assert.Contains("action=replace-stale-identity", log.ToString());

                var reflection = new GameObject("Door").AddComponent<NetworkReflection>();
                // An observer RPC sent to a reflection component that was never initialized is
                // logged by name instead of being applied.
                reflection.ObserversRpc_Original_1(new object[] { 1 });
                Assert.Contains("PurrNet NetworkReflection 'Door' received an observer update without initialized reflected values", log.ToString());
            });
        }

        [Fact]
        public void UpgradedConfigGetsTheOneTimeMigration()
        {
            Run((scene, folder, log) =>
            {
                // Prepare seeds the old values 10, 1500, 100 and true. After startup they read 40,
                // 4000, 150 and false, and both migration markers are recorded in
                // ConfigMigrationVersion.
                string config = Config(folder);
                Assert.Contains("Applied GalsaVia QoL one-time config migration for release defaults.", log.ToString());
                Assert.Contains("SweepIntervalMinutes = 40", config);
                Assert.Contains("MaxChatCharacters = 4000", config);
                Assert.Contains("ChatHistoryRows = 150", config);
                Assert.Contains("EnableLocalAuditExports = false", config);
                Assert.Matches(@"ConfigMigrationVersion = .*final-defaults-v2.*local-audit-off-v6", config);
            }, folder => WriteConfig(folder,
                "[Asset Sweep]", "SweepIntervalMinutes = 10",
                "[Text Limits]", "MaxChatCharacters = 1500",
                "[Chat Readability]", "ChatHistoryRows = 100",
                "[Local Audit]", "EnableLocalAuditExports = true"));
        }

        [Fact]
        public void LocalAuditKeepsSessionCopiesAndCopiesTheFolderPath()
        {
            Run((scene, folder, log) =>
            {
                // Local Audit starts off. Once turned on, the two-second wait lets the chat line
                // and game log reach the single session folder.
                scene.Execute("/auditlog status");
                Assert.Contains("Local Audit is off", scene.ChatRows().Last());
                scene.Execute("/auditlog on");
                scene.Execute(":join Remy");
                scene.Execute(":say Remy meet at the river");
                scene.Execute(":wait 2");
                string session = Directory.GetDirectories(Path.Combine(folder, "BepInEx", "GalsaViaQoLModSuite", "logs")).Single();
                Assert.Contains("meet at the river", File.ReadAllText(Directory.GetFiles(session, "*-chat.jsonl").Single()));
                Assert.Contains("[GalsaVia", File.ReadAllText(Directory.GetFiles(session, "*-game-log.log").Single()));

                scene.Execute("/auditlog path");
                // The path subcommand puts the session folder path on the system clipboard.
                Assert.Equal(session, GUIUtility.systemCopyBuffer);
                scene.Execute("/auditlog snapshot");
                Assert.Single(Directory.GetFiles(session, "*-snapshot-game-log.log"));
                // An unknown subcommand answers with the usage line and leaves the setting saved
                // as on.
                scene.Execute("/auditlog now please");
                Assert.Contains("Local Audit: type /auditlog status, on, off, path, or snapshot.", scene.ChatRows().Last());
                Assert.Contains("EnableLocalAuditExports = true", Config(folder));
            });
        }

        [Fact]
        public void ChalkboardSaveClearAndRestoreRoundTrip()
        {
            Run((scene, folder, log) =>
            {
                scene.Execute(":join Ann");
                // The roster cache is cleared so the player who just joined is counted by the
                // chalkboard commands.
                PlayerIdentityEvidenceController.InvalidateRosterCache();
                QuadPainterGPU board = MonoSingleton<DrawingManager>.I.QuadPainterGPUS[1];
                // Painting value 2 at cell (3, 4) is what PaintColors[3].Ints[4] reads back after
                // restore; clearing sets it to 0.
                board.Paint(3, 4, 2);
                scene.Execute("/chalk save sketch 1");
                Assert.EndsWith("Saved board 1 as 'sketch' on this computer.", scene.ChatRows().Last());
                Assert.True(File.Exists(Path.Combine(folder, "BepInEx", "config", "GalsaViaChalkboards", "sketch.bschalk")));

                // Clearing is refused until /chalk boards has listed the boards; the second clear
                // succeeds and saves a backup first.
                scene.Execute("/chalk clear 1");
                Assert.Contains("has not been listed", scene.ChatRows().Last());
                scene.Execute("/chalk boards");
                scene.Execute("/chalk clear 1");
                Assert.Contains("Cleared board 1. A backup was saved first", scene.ChatRows().Last());
                Assert.Equal(0, board.PaintColors[3].Ints[4]);

                scene.Execute(":wait 10");
                // The boards are listed again before the restore.
                scene.Execute("/chalk boards");
                scene.Execute("/chalk restore sketch 1");
                Assert.EndsWith("Loaded 'sketch' onto board 1. A backup of the old board was saved first.", scene.ChatRows().Last());
                Assert.Equal(2, board.PaintColors[3].Ints[4]);
                // Exactly two image sends go out on the board channel, one for the clear and one
                // for the load, so the other player receives both changes.
                Assert.Equal(2, NetworkStandIn.Sent.Count(sent => sent.channel == QuadPainterGPU.ImageChannel)); // the clear and the load reach Ann
                // A name containing a path separator and dots fails the name rule and nothing is
                // saved.
                scene.Execute("/chalk save ../up 1");
                Assert.EndsWith("Chalkboard name must be 1-40 letters, numbers, underscores, or hyphens.", scene.ChatRows().Last());
            });
        }

        [Fact]
        public void OldFilesMoveIntoTheSuiteFolderAndTheCrashedRunIsNoted()
        {
            Run((scene, folder, log) =>
            {
                string suite = Path.Combine(folder, "BepInEx", "GalsaViaQoLModSuite");
                // Only the first 10 characters, the length of the seeded line, are compared, so
                // anything appended to the moved journal later does not matter.
                Assert.Equal("{\"old\":1}\n", File.ReadAllText(Path.Combine(suite, "trackers", "host-journal.jsonl")).Substring(0, 10));
                Assert.False(Directory.Exists(Path.Combine(folder, "BepInEx", "GalsaViaAudit")));
                Assert.True(File.Exists(Path.Combine(suite, "README.txt")));
                // The old audit folder is gone, and its contents were packed into exactly one
                // layout archive next to a new README.
                Assert.Single(Directory.GetFiles(Path.Combine(suite, "archive"), "*pre-0.2.7-layout.zip"));
                string chat = File.ReadAllText(Directory.GetFiles(Path.Combine(suite, "logs"), "*-chat.jsonl", SearchOption.AllDirectories).Single());
                // The marker from the crashed run is reported in the new session's chat log as an
                // unclean prior run.
                Assert.Contains("\"priorRun\":\"unclean\"", chat);

                // After 21 s the folder-tidied notice appears. Quitting logs the session end and
                // rewrites the marker with CleanClose set.
                scene.Execute(":wait 21");
                Assert.Contains(Plugin.FolderTidiedNotice, Toasts());
                scene.Execute(":quit");
                Assert.Contains("[GalsaViaSession] trigger=quit;", log.ToString());
                Assert.True(SessionRunMarkerPolicy.TryParse(File.ReadAllText(Path.Combine(suite, "trackers", "session-run-marker.v1")), out SessionRunMarker marker) && marker.CleanClose);
            }, folder =>
            {
                string audit = Path.Combine(folder, "BepInEx", "GalsaViaAudit");
                Directory.CreateDirectory(Path.Combine(audit, "host-journal"));
                File.WriteAllText(Path.Combine(audit, "host-journal", "host-journal-v1.jsonl"), "{\"old\":1}\n");
                // The seeded run started two hours ago and last beat a minute later, and was never
                // marked closed, so startup treats it as a crash.
                long started = DateTime.UtcNow.AddHours(-2).Ticks;
                SessionRunMarker crashed = SessionRunMarkerPolicy.CreateRunning("0.2.6", int.MaxValue - 7, started, started + TimeSpan.TicksPerMinute, "runtime");
                File.WriteAllText(Path.Combine(audit, "run-marker.v1"), SessionRunMarkerPolicy.Serialize(crashed));
                // The config already records the local-audit migration and has audit on, so
                // exports stay enabled and a chat log is written for this run.
                WriteConfig(folder, "[Local Audit]", "EnableLocalAuditExports = true", "[Internal]", "ConfigMigrationVersion = local-audit-off-v6");
            });
        }

        [Fact]
        public void RetriedMoveArchivesTheSessionsLoggedAfterAFailedAttempt()
        {
            string root = Path.Combine(Path.GetTempPath(), "qol-retry-" + Guid.NewGuid().ToString("N"));
            try
            {
                // The old layout still holds a session folder, while the archive folder already
                // holds an empty zip from an earlier attempt.
                string session = Path.Combine(root, "GalsaViaAudit", "session-1");
                Directory.CreateDirectory(session);
                File.WriteAllText(Path.Combine(session, "chat.jsonl"), "{}\n");
                // An earlier start packed its zip and failed before the marker was written.
                string archive = Path.Combine(root, "GalsaViaQoLModSuite", "archive");
                Directory.CreateDirectory(archive);
                System.IO.Compression.ZipFile.Open(Path.Combine(archive, "2026-01-01_000000-pre-0.2.7-layout.zip"), System.IO.Compression.ZipArchiveMode.Create).Dispose();

                // The migration still reports moving old files. The session folder disappears, and
                // at least one zip in the archive contains its chat.jsonl, so the existing zip
                // does not stop the files from being archived.
                Assert.True(ModSuiteMigration.Run(root, Path.Combine(root, "config"), DateTime.Now, null).MovedOldFiles);
                Assert.False(Directory.Exists(session));
                Assert.Contains(Directory.GetFiles(archive, "*.zip"), zip =>
                {
                    using var read = System.IO.Compression.ZipFile.OpenRead(zip);
                    return read.Entries.Any(entry => entry.Name == "chat.jsonl");
                });
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void AutomaticCleanupSchedulingRules()
        {
            var schedule = new SweepSchedulePolicy();
            // Starting at 100 s with a 40-minute interval (2400 s) puts the due time at 2500, so
            // 2499 is not due and 2500 is.
            schedule.Start(100, 40);
            Assert.False(schedule.IsDue(2499));
            Assert.True(schedule.IsDue(2500));
            // Reconciling to 10 minutes at 200 s measures from the 100 s anchor: 100 + 600 = 700
            // is due. Measuring from 200 would have given 800.
            schedule.ReconcileInterval(200, 10); // shortening pulls the due time in from the anchor
            Assert.True(schedule.IsDue(700));

            // Autosave every 180 s: held back in the first 20 s after a save and the 30 s before one.
            Assert.True(AutosaveBoundaryPolicy.ShouldDefer(5f));
            Assert.False(AutosaveBoundaryPolicy.ShouldDefer(60f));
            Assert.True(AutosaveBoundaryPolicy.ShouldDefer(160f));
            Assert.False(AutosaveBoundaryPolicy.ShouldDefer(float.NaN));

            // The game's own 600 s sweep: just ran → satisfied, about to run → defer, midway → run.
            Assert.Equal(NativeSweepCoordinationDecision.SatisfiedByVanilla, NativeAssetSweepPolicy.DecideAutomaticSweep(true, false, true, 30f, 600f, false));
            Assert.Equal(NativeSweepCoordinationDecision.Defer, NativeAssetSweepPolicy.DecideAutomaticSweep(true, false, true, 570f, 600f, false));
            Assert.Equal(NativeSweepCoordinationDecision.Run, NativeAssetSweepPolicy.DecideAutomaticSweep(true, false, true, 300f, 600f, false));
            Assert.Equal(NativeSweepCoordinationDecision.Skip, NativeAssetSweepPolicy.DecideAutomaticSweep(true, true, true, 300f, 600f, false));
            Assert.Equal(NativeSweepCoordinationDecision.Defer, NativeAssetSweepPolicy.DecideAutomaticSweep(true, false, false, 0f, 0f, false));
        }

        [Fact]
        public void MigrationRules()
        {
            // A stored interval of 60 resolves to 40 when every flag is false, but stays 60 when
            // the first flag is set or when the other three are.
            Assert.Equal(40, SweepSettingsPolicy.ResolveStartupIntervalMinutes(60, false, false, false, false));
            Assert.Equal(60, SweepSettingsPolicy.ResolveStartupIntervalMinutes(60, false, true, true, true));
            Assert.Equal(60, SweepSettingsPolicy.ResolveStartupIntervalMinutes(60, true, false, false, false));
            Assert.False(LocalFileBudgetPolicy.MigrateLocalAudit(true, false));
            Assert.True(LocalFileBudgetPolicy.MigrateLocalAudit(true, true));
            // A value equal to the old default of 1500 moves to the new default of 4000 unless the
            // last flag is true. A different value such as 1200 is kept.
            Assert.Equal(4000, ConfigMigrationPolicy.MigrateOldDefaultInt(1500, 1500, 4000, false));
            Assert.Equal(1500, ConfigMigrationPolicy.MigrateOldDefaultInt(1500, 1500, 4000, true));
            Assert.Equal(1200, ConfigMigrationPolicy.MigrateOldDefaultInt(1200, 1500, 4000, false));
            // Recording the same migration ID twice still reports it as completed, while an ID
            // never recorded reports false.
            string recorded = ConfigMigrationPolicy.RecordMigration(ConfigMigrationPolicy.RecordMigration(null, "a-v1"), "a-v1");
            Assert.True(ConfigMigrationPolicy.HasCompletedMigration(recorded, "a-v1"));
            Assert.False(ConfigMigrationPolicy.HasCompletedMigration(recorded, "b-v1"));
        }

        /// <summary>
        /// Creates the config folder itself so it can run in a prepare step before the scene
        /// exists, then writes one config line per argument.
        /// </summary>
        private static void WriteConfig(string gameFolder, params string[] lines)
        {
            string config = Path.Combine(gameFolder, "BepInEx", "config");
            Directory.CreateDirectory(config);
            File.WriteAllLines(Path.Combine(config, ConfigName), lines);
        }
    }
}
