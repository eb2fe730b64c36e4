/*
 * Exposes the public extension registry: other plugins register badge, diagnostics and
 * host-capability providers and get tokens back to unregister them. The host side uses the
 * internal members to set lobby and badge evidence context, read badge contributions and
 * diagnostics snapshots, and read or execute host capabilities. Every call after construction
 * takes the one Sync lock before touching Core, so all registry state lives in the core and is
 * only reached serially. The core resolves owners through a catalog backed by the BepInEx
 * chainloader. Dynamic variants accept static delegates over long arrays and hand back the
 * registration generation as a plain long, with 0 meaning the delegate was rejected.
 */
using System;
using System.Reflection;
using BepInEx;
using GalsaVia.QoLTweaks.Contracts;
using BepInEx.Bootstrap;
using UnityEngine;

namespace GalsaVia.QoLTweaks
{
    public static class GalsaViaExtensionRegistry
    {
        private static readonly object Sync = new object();
        /// <summary>
        /// Built once per process with the chainloader-backed catalog; ClearAll empties it but
        /// never replaces it.
        /// </summary>
        private static readonly GalsaViaExtensionRegistryCore Core = new GalsaViaExtensionRegistryCore(new ChainloaderExtensionCatalog());

        public static GalsaViaExtensionRegistrationTokenV1 RegisterBadgeContributionV1(
            IGalsaViaBadgeContributionV1 provider,
            string ownerGuid,
            Version ownerVersion,
            int abiVersion)
        {
            lock (Sync) { return Core.RegisterBadgeContribution(provider, ownerGuid, ownerVersion, abiVersion); }
        }

        public static bool UnregisterBadgeContributionV1(GalsaViaExtensionRegistrationTokenV1 token)
        {
            lock (Sync) { return Core.UnregisterBadgeContribution(token); }
        }

        public static GalsaViaExtensionRegistrationTokenV1 RegisterDiagnosticsProviderV1(
            IGalsaViaDiagnosticsProviderV1 provider,
            string ownerGuid,
            Version ownerVersion,
            int abiVersion)
        {
            lock (Sync) { return Core.RegisterDiagnostics(provider, ownerGuid, ownerVersion, abiVersion); }
        }

        public static bool UnregisterDiagnosticsProviderV1(GalsaViaExtensionRegistrationTokenV1 token)
        {
            lock (Sync) { return Core.UnregisterDiagnostics(token); }
        }

        public static GalsaViaExtensionRegistrationTokenV1 RegisterHostCapabilityProviderV1(
            IGalsaViaHostCapabilityProviderV1 provider,
            string ownerGuid,
            Version ownerVersion,
            int abiVersion)
        {
            lock (Sync) { return Core.RegisterHostCapability(provider, ownerGuid, ownerVersion, abiVersion); }
        }

        public static bool UnregisterHostCapabilityProviderV1(GalsaViaExtensionRegistrationTokenV1 token)
        {
            lock (Sync) { return Core.UnregisterHostCapability(token); }
        }

        // Registration through a static delegate over scalar arrays, so the
        // producer does not need to share the contract value types.
        public static long RegisterDiagnosticsProviderDynamicV1(
            Func<long, long[]> provider,
            string ownerGuid,
            Version ownerVersion,
            int abiVersion)
        {
            // Rejects null, instance-bound or closed delegates and methods without a declaring
            // type, returning 0 before any registration is attempted.
            if (provider == null || provider.Target != null || !provider.Method.IsStatic
                || provider.Method.DeclaringType == null) return 0;
            // The declaring assembly of the static method is passed to the core alongside the
            // owner identity for its registration checks.
            Assembly providerAssembly = provider.Method.DeclaringType.Assembly;
            lock (Sync)
            {
                // The adapter wraps the delegate so the core only sees the ordinary diagnostics
                // contract; only the token's Generation crosses back to the caller.
                return Core.RegisterDiagnostics(
                    new DynamicDiagnosticsProvider(provider), ownerGuid, ownerVersion, abiVersion, providerAssembly).Generation;
            }
        }

        public static bool UnregisterDiagnosticsProviderDynamicV1(long generation)
        {
            lock (Sync)
            {
                // The generation is rewrapped in a token, so this removes the same registration
                // that the matching register call returned.
                return Core.UnregisterDiagnostics(new GalsaViaExtensionRegistrationTokenV1(generation));
            }
        }

        public static long RegisterDiagnosticsProviderDynamicV2(
            Func<long, long[]> provider,
            Func<bool, bool> overlayVisibilitySetter,
            string ownerGuid,
            Version ownerVersion,
            int abiVersion)
        {
            // Both delegates must be static, non-null, and declared in the same assembly; any
            // mismatch returns 0 and nothing is registered.
            if (provider == null || overlayVisibilitySetter == null
                || provider.Target != null || overlayVisibilitySetter.Target != null
                || !provider.Method.IsStatic || !overlayVisibilitySetter.Method.IsStatic
                || provider.Method.DeclaringType == null || overlayVisibilitySetter.Method.DeclaringType == null
                || provider.Method.DeclaringType.Assembly != overlayVisibilitySetter.Method.DeclaringType.Assembly)
                return 0;
            Assembly providerAssembly = provider.Method.DeclaringType.Assembly;
            lock (Sync)
            {
                return Core.RegisterDiagnostics(
                    new DynamicDiagnosticsProvider(provider, overlayVisibilitySetter),
                    ownerGuid, ownerVersion, abiVersion, providerAssembly).Generation;
            }
        }

        /// <summary>
        /// Sets the context the core uses for diagnostics and host evidence; badge presentation has
        /// its own context set separately below.
        /// </summary>
        internal static void BeginLobby(long lobbyEpoch, long evidenceGeneration)
        {
            lock (Sync)
            {
                Core.SetEvidenceContext(lobbyEpoch, evidenceGeneration);
            }
        }

        internal static void BeginBadgePresentation(long lobbyEpoch, long evidenceGeneration)
        {
            lock (Sync)
            {
                Core.SetBadgeEvidenceContext(lobbyEpoch, evidenceGeneration);
            }
        }

        internal static bool TryReadBadgeContribution(
            GalsaViaBadgeContributionRequestV1 request,
            long nowUtcTicks,
            out GalsaViaBadgeContributionResponseV1 response)
        {
            lock (Sync)
            {
                return Core.TryReadBadgeContribution(request, nowUtcTicks, out response);
            }
        }

        internal static bool TryReadDiagnostics(
            long nowUtcTicks,
            out GalsaViaDiagnosticsSnapshotV1 snapshot)
        {
            lock (Sync)
            {
                return Core.TryReadDiagnostics(nowUtcTicks, out snapshot);
            }
        }

        internal static bool TrySetDiagnosticsOverlayVisible(bool visible)
        {
            lock (Sync)
            {
                return Core.TrySetDiagnosticsOverlayVisible(visible);
            }
        }

        internal static bool TryReadHostCapability(
            bool isHost,
            long nonce,
            long nowUtcTicks,
            out GalsaViaHostCapabilitySnapshotV1 snapshot)
        {
            lock (Sync)
            {
                // The snapshot is defaulted first so a false return still leaves it initialised.
                snapshot = default(GalsaViaHostCapabilitySnapshotV1);
                // Request creation gates the read: if the core will not issue a request for this
                // host state, nonce and time, the provider is never consulted.
                return Core.TryCreateHostCapabilityRequest(isHost, nonce, nowUtcTicks, out GalsaViaHostCapabilityRequestV1 request)
                    && Core.TryReadHostCapability(request, nowUtcTicks, out snapshot);
            }
        }

        internal static bool TryExecuteHostCapability(
            GalsaViaHostCapabilityActionV1 action,
            bool isHost,
            long nonce,
            long nowUtcTicks,
            out GalsaViaHostCapabilityReceiptV1 receipt)
        {
            lock (Sync)
            {
                receipt = default(GalsaViaHostCapabilityReceiptV1);
                // Same gating as the read path; the action only runs once a request has been
                // created for this call.
                return Core.TryCreateHostCapabilityRequest(isHost, nonce, nowUtcTicks, out GalsaViaHostCapabilityRequestV1 request)
                    && Core.TryExecuteHostCapability(action, request, nowUtcTicks, out receipt);
            }
        }

        internal static bool HasLiveHostCapabilityProvider()
        {
            lock (Sync) { return Core.HasLiveHostCapabilityProvider(); }
        }

        internal static void ClearLobbyState()
        {
            lock (Sync)
            {
                // Zero epoch and generation are written to both contexts, leaving the
                // registrations themselves in place; ClearAll is the call that empties the core.
                Core.SetEvidenceContext(0, 0);
                Core.SetBadgeEvidenceContext(0, 0);
            }
        }

        internal static void ClearAll()
        {
            lock (Sync) { Core.Clear(); }
        }

        private sealed class ChainloaderExtensionCatalog : IGalsaViaLoadedExtensionCatalogV1
        {
            public bool TryGetLoaded(string pluginGuid, out GalsaViaLoadedExtensionV1 extension)
            {
                extension = default(GalsaViaLoadedExtensionV1);
                // A blank GUID, an unknown plugin, a plugin without a live instance or one lacking
                // a version all report not loaded.
                if (string.IsNullOrWhiteSpace(pluginGuid) || !Chainloader.PluginInfos.TryGetValue(pluginGuid, out PluginInfo info)
                    || info?.Instance == null || info.Metadata?.Version == null)
                    return false;
                // The assembly comes from the live plugin instance's type, not from the metadata.
                var assembly = info.Instance.GetType().Assembly;
                extension = new GalsaViaLoadedExtensionV1(assembly, info.Metadata.Version, true);
                return true;
            }
        }

        // Adapts a static scalar-array delegate to the diagnostics contract,
        // checking the payload against the public ABI bounds.
        private sealed class DynamicDiagnosticsProvider : IGalsaViaDiagnosticsProviderV1, IGalsaViaDiagnosticsControlV2
        {
            /// <summary>
            /// Fixed payload shape: overlay state, freshness, refresh interval in milliseconds,
            /// then two values passed through unchecked.
            /// </summary>
            const int PayloadLength = 5;
            private readonly Func<long, long[]> _provider;
            /// <summary>
            /// Null for V1 registrations, which have no overlay control.
            /// </summary>
            private readonly Func<bool, bool> _overlayVisibilitySetter;
            internal DynamicDiagnosticsProvider(Func<long, long[]> provider, Func<bool, bool> overlayVisibilitySetter = null)
            {
                _provider = provider ?? throw new ArgumentNullException(nameof(provider));
                _overlayVisibilitySetter = overlayVisibilitySetter;
            }
            public GalsaViaDiagnosticsSnapshotV1 GetSnapshot(long nowUtcTicks)
            {
                long[] payload = _provider(nowUtcTicks);
                // Example: {1, 2, interval, a, b} passes only if the interval lies within the
                // policy's bounds; a length of 4, or a state of 3 or -1, throws instead of
                // producing a snapshot.
                if (payload == null || payload.Length != PayloadLength || payload[0] < 0 || payload[0] > 2
                    || payload[1] < 0 || payload[1] > 2 || payload[2] < GalsaViaDiagnosticsPolicyV1.MinimumIntervalMilliseconds || payload[2] > GalsaViaDiagnosticsPolicyV1.MaximumIntervalMilliseconds)
                    throw new InvalidOperationException("Diagnostics payload failed the public ABI bounds.");
                // Elements 0 and 1 are cast straight to the enums after the 0 to 2 range check,
                // and the interval is narrowed to int only once it has passed the policy bounds.
                return new GalsaViaDiagnosticsSnapshotV1(
                    (GalsaViaDiagnosticsOverlayStateV1)payload[0],
                    (GalsaViaDiagnosticsFreshnessV1)payload[1],
                    (int)payload[2],
                    payload[3],
                    payload[4]);
            }
            public bool TrySetOverlayVisible(bool visible)
            {
                // Returns false without calling anything when no setter was supplied, otherwise
                // whatever the setter reports.
                return _overlayVisibilitySetter != null && _overlayVisibilitySetter(visible);
            }
        }
    }
}
