/*
 * Coordinates identity resync attempts for one scope at a time. ObserveScope and ObserveTrigger
 * record the current scope and owner and advance a generation number, which opens a 500 ms quiet
 * window and drops any attempt in flight. TryBegin then grants a lease only for the current scope
 * and generation, when no lease is in flight, that generation has not completed, the quiet window
 * has passed and 5 seconds have passed since the last grant. The holder ends its lease with
 * Complete or Abandon, and leases that no longer match by sequence are ignored.
 */
using System;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// Reason reported by TryBegin; Ready means a lease was granted and every other value names the
    /// rule that refused it.
    /// </summary>
    internal enum IdentityResyncBeginReason
    {
        Ready,
        NoCurrentScope,
        StaleGeneration,
        QuietWindow,
        GlobalCooldown,
        SingleFlight,
        GenerationAlreadyCompleted,
        ScopeMigrated
    }

    /// <summary>
    /// RetryAfterMilliseconds is clamped to zero or more and is non-zero only for QuietWindow and
    /// GlobalCooldown.
    /// </summary>
    internal readonly struct IdentityResyncBeginDecision
    {
        internal IdentityResyncBeginDecision(IdentityResyncBeginReason reason, long retryAfterMilliseconds)
        {
            Reason = reason;
            RetryAfterMilliseconds = Math.Max(0L, retryAfterMilliseconds);
        }

        internal IdentityResyncBeginReason Reason { get; }

        internal long RetryAfterMilliseconds { get; }
    }

    internal readonly struct IdentityResyncLease
    {
        internal IdentityResyncLease(long sequence, string scope, long generation)
        {
            Sequence = sequence;
            Scope = scope ?? string.Empty;
            Generation = generation;
        }

        internal long Sequence { get; }

        internal string Scope { get; }

        internal long Generation { get; }

        /// <summary>
        /// Sequence is tested first, so a default lease, whose Scope is null, reports invalid
        /// without reading Scope; the coordinator uses a default lease to mean nothing is in
        /// flight.
        /// </summary>
        internal bool IsValid => Sequence > 0L && Scope.Length > 0 && Generation > 0L;
    }

    /// <summary>
    /// Scope-owned identity resync tokens. The coordinator decides whether a
    /// request may become one authoritative attempt; callers complete or
    /// abandon the lease they were given.
    /// </summary>
    internal sealed class IdentityResyncCoordinator
    {
        internal const long QuietWindowMilliseconds = 500L;
        internal const long GlobalCooldownMilliseconds = 5000L;

        private string _currentScope = string.Empty;
        private string _currentOwner = string.Empty;
        private long _generation;
        private long _quietUntilMilliseconds;
        /// <summary>
        /// long.MinValue marks that no lease has been granted yet, which lets the first TryBegin
        /// skip the cooldown.
        /// </summary>
        private long _lastBeginMilliseconds = long.MinValue;
        /// <summary>
        /// Scope and generation of the last completed lease; TryBegin refuses to run that same pair
        /// again.
        /// </summary>
        private long _completedGeneration;
        private string _completedScope = string.Empty;
        /// <summary>
        /// Counts granted leases so Complete and Abandon can tell the current lease from an older
        /// one with the same scope and generation.
        /// </summary>
        private long _sequence;
        private IdentityResyncLease _inFlight;

        internal long CurrentGeneration => _generation;

        internal string CurrentScope => _currentScope;

        internal bool IsInFlight => _inFlight.IsValid;

        /// <summary>
        /// A blank scope or owner clears the scope but keeps the generation and the completed
        /// record, and returns 0. A change in either trimmed value advances the generation; an
        /// unchanged pair returns the same one. Example: generation 3 and a new owner give 4, quiet
        /// until now + 500, and any in-flight lease is dropped.
        /// </summary>
        internal long ObserveScope(string scope, string owner, long nowMilliseconds)
        {
            var normalizedScope = (scope ?? string.Empty).Trim();
            var normalizedOwner = (owner ?? string.Empty).Trim();
            if (normalizedScope.Length == 0 || normalizedOwner.Length == 0)
            {
                ClearCurrentScope();
                return 0L;
            }

            if (!string.Equals(_currentScope, normalizedScope, StringComparison.Ordinal)
                || !string.Equals(_currentOwner, normalizedOwner, StringComparison.Ordinal))
            {
                _currentScope = normalizedScope;
                _currentOwner = normalizedOwner;
                AdvanceGeneration(nowMilliseconds);
            }

            return _generation;
        }

        internal long ObserveTrigger(
            string scope,
            string owner,
            IdentityResyncTrigger trigger,
            long nowMilliseconds)
        {
            ObserveScope(scope, owner, nowMilliseconds);
            if (_currentScope.Length == 0)
            {
                return 0L;
            }

            // ObserveScope has already run, so LobbyOrOwnerIdentityChanged is left to it and
            // advances the generation only when the scope or owner text really changed.
            if (IdentityResyncTriggerPolicy.AdvancesGeneration(trigger)
                && trigger != IdentityResyncTrigger.LobbyOrOwnerIdentityChanged)
            {
                AdvanceGeneration(nowMilliseconds);
            }

            return _generation;
        }

        /// <summary>
        /// Checks run in this order: no scope, different scope, stale generation, lease in flight,
        /// generation already completed, quiet window, cooldown. The scope is compared ordinally
        /// without trimming, so callers should pass the trimmed value CurrentScope returns. On
        /// success the lease is both stored as in flight and returned, and the cooldown restarts at
        /// now.
        /// </summary>
        internal bool TryBegin(
            string scope,
            long generation,
            long nowMilliseconds,
            out IdentityResyncLease lease,
            out IdentityResyncBeginDecision decision)
        {
            lease = default;

            if (_currentScope.Length == 0)
            {
                decision = new IdentityResyncBeginDecision(IdentityResyncBeginReason.NoCurrentScope, 0L);
                return false;
            }

            if (!string.Equals(scope, _currentScope, StringComparison.Ordinal))
            {
                decision = new IdentityResyncBeginDecision(IdentityResyncBeginReason.ScopeMigrated, 0L);
                return false;
            }

            if (generation <= 0L || generation != _generation)
            {
                decision = new IdentityResyncBeginDecision(IdentityResyncBeginReason.StaleGeneration, 0L);
                return false;
            }

            if (_inFlight.IsValid)
            {
                decision = new IdentityResyncBeginDecision(IdentityResyncBeginReason.SingleFlight, 0L);
                return false;
            }

            if (string.Equals(_completedScope, _currentScope, StringComparison.Ordinal)
                && _completedGeneration == _generation)
            {
                decision = new IdentityResyncBeginDecision(IdentityResyncBeginReason.GenerationAlreadyCompleted, 0L);
                return false;
            }

            // Example: a generation advanced at 1000 ms is quiet until 1500; a call at 1200 is
            // refused with retry 300.
            if (nowMilliseconds < _quietUntilMilliseconds)
            {
                decision = new IdentityResyncBeginDecision(
                    IdentityResyncBeginReason.QuietWindow,
                    _quietUntilMilliseconds - nowMilliseconds);
                return false;
            }

            if (_lastBeginMilliseconds != long.MinValue)
            {
                // Example: last grant at 10000 ms and now 12000 give a cooldown until 15000,
                // refused with retry 3000.
                var cooldownUntilMilliseconds = _lastBeginMilliseconds + GlobalCooldownMilliseconds;
                if (nowMilliseconds < cooldownUntilMilliseconds)
                {
                    decision = new IdentityResyncBeginDecision(
                        IdentityResyncBeginReason.GlobalCooldown,
                        cooldownUntilMilliseconds - nowMilliseconds);
                    return false;
                }
            }

            _sequence++;
            _inFlight = new IdentityResyncLease(_sequence, _currentScope, _generation);
            _lastBeginMilliseconds = nowMilliseconds;
            lease = _inFlight;
            decision = new IdentityResyncBeginDecision(IdentityResyncBeginReason.Ready, 0L);
            return true;
        }

        /// <summary>
        /// Only the lease in flight, matched by sequence, is recorded as completed; a lease dropped
        /// by a generation change finishes silently, so it cannot mark the newer generation done.
        /// </summary>
        internal void Complete(IdentityResyncLease lease, long nowMilliseconds)
        {
            if (!_inFlight.IsValid
                || !lease.IsValid
                || lease.Sequence != _inFlight.Sequence)
            {
                return;
            }

            _completedScope = lease.Scope;
            _completedGeneration = lease.Generation;
            _inFlight = default;
        }

        /// <summary>
        /// Frees the slot without recording completion, so the same generation can be tried again
        /// once the cooldown has passed.
        /// </summary>
        internal void Abandon(IdentityResyncLease lease)
        {
            if (_inFlight.IsValid
                && lease.IsValid
                && lease.Sequence == _inFlight.Sequence)
            {
                _inFlight = default;
            }
        }

        /// <summary>
        /// Puts every field back to its starting value, including the sequence counter and the
        /// cooldown sentinel.
        /// </summary>
        internal void Reset()
        {
            _currentScope = string.Empty;
            _currentOwner = string.Empty;
            _generation = 0L;
            _quietUntilMilliseconds = 0L;
            _lastBeginMilliseconds = long.MinValue;
            _completedGeneration = 0L;
            _completedScope = string.Empty;
            _sequence = 0L;
            _inFlight = default;
        }

        /// <summary>
        /// Clearing _inFlight here means an attempt begun for the old generation can no longer
        /// complete.
        /// </summary>
        private void AdvanceGeneration(long nowMilliseconds)
        {
            _generation++;
            _quietUntilMilliseconds = nowMilliseconds + QuietWindowMilliseconds;
            _inFlight = default;
        }

        private void ClearCurrentScope()
        {
            _currentScope = string.Empty;
            _currentOwner = string.Empty;
            _quietUntilMilliseconds = 0L;
            _inFlight = default;
        }
    }
}
