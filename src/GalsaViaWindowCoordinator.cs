/*
 * Two small static helpers. The first records visibility flags and passes window rectangles to
 * WindowFitPolicy, marking the window visible before fitting. The second describes the local
 * chalkboard moderation authority and counts roster players whose Steam lobby member data carries
 * a fresh compatible-client marker. It then feeds both into
 * ChalkboardCommandPolicy.BuildActionTruth.
 */
using System;
using Steamworks;
using UnityEngine;
using BepInEx.Configuration;
using Cinemachine;
using HarmonyLib;
using PurrNet;
using PurrNet.Steam;
using TMPro;
using BepInEx;
using GalsaVia.QoLTweaks.Core;

namespace GalsaVia.QoLTweaks
{
    /// <summary>
    /// Holds only visibility flags. Any window other than QolMenu is recorded as the style helper.
    /// </summary>
    internal static class GalsaViaWindowCoordinator
    {
        private static bool _qolMenuVisible;
        private static bool _styleHelperVisible;

        internal static void SetVisible(GalsaViaPublicWindow window, bool visible)
        {
            if (window == GalsaViaPublicWindow.QolMenu)
            {
                _qolMenuVisible = visible;
            }
            else
            {
                _styleHelperVisible = visible;
            }
        }

        /// <summary>
        /// Used when a window opens: it passes the window identity and hasOpened through to
        /// FitForOpen along with the rectangle and limits.
        /// </summary>
        internal static WindowFitResult ResolveForOpen(
            GalsaViaPublicWindow window,
            bool hasOpened,
            Rect current,
            float preferredMinWidth,
            float preferredMinHeight,
            float screenWidth,
            float screenHeight)
        {
            SetVisible(window, true);
            return WindowFitPolicy.FitForOpen(
                window,
                hasOpened,
                current.x, current.y, current.width, current.height,
                preferredMinWidth, preferredMinHeight, screenWidth, screenHeight);
        }

        /// <summary>
        /// Per-frame variant that also marks the window visible, but fits with FitToScreen and a
        /// final false, without the window identity or opened state.
        /// </summary>
        internal static WindowFitResult ResolveForFrame(
            GalsaViaPublicWindow window,
            Rect current,
            float preferredMinWidth,
            float preferredMinHeight,
            float screenWidth,
            float screenHeight)
        {
            SetVisible(window, true);
            return WindowFitPolicy.FitToScreen(
                current.x, current.y, current.width, current.height,
                preferredMinWidth, preferredMinHeight, screenWidth, screenHeight,
                false);
        }
    }

    internal static class ChalkboardModerationController
    {
        /// <summary>
        /// Returns one of three labels: "local-only" when the local player may not issue, and
        /// otherwise host-direct or helper-to-host depending on the out flag. The reason text is
        /// discarded.
        /// </summary>
        internal static string DescribeAuthority()
        {
            bool hostDirect;
            string reason;
            bool allowed = SteamIdModerationController.CanLocalIssue(out hostDirect, out reason);
            if (!allowed)
            {
                return "local-only";
            }
            return hostDirect ? "Host-direct" : "authenticated Helper-to-Host";
        }

        /// <summary>
        /// Treats a null roster as empty, and makes one Steam lobby query per entry.
        /// </summary>
        internal static int CountCompatibleRecipients()
        {
            System.Collections.Generic.IReadOnlyList<PlayerIdentityEvidence> roster = PlayerIdentityEvidenceController.GetVerifiedRoster()
                ?? Array.Empty<PlayerIdentityEvidence>();
            return System.Linq.Enumerable.Count(roster, IsCompatibleRecipient);
        }

        /// <summary>
        /// Rejects a null or local entry and a Steam ID that is not plain digits, since
        /// NumberStyles.None refuses signs and spaces, so " 123" fails. It also rejects a missing
        /// or Nil rescue lobby and any exception from Steam. Otherwise the member's presence data
        /// is judged fresh or not against the current Unix time.
        /// </summary>
        internal static bool IsCompatibleRecipient(PlayerIdentityEvidence evidence)
        {
            if (evidence == null || evidence.IsLocal) return false;
            ulong steamId;
            if (!ulong.TryParse(evidence.SteamId, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out steamId)) return false;
            Steamworks.CSteamID lobby;
            if (!Plugin.TryGetRescueLobby(out lobby) || lobby == Steamworks.CSteamID.Nil) return false;
            try
            {
                string raw = Steamworks.SteamMatchmaking.GetLobbyMemberData(lobby,
                    new Steamworks.CSteamID(steamId), CompatibleClientPresencePolicy.MemberDataKey);
                return CompatibleClientPresencePolicy.IsFresh(raw,
                    DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            }
            catch { return false; }
        }

        /// <summary>
        /// Re-queries authority and the recipient count on every call, so the text reflects the
        /// moment it is built.
        /// </summary>
        internal static string BuildTruth(string action, int boardIndex, string scene,
            string snapshot, string rollback, string vanillaObserver = "not-observed")
        {
            return ChalkboardCommandPolicy.BuildActionTruth(action, boardIndex, scene,
                DescribeAuthority(), CountCompatibleRecipients(), snapshot, rollback,
                vanillaObserver);
        }
    }
}
