/*
 * Intercepts TextChannelManager.SendMessageAsync and passes only locally invoked messages to
 * Plugin.HandleOutgoingChatCommand. Its return value then decides whether the game's send goes
 * ahead. Calls that carry a manager or a non-default sender always pass through.
 */
using System;
using PurrNet;
using UnityEngine;

namespace GalsaVia.QoLTweaks.Patches
{
    [HarmonyLib.HarmonyPatch(typeof(TextChannelManager))]
    internal static class GalsaViaCommandPatch
    {
        [HarmonyLib.HarmonyPatch("SendMessageAsync", new Type[] { typeof(byte[]), typeof(byte[]), typeof(bool), typeof(Vector3), typeof(string), typeof(RPCInfo) })]
        [HarmonyLib.HarmonyPrefix]
        private static bool SendMessageAsyncPrefix(byte[] __0, RPCInfo __5)
        {
            if (!IsLocalCommandInvocation(__5))
            {
                return true;
            }

            return Plugin.HandleOutgoingChatCommand(__0);
        }

        private static bool IsLocalCommandInvocation(RPCInfo info)
        {
            // A locally invoked command has a null manager and an empty sender.
            if (info.manager == null)
            {
                return info.sender.Equals(default(PlayerID));
            }
            return false;
        }
    }
}
