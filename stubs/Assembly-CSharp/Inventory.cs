// Stand-in for the game's inventory and task classes (InventoryManager, ShopItemType, TaskManager, PetManager).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum ShopItemType
{
    CanteenWater,
    Hat
}

public class InventoryManager : MonoSingleton<InventoryManager>
{
    public Dictionary<ShopItemType, int> ItemCounts = new Dictionary<ShopItemType, int>();

    public void IncreaseItemCount(ShopItemType itemType, int count)
    {
        ItemCounts.TryGetValue(itemType, out int held);
        ItemCounts[itemType] = held + count;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DecreaseItemCount(ShopItemType itemType, int count)
    {
        ItemCounts.TryGetValue(itemType, out int held);
        ItemCounts[itemType] = held > count ? held - count : 0;
    }

    /// <summary>Uses one held item (drinks canteen water): it spends one from the count.</summary>
    public void UseItem(ShopItemType itemType)
    {
        ItemCounts.TryGetValue(itemType, out int held);
        if (held > 0) DecreaseItemCount(itemType, 1);
        ItemCounts.TryGetValue(itemType, out int left);
        Debug.Log(held > 0 ? "Used " + itemType + ": " + left + " left." : "No " + itemType + " to use.");
    }
}

/// <summary>Decides when the player may start a focus session or keep fishing.</summary>
public class TaskManager : MonoSingleton<TaskManager>
{
    private static bool IsPlayerFree()
    {
        PlayerMovementController movement = NetworkSingleton<TextChannelManager>.I?.MainMovementController;
        return movement != null && movement.MovementState == MovementState.NORMAL;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsReadyForFreeFocus()
    {
        PlayerMovementController movement = NetworkSingleton<TextChannelManager>.I?.MainMovementController;
        return IsPlayerFree() && !movement.IsLake;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsReadyForAreaFocus()
    {
        return IsPlayerFree();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsReadyForContinueFishing()
    {
        FishingManager fishing = MonoSingleton<FishingManager>.I;
        return fishing != null && fishing.IsActive && fishing.FishingState == FishingState.None;
    }
}

public class PetManager : MonoSingleton<PetManager>
{
    public bool PetWearsClothing;

    /// <summary>A pet may wear clothing only while the avatar's outfit allows it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckClothingRequirements()
    {
        CustomizationData data = MonoSingleton<DataManager>.I?.CustomizationData;
        PetWearsClothing = data != null && !data.IsFullBody;
    }
}
