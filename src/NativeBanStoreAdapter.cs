/*
 * Adds ban entries as matching pairs to the game's Steam-ID list and nickname list, where index i
 * in one belongs to index i in the other, then saves once. If any step throws, both lists are
 * trimmed back to their starting length and a repair save is tried, and the error text reports the
 * exception type, how many pairs were added and whether the rollback reached disk or stayed in
 * memory only.
 */
namespace GalsaVia.QoLTweaks;

using System;
using GalsaVia.QoLTweaks.Core;

/// <summary>
/// Appends validated ban additions to the native paired ban lists and rolls them back when saving fails.
/// </summary>
internal static class NativeBanStoreAdapter
{
    internal static bool TryApplyAdditions(CommunityBanAddition[] additions, out int existingCount, out string error)
    {
        existingCount = 0;
        error = string.Empty;
        var dataManager = MonoSingleton<DataManager>.I;
        var bans = dataManager?.BanData;
        // Both lists must exist and already be the same length before anything is changed.
        if (bans?.BanServerPlayers == null || bans.BanServerPlayerNicks == null)
        {
            error = "native paired storage is unavailable";
            return false;
        }
        if (bans.BanServerPlayers.Count != bans.BanServerPlayerNicks.Count)
        {
            error = "native paired storage is inconsistent";
            return false;
        }
        // The starting length is the rollback point and is also handed back to the caller on
        // success.
        existingCount = bans.BanServerPlayers.Count;
        var added = 0;
        try
        {
            foreach (var entry in additions ?? Array.Empty<CommunityBanAddition>())
            {
                // A null entry aborts through the catch, undoing the pairs already added.
                if (entry == null)
                {
                    throw new InvalidOperationException("validated addition was unavailable");
                }
                bans.BanServerPlayers.Add(entry.SteamId);
                bans.BanServerPlayerNicks.Add(entry.Nickname);
                added++;
            }
            // Saves only if something was added; an empty or null array returns true without a
            // write.
            if (added > 0)
            {
                dataManager.SaveBanData();
            }
            return true;
        }
        catch (Exception addException)
        {
            // Put memory and the saved file back into the exact pre-import pairing.
            string recovery;
            try
            {
                Rollback(bans, existingCount);
                dataManager.SaveBanData();
                recovery = "persisted";
            }
            catch (Exception repairException)
            {
                // If the repair save throws, memory is trimmed again so the lists still match the
                // pre-import state even though the file may not.
                Rollback(bans, existingCount);
                recovery = "memory-only-unresolved-" + repairException.GetType().Name;
            }
            error = addException.GetType().Name + "; rolledBack=" + added + "; rollback=" + recovery;
            return false;
        }
    }

    /// <summary>
    /// Trims from the end so the original prefix stays intact, and trims each list separately so a
    /// half-added pair is also undone; with 5 existing entries, 9 Steam IDs and 8 nicknames both go
    /// back to 5.
    /// </summary>
    private static void Rollback(BanData bans, int existingCount)
    {
        while (bans.BanServerPlayers.Count > existingCount)
        {
            bans.BanServerPlayers.RemoveAt(bans.BanServerPlayers.Count - 1);
        }
        while (bans.BanServerPlayerNicks.Count > existingCount)
        {
            bans.BanServerPlayerNicks.RemoveAt(bans.BanServerPlayerNicks.Count - 1);
        }
    }
}
