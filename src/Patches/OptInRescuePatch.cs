/*
 * A Harmony postfix on PlayerMovementController.Update acts only for the local player's
 * controller. It polls Steam lobby member data for rescue requests and, while a follow is active,
 * keeps placing the local player beside the lobby owner. PollMemberData runs at most every 0.25 s.
 * It reads the rescue key from the owner and from helpers listed in lobby data, filters each
 * request by target, nonce, freshness, authorization and membership, and applies it. An applied
 * hook stores the owner transform, a follow lease and an end time in static fields. Each later
 * Update rechecks these and calls Stop when any check fails.
 */
using GalsaVia.QoLTweaks.Core;
using HarmonyLib;
using Steamworks;
using UnityEngine;

namespace GalsaVia.QoLTweaks.Patches
{
    [HarmonyPatch(typeof(PlayerMovementController), "Update")]
    internal static class OptInRescuePatch
    {
        /// <summary>
        /// A non-null value means a follow is active. UpdatePostfix stops after its ticks when this
        /// is null.
        /// </summary>
        private static Transform _ownerTransform;
        /// <summary>
        /// Stop does not reset this. A hook that arrives within CooldownSeconds of the last applied
        /// hook is deferred, even after an unhook.
        /// </summary>
        private static float _cooldownUntil;
        /// <summary>
        /// "hook" sets this to now plus the request's Seconds. "hooklong" sets it to infinity, so
        /// time never ends that follow.
        /// </summary>
        private static float _hookUntil;
        private static RescueFollowLease _followLease;
        /// <summary>
        /// The owner at hook time. If the lobby owner changes, the next Update stops the follow.
        /// </summary>
        private static string _authorizedOwnerSteam = string.Empty;
        private static float _nextMemberDataPollAt;
        private static float _nextHookForceSyncAt;
        /// <summary>
        /// This set and the queue below remember up to 64 applied nonces in insertion order, so a
        /// request still present in member data is not applied twice.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> SeenMemberDataNonces =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        private static readonly System.Collections.Generic.Queue<string> SeenMemberDataNonceOrder =
            new System.Collections.Generic.Queue<string>();

        internal static bool IsReceiverAvailable
        {
            get
            {
                return Plugin.Instance != null && NetworkSingleton<TextChannelManager>.I?.MainMovementController != null;
            }
        }

        internal static string Stop()
        {
            _ownerTransform = null;
            _hookUntil = 0f;
            _authorizedOwnerSteam = string.Empty;
            _followLease = default(RescueFollowLease);
            _nextHookForceSyncAt = 0f;
            return "Rescue follow stopped.";
        }

        private static void PollMemberData()
        {
            if (Time.unscaledTime < _nextMemberDataPollAt)
            {
                return;
            }
            // The next poll time is set before the try block, so a failing poll still waits 0.25 s
            // before the next attempt.
            _nextMemberDataPollAt = Time.unscaledTime + 0.25f;

            try
            {
                if (!SteamManager.Initialized || !Plugin.TryGetRescueLobby(out CSteamID lobby) || lobby == CSteamID.Nil)
                {
                    return;
                }
                string me = ((ulong)CSteamID.Nil).ToString();
                try
                {
                    me = ((ulong)SteamUser.GetSteamID()).ToString();
                }
                catch (System.Exception exception)
                {
                    Plugin.Log?.LogWarning("GalsaVia rescue: the local Steam identity is unavailable; member-data polling skipped this cycle: " + exception.GetType().Name + ".");
                    return;
                }
                // Used with the Steam id to match the request's target. It is empty when there is
                // no network transform.
                string localPlayerId = NetworkSingleton<TextChannelManager>.I?.MainNetTransform?.owner.ToString() ?? string.Empty;
                string owner = ((ulong)SteamMatchmaking.GetLobbyOwner(lobby)).ToString();
                var senders = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal) { owner };
                // Expected form "owner|id,id". Splitting with a count of 2 keeps any further '|'
                // in the list part. For example, "111|222,333" with current owner 111 adds 222 and
                // 333. A list written under a different owner adds nobody.
                string[] delegatedData = (SteamMatchmaking.GetLobbyData(lobby, "galsavia_rescue_helpers") ?? string.Empty)
                    .Split(new[] { '|' }, 2);
                if (delegatedData.Length == 2 && System.StringComparer.Ordinal.Equals(delegatedData[0], owner))
                {
                    foreach (string delegated in delegatedData[1].Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries))
                    {
                        senders.Add(delegated.Trim());
                    }
                }

                foreach (string sender in senders)
                {
                    // Entries that are not numeric Steam ids are skipped.
                    if (!ulong.TryParse(sender, out ulong parsed))
                    {
                        continue;
                    }
                    CSteamID senderSteam = new CSteamID(parsed);
                    string data = SteamMatchmaking.GetLobbyMemberData(lobby, senderSteam, RescueProtocolPolicy.MemberDataKey);
                    // Checks that need no Steam calls come first: parse, local target and nonce
                    // seen before.
                    if (!RescueProtocolPolicy.TryParseMemberData(data, out RescueRequest request) ||
                        !RescueProtocolPolicy.IsLocalTarget(request, me, localPlayerId) ||
                        SeenMemberDataNonces.Contains(request.Nonce))
                    {
                        continue;
                    }
                    // The sender must be authorized under the current owner and still be a lobby
                    // member at poll time.
                    if (!RescueProtocolPolicy.IsFresh(request, System.DateTimeOffset.UtcNow.ToUnixTimeSeconds()) ||
                        !IsAuthorizedMemberDataSender(lobby, owner, sender) ||
                        !IsCurrentLobbyMember(lobby, senderSteam))
                    {
                        continue;
                    }
                    RescueApplyResult applyResult = ApplyMemberDataRequest(lobby, owner, sender, request);
                    // RescueProtocolPolicy.ShouldRememberNonce decides from the result whether the
                    // nonce is remembered. A nonce that is not remembered is tried again on a
                    // later poll while the member data still carries it.
                    if (RescueProtocolPolicy.ShouldRememberNonce(applyResult))
                    {
                        RememberNonce(request.Nonce);
                    }
                }
            }
            catch (System.Exception exception)
            {
                // Any Steam or game failure ends this cycle without applying anything and is
                // logged at debug level only.
                Plugin.Log?.LogDebug("GalsaVia hidden rescue poll failed closed: " + exception.GetType().Name + ": " + exception.Message);
            }
        }

        private static bool IsCurrentLobbyMember(CSteamID lobby, CSteamID expected)
        {
            int count = SteamMatchmaking.GetNumLobbyMembers(lobby);
            for (int index = 0; index < count; index++)
            {
                if (SteamMatchmaking.GetLobbyMemberByIndex(lobby, index) == expected)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsAuthorizedMemberDataSender(CSteamID lobby, string ownerSteam, string senderSteam)
        {
            if (string.Equals(ownerSteam, senderSteam, System.StringComparison.Ordinal))
            {
                return true;
            }
            // Apart from the owner, a sender counts only if it appears in the helper list written
            // under the current owner.
            string[] data = (SteamMatchmaking.GetLobbyData(lobby, "galsavia_rescue_helpers") ?? string.Empty).Split(new[] { '|' }, 2);
            return data.Length == 2 &&
                   string.Equals(data[0], ownerSteam, System.StringComparison.Ordinal) &&
                   System.Array.IndexOf(data[1].Split(','), senderSteam) >= 0;
        }

        private static RescueApplyResult ApplyMemberDataRequest(CSteamID lobby, string ownerSteam, string senderSteam, RescueRequest request)
        {
            // "hooklong" is rejected unless the long-haul lobby flag equals the current owner
            // followed by "|1".
            if (request.Action == "hooklong" &&
                !string.Equals(SteamMatchmaking.GetLobbyData(lobby, "galsavia_rescue_longhaul"), ownerSteam + "|1", System.StringComparison.Ordinal))
            {
                return RescueApplyResult.Rejected;
            }
            // Unhook is checked before the cooldown, so it always applies at once.
            if (request.Action == "unhook")
            {
                Stop();
                Plugin.AddLocalNotificationWithToast("The host stopped guiding you. You can move freely.");
                return RescueApplyResult.Applied;
            }
            if (Time.unscaledTime < _cooldownUntil)
            {
                return RescueApplyResult.Deferred;
            }

            var chat = NetworkSingleton<TextChannelManager>.I;
            var playerPanel = NetworkSingleton<PlayerPanelController>.I;
            // Missing player lists or no local controller defer the request rather than reject it.
            if (playerPanel?.PlayerSteamIDs == null || playerPanel.PlayerTransforms == null || chat?.MainMovementController == null)
            {
                return RescueApplyResult.Deferred;
            }

            int ownerIndex = -1;
            int matches = 0;
            // Bounded by the shorter of the two lists, so mismatched lengths cannot index past
            // either.
            for (int index = 0; index < playerPanel.PlayerSteamIDs.Count && index < playerPanel.PlayerTransforms.Count; index++)
            {
                if (string.Equals(playerPanel.PlayerSteamIDs[index], ownerSteam, System.StringComparison.Ordinal))
                {
                    var candidate = playerPanel.PlayerTransforms[index]?.transform;
                    if (candidate != null && candidate.gameObject != null &&
                        candidate.gameObject.activeInHierarchy)
                    {
                        ownerIndex = index;
                        matches++;
                    }
                }
            }
            // Exactly one active match is required. Zero matches, or several active entries with
            // the owner's id, defer the request.
            if (matches != 1 || ownerIndex < 0)
            {
                return RescueApplyResult.Deferred;
            }

            _ownerTransform = playerPanel.PlayerTransforms[ownerIndex]?.transform;
            if (_ownerTransform == null)
            {
                return RescueApplyResult.Deferred;
            }
            _authorizedOwnerSteam = ownerSteam;
            _followLease = new RescueFollowLease(((ulong)lobby).ToString(), ownerSteam, senderSteam, request.Action == "hooklong");
            _cooldownUntil = Time.unscaledTime + RescueProtocolPolicy.CooldownSeconds;
            // The local player is placed 1.25 units to the owner's right, with a forced network
            // sync on this first move.
            ApplyLocalRescuePosition(chat, _ownerTransform.position + Vector3.right * 1.25f, true);
            _nextHookForceSyncAt = 0f;
            // For a "hook" of 10 s applied at time 100, the follow ends after time 110. Any other
            // action gives 0, so the next Update stops the follow immediately.
            _hookUntil = request.Action == "hook" ? Time.unscaledTime + request.Seconds :
                         request.Action == "hooklong" ? float.PositiveInfinity : 0f;
            Plugin.AddLocalNotificationWithToast("The host is guiding you over.");
            return RescueApplyResult.Applied;
        }

        private static void ApplyLocalRescuePosition(TextChannelManager chat, Vector3 target, bool forceOwnerSync)
        {
            if (chat?.MainMovementController == null)
            {
                return;
            }
            // Moves both the controller and MainPlayer, and zeroes the vertical speed so a fall in
            // progress does not carry on.
            chat.MainMovementController.transform.position = target;
            chat.MainMovementController.SpeedY = 0f;
            if (chat.MainPlayer != null)
            {
                chat.MainPlayer.position = target;
            }
            if (forceOwnerSync)
            {
                TryForceSyncLocalOwner();
            }
        }

        private static void TryForceSyncLocalOwner()
        {
            // ForceSync is optional; if it fails, the ordinary owner tick
            // still carries the position.
            try
            {
                NetworkSingleton<TextChannelManager>.I?.MainNetTransform?.ForceSync();
            }
            catch (System.Exception exception)
            {
                Plugin.Log?.LogDebug("GalsaVia rescue: owner transform sync will fall back to the normal network tick: " + exception.GetType().Name + ".");
            }
        }

        private static void RememberNonce(string nonce)
        {
            // An already-remembered nonce is not queued again, so each nonce appears in the queue
            // at most once.
            if (!SeenMemberDataNonces.Add(nonce))
            {
                return;
            }
            SeenMemberDataNonceOrder.Enqueue(nonce);
            // When a 65th nonce is added, the oldest is dropped from the queue and the set, and
            // can match again.
            while (SeenMemberDataNonceOrder.Count > 64)
            {
                SeenMemberDataNonces.Remove(SeenMemberDataNonceOrder.Dequeue());
            }
        }

        [HarmonyPostfix]
        private static void UpdatePostfix(PlayerMovementController __instance)
        {
            // Other players' controllers also run Update; only the local one is handled.
            if (__instance != NetworkSingleton<TextChannelManager>.I?.MainMovementController)
            {
                return;
            }
            // Polling and the other ticks run every frame for the local controller, whether or not
            // a follow is active.
            PollMemberData();
            HostVisibilityProtocolPatch.Tick();
            PlayerRoleLabelController.Tick();
            if (_ownerTransform == null)
            {
                return;
            }
            if (!Plugin.TryGetRescueLobby(out CSteamID lobby) || lobby == CSteamID.Nil)
            {
                Stop();
                return;
            }
            string owner = ((ulong)SteamMatchmaking.GetLobbyOwner(lobby)).ToString();
            // The lease issuer must still be a lobby member. An unparsable issuer id counts as not
            // current.
            bool issuerCurrent = ulong.TryParse(_followLease.IssuerSteamId, out ulong issuerParsed) &&
                                 IsCurrentLobbyMember(lobby, new CSteamID(issuerParsed));
            bool delegationCurrent = IsAuthorizedMemberDataSender(lobby, owner, _followLease.IssuerSteamId);
            bool longHaulCurrent = string.Equals(
                SteamMatchmaking.GetLobbyData(lobby, "galsavia_rescue_longhaul"),
                owner + "|1",
                System.StringComparison.Ordinal);
            if (!RescueFollowLeasePolicy.IsCurrent(
                    _followLease,
                    ((ulong)lobby).ToString(),
                    owner,
                    issuerCurrent,
                    delegationCurrent,
                    longHaulCurrent) ||
                !string.Equals(owner, _authorizedOwnerSteam, System.StringComparison.Ordinal))
            {
                // The follow stops if the lease no longer matches the lobby, owner, issuer,
                // delegation or long-haul flag, or if the owner has changed since the hook.
                Stop();
                return;
            }
            // The follow also stops once the end time has passed or the owner's object is no
            // longer active.
            if (Time.unscaledTime > _hookUntil ||
                _ownerTransform.gameObject == null ||
                !_ownerTransform.gameObject.activeInHierarchy)
            {
                Stop();
                return;
            }
            var chat = NetworkSingleton<TextChannelManager>.I;
            // Position is set every frame while following, but ForceSync runs at most every 0.25
            // s; the first frame after a hook forces it because the timer was reset to 0.
            bool forceOwnerSync = Time.unscaledTime >= _nextHookForceSyncAt;
            if (forceOwnerSync)
            {
                _nextHookForceSyncAt = Time.unscaledTime + 0.25f;
            }
            ApplyLocalRescuePosition(chat, _ownerTransform.position + Vector3.right * 1.25f, forceOwnerSync);
        }
    }
}
