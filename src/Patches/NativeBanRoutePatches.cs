/*
 * Ban buttons on three native surfaces (ID card, player row and report panel) are routed through a
 * host check. Each Harmony prefix reads the target Steam ID from a private field by reflection and
 * calls NativeBanRouter.TryRouteHostBan. When that call reports handled, the original method is
 * skipped, and after a successful ban the surface's own closing UI runs inside Quietly. The router
 * asks NativeBanRoutePolicy for a route, refuses or requires an owned host lobby, and wraps the
 * host action in HostJournalController begin/end calls. A separate prefix guards a
 * NetworkReflection observer RPC, skipping it when its reflected values are not a collection.
 */
using System;
using System.Reflection;
using GalsaVia.QoLTweaks.Core;
using HarmonyLib;
using PurrNet;
using UnityEngine;
using Steamworks;

namespace GalsaVia.QoLTweaks.Patches
{
    internal static class NativeBanRouter
    {
        // A ban click on any native surface either keeps the vanilla route or
        // goes through the host check. handled false means the vanilla route
        // runs unchanged; the return value tells whether the ban went through.
        internal static bool TryRouteHostBan(
            string surface,
            string steamId,
            out bool handled)
        {
            // Returning false with handled still false tells the caller to run the original
            // method.
            handled = false;
            NativeBanRoute route = NativeBanRoutePolicy.Decide(
                IsVanillaHostGate(),
                steamId);
            if (route == NativeBanRoute.Vanilla)
            {
                return false;
            }

            handled = true;
            if (route == NativeBanRoute.Refuse)
            {
                // The surface name is lowercased in the middle of the message; for example "Player
                // row" becomes "player row".
                Notify(
                    surface,
                    "No Steam ID is attached to this " + surface.ToLowerInvariant() +
                    ", so nothing was banned.",
                    true);
                return false;
            }

            try
            {
                // If the lobby check fails, handled is already true, so neither the original ban
                // nor this route bans anyone.
                if (!SteamIdModerationController.TryGetOwnedHostLobby(
                        out CSteamID _,
                        out string lobbyId))
                {
                    Notify(surface, "Only the active lobby host can ban from here.", true);
                    return false;
                }

                // EndSurface sits in a finally block, so the surface is closed even when
                // TryExecuteHostAction throws. That exception then reaches the outer catch.
                HostJournalController.BeginSurface(surface);
                bool success;
                string detail;
                try
                {
                    success = SteamIdModerationController.TryExecuteHostAction(
                        "ban",
                        steamId,
                        "none",
                        lobbyId,
                        out detail);
                }
                finally
                {
                    HostJournalController.EndSurface();
                }

                Plugin.Log?.LogInfo(
                    "[GalsaVia] " + surface + " ban for Steam " + steamId +
                    " went through the host check: " + detail);
                // The detail from the host action is both logged and shown. The toast is a warning
                // exactly when the ban did not succeed.
                Notify(surface, detail, !success);
                return success;
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogWarning(
                    "[GalsaVia] " + surface + " ban for Steam " + steamId +
                    " failed before any ban was made: " +
                    exception.GetType().Name + ": " + exception.Message);
                Notify(
                    surface,
                    "The ban could not be checked (" +
                    exception.GetType().Name + "). Nothing was banned.",
                    true);
                return false;
            }
        }

        private static bool IsVanillaHostGate()
        {
            try
            {
                // The text channel manager's isHost comes first. NetworkManager.main is the
                // fallback, and false is returned when neither exists.
                var chat = NetworkSingleton<TextChannelManager>.I;
                if (chat != null)
                {
                    return chat.isHost;
                }

                return NetworkManager.main != null && NetworkManager.main.isHost;
            }
            catch (Exception)
            {
                // A host whose check fails keeps the vanilla route.
                return true;
            }
        }

        private static void Notify(string surface, string detail, bool warning)
        {
            Plugin.AddLocalNotificationWithToast(
                Plugin.FormatGalsaViaAction(surface + " ban", detail, warning));
        }

        // The surface's own follow-up UI must never take the accepted
        // result back out.
        internal static void Quietly(Action action)
        {
            try
            {
                // Exceptions are logged and not rethrown, so the calling prefix still returns
                // false after a ban was accepted.
                action();
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogWarning(
                    "[GalsaVia] ban UI follow-up skipped: " +
                    exception.GetType().Name + ": " + exception.Message);
            }
        }
    }

    [HarmonyPatch(typeof(TemporaryPhoto), nameof(TemporaryPhoto.ButtonBan))]
    internal static class NativeIdCardBanRoutePatch
    {
        /// <summary>
        /// If AccessTools cannot find the field, the null-conditional read gives a null Steam ID,
        /// and NativeBanRoutePolicy decides on that.
        /// </summary>
        private static readonly FieldInfo PlayerSteamIdField = AccessTools.Field(
            typeof(TemporaryPhoto),
            "_playerSteamId");
        private static readonly FieldInfo BanButtonField = AccessTools.Field(
            typeof(TemporaryPhoto),
            "_banButton");

        [HarmonyPrefix]
        private static bool Prefix(TemporaryPhoto __instance)
        {
            // A missing or non-string value becomes null.
            string steamId = PlayerSteamIdField?.GetValue(__instance) as string;
            bool banned = NativeBanRouter.TryRouteHostBan("ID card", steamId, out bool handled);
            if (!handled)
            {
                return true;
            }

            if (banned)
            {
                NativeBanRouter.Quietly(delegate
                {
                    // After a ban, the popup is closed, the card is hidden and its ban button is
                    // disabled.
                    __instance.CloseButtonInfoPopup();
                    __instance.gameObject.SetActive(false);
                    if (BanButtonField?.GetValue(__instance) is UnityEngine.UI.Button banButton)
                    {
                        banButton.interactable = false;
                    }
                });
            }

            // Once handled, the original ButtonBan is skipped, whether the ban succeeded or was
            // refused.
            return false;
        }
    }

    [HarmonyPatch(typeof(PlayerItemController), nameof(PlayerItemController.ButtonBan))]
    internal static class NativePlayerRowBanRoutePatch
    {
        private static readonly FieldInfo PlayerSteamIdField = AccessTools.Field(
            typeof(PlayerItemController),
            "_playerSteamId");

        [HarmonyPrefix]
        private static bool Prefix(PlayerItemController __instance)
        {
            string steamId = PlayerSteamIdField?.GetValue(__instance) as string;
            bool banned = NativeBanRouter.TryRouteHostBan("Player row", steamId, out bool handled);
            if (!handled)
            {
                return true;
            }

            if (banned)
            {
                NativeBanRouter.Quietly(delegate
                {
                    // The popup belongs to the player panel singleton, not to the row, so it is
                    // closed there if that singleton exists.
                    NetworkSingleton<PlayerPanelController>.I?.CloseButtonInfoPopup();
                    __instance.gameObject.SetActive(false);
                });
            }

            return false;
        }
    }

    [HarmonyPatch(typeof(PlayerPanelController), nameof(PlayerPanelController.ButtonBan))]
    internal static class NativeReportBanRoutePatch
    {
        private static readonly FieldInfo CurrentReportDataField = AccessTools.Field(
            typeof(PlayerPanelController),
            "_currentReportData");
        private static readonly FieldInfo BanPanelField = AccessTools.Field(
            typeof(PlayerPanelController),
            "_banPanel");

        [HarmonyPrefix]
        private static bool Prefix(PlayerPanelController __instance)
        {
            object reportData = CurrentReportDataField?.GetValue(__instance);
            // Report data that is null or not ReportData gives a null Steam ID, which is passed to
            // the policy like any other.
            string steamId = reportData is ReportData report
                ? report.SteamId
                : null;
            bool banned = NativeBanRouter.TryRouteHostBan("Report", steamId, out bool handled);
            if (!handled)
            {
                return true;
            }

            if (banned)
            {
                NativeBanRouter.Quietly(delegate
                {
                    if (BanPanelField?.GetValue(__instance) is UnityEngine.GameObject banPanel)
                    {
                        banPanel.SetActive(false);
                    }
                    // Runs after the ban panel is hidden, inside the same guarded follow-up.
                    __instance.CheckWaitingReport();
                });
            }

            return false;
        }
    }

    [HarmonyPatch(typeof(NetworkReflection), "ObserversRpc_Original_1")]
    internal static class NetworkReflectionNullGuardPatch
    {
        /// <summary>
        /// Limits how many distinct type and object-name pairs are ever logged.
        /// </summary>
        private const int MaximumDistinctDiagnostics = 32;

        private static readonly FieldInfo ReflectedValuesField = AccessTools.Field(
            typeof(NetworkReflection),
            "_reflectedValues");

        /// <summary>
        /// Never cleared, so the set grows to at most MaximumDistinctDiagnostics keys for the
        /// process lifetime.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> ReportedSurfaces =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);

        [HarmonyPrefix]
        private static bool Prefix(NetworkReflection __instance)
        {
            if (__instance == null)
            {
                // A null instance skips the original method.
                return false;
            }

            // Any ICollection, even an empty one, lets the original run. A null value or any other
            // type is skipped.
            if (ReflectedValuesField?.GetValue(__instance) is System.Collections.ICollection)
            {
                return true;
            }

            string objectName = string.IsNullOrWhiteSpace(__instance.name)
                ? "<unnamed>"
                : __instance.name.Trim();
            // Two unnamed instances of the same type share the key "TypeFullName|<unnamed>", so
            // they are logged once.
            string surfaceKey = __instance.GetType().FullName + "|" + objectName;
            // A small distinct cap keeps logs useful without sampling every tick.
            if (ReportedSurfaces.Count < MaximumDistinctDiagnostics &&
                ReportedSurfaces.Add(surfaceKey))
            {
                Plugin.Log?.LogWarning(
                    "PurrNet NetworkReflection '" + objectName +
                    "' received an observer update without initialized " +
                    "reflected values; skipped the impossible update instead " +
                    "of throwing every tick. Repeated instances of the same " +
                    "surface are suppressed.");
            }

            // The original is skipped whether or not a warning was written.
            return false;
        }
    }
}
