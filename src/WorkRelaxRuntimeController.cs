/*
 * Tracks changes in the game's native statistics, credits each change to a Work, Relax or
 * Unclassified mode, and keeps the results in an event ledger stored per Steam account.
 * Initialization captures a native snapshot, loads or creates that account's ledger, and builds a
 * mode controller and duration cursors. Every entry point takes the one shared lock, and most of
 * them retry initialization first. Hooked game calls are wrapped by BeginObservation and then
 * CompleteObservation or AbortObservation, which record positive before/after deltas and queue
 * them until ReconcileAfterNativeSave books any unexplained growth as Unclassified. Report
 * refreshes, corrections and undo append ledger events and call MarkDirty; FlushIfDue then saves
 * in the background, and Flush writes one final synchronous save.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using PurrNet;
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using GalsaVia.QoLTweaks.Core;

namespace GalsaVia.QoLTweaks
{
    /// <summary>
    /// All mutable static state below is read and written only while Gate is held; private helpers
    /// such as MarkDirty assume the caller already holds it.
    /// </summary>
    internal static class WorkRelaxRuntimeController
    {
        /// <summary>
        /// The one lock for the whole controller. C# locks are reentrant, so public methods can
        /// call TryInitialize, LogOnce or ReconcileAfterNativeSave while already holding it.
        /// </summary>
        private static readonly object Gate = new object();
        private static readonly StatisticsPulseReader Reader = new StatisticsPulseReader();
        /// <summary>
        /// Warning keys already written by LogOnce. The set is static and nothing shown clears it,
        /// so each key warns at most once per process.
        /// </summary>
        private static readonly HashSet<string> LoggedFailures = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Amounts already credited to a mode since the last reconciliation. The reconciliation
        /// policy receives them so that growth already attributed is not booked again as
        /// Unclassified. The list is cleared after a successful reconciliation and on reset.
        /// </summary>
        private static readonly List<AttributedMetricDelta> PendingAttributedDeltas = new List<AttributedMetricDelta>();

        private static WorkRelaxLedgerStore _store;
        private static WorkRelaxLedger _ledger;
        private static WorkRelaxModeController _modeController;
        private static WorkRelaxDurationCursorController _durationCursors;
        /// <summary>
        /// Number of observations that are open, meaning BeginObservation returned a state that has
        /// not yet been completed or aborted. Reconciliation waits while this is above zero.
        /// </summary>
        private static int _nativeObservationDepth;
        /// <summary>
        /// Set when a reconciliation is requested during an open observation; the last
        /// CompleteObservation or AbortObservation then runs it.
        /// </summary>
        private static bool _reconciliationPending;
        /// <summary>
        /// Set by the first Flush. It blocks later flushes, background saves and throttled
        /// initialization. TryInitialize clears it only when it builds a new ledger.
        /// </summary>
        private static bool _shutdownFlushClaimed;

        /// <summary>
        /// Unsaved changes exist. _dirtyPrompt asks the save policy for an earlier write, and
        /// _dirtySinceTicks holds the UTC ticks of the first change not yet saved.
        /// </summary>
        private static bool _dirty;
        private static bool _dirtyPrompt;
        private static long _dirtySinceTicks;
        /// <summary>
        /// UTC day number, from WorkRelaxLedgerCompactionSchedulePolicy.UtcDay, of the last history
        /// compaction. FlushIfDue compares against it to compact once per day.
        /// </summary>
        private static long _lastCompactionUtcDay;
        /// <summary>
        /// UTC ticks at which the last background save was handed off. It is passed to the save
        /// policy.
        /// </summary>
        private static long _lastWriteTicks;
        /// <summary>
        /// Earliest UTC tick for the next throttled initialization attempt; zero means no attempt
        /// has been scheduled yet.
        /// </summary>
        private static long _nextInitializeAttemptUtcTicks;
        private const int ShutdownWriteWaitMilliseconds = 3000;
        /// <summary>
        /// Five seconds expressed in ticks: 5 × 10,000,000 = 50,000,000.
        /// </summary>
        private const long InitializeRetryTicks = TimeSpan.TicksPerSecond * 5;

        internal static WorkRelaxMode CurrentMode
        {
            // Before initialization this reports Work, which looks the same as a real Work mode;
            // use TryGetCurrentMode when the difference matters.
            get { lock (Gate) return _modeController == null ? WorkRelaxMode.Work : _modeController.CurrentMode; }
        }

        /// <summary>
        /// Returns false and Work when no mode controller exists yet.
        /// </summary>
        internal static bool TryGetCurrentMode(out WorkRelaxMode mode)
        {
            lock (Gate)
            {
                if (_modeController == null) { mode = WorkRelaxMode.Work; return false; }
                mode = _modeController.CurrentMode; return true;
            }
        }

        /// <summary>
        /// Idempotent: once a ledger exists it returns true without doing anything. It returns
        /// false and changes nothing when Steam is not initialized, the account ID is Nil, or the
        /// native capture fails. Any exception clears all partly built state so that a later call
        /// starts over.
        /// </summary>
        internal static bool TryInitialize()
        {
            lock (Gate)
            {
                if (_ledger != null) return true;
                try
                {
                    if (!SteamManager.Initialized) return false;
                    Steamworks.CSteamID account = Steamworks.SteamUser.GetSteamID();
                    if (account == Steamworks.CSteamID.Nil) return false;
                    NativeStatisticsSnapshot current;
                    string captureReason;
                    // This snapshot is used only as the baseline when no saved ledger exists.
                    if (!Reader.TryCaptureNative(out current, out captureReason))
                    {
                        LogOnce("initialize-native", "Work / Relax tracking is waiting for native statistics: " + captureReason);
                        return false;
                    }

                    // The profile key comes from the numeric Steam ID text, so each account gets
                    // its own ledger files under the suite's Work / Relax directory.
                    string profile = WorkRelaxProfileKey.Create(((ulong)account).ToString());
                    _store = WorkRelaxLedgerStore.ForLedgerDirectory(
                        ModSuitePaths.Current.WorkRelaxDirectory,
                        profile,
                        ModSuitePaths.Current.WorkRelaxFilePrefix);
                    WorkRelaxLedgerLoadResult loaded = _store.Load();
                    // The saved mode is read before any fallback is applied. A new ledger gives
                    // ParseSavedMode a null value, and that null, like any text other than
                    // "Relax", becomes Work.
                    WorkRelaxMode savedMode = ParseSavedMode(loaded.Ledger == null ? null : loaded.Ledger.LastMode);
                    _ledger = loaded.Ledger ?? WorkRelaxLedger.Create(profile, current, WorkRelaxMode.Work);
                    _modeController = new WorkRelaxModeController(savedMode, DateTime.UtcNow.Ticks, MonotonicSeconds());
                    // Writes LastMode back in its canonical spelling even when the ledger was
                    // loaded, so later saves store a normalized value.
                    _ledger.LastMode = ModeName(savedMode);
                    InitializeDurationCursors();
                    // A freshly built ledger must be savable again, even if an earlier Flush
                    // claimed shutdown.
                    _shutdownFlushClaimed = false;
                    // A new baseline or a ledger recovered from backup is marked for a prompt save
                    // so that the primary file catches up quickly.
                    if (loaded.Ledger == null || loaded.RecoveredFromBackup)
                        MarkDirty(true, loaded.Ledger == null ? "initial baseline" : "backup recovery");

                    // Removes the stored Today/Week/Month rows; the report computes them from the
                    // totals instead.
                    int derivedPruned = _ledger.StripDerivedRows();
                    if (derivedPruned > 0)
                    {
                        if (Plugin.Log != null)
                            Plugin.Log.LogInfo("Work / Relax ledger: removed " + derivedPruned + " Today/Week/Month rows that repeated their totals; the Report now works them out from the totals.");
                        MarkDirty(true, "derived rows removed");
                    }
                    long nowTicks = DateTime.UtcNow.Ticks;
                    // Folds history rows older than 2 days into daily rows. Recording today's UTC
                    // day keeps FlushIfDue from compacting again until the day changes.
                    int compacted = _ledger.CompactHistory(nowTicks, 2);
                    _lastCompactionUtcDay = WorkRelaxLedgerCompactionSchedulePolicy.UtcDay(nowTicks);
                    if (compacted > 0)
                    {
                        if (Plugin.Log != null)
                            Plugin.Log.LogInfo("Work / Relax ledger: folded " + compacted + " history rows older than " + 2 + " days into daily rows; totals unchanged.");
                        MarkDirty(true, "history compaction");
                    }
                    // The stopwatch measures only the coalescing step, and only for the log line.
                    Stopwatch stopwatch = Stopwatch.StartNew();
                    // The merge span is ten minutes: TicksPerMinute × 10 = 6,000,000,000 ticks.
                    int coalesced = _ledger.CoalesceHistory(TimeSpan.TicksPerMinute * 10);
                    stopwatch.Stop();
                    if (coalesced > 0)
                    {
                        if (Plugin.Log != null)
                            Plugin.Log.LogInfo("Work / Relax ledger: joined " + coalesced + " focus-minute rows into stretches in " + stopwatch.ElapsedMilliseconds + " ms; totals unchanged.");
                        MarkDirty(true, "history coalescing");
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    // The log key includes the exception type, so a different failure type is
                    // logged again while repeats stay silent.
                    LogOnce("initialize-" + ex.GetType().Name, "Work / Relax tracking stayed unavailable: " + ex.GetType().Name + ": " + ex.Message);
                    // Fields assigned before the exception, such as _store and _ledger, are
                    // discarded so IsReady stays false and later calls retry from scratch.
                    ResetUninitializedState();
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns false only when tracking cannot be initialized. Setting the mode that is already
        /// active returns true without marking anything dirty.
        /// </summary>
        internal static bool SetMode(WorkRelaxMode mode)
        {
            lock (Gate)
            {
                if (!TryInitialize() || _modeController == null || _ledger == null) return false;
                double monotonicSeconds = MonotonicSeconds();
                WorkRelaxModeChange change = _modeController.SetMode(mode, DateTime.UtcNow.Ticks, monotonicSeconds);
                if (!change.Changed) return true;
                // The cursors switch at the same monotonic instant the mode controller recorded,
                // so both agree on when the change happened.
                if (_durationCursors != null) _durationCursors.SwitchMode(mode, monotonicSeconds);
                _ledger.LastMode = ModeName(mode);
                MarkDirty(true, "mode change");
                return true;
            }
        }

        /// <summary>
        /// Captures a fresh native snapshot, records any new mood check-ins and unlocked
        /// achievements under modes chosen by the refresh policy, and then builds the report
        /// projection. If the capture fails, it returns false with the reader's reason and a null
        /// projection.
        /// </summary>
        internal static bool TryRefreshReport(
            IEnumerable<NativeMoodObservation> nativeMoods,
            bool moodsAvailable,
            IEnumerable<NativeAchievementObservation> nativeAchievements,
            bool achievementsAvailable,
            out GalsaViaReportProjection projection,
            out string reason)
        {
            lock (Gate)
            {
                projection = null;
                reason = string.Empty;
                if (!TryInitialize() || _ledger == null || _modeController == null)
                {
                    reason = "Work / Relax tracking is not ready.";
                    return false;
                }
                NativeStatisticsSnapshot snapshot;
                if (!Reader.TryCaptureNative(out snapshot, out reason)) return false;
                // Materialized once because the sequence is read three times: for recording, for
                // the unlocked count and for the length.
                NativeAchievementObservation[] achievementItems = (nativeAchievements ?? Array.Empty<NativeAchievementObservation>()).ToArray();
                // The policy returns null when moods should not be recorded on this refresh.
                // Otherwise it returns the mode to stamp on them, based on the ledger's recovery
                // state and the current mode.
                WorkRelaxAttributionMode? moodObservationMode = WorkRelaxObservationRefreshPolicy.BeginMoodRefresh(
                    _ledger.Recovery,
                    moodsAvailable,
                    _modeController.CurrentMode);
                WorkRelaxAttributionMode? achievementObservationMode = WorkRelaxObservationRefreshPolicy.BeginAchievementRefresh(
                    _ledger.Recovery,
                    achievementsAvailable,
                    _modeController.CurrentMode);
                if (moodObservationMode.HasValue)
                    RecordMoodObservations(nativeMoods ?? Array.Empty<NativeMoodObservation>(), moodObservationMode.Value);
                if (achievementObservationMode.HasValue)
                    RecordAchievementObservations(achievementItems, achievementObservationMode.Value);
                // Counts unlocked items against all items; for example, 3 unlocked out of 10
                // observations gives (3, 10). The summary is null when achievements are
                // unavailable.
                NativeAchievementSummary? achievementSummary = achievementsAvailable
                    ? new NativeAchievementSummary(achievementItems.Count(item => item.Unlocked), achievementItems.Length)
                    : (NativeAchievementSummary?)null;
                projection = BuildProjection(snapshot, achievementSummary, DateTime.UtcNow);
                // The prompt save is requested whenever either source was available, even if every
                // observation was already recorded.
                if (moodsAvailable || achievementsAvailable) MarkDirty(true, "GalsaVia Report refresh");
                return true;
            }
        }

        /// <summary>
        /// Moves an amount of one metric from one mode to another by appending correction events;
        /// existing events are never edited. Mood keys go through an aggregate policy, and all
        /// other keys go through a single correction checked against the current balance.
        /// </summary>
        internal static bool TryApplyReportCorrection(
            string metricKey, WorkRelaxAttributionMode fromMode, WorkRelaxAttributionMode toMode, double amount,
            string targetEventId, out string reason)
        {
            lock (Gate)
            {
                reason = string.Empty;
                NativeStatisticsSnapshot current;
                // The snapshot is needed to build the projection, which supplies balances for
                // native fields.
                if (!TryInitialize() || _ledger == null || !Reader.TryCaptureNative(out current, out reason)) return false;
                GalsaViaReportProjection projection = BuildProjection(current);
                if (metricKey.StartsWith("Mood:", StringComparison.Ordinal))
                {
                    // Mood check-ins can only be moved out of Unclassified; other source modes are
                    // rejected before the policy runs.
                    if (fromMode != WorkRelaxAttributionMode.Unclassified) { reason = "Only unlabelled check-ins can be moved."; return false; }
                    try
                    {
                        GalsaViaReportCorrectionBatch batch = GalsaViaAggregateCorrectionPolicy.Reclassify(
                            metricKey, amount, toMode, _ledger.Events, _ledger.Corrections);
                        // All corrections in the batch share one batch ID, so undo treats them as
                        // a single step.
                        foreach (WorkRelaxCorrection correction in batch.Corrections) AppendCorrection(correction, batch.BatchId, null);
                        MarkDirty(true, "GalsaVia Report mood allocation");
                        return true;
                    }
                    catch (Exception ex) { reason = WorkRelaxCorrectionPolicy.PlayerMessage(ex); return false; }
                }
                ModeAllocation balance;
                // For native statistic fields the balance is the projection's Work, Relax and
                // Unclassified values. Any other key takes its balance from the ledger's events
                // and corrections.
                if (NativeStatisticsSnapshot.FieldNames.Contains(metricKey))
                {
                    GalsaViaReportMetric workMetric = projection.Work.Get(metricKey), relaxMetric = projection.Relax.Get(metricKey), unmatchedMetric = projection.Unclassified.Get(metricKey);
                    balance = new ModeAllocation(workMetric.Value, relaxMetric.Value, unmatchedMetric.Value);
                }
                else
                    balance = GalsaViaReportProjection.EffectiveBalance(metricKey, _ledger.Events, _ledger.Corrections);
                try
                {
                    // The policy throws when the move is not allowed, for example when the amount
                    // exceeds what the source mode holds. The catch turns that exception into a
                    // message for the player.
                    WorkRelaxCorrection correction = WorkRelaxCorrectionPolicy.Reclassify(
                        metricKey, balance, fromMode, toMode, amount, targetEventId).Correction;
                    // A one-correction batch with its own ID, made of "batch-" followed by 32 hex
                    // digits.
                    AppendCorrection(correction, "batch-" + Guid.NewGuid().ToString("N"), null);
                    MarkDirty(true, "GalsaVia Report correction");
                    return true;
                }
                catch (Exception ex) { reason = WorkRelaxCorrectionPolicy.PlayerMessage(ex); return false; }
            }
        }

        /// <summary>
        /// Reclassifies a whole report session as one batch. An empty batch means nothing would
        /// change, so it returns false with a message instead of writing an empty batch.
        /// </summary>
        internal static bool TryApplyReportCorrections(IReadOnlyList<GalsaViaReportHistoryMember> members, WorkRelaxAttributionMode toMode, out string reason)
        {
            lock (Gate)
            {
                reason = string.Empty;
                if (!TryInitialize() || _ledger == null) { reason = "Work / Relax tracking is not ready."; return false; }
                try
                {
                    GalsaViaReportCorrectionBatch batch = GalsaViaReportCorrectionBatchPolicy.Reclassify(
                        members, toMode, _ledger.Events, _ledger.Corrections);
                    if (batch.Corrections.Count == 0)
                    {
                        reason = "This session is already classified that way.";
                        return false;
                    }
                    foreach (WorkRelaxCorrection correction in batch.Corrections)
                        AppendCorrection(correction, batch.BatchId, null);
                    MarkDirty(true, "GalsaVia Report session correction");
                    return true;
                }
                catch (Exception ex)
                {
                    reason = WorkRelaxCorrectionPolicy.PlayerMessage(ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Undo appends an inverse batch instead of deleting anything. TargetBatchId links the new
        /// corrections to the batch they reverse, so the undo policy can find which batches are
        /// already undone.
        /// </summary>
        internal static bool TryUndoLatestReportCorrection(out string reason)
        {
            lock (Gate)
            {
                reason = string.Empty;
                if (!TryInitialize() || _ledger == null || _ledger.Corrections.Count == 0)
                {
                    reason = "There is no correction to undo.";
                    return false;
                }
                // The undo policy returns null when it finds no batch left to undo.
                var history = WorkRelaxUndoHistoryPolicy.FindNextUndoableBatch(_ledger.Corrections);
                if (history == null)
                {
                    reason = "There is no correction left to undo.";
                    return false;
                }
                try
                {
                    WorkRelaxCorrectionBatch batch = WorkRelaxUndoHistoryPolicy.CreateUndoBatch(
                        _ledger.Events, _ledger.Corrections, history);
                    foreach (WorkRelaxCorrection correction in batch.Corrections)
                        AppendCorrection(correction, batch.BatchId, batch.TargetBatchId);
                    MarkDirty(true, "GalsaVia Report undo");
                    return true;
                }
                catch (Exception ex)
                {
                    reason = WorkRelaxCorrectionPolicy.PlayerMessage(ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Ready requires all four pieces, and TryInitialize creates all four together.
        /// </summary>
        private static bool IsReady
        {
            get { return _ledger != null && _store != null && _modeController != null && _durationCursors != null; }
        }

        /// <summary>
        /// Throttles initialization to one attempt per five seconds. With next = T+5s, a call at
        /// T+2s is skipped, and a call at T+6s tries and sets next = T+11s. The second comparison
        /// lets an attempt through when the clock has moved back more than one interval: with next
        /// = T+5s and now = T−1s, now is below T+0s, so the attempt runs.
        /// </summary>
        internal static void TryInitializeIfDue(long nowUtcTicks)
        {
            lock (Gate)
            {
                if (IsReady || _shutdownFlushClaimed) return;
                if (_nextInitializeAttemptUtcTicks != 0 && nowUtcTicks < _nextInitializeAttemptUtcTicks &&
                    nowUtcTicks >= _nextInitializeAttemptUtcTicks - InitializeRetryTicks) return;
                _nextInitializeAttemptUtcTicks = nowUtcTicks + InitializeRetryTicks;
                TryInitialize();
            }
        }

        /// <summary>
        /// Returns a state holding the pre-call snapshot and one unit of observation depth. That
        /// unit is released only by passing the state to CompleteObservation or AbortObservation. A
        /// null return holds no depth.
        /// </summary>
        internal static WorkRelaxObservationState BeginObservation(string source, WorkRelaxObservationKind kind)
        {
            lock (Gate)
            {
                if (!IsReady) return null;
                ++_nativeObservationDepth;
                NativeStatisticsSnapshot before;
                string reason;
                if (Reader.TryCaptureNative(out before, out reason))
                    return new WorkRelaxObservationState(before, source ?? string.Empty, kind);
                // The capture failed, so no state is returned and the depth taken above is given
                // back.
                --_nativeObservationDepth;
                LogOnce("prefix-capture", "Work / Relax observation skipped safely: " + reason);
                return null;
            }
        }

        internal static void CompleteObservation(WorkRelaxObservationState state)
        {
            lock (Gate)
            {
                // A null state came from a BeginObservation that took no depth, so nothing is
                // released.
                if (state == null) return;
                try
                {
                    NativeStatisticsSnapshot after;
                    string reason;
                    if (Reader.TryCaptureNative(out after, out reason))
                        RecordPositiveDeltas(state.Before, after, state.Source, state.Kind);
                    else LogOnce("postfix-capture", "Work / Relax observation skipped safely: " + reason);
                }
                catch (Exception ex)
                {
                    LogOnce("postfix-" + ex.GetType().Name, "Work / Relax observation failed open: " + ex.GetType().Name + ": " + ex.Message);
                }
                finally
                {
                    // Clamped at zero so extra completions cannot push the depth negative and
                    // block reconciliation later.
                    _nativeObservationDepth = Math.Max(0, _nativeObservationDepth - 1);
                    // Runs the reconciliation deferred while observations were open, now that the
                    // outermost one has closed; the reentrant lock allows the nested call.
                    if (_nativeObservationDepth == 0 && _reconciliationPending)
                    {
                        _reconciliationPending = false;
                        ReconcileAfterNativeSave();
                    }
                }
            }
        }

        /// <summary>
        /// Releases the observation's depth without recording any delta, for calls that ended
        /// before a useful after-snapshot was available.
        /// </summary>
        internal static void AbortObservation(WorkRelaxObservationState state)
        {
            lock (Gate)
            {
                if (state == null) return;
                _nativeObservationDepth = Math.Max(0, _nativeObservationDepth - 1);
                if (_nativeObservationDepth == 0 && _reconciliationPending)
                {
                    _reconciliationPending = false;
                    ReconcileAfterNativeSave();
                }
            }
        }

        /// <summary>
        /// Maps timer state to cursor actions: outside a study phase the Pomodoro cursor is
        /// discarded, a paused study phase pauses it, and a running study phase resumes it in the
        /// current mode.
        /// </summary>
        internal static void ObservePomodoroState(bool isStudy, bool isPaused)
        {
            lock (Gate)
            {
                if (!IsReady || _modeController == null || _durationCursors == null) return;
                double monotonicSeconds = MonotonicSeconds();
                if (!isStudy) _durationCursors.DiscardPomodoro();
                else if (isPaused) _durationCursors.PausePomodoro(monotonicSeconds);
                else _durationCursors.ResumePomodoro(_modeController.CurrentMode, monotonicSeconds);
            }
        }

        internal static void BeginActivityInterval(string focusTypeName)
        {
            lock (Gate)
            {
                if (!IsReady || _modeController == null || _durationCursors == null) return;
                // The key is the focus type name plus a suffix; for example, "Reading" gives
                // "ReadingFocusDuration", and null gives "FocusDuration". Cursors exist only for
                // the catalog's ActivityDuration keys, so an unknown key is logged once and then
                // ignored.
                string metricKey = (focusTypeName ?? string.Empty) + "FocusDuration";
                if (!_durationCursors.BeginActivity(metricKey, _modeController.CurrentMode, MonotonicSeconds()))
                    LogOnce("activity-cursor-" + metricKey, "One optional Work / Relax activity duration boundary is unavailable: " + metricKey + ".");
            }
        }

        /// <summary>
        /// Unlike the other cursor calls, this needs only the cursors to exist, not full readiness.
        /// </summary>
        internal static void DiscardActivityIntervals()
        {
            lock (Gate)
            {
                var cursors = _durationCursors;
                if (cursors == null) return;
                cursors.DiscardActivities();
            }
        }

        /// <summary>
        /// Compares the native totals with the last reconciled snapshot and books any growth not
        /// covered by PendingAttributedDeltas as Unclassified adjustments. It is deferred while any
        /// observation is open. On an exception, LastReconciled and the pending list stay
        /// unchanged, so the next run retries from the same baseline.
        /// </summary>
        internal static void ReconcileAfterNativeSave()
        {
            lock (Gate)
            {
                if (!IsReady || _ledger == null) return;
                if (_nativeObservationDepth > 0) { _reconciliationPending = true; return; }
                NativeStatisticsSnapshot current;
                string reason;
                if (!Reader.TryCaptureNative(out current, out reason))
                {
                    LogOnce("reconcile-capture", "Work / Relax reconciliation skipped safely: " + reason);
                    return;
                }
                try
                {
                    WorkRelaxLedgerStatistics previous = _ledger.LastReconciled;
                    NativeEpochMarkers previousEpoch = ReadEpoch(previous);
                    NativeEpochMarkers currentEpoch = ReadEpoch(current);
                    foreach (WorkRelaxMetricDefinition metric in WorkRelaxMetricCatalog.NativeMetrics)
                    {
                        // FocusSessionsPerDay is an array and is reconciled per weekday below;
                        // derived and non-additive metrics have no growth to book.
                        if (!metric.IsAdditive || metric.IsDerived || string.Equals(metric.Key, "FocusSessionsPerDay", StringComparison.Ordinal)) continue;
                        double previousValue = ReadLedgerNumber(previous, metric.Key);
                        AppendReconciliationAdjustment(WorkRelaxReconciliationPolicy.Reconcile(
                            metric.Key, previousValue, current.GetNumber(metric.Key),
                            PendingAttributedDeltas, previousEpoch, currentEpoch));
                    }
                    ReconcileWeekdayBuckets(previous, current, previousEpoch, currentEpoch);
                    // The baseline moves forward only after every adjustment is appended. If it
                    // moved first, a failure partway through would lose the growth that remained.
                    _ledger.LastReconciled = WorkRelaxLedgerStatistics.FromNativeSnapshot(current);
                    PendingAttributedDeltas.Clear();
                    MarkDirty(false, "native reconciliation");
                }
                catch (Exception ex)
                {
                    LogOnce("reconcile-" + ex.GetType().Name, "Work / Relax reconciliation failed open: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Runs once per session: the claim is taken before anything else, so later Flush,
        /// FlushIfDue and TryInitializeIfDue calls return early. It waits up to 3000 ms for a
        /// running background write and then saves synchronously either way. The dirty flags are
        /// cleared even when that save fails, since SaveFailOpen only logs.
        /// </summary>
        internal static void Flush()
        {
            lock (Gate)
            {
                if (_shutdownFlushClaimed) return;
                _shutdownFlushClaimed = true;
                if (_ledger == null) return;
                if (_store != null && !_store.WaitForBackgroundWrite(ShutdownWriteWaitMilliseconds))
                {
                    LogOnce("shutdown-wait", "Work / Relax ledger: a background write was still running at shutdown; the final save proceeds.");
                }
                SaveFailOpen("shutdown");
                _dirty = false;
                _dirtyPrompt = false;
            }
        }

        internal static void FlushIfDue(long nowUtcTicks)
        {
            lock (Gate)
            {
                if (_shutdownFlushClaimed || _store == null || _ledger == null) return;
                // On a new UTC day the day is recorded first and then history older than 2 days is
                // compacted. The compaction does not retry within the same day, even if nothing
                // was folded.
                if (WorkRelaxLedgerCompactionSchedulePolicy.IsDue(_lastCompactionUtcDay, nowUtcTicks))
                {
                    _lastCompactionUtcDay = WorkRelaxLedgerCompactionSchedulePolicy.UtcDay(nowUtcTicks);
                    int pruned = _ledger.CompactHistory(nowUtcTicks, 2);
                    if (pruned > 0)
                    {
                        if (Plugin.Log != null) Plugin.Log.LogInfo("Work / Relax ledger: day rolled over; folded " + pruned + " history rows into daily rows; totals unchanged.");
                        MarkDirty(false, "day-boundary compaction");
                    }
                }
                if (!WorkRelaxLedgerSavePolicy.IsDue(_dirty, _dirtyPrompt, _dirtySinceTicks, _lastWriteTicks, nowUtcTicks, _store.IsWriteInFlight)) return;

                // The background writer receives a clone, not the live ledger that later calls
                // keep changing.
                var snapshot = _ledger.Clone();
                // The flags are cleared before the write starts. A failure reported by the
                // callback marks the ledger dirty again, so the save policy schedules a retry.
                _dirty = false;
                _dirtyPrompt = false;
                _lastWriteTicks = nowUtcTicks;
                if (!_store.SaveInBackground(snapshot, delegate(Exception error)
                {
                    if (error == null) return;
                    LogOnce("background-save-" + error.GetType().Name, "Work / Relax ledger background save failed safely: " + error.GetType().Name + ": " + error.Message + ". It will be retried.");
                    // The callback takes Gate itself before changing the shared dirty fields.
                    lock (Gate) MarkDirty(false, "background save retry");
                }))
                {
                    // The writer refused the job. Marking dirty again lets a later tick retry,
                    // although _lastWriteTicks already shows this attempt.
                    MarkDirty(false, "background writer busy");
                }
            }
        }

        /// <summary>
        /// The caller must hold Gate. The dirty-since time is set only on the clean-to-dirty
        /// transition, so it keeps the oldest unsaved change. Prompt is sticky through OR until a
        /// save clears it.
        /// </summary>
        private static void MarkDirty(bool prompt, string reason)
        {
            if (!_dirty) { _dirty = true; _dirtySinceTicks = DateTime.UtcNow.Ticks; }
            _dirtyPrompt |= prompt;
        }

        internal static void LogOnce(string key, string message)
        {
            lock (Gate)
            {
                // A null key counts as the empty string, so all null-keyed warnings share one
                // slot.
                if (!LoggedFailures.Add(key ?? string.Empty)) return;
                ManualLogSource log = Plugin.Log;
                if (log != null) log.LogWarning(message);
            }
        }

        /// <summary>
        /// Splits each positive before/after delta into mode events under one shared correlation
        /// ID. Pomodoro durations commit the Pomodoro cursor once per observation. Each activity
        /// key commits its own cursor once. Every other metric is credited in full to the current
        /// mode.
        /// </summary>
        private static void RecordPositiveDeltas(NativeStatisticsSnapshot before, NativeStatisticsSnapshot after, string source, WorkRelaxObservationKind kind)
        {
            if (_ledger == null || _modeController == null) return;
            double monotonicSeconds = MonotonicSeconds();
            string correlationId = "session-" + Guid.NewGuid().ToString("N");
            IReadOnlyList<ObservedNativeMetricDelta> observedDeltas =
                WorkRelaxObservationDeltaPolicy.SelectPositive(before, after, kind);
            ModeAllocation? sharedPomodoroAllocation = null;
            Dictionary<string, ModeAllocation> sharedActivityAllocations = new Dictionary<string, ModeAllocation>(StringComparer.Ordinal);
            foreach (ObservedNativeMetricDelta observed in observedDeltas)
            {
                WorkRelaxMetricDefinition metric = observed.Metric;
                if (metric.IsDerived) continue;
                double amount = observed.Amount;
                if (metric.Family == WorkRelaxMetricFamily.PomodoroDuration)
                {
                    // Only the first Pomodoro metric in an observation commits the cursor, and
                    // later Pomodoro metrics reuse that split as it is. If the first split is Work
                    // 20, Relax 5, a second Pomodoro metric also gets Work 20, Relax 5, whatever
                    // its own amount.
                    ModeAllocation allocation = sharedPomodoroAllocation ??
                        (_durationCursors == null
                            ? WorkRelaxIntervalAllocator.Unclassified(amount)
                            : _durationCursors.CommitPomodoro(amount, _modeController.CurrentMode, monotonicSeconds));
                    sharedPomodoroAllocation = allocation;
                    AppendAllocatedEvents(metric, allocation, source, correlationId);
                }
                else if (metric.Family == WorkRelaxMetricFamily.ActivityDuration)
                {
                    ModeAllocation allocation;
                    if (!sharedActivityAllocations.TryGetValue(metric.Key, out allocation))
                    {
                        allocation = _durationCursors == null
                            ? WorkRelaxIntervalAllocator.Unclassified(amount)
                            : _durationCursors.CommitActivity(metric.Key, amount, _modeController.CurrentMode, monotonicSeconds);
                        sharedActivityAllocations.Add(metric.Key, allocation);
                    }
                    AppendAllocatedEvents(metric, allocation, source, correlationId);
                }
                else
                    AppendEvent(metric, amount, ToAttributionMode(_modeController.CurrentMode), source, correlationId);
            }
        }

        /// <summary>
        /// Writes up to three events, one per mode; AppendEvent drops any part that is zero.
        /// </summary>
        private static void AppendAllocatedEvents(
            WorkRelaxMetricDefinition metric,
            ModeAllocation allocation,
            string source,
            string correlationId)
        {
            AppendEvent(metric, allocation.Work, WorkRelaxAttributionMode.Work, source, correlationId);
            AppendEvent(metric, allocation.Relax, WorkRelaxAttributionMode.Relax, source, correlationId);
            AppendEvent(metric, allocation.Unclassified, WorkRelaxAttributionMode.Unclassified, source, correlationId);
        }

        /// <summary>
        /// Non-positive amounts are ignored. Every event written here is also queued in
        /// PendingAttributedDeltas, so reconciliation knows this growth is already attributed.
        /// </summary>
        private static void AppendEvent(WorkRelaxMetricDefinition metric, double amount, WorkRelaxAttributionMode mode, string source, string correlationId)
        {
            if (_ledger == null || amount <= 0d) return;
            _ledger.AppendEvent(new WorkRelaxLedgerEvent
            {
                EventId = Guid.NewGuid().ToString("N"),
                UtcTicks = DateTime.UtcNow.Ticks,
                MetricFamily = metric.Family.ToString(),
                MetricKey = metric.Key,
                Amount = amount,
                Mode = mode.ToString(),
                Source = source ?? string.Empty,
                CorrelationId = correlationId
            });
            PendingAttributedDeltas.Add(new AttributedMetricDelta(metric.Key, metric.Family, amount));
        }

        /// <summary>
        /// Throws when no ledger exists; every caller has confirmed initialization first. Mood and
        /// achievement events are turned into observations whose mode already includes every
        /// correction that applies to them.
        /// </summary>
        private static GalsaViaReportProjection BuildProjection(
            NativeStatisticsSnapshot snapshot,
            NativeAchievementSummary? achievementSummary = null,
            DateTime? referenceUtc = null)
        {
            if (_ledger == null) throw new InvalidOperationException("Work / Relax ledger is unavailable.");
            GalsaViaMoodObservation[] observations = _ledger.Events
                .Where(item => string.Equals(item.MetricFamily, WorkRelaxMetricFamily.Mood.ToString(), StringComparison.Ordinal))
                .Select(item => new GalsaViaMoodObservation(
                    ParseMoodFeel(item.MetricKey),
                    item.UtcTicks,
                    ResolveObservationMode(item, _ledger.Corrections)))
                .ToArray();
            GalsaViaAchievementObservation[] achievements = _ledger.Events
                .Where(item => string.Equals(item.MetricFamily, WorkRelaxMetricFamily.AchievementObservation.ToString(), StringComparison.Ordinal))
                .Select(item => new GalsaViaAchievementObservation(
                    item.MetricKey.StartsWith("Achievement:", StringComparison.Ordinal)
                        ? item.MetricKey.Substring("Achievement:".Length)
                        : item.MetricKey,
                    true,
                    ResolveObservationMode(item, _ledger.Corrections),
                    item.UtcTicks))
                .ToArray();
            return GalsaViaReportProjection.Build(
                snapshot, _ledger.Events, _ledger.Corrections, observations, achievements, achievementSummary, referenceUtc);
        }

        /// <summary>
        /// Mood event IDs are built from the check-in's own time and feel, for example ticks 1200
        /// and feel 3 give "mood-1200-3". Refreshing the same native history again, or duplicates
        /// within one batch, therefore add nothing.
        /// </summary>
        private static void RecordMoodObservations(
            IEnumerable<NativeMoodObservation> observations,
            WorkRelaxAttributionMode observationMode)
        {
            if (_ledger == null || _modeController == null) return;
            HashSet<string> seen = new HashSet<string>(_ledger.Events
                .Where(item => string.Equals(item.MetricFamily, WorkRelaxMetricFamily.Mood.ToString(), StringComparison.Ordinal))
                .Select(item => item.EventId), StringComparer.Ordinal);
            foreach (NativeMoodObservation observation in observations)
            {
                string eventId = "mood-" + observation.UtcTicks + "-" + observation.Feel;
                if (!seen.Add(eventId)) continue;
                _ledger.AppendEvent(new WorkRelaxLedgerEvent
                {
                    EventId = eventId,
                    UtcTicks = observation.UtcTicks,
                    MetricFamily = WorkRelaxMetricFamily.Mood.ToString(),
                    MetricKey = "Mood:" + observation.Feel,
                    Amount = 1d,
                    Mode = observationMode.ToString(),
                    Source = "Mood observation"
                });
            }
        }

        /// <summary>
        /// Achievements are de-duplicated by metric key across the whole ledger, so each one is
        /// recorded at most once. The event time is when a refresh first saw the achievement
        /// unlocked, not when it was unlocked.
        /// </summary>
        private static void RecordAchievementObservations(
            IEnumerable<NativeAchievementObservation> observations,
            WorkRelaxAttributionMode observationMode)
        {
            if (_ledger == null || _modeController == null) return;
            HashSet<string> seen = new HashSet<string>(_ledger.Events
                .Where(item => string.Equals(item.MetricFamily, WorkRelaxMetricFamily.AchievementObservation.ToString(), StringComparison.Ordinal))
                .Select(item => item.MetricKey), StringComparer.Ordinal);
            foreach (NativeAchievementObservation observation in observations.Where(item => item.Unlocked))
            {
                string metricKey = "Achievement:" + observation.Key;
                if (!seen.Add(metricKey)) continue;
                _ledger.AppendEvent(new WorkRelaxLedgerEvent
                {
                    EventId = "achievement-" + Guid.NewGuid().ToString("N"),
                    UtcTicks = DateTime.UtcNow.Ticks,
                    MetricFamily = WorkRelaxMetricFamily.AchievementObservation.ToString(),
                    MetricKey = metricKey,
                    Amount = 1d,
                    Mode = observationMode.ToString(),
                    Source = "Achievement observation"
                });
            }
        }

        /// <summary>
        /// The Source text records the move as "Move:From-&gt;To" or "Undo:From-&gt;To", which
        /// TryReadCorrection parses back when resolving observation modes.
        /// </summary>
        private static void AppendCorrection(WorkRelaxCorrection correction, string batchId, string targetBatchId)
        {
            if (_ledger == null) return;
            WorkRelaxMetricDefinition metric = WorkRelaxMetricCatalog.Get(correction.MetricKey);
            _ledger.AppendCorrection(new WorkRelaxLedgerEvent
            {
                EventId = "correction-" + Guid.NewGuid().ToString("N"),
                UtcTicks = DateTime.UtcNow.Ticks,
                MetricFamily = metric.Family.ToString(),
                MetricKey = correction.MetricKey,
                Amount = correction.Amount,
                Mode = correction.ToMode.ToString(),
                Source = (correction.IsUndo ? "Undo:" : "Move:") + correction.FromMode + "->" + correction.ToMode,
                TargetEventId = correction.TargetEventId,
                BatchId = batchId,
                TargetBatchId = targetBatchId
            });
        }

        /// <summary>
        /// Returns false for events that are not corrections and for malformed text. Enum parsing
        /// ignores case.
        /// </summary>
        private static bool TryReadCorrection(WorkRelaxLedgerEvent item, out WorkRelaxAttributionMode from, out WorkRelaxAttributionMode to)
        {
            from = WorkRelaxAttributionMode.Unclassified;
            to = WorkRelaxAttributionMode.Unclassified;
            if (item.Source == null || (!item.Source.StartsWith("Move:", StringComparison.Ordinal) && !item.Source.StartsWith("Undo:", StringComparison.Ordinal))) return false;
            // Takes the text after the first colon and splits it on the arrow; "Move:Work->Relax"
            // gives "Work" and "Relax".
            string[] parts = item.Source.Substring(item.Source.IndexOf(':') + 1).Split(new[] { "->" }, StringSplitOptions.None);
            return parts.Length == 2 &&
                Enum.TryParse(parts[0], true, out from) &&
                Enum.TryParse(parts[1], true, out to);
        }

        private static WorkRelaxAttributionMode ParseAttributionMode(string mode)
        {
            WorkRelaxAttributionMode value;
            // Null or unknown mode text becomes Unclassified.
            return Enum.TryParse(mode, true, out value) ? value : WorkRelaxAttributionMode.Unclassified;
        }

        private static int ParseMoodFeel(string key)
        {
            int value;
            // "Mood:4" gives 4; a missing prefix or a non-numeric tail gives 0.
            return key.StartsWith("Mood:", StringComparison.Ordinal) && int.TryParse(key.Substring("Mood:".Length), out value) ? value : 0;
        }

        /// <summary>
        /// Applies corrections in time order. A correction counts only if it targets the
        /// observation or a correction already applied, and only if its from-mode matches the
        /// current mode. Example: the observation starts Unclassified, A targets it
        /// Unclassified→Work, and B targets A Work→Relax, so the result is Relax. A correction
        /// targeting the observation with from Relax while the mode is Work is skipped.
        /// </summary>
        private static WorkRelaxAttributionMode ResolveObservationMode(WorkRelaxLedgerEvent observation, IEnumerable<WorkRelaxLedgerEvent> corrections)
        {
            WorkRelaxAttributionMode mode = ParseAttributionMode(observation.Mode);
            HashSet<string> related = new HashSet<string>(StringComparer.Ordinal) { observation.EventId };
            foreach (WorkRelaxLedgerEvent correction in corrections.OrderBy(item => item.UtcTicks))
            {
                WorkRelaxAttributionMode from, to;
                if (correction.TargetEventId == null || !related.Contains(correction.TargetEventId) || !TryReadCorrection(correction, out from, out to) || from != mode) continue;
                mode = to;
                related.Add(correction.EventId);
            }
            return mode;
        }

        private static void AppendReconciliationAdjustment(ReconciliationDecision decision)
        {
            // Only positive Unclassified adjustments and epoch resets produce ledger rows; all
            // other decisions are dropped.
            if (_ledger == null || decision.Amount <= 0d || (decision.Kind != ReconciliationKind.UnclassifiedAdjustment && decision.Kind != ReconciliationKind.EpochReset)) return;
            // Weekday bucket keys carry their index in brackets after "FocusSessionsPerDay[" and
            // map back to the catalog's bucket metric.
            WorkRelaxMetricDefinition metric = decision.MetricKey.StartsWith("FocusSessionsPerDay[", StringComparison.Ordinal)
                ? WorkRelaxMetricCatalog.GetWeekdayBucket(ParseWeekdayIndex(decision.MetricKey))
                : WorkRelaxMetricCatalog.Get(decision.MetricKey);
            _ledger.AppendReconciliationEvent(new WorkRelaxLedgerEvent
            {
                EventId = Guid.NewGuid().ToString("N"),
                UtcTicks = DateTime.UtcNow.Ticks,
                MetricFamily = metric.Family.ToString(),
                MetricKey = metric.Key,
                Amount = decision.Amount,
                Mode = WorkRelaxAttributionMode.Unclassified.ToString(),
                Source = WorkRelaxLedger.ReconciliationSource
            });
        }

        /// <summary>
        /// Reconciles the seven weekday session counts one by one. A missing previous array is
        /// treated as seven zeros, and indices beyond a shorter previous array read as 0.
        /// </summary>
        private static void ReconcileWeekdayBuckets(WorkRelaxLedgerStatistics previous, NativeStatisticsSnapshot current, NativeEpochMarkers previousEpoch, NativeEpochMarkers currentEpoch)
        {
            int[] old = previous.FocusSessionsPerDay ?? new int[7], now = current.FocusSessionsPerDay;
            for (int day = 0; day < 7; ++day)
                AppendReconciliationAdjustment(WorkRelaxReconciliationPolicy.Reconcile(
                    WorkRelaxMetricCatalog.GetWeekdayBucket(day).Key, day < old.Length ? old[day] : 0d, now[day],
                    PendingAttributedDeltas, previousEpoch, currentEpoch));
        }

        /// <summary>
        /// Reads the day, week and month markers from the stored statistics; a missing key becomes
        /// 0.
        /// </summary>
        private static NativeEpochMarkers ReadEpoch(WorkRelaxLedgerStatistics statistics)
        { return new NativeEpochMarkers((int)ReadLedgerNumber(statistics, "DayOfYear"), (int)ReadLedgerNumber(statistics, "CurrentWeek"), (int)ReadLedgerNumber(statistics, "CurrentMonth")); }
        private static NativeEpochMarkers ReadEpoch(NativeStatisticsSnapshot snapshot)
        { return new NativeEpochMarkers((int)snapshot.GetNumber("DayOfYear"), (int)snapshot.GetNumber("CurrentWeek"), (int)snapshot.GetNumber("CurrentMonth")); }
        /// <summary>
        /// Takes the first entry with a matching key and returns 0 when none exists.
        /// </summary>
        private static double ReadLedgerNumber(WorkRelaxLedgerStatistics statistics, string key)
        { var value = statistics.Numbers.FirstOrDefault(metric => string.Equals(metric.Key, key, StringComparison.Ordinal)); return value == null ? 0d : value.Value; }

        private static void InitializeDurationCursors()
        {
            // One cursor key for each ActivityDuration metric in the catalog;
            // BeginActivityInterval is refused for any other key.
            _durationCursors = new WorkRelaxDurationCursorController(WorkRelaxMetricCatalog.NativeMetrics
                .Where(metric => metric.Family == WorkRelaxMetricFamily.ActivityDuration)
                .Select(metric => metric.Key));
        }

        private static WorkRelaxMode ParseSavedMode(string value)
        {
            return string.Equals(value, WorkRelaxMode.Relax.ToString(), StringComparison.OrdinalIgnoreCase) ? WorkRelaxMode.Relax : WorkRelaxMode.Work;
        }

        private static string ModeName(WorkRelaxMode mode)
        {
            // Folds every mode into one of two canonical names, with anything other than Relax
            // written as Work.
            return mode == WorkRelaxMode.Relax ? WorkRelaxMode.Relax.ToString() : WorkRelaxMode.Work.ToString();
        }

        private static WorkRelaxAttributionMode ToAttributionMode(WorkRelaxMode mode)
        {
            // Live attribution is never Unclassified; only cursor splits, reconciliation and
            // corrections produce that mode.
            return mode == WorkRelaxMode.Relax ? WorkRelaxAttributionMode.Relax : WorkRelaxAttributionMode.Work;
        }

        private static double MonotonicSeconds()
        {
            // Unity's real time since startup is unaffected by time scale, and cursor intervals
            // use it so wall-clock changes do not alter them.
            return UnityEngine.Time.realtimeSinceStartup;
        }

        private static int ParseWeekdayIndex(string key)
        {
            // "FocusSessionsPerDay[3]" gives 3. int.Parse throws on malformed text, and
            // reconciliation's catch logs that exception.
            int start = key.IndexOf("[", StringComparison.Ordinal) + 1, end = key.IndexOf(']', start);
            return int.Parse(key.Substring(start, end - start));
        }

        private static void SaveFailOpen(string reason)
        {
            // A synchronous save; exceptions are logged once per type and not rethrown.
            try { if (_store != null) _store.Save(_ledger); }
            catch (Exception ex) { LogOnce("save-" + ex.GetType().Name, "Work / Relax ledger save failed safely during " + reason + ": " + ex.GetType().Name + ": " + ex.Message); }
        }

        private static void ResetUninitializedState()
        {
            // Clears everything TryInitialize builds, along with the queued deltas and the
            // observation state. The dirty flags, timestamps, logged keys and shutdown claim keep
            // their values.
            _store = null;
            _ledger = null;
            _modeController = null;
            _durationCursors = null;
            PendingAttributedDeltas.Clear();
            _nativeObservationDepth = 0;
            _reconciliationPending = false;
        }
    }
}
