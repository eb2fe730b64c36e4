/*
 * Adds Plugin.BuildTimestampPrefix in front of chat author names and notification texts, each
 * behind its own toggle. Null or empty values are left alone, so no line shows a bare timestamp.
 */
using HarmonyLib;

namespace GalsaVia.QoLTweaks.Patches
{
    [HarmonyPatch(typeof(TextChannelManager))]
    internal static class ChatTimestampPatch
    {
        /// <summary>
        /// Pinned to the five-parameter overload, so other AddMessageUI overloads are not prefixed.
        /// </summary>
        [HarmonyPatch(nameof(TextChannelManager.AddMessageUI), new[]
        {
            typeof(string), typeof(string), typeof(bool), typeof(int), typeof(bool)
        })]
        [HarmonyPrefix]
        private static void AddMessageUiPrefix(ref string userName)
        {
            if (!Plugin.ShouldApplyChatTimestamps || string.IsNullOrEmpty(userName))
            {
                return;
            }

            userName = Plugin.BuildTimestampPrefix() + userName;
        }

        [HarmonyPatch(nameof(TextChannelManager.AddNotification))]
        [HarmonyPrefix]
        private static void AddNotificationPrefix(ref string text)
        {
            if (!Plugin.ShouldApplyNotificationTimestamps || string.IsNullOrEmpty(text))
            {
                return;
            }

            text = Plugin.BuildTimestampPrefix() + text;
        }
    }
}
