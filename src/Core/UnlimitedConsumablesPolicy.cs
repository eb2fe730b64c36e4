using System;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// Canteen items, chalk colours and fishing bait stop running out once owned. Clothing, rods
    /// and bobbers keep vanilla counts.
    /// </summary>
    internal static class UnlimitedConsumablesPolicy
    {
        private static readonly string[] ConsumableNameParts = { "Canteen", "Chalk", "Bait" };

        /// <summary>
        /// Matched by the game's ShopItemType enum name, e.g. any name containing "Chalk".
        /// </summary>
        internal static bool IsUnlimitedConsumable(string shopItemTypeName)
        {
            if (string.IsNullOrEmpty(shopItemTypeName))
            {
                return false;
            }

            foreach (string part in ConsumableNameParts)
            {
                if (shopItemTypeName.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A negative countBefore means the bait count could not be read before the cast.
        /// </summary>
        internal static bool ShouldRestoreBait(bool featureEnabled, int countBefore, int countAfter)
        {
            return featureEnabled && countBefore >= 0 && countAfter < countBefore;
        }
    }
}
