namespace GalsaVia.QoLTweaks.Core
{
    internal static class AvatarSlotWriteGuardPolicy
    {
        /// <summary>
        /// Decides whether a native SaveToPlayerPrefs call must be diverted: the active slot lies in
        /// the mod's extra range beyond the native slots, and the mod is not itself writing.
        /// </summary>
        internal static bool ShouldRedirectNativeWrite(int activeSlot, int nativeSlotCount,
            int totalSlotCount, bool ownWriteInProgress)
        {
            // For example, with 3 native and 8 total slots, slots 3 to 7 are diverted while 0 to 2
            // and 8 or more are not. The mod's own writes are never diverted.
            return ownWriteInProgress == false && activeSlot >= nativeSlotCount && activeSlot < totalSlotCount;
        }

        internal static NativeWriteAction Decide(int activeSlot, int nativeSlotCount, int totalSlotCount, bool ownWriteInProgress, bool insideNativeWriterScope)
        {
            if (!ShouldRedirectNativeWrite(activeSlot, nativeSlotCount, totalSlotCount, ownWriteInProgress))
            {
                return NativeWriteAction.Allow;
            }

            // A diverted write outside the native writer scope is blocked outright rather than
            // redirected.
            return insideNativeWriterScope ? NativeWriteAction.Redirect : NativeWriteAction.Block;
        }
    }
}
