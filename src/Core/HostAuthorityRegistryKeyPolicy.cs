namespace GalsaVia.QoLTweaks.Core;

// Registry generation (the dictionary key) and freshness generation are derived from the
// same selected source, so one side cannot change without the other.
internal static class HostAuthorityRegistryKeyPolicy
{
    // Per-row host authority stays off; the companion generation is used.
    internal const bool LockedPerRowHostAuthority = false;

    // Returns 0 when the selected source is invalid or its generation is not positive;
    // otherwise that source's generation.
    internal static long RegistryGeneration(bool lockedPerRowHostAuthority,
        bool companionContextValid, long companionGeneration,
        bool authorityContextValid, long authorityGeneration)
    {
        // An invalid context or a non-positive generation both give 0, so 0 means no usable
        // registry key.
        if (lockedPerRowHostAuthority)
            return authorityContextValid && authorityGeneration > 0L ? authorityGeneration : 0L;
        return companionContextValid && companionGeneration > 0L ? companionGeneration : 0L;
    }

    /// <summary>
    /// Unlike RegistryGeneration, this returns the raw generation of the same source, with no
    /// validity or sign check.
    /// </summary>
    internal static long FreshnessGeneration(bool lockedPerRowHostAuthority,
        long companionGeneration, long authorityGeneration)
        => lockedPerRowHostAuthority ? authorityGeneration : companionGeneration;

    /// <summary>
    /// Names the source chosen by the same flag as the two generation methods.
    /// </summary>
    internal static string KeyName(bool lockedPerRowHostAuthority)
        => lockedPerRowHostAuthority ? "authority" : "companion";
}
