/*
 * Once a second, this controller finds the remote player roots listed by the player panel, sorts
 * them by distance from the local player and asks the policy which ones to hide. For each hidden
 * player it disables renderers, fully culls animators, stops particle emission and mutes
 * positional audio that is not voice. Each component's original value is stored in a dictionary
 * for its type, tagged with the owning root's instance ID, so RestoreRoot, RestoreStale and
 * RestoreAll can put back exactly what was changed. All of this state is static and shared, and
 * the Last* properties expose the counts and a status string from the latest scan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalsaVia.QoLTweaks.Core;
using Steamworks;
using PurrNet;
using UnityEngine;

namespace GalsaVia.QoLTweaks
{
    internal sealed class PlayerRenderSaverController : MonoBehaviour
    {
        /// <summary>
        /// Holds each touched component's original value, keyed by the component. Only the first
        /// value seen is stored, so hiding the same root again every second never overwrites it
        /// with the already-hidden value.
        /// </summary>
        private static readonly Dictionary<Renderer, SavedRendererState> RendererStates = new Dictionary<Renderer, SavedRendererState>();
        private static readonly Dictionary<Animator, SavedAnimatorState> AnimatorStates = new Dictionary<Animator, SavedAnimatorState>();
        private static readonly Dictionary<ParticleSystem, SavedParticleState> ParticleStates = new Dictionary<ParticleSystem, SavedParticleState>();
        private static readonly Dictionary<AudioSource, SavedAudioState> AudioStates = new Dictionary<AudioSource, SavedAudioState>();
        /// <summary>
        /// Holds the component lists for each root instance ID, so GetComponentsInChildren runs
        /// only when a root is first hidden or its ID now maps to a different transform.
        /// </summary>
        private static readonly Dictionary<int, CachedVisualSet> VisualCache = new Dictionary<int, CachedVisualSet>();
        /// <summary>
        /// Holds the root IDs hidden by earlier scans. The policy receives this so it can treat
        /// already-hidden players differently, and RestoreStale uses it to find roots that dropped
        /// out.
        /// </summary>
        private static readonly HashSet<int> HiddenOwners = new HashSet<int>();

        /// <summary>
        /// Uses unscaled time so pausing or changing Time.timeScale does not alter the one-second
        /// rescan cadence.
        /// </summary>
        private float _nextRefreshAt;

        /// <summary>
        /// These diagnostics describe only the most recent scan, and RestoreAll resets the counts
        /// to zero.
        /// </summary>
        internal static int LastHiddenRemotePlayers { get; private set; }
        internal static int LastVisibleRemotePlayers { get; private set; }
        internal static int LastCandidateRemotePlayers { get; private set; }
        internal static int LastSuppressedRenderers { get; private set; }
        internal static string LastRuntimeState { get; private set; } = "not scanned yet";

        private void Update()
        {
            if (Time.unscaledTime < _nextRefreshAt)
                return;

            // The next run is scheduled before Refresh, so a scan that throws still waits a full
            // second before trying again.
            _nextRefreshAt = Time.unscaledTime + 1f;
            try
            {
                Refresh();
            }
            catch (Exception exception)
            {
                LastRuntimeState = "scan failed: " + exception.GetType().Name;
                Plugin.Log?.LogWarning("Player Render Saver scan failed safely: " + exception.GetType().Name + ": " + exception.Message);
                // Every saved change is undone so a partly finished hide cannot leave players
                // invisible until the next successful scan.
                RestoreAll("scan failed; renderers restored");
            }
        }

        private void OnDestroy()
        {
            // The dictionaries are static, so without this restore the components would stay
            // hidden after the controller is gone.
            RestoreAll();
        }

        private static void Refresh()
        {
            if (!Plugin.ShouldApplyPlayerRenderSaver)
            {
                RestoreAll("off");
                return;
            }

            if (!TryGetLocalPosition(out Vector3 localPosition))
            {
                RestoreAll("waiting for local player");
                return;
            }

            // Sorting puts the nearest player first, so the loop index is the distance rank. For
            // example, players at 40 m, 12 m and 25 m get ranks 2, 0 and 1.
            var ordered = CollectRemoteCandidates(localPosition)
                .OrderBy(candidate => candidate.DistanceMeters)
                .ToList();

            LastCandidateRemotePlayers = ordered.Count;
            var hiddenOwnerIds = new HashSet<int>();
            int hiddenPlayers = 0;
            int visiblePlayers = 0;
            for (int index = 0; index < ordered.Count; index++)
            {
                var candidate = ordered[index];
                // The policy receives the distance, the rank, the locked radius, the
                // visible-player cap and whether this root was hidden before this scan.
                bool hide = PlayerRenderSaverPolicy.ShouldHideRemotePlayer(
                    candidate.DistanceMeters,
                    index,
                    Plugin.LockedPlayerRenderSaverRadiusMeters,
                    Plugin.LockedPlayerRenderSaverMaxVisiblePlayers,
                    HiddenOwners.Contains(candidate.Root.GetInstanceID()));

                int ownerId = candidate.Root.GetInstanceID();
                if (hide)
                {
                    hiddenOwnerIds.Add(ownerId);
                    HideRoot(candidate.Root, ownerId);
                    hiddenPlayers++;
                }
                else
                {
                    // Restores whatever this root had saved; nothing happens for a root that was
                    // never hidden.
                    RestoreRoot(ownerId);
                    visiblePlayers++;
                }
            }

            // Restores roots that were hidden earlier but were not chosen or not present this
            // scan, such as a player who left.
            RestoreStale(hiddenOwnerIds);
            LastHiddenRemotePlayers = hiddenPlayers;
            LastVisibleRemotePlayers = visiblePlayers;
            // Counts every saved renderer across all hidden roots.
            LastSuppressedRenderers = RendererStates.Count;
            // If players were selected but no renderers were saved, the chosen roots had no
            // Renderer components beneath them.
            LastRuntimeState = ordered.Count == 0
                ? "no remote player roots found"
                : hiddenPlayers == 0
                    ? "active; every remote player is inside the current budgets"
                    : LastSuppressedRenderers == 0
                        ? "players selected for hiding, but no avatar renderers were found under their panel roots"
                        : "active; avatar renderers suppressed";
        }

        /// <summary>
        /// The status string records whether the feature is currently enabled.
        /// </summary>
        internal static void RestoreAll()
        {
            RestoreAll(Plugin.ShouldApplyPlayerRenderSaver ? "restored" : "off");
        }

        private static void RestoreAll(string runtimeState)
        {
            // Loops over a snapshot, and the null checks skip components whose objects were
            // destroyed, because Unity's overloaded equality reports those as null.
            foreach (var kvp in RendererStates.ToArray())
            {
                var renderer = kvp.Key;
                if (renderer != null)
                    renderer.enabled = kvp.Value.Enabled;
            }
            foreach (var kvp in AnimatorStates.ToArray())
            {
                var animator = kvp.Key;
                if (animator != null)
                    animator.cullingMode = kvp.Value.CullingMode;
            }
            foreach (var kvp in ParticleStates.ToArray())
            {
                var particle = kvp.Key;
                if (particle != null)
                {
                    var emission = particle.emission;
                    emission.enabled = kvp.Value.EmissionEnabled;
                }
            }
            foreach (var kvp in AudioStates.ToArray())
            {
                var audio = kvp.Key;
                if (audio != null)
                    audio.mute = kvp.Value.Muted;
            }

            // Everything is forgotten after restoring, so the next scan rebuilds the cache and
            // saves fresh original values.
            RendererStates.Clear();
            AnimatorStates.Clear();
            ParticleStates.Clear();
            AudioStates.Clear();
            VisualCache.Clear();
            HiddenOwners.Clear();
            LastHiddenRemotePlayers = 0;
            LastVisibleRemotePlayers = 0;
            LastCandidateRemotePlayers = 0;
            LastSuppressedRenderers = 0;
            LastRuntimeState = runtimeState;
        }

        private static IEnumerable<RemotePlayerRenderCandidate> CollectRemoteCandidates(Vector3 localPosition)
        {
            // As a lazy iterator, this runs only when Refresh enumerates it. It yields nothing
            // when the panel or its transform list is missing or empty.
            var panel = NetworkSingleton<PlayerPanelController>.I;
            if (panel?.PlayerTransforms == null || panel.PlayerTransforms.Count == 0)
                yield break;

            string localSteamId = GetLocalSteamId();
            int count = panel.PlayerTransforms.Count;
            for (int index = 0; index < count; index++)
            {
                var networkTransform = panel.PlayerTransforms[index];
                var transform = networkTransform != null ? networkTransform.transform : null;
                if (transform == null)
                    continue;

                // Steam IDs are read at the same index as the transforms. A missing or shorter
                // list gives an empty ID, which never matches a non-empty local ID, so that entry
                // stays a candidate.
                string steamId = panel.PlayerSteamIDs != null && index < panel.PlayerSteamIDs.Count
                    ? panel.PlayerSteamIDs[index]
                    : string.Empty;
                // When the local Steam ID could not be read, no entry is skipped by ID.
                if (!string.IsNullOrEmpty(localSteamId) && string.Equals(steamId, localSteamId, StringComparison.Ordinal))
                    continue;

                yield return new RemotePlayerRenderCandidate(transform, Vector3.Distance(localPosition, transform.position));
            }
        }

        private static bool TryGetLocalPosition(out Vector3 position)
        {
            // Any exception from the manager lookup counts as no local player, and Refresh then
            // restores everything.
            position = Vector3.zero;
            try
            {
                var tcm = NetworkSingleton<TextChannelManager>.I;
                if (tcm?.MainPlayer == null)
                    return false;
                position = tcm.MainPlayer.position;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static string GetLocalSteamId()
        {
            try
            {
                // Formats the 64-bit Steam ID as a decimal string. Any exception yields an empty
                // string, which turns off the local-player check in CollectRemoteCandidates.
                return ((ulong)SteamUser.GetSteamID()).ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        private static void HideRoot(Transform root, int ownerId)
        {
            // Gets the components from the cache, or from a fresh hierarchy scan on a miss.
            var visuals = GetOrCreateVisualSet(root, ownerId);
            foreach (var renderer in visuals.Renderers)
            {
                if (renderer == null)
                    continue;
                // Saving only when no entry exists keeps the true original across repeated hides
                // of the same root.
                if (!RendererStates.ContainsKey(renderer))
                    RendererStates[renderer] = new SavedRendererState(renderer.enabled, ownerId);
                renderer.enabled = false;
            }

            foreach (var animator in visuals.Animators)
            {
                if (animator == null)
                    continue;
                if (!AnimatorStates.ContainsKey(animator))
                    AnimatorStates[animator] = new SavedAnimatorState(animator.cullingMode, ownerId);
                // CullCompletely stops animation updates for the hidden avatar, and RestoreRoot
                // later puts the saved mode back.
                animator.cullingMode = AnimatorCullingMode.CullCompletely;
            }

            foreach (var particle in visuals.Particles)
            {
                if (particle == null)
                    continue;
                if (!ParticleStates.ContainsKey(particle))
                    ParticleStates[particle] = new SavedParticleState(particle.emission.enabled, ownerId);
                // The emission module is a handle, so setting enabled on this local copy writes
                // through to the particle system.
                var emission = particle.emission;
                emission.enabled = false;
            }

            foreach (var audio in visuals.AudioSources)
            {
                // Essential audio is never saved or muted, so restoring never touches it either.
                if (audio == null || IsEssentialAudio(audio))
                    continue;
                if (!AudioStates.ContainsKey(audio))
                    AudioStates[audio] = new SavedAudioState(audio.mute, ownerId);
                audio.mute = true;
            }

            // Marks the root as hidden so the next scan tells the policy it was already hidden.
            HiddenOwners.Add(ownerId);
        }

        /// <summary>
        /// A source counts as essential when it is 2D (spatialBlend at most 0.01). It also counts
        /// when its own name or one of up to five ancestors' names contains voice, vivox or speech,
        /// ignoring case.
        /// </summary>
        private static bool IsEssentialAudio(AudioSource audio)
        {
            if (audio.spatialBlend <= 0.01f)
                return true;

            var transform = audio.transform;
            // Depths 0 to 5 cover the source's own transform plus five parents, and the walk stops
            // early at the scene root.
            for (int depth = 0; transform != null && depth < 6; depth++, transform = transform.parent)
            {
                string name = transform.name ?? string.Empty;
                if (name.IndexOf("voice", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("vivox", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("speech", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Restores and forgets every saved component whose OwnerId matches, then unmarks the root.
        /// Entries whose component was destroyed are still removed.
        /// </summary>
        private static void RestoreRoot(int ownerId)
        {
            foreach (var kvp in RendererStates.ToArray())
            {
                if (kvp.Value.OwnerId != ownerId)
                    continue;
                if (kvp.Key != null)
                    kvp.Key.enabled = kvp.Value.Enabled;
                RendererStates.Remove(kvp.Key);
            }
            foreach (var kvp in AnimatorStates.ToArray())
            {
                if (kvp.Value.OwnerId != ownerId)
                    continue;
                if (kvp.Key != null)
                    kvp.Key.cullingMode = kvp.Value.CullingMode;
                AnimatorStates.Remove(kvp.Key);
            }
            RestoreOwnedParticles(ownerId);
            RestoreOwnedAudio(ownerId);
            HiddenOwners.Remove(ownerId);
        }

        private static void RestoreStale(HashSet<int> hiddenOwnerIds)
        {
            // Drops renderer entries whose component was destroyed or whose owner is not hidden
            // this scan, restoring the live ones.
            foreach (var kvp in RendererStates.ToArray())
            {
                if (kvp.Key != null && hiddenOwnerIds.Contains(kvp.Value.OwnerId))
                    continue;
                if (kvp.Key != null)
                    kvp.Key.enabled = kvp.Value.Enabled;
                RendererStates.Remove(kvp.Key);
            }
            // Restores whole roots that are no longer hidden, which also clears their animator,
            // particle and audio entries.
            foreach (int ownerId in HiddenOwners.ToArray())
            {
                if (!hiddenOwnerIds.Contains(ownerId))
                    RestoreRoot(ownerId);
            }
            // Evicts cache entries whose root transform has been destroyed.
            foreach (int ownerId in VisualCache.Keys.ToArray())
            {
                if (VisualCache[ownerId].Root == null)
                    VisualCache.Remove(ownerId);
            }
        }

        private static CachedVisualSet GetOrCreateVisualSet(Transform root, int ownerId)
        {
            // A cached set is reused only while it still points at the same transform; otherwise
            // the hierarchy is rescanned and the entry replaced.
            if (VisualCache.TryGetValue(ownerId, out var cached) && cached.Root == root)
                return cached;

            // Passing true includes components on inactive child objects, so they are hidden and
            // restored as well.
            cached = new CachedVisualSet(
                root,
                root.GetComponentsInChildren<Renderer>(true),
                root.GetComponentsInChildren<Animator>(true),
                root.GetComponentsInChildren<ParticleSystem>(true),
                root.GetComponentsInChildren<AudioSource>(true));
            VisualCache[ownerId] = cached;
            return cached;
        }

        private static void RestoreOwnedParticles(int ownerId)
        {
            foreach (var kvp in ParticleStates.ToArray())
            {
                if (kvp.Value.OwnerId != ownerId)
                    continue;
                if (kvp.Key != null)
                {
                    var emission = kvp.Key.emission;
                    emission.enabled = kvp.Value.EmissionEnabled;
                }
                ParticleStates.Remove(kvp.Key);
            }
        }

        private static void RestoreOwnedAudio(int ownerId)
        {
            foreach (var kvp in AudioStates.ToArray())
            {
                if (kvp.Value.OwnerId != ownerId)
                    continue;
                if (kvp.Key != null)
                    kvp.Key.mute = kvp.Value.Muted;
                AudioStates.Remove(kvp.Key);
            }
        }

        /// <summary>
        /// Pairs a remote player's root transform with its straight-line distance from the local
        /// player at scan time.
        /// </summary>
        private readonly struct RemotePlayerRenderCandidate
        {
            public RemotePlayerRenderCandidate(Transform root, float distanceMeters)
            {
                Root = root;
                DistanceMeters = distanceMeters;
            }

            public Transform Root { get; }
            public float DistanceMeters { get; }
        }

        /// <summary>
        /// Each saved-state struct carries the owning root's instance ID, so a restore can pick out
        /// one player's components.
        /// </summary>
        private readonly struct SavedRendererState
        {
            public SavedRendererState(bool enabled, int ownerId)
            {
                Enabled = enabled;
                OwnerId = ownerId;
            }

            public bool Enabled { get; }
            public int OwnerId { get; }
        }

        private readonly struct SavedAnimatorState
        {
            public SavedAnimatorState(AnimatorCullingMode cullingMode, int ownerId)
            {
                CullingMode = cullingMode;
                OwnerId = ownerId;
            }

            public AnimatorCullingMode CullingMode { get; }
            public int OwnerId { get; }
        }

        private readonly struct SavedParticleState
        {
            public SavedParticleState(bool emissionEnabled, int ownerId)
            {
                EmissionEnabled = emissionEnabled;
                OwnerId = ownerId;
            }

            public bool EmissionEnabled { get; }
            public int OwnerId { get; }
        }

        private readonly struct SavedAudioState
        {
            public SavedAudioState(bool muted, int ownerId)
            {
                Muted = muted;
                OwnerId = ownerId;
            }

            public bool Muted { get; }
            public int OwnerId { get; }
        }

        /// <summary>
        /// Holds the components found under one root when the set was built. Children added later
        /// are not included until the entry is replaced.
        /// </summary>
        private sealed class CachedVisualSet
        {
            public CachedVisualSet(Transform root, Renderer[] renderers, Animator[] animators, ParticleSystem[] particles, AudioSource[] audioSources)
            {
                Root = root;
                Renderers = renderers;
                Animators = animators;
                Particles = particles;
                AudioSources = audioSources;
            }

            public Transform Root { get; }
            public Renderer[] Renderers { get; }
            public Animator[] Animators { get; }
            public ParticleSystem[] Particles { get; }
            public AudioSource[] AudioSources { get; }
        }
    }
}
