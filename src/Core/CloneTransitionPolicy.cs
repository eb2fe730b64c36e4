/*
 * Decides whether a culprit's latest change made them copy a victim, returning flags for an avatar
 * outfit match and an exact styled name match. Each flag requires four things: the culprit's value
 * changed (or the culprit is newly observed), the victim's value stayed the same, the two current
 * values are ordinally equal, and the caller marked that attribute useful.
 */
using System;

namespace GalsaVia.QoLTweaks.Core
{
    internal static class CloneTransitionPolicy
    {
        public static CloneMatchKind Evaluate(bool culpritPreviouslyObserved,
            string previousCulpritAvatar, string currentCulpritAvatar,
            string previousCulpritName, string currentCulpritName,
            string previousVictimAvatar, string currentVictimAvatar,
            string previousVictimName, string currentVictimName,
            bool avatarFingerprintUseful, bool exactNameUseful)
        {
            bool culpritAvatarChanged = !culpritPreviouslyObserved
                || !string.Equals(previousCulpritAvatar, currentCulpritAvatar, StringComparison.Ordinal);
            bool culpritNameChanged = !culpritPreviouslyObserved
                || !string.Equals(previousCulpritName, currentCulpritName, StringComparison.Ordinal);
            bool victimAvatarStable = string.Equals(previousVictimAvatar, currentVictimAvatar,
                StringComparison.Ordinal);
            bool victimNameStable = string.Equals(previousVictimName, currentVictimName,
                StringComparison.Ordinal);
            // Both flags can be set together. For example, a newly observed culprit whose avatar
            // and name equal a stable victim's gives AvatarOutfit | ExactStyledName.
            CloneMatchKind kind = CloneMatchKind.None;
            if (culpritAvatarChanged && avatarFingerprintUseful && victimAvatarStable
                && string.Equals(currentCulpritAvatar, currentVictimAvatar, StringComparison.Ordinal))
                kind |= CloneMatchKind.AvatarOutfit;
            if (culpritNameChanged && exactNameUseful && victimNameStable
                && string.Equals(currentCulpritName, currentVictimName, StringComparison.Ordinal))
                kind |= CloneMatchKind.ExactStyledName;
            return kind;
        }
    }
}
