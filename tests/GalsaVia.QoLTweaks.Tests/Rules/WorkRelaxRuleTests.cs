/*
 * Unit checks for the Work/Relax ledger. They cover the profile key, the JSON codec, compaction of
 * old rows, merging of nearby duration rows, reconciliation against native statistics,
 * reclassifying and undoing labelled amounts, and per-mode duration cursors. Each test builds its
 * rows with the Row helper, stamped around the fixed Now instant, so tick arithmetic in the
 * assertions stays exact. Amounts are tracked as a ModeAllocation of Work, Relax and Unclassified,
 * and the tests check that every operation keeps the totals consistent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using GalsaVia.QoLTweaks.Core;
using Xunit;

namespace GalsaVia.QoLTweaks.Tests.Rules
{
    public class WorkRelaxRuleTests
    {
        /// <summary>
        /// A fixed UTC instant keeps cutoff and gap calculations the same on every run and machine.
        /// </summary>
        private static readonly long Now = new DateTime(2026, 1, 10, 12, 0, 0, DateTimeKind.Utc).Ticks;

        [Fact]
        public void CodecRoundTripKeepsLedgerAndRejectsBadData()
        {
            // The profile key is "p_" plus 64 lowercase hex digits, so the raw Steam ID never
            // appears in the key.
            string profile = WorkRelaxProfileKey.Create("76561198000000001");
            Assert.Matches(new Regex("^p_[0-9a-f]{64}$"), profile);
            WorkRelaxLedger ledger = WorkRelaxLedger.Create(profile, Snapshot(), WorkRelaxMode.Relax);
            ledger.AppendEvent(Row("e1", Now, "TotalFocusDuration", "PomodoroDuration", 90, "Relax"));
            // The correction points at event e1 through TargetEventId; the round trip must keep
            // that link.
            ledger.AppendCorrection(new WorkRelaxLedgerEvent { EventId = "c1", UtcTicks = Now, MetricKey = "TotalFocusDuration", Amount = 30, Mode = "Work", Source = "Move:Relax->Work", TargetEventId = "e1" });

            WorkRelaxLedger back = WorkRelaxLedgerCodec.Deserialize(WorkRelaxLedgerCodec.Serialize(ledger));

            Assert.Equal(profile, back.ProfileKey);
            Assert.Equal("Relax", back.LastMode);
            Assert.Equal(90, Assert.Single(back.Events).Amount);
            Assert.Equal("e1", Assert.Single(back.Corrections).TargetEventId);
            // The zeroed snapshot keeps its seven per-day slots through serialisation.
            Assert.Equal(new int[7], back.Baseline.FocusSessionsPerDay);
            // Absent lists come back empty, and broken text throws for the store's backup path.
            Assert.Empty(WorkRelaxLedgerCodec.Deserialize("{\"schema\":1,\"profile\":\"" + profile + "\"}").Events);
            Assert.Throws<SerializationException>(() => WorkRelaxLedgerCodec.Deserialize("{not json"));
        }

        [Fact]
        public void CompactionFoldsOnlyRowsOlderThanTwoDays()
        {
            // Rows strictly older than this cutoff may be folded together; a row exactly at the
            // cutoff stays.
            long cutoff = Now - 2 * TimeSpan.TicksPerDay;
            var rows = new List<WorkRelaxLedgerEvent>
            {
                Row("old1", cutoff - TimeSpan.TicksPerHour, "ToDoCompleted", "TaskCheck", 5, "Work"),
                Row("old2", cutoff - 1, "ToDoCompleted", "TaskCheck", 3, "Work"),
                Row("edge", cutoff, "ToDoCompleted", "TaskCheck", 2, "Work"),
                Row("kept", cutoff - 2 * TimeSpan.TicksPerHour, "ToDoCompleted", "TaskCheck", 7, "Work"),
            };

            // "kept" is older than the cutoff but listed as protected, so it survives as its own
            // row.
            List<WorkRelaxLedgerEvent> result = WorkRelaxLedgerCompactionPolicy.Compact(rows, new HashSet<string> { "kept" }, Now, 2);

            // old1 and old2 are folded into one row that keeps the id old1, while edge and kept
            // stay separate.
            Assert.Equal(new[] { "old1", "edge", "kept" }, result.Select(row => row.EventId));
            // 5 + 3 = 8: the folded row carries the sum of its amounts.
            Assert.Equal(8, result[0].Amount);
            // The folded row takes the latest tick of its members, cutoff - 1 from old2.
            Assert.Equal(cutoff - 1, result[0].UtcTicks);
            // Compaction never changes the total amount, only the number of rows.
            Assert.Equal(rows.Sum(row => row.Amount), result.Sum(row => row.Amount));
            // Compaction is due once the last run was on an earlier UTC day.
            Assert.True(WorkRelaxLedgerCompactionSchedulePolicy.IsDue(WorkRelaxLedgerCompactionSchedulePolicy.UtcDay(Now) - 1, Now));
        }

        [Fact]
        public void CoalescingJoinsStretchesWithinTenMinutes()
        {
            long gap = 10 * TimeSpan.TicksPerMinute;
            var rows = new List<WorkRelaxLedgerEvent> { Row("a", Now, "TotalFocusDuration", "PomodoroDuration", 60, "Work") };

            // A row exactly 10 minutes later merges into index 0; one tick more returns -1.
            Assert.Equal(0, WorkRelaxLedgerCoalescingPolicy.FindMergeIndex(rows, Row("b", Now + gap, "TotalFocusDuration", "PomodoroDuration", 1, "Work"), _ => false, gap));
            Assert.Equal(-1, WorkRelaxLedgerCoalescingPolicy.FindMergeIndex(rows, Row("b", Now + gap + 1, "TotalFocusDuration", "PomodoroDuration", 1, "Work"), _ => false, gap));
            // A different mode, or a target row the predicate marks (here id "a"), also blocks the
            // merge.
            Assert.Equal(-1, WorkRelaxLedgerCoalescingPolicy.FindMergeIndex(rows, Row("b", Now + 1, "TotalFocusDuration", "PomodoroDuration", 1, "Relax"), _ => false, gap));
            Assert.Equal(-1, WorkRelaxLedgerCoalescingPolicy.FindMergeIndex(rows, Row("b", Now + 1, "TotalFocusDuration", "PomodoroDuration", 1, "Work"), id => id == "a", gap));
            // Counts and check-ins keep their own rows.
            var moods = new List<WorkRelaxLedgerEvent> { Row("mood-1-3", Now, "Mood:3", "Mood", 1, "Work") };
            // Mood rows never merge, even one tick apart with the same metric and mode.
            Assert.Equal(-1, WorkRelaxLedgerCoalescingPolicy.FindMergeIndex(moods, Row("mood-2-3", Now + 1, "Mood:3", "Mood", 1, "Work"), _ => false, gap));
        }

        [Fact]
        public void ReconciliationLeavesUncoveredGrowthUnclassifiedAndSeesEpochResets()
        {
            var week10 = new NativeEpochMarkers(60, 10, 3);
            var week11 = new NativeEpochMarkers(67, 11, 3);
            var pending = new[] { new AttributedMetricDelta("TotalFocusDuration", WorkRelaxMetricFamily.PomodoroDuration, 50) };

            // The value grew by 60, but pending attributed deltas explain only 50, so the
            // remaining 10 becomes an unclassified adjustment.
            ReconciliationDecision growth = WorkRelaxReconciliationPolicy.Reconcile("TotalFocusDuration", 100, 160, pending, week10, week10);
            Assert.Equal(ReconciliationKind.UnclassifiedAdjustment, growth.Kind);
            Assert.Equal(10, growth.Amount, 6);
            // When pending deltas explain all of the growth (50 of 50), nothing is recorded.
            Assert.Equal(ReconciliationKind.None, WorkRelaxReconciliationPolicy.Reconcile("TotalFocusDuration", 100, 150, pending, week10, week10).Kind);

            // The second field moves from 10 to 11 while the value drops from 5 to 2. This is read
            // as a reset, and the new value of 2 is counted afresh.
            ReconciliationDecision reset = WorkRelaxReconciliationPolicy.Reconcile("FocusSessionsPerDay[3]", 5, 2, Array.Empty<AttributedMetricDelta>(), week10, week11);
            Assert.Equal(ReconciliationKind.EpochReset, reset.Kind);
            Assert.Equal(2, reset.Amount);
            // The same drop within one epoch produces no decision.
            Assert.Equal(ReconciliationKind.None, WorkRelaxReconciliationPolicy.Reconcile("FocusSessionsPerDay[3]", 5, 2, Array.Empty<AttributedMetricDelta>(), week10, week10).Kind);
        }

        [Fact]
        public void CorrectionIsRefusedWhenTheBalanceDoesNotAllowIt()
        {
            // Work 3, Relax 0, Unclassified 2.
            var balance = new ModeAllocation(3, 0, 2);

            // Moving 4 out of a Work share of 3 throws, and PlayerMessage turns the exception into
            // the player-facing text.
            var refused = Assert.Throws<ArgumentException>(() => WorkRelaxCorrectionPolicy.Reclassify("TotalFocusDuration", balance, WorkRelaxAttributionMode.Work, WorkRelaxAttributionMode.Relax, 4, "e1"));
            Assert.Equal("Only 3 is labelled Work, so 4 cannot be moved.", WorkRelaxCorrectionPolicy.PlayerMessage(refused));
            // Moving to the same mode, or moving NaN, is refused as well.
            Assert.Throws<ArgumentException>(() => WorkRelaxCorrectionPolicy.Reclassify("TotalFocusDuration", balance, WorkRelaxAttributionMode.Work, WorkRelaxAttributionMode.Work, 1, "e1"));
            Assert.Throws<ArgumentException>(() => WorkRelaxCorrectionPolicy.Reclassify("TotalFocusDuration", balance, WorkRelaxAttributionMode.Work, WorkRelaxAttributionMode.Relax, double.NaN, "e1"));

            // 2 moves from Unclassified to Relax, giving (3, 2, 0); this correction is not an
            // undo.
            WorkRelaxCorrectionResult moved = WorkRelaxCorrectionPolicy.Reclassify("TotalFocusDuration", balance, WorkRelaxAttributionMode.Unclassified, WorkRelaxAttributionMode.Relax, 2, "e1");
            Assert.False(moved.Correction.IsUndo);
            Assert.Equal((3d, 2d, 0d), (moved.Balance.Work, moved.Balance.Relax, moved.Balance.Unclassified));
        }

        [Fact]
        public void UndoMovesTheAmountBackUnlessItWasMovedOnAgain()
        {
            // The move turns (3, 0, 0) into (1, 2, 0).
            WorkRelaxCorrectionResult move = WorkRelaxCorrectionPolicy.Reclassify("TotalFocusDuration", new ModeAllocation(3, 0, 0), WorkRelaxAttributionMode.Work, WorkRelaxAttributionMode.Relax, 2, "e1");

            // The undo reverses the modes, points at c1 and restores (3, 0, 0).
            WorkRelaxCorrectionResult undo = WorkRelaxCorrectionPolicy.Undo("TotalFocusDuration", move.Balance, move.Correction, "c1");

            Assert.True(undo.Correction.IsUndo);
            Assert.Equal(WorkRelaxAttributionMode.Relax, undo.Correction.FromMode);
            Assert.Equal(WorkRelaxAttributionMode.Work, undo.Correction.ToMode);
            Assert.Equal("c1", undo.Correction.TargetEventId);
            Assert.Equal((3d, 0d, 0d), (undo.Balance.Work, undo.Balance.Relax, undo.Balance.Unclassified));
            // The Relax share has since moved to Unclassified, so there is nothing to move back.
            Assert.Throws<ArgumentException>(() => WorkRelaxCorrectionPolicy.Undo("TotalFocusDuration", new ModeAllocation(1, 0, 2), move.Correction, "c1"));
        }

        [Fact]
        public void DurationCursorSplitsByActiveModeTime()
        {
            // Only metric keys given here get a cursor, so BeginActivity on any other key returns
            // false.
            var cursors = new WorkRelaxDurationCursorController(new[] { "ReadFocusDuration" });
            cursors.ResumePomodoro(WorkRelaxMode.Work, 0);
            cursors.SwitchMode(WorkRelaxMode.Relax, 30);
            // Work ran 0 to 30 and Relax ran 30 to 120. The 60 is split by time: 60 * 30/120 = 15
            // Work and 60 * 90/120 = 45 Relax.
            ModeAllocation split = cursors.CommitPomodoro(60, WorkRelaxMode.Relax, 120);
            Assert.Equal((15d, 45d, 0d), (split.Work, split.Relax, split.Unclassified));

            // Nothing measured since a discard, so the delta stays unlabelled.
            cursors.DiscardPomodoro();
            Assert.Equal(60, cursors.CommitPomodoro(60, WorkRelaxMode.Relax, 180).Unclassified);
            Assert.False(cursors.BeginActivity("NoSuchFocusDuration", WorkRelaxMode.Work, 0));
        }

        /// <summary>
        /// Builds a ledger row whose Source is always "StatisticManager.UpdatePomodoroTime"; only
        /// the fields the tests vary are parameters.
        /// </summary>
        private static WorkRelaxLedgerEvent Row(string id, long ticks, string metric, string family, double amount, string mode)
        {
            return new WorkRelaxLedgerEvent { EventId = id, UtcTicks = ticks, MetricKey = metric, MetricFamily = family, Amount = amount, Mode = mode, Source = "StatisticManager.UpdatePomodoroTime" };
        }

        private static NativeStatisticsSnapshot Snapshot()
        {
            // Every numeric field except FocusSessionsPerDay is set to zero, and that one is
            // supplied as a seven-slot array, so TryCreate has a complete set.
            var numbers = NativeStatisticsSnapshot.FieldNames.Where(name => name != "FocusSessionsPerDay").ToDictionary(name => name, name => 0d);
            Assert.True(NativeStatisticsSnapshot.TryCreate(numbers, new int[7], out NativeStatisticsSnapshot snapshot, out _));
            return snapshot;
        }
    }
}
