/*
 * Holds the inputs and output of a player row's badges: an immutable set of boolean evidence flags
 * plus a client version string, and a presentation made of the full badge list, the display text,
 * a tooltip and a hidden count. With builds a copy in which only the supplied arguments replace
 * current values. Both types turn null strings and lists into empty ones on construction.
 */
using System;
using System.Collections.Generic;

namespace GalsaVia.QoLTweaks.Core
{
    internal readonly struct PlayerBadgeEvidence
    {
        /// <summary>
        /// The last four parameters are optional, so a caller that passes only the first twelve
        /// gets false for the supporter, creator host label and presentation flags, and an empty
        /// client version.
        /// </summary>
        internal PlayerBadgeEvidence(
            bool uniqueExactRow,
            bool uniqueCurrentMember,
            bool ownerMatchesRow,
            bool nativeHostAgreement,
            bool moderationCapabilityFresh,
            bool ownerListsRowAsHelper,
            bool compatibleHeartbeatFresh,
            bool cloneFeatureEnabled,
            bool localSafetyAuthorized,
            bool openVictim,
            bool openSuspect,
            bool creatorContributionFresh,
            bool supporterIdentityHashMatched = false,
            bool ownerPublishedCreatorHostLabelFresh = false,
            bool compatiblePresentationRow = false,
            string compatibleClientVersion = null)
        {
            UniqueExactRow = uniqueExactRow;
            UniqueCurrentMember = uniqueCurrentMember;
            OwnerMatchesRow = ownerMatchesRow;
            NativeHostAgreement = nativeHostAgreement;
            ModerationCapabilityFresh = moderationCapabilityFresh;
            OwnerListsRowAsHelper = ownerListsRowAsHelper;
            CompatibleHeartbeatFresh = compatibleHeartbeatFresh;
            CloneFeatureEnabled = cloneFeatureEnabled;
            LocalSafetyAuthorized = localSafetyAuthorized;
            OpenVictim = openVictim;
            OpenSuspect = openSuspect;
            CreatorContributionFresh = creatorContributionFresh;
            SupporterIdentityHashMatched = supporterIdentityHashMatched;
            OwnerPublishedCreatorHostLabelFresh =
                ownerPublishedCreatorHostLabelFresh;
            CompatiblePresentationRow = compatiblePresentationRow;
            // A null version is stored as empty, so readers need no null check; it also means With
            // can clear the version only by passing an empty string.
            CompatibleClientVersion = compatibleClientVersion ?? string.Empty;
        }

        internal bool UniqueExactRow { get; }
        internal bool UniqueCurrentMember { get; }
        internal bool OwnerMatchesRow { get; }
        internal bool NativeHostAgreement { get; }
        internal bool ModerationCapabilityFresh { get; }
        internal bool OwnerListsRowAsHelper { get; }
        internal bool CompatibleHeartbeatFresh { get; }
        internal bool CloneFeatureEnabled { get; }
        internal bool LocalSafetyAuthorized { get; }
        internal bool OpenVictim { get; }
        internal bool OpenSuspect { get; }
        internal bool CreatorContributionFresh { get; }
        internal bool SupporterIdentityHashMatched { get; }
        internal bool OwnerPublishedCreatorHostLabelFresh { get; }
        internal bool CompatiblePresentationRow { get; }
        internal string CompatibleClientVersion { get; }

        /// <summary>
        /// Each null argument keeps the current value, so evidence.With(openVictim: true) copies
        /// every field and changes only that flag, leaving the original struct untouched.
        /// </summary>
        internal PlayerBadgeEvidence With(
            bool? uniqueExactRow = null,
            bool? uniqueCurrentMember = null,
            bool? ownerMatchesRow = null,
            bool? nativeHostAgreement = null,
            bool? moderationCapabilityFresh = null,
            bool? ownerListsRowAsHelper = null,
            bool? compatibleHeartbeatFresh = null,
            bool? cloneFeatureEnabled = null,
            bool? localSafetyAuthorized = null,
            bool? openVictim = null,
            bool? openSuspect = null,
            bool? creatorContributionFresh = null,
            bool? supporterIdentityHashMatched = null,
            bool? ownerPublishedCreatorHostLabelFresh = null,
            bool? compatiblePresentationRow = null,
            string compatibleClientVersion = null)
        {
            // The values are passed by position, so they must stay in the constructor's parameter
            // order; a swapped pair of bools would still compile and silently exchange two flags.
            return new PlayerBadgeEvidence(
                uniqueExactRow.HasValue ? uniqueExactRow.Value : UniqueExactRow,
                uniqueCurrentMember.HasValue ? uniqueCurrentMember.Value : UniqueCurrentMember,
                ownerMatchesRow.HasValue ? ownerMatchesRow.Value : OwnerMatchesRow,
                nativeHostAgreement.HasValue ? nativeHostAgreement.Value : NativeHostAgreement,
                moderationCapabilityFresh.HasValue ? moderationCapabilityFresh.Value : ModerationCapabilityFresh,
                ownerListsRowAsHelper.HasValue ? ownerListsRowAsHelper.Value : OwnerListsRowAsHelper,
                compatibleHeartbeatFresh.HasValue ? compatibleHeartbeatFresh.Value : CompatibleHeartbeatFresh,
                cloneFeatureEnabled.HasValue ? cloneFeatureEnabled.Value : CloneFeatureEnabled,
                localSafetyAuthorized.HasValue ? localSafetyAuthorized.Value : LocalSafetyAuthorized,
                openVictim.HasValue ? openVictim.Value : OpenVictim,
                openSuspect.HasValue ? openSuspect.Value : OpenSuspect,
                creatorContributionFresh.HasValue ? creatorContributionFresh.Value : CreatorContributionFresh,
                supporterIdentityHashMatched.HasValue ? supporterIdentityHashMatched.Value : SupporterIdentityHashMatched,
                ownerPublishedCreatorHostLabelFresh.HasValue ? ownerPublishedCreatorHostLabelFresh.Value : OwnerPublishedCreatorHostLabelFresh,
                compatiblePresentationRow.HasValue ? compatiblePresentationRow.Value : CompatiblePresentationRow,
                compatibleClientVersion ?? CompatibleClientVersion);
        }
    }

    /// <summary>
    /// Normalizes its inputs so readers can use every property without checks: a null badge list
    /// becomes an empty array, null strings become empty, and a hidden count of -2 becomes 0.
    /// </summary>
    internal sealed class PlayerBadgePresentation
    {
        internal PlayerBadgePresentation(
            IReadOnlyList<PlayerBadgeKind> allBadges,
            string displayText,
            string tooltipText,
            int hiddenCount)
        {
            AllBadges = allBadges ?? Array.Empty<PlayerBadgeKind>();
            DisplayText = displayText ?? string.Empty;
            TooltipText = tooltipText ?? string.Empty;
            // Math.Max clamps only from below, so a hidden count larger than the badge list is
            // kept as given.
            HiddenCount = Math.Max(0, hiddenCount);
        }

        internal IReadOnlyList<PlayerBadgeKind> AllBadges { get; }
        internal string DisplayText { get; }
        internal string TooltipText { get; }
        internal int HiddenCount { get; }
    }
}
