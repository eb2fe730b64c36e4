/*
 * Records in Unity PlayerPrefs which easter eggs the player has found, as one flag per id plus a
 * running total. It also builds the message shown when an egg is discovered.
 */
using UnityEngine;

namespace GalsaVia.QoLTweaks.Core;

internal static class EasterEggTracker
{
    private const string TotalKey = "GalsaViaQoL.EasterEggs.Total";
    private const string Prefix = "GalsaViaQoL.EasterEggs.";

    public static int Count => PlayerPrefs.GetInt(TotalKey, 0);

    public static bool HasDiscovered(string id) => PlayerPrefs.GetInt(Prefix + id, 0) != 0;

    public static string Discover(string id, string label)
    {
        var key = Prefix + id;
        // Only a first discovery sets the flag, raises the total and saves. Count is read after
        // that update, so a first find when the total was 2 reports 3, and a repeat find reports
        // the total unchanged.
        var first = PlayerPrefs.GetInt(key, 0) == 0;
        if (first)
        {
            PlayerPrefs.SetInt(key, 1);
            PlayerPrefs.SetInt(TotalKey, Count + 1);
            PlayerPrefs.Save();
        }

        var prefix = first ? "New GalsaVia easter egg found" : "GalsaVia easter egg already found";
        return $"{prefix}: {label}. Eggs found: {Count}.";
    }
}
