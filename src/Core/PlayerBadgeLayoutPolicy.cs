/*
 * Splits a player card's name row between the native name text and a lane that holds a host label
 * and badges, and caches the resulting geometry. One method sizes the extra width a container
 * needs. Another picks the largest badge count that still leaves the name readable, or moves the
 * full set to an overflow lane. Another counts the badges that fit a fixed lane, and Resolve
 * places the host and badge segments inside the lane. Every width input first passes through
 * PositiveFinite, so negative, NaN or infinite widths count as zero. The cache holds a single key
 * and layout pair.
 */
using System;
using System.Collections.Generic;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// Lane geometry produced by Resolve: the start values are offsets from the lane's left edge,
    /// and NativeNameReservation is the lane plus the name gap, capped at the maximum lane width.
    /// </summary>
    internal readonly struct PlayerBadgeLayout
    {
        internal PlayerBadgeLayout(
            float laneWidth,
            float nativeNameReservation,
            float hostStart,
            float hostWidth,
            float badgeStart,
            float badgeWidth)
        {
            LaneWidth = laneWidth;
            NativeNameReservation = nativeNameReservation;
            HostStart = hostStart;
            HostWidth = hostWidth;
            BadgeStart = badgeStart;
            BadgeWidth = badgeWidth;
        }

        internal float LaneWidth { get; }
        internal float NativeNameReservation { get; }
        internal float HostStart { get; }
        internal float HostWidth { get; }
        internal float BadgeStart { get; }
        internal float BadgeWidth { get; }
    }

    /// <summary>
    /// BadgeCapacity counts badges, so 0 leaves only the host label, if any. UseOverflowLane marks
    /// the case where the full badge set moves to a separate lane while the name keeps its
    /// preferred width.
    /// </summary>
    internal readonly struct PlayerBadgeAllocation
    {
        internal PlayerBadgeAllocation(
            float nativeNameWidth, float ownedLaneWidth, int badgeCapacity, bool useOverflowLane = false)
        {
            NativeNameWidth = nativeNameWidth;
            OwnedLaneWidth = ownedLaneWidth;
            BadgeCapacity = badgeCapacity;
            UseOverflowLane = useOverflowLane;
        }

        internal float NativeNameWidth { get; }
        internal float OwnedLaneWidth { get; }
        internal int BadgeCapacity { get; }
        internal bool UseOverflowLane { get; }
    }

    // Fingerprints are exact state tokens. A hash-only key could make a stale
    // geometry look current and skip the write needed to repair the text root.
    internal readonly struct PlayerBadgeLayoutCacheKey : IEquatable<PlayerBadgeLayoutCacheKey>
    {
        /// <summary>
        /// Null texts are stored as empty strings, so equality and hashing never see null.
        /// </summary>
        internal PlayerBadgeLayoutCacheKey(
            string badgeText,
            string hostText,
            string nativeText,
            int measurementFingerprint,
            int geometryFingerprint,
            float nativeRectWidth,
            float scale)
        {
            BadgeText = badgeText ?? string.Empty;
            HostText = hostText ?? string.Empty;
            NativeText = nativeText ?? string.Empty;
            MeasurementFingerprint = measurementFingerprint;
            GeometryFingerprint = geometryFingerprint;
            NativeRectWidth = nativeRectWidth;
            Scale = scale;
        }

        internal string BadgeText { get; }
        internal string HostText { get; }
        internal string NativeText { get; }
        internal int MeasurementFingerprint { get; }
        internal int GeometryFingerprint { get; }
        internal float NativeRectWidth { get; }
        internal float Scale { get; }

        public bool Equals(PlayerBadgeLayoutCacheKey other)
        {
            // Floats are compared with Equals, so NaN matches NaN, while any change to width or
            // scale, however small, misses the cache.
            return string.Equals(BadgeText, other.BadgeText, StringComparison.Ordinal)
                && string.Equals(HostText, other.HostText, StringComparison.Ordinal)
                && string.Equals(NativeText, other.NativeText, StringComparison.Ordinal)
                && MeasurementFingerprint == other.MeasurementFingerprint
                && GeometryFingerprint == other.GeometryFingerprint
                && NativeRectWidth.Equals(other.NativeRectWidth)
                && Scale.Equals(other.Scale);
        }

        public override int GetHashCode()
        {
            // Unchecked lets the multiply-and-add wrap on overflow instead of throwing; every
            // field that Equals compares also feeds the hash, so equal keys hash alike.
            unchecked
            {
                int hash = 17;
                hash = hash * 31 + StringComparer.Ordinal.GetHashCode(BadgeText);
                hash = hash * 31 + StringComparer.Ordinal.GetHashCode(HostText);
                hash = hash * 31 + StringComparer.Ordinal.GetHashCode(NativeText);
                hash = hash * 31 + MeasurementFingerprint;
                hash = hash * 31 + GeometryFingerprint;
                hash = hash * 31 + NativeRectWidth.GetHashCode();
                hash = hash * 31 + Scale.GetHashCode();
                return hash;
            }
        }
    }

    // One-entry cache: the key fully captures the rendered state in a player
    // card, so a different state simply recomputes and replaces the entry.
    internal sealed class PlayerBadgeLayoutMeasurementCache
    {
        /// <summary>
        /// _hasValue stops an empty cache from matching a default-valued key.
        /// </summary>
        private bool _hasValue;
        private PlayerBadgeLayoutCacheKey _key;
        private PlayerBadgeLayout _layout;

        internal bool TryGet(PlayerBadgeLayoutCacheKey key, out PlayerBadgeLayout layout)
        {
            if (_hasValue && _key.Equals(key))
            {
                layout = _layout;
                return true;
            }
            layout = default(PlayerBadgeLayout);
            return false;
        }

        /// <summary>
        /// Storing overwrites the single entry, so alternating between two states recomputes the
        /// layout every time.
        /// </summary>
        internal void Store(PlayerBadgeLayoutCacheKey key, PlayerBadgeLayout layout)
        {
            _key = key;
            _layout = layout;
            _hasValue = true;
        }
    }

    internal static class PlayerBadgeLayoutPolicy
    {
        // Returns only the expansion a live container has to add itself: the
        // part of the known content width its current rectangle cannot provide,
        // clamped to the given maximum expansion. Non-positive input means no
        // expansion.
        internal static float ResolveRequiredContainerExpansion(
            float nativeNameWidth,
            float nativePreferredWidth,
            float horizontalPadding,
            float hostPreferredWidth,
            float segmentGap,
            float nativeNameGap,
            float fullBadgePreferredWidth,
            float maximumExpansion)
        {
            float nativeRectWidth = PositiveFinite(nativeNameWidth);
            float allowance = PositiveFinite(maximumExpansion);
            if (nativeRectWidth <= 0f || allowance <= 0f)
                return 0f;
            float padding = PositiveFinite(horizontalPadding);
            float host = PositiveFinite(hostPreferredWidth);
            float badge = PositiveFinite(fullBadgePreferredWidth);
            // The lane is padding on both sides plus the host plus the badges, with the segment
            // gap added only when both are present; the name gap is added only when a lane exists.
            // Example: rect 200, name preferred 150, padding 4, host 30, gap 2, badges 40 and name
            // gap 6 give a lane of 80, a content width of 236 and an expansion of 36, capped by
            // the allowance.
            float lane = padding * 2f + host
                + (host > 0f && badge > 0f ? PositiveFinite(segmentGap) : 0f) + badge;
            float contentWidth = PositiveFinite(nativePreferredWidth)
                + (lane > 0f ? PositiveFinite(nativeNameGap) : 0f) + lane;
            return Math.Min(allowance, Math.Max(0f, contentWidth - nativeRectWidth));
        }

        /// <summary>
        /// preferredWidthsByCapacity[i] is the width of i + 1 badges. The name never gets more than
        /// its preferred width or the rect, the host is capped so the readable target still fits,
        /// and padding is capped at half the rect. A rect of zero returns the default allocation.
        /// </summary>
        internal static PlayerBadgeAllocation ResolveResponsiveAllocation(
            float nativeNameWidth,
            float nativePreferredWidth,
            float minimumReadableNameWidth,
            float horizontalPadding,
            float hostPreferredWidth,
            float segmentGap,
            float nativeNameGap,
            IReadOnlyList<float> preferredWidthsByCapacity,
            float overflowLaneAvailableWidth = 0f)
        {
            float nativeRectWidth = PositiveFinite(nativeNameWidth);
            if (nativeRectWidth <= 0f)
                return default;

            float nativePreferred = Math.Min(nativeRectWidth, PositiveFinite(nativePreferredWidth));
            float nativeTarget = Math.Min(nativePreferred, PositiveFinite(minimumReadableNameWidth));
            float padding = Math.Min(PositiveFinite(horizontalPadding), nativeRectWidth * 0.5f);
            float host = Math.Min(PositiveFinite(hostPreferredWidth),
                Math.Max(0f, nativeRectWidth - nativeTarget));
            float gap = PositiveFinite(segmentGap);
            float nameGap = PositiveFinite(nativeNameGap);

            if (preferredWidthsByCapacity != null && preferredWidthsByCapacity.Count > 0)
            {
                float fullBadgesPreferred =
                    PositiveFinite(preferredWidthsByCapacity[preferredWidthsByCapacity.Count - 1]);
                float fullBadgeLane = padding * 2f + host + (host > 0f ? gap : 0f)
                    + fullBadgesPreferred;
                float overflowWidth = PositiveFinite(overflowLaneAvailableWidth);
                // When the name, the full badge lane and the name gap together overflow the rect,
                // and the full lane fits the overflow width, all badges move to the overflow lane.
                // An overflow width of 0, the default, never qualifies, because a positive badge
                // width makes the lane positive.
                bool nativeStillBlocked = nativePreferred + fullBadgeLane + nameGap > nativeRectWidth;
                if (fullBadgesPreferred > 0f
                    && nativeStillBlocked && fullBadgeLane <= overflowWidth)
                {
                    return new PlayerBadgeAllocation(
                        nativePreferred, fullBadgeLane, preferredWidthsByCapacity.Count, true);
                }

                // Walks from the most badges to the fewest and skips zero widths. Example: rect
                // 200, readable 60, preferred 120, padding 4, no host, name gap 6, widths 40, 90,
                // 150. Three badges leave 36, which is too little; two leave 96, so the name gets
                // 96 with capacity 2.
                for (int capacity = preferredWidthsByCapacity.Count - 1; capacity >= 0; capacity--)
                {
                    float badgesPreferred = PositiveFinite(preferredWidthsByCapacity[capacity]);
                    if (badgesPreferred <= 0f)
                        continue;
                    float lane = padding * 2f + host + (host > 0f ? gap : 0f) + badgesPreferred;
                    float maximumForNative = Math.Max(0f, nativeRectWidth - lane - nameGap);
                    if (maximumForNative >= nativeTarget)
                        return new PlayerBadgeAllocation(
                            Math.Min(nativePreferred, maximumForNative), lane, capacity + 1);
                }
            }

            // When no badge count fits, the lane holds only the host and its padding, shrunk so
            // the name keeps its readable target plus the gap. The name gap applies only if that
            // lane is positive.
            float fallbackLane = host > 0f ? padding * 2f + host : 0f;
            fallbackLane = Math.Min(fallbackLane,
                Math.Max(0f, nativeRectWidth - nativeTarget - nameGap));
            float fallbackGap = fallbackLane > 0f ? nameGap : 0f;
            return new PlayerBadgeAllocation(
                Math.Min(nativePreferred, Math.Max(0f, nativeRectWidth - fallbackLane - fallbackGap)),
                fallbackLane, 0);
        }

        /// <summary>
        /// The name gets the rect minus the minimum owned lane, capped at its preferred width. For
        /// example, rect 200, lane 80 and preferred 150 give 120, and a lane wider than the rect
        /// leaves 0.
        /// </summary>
        internal static float ResolveNativeNameWidth(
            float nativeNameWidth,
            float nativePreferredWidth,
            float minimumOwnedLaneWidth)
        {
            float nativeRectWidth = PositiveFinite(nativeNameWidth);
            if (nativeRectWidth <= 0f)
                return 0f;
            float nativePreferred = PositiveFinite(nativePreferredWidth);
            float retainedNativeWidth = Math.Min(nativeRectWidth,
                PositiveFinite(minimumOwnedLaneWidth));
            return Math.Min(nativePreferred, Math.Max(0f, nativeRectWidth - retainedNativeWidth));
        }

        internal static int ResolveBadgeCapacity(
            float maximumLaneWidth,
            float horizontalPadding,
            float hostPreferredWidth,
            float segmentGap,
            IReadOnlyList<float> preferredWidthsByCapacity)
        {
            if (preferredWidthsByCapacity == null || preferredWidthsByCapacity.Count == 0)
                return 0;

            float maximumWidth = PositiveFinite(maximumLaneWidth);
            if (maximumWidth <= 0f)
                return 0;

            // Padding is capped at half the lane, and the host at the content width. The gap is
            // taken only when a host and some room remain. Example: lane 100, padding 5, host 30
            // and gap 4 leave 56, so widths 30 and 60 give capacity 1.
            float padding = Math.Min(PositiveFinite(horizontalPadding), maximumWidth * 0.5f);
            float laneContentWidth = Math.Max(0f, maximumWidth - padding * 2f);
            float host = Math.Min(PositiveFinite(hostPreferredWidth), laneContentWidth);
            float available = Math.Max(0f, laneContentWidth - host);
            if (host > 0f && available > 0f)
            {
                float gap = PositiveFinite(segmentGap);
                available = Math.Max(0f, available - Math.Min(gap, available));
            }

            for (int capacity = preferredWidthsByCapacity.Count - 1; capacity >= 0; capacity--)
            {
                float preferred = PositiveFinite(preferredWidthsByCapacity[capacity]);
                if (preferred > 0f && preferred <= available)
                    return capacity + 1;
            }
            return 0;
        }

        internal static PlayerBadgeLayout Resolve(
            float hostPreferredWidth,
            float badgePreferredWidth,
            float maximumLaneWidth,
            float horizontalPadding,
            float segmentGap,
            float nativeNameGap)
        {
            float hostPreferred = PositiveFinite(hostPreferredWidth);
            float badgePreferred = PositiveFinite(badgePreferredWidth);
            float maximumWidth = PositiveFinite(maximumLaneWidth);
            if (maximumWidth <= 0f || (hostPreferred <= 0f && badgePreferred <= 0f))
                return default;

            float padding = Math.Min(PositiveFinite(horizontalPadding), maximumWidth * 0.5f);
            float availableContentWidth = Math.Max(0f, maximumWidth - padding * 2f);
            float host = Math.Min(hostPreferred, availableContentWidth);
            float badgeAvailable = 0f;
            float gap = 0f;
            // With both a host and badges, the host is placed first and the badges take what is
            // left after the gap, and the gap is dropped if no badge width remains. With no host,
            // the badges take the whole content width.
            if (hostPreferred > 0f && badgePreferred > 0f)
            {
                float widthAfterHost = Math.Max(0f, availableContentWidth - host);
                gap = Math.Min(PositiveFinite(segmentGap), widthAfterHost);
                badgeAvailable = Math.Min(badgePreferred,
                    Math.Max(0f, widthAfterHost - gap));
                if (badgeAvailable <= 0f)
                    gap = 0f;
            }
            else if (badgePreferred > 0f)
            {
                badgeAvailable = Math.Min(badgePreferred, availableContentWidth);
            }

            float lane = Math.Min(maximumWidth,
                padding * 2f + host + gap + badgeAvailable);
            float hostStart = padding;
            // Badges are pushed toward the lane's right padding but never start before the host
            // and gap end. Example: maximum 100, padding 5, host 20, gap 4 and badges 30 give a
            // lane of 64 with the badges starting at 29.
            float badgeStart = Math.Max(hostStart + host + gap, lane - padding - badgeAvailable);
            float reservation = Math.Min(maximumWidth, lane + PositiveFinite(nativeNameGap));
            return new PlayerBadgeLayout(
                lane, reservation, hostStart, host, badgeStart, badgeAvailable);
        }

        /// <summary>
        /// Collapses negative, zero, NaN and infinite inputs to 0, so every width used above is
        /// finite and non-negative.
        /// </summary>
        private static float PositiveFinite(float value)
        {
            return float.IsNaN(value) || float.IsInfinity(value) || value <= 0f ? 0f : value;
        }
    }
}
