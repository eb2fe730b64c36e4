/*
 * Three Harmony postfixes that only call ChatReadabilityPatch.RequestRefreshSoon: after
 * UIManager.Awake, after UIManager.SetMessageFontOutline and after
 * TextChannelManager.ResetTextMaterials. None of them applies styling itself; each just raises the
 * version number the readability code exposes.
 */
using System;
using HarmonyLib;

namespace GalsaVia.QoLTweaks.Patches
{
    [HarmonyPatch(typeof(UIManager), "Awake")]
    internal static class ChatReadabilityUiAwakePatch
    {
        [HarmonyPostfix]
        private static void Awake_Postfix()
        {
            ChatReadabilityPatch.RequestRefreshSoon();
        }
    }

    [HarmonyPatch(typeof(UIManager))]
    internal static class ChatReadabilityFontOutlinePatch
    {
        /// <summary>
        /// Returns false when SetMessageFontOutline(bool) does not exist, which makes Harmony skip
        /// this patch class instead of failing to patch.
        /// </summary>
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(UIManager), "SetMessageFontOutline", new Type[] { typeof(bool) }) != null;
        }

        [HarmonyPostfix]
        [HarmonyPatch("SetMessageFontOutline", new[] { typeof(bool) })]
        private static void SetMessageFontOutline_Postfix(bool value)
        {
            ChatReadabilityPatch.RequestRefreshSoon();
        }
    }

    [HarmonyPatch(typeof(TextChannelManager), "ResetTextMaterials")]
    internal static class ChatReadabilityTextMaterialResetPatch
    {
        [HarmonyPostfix]
        private static void ResetTextMaterials_Postfix()
        {
            ChatReadabilityPatch.RequestRefreshSoon();
        }
    }
}
