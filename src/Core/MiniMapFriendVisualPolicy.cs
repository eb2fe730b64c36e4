/*
 * Moves a minimap marker to the last sibling position only for a friend in a non-empty sibling
 * list that is not already last.
 */
namespace GalsaVia.QoLTweaks.Core
{
    internal static class MiniMapFriendVisualPolicy
    {
        public static bool ShouldMoveToLastSibling(
            bool isFriend,
            int currentSiblingIndex,
            int siblingCount)
        {
            return isFriend
                && siblingCount > 0
                && currentSiblingIndex != siblingCount - 1;
        }
    }
}
