using System;
using System.Collections.Generic;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// Splits the game's duration deltas by how long each mode was active on the monotonic clock
    /// since the last commit: one cursor for the Pomodoro focus time (seconds) and one per activity
    /// duration metric (minutes). A delta nothing was measured for, because the interval was
    /// discarded or never seen starting, stays Unclassified.
    /// </summary>
    internal sealed class WorkRelaxDurationCursorController
    {
        private readonly Cursor _pomodoro = new Cursor();
        private readonly Dictionary<string, Cursor> _activities = new Dictionary<string, Cursor>(StringComparer.Ordinal);

        internal WorkRelaxDurationCursorController(IEnumerable<string> activityMetricKeys)
        {
            foreach (string key in activityMetricKeys)
            {
                _activities[key] = new Cursor();
            }
        }

        /// <summary>Running cursors close the old mode's stretch at this instant.</summary>
        internal void SwitchMode(WorkRelaxMode mode, double monotonicSeconds)
        {
            _pomodoro.Switch(mode, monotonicSeconds);
            foreach (Cursor cursor in _activities.Values) cursor.Switch(mode, monotonicSeconds);
        }

        internal void DiscardPomodoro() => _pomodoro.Reset();

        /// <summary>Time while paused is not measured; what was measured before is kept.</summary>
        internal void PausePomodoro(double monotonicSeconds)
        {
            _pomodoro.Accrue(monotonicSeconds);
            _pomodoro.Running = false;
        }

        internal void ResumePomodoro(WorkRelaxMode mode, double monotonicSeconds)
        {
            if (_pomodoro.Running)
            {
                _pomodoro.Switch(mode, monotonicSeconds);
                return;
            }
            _pomodoro.Start(mode, monotonicSeconds);
        }

        /// <summary>Starts a fresh interval for the activity; false when the key has no cursor.</summary>
        internal bool BeginActivity(string metricKey, WorkRelaxMode mode, double monotonicSeconds)
        {
            if (metricKey == null || !_activities.TryGetValue(metricKey, out Cursor cursor)) return false;
            cursor.Reset();
            cursor.Start(mode, monotonicSeconds);
            return true;
        }

        internal void DiscardActivities()
        {
            foreach (Cursor cursor in _activities.Values) cursor.Reset();
        }

        internal ModeAllocation CommitPomodoro(double amount, WorkRelaxMode currentMode, double monotonicSeconds)
        {
            return _pomodoro.Commit(amount, currentMode, monotonicSeconds);
        }

        internal ModeAllocation CommitActivity(string metricKey, double amount, WorkRelaxMode currentMode, double monotonicSeconds)
        {
            return metricKey != null && _activities.TryGetValue(metricKey, out Cursor cursor)
                ? cursor.Commit(amount, currentMode, monotonicSeconds)
                : WorkRelaxIntervalAllocator.Unclassified(amount);
        }

        private sealed class Cursor
        {
            internal bool Running;
            private WorkRelaxMode _mode;
            private double _since;
            private double _work;
            private double _relax;

            internal void Start(WorkRelaxMode mode, double monotonicSeconds)
            {
                Running = true;
                _mode = mode;
                _since = monotonicSeconds;
            }

            internal void Reset()
            {
                Running = false;
                _work = 0d;
                _relax = 0d;
            }

            /// <summary>A clock that went backwards adds nothing.</summary>
            internal void Accrue(double monotonicSeconds)
            {
                if (!Running) return;
                double span = Math.Max(0d, monotonicSeconds - _since);
                if (_mode == WorkRelaxMode.Relax) _relax += span; else _work += span;
                _since = monotonicSeconds;
            }

            internal void Switch(WorkRelaxMode mode, double monotonicSeconds)
            {
                Accrue(monotonicSeconds);
                _mode = mode;
            }

            /// <summary>
            /// The amount, seconds or minutes, is shared in proportion to the measured Work and
            /// Relax time. With nothing measured it goes to the running mode, or to Unclassified when
            /// the cursor is not running. A running cursor goes on measuring from here.
            /// </summary>
            internal ModeAllocation Commit(double amount, WorkRelaxMode currentMode, double monotonicSeconds)
            {
                Switch(currentMode, monotonicSeconds);
                double measured = _work + _relax, workShare = measured > 0d ? amount * (_work / measured) : 0d;
                _work = 0d;
                _relax = 0d;
                if (measured > 0d) return new ModeAllocation(workShare, amount - workShare, 0d);
                if (!Running) return WorkRelaxIntervalAllocator.Unclassified(amount);
                return currentMode == WorkRelaxMode.Relax ? new ModeAllocation(0d, amount, 0d) : new ModeAllocation(amount, 0d, 0d);
            }
        }
    }
}
