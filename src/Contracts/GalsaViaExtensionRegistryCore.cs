/*
 * Defines immutable value types that are passed to and from extensions, plus a registry that holds
 * at most one provider for each of three roles: badge contribution, diagnostics and host
 * capability. To register, an owner must be found in the loaded-extension catalog with the same
 * assembly and version, and the registry returns a generation token that is needed to unregister.
 * Each later read or action checks again that the owner is still loaded unchanged. Badge and host
 * calls also match the request against the lobby epoch and evidence generation stored by
 * SetEvidenceContext. The provider is then called inside a try/catch, and its answer is kept only
 * if it echoes the request and its tick values fall inside fixed windows; otherwise the call
 * returns false with a default out value.
 */
using System;
using System.Reflection;

namespace GalsaVia.QoLTweaks.Contracts
{
    /// <summary>
    /// Read-only record of identity evidence for one player: SteamId and PurrNetId, stamped with
    /// their lobby epoch and evidence generation, plus capture and freshness-limit ticks. Values
    /// are stored exactly as given and nothing is checked here.
    /// </summary>
    public readonly struct GalsaViaIdentityTruthSnapshotV1 : IGalsaViaIdentityTruthV1
    {
        public GalsaViaIdentityTruthSnapshotV1(
            ulong steamId,
            ulong purrNetId,
            long lobbyEpoch,
            long evidenceGeneration,
            long capturedUtcTicks,
            long freshUntilUtcTicks)
        {
            SteamId = steamId;
            PurrNetId = purrNetId;
            LobbyEpoch = lobbyEpoch;
            EvidenceGeneration = evidenceGeneration;
            CapturedUtcTicks = capturedUtcTicks;
            FreshUntilUtcTicks = freshUntilUtcTicks;
        }

        public ulong SteamId { get; }
        public ulong PurrNetId { get; }
        public long LobbyEpoch { get; }
        public long EvidenceGeneration { get; }
        public long CapturedUtcTicks { get; }
        public long FreshUntilUtcTicks { get; }
    }

    /// <summary>
    /// Capability evidence for one client in a lobby. Only the status text is normalized: a null
    /// statusText becomes an empty string, so readers never see null there. Every other field is
    /// stored unchecked.
    /// </summary>
    public readonly struct GalsaViaClientCapabilitySnapshotV1
    {
        public GalsaViaClientCapabilitySnapshotV1(
            ulong steamId,
            ulong lobbyKey,
            long lobbyEpoch,
            long evidenceGeneration,
            bool compatibleClientPresent,
            bool rescueReceiverReady,
            string statusText,
            long capturedUtcTicks,
            long freshUntilUtcTicks)
        {
            SteamId = steamId;
            LobbyKey = lobbyKey;
            LobbyEpoch = lobbyEpoch;
            EvidenceGeneration = evidenceGeneration;
            CompatibleClientPresent = compatibleClientPresent;
            RescueReceiverReady = rescueReceiverReady;
            StatusText = statusText ?? string.Empty;
            CapturedUtcTicks = capturedUtcTicks;
            FreshUntilUtcTicks = freshUntilUtcTicks;
        }

        public ulong SteamId { get; }
        public ulong LobbyKey { get; }
        public long LobbyEpoch { get; }
        public long EvidenceGeneration { get; }
        public bool CompatibleClientPresent { get; }
        public bool RescueReceiverReady { get; }
        public string StatusText { get; }
        public long CapturedUtcTicks { get; }
        public long FreshUntilUtcTicks { get; }
    }

    /// <summary>
    /// Request passed to a badge provider. TryReadBadgeContribution forwards it only when both ids
    /// are nonzero, epoch and generation equal the registry's badge context, nonce and issue ticks
    /// are positive, and the issue time lies inside the accepted window around the current time.
    /// </summary>
    public readonly struct GalsaViaBadgeContributionRequestV1 : IGalsaViaIdentityTruthV1
    {
        public GalsaViaBadgeContributionRequestV1(
            ulong steamId,
            ulong purrNetId,
            long lobbyEpoch,
            long evidenceGeneration,
            long nonce,
            long issuedUtcTicks)
        {
            SteamId = steamId;
            PurrNetId = purrNetId;
            LobbyEpoch = lobbyEpoch;
            EvidenceGeneration = evidenceGeneration;
            Nonce = nonce;
            IssuedUtcTicks = issuedUtcTicks;
        }

        public ulong SteamId { get; }
        public ulong PurrNetId { get; }
        public long LobbyEpoch { get; }
        public long EvidenceGeneration { get; }
        public long Nonce { get; }
        public long IssuedUtcTicks { get; }
    }

    /// <summary>
    /// Provider answer to a badge request. The registry keeps it only when LobbyEpoch,
    /// EvidenceGeneration and Nonce repeat the request's values, which ties the answer to that one
    /// request.
    /// </summary>
    public readonly struct GalsaViaBadgeContributionResponseV1
    {
        public GalsaViaBadgeContributionResponseV1(
            bool contributedBadgePresent,
            long lobbyEpoch,
            long evidenceGeneration,
            long nonce,
            long freshUntilUtcTicks)
        {
            ContributedBadgePresent = contributedBadgePresent;
            LobbyEpoch = lobbyEpoch;
            EvidenceGeneration = evidenceGeneration;
            Nonce = nonce;
            FreshUntilUtcTicks = freshUntilUtcTicks;
        }

        public bool ContributedBadgePresent { get; }
        public long LobbyEpoch { get; }
        public long EvidenceGeneration { get; }
        public long Nonce { get; }
        public long FreshUntilUtcTicks { get; }
    }

    public readonly struct GalsaViaDiagnosticsSnapshotV1
    {
        public GalsaViaDiagnosticsSnapshotV1(
            GalsaViaDiagnosticsOverlayStateV1 overlayState,
            GalsaViaDiagnosticsFreshnessV1 freshness,
            int intervalMilliseconds,
            long capturedUtcTicks,
            long freshUntilUtcTicks)
        {
            OverlayState = overlayState;
            Freshness = freshness;
            // Clamped on construction, so a snapshot built with this constructor always has an
            // interval from 100 to 5000 ms. default(GalsaViaDiagnosticsSnapshotV1) keeps 0 and is
            // therefore rejected by IsValidDiagnosticsSnapshot.
            IntervalMilliseconds = GalsaViaDiagnosticsPolicyV1.ClampIntervalMilliseconds(intervalMilliseconds);
            CapturedUtcTicks = capturedUtcTicks;
            FreshUntilUtcTicks = freshUntilUtcTicks;
        }

        public GalsaViaDiagnosticsOverlayStateV1 OverlayState { get; }
        public GalsaViaDiagnosticsFreshnessV1 Freshness { get; }
        public int IntervalMilliseconds { get; }
        public long CapturedUtcTicks { get; }
        public long FreshUntilUtcTicks { get; }
    }

    /// <summary>
    /// Built by TryCreateHostCapabilityRequest from the registry's current evidence context. IsHost
    /// must be true only for TryExecuteHostCapability, not for reads.
    /// </summary>
    public readonly struct GalsaViaHostCapabilityRequestV1
    {
        public GalsaViaHostCapabilityRequestV1(
            long lobbyEpoch,
            long evidenceGeneration,
            bool isHost,
            long nonce,
            long issuedUtcTicks)
        {
            LobbyEpoch = lobbyEpoch;
            EvidenceGeneration = evidenceGeneration;
            IsHost = isHost;
            Nonce = nonce;
            IssuedUtcTicks = issuedUtcTicks;
        }

        public long LobbyEpoch { get; }
        public long EvidenceGeneration { get; }
        public bool IsHost { get; }
        public long Nonce { get; }
        public long IssuedUtcTicks { get; }
    }

    /// <summary>
    /// Title and Summary turn null into empty here, but TryReadHostCapability still rejects blank
    /// text, a Title over 48 characters and a Summary over 240. Actions is passed through without
    /// any check.
    /// </summary>
    public readonly struct GalsaViaHostCapabilitySnapshotV1
    {
        public GalsaViaHostCapabilitySnapshotV1(
            GalsaViaHostCapabilityStateV1 state,
            string title,
            string summary,
            long lobbyEpoch,
            long evidenceGeneration,
            long nonce,
            long capturedUtcTicks,
            long freshUntilUtcTicks,
            GalsaViaHostCapabilityActionMaskV1 actions)
        {
            State = state;
            Title = title ?? string.Empty;
            Summary = summary ?? string.Empty;
            LobbyEpoch = lobbyEpoch;
            EvidenceGeneration = evidenceGeneration;
            Nonce = nonce;
            CapturedUtcTicks = capturedUtcTicks;
            FreshUntilUtcTicks = freshUntilUtcTicks;
            Actions = actions;
        }

        public GalsaViaHostCapabilityStateV1 State { get; }
        public string Title { get; }
        public string Summary { get; }
        public long LobbyEpoch { get; }
        public long EvidenceGeneration { get; }
        public long Nonce { get; }
        public long CapturedUtcTicks { get; }
        public long FreshUntilUtcTicks { get; }
        public GalsaViaHostCapabilityActionMaskV1 Actions { get; }
    }

    /// <summary>
    /// A null message becomes empty here. TryExecuteHostCapability then rejects it, because it
    /// requires non-blank message text of at most 240 characters.
    /// </summary>
    public readonly struct GalsaViaHostCapabilityReceiptV1
    {
        public GalsaViaHostCapabilityReceiptV1(
            bool succeeded,
            string message,
            long lobbyEpoch,
            long evidenceGeneration,
            long nonce,
            long completedUtcTicks)
        {
            Succeeded = succeeded;
            Message = message ?? string.Empty;
            LobbyEpoch = lobbyEpoch;
            EvidenceGeneration = evidenceGeneration;
            Nonce = nonce;
            CompletedUtcTicks = completedUtcTicks;
        }

        public bool Succeeded { get; }
        public string Message { get; }
        public long LobbyEpoch { get; }
        public long EvidenceGeneration { get; }
        public long Nonce { get; }
        public long CompletedUtcTicks { get; }
    }

    /// <summary>
    /// Bounds for the diagnostics refresh interval, used both by the snapshot constructor and by
    /// snapshot validation.
    /// </summary>
    public static class GalsaViaDiagnosticsPolicyV1
    {
        public const int MinimumIntervalMilliseconds = 100;
        public const int MaximumIntervalMilliseconds = 5000;

        /// <summary>
        /// Pins the value into [100, 5000]: 50 becomes 100, 7000 becomes 5000, and 250 is returned
        /// unchanged.
        /// </summary>
        public static int ClampIntervalMilliseconds(int requested)
        {
            if (requested < MinimumIntervalMilliseconds)
            {
                return MinimumIntervalMilliseconds;
            }

            if (requested > MaximumIntervalMilliseconds)
            {
                return MaximumIntervalMilliseconds;
            }

            return requested;
        }
    }

    /// <summary>
    /// Handle returned by a registration and needed to undo it. A failed registration returns
    /// default, whose Generation is 0, so IsValid is false and no unregister call can match it.
    /// </summary>
    public readonly struct GalsaViaExtensionRegistrationTokenV1
    {
        public GalsaViaExtensionRegistrationTokenV1(long generation)
        {
            Generation = generation;
        }

        public long Generation { get; }

        public bool IsValid { get { return Generation > 0L; } }
    }

    /// <summary>
    /// Catalog entry for an extension: its assembly, its version and whether it is currently
    /// loaded. The registry compares the assembly by reference and the version with Equals.
    /// </summary>
    internal readonly struct GalsaViaLoadedExtensionV1
    {
        internal GalsaViaLoadedExtensionV1(
            Assembly ownerAssembly,
            Version version,
            bool loaded)
        {
            OwnerAssembly = ownerAssembly;
            Version = version;
            Loaded = loaded;
        }

        internal Assembly OwnerAssembly { get; }
        internal Version Version { get; }
        internal bool Loaded { get; }
    }

    /// <summary>
    /// Holds one provider slot per role. Each slot stores the provider with its owner guid,
    /// version, assembly and registration generation. The owner fields are checked against the
    /// catalog again on each call, so a provider is no longer called once its owner is unloaded or
    /// reports a different assembly or version.
    /// </summary>
    internal sealed class GalsaViaExtensionRegistryCore
    {
        /// <summary>
        /// Catalog of loaded extensions, looked up by owner guid at registration and again on each
        /// provider call.
        /// </summary>
        private readonly IGalsaViaLoadedExtensionCatalogV1 _catalog;

        private IGalsaViaBadgeContributionV1 _badgeProvider;
        private Version _badgeOwnerVersion;
        private Assembly _badgeOwnerAssembly;
        private IGalsaViaDiagnosticsProviderV1 _diagnosticsProvider;
        private Version _diagnosticsOwnerVersion;
        private Assembly _diagnosticsOwnerAssembly;
        private IGalsaViaHostCapabilityProviderV1 _hostCapabilityProvider;
        private Version _hostCapabilityOwnerVersion;
        private Assembly _hostCapabilityOwnerAssembly;
        /// <summary>
        /// Counter behind all tokens, shared by the three slots. A generation therefore belongs to
        /// one slot's registration, and a token from one slot cannot unregister another.
        /// </summary>
        private long _registrationGeneration;
        private long _badgeRegistrationGeneration;
        private long _diagnosticsRegistrationGeneration;
        private long _hostCapabilityRegistrationGeneration;
        /// <summary>
        /// Epoch and generation that host capability requests must match. Both are 0 when no
        /// context is set, which makes TryCreateHostCapabilityRequest fail.
        /// </summary>
        private long _lobbyEpoch;
        private long _evidenceGeneration;
        /// <summary>
        /// Separate context for badge requests. SetEvidenceContext overwrites it together with the
        /// main pair, while SetBadgeEvidenceContext changes only this pair, so the two can differ
        /// until the next SetEvidenceContext call.
        /// </summary>
        private long _badgeLobbyEpoch;
        private long _badgeEvidenceGeneration;
        /// <summary>
        /// Owner guids start as empty rather than null and go back to empty when a slot is cleared,
        /// so catalog lookups always receive a string.
        /// </summary>
        private string _badgeOwnerGuid = string.Empty;
        private string _diagnosticsOwnerGuid = string.Empty;
        private string _hostCapabilityOwnerGuid = string.Empty;

        internal GalsaViaExtensionRegistryCore(
            IGalsaViaLoadedExtensionCatalogV1 catalog)
        {
            if (catalog == null)
            {
                throw new ArgumentNullException("catalog");
            }

            _catalog = catalog;
        }

        /// <summary>
        /// Fills the badge slot. The guard rejects a registration while the slot is taken, a null
        /// provider, a blank guid, a null version, any ABI other than 1, or a guid the catalog does
        /// not list. It also rejects an owner whose catalog assembly is not the provider's own
        /// assembly or whose version differs.
        /// </summary>
        internal GalsaViaExtensionRegistrationTokenV1 RegisterBadgeContribution(
            IGalsaViaBadgeContributionV1 provider,
            string ownerGuid,
            Version ownerVersion,
            int abiVersion)
        {
            GalsaViaLoadedExtensionV1 loaded;

            if (_badgeProvider != null
                || provider == null
                || string.IsNullOrWhiteSpace(ownerGuid)
                || ownerVersion == null
                || abiVersion != 1
                || !_catalog.TryGetLoaded(ownerGuid, out loaded)
                || !IsExactLoadedOwner(provider, ownerVersion, loaded))
            {
                return default(GalsaViaExtensionRegistrationTokenV1);
            }

            // The token is drawn only after every check has passed, so rejected attempts do not
            // advance the counter.
            GalsaViaExtensionRegistrationTokenV1 token = NextRegistrationToken();
            _badgeProvider = provider;
            _badgeOwnerGuid = ownerGuid;
            _badgeOwnerVersion = ownerVersion;
            // Taken from the provider's runtime type. Later reads require the catalog entry to
            // still report this same assembly reference.
            _badgeOwnerAssembly = provider.GetType().Assembly;
            _badgeRegistrationGeneration = token.Generation;
            return token;
        }

        internal GalsaViaExtensionRegistrationTokenV1 RegisterDiagnostics(
            IGalsaViaDiagnosticsProviderV1 provider,
            string ownerGuid,
            Version ownerVersion,
            int abiVersion)
        {
            return RegisterDiagnostics(
                provider,
                ownerGuid,
                ownerVersion,
                abiVersion,
                provider == null ? null : provider.GetType().Assembly);
        }

        /// <summary>
        /// Same checks as the badge path, except that the owner assembly comes from the caller
        /// rather than from the provider's type. The four-argument overload passes the provider
        /// type's assembly; a null provider gives a null assembly, which the guard rejects.
        /// </summary>
        internal GalsaViaExtensionRegistrationTokenV1 RegisterDiagnostics(
            IGalsaViaDiagnosticsProviderV1 provider,
            string ownerGuid,
            Version ownerVersion,
            int abiVersion,
            Assembly ownerAssembly)
        {
            GalsaViaLoadedExtensionV1 loaded;

            if (_diagnosticsProvider != null
                || provider == null
                || ownerAssembly == null
                || string.IsNullOrWhiteSpace(ownerGuid)
                || ownerVersion == null
                || abiVersion != 1
                || !_catalog.TryGetLoaded(ownerGuid, out loaded)
                || !IsExactLoadedOwner(ownerAssembly, ownerVersion, loaded))
            {
                return default(GalsaViaExtensionRegistrationTokenV1);
            }

            GalsaViaExtensionRegistrationTokenV1 token = NextRegistrationToken();
            _diagnosticsProvider = provider;
            _diagnosticsOwnerGuid = ownerGuid;
            _diagnosticsOwnerVersion = ownerVersion;
            _diagnosticsOwnerAssembly = ownerAssembly;
            _diagnosticsRegistrationGeneration = token.Generation;
            return token;
        }

        internal GalsaViaExtensionRegistrationTokenV1 RegisterHostCapability(
            IGalsaViaHostCapabilityProviderV1 provider,
            string ownerGuid,
            Version ownerVersion,
            int abiVersion)
        {
            GalsaViaLoadedExtensionV1 loaded;

            if (_hostCapabilityProvider != null
                || provider == null
                || string.IsNullOrWhiteSpace(ownerGuid)
                || ownerVersion == null
                || abiVersion != 1
                || !_catalog.TryGetLoaded(ownerGuid, out loaded)
                || !IsExactLoadedOwner(provider, ownerVersion, loaded))
            {
                return default(GalsaViaExtensionRegistrationTokenV1);
            }

            GalsaViaExtensionRegistrationTokenV1 token = NextRegistrationToken();
            _hostCapabilityProvider = provider;
            _hostCapabilityOwnerGuid = ownerGuid;
            _hostCapabilityOwnerVersion = ownerVersion;
            _hostCapabilityOwnerAssembly = provider.GetType().Assembly;
            _hostCapabilityRegistrationGeneration = token.Generation;
            return token;
        }

        /// <summary>
        /// Tries the badge slot, then diagnostics, then host capability. Because generations are
        /// unique across slots, at most one slot can match. Returns false when none does, for
        /// example for a default token.
        /// </summary>
        internal bool Unregister(
            GalsaViaExtensionRegistrationTokenV1 token)
        {
            if (UnregisterBadgeContribution(token))
            {
                return true;
            }

            if (UnregisterDiagnostics(token))
            {
                return true;
            }

            return UnregisterHostCapability(token);
        }

        internal bool UnregisterBadgeContribution(
            GalsaViaExtensionRegistrationTokenV1 token)
        {
            // A token clears only the slot whose stored generation it carries. After clearing,
            // that generation is 0, so the same token is refused.
            if (_badgeProvider == null
                || !token.IsValid
                || token.Generation != _badgeRegistrationGeneration)
            {
                return false;
            }

            ClearBadgeProvider();
            return true;
        }

        internal bool UnregisterDiagnostics(
            GalsaViaExtensionRegistrationTokenV1 token)
        {
            if (_diagnosticsProvider == null
                || !token.IsValid
                || token.Generation != _diagnosticsRegistrationGeneration)
            {
                return false;
            }

            ClearDiagnosticsProvider();
            return true;
        }

        internal bool UnregisterHostCapability(
            GalsaViaExtensionRegistrationTokenV1 token)
        {
            if (_hostCapabilityProvider == null
                || !token.IsValid
                || token.Generation != _hostCapabilityRegistrationGeneration)
            {
                return false;
            }

            ClearHostCapabilityProvider();
            return true;
        }

        /// <summary>
        /// Sets the context for both host and badge requests. If either value is not positive, all
        /// four fields become 0, and host requests and badge reads fail until a valid context is
        /// set again.
        /// </summary>
        internal void SetEvidenceContext(
            long lobbyEpoch,
            long evidenceGeneration)
        {
            if (lobbyEpoch <= 0L || evidenceGeneration <= 0L)
            {
                _lobbyEpoch = 0L;
                _evidenceGeneration = 0L;
                _badgeLobbyEpoch = 0L;
                _badgeEvidenceGeneration = 0L;
                return;
            }

            _lobbyEpoch = lobbyEpoch;
            _evidenceGeneration = evidenceGeneration;
            _badgeLobbyEpoch = lobbyEpoch;
            _badgeEvidenceGeneration = evidenceGeneration;
        }

        /// <summary>
        /// Changes only the badge context and leaves the host pair alone. A non-positive value
        /// zeroes just the badge pair.
        /// </summary>
        internal void SetBadgeEvidenceContext(
            long lobbyEpoch,
            long evidenceGeneration)
        {
            if (lobbyEpoch <= 0L || evidenceGeneration <= 0L)
            {
                _badgeLobbyEpoch = 0L;
                _badgeEvidenceGeneration = 0L;
                return;
            }

            _badgeLobbyEpoch = lobbyEpoch;
            _badgeEvidenceGeneration = evidenceGeneration;
        }

        internal bool TryReadBadgeContribution(
            GalsaViaBadgeContributionRequestV1 request,
            long nowUtcTicks,
            out GalsaViaBadgeContributionResponseV1 response)
        {
            response = default(GalsaViaBadgeContributionResponseV1);

            GalsaViaLoadedExtensionV1 loaded;
            // Time window: with now = 100,000,000 ticks, IssuedUtcTicks is accepted from
            // 50,000,000 up to 120,000,000. That is at most 50,000,000 ticks (5 s at 100 ns per
            // tick) in the past and 20,000,000 ticks (2 s) in the future. The live-owner check is
            // done inline here as well.
            if (_badgeProvider == null
                || nowUtcTicks <= 0L
                || request.SteamId == 0UL
                || request.PurrNetId == 0UL
                || request.LobbyEpoch != _badgeLobbyEpoch
                || request.EvidenceGeneration != _badgeEvidenceGeneration
                || request.Nonce <= 0L
                || request.IssuedUtcTicks <= 0L
                || request.IssuedUtcTicks > nowUtcTicks + 20000000L
                || nowUtcTicks - request.IssuedUtcTicks > 50000000L
                || !_catalog.TryGetLoaded(_badgeOwnerGuid, out loaded)
                || !loaded.Loaded
                || loaded.OwnerAssembly != _badgeOwnerAssembly
                || loaded.Version == null
                || !_badgeOwnerVersion.Equals(loaded.Version))
            {
                return false;
            }

            try
            {
                GalsaViaBadgeContributionResponseV1 candidate =
                    _badgeProvider.GetBadgeContribution(request);
                // The answer must echo epoch, generation and nonce, must still be fresh now, and
                // may not claim freshness past issue time plus 50,000,000 ticks. With issued =
                // 90,000,000 and now = 100,000,000, FreshUntilUtcTicks must lie in [100,000,000,
                // 140,000,000].
                if (candidate.LobbyEpoch != request.LobbyEpoch
                    || candidate.EvidenceGeneration != request.EvidenceGeneration
                    || candidate.Nonce != request.Nonce
                    || candidate.FreshUntilUtcTicks < nowUtcTicks
                    || candidate.FreshUntilUtcTicks > request.IssuedUtcTicks
                        + 50000000L)
                {
                    return false;
                }

                response = candidate;
                return true;
            }
            catch
            {
                // Any exception from the provider is swallowed; the out value is reset to default
                // and false is returned.
                response = default(GalsaViaBadgeContributionResponseV1);
                return false;
            }
        }

        /// <summary>
        /// The provider receives the current time only after the live-owner check, and its result
        /// must pass IsValidDiagnosticsSnapshot.
        /// </summary>
        internal bool TryReadDiagnostics(
            long nowUtcTicks,
            out GalsaViaDiagnosticsSnapshotV1 snapshot)
        {
            snapshot = default(GalsaViaDiagnosticsSnapshotV1);

            GalsaViaLoadedExtensionV1 loaded;
            if (_diagnosticsProvider == null
                || nowUtcTicks <= 0L
                || !_catalog.TryGetLoaded(_diagnosticsOwnerGuid, out loaded)
                || !loaded.Loaded
                || loaded.OwnerAssembly != _diagnosticsOwnerAssembly
                || loaded.Version == null
                || !_diagnosticsOwnerVersion.Equals(loaded.Version))
            {
                return false;
            }

            try
            {
                GalsaViaDiagnosticsSnapshotV1 candidate =
                    _diagnosticsProvider.GetSnapshot(nowUtcTicks);
                if (!IsValidDiagnosticsSnapshot(candidate, nowUtcTicks))
                {
                    return false;
                }

                snapshot = candidate;
                return true;
            }
            catch
            {
                snapshot = default(GalsaViaDiagnosticsSnapshotV1);
                return false;
            }
        }

        /// <summary>
        /// Works only when the diagnostics provider also implements IGalsaViaDiagnosticsControlV2.
        /// A provider with only the V1 interface gives false, as does a thrown exception; otherwise
        /// the provider's own bool is returned.
        /// </summary>
        internal bool TrySetDiagnosticsOverlayVisible(bool visible)
        {
            IGalsaViaDiagnosticsControlV2 control;
            if (!TryGetLiveDiagnosticsOwner() ||
                (control = _diagnosticsProvider as IGalsaViaDiagnosticsControlV2) == null)
            {
                return false;
            }

            try
            {
                return control.TrySetOverlayVisible(visible);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads do not require request.IsHost, but the request must still match the current
        /// context and time window, and the owner must still be live.
        /// </summary>
        internal bool TryReadHostCapability(
            GalsaViaHostCapabilityRequestV1 request,
            long nowUtcTicks,
            out GalsaViaHostCapabilitySnapshotV1 snapshot)
        {
            snapshot = default(GalsaViaHostCapabilitySnapshotV1);
            if (!IsValidHostRequest(request, nowUtcTicks, false) || !TryGetLiveHostCapabilityOwner())
            {
                return false;
            }

            try
            {
                GalsaViaHostCapabilitySnapshotV1 candidate =
                    _hostCapabilityProvider.GetSnapshot(request);
                // Needs a defined state other than Unknown, bounded non-blank Title and Summary,
                // an echoed epoch, generation and nonce, a capture time that is positive and at
                // most 20,000,000 ticks ahead of now, and a FreshUntil between now and capture
                // plus 50,000,000. For example, captured = 99,000,000 and now = 100,000,000 allow
                // [100,000,000, 149,000,000].
                if (!Enum.IsDefined(typeof(GalsaViaHostCapabilityStateV1), candidate.State)
                    || candidate.State == GalsaViaHostCapabilityStateV1.Unknown
                    || string.IsNullOrWhiteSpace(candidate.Title)
                    || candidate.Title.Length > 48
                    || string.IsNullOrWhiteSpace(candidate.Summary)
                    || candidate.Summary.Length > 240
                    || candidate.LobbyEpoch != request.LobbyEpoch
                    || candidate.EvidenceGeneration != request.EvidenceGeneration
                    || candidate.Nonce != request.Nonce
                    || candidate.CapturedUtcTicks <= 0L
                    || candidate.CapturedUtcTicks > nowUtcTicks + 20000000L
                    || candidate.FreshUntilUtcTicks < nowUtcTicks
                    || candidate.FreshUntilUtcTicks > candidate.CapturedUtcTicks +
                        50000000L)
                {
                    return false;
                }

                snapshot = candidate;
                return true;
            }
            catch
            {
                snapshot = default(GalsaViaHostCapabilitySnapshotV1);
                return false;
            }
        }

        /// <summary>
        /// Stamps a new request with the current epoch and generation and uses now as the issue
        /// time, so it passes IsValidHostRequest right away while the context is unchanged. The
        /// nonce comes from the caller and is only checked to be positive.
        /// </summary>
        internal bool TryCreateHostCapabilityRequest(
            bool isHost,
            long nonce,
            long nowUtcTicks,
            out GalsaViaHostCapabilityRequestV1 request)
        {
            request = default(GalsaViaHostCapabilityRequestV1);
            if (_lobbyEpoch <= 0L
                || _evidenceGeneration <= 0L
                || nonce <= 0L
                || nowUtcTicks <= 0L)
            {
                return false;
            }

            request = new GalsaViaHostCapabilityRequestV1(
                _lobbyEpoch,
                _evidenceGeneration,
                isHost,
                nonce,
                nowUtcTicks);
            return true;
        }

        /// <summary>
        /// Unlike reads, an action requires IsHost on the request and an action value that is
        /// defined in the enum.
        /// </summary>
        internal bool TryExecuteHostCapability(
            GalsaViaHostCapabilityActionV1 action,
            GalsaViaHostCapabilityRequestV1 request,
            long nowUtcTicks,
            out GalsaViaHostCapabilityReceiptV1 receipt)
        {
            receipt = default(GalsaViaHostCapabilityReceiptV1);
            if (!Enum.IsDefined(typeof(GalsaViaHostCapabilityActionV1), action)
                || !IsValidHostRequest(request, nowUtcTicks, true)
                || !TryGetLiveHostCapabilityOwner())
            {
                return false;
            }

            try
            {
                GalsaViaHostCapabilityReceiptV1 candidate =
                    _hostCapabilityProvider.TryExecute(action, request);
                // The receipt must echo the request and report completion no earlier than the
                // request's issue time and at most 20,000,000 ticks after now. It must also carry
                // a non-blank message of at most 240 characters.
                if (candidate.LobbyEpoch != request.LobbyEpoch
                    || candidate.EvidenceGeneration != request.EvidenceGeneration
                    || candidate.Nonce != request.Nonce
                    || candidate.CompletedUtcTicks < request.IssuedUtcTicks
                    || candidate.CompletedUtcTicks > nowUtcTicks +
                        20000000L
                    || string.IsNullOrWhiteSpace(candidate.Message)
                    || candidate.Message.Length >
                        240)
                {
                    return false;
                }

                receipt = candidate;
                return true;
            }
            catch
            {
                receipt = default(GalsaViaHostCapabilityReceiptV1);
                return false;
            }
        }

        /// <summary>
        /// Shared guard for host reads and actions, where requireHost adds the IsHost check for
        /// actions only. After SetEvidenceContext changes the pair, or Clear zeroes it, requests
        /// created earlier fail here.
        /// </summary>
        private bool IsValidHostRequest(
            GalsaViaHostCapabilityRequestV1 request,
            long nowUtcTicks,
            bool requireHost)
        {
            return _hostCapabilityProvider != null
                && nowUtcTicks > 0L
                && (!requireHost || request.IsHost)
                && request.LobbyEpoch == _lobbyEpoch
                && request.EvidenceGeneration == _evidenceGeneration
                && request.Nonce > 0L
                && request.IssuedUtcTicks > 0L
                && request.IssuedUtcTicks <= nowUtcTicks +
                    20000000L
                && nowUtcTicks - request.IssuedUtcTicks <=
                    50000000L;
        }

        /// <summary>
        /// The catalog must still list the owner guid as loaded, with the same assembly reference
        /// and an equal version as at registration.
        /// </summary>
        private bool TryGetLiveHostCapabilityOwner()
        {
            GalsaViaLoadedExtensionV1 loaded;
            return _hostCapabilityProvider != null
                && _catalog.TryGetLoaded(_hostCapabilityOwnerGuid, out loaded)
                && loaded.Loaded
                && loaded.OwnerAssembly == _hostCapabilityOwnerAssembly
                && loaded.Version != null
                && _hostCapabilityOwnerVersion != null
                && _hostCapabilityOwnerVersion.Equals(loaded.Version);
        }

        internal bool HasLiveHostCapabilityProvider()
        {
            return TryGetLiveHostCapabilityOwner();
        }

        private bool TryGetLiveDiagnosticsOwner()
        {
            GalsaViaLoadedExtensionV1 loaded;
            return _diagnosticsProvider != null
                && _catalog.TryGetLoaded(_diagnosticsOwnerGuid, out loaded)
                && loaded.Loaded
                && loaded.OwnerAssembly == _diagnosticsOwnerAssembly
                && loaded.Version != null
                && _diagnosticsOwnerVersion != null
                && _diagnosticsOwnerVersion.Equals(loaded.Version);
        }

        /// <summary>
        /// Empties all three slots and the whole evidence context. The registration counter is not
        /// reset, so it keeps counting from its last value.
        /// </summary>
        internal void Clear()
        {
            ClearBadgeProvider();
            ClearDiagnosticsProvider();
            ClearHostCapabilityProvider();
            _lobbyEpoch = 0L;
            _evidenceGeneration = 0L;
            _badgeLobbyEpoch = 0L;
            _badgeEvidenceGeneration = 0L;
        }

        /// <summary>
        /// Owner match for providers whose owner assembly is their own type's assembly. The callers
        /// have already rejected a null provider.
        /// </summary>
        private static bool IsExactLoadedOwner(
            object provider,
            Version requestedVersion,
            GalsaViaLoadedExtensionV1 loaded)
        {
            return loaded.Loaded
                && loaded.OwnerAssembly != null
                && object.ReferenceEquals(loaded.OwnerAssembly, provider.GetType().Assembly)
                && loaded.Version != null
                && requestedVersion.Equals(loaded.Version);
        }

        /// <summary>
        /// Same match with an explicitly given assembly, used by the five-argument diagnostics
        /// registration.
        /// </summary>
        private static bool IsExactLoadedOwner(
            Assembly ownerAssembly,
            Version requestedVersion,
            GalsaViaLoadedExtensionV1 loaded)
        {
            return loaded.Loaded
                && loaded.OwnerAssembly != null
                && object.ReferenceEquals(loaded.OwnerAssembly, ownerAssembly)
                && loaded.Version != null
                && requestedVersion.Equals(loaded.Version);
        }

        /// <summary>
        /// If the increment wraps to a non-positive value, the counter restarts at 1, because a
        /// generation of 0 marks a failed registration.
        /// </summary>
        private GalsaViaExtensionRegistrationTokenV1 NextRegistrationToken()
        {
            _registrationGeneration++;
            if (_registrationGeneration <= 0L)
            {
                _registrationGeneration = 1L;
            }

            return new GalsaViaExtensionRegistrationTokenV1(_registrationGeneration);
        }

        private static bool IsValidDiagnosticsSnapshot(
            GalsaViaDiagnosticsSnapshotV1 snapshot,
            long nowUtcTicks)
        {
            if (!Enum.IsDefined(typeof(GalsaViaDiagnosticsOverlayStateV1), snapshot.OverlayState)
                || !Enum.IsDefined(typeof(GalsaViaDiagnosticsFreshnessV1), snapshot.Freshness)
                || snapshot.IntervalMilliseconds < GalsaViaDiagnosticsPolicyV1.MinimumIntervalMilliseconds
                || snapshot.IntervalMilliseconds > GalsaViaDiagnosticsPolicyV1.MaximumIntervalMilliseconds)
            {
                return false;
            }

            bool unavailableState =
                snapshot.OverlayState == GalsaViaDiagnosticsOverlayStateV1.Unavailable;
            bool unavailableFreshness =
                snapshot.Freshness == GalsaViaDiagnosticsFreshnessV1.Unavailable;
            // Unavailable is all or nothing: both state and freshness must be Unavailable and both
            // tick values must be 0. A snapshot with only one of them Unavailable is rejected.
            if (unavailableState || unavailableFreshness)
            {
                return unavailableState
                    && unavailableFreshness
                    && snapshot.CapturedUtcTicks == 0L
                    && snapshot.FreshUntilUtcTicks == 0L;
            }

            // Otherwise the capture time may be at most 20,000,000 ticks ahead of now, and
            // FreshUntil must be positive and at most 50,000,000 ticks after capture.
            if (snapshot.CapturedUtcTicks <= 0L
                || snapshot.CapturedUtcTicks > nowUtcTicks
                    + 20000000L
                || snapshot.FreshUntilUtcTicks <= 0L
                || snapshot.FreshUntilUtcTicks > snapshot.CapturedUtcTicks
                    + 50000000L)
            {
                return false;
            }

            // The stated freshness must agree with the clock. With now = 100,000,000 and
            // FreshUntil = 99,000,000, Stale is accepted and Fresh is rejected; any other defined
            // value fails.
            switch (snapshot.Freshness)
            {
                case GalsaViaDiagnosticsFreshnessV1.Fresh:
                    return snapshot.FreshUntilUtcTicks >= nowUtcTicks;
                case GalsaViaDiagnosticsFreshnessV1.Stale:
                    return snapshot.FreshUntilUtcTicks < nowUtcTicks;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Resets the slot to empty. Its generation becomes 0, which no valid token carries.
        /// </summary>
        private void ClearBadgeProvider()
        {
            _badgeProvider = null;
            _badgeOwnerGuid = string.Empty;
            _badgeOwnerVersion = null;
            _badgeOwnerAssembly = null;
            _badgeRegistrationGeneration = 0L;
        }

        private void ClearDiagnosticsProvider()
        {
            _diagnosticsProvider = null;
            _diagnosticsOwnerGuid = string.Empty;
            _diagnosticsOwnerVersion = null;
            _diagnosticsOwnerAssembly = null;
            _diagnosticsRegistrationGeneration = 0L;
        }

        private void ClearHostCapabilityProvider()
        {
            _hostCapabilityProvider = null;
            _hostCapabilityOwnerGuid = string.Empty;
            _hostCapabilityOwnerVersion = null;
            _hostCapabilityOwnerAssembly = null;
            _hostCapabilityRegistrationGeneration = 0L;
        }
    }
}
