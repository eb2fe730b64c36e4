/*
 * Tests pure policy classes for reconnect recovery, rejoin holds, the host role-label protocol and
 * player badges, each fed plain values with no scene running. Drop builds a reconnect input for a
 * real disconnect with occupancy 3. The values each test varies are named parameters, and the
 * positional values stay fixed for every case.
 */
using GalsaVia.QoLTweaks.Core;
using Xunit;

namespace GalsaVia.QoLTweaks.Tests.Rules
{
    public class HostAndBadgeRuleTests
    {
        // Reconnect guard: decisions and the per-lobby try budget.

        private static ReconnectGuardInput Drop(
            bool guardEnabled = true, bool otherMod = false, bool hostConnected = false, string status = "DISCONNECTED",
            float? lobbyAge = 60f, float? sinceLastAttempt = null, int nextAttempt = 1, int? occupancy = 3,
            int generationsUsed = 0, float? budgetIdle = null)
        {
            // The positional order must follow the ReconnectGuardInput constructor; only the named
            // parameters change between cases.
            return new ReconnectGuardInput(guardEnabled, otherMod, true, true, true, 5, 20, 3, hostConnected, false, false,
                status, lobbyAge, sinceLastAttempt, nextAttempt, occupancy, 8, generationsUsed, 5, budgetIdle, 120);
        }

        [Fact]
        public void ReconnectGuardRejoinsARealDisconnect()
        {
            // A lobby only 5 seconds old schedules the retry instead of running it now. Another
            // reconnect mod being present does not stop an enabled guard.
            Assert.Equal(ReconnectGuardAction.RunManagedRetryNow, ReconnectGuardPolicy.Evaluate(Drop()).Action);
            Assert.Equal(ReconnectGuardAction.ScheduleManagedRetry, ReconnectGuardPolicy.Evaluate(Drop(lobbyAge: 5f)).Action);
            Assert.Equal(ReconnectGuardAction.RunManagedRetryNow, ReconnectGuardPolicy.Evaluate(Drop(otherMod: true)).Action);
        }

        [Fact]
        public void ReconnectGuardStandsDownWhenThereIsNothingToRecover()
        {
            // With the guard off, another reconnect mod is allowed to act; without one, nothing
            // happens.
            Assert.Equal(ReconnectGuardAction.AllowReconnectMod, ReconnectGuardPolicy.Evaluate(Drop(guardEnabled: false, otherMod: true)).Action);
            Assert.Equal(ReconnectGuardAction.Noop, ReconnectGuardPolicy.Evaluate(Drop(guardEnabled: false)).Action);
            // A connected host, a KICKED status, or no known lobby age and occupancy leave nothing
            // to recover. A last attempt one second ago waits for the retry cadence.
            Assert.Equal(ReconnectGuardAction.Noop, ReconnectGuardPolicy.Evaluate(Drop(hostConnected: true)).Action);
            Assert.Equal(ReconnectGuardAction.Noop, ReconnectGuardPolicy.Evaluate(Drop(status: "KICKED")).Action);
            Assert.Equal(ReconnectGuardAction.Noop, ReconnectGuardPolicy.Evaluate(Drop(lobbyAge: null, occupancy: null)).Action);
            Assert.Equal(ReconnectGuardAction.WaitForManagedRetryCadence, ReconnectGuardPolicy.Evaluate(Drop(sinceLastAttempt: 1f)).Action);
        }

        [Fact]
        public void ReconnectGuardBudgetIsFiveTriesPerLobbyUntilIdle()
        {
            // Four used tries still allow a retry. A fifth used with 30 idle seconds stops and
            // marks the budget spent, while 120 idle seconds clear it.
            Assert.Equal(ReconnectGuardAction.RunManagedRetryNow, ReconnectGuardPolicy.Evaluate(Drop(generationsUsed: 4)).Action);
            var spent = ReconnectGuardPolicy.Evaluate(Drop(generationsUsed: 5, budgetIdle: 30f));
            Assert.Equal(ReconnectGuardAction.StopManagedRetry, spent.Action);
            Assert.True(spent.BudgetSpent);
            Assert.Equal(ReconnectGuardAction.RunManagedRetryNow, ReconnectGuardPolicy.Evaluate(Drop(generationsUsed: 5, budgetIdle: 120f)).Action);
            // Attempt number 6 stops retries without counting as a spent budget.
            var pastAttempts = ReconnectGuardPolicy.Evaluate(Drop(nextAttempt: 6));
            Assert.Equal(ReconnectGuardAction.StopManagedRetry, pastAttempts.Action);
            Assert.False(pastAttempts.BudgetSpent);
            // Idle time clears the budget at exactly 120 seconds, not at 119.9, and never when the
            // idle time is unknown.
            Assert.False(ReconnectGuardPolicy.BudgetClearsAfterIdle(null, 120));
            Assert.False(ReconnectGuardPolicy.BudgetClearsAfterIdle(119.9f, 120));
            Assert.True(ReconnectGuardPolicy.BudgetClearsAfterIdle(120f, 120));
        }

        [Fact]
        public void ReconnectHoldClampsAndCancelsOnlyOnAStreak()
        {
            // Hold seconds are clamped into the range 10 through 120.
            Assert.Equal(10, ReconnectRejoinHoldPolicy.ClampHoldSeconds(3));
            Assert.Equal(120, ReconnectRejoinHoldPolicy.ClampHoldSeconds(300));
            Assert.Equal(20, ReconnectRejoinHoldPolicy.ClampHoldSeconds(20));
            // Of these cases, only all three flags true keeps the hold instead of aborting.
            Assert.True(ReconnectRejoinHoldPolicy.ShouldAbortImmediately(false, false, false));
            Assert.True(ReconnectRejoinHoldPolicy.ShouldAbortImmediately(true, true, false));
            Assert.False(ReconnectRejoinHoldPolicy.ShouldAbortImmediately(true, true, true));
            // The not-ready streak adds elapsed time while not ready: 1.5 does not cancel, 1.5 + 1
            // = 2.5 does, and a ready tick resets it to 0.
            float streak = ReconnectRejoinHoldPolicy.UpdateNotReadyStreak(0f, false, 1.5f);
            Assert.False(ReconnectRejoinHoldPolicy.ShouldCancelHold(streak));
            Assert.True(ReconnectRejoinHoldPolicy.ShouldCancelHold(ReconnectRejoinHoldPolicy.UpdateNotReadyStreak(streak, false, 1f)));
            Assert.Equal(0f, ReconnectRejoinHoldPolicy.UpdateNotReadyStreak(streak, true, 1f));
            // Joining waits until the fourth flag is true.
            Assert.False(ReconnectRejoinHoldPolicy.IsSafeToJoinNow(true, false, false, false));
            Assert.True(ReconnectRejoinHoldPolicy.IsSafeToJoinNow(true, false, false, true));
            // This menu state counts as ready for cleanup but not for a new join.
            var menu = new ReconnectMenuReadinessState(true, 1, true, true, true, false);
            Assert.True(ReconnectTerminalCleanupPolicy.IsReady(menu));
            Assert.False(ReconnectTerminalCleanupPolicy.IsReadyForNewJoin(menu));
        }

        // Role-label protocol: what the host publishes is what the owner row displays.

        [Fact]
        public void RoleLabelSetRoundTripsAndDisplaysForTheOwnerOnly()
        {
            // The label is trimmed on build, and parsing five seconds after the 1000 timestamp
            // still gives the Set action and the label.
            Assert.True(RoleLabelProtocolPolicy.TryBuildSet("  <b>Host</b> ", 1000, "abc123", out string payload, out _));
            Assert.True(RoleLabelProtocolPolicy.TryParse(payload, 1005, out RoleLabelProtocolMessage message, out _));
            Assert.Equal(RoleLabelProtocolAction.Set, message.Action);
            Assert.Equal("<b>Host</b>", message.Label);
            // The label resolves only when the third argument, the owner row, is true.
            Assert.True(PlayerHostLabelDisplayPolicy.TryResolve(payload, 1005, true, out string label));
            Assert.Equal("<b>Host</b>", label);
            Assert.False(PlayerHostLabelDisplayPolicy.TryResolve(payload, 1005, false, out _));
        }

        [Fact]
        public void RoleLabelRefusesStaleFutureClearAndBadLabels()
        {
            RoleLabelProtocolPolicy.TryBuildSet("Host", 1000, "abc", out string payload, out _);
            // A payload 16 seconds old or 4 seconds early is refused, while 5 seconds late is
            // accepted above.
            Assert.False(RoleLabelProtocolPolicy.TryParse(payload, 1016, out _, out _));
            Assert.False(RoleLabelProtocolPolicy.TryParse(payload, 996, out _, out _));
            // A Clear message parses but never resolves to a label for display.
            Assert.True(RoleLabelProtocolPolicy.TryBuildClear(1000, "abc", out string clear, out _));
            Assert.True(RoleLabelProtocolPolicy.TryParse(clear, 1000, out RoleLabelProtocolMessage cleared, out _));
            Assert.Equal(RoleLabelProtocolAction.Clear, cleared.Action);
            Assert.False(PlayerHostLabelDisplayPolicy.TryResolve(clear, 1000, true, out _));
            // Labels that are only markup and whitespace, that contain a line break, or that run
            // 33 characters fail validation. A nonce with punctuation fails the build.
            Assert.False(RoleLabelProtocolPolicy.TryValidateLabel("<b> </b>", out _, out _));
            Assert.False(RoleLabelProtocolPolicy.TryValidateLabel("Host\nTwo", out _, out _));
            Assert.False(RoleLabelProtocolPolicy.TryValidateLabel(new string('x', 33), out _, out _));
            Assert.False(RoleLabelProtocolPolicy.TryBuildSet("Host", 1000, "no-nonce!", out _, out _));
            // A hand-written payload with a leading 2 field is refused even at the matching time.
            Assert.False(RoleLabelProtocolPolicy.TryParse("2|set|1000|abc|Host", 1000, out _, out _));
        }

        // Badge presentation: overflow priority picks, presentation order shows.

        [Fact]
        public void BadgePresentationKeepsPriorityBadgesInPresentationOrder()
        {
            // From these twelve evidence flags, Compose with a limit of 7 yields three badges.
            var evidence = new PlayerBadgeEvidence(true, true, true, true, false, false, true, false, false, false, false, true);
            var all = PlayerBadgePolicy.Compose(evidence, 7);
            Assert.Equal(new[] { PlayerBadgeKind.Host, PlayerBadgeKind.CompatibleClient, PlayerBadgeKind.Creator }, all.AllBadges);
            Assert.Equal("[O] [U] [♪]", all.DisplayText);
            Assert.Equal(0, all.HiddenCount);

            // Collapsing to 2 keeps Host and Creator and drops CompatibleClient, showing the kept
            // badges in presentation order. The tooltip and AllBadges still hold all three, and
            // HiddenCount says how many were dropped.
            var two = PlayerBadgePolicy.Collapse(all, 2);
            Assert.Equal("[O] [♪]", two.DisplayText);
            Assert.Equal(1, two.HiddenCount);
            Assert.Equal(all.TooltipText, two.TooltipText);
            Assert.Equal(3, two.AllBadges.Count);

            // A limit of 0 hides everything, and empty evidence shows an empty string.
            var none = PlayerBadgePolicy.Collapse(all, 0);
            Assert.Equal(string.Empty, none.DisplayText);
            Assert.Equal(3, none.HiddenCount);
            Assert.Equal(string.Empty, PlayerBadgePolicy.Compose(new PlayerBadgeEvidence(), 7).DisplayText);
        }
    }
}
