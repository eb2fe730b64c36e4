using GalsaVia.QoLTweaks.Core;
using HarmonyLib;

namespace GalsaVia.QoLTweaks.Patches
{
    /// <summary>
    /// Prevents only the consumables named by the policy from decrementing the live player
    /// inventory.
    ///
    /// No synthetic InventoryChange is emitted for blocked consumptions. The count already
    /// held by InventoryManager remains the authoritative replicated value.
    /// </summary>
    [HarmonyPatch(typeof(InventoryManager), "DecreaseItemCount")]
    internal static class UnlimitedConsumablesPatch
    {
        /// <summary>
        /// Returning false skips DecreaseItemCount for listed items, so their count never drops.
        /// Items are matched by their enum name.
        /// </summary>
        private static bool Prefix(ShopItemType itemType)
        {
            if (!Plugin.ShouldApplyUnlimitedConsumables)
                return true;

            return !UnlimitedConsumablesPolicy.IsUnlimitedConsumable(itemType.ToString());
        }
    }
}
