/*
 * Checks the chat features end to end against a running game scene, and checks a few policy
 * classes directly. Most facts go through Play. Play sends EngineHost.Output into a StringWriter,
 * starts a GameScene in a fresh temporary folder, waits, and then runs the body. Its finally block
 * quits the scene, restores the writer and deletes the folder. Inside a body, colon lines drive
 * the simulated lobby and slash lines are chat commands. Results are read back from the last chat
 * row, the captured output, live UI objects or the written config file. The last two facts call
 * the policy types with no scene.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using GalsaVia.QoLTweaks.Core;
using GalsaVia.QoLTweaks.Example;
using PurrNet;
using PurrNet.Packing;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace GalsaVia.QoLTweaks.Tests.Jobs
{
    public class ChatJobTests
    {
        /// <summary>Starts the scene, lets the welcome notices arrive, and hands the body the game's output.</summary>
        private static void Play(Action<GameScene, StringWriter> body)
        {
            // The "N" format gives a GUID with no hyphens, so each run gets its own folder and its
            // own config files.
            string gameFolder = Path.Combine(Path.GetTempPath(), "qol-chat-" + Guid.NewGuid().ToString("N"));
            // The previous writer is kept so the finally block can put it back; otherwise later
            // tests would keep writing into this test's StringWriter.
            TextWriter console = EngineHost.Output;
            var output = new StringWriter();
            // The redirect happens before Start, so anything the scene writes from startup onwards
            // lands in the captured output.
            EngineHost.Output = output;
            GameScene scene = GameScene.Start(new GameSceneOptions { GameFolder = gameFolder });
            try
            {
                // Waiting here means the welcome rows already exist, so a body's first Last call
                // sees only rows the body itself caused.
                scene.Execute(":wait 5");
                body(scene, output);
            }
            finally
            {
                // The scene is quit before its folder is deleted, and this cleanup also runs when
                // an assertion in the body throws.
                scene.Execute(":quit");
                EngineHost.Output = console;
                // The recursive flag removes the folder together with the config files written
                // into it.
                Directory.Delete(gameFolder, true);
            }
        }

        private static void Run(GameScene scene, params string[] lines)
        {
            // Lines run in the given order, so a setting command placed before a say affects that
            // say.
            foreach (string line in lines)
                scene.Execute(line);
        }

        /// <summary>
        /// LINQ Last throws InvalidOperationException when there are no rows.
        /// </summary>
        private static string Last(GameScene scene) => scene.ChatRows().Last();

        /// <summary>
        /// The newest row is the last child; with no children the index becomes -1 and GetChild
        /// throws.
        /// </summary>
        private static TMP_Text LastRowText(Transform content) => content.GetChild(content.childCount - 1).GetComponent<TMP_Text>();

        /// <summary>
        /// Picks the single .cfg file that contains the Chat Readability section; Single throws if
        /// no file or several files match.
        /// </summary>
        private static string Config() => File.ReadAllText(Directory.GetFiles(BepInEx.Paths.ConfigPath, "*.cfg").Single(f => File.ReadAllText(f).Contains("[Chat Readability]")));

        [Fact]
        public void TimestampsCommandSwitchesFormatAndTurnsOff()
        {
            Play((scene, output) =>
            {
                Run(scene, ":join Ann", ":say Ann hello");
                // By default the stamp is 12-hour with AM or PM, and the hour may have one or two
                // digits, wrapped in size and colour tags before the name.
                Assert.Matches(@"^<size=\d+%><color=#[0-9A-F]{6}>\d{1,2}:\d{2} (AM|PM)</color></size> Ann: hello$", Last(scene));

                Run(scene, "/timestamps 24", ":say Ann again");
                // After switching to 24, the hour always has two digits and there is no AM/PM.
                Assert.Matches(@"^<size=\d+%><color=#[0-9A-F]{6}>\d{2}:\d{2}</color></size> Ann: again$", Last(scene));

                scene.Execute("/timestamps status");
                // The status reply reports chat stamps, join/leave stamps and the format.
                Assert.Matches(@"</size> Timestamps: chat=on, join/leave=on, format=24-hour\.$", Last(scene));

                Run(scene, "/timestamps off", ":say Ann plain");
                // With stamps off the row is the bare "Name: text", with no tags at all.
                Assert.Equal("Ann: plain", Last(scene));
                scene.Execute("/timestamps bogus");
                // An unknown argument is answered with the list of accepted arguments.
                Assert.Equal("Timestamps: use on, off, toggle, status, 12, 24, or reset.", Last(scene));
            });
        }

        [Fact]
        public void LeaveNoticeIsAddedUntilTurnedOff()
        {
            Play((scene, output) =>
            {
                // Bob joins as well, so someone is still present to leave after the notices are
                // turned off.
                Run(scene, ":join Ann", ":join Bob", ":leave Ann");
                Assert.EndsWith("</size> Ann has left the lobby.", Last(scene));

                // With no argument the command flips the setting, here from on to off.
                scene.Execute("/leavenotices");
                Assert.EndsWith("Leave Notices: off.", Last(scene));
                // The row count is compared instead of the last text, because when notices are off
                // a leave must add no row at all.
                int rows = scene.ChatRows().Count;
                scene.Execute(":leave Bob");
                Assert.Equal(rows, scene.ChatRows().Count);
                Assert.Contains("EnableLeaveNotifications = false", Config());
            });
        }

        [Fact]
        public void ReadabilityCommandsStyleRowsAndRefuseBadColours()
        {
            Play((scene, output) =>
            {
                UIManager ui = MonoSingleton<UIManager>.I;
                // The outline strength and colour are set before the say, so the new row is styled
                // when it is created.
                Run(scene, ":join Ann", "/chatoutline 60", "/chatoutlinecolor #ff8800", ":say Ann styled");
                TMP_Text row = LastRowText(ui.TextContentGlobalTransform);
                Color outline = row.GetComponent<Outline>().effectColor;
                // #ff8800 has green byte 0x88 = 136, so g ≈ 0.533, and blue byte 0 gives b = 0,
                // each checked to three decimals.
                Assert.Equal(136 / 255f, outline.g, 3);
                Assert.Equal(0f, outline.b, 3);
                Assert.NotNull(row.GetComponent<Shadow>());
                Assert.NotNull(ui.MessagePanel.transform.Find("GlobalScrollView/GalsaVia Chat Backdrop"));
                // The game's font-outline toggle refreshes the chat; styled rows keep their material and get no new one.
                ui.SetMessageFontOutline(true);
                // A wait follows each toggle so the chat refresh runs before the material is
                // sampled.
                scene.Execute(":wait 1");
                Material styled = row.fontSharedMaterial;
                // All loaded materials are counted here; the same count after the second refresh
                // means no new material was made.
                int materials = UnityEngine.Object.FindObjectsOfType<Material>().Length;
                ui.SetMessageFontOutline(false);
                scene.Execute(":wait 1");
                Assert.Same(styled, row.fontSharedMaterial);
                Assert.Equal(materials, UnityEngine.Object.FindObjectsOfType<Material>().Length);

                // The backdrop is toggled off. A strength of 5 is expected to become 25. "zzz"
                // must be refused and leave FF8800 stored. The black-outline colour is saved as a
                // separate key.
                Run(scene, "/chatbackdrop", "/chatoutline 5", "/chatoutlinecolor zzz", "/blackoutlinecolor #112233");
                Assert.Null(ui.MessagePanel.transform.Find("GlobalScrollView/GalsaVia Chat Backdrop"));
                // All rows are searched instead of Last, since another command runs after the
                // refused colour.
                Assert.Contains(scene.ChatRows(), r => r.EndsWith("Normal outline: use a six-character hex color like #000000, or status."));
                string config = Config();
                Assert.Contains("ChatOutlineIntensity = 25", config);
                // Colours are stored upper-case and without the '#'.
                Assert.Contains("ChatOutlineColor = FF8800", config);
                Assert.Contains("BlackChatOutlineColor = 112233", config);

                // The master switch is flipped off; rows said afterwards get no Outline component.
                scene.Execute("/chatreadability");
                Assert.EndsWith("Chat Readability: off.", Last(scene));
                scene.Execute(":say Ann plain");
                Assert.Null(LastRowText(ui.TextContentGlobalTransform).GetComponent<Outline>());
            });
        }

        [Fact]
        public void ChatSizeCommandsResizeOnRefreshAndVanillaRestores()
        {
            Play((scene, output) =>
            {
                UIManager ui = MonoSingleton<UIManager>.I;
                // The scroll view is two levels above the content transform.
                var scrollView = (RectTransform)ui.TextContentGlobalTransform.parent.parent;
                // A non-zero offset is set so the later checks can tell whether height changes
                // moved the view.
                scrollView.anchoredPosition = new Vector2(30f, 40f);
                Run(scene, ":join Ann", ":say Ann hello");
                TMP_Text row = LastRowText(ui.TextContentGlobalTransform);
                // The baselines are taken before any size command, so chatvanilla can be checked
                // against them.
                float font = row.fontSize, height = scrollView.rect.height;

                Run(scene, "/chatscale 120", "/chatfont 110", "/chatheight 130");
                // Percentages become factors: 120 scales the whole panel to 1.2, 110 multiplies
                // the existing row's font size, and 130 multiplies the scroll view height.
                Assert.Equal(1.2f, ui.MessagePanel.transform.localScale.x, 3);
                Assert.Equal(font * 1.1f, row.fontSize, 3);
                Assert.Equal(height * 1.3f, scrollView.rect.height, 3);

                // A word is refused, and the reply explains what the scale does.
                scene.Execute("/chatscale huge");
                Assert.Contains("Chat UI Scale grows the whole panel", Last(scene));
                // chatvanilla brings scale, font size and height back to the baselines taken
                // above.
                scene.Execute("/chatvanilla");
                Assert.Equal(1f, ui.MessagePanel.transform.localScale.x, 3);
                Assert.Equal(font, row.fontSize, 3);
                Assert.Equal(height, scrollView.rect.height, 3);

                // Height back to 100% under a scaled panel returns the scroll view to its own place.
                Run(scene, "/chatheight 130", "/chatscale 120", "/chatheight 100");
                // After the height returns to 100% under a scaled panel, the offset set earlier,
                // (30, 40), is expected again.
                Assert.Equal(30f, scrollView.anchoredPosition.x, 3);
                Assert.Equal(40f, scrollView.anchoredPosition.y, 3);

                // Scale back to 100% after the game window was resized keeps the panel on its anchors.
                var panel = (RectTransform)ui.MessagePanel.transform;
                Vector2 anchored = panel.anchoredPosition;
                scene.Execute("/chatscale 120");
                // The screen size changes between scaling up and scaling down, and ":wait 1" lets
                // a frame pass at the new size.
                Screen.width = 1280;
                Screen.height = 720;
                Run(scene, ":wait 1", "/chatscale 100");
                Assert.Equal(anchored.x, panel.anchoredPosition.x, 3);
                Assert.Equal(anchored.y, panel.anchoredPosition.y, 3);
            });
        }

        [Fact]
        public void ChatRowsRaisesTheGameLimitsButNeverLowersThem()
        {
            Play((scene, output) =>
            {
                GameSettings settings = ScriptableSingleton<GameSettings>.I;
                // One value sets both the global and the local history limits.
                scene.Execute("/chatrows 200");
                Assert.Equal((200, 200), (settings.GlobalMessageLimitCount, settings.LocalMessageLimitCount));
                // Writing the backing field directly imitates the game raising its own global
                // limit above the configured rows.
                settings._globalMessageLimitCount = 240;
                Assert.Equal(240, settings.GlobalMessageLimitCount);

                scene.Execute("/chatrows 10");
                // 10 is below the minimum and is reported as 25, with a warning about memory cost.
                Assert.EndsWith("Chat Rows: 25. Larger histories cost more UI memory/work in busy lobbies.", Last(scene));
                scene.Execute("/chatrows reset");
                // After reset the local limit is expected back at 150.
                Assert.Equal(150, settings.LocalMessageLimitCount);
            });
        }

        [Fact]
        public void LocalChatReachesFifteenMetresButNotTwenty()
        {
            Play((scene, output) =>
            {
                GameScene.Player ann = scene.Join("Ann", 76561198000000042UL);
                // Passing true also searches inactive children, so the bubble is found even before
                // it has been shown.
                TMP_Text bubble = ann.Controller.GetComponentInChildren<TextBubbleController>(true)._textBubble;
                void SayLocal(string text)
                {
                    // Builds the message as a client would send it: text and name as UTF-16 bytes,
                    // the local-chat flag, the sender's current position and the Steam id as a
                    // string.
                    BitData data = TextChannelManager.PackSendMessageAsync(Encoding.Unicode.GetBytes(text), Encoding.Unicode.GetBytes("Ann"), true, ann.Controller.transform.position, ann.SteamId.ToString());
                    // The packet goes straight to the generated handler as the server, with Ann as
                    // sender, with no real network.
                    scene.Chat.HandleRPCGenerated_0(new RPCPacket { data = data }, new RPCInfo { manager = NetworkManager.main, sender = ann.Id, asServer = true }, true);
                }

                // At 10 m the message shows in chat and in the bubble; at 20 m it shows in
                // neither, and the bubble keeps "near".
                Run(scene, ":move Ann 10 0 0");
                SayLocal("near");
                Assert.EndsWith("Ann: near", scene.ChatRows().Last());
                Assert.Equal("near", bubble.text);

                Run(scene, ":move Ann 20 0 0");
                SayLocal("far");
                Assert.DoesNotContain(scene.ChatRows(), r => r.EndsWith("far"));
                Assert.Equal("near", bubble.text);
            });
        }

        [Fact]
        public void LongChatLinesIdCardAndRoomNameTakeTheConfiguredLimit()
        {
            Play((scene, output) =>
            {
                // The line has 300 characters and ends in "Z", so any cut at the end makes the
                // assertion fail.
                string line = new string('x', 299) + "Z";
                scene.Execute(line);
                Assert.EndsWith(": " + line, Last(scene));

                PlayerData card = MonoSingleton<DataManager>.I.PlayerData;
                card.FavoriteQuote = new string('q', 1500);
                // GetPlayerIdInfo carries the quote as UTF-16 bytes; decoding them back must give
                // all 1500 characters.
                Assert.Equal(1500, Encoding.Unicode.GetString(card.GetPlayerIdInfo().FavoriteQuote).Length);

                var quoteField = new GameObject("InputField_FavoriteQuote").AddComponent<TMP_InputField>();
                var menu = new GameObject("MainMenu").AddComponent<MainMenuUIController>();
                menu.CreateSessionNameInputField = new GameObject("InputField_SesionName").AddComponent<TMP_InputField>();
                // The fields are created after startup; the empty command gives the scene a pass
                // in which both get the 4000 limit.
                scene.Execute(string.Empty);
                Assert.Equal((4000, 4000), (quoteField.characterLimit, menu.CreateSessionNameInputField.characterLimit));
            });
        }

        [Fact]
        public void ChatRowClicksCopyTextAndOpenLinksOnSecondShiftClick()
        {
            Play((scene, output) =>
            {
                // The message has bold tags and a link, so copying can be checked for tag removal
                // and for link extraction.
                Run(scene, ":join Ann", ":say Ann hello <b>there</b> see https://example.org/page ok");
                // A Ctrl-click copies the text without its rich-text tags.
                Run(scene, ":hold LeftControl", ":press hello", ":release LeftControl");
                Assert.Equal("hello there see https://example.org/page ok", GUIUtility.systemCopyBuffer);

                // The first Shift-click copies only the link and posts "Link copied"; nothing is
                // opened until the second Shift-click.
                Run(scene, ":wait 1", ":hold LeftShift", ":press hello");
                Assert.Equal("https://example.org/page", GUIUtility.systemCopyBuffer);
                Assert.Contains("Link copied", Last(scene));
                Assert.DoesNotContain("[Application.OpenURL]", output.ToString());
                Run(scene, ":wait 1", ":press hello", ":release LeftShift");
                // Opening a link is seen only as an "[Application.OpenURL]" line in the captured
                // output.
                Assert.Contains("[Application.OpenURL] https://example.org/page", output.ToString());

                // A plain left click on a verified sender's row opens that sender's ID card.
                Run(scene, ":wait 1", ":press hello");
                // The ID card shows the sender's name and its object is active.
                Assert.Equal("Ann", MonoSingleton<TemporaryPhoto>.I._nameText.text);
                Assert.True(MonoSingleton<TemporaryPhoto>.I.gameObject.activeSelf);

                // /copychat turns copying off, so the Ctrl-click leaves the link from before in
                // the clipboard.
                Run(scene, "/copychat", ":say Ann second line", ":hold LeftControl", ":press second line", ":release LeftControl");
                Assert.Equal("https://example.org/page", GUIUtility.systemCopyBuffer);
            });
        }

        [Fact]
        public void MentionsPingHighlightAndCompleteNames()
        {
            Play((scene, output) =>
            {
                // The mention of @Galsa marks the row with [PING], a highlight in the default
                // colour with "30" appended, and the EarnTicket sound.
                Run(scene, ":join Ann", ":join Bob", ":say Ann hi @Galsa");
                Assert.Contains("[PING]", Last(scene));
                Assert.Contains("<mark=#9B59B630>", Last(scene));
                Assert.Contains("[sfx] EarnTicket", output.ToString());

                // Bob's @lobby does not ping until Bob is added as a helper.
                scene.Execute(":say Bob @lobby now");
                Assert.DoesNotContain("[PING]", Last(scene));
                Run(scene, "/helper add Bob", "/setpingcolor #33ccff", "/pingsound click", ":say Bob @lobby again");
                // The new colour appears upper-cased in the mark tag, and the label is bold gold.
                Assert.Contains("<mark=#33CCFF30><b><color=#FFD700>[PING]", Last(scene));
                Assert.Equal(2, Regex.Matches(output.ToString(), @"\[sfx\] UIClick").Count); // the preview, then the ping

                // The bad colour is refused; with the sound off a mention is still labelled, but
                // the UIClick count stays at 2.
                Run(scene, "/setpingcolor nope", "/pingsound off", ":say Ann quiet @Galsa");
                Assert.Contains(scene.ChatRows(), r => r.EndsWith("Ping Mentions: expected a hex color like #9B59B6."));
                Assert.Contains("[PING]", Last(scene));
                Assert.Equal(2, Regex.Matches(output.ToString(), @"\[sfx\] UIClick").Count);

                // The GUI pass lists @Ann as a match for "@A", and Tab completes the draft with a
                // trailing space.
                Run(scene, ":draft hey @A", ":show");
                Assert.Contains("@Ann", EngineHost.DescribeLastGuiPass());
                scene.Execute(":key Tab");
                Assert.Equal("hey @Ann ", MonoSingleton<UIManager>.I.MessageInput.text);
            });
        }

        [Fact]
        public void ChatClickAndLimitRules()
        {
            // HasPayload and HasSafeUrl are always true here; only the button, modifiers, link
            // switch and sender binding vary.
            ChatClickDecision Click(bool right, bool shift, bool control, bool link = true, bool sender = false) =>
                ChatClickActionPolicy.Decide(new ChatClickContext { IsRightButton = right, ShiftHeld = shift, ControlHeld = control, HasPayload = true, LinkOpeningEnabled = link, HasSafeUrl = true, HasSenderBinding = sender });

            // Ctrl+left and plain right copy. Shift+left gives the guarded link unless linking is
            // off or Ctrl is also held. Plain left with no sender is ignored. Right+Ctrl is
            // denied.
            Assert.Equal(ChatClickAction.CopyMessage, Click(false, false, true).Action);
            Assert.Equal(ChatClickAction.CopyMessage, Click(true, false, false).Action);
            Assert.Equal(ChatClickAction.GuardedSafeLink, Click(false, true, false).Action);
            Assert.Equal(ChatClickAction.Denied, Click(false, true, false, link: false).Action);
            Assert.Equal(ChatClickAction.Denied, Click(false, true, true).Action);
            Assert.Equal(ChatClickAction.Ignore, Click(false, false, false).Action);
            Assert.Equal(ChatClickAction.Denied, Click(true, false, true).Action);

            // The expected pairs are 300 for (300, 100) and 250 for (50, 900).
            Assert.Equal(300, ChatHistoryLimitPolicy.ApplyConfiguredRows(300, 100));
            Assert.Equal(250, ChatHistoryLimitPolicy.ApplyConfiguredRows(50, 900));

            // InputField_Name gets 4000 whatever the arguments. The session name field takes the
            // third argument and LobbyChatBox the fourth. An unknown name gives null.
            Assert.Equal(4000, InputFieldLimitPolicy.GetLimit("InputField_Name", 5000, 10, 10));
            Assert.Equal(10, InputFieldLimitPolicy.GetLimit("InputField_SessionName", 5000, 10, 20));
            Assert.Equal(20, InputFieldLimitPolicy.GetLimit("LobbyChatBox", 5000, 10, 20));
            Assert.Null(InputFieldLimitPolicy.GetLimit("SearchField", 5000, 10, 20));
        }

        [Fact]
        public void ChatSizeTokensClampNumbersAndRefuseWords()
        {
            // "1.25" is read as a factor and becomes 125. "500%" is clamped to 200. A word fails.
            Assert.True(ChatAccessibilityScalePolicy.TryParseScaleToken("1.25", out int scale));
            Assert.Equal(125, scale);
            Assert.True(ChatAccessibilityScalePolicy.TryParseScaleToken("500%", out scale));
            Assert.Equal(200, scale);
            Assert.False(ChatAccessibilityScalePolicy.TryParseScaleToken("big", out _));
            // "on" gives 125, and "50" is raised to the 100 minimum for height.
            Assert.True(ChatWindowHeightPolicy.TryParseHeightToken("on", out int height));
            Assert.Equal(125, height);
            Assert.True(ChatWindowHeightPolicy.TryParseHeightToken("50", out height));
            Assert.Equal(100, height);
            // Outline strength 5 is raised to 25, the same value /chatoutline 5 wrote to the
            // config above.
            Assert.Equal(25, ChatReadabilityStylePolicy.ClampOutlineIntensityPercent(5));
        }
    }
}
