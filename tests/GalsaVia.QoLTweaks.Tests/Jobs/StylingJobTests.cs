/*
 * Drives a whole game scene through chat commands, key presses and clicks, then checks the name,
 * status and spoon tags, the Style Helper, templates, extra outfit slots, Work / Relax
 * attribution, the report and menu card, and easter eggs. Every test goes through Run, which gives
 * it a fresh game folder and always quits the scene afterwards. Do feeds input lines in order, and
 * Shown, In and LastRow read what the latest GUI pass and the chat produced. ShownName checks that
 * four places agree on the player's name before returning it, so every name assertion also checks
 * that they stay in step. Files written at shutdown are checked in Run's afterQuit step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BepInEx;
using GalsaVia.QoLTweaks.Core;
using GalsaVia.QoLTweaks.Example;
using PurrNet;
using UnityEngine;
using Xunit;

namespace GalsaVia.QoLTweaks.Tests.Jobs
{
    public class StylingJobTests
    {
        /// <summary>
        /// Window identifiers as GUI rows report them: Shown matches one against a window row's
        /// text, and In matches it against a row's window field.
        /// </summary>
        private const string StyleHelper = "#47057", Menu = "#47058", Report = "#47061", Toasts = "#47063";

        /// <summary>Starts the scene in a fresh game folder, runs the job, quits and cleans up.</summary>
        private static void Run(Action<GameScene> job, Action<string> afterQuit = null)
        {
            // A new GUID per run keeps each test's config, store and ledger files apart, so any
            // file found later belongs to this test alone.
            string folder = Path.Combine(Path.GetTempPath(), "qol-styling-" + Guid.NewGuid().ToString("N"));
            // Engine output goes to a private writer during the run and is set back to the console
            // in the finally block.
            var log = new StringWriter();
            EngineHost.Output = log;
            // The Work / Relax tracker is static and would keep the ledger of an earlier test's game folder.
            typeof(WorkRelaxRuntimeController).GetMethod("ResetUninitializedState", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, null);
            GameScene scene = GameScene.Start(new GameSceneOptions { GameFolder = folder });
            try
            {
                job(scene);
            }
            finally
            {
                // Quitting in finally runs even when an assertion fails, so shutdown work such as
                // saving the ledger happens before afterQuit reads the folder.
                scene.Execute(":quit");
                EngineHost.Output = Console.Out;
            }
            try
            {
                // afterQuit sees the folder only after the scene has quit, which is when the files
                // it checks have been written.
                afterQuit?.Invoke(folder);
            }
            finally
            {
                // The folder is deleted even when afterQuit fails, and the recursive delete
                // removes everything the game wrote under it.
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Runs each line through the scene in the given order. Empty strings are executed too, and
        /// the tests put one after a key press or click before reading the GUI.
        /// </summary>
        private static void Do(GameScene scene, params string[] lines)
        {
            foreach (string line in lines)
                scene.Execute(line);
        }

        /// <summary>
        /// True when the latest GUI pass drew a window row whose text is the identifier, so a
        /// window closed since then no longer counts.
        /// </summary>
        private static bool Shown(string window) => EngineHost.LastGuiPass.Any(r => r.Kind == "window" && r.Text == window);

        /// <summary>
        /// Gives the texts of every row drawn inside the window during the latest pass, in drawing
        /// order; Metric in the card test relies on that order.
        /// </summary>
        private static List<string> In(string window) => EngineHost.LastGuiPass.Where(r => r.Window == window).Select(r => r.Text).ToList();

        /// <summary>
        /// Last() throws when the chat has no rows, so this is called only after a command that
        /// answers in chat.
        /// </summary>
        private static string LastRow(GameScene scene) => scene.ChatRows().Last();

        /// <summary>The name as the game shows it on screen; the saved name, the chat's user name and the avatar's label must agree.</summary>
        private static string ShownName(GameScene scene)
        {
            string shown = MonoSingleton<UIManager>.I.PlayerText.text;
            Assert.Equal(shown, MonoSingleton<DataManager>.I.PlayerData.Name);
            Assert.Equal(shown, scene.Chat.UserName);
            Assert.Equal(shown, scene.LocalPlayer.PlayerNameText.text);
            return shown;
        }

        /// <summary>
        /// Reads the plugin's config file from disk, so it shows only values the plugin has already
        /// saved.
        /// </summary>
        private static string Cfg() => File.ReadAllText(Plugin.Instance.Config.ConfigFilePath);

        [Fact]
        public void StyleHelperOpensFromKeyCommandAndMenuAndIsRefusedWhenOff()
        {
            Run(scene =>
            {
                // Insert opens the Style Helper, and the window must list all nine controls.
                Do(scene, ":key Insert", "");
                Assert.True(Shown(StyleHelper));
                List<string> window = In(StyleHelper);
                foreach (string control in new[] { "Name Styler", "Status Styler", "Templates", "Detect Current", "Undo", "Redo", "Apply Name Styler", "Copy Name Style Text", "Clear Draft" })
                    Assert.Contains(control, window);

                // /styleui on an open window closes it and says so in chat.
                Do(scene, "/styleui");
                Assert.Contains("Style Helper closed.", LastRow(scene));
                // The Home menu offers a second way in, through its Open Style Helper button.
                Do(scene, ":key Home", "", ":click Open Style Helper", "");
                Assert.True(Shown(StyleHelper));

                Do(scene, "/sui");
                // With the setting off, both the key and the command are refused, and the refusal
                // shows in chat.
                Plugin.EnableStyleUi.Value = false;
                Do(scene, ":key Insert", "", "/styleui");
                Assert.False(Shown(StyleHelper));
                Assert.Contains("Style Helper is turned off.", LastRow(scene));
            });
        }

        [Fact]
        public void StyleCommandCopiesRichTextAndRefusesTooLongText()
        {
            Run(scene =>
            {
                // #83E is short hex, so each digit is doubled to #8833EE, and bold wraps outside
                // the colour. The copied text counts 3 + 9 + 9 + 8 + 4 = 33 characters against the
                // 4000 limit.
                Do(scene, "/style bold #83E Blue Star");
                Assert.Equal("<b><#8833EE>Blue Star</color></b>", GUIUtility.systemCopyBuffer);
                Assert.Contains("copied 33/4000 chars", LastRow(scene));

                // Each letter of a gradient gets its own colour tag: 300 letters make 5400 characters.
                Do(scene, "/style gradient #83E #A59 " + new string('x', 300));
                // Per letter that is 9 characters for the colour tag, 1 for the letter and 8 for
                // the closing tag, so 18 × 300 = 5400.
                Assert.Contains("generated text is too long (5400/4000)", LastRow(scene));
                // A refused style leaves the clipboard exactly as the earlier command set it.
                Assert.Equal("<b><#8833EE>Blue Star</color></b>", GUIUtility.systemCopyBuffer);
            });
        }

        [Fact]
        public void SetNameChangesSavedChatAndShownNameAndResetsToSteamName()
        {
            Run(scene =>
            {
                // A successful /setname must reach the shown label, the saved data, the chat name
                // and the avatar label, and also StatusBaseName in the config and PlayerData.json
                // in the save folder.
                Do(scene, "/setname Blue Star");
                Assert.Contains("name updated", LastRow(scene));
                Assert.Equal("Blue Star", ShownName(scene));
                Assert.Contains("StatusBaseName = Blue Star", Cfg());
                Assert.Contains("Blue Star", File.ReadAllText(Path.Combine(DataManager.SaveFolder, "PlayerData.json")));

                // reset goes back to the Steam account name.
                Do(scene, "/setname reset");
                Assert.Equal("Galsa", ShownName(scene));

                // A name that with the status tag passes the 4000-character limit changes nothing.
                Do(scene, "/status " + new string('s', 2500), "/setname " + new string('n', 2500));
                // 2500 name letters plus 2500 status letters already pass 4000, so the name is
                // refused while the status stays applied. That is why only the start of the shown
                // name is checked.
                Assert.Contains("display name is too long", LastRow(scene));
                Assert.StartsWith("Galsa", ShownName(scene));

                // The Style Helper's Apply goes the same way, with the drafted gradient.
                Do(scene, "/clearstatus", ":key Insert", "", ":type 0 Sky", ":click Apply Name Styler", "");
                // /clearstatus first leaves no tag, so the name can be compared exactly. :type 0
                // Sky fills field 0, and Apply sets the drafted gradient with one colour tag per
                // letter.
                Assert.Equal("<#0E6EED>S</color><#AA5599>k</color><#DD8855>y</color>", ShownName(scene));
            });
        }

        [Fact]
        public void StatusTagFollowsTheNameAndBackRestoresTheEarlierOne()
        {
            Run(scene =>
            {
                // The status tag follows the base name after a space.
                Do(scene, "/status Coding");
                Assert.Matches("^Galsa .*Coding", ShownName(scene));
                // /brb then /afk replace the tag twice, and /back restores the status from before
                // both, not the brb one.
                Do(scene, "/brb", "/afk");
                Assert.Contains("AFK", ShownName(scene));
                Do(scene, "/back");
                Assert.Contains("back restored Coding", LastRow(scene));
                Assert.Contains("Coding", ShownName(scene));

                // Hex input is stored in upper case. A value that is not hex is refused, and the
                // earlier colour stays.
                Do(scene, "/statuscolor #00ff00");
                Assert.Contains("#00FF00", ShownName(scene));
                Do(scene, "/statuscolor green-ish");
                Assert.Contains("expected a hex color", LastRow(scene));
                Assert.Contains("#00FF00", ShownName(scene));

                // Clearing the status leaves only the base name.
                Do(scene, "/clearstatus");
                Assert.Equal("Galsa", ShownName(scene));
            });
        }

        [Fact]
        public void SpoonsTagShowsCountAndMoodAndHides()
        {
            Run(scene =>
            {
                // The tag ends in [count/5label]. Closing colour tags are stripped before the
                // comparison, so only the text is checked.
                Do(scene, "/spoons 3", "/setmood tired");
                Assert.EndsWith("[3/5tired]", ShownName(scene).Replace("</color>", string.Empty));
                // Only 0 through 5 or off are accepted, and a word gets the usage hint.
                Do(scene, "/spoons lots");
                Assert.Contains("use /spoons 0 through /spoons 5", LastRow(scene));
                // off hides the tag but leaves the count and the label saved in the config.
                Do(scene, "/spoons off");
                Assert.Equal("Galsa", ShownName(scene));
                Assert.Contains("SpoonCount = 3", Cfg());
                Assert.Contains("SpoonLabel = tired", Cfg());
            });
        }

        [Fact]
        public void TemplateSavesTheNameStyleAndLoadAppliesIt()
        {
            Run(scene =>
            {
                // Saving to template slot 2 stores the drafted plain text, not the generated rich
                // text, under a PlayerPrefs key named for the slot.
                Do(scene, ":key Insert", "", ":type 0 Sky", ":click Templates", ":click Save 2", "");
                Assert.Equal("Sky", PlayerPrefs.GetString("GalsaViaQoL.StyleTemplate.2.Text"));
                // A different name is applied first, so the load below is what brings the Sky
                // gradient back.
                Do(scene, ":click Name Styler", "", ":type 0 Other", ":click Apply Name Styler", "");
                Assert.Contains(">O<", ShownName(scene));

                // Loading slot 2 applies it at once, with the same gradient that Apply produced in
                // the name test.
                Do(scene, ":click Templates", "", ":click Load 2", "");
                Assert.Equal("<#0E6EED>S</color><#AA5599>k</color><#DD8855>y</color>", ShownName(scene));
            });
        }

        [Fact]
        public void ExtraOutfitSlotKeepsItsOwnOutfitInTheStore()
        {
            Run(scene =>
            {
                // Opening the avatar panel shows the ready toast and a style dropdown with nine
                // entries.
                Do(scene, ":press ButtonAvatar", "");
                Assert.Contains(In(Toasts), text => text.StartsWith("Your extra outfit slots are ready"));
                CustomizationUIController customization = MonoSingleton<CustomizationUIController>.I;
                Assert.Equal(9, customization._styleDropdownPanel.transform.childCount);

                // Picking slot 5 saves the worn native slot and keeps the panel open; the player's edit then closes into slot 5.
                Do(scene, ":press StyleSlot_5", ":press HatShape4");
                Assert.True(customization._avatarPanel.activeSelf);
                Do(scene, ":press ButtonCloseAvatar", "");
                Assert.False(customization._avatarPanel.activeSelf);
                // The closed edit is worn: the live customization now has hat shape 4.
                Assert.Equal(4, scene.Chat.MainCustomizationController._customizationData.OutfitToShapeAndColors[OutfitType.Hat].ShapeIndex);

                // Single throws unless there is exactly one .store file under the BepInEx config
                // path.
                string store = File.ReadAllText(Directory.GetFiles(Paths.ConfigPath, "*.store").Single());
                // The store records slot 5 as selected=4 and holds six payload lines, of which
                // index 1 must carry data.
                Assert.Contains("selected=4", store);
                string[] payloads = store.Split('\n').Where(line => line.StartsWith("payload=")).ToArray();
                Assert.Equal(6, payloads.Length);
                Assert.True(payloads[1].Length > "payload=".Length);
                // None of the game's own saved outfits has hat shape 4, so the edit lives only in
                // the extra slot's store.
                Assert.DoesNotContain(MonoSingleton<DataManager>.I.PlayerDataZip.CustomizationDataIDs, ids => ids.OutfitToShapeAndColors[OutfitType.Hat].ShapeIndex == 4);
            });
        }

        /// <summary>A study pomodoro of the given length runs to its end in game time.</summary>
        private static void RunPomodoro(GameScene scene, int seconds)
        {
            // State is set on the controller directly rather than through buttons. Waiting one
            // second past the length lets the timer finish.
            PomodoroController pomodoro = MonoSingleton<PomodoroController>.I;
            pomodoro.PomodoroType = PomodoroType.Study;
            pomodoro.RemainingSeconds = seconds;
            pomodoro.IsPaused = false;
            Do(scene, ":wait " + (seconds + 1));
        }

        /// <summary>
        /// Single throws unless exactly one work-relax ledger exists in the trackers folder.
        /// </summary>
        private static string Ledger(string folder) => File.ReadAllText(Directory.GetFiles(Path.Combine(folder, "BepInEx", "GalsaViaQoLModSuite", "trackers"), "work-relax-*.json").Single());

        [Fact]
        public void WorkRelaxModeLabelsTheGamesStatisticsInTheLedger()
        {
            Run(scene =>
            {
                // 60 seconds run in Relax, then the WORK button switches modes and 30 seconds run
                // in Work. An unknown mode gets the usage line.
                Do(scene, "/relaxon");
                Assert.Contains(In(Toasts), text => text.StartsWith("Relax mode:"));
                RunPomodoro(scene, 60);
                Do(scene, ":click WORK", "");
                Assert.Contains(In(Toasts), text => text.StartsWith("Work mode:"));
                RunPomodoro(scene, 30);
                Do(scene, "/mode nap");
                Assert.Contains("Usage: /mode work|relax", LastRow(scene));
            }, folder =>
            {
                // Saved at shutdown: the last mode and each pomodoro's time under the mode it ran in.
                using var ledger = JsonDocument.Parse(Ledger(folder));
                // The saved mode is the last one set, Work.
                Assert.Equal("Work", ledger.RootElement.GetProperty("mode").GetString());
                // ToDictionary throws on a repeated mode, so each mode must have just one
                // TotalFocusDuration event that holds all of that mode's time.
                var focus = ledger.RootElement.GetProperty("events").EnumerateArray()
                    .Where(e => e.GetProperty("metric").GetString() == "TotalFocusDuration")
                    .ToDictionary(e => e.GetProperty("mode").GetString(), e => e.GetProperty("amount").GetDouble());
                Assert.Equal(new[] { "Relax", "Work" }, focus.Keys.OrderBy(k => k));
                // Each pomodoro's length is allowed a tolerance of 0.1 seconds.
                Assert.InRange(focus["Relax"], 59.9, 60.1);
                Assert.InRange(focus["Work"], 29.9, 30.1);
            });
        }

        [Fact]
        public void ReportWindowFiltersAndRelabelsWhatTheGameCounted()
        {
            Run(scene =>
            {
                RunPomodoro(scene, 30);
                // The report opens from the Statistics panel after a 30-second pomodoro.
                Do(scene, ":press Statistics", ":press GALSAVIA REPORT", ":wait 1");
                Assert.True(Shown(Report));
                // The Work view shows the pomodoro's 30.03 seconds as attributed time.
                Do(scene, ":click WORK #2", ":wait 1");
                Assert.Contains("Pomodoro time: 30.03 seconds  -  Attributed", In(Report));

                // Relabelling the newest Work session to Relax leaves the Work view empty; the game's stats stay.
                Do(scene, ":click Relax #2", ":wait 1");
                // Only the mod's label changes: the game's TotalFocusDuration stays between 30 and
                // 30.1.
                Assert.Contains("Pomodoro time: 0 seconds  -  Attributed", In(Report));
                Assert.InRange(MonoSingleton<DataManager>.I.StatisticsData.TotalFocusDuration, 30f, 30.1f);

                // After closing, the Home menu's button opens the same report.
                Do(scene, ":click Close", "", ":key Home", ":click Open GalsaVia Report", ":wait 1");
                Assert.True(Shown(Report));
            });
        }

        [Fact]
        public void FocusPulseCardReadsTheGamesStatistics()
        {
            Run(scene =>
            {
                // A study pomodoro of the game's length and a checked to-do; the game unlocks its first-focus and first-to-do achievements.
                Do(scene, ":press ButtonStartStudy", ":wait 1501", ":press ButtonCheckTodo");

                Do(scene, ":key Home", "");
                List<string> card = In(Menu);
                // Each metric's value is the row drawn right after its title. IndexOf gives -1 for
                // a missing title, which would read the first row instead.
                string Metric(string title) => card[card.IndexOf(title) + 1];
                // The 1501-second wait covers the study session, which the card shows as 0h 25m.
                Assert.Equal("0h 25m", Metric("Total focus"));
                Assert.Equal("1", Metric("Today's sessions"));
                Assert.Equal("1", Metric("Task checks recorded"));
                // Achievements are counted only on Refresh. After that, 2 of 4 are unlocked: the
                // two firsts earned above.
                Assert.Equal("Press Refresh to count", Metric("Achievements unlocked"));

                Do(scene, ":click Refresh", "");
                card = In(Menu);
                Assert.Equal("2 / 4", Metric("Achievements unlocked"));
            });
        }

        [Fact]
        public void EasterEggsCountOnceAndTheJokeLineIsSentOnce()
        {
            Run(scene =>
            {
                // These are the first three chat rows of the fresh game. The second /boop repeats
                // the find without counting it, and /sagewave is a second egg.
                Do(scene, "/boop", "/boop", "/sagewave");
                List<string> rows = scene.ChatRows().ToList();
                Assert.Contains("New GalsaVia easter egg found: the respectful server boop. Eggs found: 1.", rows[0]);
                Assert.Contains("already found: the respectful server boop. Eggs found: 1.", rows[1]);
                Assert.Contains("Eggs found: 2.", rows[2]);
                // The total in PlayerPrefs counts distinct eggs only.
                Assert.Equal(2, PlayerPrefs.GetInt("GalsaViaQoL.EasterEggs.Total"));
                Do(scene, "/bluedevdebug");
                Assert.Contains("/bluedevdebug was removed", LastRow(scene));

                // Messages sent before the clicks are skipped, so only the Credits joke is
                // counted: two presses send one message on the text channel.
                int sent = NetworkStandIn.Sent.Count;
                Do(scene, ":key Home", ":click Credits", "", ":click DO NOT PRESS", "", ":click DO NOT PRESS", "");
                Assert.Single(NetworkStandIn.Sent.Skip(sent), message => message.channel == TextChannelManager.Channel);
                Assert.Contains("Galsa: @Blue I found the tiny GalsaVia lobby joke :3", LastRow(scene));
            });
        }

        [Fact]
        public void StyleBuilderModesAndRefusals()
        {
            // Flags combine, with bi giving bold outside italic outside the colour. STATUS wraps
            // the text in parentheses, and a gradient over two letters gives each letter one end
            // colour while leaving the space untagged.
            Assert.Equal("<b><i><#8833EE>Hi there</color></i></b>", RichTextStyleBuilder.TryBuild("bi #83E Hi there").GeneratedText);
            Assert.Equal("<#FFD45D>(BRB)</color>", RichTextStyleBuilder.TryBuild("STATUS #FFD45D BRB").GeneratedText);
            Assert.Equal("<#000000>a</color> <#FFFFFF>b</color>", RichTextStyleBuilder.TryBuild("gradient #000 #FFF a b").GeneratedText);
            // A colour name is not hex and is refused, and an unknown mode fails.
            Assert.StartsWith("Style Helper: expected a hex color", RichTextStyleBuilder.TryBuild("color blue Hi").Message);
            Assert.False(RichTextStyleBuilder.TryBuild("sparkle #83E Hi").Success);
            // The raw text <#8833EE>abc</color> is 9 + 3 + 8 = 20 characters, one past the limit
            // of 19. So RawLength reports 20 and Success is false.
            RichTextStyleResult tooLong = RichTextStyleBuilder.TryBuild("color #83E abc", 19);
            Assert.Equal(20, tooLong.RawLength);
            Assert.False(tooLong.Success);
        }

        [Fact]
        public void DisplayNameComposesWithinTheLimitAndRefusesUnbalancedParts()
        {
            // Base, status and spoon parts join within 100. A limit one below the composed length
            // makes the same parts too long.
            Assert.True(DisplayNameMutationPolicy.TryCompose("Blue", " (Coding)", " [3/5sp]", 100, out string name, out _));
            Assert.StartsWith("Blue", name);
            Assert.False(DisplayNameMutationPolicy.TryCompose("Blue", " (Coding)", " [3/5sp]", name.Length - 1, out _, out string tooLong));
            Assert.Contains("display name is too long", tooLong);
            // An opening tag without its close is refused with a Status Helper message, and a base
            // made only of spaces is refused too.
            Assert.False(DisplayNameMutationPolicy.TryCompose("<b>Blue", null, null, 100, out _, out string unbalanced));
            Assert.StartsWith("Status Helper: name rich text is not balanced.", unbalanced);
            Assert.False(DisplayNameMutationPolicy.TryCompose("  ", null, null, 100, out _, out _));
        }
    }
}
