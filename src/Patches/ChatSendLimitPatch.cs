/*
 * A transpiler on TextChannelManager.OnEnterPressed replaces the first ldc.i4 250 with a call to
 * GetMaxChatSendCharacters. The send cap is then read from Plugin.LockedMaxChatCharacters each
 * time the method runs. If no such constant is found, the method is left unchanged and a warning
 * is logged.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;

namespace GalsaVia.QoLTweaks.Patches
{
    [HarmonyPatch(typeof(TextChannelManager))]
    internal static class ChatSendLimitPatch
    {
        [HarmonyPatch(nameof(TextChannelManager.OnEnterPressed))]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> OnEnterPressedTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var replacedVanillaSendLimit = false;
            foreach (var instruction in instructions)
            {
                // Only the first match is replaced, and any later 250 passes through. The static
                // call pushes one int exactly as the constant did, so the stack layout is
                // unchanged.
                if (!replacedVanillaSendLimit && IsVanillaSendLimit(instruction))
                {
                    replacedVanillaSendLimit = true;
                    yield return new CodeInstruction(
                        OpCodes.Call,
                        AccessTools.Method(typeof(ChatSendLimitPatch), nameof(GetMaxChatSendCharacters)));
                }
                else
                {
                    yield return instruction;
                }
            }

            if (!replacedVanillaSendLimit)
            {
                Plugin.Log?.LogWarning("ChatLimitRemover could not find the vanilla 250-character send cap in TextChannelManager.OnEnterPressed.");
            }
        }

        private static int GetMaxChatSendCharacters() => Plugin.LockedMaxChatCharacters;

        private static bool IsVanillaSendLimit(CodeInstruction instruction)
        {
            // Only the long ldc.i4 form is matched. The short ldc.i4.s form holds -128 to 127 and
            // cannot encode 250.
            return instruction.opcode == OpCodes.Ldc_I4 && instruction.operand is int value && value == 250;
        }
    }
}
