using System;

namespace GalsaVia.QoLTweaks.Core
{
    internal static class PlayerRenderSaverPolicy
    {
        /// <summary>
        /// The feature caused visual glitches and is retired for now: no controller starts and
        /// nothing is hidden. A static field rather than a const, so the kept code stays reachable.
        /// </summary>
        internal static readonly bool Retired = true;

        /// <summary>
        /// A hidden player must come this much inside the radius before showing again, so a
        /// player walking along the edge does not flicker.
        /// </summary>
        internal const float HysteresisMeters = 2f;

        internal static int ClampRadiusMeters(int meters)
        {
            return Math.Max(10, Math.Min(250, meters));
        }

        internal static int ClampMaxVisiblePlayers(int count)
        {
            return Math.Max(1, Math.Min(128, count));
        }

        /// <summary>
        /// Players inside the radius and the closest maxVisiblePlayers (orderIndex is the
        /// nearest-first rank) always stay visible; the others are hidden.
        /// </summary>
        internal static bool ShouldHideRemotePlayer(
            float distanceMeters,
            int orderIndex,
            int radiusMeters,
            int maxVisiblePlayers,
            bool currentlyHidden)
        {
            if (orderIndex < maxVisiblePlayers)
            {
                return false;
            }

            float showWithin = currentlyHidden ? radiusMeters - HysteresisMeters : radiusMeters;
            return distanceMeters > showWithin;
        }
    }
}
