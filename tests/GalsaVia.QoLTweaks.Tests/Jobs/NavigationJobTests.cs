/*
 * Runs the plugin's navigation features end to end in a scripted game scene: the menu, the welcome
 * overlay, the guide, status, autocomplete, command routing, the lobby welcome notices, theme and
 * toast settings, and hotkey rebinding. The last three tests call the policy classes directly,
 * with no scene. Each scene test goes through Run, which gives the scene its own temporary game
 * folder. Run also points EngineHost.Output at a StringWriter so log lines can be asserted. The
 * helpers read EngineHost.LastGuiPass, so they only see what the most recent scene command drew.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalsaVia.QoLTweaks.Core;
using GalsaVia.QoLTweaks.Example;
using PurrNet;
using TMPro;
using UnityEngine;
using Xunit;

namespace GalsaVia.QoLTweaks.Tests.Jobs
{
    public class NavigationJobTests
    {
        /// <summary>
        /// Window identifiers, compared exactly with the Text of window records and with the Window
        /// of the records drawn inside them.
        /// </summary>
        private const string Menu = "#47058", Welcome = "#47062", Toasts = "#47063", Guide = "#47064";

        /// <summary>Starts the scene in a fresh game folder, runs the job, quits and cleans up; the log goes to a string.</summary>
        private static void Run(Action<GameScene, StringWriter> job, bool client = false)
        {
            // A new GUID per run keeps tests from sharing a saved config, so every test starts
            // from default settings such as the Home menu key.
            string folder = Path.Combine(Path.GetTempPath(), "qol-navigation-" + Guid.NewGuid().ToString("N"));
            var log = new StringWriter();
            // This is set before Start so that startup log lines also go into the writer the job
            // reads through log.ToString().
            EngineHost.Output = log;
            GameScene scene = GameScene.Start(new GameSceneOptions { GameFolder = folder, Client = client });
            try
            {
                job(scene, log);
            }
            finally
            {
                // Quit runs before the folder is deleted so the scene lets go of its files.
                // Console output is restored even when an assertion throws, so later tests don't
                // write into this test's writer.
                scene.Execute(":quit");
                EngineHost.Output = Console.Out;
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// True only if the latest GUI pass drew a window record with exactly this text; a window
        /// closed by the last command is absent.
        /// </summary>
        private static bool Shown(string window) => EngineHost.LastGuiPass.Any(r => r.Kind == "window" && r.Text == window);

        /// <summary>
        /// Returns the texts drawn inside the window in draw order, so index 0 is its first line,
        /// such as the title.
        /// </summary>
        private static List<string> In(string window) => EngineHost.LastGuiPass.Where(r => r.Window == window).Select(r => r.Text).ToList();

        private static string Cfg() => File.ReadAllText(Plugin.Instance.Config.ConfigFilePath);

        /// <summary>
        /// Counts chat rows that contain the text anywhere, so a fragment like "Tip: " matches any
        /// row with that substring.
        /// </summary>
        private static int Rows(GameScene scene, string text) => scene.ChatRows().Count(row => row.Contains(text));

        /// <summary>The ":click TEXT #N" that hits the first control containing TEXT after the label (rows share button texts).</summary>
        private static string ClickAfter(string label, string text)
        {
            // n counts every matching button or toggle from the start of the pass, including those
            // before the label, because the :click index runs over all matching controls. Once the
            // label is seen, seen stays true. Example: if two rows each draw a Save button and the
            // label belongs to the second row, the first Save is #1 and the second is #2, so the
            // method returns ":click Save #2".
            int n = 0;
            bool seen = false;
            foreach (GuiRecord r in EngineHost.LastGuiPass)
            {
                seen |= r.Kind == "label" && r.Text == label;
                if ((r.Kind == "button" || r.Kind == "toggle") && r.Text.Contains(text, StringComparison.OrdinalIgnoreCase))
                {
                    n++;
                    if (seen) return ":click " + text + " #" + n;
                }
            }
            throw new InvalidOperationException("no " + text + " after " + label);
        }

        /// <summary>The ":type N" prefix for the first text field after the label.</summary>
        private static string TypeAfter(string label)
        {
            // Unlike ClickAfter, n counts only the fields before the label and is zero-based, so
            // it is the index of the first field after the label. Example: two fields above the
            // label give ":type 2 ". The caller appends the text to type.
            int n = 0;
            bool seen = false;
            foreach (GuiRecord r in EngineHost.LastGuiPass)
            {
                seen |= r.Kind == "label" && r.Text == label;
                if (r.Kind != "field") continue;
                if (seen) return ":type " + n + " ";
                n++;
            }
            throw new InvalidOperationException("no field after " + label);
        }

        [Fact]
        public void QolMenuOpensFromHomeCommandAndStatsBarAndCloses() => Run((scene, log) =>
        {
            scene.Execute(":key Home");
            Assert.True(Shown(Menu));
            List<string> menu = In(Menu);
            Assert.Equal("▣ GalsaVia QoL Menu  v0.2.7", menu[0]);
            // SkipWhile drops the title and everything else before the "Main" tab, so the five tab
            // names are checked in order.
            Assert.Equal(new[] { "Main", "Toggles", "Customize", "Credits / Other", "Host Tools" }, menu.SkipWhile(t => t != "Main").Take(5));

            scene.Execute(":key Home");
            Assert.False(Shown(Menu));
            scene.Execute("/qm");
            Assert.True(Shown(Menu));
            Assert.Contains(In(Toasts), t => t.StartsWith("QoL menu toggled."));
            // The X is searched for after the menu title so that an X control drawn earlier in the
            // pass is not clicked.
            scene.Execute(ClickAfter("▣ GalsaVia QoL Menu  v0.2.7", "X"));
            Assert.False(Shown(Menu));
            scene.Execute(":click QoL Menu");
            Assert.True(Shown(Menu));
            scene.Execute("/qolmenu");
            Assert.False(Shown(Menu));
            // There are two slash commands here, so the key presses, the X button and the
            // stats-bar click toggle the menu without adding a chat row.
            Assert.Equal(2, Rows(scene, "QoL menu toggled. Use the GalsaVia window"));
        });

        [Fact]
        public void WelcomeOverlayShowsCurrentKeysOnceAndDontShowAgainSaves() => Run((scene, log) =>
        {
            // Six seconds of game time lets the overlay appear by itself. After Escape, a second
            // wait shows it is not offered again in the same visit.
            scene.Execute(":wait 6");
            Assert.Contains(In(Welcome), t => t.Contains("Home opens the QoL menu. Insert opens Style Helper."));
            scene.Execute(":key Escape");
            Assert.False(Shown(Welcome));
            scene.Execute(":wait 6");
            Assert.False(Shown(Welcome));

            // Rebinding first shows that the overlay text uses the current key rather than a fixed
            // Home.
            scene.Execute("/rebind qolmenu F2");
            scene.Execute("/welcome");
            Assert.Contains(In(Welcome), t => t.Contains("F2 opens the QoL menu."));
            scene.Execute(":click Don't show this again");
            Assert.False(Shown(Welcome));
            // This reads the config file on disk, so the choice must already be saved, not just
            // held in memory.
            Assert.Contains("EnableWelcomeOverlay = false", Cfg());
            Assert.Equal(1, Rows(scene, "Welcome Overlay off. Turn it back on in Toggles"));
            Assert.Contains(In(Toasts), t => t.StartsWith("Welcome Overlay off."));
        });

        [Fact]
        public void GuideOpensFromItsCommandsAndClosesWithCloseOrEscape() => Run((scene, log) =>
        {
            scene.Execute("/guide");
            List<string> guide = In(Guide);
            Assert.Equal("GalsaVia QoL guide", guide[0]);
            Assert.Contains("Your keys", guide);
            Assert.Contains(guide, t => t.StartsWith("Home opens the QoL menu."));
            scene.Execute(":click Close");
            Assert.False(Shown(Guide));

            scene.Execute("/faq");
            Assert.True(Shown(Guide));
            scene.Execute(":key Escape");
            Assert.False(Shown(Guide));
            // Both /guide and /faq post the "opened" row, while Close and Escape add none.
            Assert.Equal(2, Rows(scene, "GalsaVia guide opened."));
        });

        [Fact]
        public void StatusAnswersInChatAndLogsDetailsFromCommandAndMenu() => Run((scene, log) =>
        {
            scene.Execute("/rebind qolmenu F3");
            // Status posts a short answer in chat and writes the detailed line only to the log,
            // which the test reads through the redirected writer.
            scene.Execute("/qol status");
            Assert.Equal(1, Rows(scene, "F3 or /qolmenu opens QoL Menu."));
            Assert.Contains("QoL detailed status: GalsaVia QoL: AutomaticCleanup=on", log.ToString());
            Assert.Contains("QoLMenu=F3 or /qolmenu", log.ToString());

            scene.Execute("/bsqol commands");
            Assert.Equal(1, Rows(scene, "GalsaVia basics: F3 or /qolmenu"));
            Assert.Equal(1, Rows(scene, "Style: /style, /setname"));

            scene.Execute(":key F3");
            scene.Execute(":click Run QoL Status");
            // The two rows are the reply to /qol status and the reply to the menu button. The menu
            // also shows a note that the status went to local chat.
            Assert.Equal(2, Rows(scene, "GalsaVia QoL status:"));
            Assert.Contains(In(Menu), t => t.Contains("QoL status was sent to your local chat."));
        });

        [Fact]
        public void AutocompleteOffersMatchesTabFillsInputAndHidesHelperToolsFromPlayers() => Run((scene, log) =>
        {
            // The sent count is taken first so the test can show that Tab completes locally
            // without sending a network message.
            int sent = NetworkStandIn.Sent.Count;
            scene.Execute(":draft /qo");
            List<string> popup = EngineHost.LastGuiPass.Where(r => r.Kind == "button" && r.Text.StartsWith("/")).Select(r => r.Text).ToList();
            Assert.Contains("GalsaVia commands • Tab completes the first match", EngineHost.LastGuiPass.Select(r => r.Text));
            Assert.Contains(popup, t => t.StartsWith("/qolmenu - "));
            // Every suggestion must start with /bsqol, contain "qo" in any case, or start with
            // /selfmove; any other entry fails the test.
            Assert.All(popup, t => Assert.True(t.StartsWith("/bsqol") || t.Contains("qo", StringComparison.OrdinalIgnoreCase) || t.StartsWith("/selfmove")));

            scene.Execute(":key Tab");
            TMP_InputField input = MonoSingleton<UIManager>.I.MessageInput;
            // Tab fills in the command word of the first suggestion, which is the part of its
            // "/name - description" label before the first space.
            Assert.StartsWith(popup[0].Split(' ')[0], input.text);
            Assert.True(input.isFocused);
            Assert.Equal(sent, NetworkStandIn.Sent.Count);

            scene.Execute(":draft /he");
            // The scene runs as a client, and helper commands such as /helper and /sid are not
            // offered there.
            Assert.DoesNotContain(EngineHost.LastGuiPass, r => r.Text.StartsWith("/helper"));
            scene.Execute(":draft /sid");
            Assert.DoesNotContain(EngineHost.LastGuiPass, r => r.Text.StartsWith("/sid"));
        }, client: true);

        [Fact]
        public void KnownCommandsStayLocalAndUnknownSlashTextIsSentAsChat() => Run((scene, log) =>
        {
            // Joining a second player makes chat sends observable. The baseline count is taken
            // after the join, so only this test's sends are compared.
            scene.Join("Remy", 76561198000000042UL);
            int sent = NetworkStandIn.Sent.Count;
            // A dot before the slash still counts as a local command: nothing is sent and the
            // typed text never appears as a chat row.
            scene.Execute("./qm");
            Assert.Equal(sent, NetworkStandIn.Sent.Count);
            Assert.DoesNotContain(scene.ChatRows(), row => row.Contains("./qm"));
            Assert.Equal(1, Rows(scene, "QoL menu toggled."));
            Assert.Contains(In(Toasts), t => t.StartsWith("QoL menu toggled."));
            // The log names the handled command but leaves out its arguments.
            Assert.Contains("GalsaVia command handled locally: /qm (arguments redacted).", log.ToString());

            scene.Execute("/xyz hello");
            // Skip(sent) looks only at messages sent after the baseline, and one of them must be
            // on the text chat channel.
            Assert.Contains(NetworkStandIn.Sent.Skip(sent), s => s.channel == TextChannelManager.Channel);
            Assert.Equal(1, Rows(scene, "Galsa: /xyz hello"));
        });

        [Fact]
        public void LobbyVisitGetsTwoWelcomeNoticesAndAReconnectReturnStaysQuiet() => Run((scene, log) =>
        {
            // The first visit posts exactly one welcome line with the highlighted menu key and one
            // tip.
            scene.Execute(":wait 6");
            Assert.Equal(1, Rows(scene, "GalsaVia QoL v0.2.7: <b><color=#0B6FA4>HOME</color></b> opens QoL Menu."));
            Assert.Equal(1, Rows(scene, "Tip: "));

            // After a disconnect and sixty seconds, the log shows the scene and the same-lobby
            // return were detected. The counts stay at one, so no second welcome or tip is posted.
            scene.Execute(":disconnect");
            scene.Execute(":wait 60");
            Assert.Contains("playable scene confirmed", log.ToString());
            Assert.Contains("Welcome: Reconnect Guard returned you to the same lobby", log.ToString());
            Assert.Equal(1, Rows(scene, "GalsaVia QoL v0.2.7:"));
            Assert.Equal(1, Rows(scene, "Tip: "));
        }, client: true);

        [Fact]
        public void ThemeScaleAndToastSettingsSaveAndTakeEffect() => Run((scene, log) =>
        {
            scene.Execute(":key Home");
            scene.Execute(":click Credits / Other");
            // Picking a preset saves it to the config and marks it with a check in the menu.
            scene.Execute(":click Vanilla Cream OT");
            Assert.Contains("UiThemePreset = Vanilla Cream OT", Cfg());
            Assert.Contains("Vanilla Cream OT ✓", In(Menu));
            // Cycling from Vanilla Cream OT moves to Midnight Dock, and Next from Midnight Dock
            // wraps to the Harbor preset, as the last test checks.
            scene.Execute(":click Cycle Theme");
            Assert.Equal("Midnight Dock", GalsaViaUiTheme.Current.Key);
            scene.Execute(":click Reset to GalsaVia Harbor");
            Assert.Contains("UiThemePreset = GalsaVia Harbor", Cfg());

            scene.Execute(":click Customize");
            scene.Execute(TypeAfter("Toast reading time (seconds)") + "6");
            // The toast time row has the only "Save 2-15" button, so a plain click works. The two
            // scale rows share the "Save Auto/75-200" label and need ClickAfter.
            scene.Execute(":click Save 2-15");
            scene.Execute(TypeAfter("Toast size") + "150");
            scene.Execute(ClickAfter("Toast size", "Save Auto/75-200"));
            // Text that is not a number saves as 0, the Auto setting named on the button. The
            // later value of 120 then replaces it.
            scene.Execute(TypeAfter("GalsaVia menu scale") + "huge");
            scene.Execute(ClickAfter("GalsaVia menu scale", "Save Auto/75-200"));
            Assert.Contains("MenuUiScalePercent = 0", Cfg());
            scene.Execute(TypeAfter("GalsaVia menu scale") + "120");
            scene.Execute(ClickAfter("GalsaVia menu scale", "Save Auto/75-200"));
            string cfg = Cfg();
            Assert.Contains("ToastHoldSeconds = 6", cfg);
            Assert.Contains("ToastScalePercent = 150", cfg);
            Assert.Contains("MenuUiScalePercent = 120", cfg);
            // The confirmation toast is still shown after 5 seconds and gone after 7, which fits
            // the new 6-second hold.
            scene.Execute(":wait 5");
            Assert.Contains("Toasts now stay for 6 seconds.", In(Toasts));
            scene.Execute(":wait 2");
            Assert.DoesNotContain("Toasts now stay for 6 seconds.", In(Toasts));

            scene.Execute(":click Toggles");
            // While toasts are enabled the toggle reads On, and clicking it saves
            // EnableToastNotifications as false.
            scene.Execute(ClickAfter("Toast Pop-ups", "On"));
            Assert.Contains("EnableToastNotifications = false", Cfg());
            // The wait lets earlier toasts expire, so Shown(Toasts) reflects only the new command,
            // which still posts its chat row.
            scene.Execute(":wait 10");
            scene.Execute("/qm");
            Assert.Equal(1, Rows(scene, "QoL menu toggled."));
            Assert.False(Shown(Toasts));
        });

        [Fact]
        public void HotkeysRebindByNameCaptureAndMenuThenReset() => Run((scene, log) =>
        {
            // With no arguments, /rebind lists the current keys in chat.
            scene.Execute("/rebind");
            Assert.Equal(1, Rows(scene, "Your keys: QoL menu Home, Style Helper Insert, Fly End, Cleanup F8."));
            scene.Execute("/rebind qolmenu F1");
            Assert.Equal(1, Rows(scene, "QoL Menu is now bound to F1."));
            Assert.Contains("QolMenuKey = F1", Cfg());
            scene.Execute(":key Home");
            Assert.False(Shown(Menu));
            scene.Execute(":key F1");
            Assert.True(Shown(Menu));

            // Insert belongs to Style Helper, so the rebind is refused and QolMenuKey stays F1.
            scene.Execute("/rebind qolmenu Insert");
            Assert.Equal(1, Rows(scene, "Rebind: Insert is already bound to another GalsaVia hotkey"));
            // A name with no key starts capture: the next key press becomes the binding and Escape
            // cancels. A 16-second wait with no key press reaches the timeout, and nothing
            // changes.
            scene.Execute("/rebind fly");
            scene.Execute(":key F9");
            Assert.Equal(1, Rows(scene, "Noclip/Fly is now bound to F9."));
            scene.Execute("/rebind sweep");
            scene.Execute(":key Escape");
            Assert.Equal(1, Rows(scene, "Rebind cancelled for Run Cleanup."));
            scene.Execute("/rebind style");
            scene.Execute(":wait 16");
            Assert.Equal(1, Rows(scene, "Rebind timed out for Style Helper; nothing changed."));

            scene.Execute(":click Customize");
            scene.Execute(":click Rebind (F8)");
            scene.Execute(":key F7");
            Assert.Contains("ManualSweepKey = F7", Cfg());
            // Both the menu button and /rebind reset restore Home, Insert, End and F8.
            scene.Execute(":click Reset All Hotkeys to Defaults");
            string cfg = Cfg();
            Assert.Contains("QolMenuKey = Home", cfg);
            Assert.Contains("NoclipFlyKey = End", cfg);
            Assert.Contains("ManualSweepKey = F8", cfg);
            scene.Execute("/rebind reset");
            Assert.Equal(1, Rows(scene, "All GalsaVia keys are back to their defaults: QoL menu Home, Style Helper Insert, Fly End, Cleanup F8."));
        });

        [Fact]
        public void HotkeyRulesRejectClashesAndTypingKeysAndRepairSavedOnes()
        {
            // The second argument lists the keys held by the other hotkeys. A clash, or a letter
            // key that would fire while typing in chat, fails with a message.
            Assert.True(HotkeyRebindPolicy.TryValidateCandidate("F1", new[] { "Insert", "End", "F8" }, out _));
            Assert.False(HotkeyRebindPolicy.TryValidateCandidate("Insert", new[] { "Insert", "End", "F8" }, out string clash));
            Assert.Contains("already bound", clash);
            Assert.False(HotkeyRebindPolicy.TryValidateCandidate("A", new string[0], out string typing));
            Assert.Contains("while typing in chat", typing);
            // None is accepted even when another binding is also None, so unbound hotkeys don't
            // clash with each other.
            Assert.True(HotkeyRebindPolicy.TryValidateCandidate("None", new[] { "None" }, out _));

            var saved = new[]
            {
                new HotkeyBinding("QoL Menu", "Q", "Home"),
                new HotkeyBinding("Style Helper", "F5", "Insert"),
                new HotkeyBinding("Fly", "End", "End"),
                new HotkeyBinding("Cleanup", "End", "F8"),
            };
            // Result: the saved Q becomes Home; F5 is kept; of the two End bindings, the Fly one
            // ends as None and the Cleanup one keeps End. That gives two repair messages.
            HotkeyRepairResult repair = HotkeyConfigRepairPolicy.Repair(saved);
            Assert.Equal(new[] { "Home", "F5", "None", "End" }, repair.FinalKeys);
            Assert.Equal(2, repair.Messages.Count);
            // FindHolder matches keys without regard to case and returns the holder's name. It
            // returns null for None.
            Assert.Equal("Style Helper", HotkeyConfigRepairPolicy.FindHolder("f5", saved));
            Assert.Null(HotkeyConfigRepairPolicy.FindHolder("None", saved));
        }

        [Fact]
        public void WelcomeRulesOfferOncePerVisitAndKeepReconnectReturnsQuiet()
        {
            // The first case has no earlier visit and is offered. The second shares scene:3 but
            // has a different first part and is not offered. The third is a new scene and is
            // offered. With the setting off, the last case returns false.
            Assert.True(WelcomeOverlayPolicy.ShouldOffer(true, "steam:5|scene:3", ""));
            Assert.False(WelcomeOverlayPolicy.ShouldOffer(true, "steam:5|scene:3", "code:X|scene:3"));
            Assert.True(WelcomeOverlayPolicy.ShouldOffer(true, "steam:5|scene:4", "steam:5|scene:3"));
            Assert.False(WelcomeOverlayPolicy.ShouldOffer(false, "steam:5|scene:4", ""));

            // A quiet return needs the steam part to match both ids. The " 5" shows that
            // surrounding spaces are ignored, and a first part that is not steam is not quiet
            // here.
            Assert.True(WelcomeRepeatPolicy.IsQuietReconnectReturn("steam:5|scene:4", "5", " 5"));
            Assert.False(WelcomeRepeatPolicy.IsQuietReconnectReturn("steam:6|scene:4", "5", "5"));
            Assert.False(WelcomeRepeatPolicy.IsQuietReconnectReturn("visible|scene:4", "", ""));
            Assert.False(WelcomeRepeatPolicy.ShouldShowTip(true, false));
            Assert.True(WelcomeRepeatPolicy.ShouldShowTip(false, false));
            Assert.False(WelcomeRepeatPolicy.ShouldShowWelcome(true));
        }

        [Fact]
        public void CommandParsingToastAndLookRules()
        {
            // TryParse accepts one leading dot and splits the name from the arguments at the first
            // space. It rejects an empty name and text that doesn't start with the command.
            Assert.True(GalsaViaCommandRegistry.TryParse("./rebind fly F9", out string name, out string args));
            Assert.Equal(("rebind", "fly F9"), (name, args));
            Assert.False(GalsaViaCommandRegistry.TryParse("./", out _, out _));
            Assert.False(GalsaViaCommandRegistry.TryParse("hello /qm", out _, out _));

            // A leading slash with arguments toasts, a bare name with none does not, and sidkick
            // toasts only once its confirm argument is present.
            Assert.True(CommandToastPolicy.ShouldToastFirstMessage("/rebind", new[] { "qolmenu", "F1" }));
            Assert.False(CommandToastPolicy.ShouldToastFirstMessage("rebind", new string[0]));
            Assert.False(CommandToastPolicy.ShouldToastFirstMessage("sidkick", new[] { "123" }));
            Assert.True(CommandToastPolicy.ShouldToastFirstMessage("sidkick", new[] { "123", "confirm" }));

            // Hold time is capped at 15 seconds. ResolveScale turns 150 percent into 1.5, and with
            // 0 it derives 2 from a 2160-pixel height. Theme names are trimmed and matched without
            // regard to case, and unknown names fall back to the Harbor preset.
            Assert.Equal(15f, ToastPolicy.ClampHoldSeconds(40f));
            Assert.Equal(1.5f, ToastPolicy.ResolveScale(150, 720f));
            Assert.Equal(2f, ToastPolicy.ResolveScale(0, 2160f));
            Assert.Equal("Vanilla Cream OT", GalsaViaUiTheme.Normalize(" vanilla cream ot "));
            Assert.Equal("GalsaVia Harbor", GalsaViaUiTheme.Next("Midnight Dock"));
            Assert.Equal("GalsaVia Harbor", GalsaViaUiTheme.Normalize("Neon"));
        }
    }
}
