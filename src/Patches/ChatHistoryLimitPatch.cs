/*
 * Postfixes both GameSettings message-limit getters so each returned value goes through
 * ChatHistoryLimitPolicy.ApplyConfiguredRows together with the configured row count. Priority.Last
 * runs these after other postfixes, so they receive any earlier changes as __result.
 */
using HarmonyLib;

namespace GalsaVia.QoLTweaks.Patches
{
    [HarmonyPatch(typeof(GameSettings))]
    internal static class ChatHistoryLimitPatch
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(nameof(GameSettings.GlobalMessageLimitCount), MethodType.Getter)]
        private static void GlobalMessageLimitCount_Postfix(ref int __result)
        {
            __result = GalsaVia.QoLTweaks.Core.ChatHistoryLimitPolicy.ApplyConfiguredRows(__result, Plugin.LockedChatHistoryRows);
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(nameof(GameSettings.LocalMessageLimitCount), MethodType.Getter)]
        private static void LocalMessageLimitCount_Postfix(ref int __result)
        {
            // Local and global limits use the same configured row count.
            __result = GalsaVia.QoLTweaks.Core.ChatHistoryLimitPolicy.ApplyConfiguredRows(__result, Plugin.LockedChatHistoryRows);
        }
    }
}
