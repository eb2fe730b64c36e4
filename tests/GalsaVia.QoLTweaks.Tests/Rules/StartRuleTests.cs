/*
 * Unit checks for the plugin's small start-up rules. Each case calls a static policy or a fresh
 * instance with fixed numbers and asserts the exact result, so these tests define the expected
 * ranges, margins and call order. Together they cover plugin compatibility, window placement, the
 * run marker, shutdown claims and several clamps and parsers. No test shares state with another.
 */
using System;
using GalsaVia.QoLTweaks.Core;
using Xunit;

namespace GalsaVia.QoLTweaks.Tests.Rules
{
    public class StartRuleTests
    {
        [Fact]
        public void CompatibilityStandsDownOnlyWhatTheSettingsAsk()
        {
            // The plugin's own sweep GUID alone triggers nothing: every feature stays allowed and
            // no reason is recorded.
            var none = PluginCompatibility.Evaluate(new[] { "com.galsavia.sweep" }, true, false, true);
            Assert.True(none.AutoSweepAllowed && none.ManualSweepAllowed && none.ChatTweaksAllowed && none.HostHealthRepairsAllowed);
            Assert.Empty(none.Reasons);

            // Four foreign GUIDs; with the first flag set, each one adds exactly one reason,
            // giving the count of 4 asserted below.
            var guids = new[] { "com.othermod.sweep", "com.x.Simple_QOL", "com.x.desync", "com.examplemodder.chalky" };
            var strict = PluginCompatibility.Evaluate(guids, true, false, true);
            Assert.False(strict.AutoSweepAllowed);
            Assert.False(strict.ManualSweepAllowed);
            Assert.False(strict.ChatTweaksAllowed);
            Assert.False(strict.HostHealthRepairsAllowed);
            Assert.True(strict.ChalkyLoaded && strict.DesyncLoaded && !strict.HushLoaded);
            Assert.Equal(4, strict.Reasons.Count);

            // The same GUIDs with the flags flipped leave the sweeps and chat allowed, so standing
            // down depends on the settings and not only on which mods are present.
            var lenient = PluginCompatibility.Evaluate(guids, false, true, false);
            Assert.True(lenient.AutoSweepAllowed && lenient.ManualSweepAllowed && lenient.ChatTweaksAllowed);
            Assert.Equal(new[] { "Simple_QOL" }, PluginCompatibility.DetectHelperLikeMods(guids));
            // Two GUIDs that differ only by prefix and case are reported once, as "TogetherPlus".
            Assert.Equal(new[] { "TogetherPlus" }, PluginCompatibility.DetectHelperLikeMods(new[] { "a.togetherplus", "b.TogetherPlus" }));
        }

        [Fact]
        public void WindowFitKeepsMarginsAndUsesComfortSizeOnFirstOpen()
        {
            // 1920 minus a 10-unit margin on each side gives 1900.
            Assert.Equal(1900f, WindowFitPolicy.GetUsableWidth(1920f));
            // The window asks for 500x300 but comes back at 920x640. X is pulled left to 1920 - 10
            // - 920 = 990, and the negative Y is raised to the 10 margin.
            var moved = WindowFitPolicy.FitToScreen(1800f, -50f, 500f, 300f, 920f, 640f, 1920f, 1080f);
            Assert.Equal((990f, 10f, 920f, 640f), (moved.X, moved.Y, moved.Width, moved.Height));
            // On an 800x600 screen, a 2000x2000 request shrinks to 800 - 20 = 780 by 600 - 20 =
            // 580 and sits at the margin.
            var tiny = WindowFitPolicy.FitToScreen(0f, 0f, 2000f, 2000f, 920f, 640f, 800f, 600f);
            Assert.Equal((10f, 10f, 780f, 580f), (tiny.X, tiny.Y, tiny.Width, tiny.Height));

            // With the second argument false, the saved rectangle is ignored. A 1390x1060 size is
            // centred: (1920 - 1390) / 2 = 265 and (1080 - 1060) / 2 = 10.
            var first = WindowFitPolicy.FitForOpen(GalsaViaPublicWindow.QolMenu, false, 120f, 95f, 960f, 720f, 920f, 640f, 1920f, 1080f);
            Assert.Equal((265f, 10f, 1390f, 1060f), (first.X, first.Y, first.Width, first.Height));
            // With the second argument true, the saved rectangle 120, 95, 960x720 already fits and
            // is returned unchanged.
            var reopen = WindowFitPolicy.FitForOpen(GalsaViaPublicWindow.StyleHelper, true, 120f, 95f, 960f, 720f, 920f, 640f, 1920f, 1080f);
            Assert.Equal((120f, 95f, 960f, 720f), (reopen.X, reopen.Y, reopen.Width, reopen.Height));
        }

        [Fact]
        public void RunMarkerRoundTripsAndClassifiesThePriorRun()
        {
            // The run starts with a heartbeat of 200. WithHeartbeat moves it to 300 and keeps pid
            // 42 and start 100, and Serialize then TryParse must round-trip those values.
            var running = SessionRunMarkerPolicy.CreateRunning("0.2.7", 42, 100L, 200L, "runtime");
            Assert.True(SessionRunMarkerPolicy.TryParse(SessionRunMarkerPolicy.Serialize(SessionRunMarkerPolicy.WithHeartbeat(running, 300L, "runtime")), out var parsed));
            Assert.Equal((42, 100L, 300L, false), (parsed.ProcessId, parsed.StartedUtcTicks, parsed.HeartbeatUtcTicks, parsed.CleanClose));
            // A version=2 marker is refused even when its fields are well formed, and so is free
            // text.
            Assert.False(SessionRunMarkerPolicy.TryParse("version=2\npid=1\nstarted=1\nheartbeat=1\nstate=running", out _));
            Assert.False(SessionRunMarkerPolicy.TryParse("garbage", out _));

            var closed = SessionRunMarkerPolicy.CreateCleanClose(running, 400L);
            // The closed marker classifies as CleanClose whatever the two flags are. The running
            // marker gives StillRunning, Unclean or Uncertain depending on the flags and on the
            // current ticks (500 or 150).
            Assert.Equal(SessionRunClassification.CleanClose, SessionRunMarkerPolicy.ClassifyPrior(closed, 500L, false, false));
            Assert.Equal(SessionRunClassification.StillRunning, SessionRunMarkerPolicy.ClassifyPrior(running, 500L, true, true));
            Assert.Equal(SessionRunClassification.Unclean, SessionRunMarkerPolicy.ClassifyPrior(running, 500L, true, false));
            Assert.Equal(SessionRunClassification.Uncertain, SessionRunMarkerPolicy.ClassifyPrior(running, 150L, false, false));
        }

        [Fact]
        public void ShutdownClaimsRunOnceAndInOrder()
        {
            var policy = new PluginShutdownPolicy();
            // Cleanup cannot be claimed before shutdown has begun.
            Assert.False(policy.TryClaimSteamCleanup());
            Assert.True(policy.TryBegin("application-quit"));
            // Only the first TryBegin wins, whichever trigger calls it second.
            Assert.False(policy.TryBegin("destroy"));
            Assert.True(policy.IsShuttingDown);
            Assert.True(policy.TryClaimSteamCleanup());
            // Local cleanup is refused while the Steam cleanup is claimed but not finished.
            Assert.False(policy.TryClaimLocalCleanup());
            Assert.False(policy.TryClaimSteamCleanup());
            policy.FinishSteamCleanup();
            Assert.True(policy.TryClaimLocalCleanup());
            policy.FinishLocalCleanup();
            // After FinishLocalCleanup the claim cannot be taken again, so each cleanup runs at
            // most once.
            Assert.False(policy.TryClaimLocalCleanup());
        }

        [Fact]
        public void SmallStartRules()
        {
            // With radius 45, 46 hides. When the last argument is true, 44 still hides but 42 does
            // not, so the boundary sits below 45 in that state.
            Assert.False(PlayerRenderSaverPolicy.ShouldHideRemotePlayer(300f, 0, 45, 1, false));
            Assert.True(PlayerRenderSaverPolicy.ShouldHideRemotePlayer(46f, 1, 45, 1, false));
            Assert.True(PlayerRenderSaverPolicy.ShouldHideRemotePlayer(44f, 1, 45, 1, true));
            Assert.False(PlayerRenderSaverPolicy.ShouldHideRemotePlayer(42f, 1, 45, 1, true));
            // A radius of 1 is raised to 10, and 999 players are capped at 128.
            Assert.Equal((10, 128), (PlayerRenderSaverPolicy.ClampRadiusMeters(1), PlayerRenderSaverPolicy.ClampMaxVisiblePlayers(999)));

            // Spaces around the parts are trimmed and the output has no padding. Two parts or null
            // fail.
            Assert.True(SelfMovementPolicy.TryParsePosition(" 12.5, 3 ,-40.125", out var position));
            Assert.Equal("12.5,3,-40.125", SelfMovementPolicy.FormatPosition(position));
            Assert.False(SelfMovementPolicy.TryParsePosition("1,2", out _));
            Assert.False(SelfMovementPolicy.TryParsePosition(null, out _));
            // Zero gravity is raised to 0.1.
            Assert.Equal(0.1f, SelfMovementPolicy.ClampGravity(0f));

            Assert.True(UnlimitedConsumablesPolicy.ShouldRestoreBait(true, 3, 2));
            Assert.False(UnlimitedConsumablesPolicy.ShouldRestoreBait(true, -1, 2));
            // Six hours after the last summary it is due; five hours is not.
            Assert.True(SessionSummaryPolicy.IsDue(0L, TimeSpan.FromHours(6).Ticks));
            Assert.False(SessionSummaryPolicy.IsDue(0L, TimeSpan.FromHours(5).Ticks));
            // A public property is read by name on a real object; a null instance returns false.
            Assert.True(ReflectedMember.TryRead(new Uri("http://a/"), "Host", out var host) && (string)host == "a");
            Assert.False(ReflectedMember.TryRead(null, "Host", out _));
        }
    }
}
