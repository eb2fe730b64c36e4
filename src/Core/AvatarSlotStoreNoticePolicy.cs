/*
 * Shows the read-only notice once, and only when a loaded store cannot be written.
 */
namespace GalsaVia.QoLTweaks.Core
{
    internal static class AvatarSlotStoreNoticePolicy
    {
        internal static bool ShouldShowReadOnlyNotice(bool storeLoaded, bool storeWritable, bool alreadyShown)
        {
            return storeLoaded && !storeWritable && !alreadyShown;
        }
    }
}
