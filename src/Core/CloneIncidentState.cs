using System;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>Only Open incidents count; every other state is closed history.</summary>
    internal enum CloneIncidentState
    {
        Open,
        Resolved,
        DismissedLocal,
        NoLongerMatching,
        StaleAbsent
    }

    /// <summary>What a clone copied; CloneTransitionPolicy may report both.</summary>
    [Flags]
    internal enum CloneMatchKind
    {
        None = 0,
        AvatarOutfit = 1,
        ExactStyledName = 2
    }
}
