/*
 * Tests the player panel, the lobby badges, the minimap dots, host hiding and the extension
 * registry through scripted scenes, plus the panel lane policy with no scene. Run gives each scene
 * its own temporary game folder, then always quits the scene and deletes the folder. Unlike the
 * navigation tests, it does not capture the log; output goes through the injected
 * ITestOutputHelper. The row helpers find a PlayerItemController by its displayed name and take
 * the first match. CreatorBadgePlugin is registered through Chainloader and
 * GalsaViaExtensionRegistry to exercise the badge contribution contract.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using GalsaVia.QoLTweaks.Contracts;
using GalsaVia.QoLTweaks.Core;
using GalsaVia.QoLTweaks.Example;
using GalsaVia.QoLTweaks.Patches;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Xunit.Abstractions;

namespace GalsaVia.QoLTweaks.Tests.Jobs
{
    public class PanelJobTests
    {
        private readonly ITestOutputHelper _out;
        public PanelJobTests(ITestOutputHelper output) { _out = output; }

        private static void Run(Action<GameScene> job, bool client = false)
        {
            string gameFolder = Path.Combine(Path.GetTempPath(), "qol-panel-" + Guid.NewGuid().ToString("N"));
            GameScene scene = GameScene.Start(new GameSceneOptions { GameFolder = gameFolder, Client = client });
            try
            {
                job(scene);
            }
            finally
            {
                scene.Execute(":quit");
                Directory.Delete(gameFolder, true);
            }
        }

        /// <summary>
        /// First throws when no row shows the name, so callers wait for the rows to be built first.
        /// </summary>
        private static PlayerItemController Row(GameScene scene, string name) =>
            scene.Panel.PlayerItemControllers.First(row => row._playerNameText.text == name);

        /// <summary>
        /// Inactive children are included, and the result is null when the button is absent, which
        /// the feature-off checks rely on.
        /// </summary>
        private static Button RowButton(GameScene scene, string name, string buttonName) =>
            Row(scene, name).GetComponentsInChildren<Button>(true).FirstOrDefault(b => b.name == buttonName);

        /// <summary>
        /// Returns an empty string when the row has no badge marker or label, so Contains checks
        /// fail instead of throwing.
        /// </summary>
        private static string Badges(GameScene scene, string name) =>
            Row(scene, name).GetComponentInChildren<GalsaViaPlayerBadgeMarker>(true)?.Label?.text ?? string.Empty;

        private static string Tooltip(GameScene scene, string name) =>
            Row(scene, name).GetComponentInChildren<GalsaViaPlayerBadgeMarker>(true)?.TooltipText ?? string.Empty;

        /// <summary>Clicks the On/Off button drawn right after a toggle's label in the QoL menu.</summary>
        private static void ClickMenuToggle(GameScene scene, string label)
        {
            // The pass is copied to a list for index lookups. The first button from the label on
            // carries the toggle's current state text. nth counts the earlier buttons containing
            // that text and adds one. Example: two On buttons before the label give ":click On
            // #3".
            var pass = EngineHost.LastGuiPass.ToList();
            int at = pass.FindIndex(r => r.Kind == "label" && r.Text == label);
            string state = pass.Skip(at).First(r => r.Kind == "button").Text;
            int nth = pass.Take(at).Count(r => r.Kind == "button" && r.Text.IndexOf(state, StringComparison.OrdinalIgnoreCase) >= 0) + 1;
            scene.Execute(":click " + state + " #" + nth);
        }

        [Fact]
        public void PlayerRowsGetMentionAndIdButtonsAndTheSteamPopupVerifiesIdentity()
        {
            Run(scene =>
            {
                scene.Execute(":join Ann");
                scene.Execute(":join Bob");
                scene.Execute(":wait 3");
                // The local player's own row has a mention button that cannot be clicked.
                Assert.False(RowButton(scene, "Galsa", "Button_GalsaViaMention").interactable);

                // The mention press fills the chat input with "@", the first joined player's name
                // and a space.
                scene.Execute(":press @");
                Assert.Equal("@Ann ", MonoSingleton<UIManager>.I.MessageInput.text);

                Assert.False(scene.Panel._playerPanel.activeSelf);
                scene.Execute(":press ButtonPlayerPanel");
                // The ID button opens the photo card for that row's player, showing the name and
                // carrying the matching SteamID.
                RowButton(scene, "Bob", "Button_GalsaViaNativeId").OnPointerClick(new UnityEngine.EventSystems.PointerEventData(null));
                TemporaryPhoto card = MonoSingleton<TemporaryPhoto>.I;
                Assert.True(card.gameObject.activeSelf);
                Assert.Equal("Bob", card._nameText.text);
                Assert.Equal(scene.Players.First(p => p.Name == "Bob").SteamId.ToString(), card._playerSteamId);

                scene.Execute(":press ButtonPlayerPanel");
                Row(scene, "Ann")._steamButton.OnPointerClick(new UnityEngine.EventSystems.PointerEventData(null));
                // The header and body are joined so one string can be checked for both the
                // SteamID64 and the verified-row line.
                string popup = scene.Panel._buttonInfoHeaderText.text + "\n" + scene.Panel._buttonInfoText.text;
                _out.WriteLine(popup);
                Assert.Contains("SteamID64: " + scene.Players.First(p => p.Name == "Ann").SteamId, popup);
                Assert.Contains("Verified live row #2", popup);

                scene.Execute(":click QoL Menu");
                scene.Execute(":click Toggles");
                // Turning the feature off removes the added buttons after the next update, so
                // RowButton returns null for both.
                ClickMenuToggle(scene, "Enhanced Player Panel");
                Assert.False(Plugin.EnableEnhancedPlayerPanel.Value);
                scene.Execute(":wait 1");
                Assert.Null(RowButton(scene, "Ann", "Button_GalsaViaMention"));
                Assert.Null(RowButton(scene, "Bob", "Button_GalsaViaNativeId"));
            });
        }

        [Fact]
        public void RowsShowHostHelperClientAndCloneBadgesAndThePluginPublishesItsOwnPresence()
        {
            Run(scene =>
            {
                scene.Execute(":join Ann");
                scene.Execute(":join Bob");
                // The first joined player gets the client key with a current timestamp and a valid
                // version. The second gets only an unparsable version, plus the helper role, so it
                // shows [M] and no user badge.
                scene.Execute(":member Ann galsavia_qol_client_v1 1|" + DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                scene.Execute(":member Ann galsavia_qol_client_version 0.2.9");
                scene.Execute(":member Bob galsavia_qol_client_version not-a-version");
                scene.Execute("/helper add Bob");
                scene.Execute(":wait 6");

                Assert.Contains("[O]", Badges(scene, "Galsa"));
                Assert.Contains("[U]", Badges(scene, "Ann"));
                Assert.Contains("QoL v0.2.9 User", Tooltip(scene, "Ann"));
                Assert.Contains("[M]", Badges(scene, "Bob"));
                Assert.DoesNotContain("[U]", Badges(scene, "Bob"));
                // The plugin writes its own member data: a client value starting with "1|" and its
                // version.
                CSteamID lobby = SteamStandIn.CurrentLobby;
                Assert.StartsWith("1|", SteamMatchmaking.GetLobbyMemberData(lobby, SteamUser.GetSteamID(), "galsavia_qol_client_v1"));
                Assert.Equal("0.2.7", SteamMatchmaking.GetLobbyMemberData(lobby, SteamUser.GetSteamID(), "galsavia_qol_client_version"));

                // A newcomer under the host's name opens a clone incident: victim [V], suspect [S].
                scene.Execute(":join Galsa 76561190000000003");
                // The roster cache is cleared before each wait so the identity evidence is
                // rebuilt; the incident is checked after four rounds.
                for (int i = 0; i < 4; i++)
                {
                    PlayerIdentityEvidenceController.InvalidateRosterCache();
                    scene.Execute(":wait 3");
                }
                Assert.Contains("[V]", Badges(scene, "Galsa"));
                // Last picks the newcomer's row, because both rows show the same name and Row
                // would return the first.
                Assert.Contains("[S]", scene.Panel.PlayerItemControllers.Last(row => row._playerNameText.text == "Galsa")
                    .GetComponentInChildren<GalsaViaPlayerBadgeMarker>(true).Label.text);

            });
        }

        [Fact]
        public void ClickingAMinimapDotOpensThatPlayersIdCardAndFriendsAreGreen()
        {
            Run(scene =>
            {
                SteamStandIn.AddFriend(76561198000000050UL, "Ann");
                scene.Execute(":join Ann 76561198000000050");
                scene.Execute(":join Bob");
                scene.Execute(":move Bob 10 0 5");
                scene.Execute(":wait 3");
                Image annDot = GameObject.Find("PlayerIcon Ann").GetComponent<Image>();
                Image bobDot = GameObject.Find("PlayerIcon Bob").GetComponent<Image>();
                Assert.True(annDot.color.g > 0.8f && annDot.color.r < 0.3f);
                Assert.Equal(Color.white, bobDot.color);

                scene.Execute(":press PlayerIcon Bob");
                Assert.Equal("Bob", MonoSingleton<TemporaryPhoto>.I._nameText.text);
                Assert.True(MonoSingleton<TemporaryPhoto>.I.gameObject.activeSelf);

                scene.Execute("/minimaplabels");
                Assert.False(Plugin.EnableMiniMapPlayerLabels.Value);
                scene.Execute(":wait 3");
                Assert.False(EngineHost.Press("PlayerIcon Ann"));
            });
        }

        [Fact]
        public void HostAvatarHidesWhileTheOwnersFreshHideLastsAndReturnsAfterEightSeconds()
        {
            Run(scene =>
            {
                PlayerController host = scene.Players.First(p => p.Name == "Host").Controller;
                scene.Execute(":member Host galsavia_visibility_v2 v2|hide|" + DateTimeOffset.UtcNow.ToUnixTimeSeconds() + "|ab12cd");
                scene.Execute(":wait 1");
                Assert.False(host._playerNameText.enabled);

                scene.Execute(":member Host galsavia_visibility_v2 v2|hide|" + DateTimeOffset.UtcNow.ToUnixTimeSeconds() + "|no!");
                scene.Execute(":wait 5");
                Assert.False(host._playerNameText.enabled);
                scene.Execute(":wait 4");
                Assert.True(host._playerNameText.enabled);
            }, client: true);
        }

        [BepInPlugin("test.creator.badges", "Creator Badges", "1.2.0")]
        public sealed class CreatorBadgePlugin : BaseUnityPlugin, IGalsaViaBadgeContributionV1
        {
            public ulong Creator;
            /// <summary>
            /// Answers true only for the configured Creator id. It echoes the request's epoch,
            /// generation and nonce, with an expiry four seconds after the issue time.
            /// </summary>
            public GalsaViaBadgeContributionResponseV1 GetBadgeContribution(GalsaViaBadgeContributionRequestV1 request) =>
                new GalsaViaBadgeContributionResponseV1(request.SteamId == Creator, request.LobbyEpoch, request.EvidenceGeneration,
                    request.Nonce, request.IssuedUtcTicks + TimeSpan.TicksPerSecond * 4);
        }

        [Fact]
        public void AnotherPluginContributesACreatorBadgeAndReadsCompanionTruth()
        {
            Run(scene =>
            {
                ulong ann = 76561198000000060UL;
                var other = new GameObject("OtherPlugin").AddComponent<CreatorBadgePlugin>();
                other.Creator = scene.Local.SteamId;
                Chainloader.PluginInfos["test.creator.badges"] = new PluginInfo { Metadata = new BepInPlugin("test.creator.badges", "Creator Badges", "1.2.0"), Instance = other };

                // Registration returns generation 0 when the last argument is 2 or the declared
                // version differs from the 1.2.0 metadata. Only version 1.2.0 with 1 yields a live
                // token.
                Assert.Equal(0L, GalsaViaExtensionRegistry.RegisterBadgeContributionV1(other, "test.creator.badges", new Version(1, 2, 0), 2).Generation);
                Assert.Equal(0L, GalsaViaExtensionRegistry.RegisterBadgeContributionV1(other, "test.creator.badges", new Version(1, 3, 0), 1).Generation);
                var token = GalsaViaExtensionRegistry.RegisterBadgeContributionV1(other, "test.creator.badges", new Version(1, 2, 0), 1);
                Assert.NotEqual(0L, token.Generation);
                try
                {
                    scene.Execute(":join Ann " + ann);
                    scene.Execute(":wait 6");
                    // The contributed badge appears only in the local player's tooltip, since only
                    // that id equals Creator.
                    Assert.Contains("[♪]", Tooltip(scene, "Galsa"));
                    Assert.DoesNotContain("[♪]", Tooltip(scene, "Ann"));

                    Assert.True(scene.Plugin.TryGetCompanionHotkeys(out KeyCode menuKey, out KeyCode styleKey));
                    Assert.Equal((KeyCode.Home, KeyCode.Insert), (menuKey, styleKey));
                    // Identity truth resolves for the local id, and the failure message is shown
                    // if it doesn't; an id that never joined is not resolved.
                    Assert.True(scene.Plugin.TryResolveCompanionIdentityTruthV2(scene.Local.SteamId, out GalsaViaIdentityTruthSnapshotV1 truth, out string message), message);
                    Assert.Equal(scene.Local.SteamId, truth.SteamId);
                    Assert.False(scene.Plugin.TryResolveCompanionIdentityTruthV2(76561198000000999UL, out _, out _));
                }
                finally
                {
                    // Unregistering in finally keeps the contribution from reaching later tests
                    // even when an assertion fails.
                    Assert.True(GalsaViaExtensionRegistry.UnregisterBadgeContributionV1(token));
                }
            });
        }

        [Fact]
        public void PanelLaneIsBuiltKeptRemovedOrLeftAloneByTheRowsState()
        {
            // The local player's active row, with the report button and its parent present, gets a
            // new lane with the ID action and no mention action.
            var self = new PlayerPanelSurfaceContext { FeatureEnabled = true, IsSelf = true, RowActive = true, SerializedReportButtonPresent = true, SerializedReportButtonParentPresent = true };
            var built = PlayerPanelSurfacePolicy.Evaluate(self);
            Assert.Equal(PlayerPanelSurfaceAction.Build, built.Action);
            Assert.False(built.ShowMentionAction);
            Assert.True(built.ShowNativeIdAction);

            // An existing owned lane is kept, an identity change rebinds it, and turning the
            // feature off removes it. An inactive row with no lane is left alone.
            var kept = new PlayerPanelSurfaceContext { FeatureEnabled = true, RowActive = true, SerializedReportButtonPresent = true, SerializedReportButtonParentPresent = true, OwnedLanePresent = true };
            Assert.Equal(PlayerPanelSurfaceAction.Keep, PlayerPanelSurfacePolicy.Evaluate(kept).Action);
            kept.IdentityChanged = true;
            Assert.Equal(PlayerPanelSurfaceAction.Rebind, PlayerPanelSurfacePolicy.Evaluate(kept).Action);
            kept.FeatureEnabled = false;
            Assert.Equal(PlayerPanelSurfaceAction.Remove, PlayerPanelSurfacePolicy.Evaluate(kept).Action);
            Assert.Equal(PlayerPanelSurfaceAction.NoOp, PlayerPanelSurfacePolicy.Evaluate(new PlayerPanelSurfaceContext { FeatureEnabled = true, SerializedReportButtonPresent = true, SerializedReportButtonParentPresent = true }).Action);
        }
    }
}
