using System;
using System.Collections.Generic;

namespace GalsaVia.QoLTweaks.Core;

// Tunable assists for Fishing Mode; they start switched off.

// One candidate cast target, as offsets from the rod anchor on the horizontal plane.
internal readonly struct CastOffset
{
    internal CastOffset(float x, float z) { X = x; Z = z; }
    internal float X { get; }
    internal float Z { get; }

    // Lets callers write: foreach (var (x, z) in ...)
    internal void Deconstruct(out float x, out float z)
    {
        x = X;
        z = Z;
    }
}

internal static class FishingAidPolicy
{
    internal const bool DefaultEnabled = false;

    // Bite Assist: seconds between the game flipping BiteAlert on and the reel actually firing.
    internal const float DefaultReactionSeconds = 0.7f;
    internal const float MinReactionSeconds = 0.1f;
    internal const float MaxReactionSeconds = 1.5f;

    // Assisted Reel: click speed for the final round.
    internal const float DefaultClicksPerSecond = 7f;
    internal const float MinClicksPerSecond = 3f;
    internal const float MaxClicksPerSecond = 15f;

    // Release Assist: seconds the caught fish is shown before it is released.
    internal const float DefaultReleaseSeconds = 3.5f;
    internal const float MinReleaseSeconds = 0.2f;
    internal const float MaxReleaseSeconds = 5f;

    // Idle seconds before a new cast starts.
    internal const float RecastDelaySeconds = 1f;

    // Most candidate spots offered for one cast.
    internal const int MaxWaterChecks = 20;

    // Candidate rings as fractions of the farthest range. Radii are fractions, not metres,
    // so the same code works at any scene scale.
    private const float ShortRange = 0.35f;
    private const float MediumRange = 0.6f;
    private const float LongRange = 1f;

    // A recorded cast is forgotten once the player is farther than this from its spot.
    internal const float MaxMetersFromCastSpot = 2f;

    // Minimum time between two in-zone reel clicks.
    internal const float ReelClickDebounceSeconds = 0.12f;

    // The zone runs from its start over zoneDegree, so it can wrap past 360.
    internal static bool IsFishInZone(float fishDegrees, float zoneStartDegrees, float zoneDegree)
    {
        // Example: start 350 and zone 20 end at 370, which wraps, so both 355 and 5 (5 <= 10)
        // count as inside.
        var zoneEnd = zoneStartDegrees + zoneDegree;
        return zoneEnd < 360f
            ? fishDegrees >= zoneStartDegrees && fishDegrees <= zoneEnd
            : fishDegrees >= zoneStartDegrees || fishDegrees <= zoneEnd - 360f;
    }

    // A target from a cast the player already walked away from is worth dropping.
    internal static bool ShouldForgetCast(bool hasRecordedCast, float metersFromCastSpot)
        => hasRecordedCast && metersFromCastSpot > MaxMetersFromCastSpot;

    /// <summary>
    /// While lastAttemptFoundNoWater is true, no cast starts, even when every other condition
    /// holds.
    /// </summary>
    internal static bool ShouldStartCast(
        bool enabled,
        bool rodOut,
        bool stateIsNone,
        bool fishShowing,
        bool isIdle,
        bool hasBait,
        float secondsIdle,
        bool lastAttemptFoundNoWater)
        => enabled && rodOut && stateIsNone && !fishShowing
           && isIdle && hasBait
           && !lastAttemptFoundNoWater
           && secondsIdle >= RecastDelaySeconds;

    // Candidate cast spots around the forward direction: the medium ring first, then the
    // short and long rings, without duplicates and capped at MaxWaterChecks.
    internal static IReadOnlyList<CastOffset> CandidateCastOffsets(float forwardX, float forwardZ, float maxRange, float minRange)
    {
        var fx = forwardX;
        var fz = forwardZ;
        var magnitude = (float)Math.Sqrt(fx * fx + fz * fz);
        // A near-zero forward vector cannot be normalised, so it falls back to straight ahead
        // along +Z.
        if (magnitude > 0.0001f)
        {
            fx /= magnitude;
            fz /= magnitude;
        }
        else
        {
            fx = 0f;
            fz = 1f;
        }

        // If maxRange is below minRange, minRange becomes the outer ring. Every ring is at least
        // minRange. Example: max 10 and min 5 give rings of 6, 5 (3.5 raised) and 10.
        var max = Math.Max(minRange, maxRange);
        var offsets = new List<CastOffset>();
        var seen = new HashSet<long>();
        void Add(float degrees, float rangeFraction)
        {
            // The three rings hold 12 + 4 + 4 = 20 angles, exactly the cap, so the cap only
            // matters if a ring grows.
            if (offsets.Count >= MaxWaterChecks)
                return;
            var range = Math.Max(minRange, max * rangeFraction);
            var radians = degrees * Math.PI / 180;
            // Rotates the unit forward vector by the given angle in the x-z plane.
            var x = (float)(fx * Math.Cos(radians) - fz * Math.Sin(radians));
            var z = (float)(fx * Math.Sin(radians) + fz * Math.Cos(radians));
            var candidate = new CastOffset(x * range, z * range);
            // The key rounds to centimetres, so spots that land on the same point are kept once.
            // When both ranges are 0, every candidate is (0, 0) and only one remains.
            var key = ((long)Math.Round(candidate.X * 100) << 32) ^ (long)Math.Round(candidate.Z * 100);
            if (seen.Add(key))
                offsets.Add(candidate);
        }

        foreach (var degrees in MediumRingDegrees)
            Add(degrees, MediumRange);
        foreach (var degrees in ShortRingDegrees)
            Add(degrees, ShortRange);
        foreach (var degrees in LongRingDegrees)
            Add(degrees, LongRange);
        return offsets;
    }

    /// <summary>
    /// Angles alternate sides, moving outward from straight ahead, so spots nearer the facing
    /// direction are tried first.
    /// </summary>
    private static readonly float[] MediumRingDegrees = { 0f, 30f, -30f, 60f, -60f, 90f, -90f, 120f, -120f, 150f, -150f, 180f };
    private static readonly float[] ShortRingDegrees = { 15f, -15f, 105f, -105f };
    private static readonly float[] LongRingDegrees = { 45f, -45f, 135f, -135f };

    /// <summary>
    /// The reaction delay is clamped, so an out-of-range setting still waits 0.1 to 1.5 seconds.
    /// </summary>
    internal static bool ShouldAnswerBite(bool enabled, bool stateIsFishing, bool biteAlert, float secondsSinceBite, float reactionSeconds)
        => enabled && stateIsFishing && biteAlert && secondsSinceBite >= ClampReactionSeconds(reactionSeconds);

    // Fire only inside the sweet zone, once per round, never on the final click of the meter.
    internal static bool ShouldClickReelRound(bool enabled, int counter, bool fishInZone, float secondsSinceLastClick)
        => enabled
           && counter > 1
           && fishInZone
           && secondsSinceLastClick >= ReelClickDebounceSeconds;

    // On the final round, click at the chosen speed.
    internal static bool ShouldClickLastRound(bool enabled, int counter, float secondsSinceLastClick, float clicksPerSecond)
        => enabled
           && counter == 1
           && secondsSinceLastClick >= 1f / ClampClicksPerSecond(clicksPerSecond);

    /// <summary>
    /// NaN maps to the default because Math.Min and Math.Max would pass NaN straight through.
    /// Infinities clamp to the bounds.
    /// </summary>
    internal static float ClampReactionSeconds(float seconds)
        => float.IsNaN(seconds) ? DefaultReactionSeconds : Math.Max(MinReactionSeconds, Math.Min(MaxReactionSeconds, seconds));

    /// <summary>
    /// The last-round interval stays between 1/15 ≈ 0.067 s and 1/3 ≈ 0.333 s. The default 7 gives
    /// about 0.143 s.
    /// </summary>
    internal static float ClampClicksPerSecond(float clicksPerSecond)
        => float.IsNaN(clicksPerSecond) ? DefaultClicksPerSecond : Math.Max(MinClicksPerSecond, Math.Min(MaxClicksPerSecond, clicksPerSecond));

    internal static float ClampReleaseSeconds(float seconds)
        => float.IsNaN(seconds) ? DefaultReleaseSeconds : Math.Max(MinReleaseSeconds, Math.Min(MaxReleaseSeconds, seconds));

    /// <summary>
    /// True only when the previous state had the rod out and the current one does not.
    /// </summary>
    internal static bool IsRodPutAway(bool rodWasOut, bool rodOut) => rodWasOut && !rodOut;

    /// <summary>
    /// alreadyReleased keeps a fish from being released twice while it is still showing.
    /// </summary>
    internal static bool ShouldAutoRelease(bool enabled, bool fishShowing, bool alreadyReleased, float secondsShowing, float releaseSeconds)
        => enabled && fishShowing && !alreadyReleased && secondsShowing >= ClampReleaseSeconds(releaseSeconds);
}
