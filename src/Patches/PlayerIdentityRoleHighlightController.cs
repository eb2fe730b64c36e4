/*
 * Shows clone-incident roles on the player panel and rewrites the Steam-profile info popup, and
 * also raises the ID-card text caps and posts leave notifications. Row refreshes read the panel
 * singleton, decide once whether highlights apply, and fetch a verified SteamID set once. Each row
 * then goes through RefreshRow, which reads ledger roles and adds, recolours or removes an Outline
 * on that row's Steam button. The popup prefix captures the popup's default layout on first open
 * and restores it before every later open. This lets the postfix enlarge the Steam popup and tint
 * its header without that styling leaking into other buttons' popups. The despawn prefix
 * invalidates the roster cache before anything else, so identity snapshots never outlive a
 * player-list change.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Steamworks;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using PurrNet;
using PurrNet.Logging;
using PurrNet.Packing;
using PurrNet.Transports;
using PurrNet.Steam;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using GalsaVia.QoLTweaks.Core;

namespace GalsaVia.QoLTweaks.Patches
{
    /// <summary>
    /// Holds the Outline this code added, so removal destroys only that Outline and not any other
    /// Outline on the same button.
    /// </summary>
    internal sealed class GalsaViaIdentityRoleHighlightMarker : MonoBehaviour
    {
        internal Outline Effect;
    }

    internal static class PlayerIdentityRoleHighlightController
    {
        /// <summary>
        /// Role colours are shared by the button outline and the popup header; BothColor is used
        /// when one SteamID is both victim and suspect.
        /// </summary>
        private static readonly Color VictimColor = new Color(0.20f, 0.82f, 0.92f, 1f);
        private static readonly Color SuspectColor = new Color(1.00f, 0.43f, 0.18f, 1f);
        private static readonly Color BothColor = new Color(0.72f, 0.46f, 0.94f, 1f);
        /// <summary>
        /// Private fields are read by reflection; if a lookup yields null, the null-conditional
        /// reads below turn the SteamID into an empty string and the button search falls back to
        /// name matching.
        /// </summary>
        private static readonly FieldInfo PlayerSteamIdField = AccessTools.Field(typeof(PlayerItemController), "_playerSteamId");
        private static readonly FieldInfo SteamButtonField = AccessTools.Field(typeof(PlayerItemController), "_steamButton");

        internal static void RefreshAll()
        {
            try
            {
                var panel = NetworkSingleton<PlayerPanelController>.I;
                if (panel?.PlayerItemControllers == null) return;

                // All three switches must hold; when any is off, RefreshRow strips existing
                // markers instead of drawing them.
                bool applyHighlights = Plugin.ShouldApplyCloneShield && Plugin.ShouldApplyEnhancedPlayerPanel && Plugin.CanUseLobbySafety(out _);
                // The verified set is fetched once for the whole panel, so each row costs a set
                // lookup rather than its own identity resolution.
                HashSet<string> verified = applyHighlights ? PlayerIdentityEvidenceController.GetVerifiedCurrentSteamIdSetCached() : null;
                foreach (var row in panel.PlayerItemControllers)
                    RefreshRow(row, applyHighlights, verified);
            }
            catch (Exception exception) { Plugin.Log?.LogDebug("Clone Shield role highlights refreshed safely with partial results: " + exception.GetType().Name + ": " + exception.Message); }
        }

        /// <summary>
        /// A null or empty target list does nothing; it never widens into a full refresh.
        /// </summary>
        internal static void RefreshRows(IReadOnlyCollection<string> targetedSteamIds)
        {
            if (targetedSteamIds == null || targetedSteamIds.Count == 0) return;
            RefreshRowsInternal(targetedSteamIds, "Clone Shield targeted identity-row highlights refreshed safely");
        }

        // Used immediately after a successful cache refresh. The final periodic reconciliation performs
        // the expensive Steam read-back; this keeps both rows usable seconds sooner.
        internal static void RefreshRowsFromAlreadyAvailableSnapshot(IReadOnlyCollection<string> targetedSteamIds)
        {
            if (targetedSteamIds == null || targetedSteamIds.Count == 0) return;
            try
            {
                PlayerPanelController panel = NetworkSingleton<PlayerPanelController>.I;
                if (panel?.PlayerItemControllers == null) return;
                // Ordinal matching means SteamIDs must match exactly, and duplicate targets
                // collapse to one entry.
                HashSet<string> affected = new HashSet<string>(targetedSteamIds, StringComparer.Ordinal);
                bool applyHighlights = Plugin.ShouldApplyCloneShield && Plugin.ShouldApplyEnhancedPlayerPanel && Plugin.CanUseLobbySafety(out _);
                // This is the only difference from RefreshRowsInternal: it calls the AlreadyCached
                // variant instead of GetVerifiedCurrentSteamIdSetCached.
                HashSet<string> verified = applyHighlights ? PlayerIdentityEvidenceController.GetVerifiedCurrentSteamIdSetAlreadyCached() : null;
                foreach (PlayerItemController row in panel.PlayerItemControllers)
                {
                    // A row whose SteamID cannot be read becomes an empty string, so it is skipped
                    // unless the targets contain an empty string.
                    string steamId = PlayerSteamIdField?.GetValue(row) as string ?? string.Empty;
                    if (!affected.Contains(steamId)) continue;
                    RefreshRow(row, applyHighlights, verified);
                }
            }
            catch (Exception exception) { Plugin.Log?.LogDebug("Clone Shield cached identity-row refresh failed safely: " + exception.GetType().Name + ": " + exception.Message); }
        }

        /// <summary>
        /// An exception stops the loop part-way; rows processed before it keep their new state, and
        /// the caller's message is logged with " with partial results" appended.
        /// </summary>
        private static void RefreshRowsInternal(IReadOnlyCollection<string> targetedSteamIds, string failureMessage)
        {
            try
            {
                PlayerPanelController panel = NetworkSingleton<PlayerPanelController>.I;
                if (panel?.PlayerItemControllers == null) return;
                HashSet<string> affected = new HashSet<string>(targetedSteamIds, StringComparer.Ordinal);
                bool applyHighlights = Plugin.ShouldApplyCloneShield && Plugin.ShouldApplyEnhancedPlayerPanel && Plugin.CanUseLobbySafety(out _);
                HashSet<string> verified = applyHighlights ? PlayerIdentityEvidenceController.GetVerifiedCurrentSteamIdSetCached() : null;
                foreach (PlayerItemController row in panel.PlayerItemControllers)
                {
                    string steamId = PlayerSteamIdField?.GetValue(row) as string ?? string.Empty;
                    if (!affected.Contains(steamId)) continue;
                    RefreshRow(row, applyHighlights, verified);
                }
            }
            catch (Exception exception) { Plugin.Log?.LogDebug(failureMessage + " with partial results: " + exception.GetType().Name + ": " + exception.Message); }
        }

        /// <summary>
        /// Passing false makes RefreshRow remove every marker whatever the ledger says; failures
        /// are swallowed without logging.
        /// </summary>
        internal static void ClearAll()
        {
            try
            {
                var panel = NetworkSingleton<PlayerPanelController>.I;
                if (panel?.PlayerItemControllers == null) return;
                foreach (var row in panel.PlayerItemControllers) RefreshRow(row, false, null);
            }
            catch { }
        }

        /// <summary>
        /// No verified set is passed, so RefreshRow falls back to TryResolveExactCached for this
        /// single row.
        /// </summary>
        internal static void RefreshInitializedRow(PlayerItemController row)
        {
            if (row == null) return;
            bool applyHighlights = Plugin.ShouldApplyCloneShield && Plugin.ShouldApplyEnhancedPlayerPanel && Plugin.CanUseLobbySafety(out _);
            RefreshRow(row, applyHighlights, null);
        }

        /// <summary>
        /// Unlike RefreshRow, this checks neither the enhanced-panel switch nor exact identity; it
        /// returns the fallback only when Clone Shield is off or lobby safety is unavailable.
        /// </summary>
        internal static Color GetRoleTextColor(string steamId, Color fallback)
        {
            if (!Plugin.ShouldApplyCloneShield || !Plugin.CanUseLobbySafety(out _)) return fallback;
            CloneIncidentLedger.GetRoleState(steamId, out bool victim, out bool suspect);
            if (victim && suspect) return BothColor;
            if (victim) return VictimColor;
            if (suspect) return SuspectColor;
            return fallback;
        }

        /// <summary>
        /// With Clone Shield off, lobby safety unavailable, or no role recorded, the plain VERIFIED
        /// header is returned.
        /// </summary>
        internal static string GetRoleHeader(string steamId)
        {
            if (!Plugin.ShouldApplyCloneShield || !Plugin.CanUseLobbySafety(out _)) return "Steam Profile \u2022 VERIFIED";
            CloneIncidentLedger.GetRoleState(steamId, out bool victim, out bool suspect);
            if (victim && suspect) return "Steam Profile \u2022 INCIDENT ROLES";
            if (victim) return "Steam Profile \u2022 PROTECTED VICTIM";
            if (suspect) return "Steam Profile \u2022 SUSPECT \u2014 VERIFY";
            return "Steam Profile \u2022 VERIFIED";
        }

        private static void RefreshRow(PlayerItemController row, bool applyHighlights, HashSet<string> verifiedSteamIds)
        {
            // Rendering intentionally uses the ledger snapshot. Snapshot generation already proved live,
            // unique SteamID/PlayerID; this avoids a second expensive Steam lobby read on every UI refresh.
            if (row == null) return;
            string steamId = PlayerSteamIdField?.GetValue(row) as string ?? string.Empty;
            CloneIncidentLedger.GetRoleState(steamId, out bool victim, out bool suspect);
            // The cheap ledger lookup runs first, so rows with no role, or a disabled feature,
            // skip identity resolution and just lose their marker.
            if (!applyHighlights || (!victim && !suspect)) { RemoveMarker(row.transform); return; }
            // A supplied verified set takes priority; a null set means a per-row cached resolve.
            bool exact = verifiedSteamIds != null
                ? verifiedSteamIds.Contains(steamId)
                : PlayerIdentityEvidenceController.TryResolveExactCached(steamId, out _, out _);
            // A role is shown only on a row whose SteamID resolves exactly; otherwise the row is
            // handled as role-less and its marker is removed below.
            if (!exact) { victim = false; suspect = false; }

            Transform steam = FindSteamProfileButton(row.transform);
            // If no Steam button is found, the row is left unchanged, including any earlier
            // marker.
            if (steam == null) return;
            GalsaViaIdentityRoleHighlightMarker marker = steam.GetComponent<GalsaViaIdentityRoleHighlightMarker>();
            if (!victim && !suspect)
            {
                if (marker?.Effect != null) UnityEngine.Object.Destroy(marker.Effect);
                if (marker != null) UnityEngine.Object.Destroy(marker);
                return;
            }
            // The existing marker and Outline are reused, so repeated refreshes recolour one
            // outline instead of stacking new ones.
            if (marker == null) marker = steam.gameObject.AddComponent<GalsaViaIdentityRoleHighlightMarker>();
            if (marker.Effect == null) marker.Effect = steam.gameObject.AddComponent<Outline>();
            // For example, victim=true and suspect=false gives VictimColor; both true gives
            // BothColor.
            marker.Effect.effectColor = victim && suspect ? BothColor : (victim ? VictimColor : SuspectColor);
            // Offsets the outline 3 units right and 3 down; with useGraphicAlpha off, its opacity
            // comes from the colour's own alpha of 1 and not from the button graphic.
            marker.Effect.effectDistance = new Vector2(3f, -3f);
            marker.Effect.useGraphicAlpha = false;
        }

        private static void RemoveMarker(Transform row)
        {
            Transform steam = FindSteamProfileButton(row);
            if (steam == null) return;
            var marker = steam.GetComponent<GalsaViaIdentityRoleHighlightMarker>();
            if (marker?.Effect != null) UnityEngine.Object.Destroy(marker.Effect);
            if (marker != null) UnityEngine.Object.Destroy(marker);
        }

        /// <summary>
        /// Prefers the reflected _steamButton field; otherwise returns the first child Button,
        /// including inactive ones, whose name contains "friend", "steam" or "profile" in any case,
        /// or null if none does.
        /// </summary>
        private static Transform FindSteamProfileButton(Transform row)
        {
            if (row == null) return null;
            PlayerItemController item = row.GetComponent<PlayerItemController>();
            Button button = SteamButtonField?.GetValue(item) as Button;
            if (button != null) return button.transform;
            return row.GetComponentsInChildren<Button>(true).Select(b => b.transform)
                .FirstOrDefault(t => { string n = t.name ?? string.Empty; return n.IndexOf("friend", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("steam", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("profile", StringComparison.OrdinalIgnoreCase) >= 0; });
        }
    }

    [HarmonyPatch(typeof(PlayerPanelController), "OpenButtonInfoPopup")]
    internal static class PlayerIdentityTooltipPatch
    {
        /// <summary>
        /// These defaults are captured per popup-panel instance and restored by Prefix before the
        /// original method runs.
        /// </summary>
        private static bool _defaultPanelSizeCaptured;
        private static int _capturedPanelInstanceId;
        private static Vector2 _defaultPanelSize;
        private static TextWrappingModes _defaultWrappingMode;
        private static TextOverflowModes _defaultOverflowMode;
        private static bool _defaultAutoSizing;
        private static float _defaultBodyFontSize;
        private static float _defaultFontSizeMin;
        private static float _defaultFontSizeMax;
        private static Color _defaultHeaderColor;

        [HarmonyPrefix]
        private static void Prefix(PlayerPanelController __instance)
        {
            RectTransform panel = AccessTools.Field(typeof(PlayerPanelController), "_buttonInfoPanelTransfrom")?.GetValue(__instance) as RectTransform;
            TMP_Text header = AccessTools.Field(typeof(PlayerPanelController), "_buttonInfoHeaderText")?.GetValue(__instance) as TMP_Text;
            TMP_Text body = AccessTools.Field(typeof(PlayerPanelController), "_buttonInfoText")?.GetValue(__instance) as TMP_Text;
            if (panel == null || header == null || body == null) return;

            int instanceId = panel.GetInstanceID();
            // The instance-ID check makes a replaced panel object get a fresh capture instead of
            // receiving another panel's stored layout.
            if (!_defaultPanelSizeCaptured || instanceId != _capturedPanelInstanceId)
            {
                _capturedPanelInstanceId = instanceId;
                _defaultPanelSize = panel.sizeDelta;
                _defaultWrappingMode = body.textWrappingMode;
                _defaultOverflowMode = body.overflowMode;
                _defaultAutoSizing = body.enableAutoSizing;
                _defaultBodyFontSize = body.fontSize;
                _defaultFontSizeMin = body.fontSizeMin;
                _defaultFontSizeMax = body.fontSizeMax;
                _defaultHeaderColor = header.color;
                _defaultPanelSizeCaptured = true;
            }
            else
            {
                // Later opens undo what the postfix's ExpandProfilePopup and header tint changed
                // on the previous open.
                panel.sizeDelta = _defaultPanelSize;
                body.textWrappingMode = _defaultWrappingMode;
                body.overflowMode = _defaultOverflowMode;
                body.enableAutoSizing = _defaultAutoSizing;
                body.fontSize = _defaultBodyFontSize;
                body.fontSizeMin = _defaultFontSizeMin;
                body.fontSizeMax = _defaultFontSizeMax;
                header.color = _defaultHeaderColor;
            }
        }

        [HarmonyPostfix]
        private static void Postfix(PlayerPanelController __instance, PlayerPanelButtonType buttonType, RectTransform buttonTransform)
        {
            // Only the Steam button's popup is rewritten, and only while the enhanced player panel
            // is on.
            if (!Plugin.ShouldApplyEnhancedPlayerPanel || __instance == null || buttonTransform == null || buttonType != PlayerPanelButtonType.Steam) return;
            try
            {
                var item = buttonTransform.GetComponentInParent<PlayerItemController>();
                string steamId = AccessTools.Field(typeof(PlayerItemController), "_playerSteamId")?.GetValue(item) as string ?? string.Empty;
                var header = AccessTools.Field(typeof(PlayerPanelController), "_buttonInfoHeaderText")?.GetValue(__instance) as TMP_Text;
                var body = AccessTools.Field(typeof(PlayerPanelController), "_buttonInfoText")?.GetValue(__instance) as TMP_Text;
                if (header == null || body == null) return;
                // The popup is enlarged before text is set, so autosizing applies to whichever
                // text follows.
                ExpandProfilePopup(__instance, body);
                bool safeLobby = Plugin.CanUseLobbySafety(out _);
                if (PlayerIdentityEvidenceController.TryResolveExactCached(steamId, out PlayerIdentityEvidence evidence, out string reason))
                {
                    // Outside a safe lobby an exact match still shows a generic LIVE header, with
                    // no roles or flags.
                    if (!safeLobby)
                    {
                        header.text = "Steam Profile \u2022 LIVE";
                        header.color = Color.white;
                        body.text = "Current Steam-lobby member.\nClick to open profile; QoL is not required.";
                        return;
                    }
                    string headerText = PlayerIdentityRoleHighlightController.GetRoleHeader(steamId);
                    header.text = string.IsNullOrWhiteSpace(headerText) ? "Steam Profile \u2022 VERIFIED" : headerText;
                    header.color = PlayerIdentityRoleHighlightController.GetRoleTextColor(steamId, Color.white);
                    // RosterIndex is zero-based and shown one-based, so index 0 reads "row #1";
                    // PlayerID and persona are cut to 12 and 24 characters.
                    body.text = "SteamID64: " + evidence.SteamId
                        + "\nVerified live row #" + (evidence.RosterIndex + 1) + " \u2022 PlayerID " + Compact(evidence.NetworkPlayerId, 12)
                        + "\nSteam: " + Compact(evidence.SteamPersona, 24)
                        + " \u2022 " + BuildCompactRoleSummary(evidence)
                        + "\nClick profile \u2022 HOME > Lobby Safety to review or clear flags.";
                }
                else
                {
                    // The failure reason's prefix, matched case-insensitively, picks the header
                    // and body; any other reason is shown as still checking.
                    bool historical = reason.StartsWith("left/stale", StringComparison.OrdinalIgnoreCase);
                    bool liveSteamCheck = reason.StartsWith("live/steam-check", StringComparison.OrdinalIgnoreCase);
                    header.text = historical ? "Steam Profile \u2022 LEFT / STALE"
                        : liveSteamCheck ? "Steam Profile \u2022 LIVE / STEAM CHECK"
                        : "Steam Profile \u2022 CHECKING";
                    header.color = Color.white;
                    body.text = historical
                        ? "Player-history row; not in the current lobby.\nProfile opens, but moderation stays locked."
                        : liveSteamCheck
                        ? "Live in game, but missing from Steam's lobby list (usually an automatic reconnect).\nProfile opens; host moderation works and is labeled RECONNECTED."
                        : "Live identity is still syncing.\nReopen the player list before using this row.";
                }
            }
            catch (Exception exception) { Plugin.Log?.LogDebug("Steam-profile identity tooltip skipped safely: " + exception.GetType().Name + ": " + exception.Message); }
        }

        /// <summary>
        /// The panel only grows, to at least 390 by 156, and never shrinks; body text autosizes
        /// between 12 and the smaller of its current maximum and 20.
        /// </summary>
        private static void ExpandProfilePopup(PlayerPanelController instance, TMP_Text body)
        {
            RectTransform panel = AccessTools.Field(typeof(PlayerPanelController), "_buttonInfoPanelTransfrom")?.GetValue(instance) as RectTransform;
            if (panel != null)
                panel.sizeDelta = new Vector2(Mathf.Max(panel.sizeDelta.x, 390f), Mathf.Max(panel.sizeDelta.y, 156f));

            body.textWrappingMode = TextWrappingModes.Normal;
            body.overflowMode = TextOverflowModes.Ellipsis;
            body.enableAutoSizing = true;
            body.fontSizeMin = 12f;
            body.fontSizeMax = Mathf.Min(body.fontSizeMax, 20f);
        }

        /// <summary>
        /// Line breaks become spaces so the value stays on one line; maximum must be at least 1.
        /// Example: 15 characters with maximum 12 gives the first 11 plus "…", 12 characters in
        /// total.
        /// </summary>
        private static string Compact(string value, int maximum)
        {
            string clean = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
            return clean.Length <= maximum ? clean : clean.Substring(0, maximum - 1) + "…";
        }

        /// <summary>
        /// VICTIM and SUSPECT entries are dropped from the role text because the flag counts come
        /// from the ledger. Example: Role "HOST • VICTIM" with one victim entry gives "HOST • flags
        /// V1/S0"; an empty role with no flags gives "PLAYER".
        /// </summary>
        private static string BuildCompactRoleSummary(PlayerIdentityEvidence evidence)
        {
            string[] otherRoles = (evidence.Role ?? string.Empty).Split('•')
                .Select(role => role.Trim())
                .Where(role => role.Length > 0 && !role.StartsWith("VICTIM", StringComparison.Ordinal) && !role.StartsWith("SUSPECT", StringComparison.Ordinal))
                .ToArray();
            // Counts cover the whole ledger snapshot, so several incidents naming the same SteamID
            // each add one.
            int victim = CloneIncidentLedger.Snapshot.Count(item => string.Equals(item.VictimSteamId, evidence.SteamId, StringComparison.Ordinal));
            int suspect = CloneIncidentLedger.Snapshot.Count(item => string.Equals(item.SuspectSteamId, evidence.SteamId, StringComparison.Ordinal));
            string role = otherRoles.Length == 0 ? "PLAYER" : string.Join("/", otherRoles);
            return victim + suspect == 0 ? role : role + " \u2022 flags V" + victim + "/S" + suspect;
        }
    }

    [HarmonyPatch(typeof(PlayerData), "GetPlayerIdInfo")]
    internal static class PlayerIdInfoLimitPatch
    {
        internal const int VanillaSafeMaxCharacters = 1000;
        internal static bool HasExpectedCoverage { get; private set; }
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> GetPlayerIdInfoTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            // Vanilla GetPlayerIdInfo caps its ID-card texts with six 1000-character constants.
            int replacedVanillaIdCardCaps = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                // Only Ldc_I4 can encode 1000, since the short form holds at most 127, so this
                // catches every 1000 literal in the method whatever it is used for.
                if (instruction.opcode == OpCodes.Ldc_I4 && instruction.operand is int value && value == VanillaSafeMaxCharacters)
                {
                    replacedVanillaIdCardCaps++;
                    // The parameterless call pushes one int, just as the constant did, so the
                    // evaluation stack is unchanged.
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(PlayerIdInfoLimitPatch), nameof(GetMaxIdCardCharacters)));
                }
                else yield return instruction;
            }
            // This is set only after Harmony has enumerated all instructions, and is true only
            // when exactly six constants were replaced.
            HasExpectedCoverage = replacedVanillaIdCardCaps == 6;
            if (!HasExpectedCoverage) Plugin.Log?.LogWarning("ID-card text limit patch expected 6 vanilla 1000-character caps but replaced " + replacedVanillaIdCardCaps + ".");
        }
        /// <summary>
        /// The limit is read on every call, so the value in effect at call time is used.
        /// </summary>
        private static int GetMaxIdCardCharacters() { return Plugin.LockedMaxIdCardCharacters; }
    }

    [HarmonyPatch(typeof(PlayerPanelController))]
    internal static class PlayerLeftPatch
    {
        [HarmonyPatch("DespawnHandle")]
        [HarmonyPrefix]
        private static void DespawnHandlePrefix(NetworkTransform netTransform, PlayerPanelController __instance)
        {
            // Any player-list index movement invalidates every SteamID->PlayerID snapshot.
            PlayerIdentityEvidenceController.InvalidateRosterCache();

            // The cache is invalidated even when leave notifications are turned off.
            if (!Plugin.ShouldApplyLeaveNotifications) return;

            if (__instance == null || netTransform == null) return;

            try
            {
                // Taking the smaller count keeps indexing in range if the two lists differ in
                // length.
                int count = Math.Min(__instance.PlayerTransforms.Count, __instance.IDInfos.Count);
                for (int i = 0; i < count; i++)
                {
                    // The player is matched by object reference, not by any ID.
                    if (ReferenceEquals(__instance.PlayerTransforms[i], netTransform))
                    {
                        byte[] encodedName = __instance.IDInfos[i].Name;
                        // PlayerIdInfo.Name is Unicode; Default/UTF-8 would produce NUL-heavy falsely non-blank text.
                        string name = encodedName == null ? "Someone" : Encoding.Unicode.GetString(encodedName);
                        // A null, empty or whitespace-only decoded name becomes "Someone".
                        if (string.IsNullOrWhiteSpace(name)) name = "Someone";
                        Plugin.AddLocalNotification(name + " has left the lobby.");
                        // Stops at the first match, so only one notification is posted.
                        break;
                    }
                }
            }
            catch (Exception exception) { Plugin.Log?.LogWarning("Leave notification skipped: " + exception.GetType().Name + ": " + exception.Message); }
        }
    }
}
