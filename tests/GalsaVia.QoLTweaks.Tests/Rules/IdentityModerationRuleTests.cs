/*
 * Tests identity and moderation policies with plain inputs: player lookup, roster registration,
 * rescue follow leases, identity-resync access, the guarded native ID card, ban-target presence
 * and ban permissions. The three constants are Steam IDs for a host, a helper and a guest. Roster
 * puts the host and the local guest together with plain and raw names and personas. Find searches
 * that roster and reduces the result to the matched Steam IDs.
 */
using System.Collections.Generic;
using System.Linq;
using GalsaVia.QoLTweaks.Core;
using PurrNet;
using UnityEngine;
using Xunit;

namespace GalsaVia.QoLTweaks.Tests.Rules
{
    public class IdentityModerationRuleTests
    {
        private const string Host = "76561198000000001";
        private const string Helper = "76561198000000002";
        private const string Guest = "76561198000004321";

        // Player lookup: _self, _host, SteamID digits, names, personas and patterns.

        private static PlayerLookupCandidate[] Roster()
        {
            return new[]
            {
                new PlayerLookupCandidate { SteamId = Host, DisplayNamePlain = "Ana", DisplayNameRaw = "<b>Ana</b>", SteamPersona = "AnaSteam", Role = "HOST" },
                new PlayerLookupCandidate { SteamId = Guest, DisplayNamePlain = "Bea", DisplayNameRaw = "<color=#f00>Bea</color>", SteamPersona = "beatrix", Role = "PLAYER", IsLocal = true }
            };
        }

        private static string[] Find(string query, out string error)
        {
            return PlayerLookupPolicy.FindMatches(query, Roster(), out error).Select(c => c.SteamId).ToArray();
        }

        [Fact]
        public void PlayerLookupMatchesKeywordsDigitsNamesAndPatterns()
        {
            // _self finds the local player, and _HOST finds the HOST role regardless of case. 4321
            // matches the end of the guest's Steam ID, while 432 matches nothing.
            Assert.Equal(new[] { Guest }, Find("_self", out _));
            Assert.Equal(new[] { Host }, Find("_HOST", out _));
            Assert.Equal(new[] { Guest }, Find("4321", out _));
            Assert.Empty(Find("432", out _));
            // Names match regardless of case, the raw markup name is searched too, and a persona
            // matches on part of it. An anchored pattern matches both plain names and leaves the
            // error empty.
            Assert.Equal(new[] { Guest }, Find("BEA", out _));
            Assert.Equal(new[] { Guest }, Find("color=#f00", out _));
            Assert.Equal(new[] { Guest }, Find("trix", out _));
            Assert.Equal(new[] { Host, Guest }, Find("^(ana|bea)$", out string error));
            Assert.Equal(string.Empty, error);
        }

        [Fact]
        public void PlayerLookupExplainsAMissAndSurvivesABadPattern()
        {
            // A miss names the query in its error. Blank input and the invalid pattern [ return no
            // matches with an error rather than throwing.
            Assert.Empty(Find("zed", out string error));
            Assert.Contains("zed", error);
            Assert.Empty(Find("  ", out error));
            Assert.NotEqual(string.Empty, error);
            Assert.Empty(Find("[", out error));
            Assert.NotEqual(string.Empty, error);
        }

        // Roster registration: reject, ignore, replace or append.

        [Fact]
        public void RosterRegistrationIgnoresDuplicatesAndReplacesStaleRows()
        {
            // fresh sits at index 0 and old at index 1, so old lines up with the guest's rows.
            var old = new GameObject("old").AddComponent<NetworkTransform>();
            var fresh = new GameObject("fresh").AddComponent<NetworkTransform>();
            var steamIds = new List<string> { Host, Guest };
            var vivoxIds = new List<string> { "v1", "v2" };
            var transforms = new List<NetworkTransform> { fresh, old };

            // A short ID or a missing transform is rejected.
            Assert.Equal(RosterRegistrationAction.RejectInvalid, RosterRegistrationPolicy.Evaluate("123", "v", fresh, steamIds, vivoxIds, transforms).Action);
            Assert.Equal(RosterRegistrationAction.RejectInvalid, RosterRegistrationPolicy.Evaluate(Helper, "v", null, steamIds, vivoxIds, transforms).Action);

            // The same Steam ID, second ID and transform as row 1 is an exact duplicate and is
            // ignored.
            var duplicate = RosterRegistrationPolicy.Evaluate(Guest, "v2", old, steamIds, vivoxIds, transforms);
            Assert.Equal(RosterRegistrationAction.IgnoreExactDuplicate, duplicate.Action);
            Assert.Equal(1, duplicate.ExistingIndex);

            // The same Steam ID with a new second ID and a new transform replaces row 1.
            var rejoin = RosterRegistrationPolicy.Evaluate(Guest, "v3", fresh, steamIds, vivoxIds, transforms);
            Assert.Equal(RosterRegistrationAction.ReplaceStableIdentity, rejoin.Action);
            Assert.Equal(1, rejoin.ExistingIndex);

            // An unknown Steam ID is appended, with -1 meaning there is no existing index.
            var newcomer = RosterRegistrationPolicy.Evaluate(Helper, "v4", fresh, steamIds, vivoxIds, transforms);
            Assert.Equal(RosterRegistrationAction.Append, newcomer.Action);
            Assert.Equal(-1, newcomer.ExistingIndex);
        }

        // Rescue follow lease: same lobby, owner and delegated issuer; long hauls need the flag.

        [Fact]
        public void RescueFollowLeaseEndsWhenItsGroundsChange()
        {
            // A lease names a lobby, an owner and an issuer; the last argument marks the long
            // kind.
            var shortLease = new RescueFollowLease("L1", Host, Helper, false);
            var longLease = new RescueFollowLease("L1", Host, Helper, true);

            // A default lease is never current.
            Assert.False(RescueFollowLeasePolicy.IsCurrent(default(RescueFollowLease), "L1", Host, true, true, true));
            // A short lease holds with its own lobby and owner and both checks true, even when the
            // last flag is false. A changed lobby or owner, or either check false, ends it.
            Assert.True(RescueFollowLeasePolicy.IsCurrent(shortLease, "L1", Host, true, true, false));
            Assert.False(RescueFollowLeasePolicy.IsCurrent(shortLease, "L2", Host, true, true, true));
            Assert.False(RescueFollowLeasePolicy.IsCurrent(shortLease, "L1", Guest, true, true, true));
            Assert.False(RescueFollowLeasePolicy.IsCurrent(shortLease, "L1", Host, false, true, true));
            Assert.False(RescueFollowLeasePolicy.IsCurrent(shortLease, "L1", Host, true, false, true));
            // A long lease also needs the last flag to be true.
            Assert.True(RescueFollowLeasePolicy.IsCurrent(longLease, "L1", Host, true, true, true));
            Assert.False(RescueFollowLeasePolicy.IsCurrent(longLease, "L1", Host, true, true, false));
            // A Deferred result does not remember the nonce, but a Rejected one does.
            Assert.False(RescueProtocolPolicy.ShouldRememberNonce(RescueApplyResult.Deferred));
            Assert.True(RescueProtocolPolicy.ShouldRememberNonce(RescueApplyResult.Rejected));
        }

        // Access states: one enum for Lobby Safety and /idsync; a default grants nothing.

        [Fact]
        public void AccessStatesGateIdsyncRepairAndRequest()
        {
            // The enum's default is Denied, so an unset state grants nothing.
            Assert.Equal(LobbySafetyAccessState.Denied, default(LobbySafetyAccessState));
            // Only the host may repair. A ready helper may request, which publishes a request to
            // the host. A waiting helper is denied with a still-connecting reason, and so is a
            // denied state, while refresh is allowed even when denied.
            Assert.True(IdentityResyncPlanPolicy.Plan("idsync", "repair", LobbySafetyAccessState.Host).Allowed);
            Assert.False(IdentityResyncPlanPolicy.Plan("idsync", "repair", LobbySafetyAccessState.HelperReady).Allowed);
            Assert.Equal(IdentityResyncAction.PublishHostRequest, IdentityResyncPlanPolicy.Plan("idsync", "request", LobbySafetyAccessState.HelperReady).Action);
            var waiting = IdentityResyncPlanPolicy.Plan("idsync", "request", LobbySafetyAccessState.HelperWaitingForHost);
            Assert.Equal(IdentityResyncAction.Denied, waiting.Action);
            Assert.Contains("still connecting", waiting.Reason);
            Assert.Equal(IdentityResyncAction.Denied, IdentityResyncPlanPolicy.Plan("idsync", "request", LobbySafetyAccessState.Denied).Action);
            Assert.True(IdentityResyncPlanPolicy.Plan("idsync", "refresh", LobbySafetyAccessState.Denied).Allowed);
        }

        [Fact]
        public void NativeIdCardOpensOnlyWhenTheTupleHoldsThroughTheClose()
        {
            // opened counts how many times the open step ran across the three calls.
            int opened = 0;
            Assert.Equal(NativeIdCardInvocationState.Invoked, NativeIdCardInvocationGuard.Invoke(() => true, () => { }, () => opened++));
            bool stable = true;
            // The close step flips the tuple here, so the check after closing fails and nothing
            // opens.
            Assert.Equal(NativeIdCardInvocationState.TupleChangedAfterPanelClose, NativeIdCardInvocationGuard.Invoke(() => stable, () => stable = false, () => opened++));
            Assert.Equal(NativeIdCardInvocationState.TupleUnavailableBeforePanelClose, NativeIdCardInvocationGuard.Invoke(() => false, () => { }, () => opened++));
            // Only the first call opened the card.
            Assert.Equal(1, opened);
        }

        // Ban target presence: one value for a present player, and ban rules that read it.

        [Fact]
        public void BanTargetPresenceClassifiesLobbyAndLiveRows()
        {
            // The three counts and the live flag map to one presence value. Two in each of the
            // first two counts makes it ambiguous.
            Assert.Equal(BanTargetPresence.Connected, BanTargetPresencePolicy.Classify(1, 1, 1, true));
            Assert.Equal(BanTargetPresence.Reconnected, BanTargetPresencePolicy.Classify(0, 1, 1, true));
            Assert.Equal(BanTargetPresence.Absent, BanTargetPresencePolicy.Classify(0, 0, 0, false));
            Assert.Equal(BanTargetPresence.Loading, BanTargetPresencePolicy.Classify(1, 0, 0, false));
            Assert.Equal(BanTargetPresence.Ambiguous, BanTargetPresencePolicy.Classify(2, 2, 1, true));
            // Without liveness data, a count of 2 in the last argument is ambiguous.
            Assert.Equal(BanTargetPresence.Connected, BanTargetPresencePolicy.ClassifyWithoutLiveness(true, 1, true, 1));
            Assert.Equal(BanTargetPresence.Ambiguous, BanTargetPresencePolicy.ClassifyWithoutLiveness(true, 1, true, 2));
            Assert.Equal(BanTargetPresence.Absent, BanTargetPresencePolicy.ClassifyWithoutLiveness(false, 0, false, 0));
        }

        [Fact]
        public void BanRulesNeedPresenceOrConfirmedAbsence()
        {
            // A present guest can be banned, and an absent one cannot. The helper as target is
            // refused even when present.
            Assert.True(ModerationAuthorizationPolicy.CanBanTarget(Guest, Host, Helper, Host, false, targetIsPresent: true));
            Assert.False(ModerationAuthorizationPolicy.CanBanTarget(Guest, Host, Helper, Host, false, targetIsPresent: false));
            Assert.False(ModerationAuthorizationPolicy.CanBanTarget(Helper, Host, Helper, Host, false, targetIsPresent: true));
            // Saving an offline ban needs confirmed absence. With the helper as the second
            // argument it is refused, with a reason that mentions host.
            Assert.True(OfflineBanPolicy.CanSave(Host, Host, Guest, Helper, false, targetIsAbsent: true, out _));
            Assert.False(OfflineBanPolicy.CanSave(Host, Host, Guest, Helper, false, targetIsAbsent: false, out _));
            Assert.False(OfflineBanPolicy.CanSave(Host, Helper, Guest, Helper, false, targetIsAbsent: true, out string reason));
            Assert.Contains("host", reason);
        }
    }
}
