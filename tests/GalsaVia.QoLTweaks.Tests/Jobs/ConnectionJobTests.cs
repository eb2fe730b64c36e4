/*
 * Exercises reconnect, host health, welcome messages, announcements, the host tools card and the
 * host journal by driving started GameScenes, then checking chat rows, each line's GUI pass, lobby
 * data held by SteamStandIn, and packets recorded by NetworkStandIn. The nested Game owns one
 * scene at a time. It records the GUI after every line because toasts appear and vanish between
 * checks. Time moves only through ":wait 1" lines, so each fact's Wait counts put a check just
 * before and just after a timer fires. The last two facts call the policy classes directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalsaVia.QoLTweaks.Core;
using GalsaVia.QoLTweaks.Example;
using PurrNet;
using PurrNet.Transports;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace GalsaVia.QoLTweaks.Tests.Jobs
{
    public class ConnectionJobTests
    {
        /// <summary>
        /// The local player's Steam id, which appears as the sender in the host's welcome message
        /// payload.
        /// </summary>
        private const ulong LocalId = 76561198000000001UL;
        /// <summary>
        /// The remote host's id; the reconnect and welcome message facts check it as the lobby
        /// owner.
        /// </summary>
        private const ulong RemoteHostId = 76561198000000002UL;

        /// <summary>A started game: every line's OnGUI pass is kept so toasts that come and go can be checked.</summary>
        private sealed class Game : IDisposable
        {
            /// <summary>
            /// A fresh folder for every Game, deleted in Dispose.
            /// </summary>
            private readonly string _folder = Path.Combine(Path.GetTempPath(), "qol-connection-" + Guid.NewGuid().ToString("N"));
            private readonly List<string> _passes = new List<string>();
            public readonly GameScene Scene;
            public readonly StringWriter Log = new StringWriter();

            public Game(bool client = false, ulong lobbyCode = 0)
            {
                // The roster cache lives 2 s of real time; the simulated clock does not age it.
                PlayerIdentityEvidenceController.InvalidateRosterCache();
                Scene = GameScene.Start(new GameSceneOptions { GameFolder = _folder, Client = client, LobbyCode = lobbyCode });
                // Output is redirected only after the scene has started, so Log holds what happens
                // from here on.
                EngineHost.Output = Log;
            }

            public void Run(params string[] lines)
            {
                foreach (string line in lines)
                {
                    Scene.Execute(line);
                    // The GUI pass is recorded after every line, so Shown can find a toast that
                    // has already gone by the time the assert runs.
                    _passes.Add(EngineHost.DescribeLastGuiPass());
                }
            }

            public void Wait(int seconds)
            {
                for (int i = 0; i < seconds; i++)
                    Run(":wait 1");
            }

            /// <summary>
            /// True if the text appeared in any recorded pass since this Game started.
            /// </summary>
            public bool Shown(string text) => _passes.Any(pass => pass.Contains(text));

            /// <summary>
            /// Counts matching rows, so a notice that is posted twice shows up as 2 rather than
            /// passing unnoticed.
            /// </summary>
            public int Rows(string text) => Scene.ChatRows().Count(row => row.Contains(text));

            /// <summary>
            /// Counts packets actually sent on the text chat channel, which shows whether a chat
            /// line went over the network or only appeared as a row.
            /// </summary>
            public int SentChat => NetworkStandIn.Sent.Count(sent => sent.channel == TextChannelManager.Channel);

            public void Dispose()
            {
                Scene.Execute(":quit");
                EngineHost.Output = Console.Out;
                Directory.Delete(_folder, true);
            }
        }

        [Fact]
        public void ReconnectGuardRejoinsTheSavedLobbyAfterTheConfiguredHold()
        {
            using var game = new Game(client: true);
            CSteamID lobby = SteamStandIn.CurrentLobby;
            // The hold before rejoining is set to 12 seconds for this fact.
            Plugin.ReconnectRejoinHoldSeconds.Value = 12;
            game.Run(":join Remy", ":disconnect");
            // The drop leaves the lobby empty and moves the active scene to build index 1.
            Assert.Equal(1, game.Rows("Connection dropped. GalsaVia is getting you back in"));
            Assert.Equal(CSteamID.Nil, SteamStandIn.CurrentLobby);
            Assert.Equal(1, SceneManager.GetActiveScene().buildIndex);

            // After 11 seconds the waiting row is there, but the rejoin has not fired yet.
            game.Wait(11);
            Assert.Equal(1, game.Rows("Waiting 12 seconds so the host can clear your old connection, then rejoining."));
            Assert.Equal(0, game.Rows("Reconnecting to your lobby now."));
            // Four more seconds makes 15, past the 12-second hold: the same lobby is rejoined, the
            // client connects and build index 2 becomes active.
            game.Wait(4);
            Assert.Equal(1, game.Rows("Reconnecting to your lobby now."));
            Assert.Equal(lobby, SteamStandIn.CurrentLobby);
            Assert.Equal(ConnectionState.Connected, NetworkManager.main.clientState);
            Assert.Equal(2, SceneManager.GetActiveScene().buildIndex);
            Assert.Contains("playable reconnect confirmed", game.Log.ToString());
        }

        [Fact]
        public void ReconnectGuardJoinsTheSameHostsReplacementLobbyWhenTheOldOneIsGone()
        {
            using var game = new Game(client: true);
            CSteamID old = SteamStandIn.CurrentLobby;
            // The version is lowercased to match how it is written into lobby data here.
            string version = ConstData.Version.ToLowerInvariant();
            game.Run(":lobby public t", ":lobby version " + version, ":lobby Name Cozy Corner", ":disconnect");
            // The host leaves the old lobby, so rejoining it cannot succeed.
            SteamStandIn.RemoveMember(RemoteHostId, old);
            // Two candidate lobbies get identical public, version and name data, with the name
            // wrapped in <b> tags. Only the owner tells them apart, so joining fresh rather than
            // other shows that the host's id decides the match.
            CSteamID other = SteamStandIn.CreateLobby(76561198000000077UL, 8, 0, localJoins: false);
            CSteamID fresh = SteamStandIn.CreateLobby(RemoteHostId, 8, 0, localJoins: false);
            foreach (CSteamID lobby in new[] { other, fresh })
            {
                // Each lobby's data is written as its owner, read back from Steam.
                ulong owner = SteamMatchmaking.GetLobbyOwner(lobby).m_SteamID;
                SteamStandIn.SetLobbyDataAs(owner, "public", "t", lobby);
                SteamStandIn.SetLobbyDataAs(owner, "version", version, lobby);
                SteamStandIn.SetLobbyDataAs(owner, "Name", "<b>Cozy Corner</b>", lobby);
            }

            // 100 seconds covers the failed rejoin, the step back to the menu, the search and the
            // new join.
            game.Wait(100);
            Assert.True(game.Shown("That reconnect didn't finish. GalsaVia is stepping back to the menu."));
            Assert.Equal(1, game.Rows("Looking for your host's new lobby"));
            Assert.Equal(1, game.Rows("Found your host's new lobby. Reconnecting."));
            Assert.Equal(fresh, SteamStandIn.CurrentLobby);
            // The game's lobby code becomes the new lobby's id in string form.
            Assert.Equal(fresh.ToString(), MonoSingleton<MultiplayerManager>.I.LobbyCode);
            Assert.True(game.Shown(Plugin.ReconnectBackInNotice));
        }

        [Fact]
        public void ReconnectGuardRestsAfterFiveTriesAndWhenOffLeavesTheGamesOwnDisconnect()
        {
            using var game = new Game(client: true);
            // Six drops, each followed by 25 seconds. Only five rejoins happen, then the budget
            // notice is posted once and the client stays out of the lobby.
            for (int i = 0; i < 6; i++)
            {
                game.Run(":disconnect");
                game.Wait(25);
            }
            Assert.Equal(5, game.Rows("Reconnecting to your lobby now."));
            Assert.Equal(1, game.Rows(Plugin.ReconnectBudgetSpentNotice));
            Assert.Equal(CSteamID.Nil, SteamStandIn.CurrentLobby);

            using var fresh = new Game(client: true);
            // With the guard off, the game's own "Connection lost" row appears, no rejoin is
            // tried, and the scene stays at build index 1.
            fresh.Run("/reconnectguard off", ":disconnect");
            fresh.Wait(30);
            Assert.Equal(1, fresh.Rows("Reconnect Guard: off."));
            Assert.Equal(1, fresh.Rows("Connection lost (DISCONNECTED)."));
            Assert.Equal(0, fresh.Rows("GalsaVia is getting you back in"));
            Assert.Equal(CSteamID.Nil, SteamStandIn.CurrentLobby);
            Assert.Equal(1, SceneManager.GetActiveScene().buildIndex);
        }

        [Fact]
        public void ReconnectMessageWelcomesBackAndTellsTheLobbyThreeSecondsLaterUnlessOff()
        {
            using var game = new Game(client: true);
            game.Run(":join Remy", ":disconnect");
            int seconds = 0;
            // Polls one second at a time, for at most 30 seconds, until the welcome-back toast has
            // been shown.
            while (!game.Shown(Plugin.ReconnectBackInNotice) && seconds++ < 30)
                game.Wait(1);
            // The sent count is taken when the toast appears, so the delayed chat line can be told
            // apart from anything sent before.
            int sentAtToast = game.SentChat;
            Assert.Equal(0, game.Rows("I'm back after a connection hiccup (GalsaVia QoL)."));
            // Four more seconds crosses the three-second delay: exactly one packet is sent, and
            // the row appears as the local player Galsa.
            game.Wait(4);
            Assert.Equal(1, game.Rows("Galsa: I'm back after a connection hiccup (GalsaVia QoL)."));
            Assert.Equal(sentAtToast + 1, game.SentChat);

            // With the message off, a second drop still reconnects (2 rows in total) but sends
            // nothing, and only the first hiccup line exists.
            game.Run("/reconnectmessage off", ":disconnect");
            int sentBefore = game.SentChat;
            game.Wait(30);
            Assert.Equal(1, game.Rows("Reconnect Message: off."));
            Assert.Equal(2, game.Rows("Reconnecting to your lobby now."));
            Assert.Equal(sentBefore, game.SentChat);
            Assert.Equal(1, game.Rows("I'm back after a connection hiccup"));
        }

        [Fact]
        public void HostHealthRefreshesTheLobbyOnItsTimerAndWarnsWhenSteamDropsTheLobby()
        {
            using (var game = new Game())
            {
                CSteamID lobby = SteamStandIn.CurrentLobby;
                game.Run(":lobby Name Cozy Corner", "/hosthealth bogus");
                Assert.Equal(1, game.Rows("Host Health: use on, off, toggle, or status."));
                // No heartbeat after 28 seconds; one is written by 31 seconds, so the first
                // refresh lands between those marks.
                game.Wait(28);
                Assert.Equal(string.Empty, SteamMatchmaking.GetLobbyData(lobby, "galsavia_qol_heartbeat"));
                game.Wait(3);
                Assert.NotEqual(string.Empty, SteamMatchmaking.GetLobbyData(lobby, "galsavia_qol_heartbeat"));

                // Both keys are cleared so the manual run has to write them again.
                SteamMatchmaking.SetLobbyData(lobby, "galsavia_qol_heartbeat", string.Empty);
                SteamMatchmaking.SetLobbyData(lobby, "heartbeat", string.Empty);
                game.Run("/hosthealth run");
                Assert.Equal(1, game.Rows("Host Health: all good. GalsaVia refreshes your lobby listing for you."));
                // The manual run writes "heartbeat" as UTC ticks from within the last minute, and
                // the log reports preservedSurfaceKeys=1.
                Assert.True(long.Parse(SteamMatchmaking.GetLobbyData(lobby, "heartbeat")) > DateTime.UtcNow.AddMinutes(-1).Ticks);
                Assert.Contains("preservedSurfaceKeys=1", game.Log.ToString());

                SteamMatchmaking.SetLobbyData(lobby, "galsavia_qol_heartbeat", string.Empty);
                // Still empty 295 seconds after the manual run, filled by 305 seconds, so the
                // periodic refresh falls between those marks.
                game.Wait(295);
                Assert.Equal(string.Empty, SteamMatchmaking.GetLobbyData(lobby, "galsavia_qol_heartbeat"));
                game.Wait(10);
                Assert.NotEqual(string.Empty, SteamMatchmaking.GetLobbyData(lobby, "galsavia_qol_heartbeat"));

                // After leaving the lobby, a check run from the menu buttons raises the lobby-lost
                // toast and posts its row once.
                SteamStandIn.LeaveLobby();
                game.Run(":key Home", ":click Credits", ":click Run Host Health");
                Assert.True(game.Shown(Plugin.HostLobbyLostNotice));
                Assert.Equal(1, game.Rows(Plugin.HostLobbyLostNotice));
            }

            using var client = new Game(client: true);
            // "/hh" is an alias; a client gets a refusal instead of a check.
            client.Run("/hh run");
            Assert.Equal(1, client.Rows("Host Health: only the lobby host runs these checks."));
        }

        [Fact]
        public void MotdIsPublishedByTheHostAndShownOncePerVisitToJoiners()
        {
            using (var host = new Game())
            {
                CSteamID lobby = SteamStandIn.CurrentLobby;
                // With no text, "/motd" reports the default. With text, extra spaces are
                // collapsed, giving "Tea at five".
                host.Run("/motd", "/motd   Tea at   five");
                Assert.Equal(1, host.Rows("Welcome message: 'Welcome to my lobby!' (default)."));
                Assert.Equal(1, host.Rows("Welcome message saved: 'Tea at five'."));
                Assert.True(host.Shown("Welcome message saved: 'Tea at five'."));
                // The lobby data has the form "motd1|<host id>|<text>".
                Assert.Equal("motd1|" + LocalId + "|Tea at five", SteamMatchmaking.GetLobbyData(lobby, "galsavia_motd"));
                Assert.Equal("Tea at five", Plugin.HostMotd.Value);
                host.Run("/motd clear");
                // Clearing brings back the default text in the lobby data.
                Assert.Equal("motd1|" + LocalId + "|Welcome to my lobby!", SteamMatchmaking.GetLobbyData(lobby, "galsavia_motd"));
            }

            using var joiner = new Game(client: true, lobbyCode: 109775241000000777UL);
            // A payload naming a sender other than the lobby owner is never shown.
            joiner.Run(":lobby galsavia_motd motd1|76561198000000099|Spoofed hello");
            joiner.Wait(5);
            Assert.Equal(0, joiner.Rows("Message from the host:"));
            // The same text under the owner's id is shown once as a row and as a toast.
            joiner.Run(":lobby galsavia_motd motd1|" + RemoteHostId + "|Tea at five");
            joiner.Wait(3);
            Assert.Equal(1, joiner.Rows("Message from the host: Tea at five"));
            Assert.True(joiner.Shown("Message from the host: Tea at five"));
            // Six more seconds add no second row, because it is shown once per visit.
            joiner.Wait(6);
            Assert.Equal(1, joiner.Rows("Message from the host:"));
        }

        [Fact]
        public void AnnouncementsGoOutFromTheHostOncePerTenSecondsAndReachQoLClients()
        {
            using (var host = new Game())
            {
                CSteamID lobby = SteamStandIn.CurrentLobby;
                // Bare "/announce" gets a usage row, the next one is sent, and the third comes
                // within 10 seconds and is refused.
                host.Run(":join Remy", "/announce", "/announce Restarting in 5 minutes", "/announce Again");
                Assert.Equal(1, host.Rows("Announce: add a short message, like /announce Restarting in 5 minutes."));
                Assert.Equal(1, host.Rows("Announcement sent to everyone with GalsaVia QoL: Restarting in 5 minutes"));
                Assert.Equal(1, host.Rows("Announce: please wait 10 seconds between announcements."));
                Assert.True(host.Shown("Host announcement: Restarting in 5 minutes"));
                // The payload is stored as the host's own member data, in the form
                // "announce1|...|text".
                string payload = SteamMatchmaking.GetLobbyMemberData(lobby, new CSteamID(LocalId), "galsavia_announce");
                Assert.StartsWith("announce1|", payload);
                Assert.EndsWith("|Restarting in 5 minutes", payload);
            }

            using var client = new Game(client: true);
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Each payload is stamped with the current Unix time so it passes the freshness check.
            // Remy's is ignored because Remy is not the host, and the client's own "/announce" is
            // refused.
            client.Run(":join Remy", ":member Remy galsavia_announce announce1|" + now + "|00112233aabbccdd|Not the host");
            client.Run(":member Host galsavia_announce announce1|" + now + "|0123456789abcdef|Break time", "/announce hi");
            client.Wait(3);
            Assert.Equal(1, client.Rows("Host announcement: Break time"));
            Assert.True(client.Shown("Host announcement: Break time"));
            Assert.Equal(0, client.Rows("Not the host"));
            Assert.Equal(1, client.Rows("Announce: only the lobby host or a Helper the host assigned can send announcements."));
        }

        [Fact]
        public void HostToolsCardShowsTheHostsReadinessAndClientsDoNotGetTheTab()
        {
            using (var host = new Game())
            {
                host.Run(":join Remy", ":key Home", ":click Host Tools");
                // With Remy joined the card counts 2 players, host included.
                Assert.True(host.Shown("Host tools are ready"));
                Assert.True(host.Shown("Players matched safely: 2"));
                Assert.True(host.Shown("Reconnect protection: Ready"));
                host.Run(":click Show technical details");
                Assert.True(host.Shown("Hide technical details"));
            }

            using var client = new Game(client: true);
            // A client's Home menu still has Credits / Other but no Host Tools tab.
            client.Run(":key Home");
            Assert.True(client.Shown("button: Credits / Other"));
            Assert.False(client.Shown("Host Tools"));
        }

        [Fact]
        public void HostJournalRecordsMuteAndHealthRowsAndCopiesThem()
        {
            using var game = new Game();
            // The journal skips a status row equal to the last one written in this process.
            typeof(HostJournalController).GetField("_lastStatusKey", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            game.Run(":join Remy 76561198000000042");
            // Remy joined just now, and the roster cache could still hold the list from before the
            // join.
            PlayerIdentityEvidenceController.InvalidateRosterCache();
            // The first "/sidmute" only asks for confirmation; the second carries "confirm" and
            // applies the mute.
            game.Run("/sidmute 76561198000000042", "/sidmute 76561198000000042 confirm", "/hh run");
            // Each journal line holds a quoted "mute" or "status" kind next to its details.
            string[] lines = File.ReadAllLines(HostJournalController.FilePath);
            Assert.Contains(lines, line => line.Contains("\"mute\"") && line.Contains("76561198000000042"));
            Assert.Contains(lines, line => line.Contains("\"status\"") && line.Contains("healthy"));

            game.Run(":key Home", ":click Host Tools");
            // The journal row shows the muted id cut to its last six digits after an ellipsis.
            Assert.True(game.Shown("MUTE  HOST -> Remy (…000042)  PLAYER  ok"));
            game.Run(":click Copy last 20");
            Assert.Contains("76561198000000042", GUIUtility.systemCopyBuffer);
            game.Run(":click Status");
            Assert.True(game.Shown("status  2/8  live 2  healthy"));
        }

        [Fact]
        public void HostHealthPolicyNamesOneRootCauseAndOnlyRunsForTheHost()
        {
            // A non-host gets no diagnostics at all, and the default input is healthy.
            Assert.False(HostHealthPolicy.Evaluate(HostHealthInput.DefaultForTests(isHost: false, lobbyOwnerSteamId: "222")).ShouldRunDiagnostics);
            Assert.True(HostHealthPolicy.Evaluate(HostHealthInput.DefaultForTests()).IsHealthy);
            // An owner of "0" and an empty persona together report only LobbyOwnerInvalid, a
            // single root cause, and ask to notify the host that the lobby is lost.
            HostHealthDecision lost = HostHealthPolicy.Evaluate(HostHealthInput.DefaultForTests(lobbyOwnerSteamId: "0", hostPersonaName: ""));
            Assert.Equal(new[] { HostHealthIssue.LobbyOwnerInvalid }, lost.Issues);
            Assert.Contains(HostHealthAction.NotifyHostLobbyLost, lost.Actions);
            Assert.Equal(new[] { HostHealthIssue.HostMissingFromPlayerList },
                HostHealthPolicy.Evaluate(HostHealthInput.DefaultForTests(playerSteamIds: new[] { "222" })).Issues);
            // A persona of only whitespace counts as empty and asks for a persona refresh.
            HostHealthDecision nameless = HostHealthPolicy.Evaluate(HostHealthInput.DefaultForTests(hostPersonaName: " "));
            Assert.Equal(new[] { HostHealthIssue.HostPersonaEmpty }, nameless.Issues);
            Assert.Contains(HostHealthAction.RequestPersonaRefresh, nameless.Actions);
        }

        [Fact]
        public void MotdAndAnnouncementsAcceptOnlyCleanFreshTextFromTheRightSender()
        {
            const string owner = "76561198000000002";
            // Build turns whitespace-only text into the default welcome message.
            Assert.True(LobbyMotdPolicy.TryParse(LobbyMotdPolicy.Build(owner, "  "), owner, out string text));
            Assert.Equal("Welcome to my lobby!", text);
            // A payload naming another sender is refused.
            Assert.False(LobbyMotdPolicy.TryParse("motd1|76561198000000003|Hi", owner, out _));
            // TryParse refuses text that still holds a double space.
            Assert.False(LobbyMotdPolicy.TryParse("motd1|" + owner + "|Hi  there", owner, out _));
            // The message is not shown again for the visit it was last shown in, nor when the
            // visit id is empty.
            Assert.False(LobbyMotdPolicy.ShouldShow("visit-1", "visit-1"));
            Assert.False(LobbyMotdPolicy.ShouldShow(string.Empty, "visit-1"));

            // Built at time 1000, the announcement is accepted at 1120 (120 seconds old) and
            // refused at 1121. At 994 it would be 6 seconds in the future, and it is refused.
            string sent = LobbyAnnouncementPolicy.Build(1000, "0123456789abcdef", "Break  time");
            Assert.True(LobbyAnnouncementPolicy.TryParse(sent, 1120, out LobbyAnnouncement announcement));
            Assert.Equal("Break time", announcement.Text);
            Assert.False(LobbyAnnouncementPolicy.TryParse(sent, 1121, out _));
            Assert.False(LobbyAnnouncementPolicy.TryParse(sent, 994, out _));
            // A nonce with punctuation is refused.
            Assert.False(LobbyAnnouncementPolicy.TryParse("announce1|1000|nonce!|Hi", 1000, out _));
            // Sends need a 10-second gap: 100 then 109 is refused, 100 then 110 is allowed.
            Assert.False(LobbyAnnouncementPolicy.CanSend(100, 109));
            Assert.True(LobbyAnnouncementPolicy.CanSend(100, 110));
            // A sender's announcements need a 5-second gap to be accepted: 100 then 104 is
            // refused, 100 then 105 is accepted.
            Assert.False(LobbyAnnouncementPolicy.ShouldAcceptFromSender(100, 104));
            Assert.True(LobbyAnnouncementPolicy.ShouldAcceptFromSender(100, 105));
        }
    }
}
