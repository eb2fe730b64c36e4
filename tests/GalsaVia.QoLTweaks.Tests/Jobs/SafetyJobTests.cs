/*
 * Runs end-to-end scenarios against a scripted game scene to check the plug-in's moderation
 * features: helper grants, SteamID lookup, ban, kick and mute, clone alerts, player matching and
 * the community ban list merge. The last three tests instead call the policy classes directly with
 * fixed clock values. Every scene test goes through Play, which starts a GameScene in a throwaway
 * folder with a new lobby code, runs the job, and always quits the scene and deletes the folder
 * afterwards. Inside a job, ":" commands script joins, keys, clicks, waits and chat, while "/"
 * commands are typed as the local player's chat commands. Assertions then read chat rows, lobby
 * data, the ban list, the copy buffer, the last GUI pass or the host journal file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using GalsaVia.QoLTweaks.Core;
using GalsaVia.QoLTweaks.Example;
using PurrNet;
using Steamworks;
using BepInEx;
using UnityEngine;
using Xunit;

namespace GalsaVia.QoLTweaks.Tests.Jobs
{
    public class SafetyJobTests
    {
        /// <summary>
        /// Host is the local player's Steam id; Ann and Bob are ids for joined players. Host and
        /// Ann share the six-digit suffix 000001, so messages that show only "…000001" do not tell
        /// them apart by text alone.
        /// </summary>
        private const string Host = "76561198000000001";
        private const string Ann = "76561190000000001";
        private const string Bob = "76561190000000002";

        /// <summary>
        /// Shared by every test and bumped without a lock before each scene. This relies on xUnit's
        /// default of running the tests of one class one after another.
        /// </summary>
        private static ulong _lobbyCode = 109775242000000000UL;

        // Each session gets its own lobby, so the plug-in's per-lobby state (mutes, nonces) starts fresh.
        private static void Play(Action<GameScene> job, bool client = false)
        {
            // Guid format "N" gives 32 hex digits with no hyphens, so every run gets its own
            // folder under the temp path.
            string gameFolder = Path.Combine(Path.GetTempPath(), "qol-safety-" + Guid.NewGuid().ToString("N"));
            // The pre-increment means no two scenes in one test run share a lobby code, starting
            // one above the initial value.
            GameScene scene = GameScene.Start(new GameSceneOptions { GameFolder = gameFolder, Client = client, LobbyCode = ++_lobbyCode });
            try
            {
                job(scene);
            }
            finally
            {
                // Quitting sits in finally so a failed assertion still shuts the scene down, and
                // it comes before the recursive delete of the folder the scene was given.
                scene.Execute(":quit");
                Directory.Delete(gameFolder, true);
            }
        }

        /// <summary>
        /// Substring match over every chat row, so a row only needs to contain the text, not equal
        /// it.
        /// </summary>
        private static bool Chat(GameScene scene, string text) => scene.ChatRows().Any(row => row.Contains(text));

        /// <summary>
        /// On failure the message lists all current chat rows, one per line, to show what did
        /// appear.
        /// </summary>
        private static void Seen(GameScene scene, string text) =>
            Assert.True(Chat(scene, text), "no chat row with '" + text + "' in:\n" + string.Join("\n", scene.ChatRows()));

        /// <summary>
        /// Always reads from the current lobby, so it follows the fresh lobby each Play creates.
        /// </summary>
        private static string LobbyData(string key) => SteamMatchmaking.GetLobbyData(SteamStandIn.CurrentLobby, key);

        /// <summary>
        /// ToArray copies the list at call time; tests compare it in order with Assert.Equal.
        /// </summary>
        private static string[] Banned() => MonoSingleton<DataManager>.I.BanData.BanServerPlayers.ToArray();

        /// <summary>
        /// Checks only the most recent GUI pass, so it reports what the last drawn frame showed.
        /// </summary>
        private static bool Drew(string text) => EngineHost.LastGuiPass.Any(record => record.Text.Contains(text));

        // The verified roster is cached for 2 s of wall time; the stand-in's frame clock runs much faster.
        private static void RosterSettles() => PlayerIdentityEvidenceController.InvalidateRosterCache();

        /// <summary>
        /// Use this rather than a bare ":join" so the roster cache is dropped before the next
        /// command resolves player names.
        /// </summary>
        private static void Join(GameScene scene, string name, string steamId)
        {
            scene.Execute(":join " + name + " " + steamId);
            RosterSettles();
        }

        [Fact]
        public void HelperCommandsAndRosterButtonsPublishTheHelpersLobbyData()
        {
            Play(scene =>
            {
                Join(scene, "Ann", Ann);
                // A name that matches no verified current player is refused with a message and
                // changes no lobby data.
                scene.Execute("/helper add Nobody");
                Seen(scene, "Helpers: No verified current player matches 'Nobody'.");

                scene.Execute("/helper add Ann");
                Seen(scene, "Helpers: authorized Steam …000001.");
                // The value is pipe-joined with the host first, then each added helper.
                Assert.Equal(Host + "|" + Ann, LobbyData("galsavia_helpers"));
                scene.Execute("/helper list");
                Seen(scene, "Helpers: Steam …000001. One host-scoped list");
                scene.Execute("/helper remove Ann");
                Seen(scene, "Helpers: revoked Steam …000001.");
                // Removal must take Ann out of the published list while the host stays.
                Assert.DoesNotContain(Ann, LobbyData("galsavia_helpers"));

                // Clears the roster cache again before the GUI steps so the Host Tools rows
                // reflect the current players.
                RosterSettles();
                scene.Execute(":key Home");
                scene.Execute(":click Host Tools");
                // The row label is the two-digit row number, two spaces, then the name; Ann is row
                // 02 after the host's row.
                scene.Execute(":click #02  Ann");
                scene.Execute(":click Add Helper");
                // The roster button publishes under a second key, galsavia_mod_helpers, alongside
                // galsavia_helpers.
                Assert.Equal(Host + "|" + Ann, LobbyData("galsavia_mod_helpers"));
                scene.Execute(":click Clear All Helpers");
                Seen(scene, "Helpers: cleared. Only the host remains authorized.");
                Assert.DoesNotContain(Ann, LobbyData("galsavia_helpers"));
            });
        }

        [Fact]
        public void HelperNamedByTheHostGetsToastSafetyTabAndAccessAnswer()
        {
            Play(scene =>
            {
                // Runs as a client, so the lobby owner is a different id from Host and is read
                // from the lobby rather than assumed.
                string owner = SteamMatchmaking.GetLobbyOwner(SteamStandIn.CurrentLobby).ToString();
                scene.Execute(":key Home");
                // Before any helper data exists, the Home menu shows the normal Credits / Other
                // entry and no Safety tab.
                Assert.True(Drew("Credits / Other"));
                Assert.False(Drew("Safety"));

                // Publishes a helper list that names this client's Host id after the owner, as the
                // host would.
                scene.Execute(":lobby galsavia_helpers " + owner + "|" + Host);
                // The lease is stamped with the current Unix time because, as the policy test
                // below shows, a lease stays fresh for only 20 seconds.
                scene.Execute(":lobby galsavia_qol_moderation " + ModerationCapabilityPolicy.Build(owner, DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
                // Six seconds of scene time pass before the toast is expected to be drawn.
                scene.Execute(":wait 6");
                Assert.True(Drew("Helper tools are on for you in this lobby."));

                scene.Execute(":click Safety");
                scene.Execute(":click Check My Access");
                Seen(scene, "Helper / Safety access: this host added you as a Helper.");
            }, client: true);
        }

        [Fact]
        public void SidwhoListsLooksUpCopiesAndOpensTheSteamProfile()
        {
            Play(scene =>
            {
                Join(scene, "Ann", Ann);
                scene.Execute("/sidwho list");
                // Two rows: the host plus the one joined player.
                Seen(scene, "Lobby Safety: 2 verified player row(s).");
                scene.Execute("/sidwho Ann");
                Seen(scene, "Found player | row #2 | Ann");
                Seen(scene, "SteamID64: " + Ann + " | PlayerID 2");
                scene.Execute("/sidwho Zed");
                Seen(scene, "Couldn't find that player (No verified current player matches 'Zed'). Nothing was done.");
                scene.Execute("/sidwho copy Ann");
                // Contains rather than Equal, since the copy command may place more text than the
                // bare id in the buffer.
                Assert.Contains(Ann, GUIUtility.systemCopyBuffer);

                scene.Execute(":key Home");
                scene.Execute(":click Host Tools");
                scene.Execute(":click #02  Ann");
                // Emptied first because the chat command above already left Ann's id there; Equal
                // then proves the button wrote it.
                GUIUtility.systemCopyBuffer = string.Empty;
                scene.Execute(":click Copy SteamID64");
                Assert.Equal(Ann, GUIUtility.systemCopyBuffer);
                // The profile button's overlay call is observed through console output, so
                // Console.Out is swapped for a StringWriter for this one click.
                TextWriter console = Console.Out;
                var overlay = new StringWriter();
                Console.SetOut(overlay);
                try
                {
                    scene.Execute(":click Open Steam Profile");
                }
                finally
                {
                    // Restored in finally so a throwing click never leaves later output going into
                    // the StringWriter.
                    Console.SetOut(console);
                }
                Assert.Contains("ActivateGameOverlayToUser steamid " + Ann, overlay.ToString());
            });
        }

        [Fact]
        public void PlayerClaimingAnotherSteamIdRaisesTheMismatchAlert()
        {
            Play(scene =>
            {
                Join(scene, "Ann", Ann);
                // Mallory's game claims Bob's Steam id in its join; the connection is Mallory's own account.
                GameScene.Player mallory = scene.Join("Mallory", 76561190000000009UL);
                // Overwrites the panel's Steam id entry at the index of the new player's
                // NetworkTransform with Bob's id. The claimed id then differs from the
                // connection's own account.
                scene.Panel.PlayerSteamIDs[scene.Panel.PlayerTransforms.IndexOf(mallory.Controller.GetComponent<NetworkTransform>())] = Bob;
                RosterSettles();
                // The alert must show both as a chat row and as drawn GUI text after six seconds
                // of scene time.
                scene.Execute(":wait 6");
                Seen(scene, "GalsaVia found a player whose Steam ID doesn't match Steam's own record.");
                Assert.True(Drew("GalsaVia found a player whose Steam ID"));
            });
        }

        [Fact]
        public void SidBanNeedsPreviewAndExactConfirmThenSidUnbanLiftsIt()
        {
            Play(scene =>
            {
                Join(scene, "Ann", Ann);
                scene.Execute("/sidban Ann");
                // A plain player name is refused; only an incident ID, a full SteamID64 or a
                // unique suffix of six or more digits is accepted.
                Seen(scene, "SID ban: Use a clone incident ID, full SteamID64, or unique 6+ digit suffix.");
                scene.Execute("/sidban " + Ann);
                Seen(scene, "Ban preview for " + Ann + ": check their Steam profile");
                // A preview alone must not touch the ban list.
                Assert.Empty(Banned());
                scene.Execute("/sidban " + Ann + " confirm");
                Seen(scene, "SID ban: Banned Steam …000001.");
                Assert.Equal(new[] { Ann }, Banned());
                // Confirming the ban also removes the banned player from the lobby.
                Seen(scene, "Ann has left the lobby.");

                // The suffix resolves to Ann because she is the only banned id; the preview does
                // not lift anything.
                scene.Execute("/sidunban 000001");
                Seen(scene, "SID unban PREVIEW: " + Ann + ".");
                scene.Execute("/sidunban 000001 confirm");
                // Confirmation is matched against the previewed target, so repeating the suffix is
                // refused while the full SteamID64 on the next line goes through.
                Seen(scene, "SID unban: confirmation does not match the previewed target; no action was taken.");
                scene.Execute("/sidunban " + Ann + " confirm");
                Seen(scene, "SID unban: Ban lifted for Steam …000001.");
                Assert.Empty(Banned());
            });
        }

        [Fact]
        public void SidKickBansUntilThePlayerLeavesThenLiftsTheBan()
        {
            Play(scene =>
            {
                Join(scene, "Bob", Bob);
                scene.Execute("/sidkick " + Bob + " confirm");
                // Confirming with no earlier preview is rejected, so each confirm must follow its
                // own preview in the same lobby.
                Seen(scene, "SID kick: preview expired or lobby changed.");
                scene.Execute("/sidkick " + Bob);
                scene.Execute("/sidkick " + Bob + " confirm");
                Seen(scene, "SID kick: Kick started");
                Seen(scene, "Bob has left the lobby.");
                Seen(scene, "complete: the player left and the ban was lifted.");
                // A kick is carried out as a temporary ban; once the player has left, the ban list
                // is empty again.
                Assert.Empty(Banned());
                // The host journal is a JSON-lines file under the BepInEx root, in
                // GalsaViaQoLModSuite/trackers.
                string journal = File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "GalsaViaQoLModSuite", "trackers", "host-journal.jsonl"));
                Assert.Contains("Kick complete", journal);
            });
        }

        [Fact]
        public void SidMuteStopsRelayingThatPlayersChatUntilSidUnmute()
        {
            Play(scene =>
            {
                // The host drops an earlier lobby's mutes on its first member-data poll here, at most once per wall-clock second.
                Thread.Sleep(1100);
                Join(scene, "Ann", Ann);
                Join(scene, "Bob", Bob);
                scene.Execute("/sidmute " + Ann);
                scene.Execute("/sidmute " + Ann + " confirm");
                Seen(scene, "SID mute: Lobby-wide mute on");
                scene.Execute(":say Ann muted line");
                // A 600-character message is also checked: any relayed part of it would produce a
                // row containing "muted xxx".
                scene.Execute(":say Ann muted " + new string('x', 600));
                scene.Execute(":say Bob still heard");
                Assert.False(Chat(scene, "muted line"));
                Assert.False(Chat(scene, "muted xxx"));
                // Only the muted player is silenced; other players' chat still reaches the host.
                Seen(scene, "Bob: still heard");

                scene.Execute("/sidunmute " + Ann);
                scene.Execute("/sidunmute " + Ann + " confirm");
                Seen(scene, "SID unmute: Lobby-wide mute off");
                scene.Execute(":say Ann heard again");
                Seen(scene, "Ann: heard again");
            });
        }

        [Fact]
        public void HostToolsRowConfirmsKickAndMuteAfterTheirOwnPreview()
        {
            Play(scene =>
            {
                Join(scene, "Ann", Ann);
                Join(scene, "Bob", Bob);
                scene.Execute(":key Home");
                scene.Execute(":click Host Tools");
                // Each row action needs its own preview then confirm; selecting a different row
                // between them moves the target.
                scene.Execute(":click #02  Ann");
                scene.Execute(":click Preview Mute");
                scene.Execute(":click Confirm Mute");
                Seen(scene, "SID mute: Lobby-wide mute on");
                scene.Execute(":click #03  Bob");
                scene.Execute(":click Preview Kick");
                scene.Execute(":click Confirm Kick");
                Seen(scene, "SID kick: Kick started");
                Seen(scene, "Bob has left the lobby.");
            });
        }

        [Fact]
        public void GamesOwnBanButtonGoesThroughTheHostCheckAndJournal()
        {
            Play(scene =>
            {
                Join(scene, "Ann", Ann);
                // Presses the game's own ban button rather than a plug-in command, and the plug-in
                // must still apply and journal it.
                scene.Execute(":press ButtonBan");
                Seen(scene, "Player row ban");
                Assert.Equal(new[] { Ann }, Banned());
                string journal = File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "GalsaViaQoLModSuite", "trackers", "host-journal.jsonl"));
                // Exact JSON fragment, so the journal must write surface, action and targetSteamId
                // adjacent and in this order.
                Assert.Contains("\"surface\":\"Player row\",\"action\":\"ban\",\"targetSteamId\":\"" + Ann + "\"", journal);
            });
        }

        [Fact]
        public void HelpersNetworkCarriedRequestIsCheckedAndCarriedOutByTheHost()
        {
            Play(scene =>
            {
                Join(scene, "Ann", Ann);
                Join(scene, "Bob", Bob);
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Bob is not a helper, so his well-formed request must produce no result.
                scene.Execute(":say Bob " + ModerationProtocolPolicy.Build("mute", Ann, "none", now, "bobnonce0001"));
                Assert.False(Chat(scene, "Helper action done"));

                scene.Execute("/helper add Ann");
                // Each request carries its own nonce; a nonce this long passes the length check
                // that rejects "short" below.
                scene.Execute(":say Ann " + ModerationProtocolPolicy.Build("mute", Bob, "none", now, "annnonce0001"));
                Seen(scene, "Helper action done: Lobby-wide mute on");
                // The raw protocol text must never be shown as a chat row.
                Assert.False(Chat(scene, "!bsmod:"));
                scene.Execute(":say Bob after");
                // The helper's mute takes effect: Bob's later chat is dropped.
                Assert.False(Chat(scene, "Bob: after"));
            });
        }

        private static void CloneJoins(GameScene scene)
        {
            // Ann's join serves as a join under a different name, which must raise no alert.
            Join(scene, "Ann", Ann);
            scene.Execute(":wait 7");
            // The new player reuses the host's name, Galsa, under a different id ending 000003.
            Join(scene, "Galsa", "76561190000000003");
            scene.Execute(":wait 7");
        }

        [Fact]
        public void CloneShieldPostsAPublicAlertWhenANewPlayerCopiesAName()
        {
            Play(scene =>
            {
                // Messages already sent are skipped so the assertion only sees what this test
                // sent.
                int sentBefore = NetworkStandIn.Sent.Count;
                CloneJoins(scene);
                Seen(scene, "Galsa: [Clone Shield] Galsa (ID ...000001) was potentially cloned by Galsa (ID ...000003) (exact styled name).");
                // The alert must go out on the public text channel, not stay local.
                Assert.Contains(NetworkStandIn.Sent.Skip(sentBefore), sent => sent.channel == TextChannelManager.Channel);
                Assert.DoesNotContain(scene.ChatRows(), row => row.Contains("cloned by Ann"));
            });
        }

        [Fact]
        public void CloneIncidentIsListedThenResolvedForTheLobby()
        {
            Play(scene =>
            {
                CloneJoins(scene);
                scene.Execute("/sidlist");
                Seen(scene, "C001 | protected victim …000001 | suspect …000003 | exact styled name.");
                // The protected victim of an open incident cannot be banned.
                scene.Execute("/sidban " + Host);
                Seen(scene, "SID ban blocked: Steam …000001 is the protected victim");
                // An unknown incident id; no result is asserted, only that the status below still
                // counts one closed incident.
                scene.Execute("/sidincident C009 resolve");
                scene.Execute("/sidincident C001 resolve");
                Seen(scene, "C001 resolved. It clears for everyone with QoL");
                scene.Execute("/sidincident status");
                Seen(scene, "Clone incidents: 0 open, 1 closed locally.");
            });
        }

        [Fact]
        public void IdsyncReportsRefreshesAndRepairsPlayerMatching()
        {
            Play(scene =>
            {
                Join(scene, "Ann", Ann);
                scene.Execute("/idsync bogus");
                Seen(scene, "/idsync takes one word: status, refresh, repair, or request.");
                scene.Execute("/idsync request");
                // The host is not an assigned Helper, so request is refused here.
                Seen(scene, "Only an assigned Helper can ask the host to recheck player matches.");
                scene.Execute("/idsync refresh");
                Seen(scene, "Player list refreshed. No player action was taken.");
                // The recheck waits for a 500 ms wall-clock quiet window after the last roster change.
                Thread.Sleep(600);
                scene.Execute("/idsync repair");
                // After the quiet window, repair must not answer that the list is still settling.
                Assert.False(Chat(scene, "The player list is still settling."));
                scene.Execute("/idsync status");
                Seen(scene, "Player matching: healthy.");
            });
        }

        [Fact]
        public void CommunitySafetyListAddsOnlyMissingEntriesFromTheServedList()
        {
            // Binding to port 0 makes the OS pick a free port; the probe is stopped at once and
            // the port reused for the HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            // Ann is already banned locally by the time this is fetched, so only the second id and
            // its nick should be added; nicks pair with ids by index.
            string served = "{\"BanServerPlayers\":[\"" + Ann + "\",\"76561190000000077\"],\"BanServerPlayerNicks\":[\"Ann\",\"Spammer\"]}";
            // The thread answers exactly one request. HttpListenerException is swallowed so that
            // stopping the listener without any request still lets the thread end and Join return.
            var server = new Thread(() =>
            {
                try
                {
                    HttpListenerContext context = listener.GetContext();
                    byte[] body = Encoding.UTF8.GetBytes(served);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
                catch (HttpListenerException)
                {
                }
            });
            server.Start();
            Play(scene =>
            {
                // Points the plug-in's web requests at the local listener.
                EngineHost.WebBaseAddress = "http://127.0.0.1:" + port;
                Join(scene, "Ann", Ann);
                // Ann is banned first so the merge must skip an id already on the list.
                scene.Execute("/sidban " + Ann);
                scene.Execute("/sidban " + Ann + " confirm");
                scene.Execute("/communitybans refresh");
                Seen(scene, "Checking the Community Safety List now.");
                var clock = Stopwatch.StartNew();
                // Polls for up to 10 seconds of wall time, advancing the scene 0.1 seconds per
                // step until two bans exist. One more wait follows so any work after the last
                // addition can finish.
                while (Banned().Length < 2 && clock.Elapsed < TimeSpan.FromSeconds(10))
                    scene.Execute(":wait 0.1");
                scene.Execute(":wait 0.1");
                // The served addition is appended after the existing entry, and Ann is not
                // duplicated.
                Assert.Equal(new[] { Ann, "76561190000000077" }, Banned());
                Assert.Equal(new[] { "Ann", "Spammer" }, MonoSingleton<DataManager>.I.BanData.BanServerPlayerNicks);
                // A completed refresh leaves an attestation file at the suite's current path.
                Assert.True(File.Exists(ModSuitePaths.Current.AttestationPath));
                scene.Execute("/communitybans status");
                Seen(scene, "Community Safety List: up to date, 2 names.");
            });
            listener.Stop();
            server.Join();
        }

        [Fact]
        public void HelperRequestsNeedAFreshHostLeaseAndAWellFormedRequest()
        {
            long now = 1_000_000;
            string lease = ModerationCapabilityPolicy.Build(Host, now);
            // Built at time 1,000,000, the lease is fresh at 1,000,020 and stale at 1,000,021, so
            // freshness ends after 20 seconds.
            Assert.True(ModerationCapabilityPolicy.IsFresh(lease, Host, now + 20));
            Assert.False(ModerationCapabilityPolicy.IsFresh(lease, Host, now + 21));
            // A lease is bound to the host id it was built for.
            Assert.False(ModerationCapabilityPolicy.IsFresh(lease, Ann, now));
            // The network-transport form of a lease is not accepted by IsFresh.
            Assert.False(ModerationCapabilityPolicy.IsFresh(ModerationCapabilityPolicy.BuildNetworkTransport(Host, now), Host, now));

            // Member data round-trips action, target and incident id.
            Assert.True(ModerationProtocolPolicy.TryParseMemberData(ModerationProtocolPolicy.BuildMemberData("kick", Bob, "C7", now, "nonce1234"), out ModerationRequest request));
            Assert.Equal(("kick", Bob, "C7"), (request.Action, request.TargetSteamId, request.IncidentId));
            // A five-character nonce is too short, so building member data yields an empty string.
            Assert.Equal(string.Empty, ModerationProtocolPolicy.BuildMemberData("kick", Bob, "none", now, "short"));
            // A target that is a name rather than a SteamID64 makes the request fail to parse.
            Assert.False(ModerationProtocolPolicy.TryParse(ModerationProtocolPolicy.Build("kick", "Bob", "none", now, "nonce1234"), out _));
        }

        [Fact]
        public void KickLiftsItsBanOnlyOnceThePlayerIsGone()
        {
            // With 0 as the first argument, no elapsed ticks and no cancellation, the ban is
            // lifted.
            Assert.Equal(KickFollowUp.Unban, KickFollowUpPolicy.Decide(0, 0, false));
            // With 1 as the first argument, 5 seconds elapsed gives Wait, while 21 seconds below
            // gives FailTowardBan, keeping the ban.
            Assert.Equal(KickFollowUp.Wait, KickFollowUpPolicy.Decide(1, TimeSpan.FromSeconds(5).Ticks, false));
            Assert.Equal(KickFollowUp.FailTowardBan, KickFollowUpPolicy.Decide(1, TimeSpan.FromSeconds(21).Ticks, false));
            // The cancel flag gives Cancelled even when the other arguments would give Unban.
            Assert.Equal(KickFollowUp.Cancelled, KickFollowUpPolicy.Decide(0, 0, true));
        }

        [Fact]
        public void CommunityListOnlyAddsMissingPairsAndRejectsABadDocument()
        {
            // Existing id Ann plus served Ann and Bob yields one addition, Bob.
            Assert.True(CommunityBanListMergePolicy.TryBuildAdditions(new[] { Ann }, new[] { "Ann" }, new[] { Ann, Bob }, new[] { "Ann", "Bob" }, out CommunityBanAddition[] additions, out _));
            Assert.Equal(new[] { Bob }, additions.Select(addition => addition.SteamId));
            // A served list with a repeated id is rejected as a whole and the reason mentions
            // "duplicate".
            Assert.False(CommunityBanListMergePolicy.TryBuildAdditions(new string[0], new string[0], new[] { Bob, Bob }, new[] { "Bob", "Bob" }, out _, out string duplicate));
            Assert.Contains("duplicate", duplicate);
            // A served entry that is not a SteamID64 rejects the document.
            Assert.False(CommunityBanListMergePolicy.TryBuildAdditions(new string[0], new string[0], new[] { "not-an-id" }, new[] { "X" }, out _, out string invalid));
            Assert.Contains("invalid SteamID64", invalid);
            // Served ids with no matching nicks, one id against zero nicks, are rejected.
            Assert.False(CommunityBanListMergePolicy.TryBuildAdditions(new string[0], new string[0], new[] { Bob }, new string[0], out _, out _));
        }
    }
}
