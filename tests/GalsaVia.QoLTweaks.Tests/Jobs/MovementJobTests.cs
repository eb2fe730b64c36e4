/*
 * Scene tests for the movement and play helpers: BetterMove, flying, self-movement multipliers,
 * saved position, extended zoom, focus anywhere, unlimited consumables, fishing aid and host
 * rescue guiding, plus direct checks of their policy classes. Run starts a GameScene in a fresh
 * temporary folder, optionally as a client or with a save file that seeds the first bait count,
 * and always quits and deletes the folder. Walk, Jump and MenuRow drive input through scene
 * commands and then read back the local player's position or the last GUI pass. Measured distances
 * are compared to two decimal places.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using GalsaVia.QoLTweaks.Core;
using GalsaVia.QoLTweaks.Example;
using Steamworks;
using UnityEngine;
using Xunit;

namespace GalsaVia.QoLTweaks.Tests.Jobs
{
    public class MovementJobTests
    {
        private static void Run(Action<GameScene, string> job, bool client = false, int worms = -1)
        {
            string gameFolder = Path.Combine(Path.GetTempPath(), "qol-move-" + Guid.NewGuid().ToString("N"));
            // The default of -1 writes no save file. Any value of 0 or more writes a save whose
            // first BaitCounts entry is that number, for example [3,0,0] for worms: 3.
            if (worms >= 0)
            {
                Directory.CreateDirectory(Path.Combine(gameFolder, "SaveData"));
                File.WriteAllText(Path.Combine(gameFolder, "SaveData", "PlayerDataZip.json"), "{\"BaitCounts\":[" + worms + ",0,0]}");
            }
            GameScene scene = GameScene.Start(new GameSceneOptions { GameFolder = gameFolder, Client = client });
            try
            {
                job(scene, gameFolder);
            }
            finally
            {
                scene.Execute(":quit");
                Directory.Delete(gameFolder, true);
            }
        }

        private static Vector3 Me(GameScene scene) => scene.LocalPlayer.transform.position;

        /// <summary>
        /// Joins every .cfg file in the config folder so a key can be found no matter which plugin
        /// file holds it.
        /// </summary>
        private static string Config(string gameFolder) =>
            string.Join("\n", Directory.GetFiles(Path.Combine(gameFolder, "BepInEx", "config"), "*.cfg").Select(File.ReadAllText));

        /// <summary>
        /// Unlike the box-only toast check in the maintenance tests, this matches any record kind
        /// in the last GUI pass.
        /// </summary>
        private static bool Toasted(string text) => EngineHost.LastGuiPass.Any(r => r.Text.Contains(text));

        /// <summary>Walks forward (W) with an optional key held for one second and returns the distance covered.</summary>
        private static float Walk(GameScene scene, string key = null)
        {
            scene.Execute(":hold W");
            if (key != null)
                scene.Execute(":hold " + key);
            // Only z is measured, so the distance counts forward movement along +z during the
            // one-second wait.
            float start = Me(scene).z;
            scene.Execute(":wait 1");
            float covered = Me(scene).z - start;
            scene.Execute(":release W");
            if (key != null)
                scene.Execute(":release " + key);
            return covered;
        }

        /// <summary>Height reached 0.4 s after a jump from the ground, then lands.</summary>
        private static float Jump(GameScene scene)
        {
            scene.Execute(":key Space");
            scene.Execute(":wait 0.3");
            float height = Me(scene).y;
            // The two-second wait lets the player land before the next measurement starts from the
            // ground.
            scene.Execute(":wait 2");
            return height;
        }

        /// <summary>Types into the first menu field after the label, then clicks the first button after it whose text contains buttonText.</summary>
        private static void MenuRow(GameScene scene, string label, string value, string buttonText)
        {
            // The pass is copied once so the label, field and button indexes all refer to the same
            // frame.
            List<GuiRecord> pass = EngineHost.LastGuiPass.ToList();
            int at = pass.FindIndex(r => r.Text == label);
            Assert.True(at >= 0, label + " not drawn");
            if (value != null)
            {
                // The field index for :type is the number of fields before the first field after
                // the label. For example, with fields at positions 2 and 7 and the label at 5, it
                // picks 7 and counts one earlier field, so it types into field 1.
                int field = pass.Skip(at).First(r => r.Kind == "field") is GuiRecord f ? pass.IndexOf(f) : -1;
                scene.Execute(":type " + pass.Take(field).Count(r => r.Kind == "field") + " " + value);
            }
            GuiRecord button = pass.Skip(at).First(r => r.Kind == "button" && r.Text.Contains(buttonText));
            // The number after # counts matching buttons up to and including the chosen one, so
            // the third "Save" on screen is clicked as "Save #3".
            int nth = pass.Take(pass.IndexOf(button) + 1).Count(r => r.Kind == "button" && r.Text.Contains(buttonText, StringComparison.OrdinalIgnoreCase));
            scene.Execute(":click " + buttonText + " #" + nth);
        }

        [Fact]
        public void BetterMoveRunsWithShiftSlowWalksWithCtrlForTheLocalPlayerOnly()
        {
            Run((scene, folder) =>
            {
                GameScene.Player remy = scene.Join("Remy", 76561198000000042UL);
                // A plain walk covers 4 units in a second. Shift gives 4 × 1.8 = 7.2 and Ctrl
                // gives 2. The remote player's IsTurbo stays false, so the run key only affects
                // the local player.
                float plain = Walk(scene);
                float run = Walk(scene, "LeftShift");
                Assert.False(remy.Controller.GetComponent<PlayerMovementController>().IsTurbo);
                float slow = Walk(scene, "LeftControl");

                // After /bettermove switches the feature off, both keys walk at the plain speed.
                scene.Execute("/bettermove");
                float shiftOff = Walk(scene, "LeftShift");
                float ctrlOff = Walk(scene, "LeftControl");

                Assert.Equal(4f, plain, 2);
                Assert.Equal(4f * 1.8f, run, 2);
                Assert.Equal(2f, slow, 2);
                Assert.Contains(scene.ChatRows(), row => row.Contains("BetterMove: off."));
                Assert.Equal(plain, shiftOff, 2);
                Assert.Equal(plain, ctrlOff, 2);
            });
        }

        [Fact]
        public void EndKeyFliesUpWithSpaceDownWithCtrlAndBackOff()
        {
            Run((scene, folder) =>
            {
                // End toggles noclip/fly and reports it both in chat and as a toast.
                scene.Execute(":key End");
                Assert.Contains(scene.ChatRows(), row => row.Contains("noclip/fly on"));
                Assert.True(Toasted("Self movement: noclip/fly on"));

                scene.Execute(":hold Space");
                scene.Execute(":wait 1");
                scene.Execute(":release Space");
                float top = Me(scene).y;
                scene.Execute(":hold LeftControl");
                scene.Execute(":wait 0.5");
                scene.Execute(":release LeftControl");
                float lower = Me(scene).y;
                scene.Execute("/selfmove fly status");
                // An unknown fly argument gets the usage line. The second End press turns fly off,
                // which the status line then reports.
                scene.Execute("/selfmove fly sideways");
                scene.Execute(":key End");
                scene.Execute("/selfmove fly status");

                // One second of Space climbs to 8 to 9 units, and half a second of Ctrl drops 4 to
                // 5.
                Assert.InRange(top, 8f, 9f);
                Assert.InRange(top - lower, 4f, 5f);
                Assert.Contains(scene.ChatRows(), row => row.Contains("Self movement fly: on."));
                Assert.Contains(scene.ChatRows(), row => row.Contains("Self movement fly: use on, off, toggle, or status."));
                Assert.Contains(scene.ChatRows(), row => row.Contains("noclip/fly off"));
                Assert.Contains(scene.ChatRows(), row => row.Contains("Self movement fly: off."));
            });
        }

        [Fact]
        public void SpeedJumpAndGravityMultipliersChangeTheSameFramesOfMovement()
        {
            Run((scene, folder) =>
            {
                float stockWalk = Walk(scene);
                float stockJump = Jump(scene);
                // A speed multiplier of 1.5 gives 4 × 1.5 = 6.
                scene.Execute("/selfmove speed 1.5");
                float fastWalk = Walk(scene);
                // A multiplier of 9 is saved as 5x, the top of the 0.25 to 5 range. "quick" is
                // rejected with the range message.
                scene.Execute("/selfmove speed 9");
                scene.Execute("/selfmove speed quick");
                scene.Execute("/selfmove jump 2");
                float highJump = Jump(scene);
                // Reset is applied between the jump and gravity checks so each multiplier is
                // measured alone. The final reset walk matches the stock walk.
                scene.Execute("/selfmove reset");
                scene.Execute("/selfmove gravity 0.5");
                float floatyJump = Jump(scene);
                scene.Execute("/selfmove reset");
                float resetWalk = Walk(scene);

                scene.Execute(":key Home");
                scene.Execute(":click Customize");
                // Saving 2 in the menu gives 8 units a second and writes SpeedMultiplier = 2.
                // Saving "zz" only shows the draft state line in the menu, not a box notice.
                MenuRow(scene, "Speed x", "2", "Save");
                float rowWalk = Walk(scene);
                MenuRow(scene, "Speed x", "zz", "Save");

                Assert.Contains(EngineHost.LastGuiPass, r => r.Text == "State: Draft — Self movement: speed needs a multiplier from 0.25 to 5, or reset.");
                Assert.DoesNotContain(EngineHost.LastGuiPass, r => r.Kind == "box" && r.Text.Contains("needs a multiplier"));
                Assert.Equal(6f, fastWalk, 2);
                Assert.Contains(scene.ChatRows(), row => row.Contains("speed saved at 5x."));
                Assert.Contains(scene.ChatRows(), row => row.Contains("speed needs a multiplier from 0.25 to 5, or reset."));
                Assert.True(highJump > stockJump + 1f);
                Assert.True(floatyJump > stockJump);
                Assert.Equal(stockWalk, resetWalk, 2);
                Assert.Equal(8f, rowWalk, 2);
                Assert.Contains("SpeedMultiplier = 2", Config(folder));
            });
        }

        [Fact]
        public void SavedPositionIsStoredAndTeleportBringsThePlayerBack()
        {
            Run((scene, folder) =>
            {
                // Teleporting before any save only reports that no position is saved yet, and the
                // player is not moved.
                scene.Execute("/selfmove tp");
                scene.Execute(":move me 3 0 4");
                scene.Execute("/selfmove save");
                scene.Execute(":move me 20 0 -7");
                scene.Execute("/selfmove tp");

                Assert.Contains(scene.ChatRows(), row => row.Contains("no saved position yet"));
                // The saved position is written to the config as comma-separated x,y,z and
                // restored exactly on teleport.
                Assert.Contains("SavedPosition = 3,0,4", Config(folder));
                Assert.Equal(new Vector3(3f, 0f, 4f), Me(scene));
            });
        }

        [Fact]
        public void ExtendedZoomReachesPastTheGameLimitAndSnapsBackWhenTurnedOff()
        {
            Run((scene, folder) =>
            {
                var movement = scene.LocalPlayer.GetComponent<PlayerMovementController>();
                // With extended zoom on, scrolling out reaches 26, past the game's limit of 12.
                EngineHost.Scroll(-10f);
                scene.Execute("");
                float extended = movement._currentZoom;

                scene.Execute(":key Home");
                scene.Execute(":click Toggles");
                // Switching the option in the Toggles menu clamps the current zoom back to 12, and
                // further scrolling stays at 12.
                MenuRow(scene, "Extended Camera Zoom", null, "On");
                scene.Execute(":key Home");
                float snapped = movement._currentZoom;
                EngineHost.Scroll(-10f);
                scene.Execute("");

                Assert.Equal(26f, extended, 2);
                Assert.Equal(12f, snapped, 2);
                Assert.Equal(12f, movement._currentZoom, 2);
            });
        }

        [Fact]
        public void FocusAnywhereAnswersYesUntilTurnedOff()
        {
            Run((scene, folder) =>
            {
                var movement = scene.LocalPlayer.GetComponent<PlayerMovementController>();
                var focus = scene.LocalPlayer.GetComponent<PlayerFocusController>();
                // At this point in the lake, focus turns on while the movement controller reports
                // IsLake as false.
                scene.Execute(":move me -60 0 60"); // in the lake
                scene.Execute(":press ButtonFocus");
                bool lakeOn = focus.IsFocus;
                bool lakeReportedOn = movement.IsLake;
                // The second press turns focus back off before the feature is disabled. With it
                // off, focus then fails in the lake but still works at the origin.
                scene.Execute(":press ButtonFocus");
                scene.Execute("/focusanywhere");
                scene.Execute(":press ButtonFocus");
                bool lakeOff = focus.IsFocus;
                scene.Execute(":move me 0 0 0");
                scene.Execute(":press ButtonFocus");

                Assert.True(lakeOn);
                Assert.False(lakeReportedOn);
                Assert.False(lakeOff);
                Assert.True(focus.IsFocus);
            });
        }

        [Fact]
        public void ConsumablesKeepTheirCountAndUsedBaitIsRestoredAndSaved()
        {
            Run((scene, folder) =>
            {
                var inventory = MonoSingleton<InventoryManager>.I;
                int canteen = inventory.ItemCounts[ShopItemType.CanteenWater];
                // With unlimited consumables on, drinking leaves the canteen count unchanged.
                scene.Execute(":press ButtonDrink");
                int kept = inventory.ItemCounts[ShopItemType.CanteenWater];
                // A hat is not an unlimited consumable, so adding 2 and removing 1 counts normally
                // and ends at 1.
                inventory.IncreaseItemCount(ShopItemType.Hat, 2);
                inventory.DecreaseItemCount(ShopItemType.Hat, 1);

                // A hand cast: rod out, press and let go, wait for the bite, click it.
                scene.Execute(":key H");
                scene.Execute(":hold Mouse0");
                scene.Execute(":release Mouse0");
                scene.Execute(":wait 3.5");
                Assert.True(MonoSingleton<FishingManager>.I.FishingCont.GetAlert());
                scene.Execute(":key Mouse0");
                string saved = File.ReadAllText(Path.Combine(folder, "SaveData", "PlayerDataZip.json"));

                scene.Execute("/unlimitedconsumables");
                // After /unlimitedconsumables turns the feature off, drinking uses one canteen as
                // usual.
                scene.Execute(":press ButtonDrink");

                Assert.Equal(canteen, kept);
                Assert.Equal(1, inventory.ItemCounts[ShopItemType.Hat]);
                Assert.Equal(3, MonoSingleton<DataManager>.I.PlayerDataZip.BaitCounts[0]);
                Assert.Matches(@"""BaitCounts"":\s*\[\s*3,", saved);
                Assert.Equal(canteen - 1, inventory.ItemCounts[ShopItemType.CanteenWater]);
            }, worms: 3);
        }

        [Fact]
        public void FishingAidCastsAnswersTheBiteAndReelsUntilTheCatch()
        {
            Run((scene, folder) =>
            {
                FishingManager fishing = MonoSingleton<FishingManager>.I;
                scene.Execute("/fishaid on");
                scene.Execute(":key H");
                scene.Execute(":wait 2");
                // Two seconds after taking out the rod, Fishing Aid shows its takeover notice. Six
                // more seconds bring exactly one catch.
                bool takeover = Toasted("Fishing Aid is fishing for you.");
                scene.Execute(":wait 6");
                scene.Execute("/fishaid status");
                int caught = fishing.FishCaught;

                scene.Execute(":key Home");
                scene.Execute(":click Toggles");
                // With a 0.5 s auto release, the shown fish is gone one second later.
                MenuRow(scene, "Fishing Aid auto release after catch (seconds)", "0.5", "Save");
                scene.Execute(":key Home");
                scene.Execute(":wait 1");
                bool released = !fishing.IsFishShow;
                scene.Execute(":key H");
                // The second H press and ten seconds of waiting leave fishing idle, with state
                // None and not active.
                scene.Execute(":wait 10");

                Assert.Equal(1, caught);
                Assert.True(takeover);
                // The status line depends on whether the aid is already casting at a spot or is
                // waiting for the rod.
                Assert.Contains(scene.ChatRows(), row => row.Contains("Fishing Aid: on, casting at the spot") || row.Contains("Fishing Aid: on. Take out your rod"));
                Assert.True(released);
                Assert.Equal(FishingState.None, fishing.FishingState);
                Assert.False(fishing.IsActive);
            }, worms: 5);
        }

        [Fact]
        public void RescueRequestFromTheLobbyOwnerMovesAndFollowsUntilUnhooked()
        {
            Run((scene, folder) =>
            {
                GameScene.Player host = scene.Players.First(p => p != scene.Local);
                CSteamID lobby = SteamStandIn.CurrentLobby;
                string me = scene.Local.SteamId.ToString(CultureInfo.InvariantCulture);
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                scene.Execute(":wait 5");
                // After five seconds as a client, the local member data carries the rescue
                // capability, which starts with "v1|".
                string capability = SteamMatchmaking.GetLobbyMemberData(lobby, new CSteamID(scene.Local.SteamId), RescueReceiverCapabilityPolicy.MemberDataKey);

                scene.Execute(":move Host 10 0 10");
                // A request aimed at another ID and a request stamped 60 s in the past are both
                // ignored, so the player stays at the origin.
                scene.Execute(":member Host galsavia_rescue_v2 " + RescueProtocolPolicy.BuildMemberData("76561198000000777", "hook", 20, now, "aaaa1111"));
                scene.Execute(":wait 0.5");
                scene.Execute(":member Host galsavia_rescue_v2 " + RescueProtocolPolicy.BuildMemberData(me, "hook", 20, now - 60, "bbbb2222"));
                scene.Execute(":wait 0.5");
                Vector3 ignored = Me(scene);
                // A fresh request for the local player moves them beside the host: the host stands
                // at (10, 0, 10) and the player lands at (11.25, 0, 10).
                scene.Execute(":member Host galsavia_rescue_v2 " + RescueProtocolPolicy.BuildMemberData(me, "hook", 20, now, "cccc3333"));
                scene.Execute(":wait 0.5");
                Vector3 hooked = Me(scene);
                // While hooked, the player follows the host to within 3 units of the new spot.
                scene.Execute(":move Host -5 0 2");
                scene.Execute(":wait 0.5");
                Vector3 followed = Me(scene);
                bool toast = Toasted("The host is guiding you over.");
                scene.Execute(":wait 1");
                // After unhook, the host moving to (30, 0, 30) leaves the player more than 20
                // units away.
                scene.Execute(":member Host galsavia_rescue_v2 " + RescueProtocolPolicy.BuildMemberData(me, "unhook", 0, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), "dddd4444"));
                scene.Execute(":wait 0.5");
                scene.Execute(":move Host 30 0 30");
                scene.Execute(":wait 1");

                Assert.StartsWith("v1|", capability);
                Assert.Equal(Vector3.zero, ignored);
                Assert.Equal(new Vector3(11.25f, 0f, 10f), hooked);
                Assert.True(Vector3.Distance(followed, new Vector3(-5f, 0f, 2f)) < 3f);
                Assert.True(toast);
                Assert.Contains(scene.ChatRows(), row => row.Contains("The host is guiding you over."));
                Assert.Contains(scene.ChatRows(), row => row.Contains("The host stopped guiding you. You can move freely."));
                Assert.True(Vector3.Distance(Me(scene), new Vector3(30f, 0f, 30f)) > 20f);
            }, client: true);
        }
            [Fact]
        public void RescueRequestsRoundTripAndOnlyFreshLocalOnesCount()
        {
            // Building and parsing round-trips the request, but the parsed duration is capped at
            // 30 s instead of the 45 requested.
            string built = RescueProtocolPolicy.BuildMemberData("76561198000000001", "hook", 45, 100, "abcd1234");
            Assert.True(RescueProtocolPolicy.TryParseMemberData(built, out RescueRequest request));
            Assert.Equal(30, request.Seconds);
            Assert.True(RescueProtocolPolicy.IsLocalTarget(request, "76561198000000001", "7"));
            Assert.False(RescueProtocolPolicy.IsLocalTarget(request, "76561198000000002", "7"));
            // Created at 100, the request is fresh at 115 but not at 116, a 15-second window.
            Assert.True(RescueProtocolPolicy.IsFresh(request, 115));
            Assert.False(RescueProtocolPolicy.IsFresh(request, 116));
            // An unknown action builds an empty string, and an extra trailing field makes parsing
            // fail.
            Assert.Equal(string.Empty, RescueProtocolPolicy.BuildMemberData("76561198000000001", "kidnap", 5, 100, "abcd1234"));
            Assert.False(RescueProtocolPolicy.TryParseMemberData(built + "|extra", out _));
        }

        [Fact]
        public void ZoomFishingAndConsumableRulesHoldAtTheirEdges()
        {
            // Fly zoom goes from 40 to 48 when scrolling -10 and from 1 to 0.4 when scrolling 10.
            // ClampToVanilla brings 30 down to 12.
            Assert.Equal(48f, FlyCameraPolicy.ComputeFlyZoom(40f, -10f, 2f, 2f, 12f, false));
            Assert.Equal(0.4f, FlyCameraPolicy.ComputeFlyZoom(1f, 10f, 2f, 2f, 12f, false), 3);
            Assert.Equal(12f, FlyCameraPolicy.ClampToVanilla(30f, 2f, 12f));
            // With the other arguments at 350 and 20, a first argument of 5 is in the zone and 20
            // is not.
            Assert.True(FishingAidPolicy.IsFishInZone(5f, 350f, 20f));
            Assert.False(FishingAidPolicy.IsFishInZone(20f, 350f, 20f));
            // One false flag among the inputs is enough to stop a cast. A reaction time of 9 s is
            // clamped to 1.5.
            Assert.False(FishingAidPolicy.ShouldStartCast(true, true, true, false, true, true, 5f, true));
            Assert.Equal(1.5f, FishingAidPolicy.ClampReactionSeconds(9f));
            Assert.True(UnlimitedConsumablesPolicy.IsUnlimitedConsumable("ChalkRed"));
            Assert.False(UnlimitedConsumablesPolicy.IsUnlimitedConsumable("FishingRod"));
            // Chalk counts as unlimited but a fishing rod does not, and a bait count of -1 is
            // never restored.
            Assert.False(UnlimitedConsumablesPolicy.ShouldRestoreBait(true, -1, 0));
        }
    }
}
