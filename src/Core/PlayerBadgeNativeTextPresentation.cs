/*
 * Snapshots the native name text's margins and its wrapping and overflow modes, and leases a
 * right-margin reservation on top of them. Apply records a baseline and returns the reserved
 * presentation. Restore writes baseline values back only into fields that still equal what was
 * applied, so a field changed by another writer keeps that writer's value. Restore then clears the
 * lease, and calling it without an active lease returns its input unchanged.
 */
namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// The wrapping and overflow modes are plain ints compared only for equality, so the caller's
    /// codes pass through unchanged.
    /// </summary>
    internal readonly struct PlayerBadgeNativeTextPresentation
    {
        internal PlayerBadgeNativeTextPresentation(
            float marginLeft,
            float marginTop,
            float marginRight,
            float marginBottom,
            int wrappingMode,
            int overflowMode)
        {
            MarginLeft = marginLeft;
            MarginTop = marginTop;
            MarginRight = marginRight;
            MarginBottom = marginBottom;
            WrappingMode = wrappingMode;
            OverflowMode = overflowMode;
        }

        internal float MarginLeft { get; }
        internal float MarginTop { get; }
        internal float MarginRight { get; }
        internal float MarginBottom { get; }
        internal int WrappingMode { get; }
        internal int OverflowMode { get; }
    }

    // Remembers the native text presentation before a right-side reservation is
    // applied, and restores only the values that still match what was applied.
    internal sealed class PlayerBadgeNativeTextPresentationLease
    {
        private bool _active;
        private PlayerBadgeNativeTextPresentation _baseline;
        private PlayerBadgeNativeTextPresentation _applied;

        internal bool HasActiveLease
        {
            get { return _active; }
        }

        internal PlayerBadgeNativeTextPresentation Apply(
            PlayerBadgeNativeTextPresentation current,
            float rightReservation,
            int noWrapMode,
            int ellipsisMode)
        {
            // On a repeated Apply, fields still at the applied value keep the old baseline, while
            // fields changed externally become the new baseline, so the reservation is never
            // stacked. Example: baseline right margin 10 with reservation 50 applies 60. A second
            // Apply that sees 60 keeps baseline 10, but one that sees 70 adopts 70 and applies
            // 120.
            if (_active)
                _baseline = AdoptExternalChanges(current, _baseline, _applied);
            else
                _baseline = current;

            // A non-finite or non-positive reservation adds nothing, but wrapping and overflow are
            // still set to the given modes.
            float extraRightReservation = float.IsNaN(rightReservation)
                || float.IsInfinity(rightReservation) || rightReservation <= 0f
                ? 0f
                : rightReservation;
            // Put the whole reservation on the native name's right margin.
            _applied = new PlayerBadgeNativeTextPresentation(
                _baseline.MarginLeft,
                _baseline.MarginTop,
                _baseline.MarginRight + extraRightReservation,
                _baseline.MarginBottom,
                noWrapMode,
                ellipsisMode);
            _active = true;
            return _applied;
        }

        internal PlayerBadgeNativeTextPresentation Restore(
            PlayerBadgeNativeTextPresentation current)
        {
            if (!_active)
                return current;

            PlayerBadgeNativeTextPresentation restored = new PlayerBadgeNativeTextPresentation(
                Owned(current.MarginLeft, _applied.MarginLeft)
                    ? _baseline.MarginLeft : current.MarginLeft,
                Owned(current.MarginTop, _applied.MarginTop)
                    ? _baseline.MarginTop : current.MarginTop,
                Owned(current.MarginRight, _applied.MarginRight)
                    ? _baseline.MarginRight : current.MarginRight,
                Owned(current.MarginBottom, _applied.MarginBottom)
                    ? _baseline.MarginBottom : current.MarginBottom,
                current.WrappingMode == _applied.WrappingMode
                    ? _baseline.WrappingMode : current.WrappingMode,
                current.OverflowMode == _applied.OverflowMode
                    ? _baseline.OverflowMode : current.OverflowMode);
            // Clearing the lease makes MatchesApplied return false and makes a second Restore
            // return its input as is.
            _active = false;
            _baseline = default(PlayerBadgeNativeTextPresentation);
            _applied = default(PlayerBadgeNativeTextPresentation);
            return restored;
        }

        internal bool MatchesApplied(PlayerBadgeNativeTextPresentation current)
        {
            // True only while a lease is active and every field still exactly equals the applied
            // presentation.
            return _active
                && Owned(current.MarginLeft, _applied.MarginLeft)
                && Owned(current.MarginTop, _applied.MarginTop)
                && Owned(current.MarginRight, _applied.MarginRight)
                && Owned(current.MarginBottom, _applied.MarginBottom)
                && current.WrappingMode == _applied.WrappingMode
                && current.OverflowMode == _applied.OverflowMode;
        }

        private static PlayerBadgeNativeTextPresentation AdoptExternalChanges(
            PlayerBadgeNativeTextPresentation current,
            PlayerBadgeNativeTextPresentation baseline,
            PlayerBadgeNativeTextPresentation applied)
        {
            return new PlayerBadgeNativeTextPresentation(
                Owned(current.MarginLeft, applied.MarginLeft) ? baseline.MarginLeft : current.MarginLeft,
                Owned(current.MarginTop, applied.MarginTop) ? baseline.MarginTop : current.MarginTop,
                Owned(current.MarginRight, applied.MarginRight) ? baseline.MarginRight : current.MarginRight,
                Owned(current.MarginBottom, applied.MarginBottom) ? baseline.MarginBottom : current.MarginBottom,
                current.WrappingMode == applied.WrappingMode ? baseline.WrappingMode : current.WrappingMode,
                current.OverflowMode == applied.OverflowMode ? baseline.OverflowMode : current.OverflowMode);
        }

        /// <summary>
        /// Exact float Equals means any drift, even rounding by another writer, counts as an
        /// external change; NaN equals NaN here.
        /// </summary>
        private static bool Owned(float current, float applied)
        {
            return current.Equals(applied);
        }
    }
}
