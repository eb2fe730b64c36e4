/*
 * Harmony hooks on DataManager.SaveBanData. After a save completes, SessionAuditController records
 * the persisted native ban. If the save threw, the finalizer cancels the pending persisted
 * moderation audit and returns the exception unchanged, so the failure still propagates.
 */
using HarmonyLib;

namespace GalsaVia.QoLTweaks.Patches
{
    [HarmonyPatch(typeof(DataManager), nameof(DataManager.SaveBanData))]
    internal static class NativeBanAuditPatch
    {
        [HarmonyPostfix]
        private static void SaveBanData_Postfix()
        {
            SessionAuditController.CapturePersistedNativeBanSave();
        }

        [HarmonyFinalizer]
        private static System.Exception SaveBanData_Finalizer(
            System.Exception __exception)
        {
            if (__exception != null)
            {
                SessionAuditController.CancelPersistedModerationAudit();
            }

            return __exception;
        }
    }
}
