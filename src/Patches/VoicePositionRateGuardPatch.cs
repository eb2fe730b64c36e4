using System;
using System.Collections.Generic;
using System.Reflection;
using GalsaVia.QoLTweaks.Core;
using HarmonyLib;
using UnityEngine;

namespace GalsaVia.QoLTweaks.Patches
{
    /// <summary>
    /// Fail-open native Vivox service safety guard.
    ///
    /// VivoxServiceInternal.Set3DPosition synchronously calls the native participant position
    /// service. In huge meetings Unity can reach that path for the same talking participant
    /// many times per frame, which floods the real-time render thread and can freeze the app.
    ///
    /// The original participant object is weakly referenced, so a dead/reused Unity GameObject
    /// is never committed to another participant. At most four position samples are forwarded
    /// per second per object. A moving participant therefore keeps updating 250-ms spatial
    /// audio, while a stopped one is not re-sent every frame. Voice identities are never logged.
    /// </summary>
    [HarmonyPatch]
    internal static class VoicePositionRateGuardPatch
    {
        private sealed class PositionState
        {
            internal WeakReference Participant;
            internal float LastSeenAt;
            /// <summary>
            /// -1 marks a participant never forwarded.
            /// </summary>
            internal float LastForwardedAt = -1f;
            internal string Channel = string.Empty;
        }

        /// <summary>
        /// When this cap is reached one entry, the most recently seen, is evicted, so the other
        /// tracked participants keep their intervals.
        /// </summary>
        private const int MaximumTrackedObjects = 64;
        private const float StaleStateSeconds = 30f;

        private static readonly Dictionary<int, PositionState> States =
            new Dictionary<int, PositionState>();
        private static MethodBase _targetMethod;
        private static bool _targetResolutionAttempted;
        private static float _nextPruneAt;
        private static bool _activationLogged;
        private static readonly object TargetResolutionSync = new object();

        [HarmonyPrepare]
        private static bool Prepare()
        {
            // Returning false makes Harmony skip this patch, leaving the native method unpatched.
            bool available = TargetMethod() != null;
            if (!available)
            {
                Plugin.Log?.LogWarning(
                    "Vivox 3D-position rate guard is unavailable on this game build; " +
                    "the original call path remains untouched.");
            }
            return available;
        }

        [HarmonyTargetMethod]
        private static MethodBase TargetMethod()
        {
            // Prepare and Harmony both call this. The lock and flag keep the lookup to a single
            // run, and a null result is cached too.
            lock (TargetResolutionSync)
            {
                if (_targetResolutionAttempted)
                    return _targetMethod;

                try
                {
                    Type service = AccessTools.TypeByName("Unity.Services.Vivox.VivoxServiceInternal");
                    if (service != null)
                    {
                        _targetMethod = AccessTools.Method(
                            service,
                            "Set3DPosition",
                            new[] { typeof(GameObject), typeof(string), typeof(bool) });
                    }
                }
                finally
                {
                    // Set in finally, so later calls return the cached result instead of retrying.
                    _targetResolutionAttempted = true;
                }
                return _targetMethod;
            }
        }

        [HarmonyPrefix]
        private static bool Prefix(GameObject participantObject, string channelName)
        {
            // An unbound or disabled setting passes every call through.
            if (Plugin.EnableVivoxPositionRateGuard == null ||
                !Plugin.EnableVivoxPositionRateGuard.Value)
            {
                return true;
            }
            if (participantObject == null || string.IsNullOrWhiteSpace(channelName))
                return true;

            // realtimeSinceStartup is not affected by timeScale, so the 4 Hz limit holds even when
            // game time is paused.
            float now = Time.realtimeSinceStartup;
            PruneIfNeeded(now);
            // Instance IDs can be reused after an object is destroyed, so the entry is checked
            // against the weak reference before reuse.
            int key = participantObject.GetInstanceID();
            if (!States.TryGetValue(key, out PositionState state) ||
                state.Participant == null ||
                !ReferenceEquals(state.Participant.Target, participantObject))
            {
                if (!States.ContainsKey(key) && States.Count >= MaximumTrackedObjects)
                    EvictMostRecentlySeen();
                state = new PositionState
                {
                    Participant = new WeakReference(participantObject)
                };
                States[key] = state;
            }

            // Updated even for suppressed calls, so an active participant is never pruned as
            // stale.
            state.LastSeenAt = now;
            // The 0.25 s minimum interval gives the 4 Hz rate.
            if (!VoicePositionRatePolicy.ShouldForward(
                    now, state.LastForwardedAt, channelName, state.Channel, VoicePositionRatePolicy.DefaultMinimumIntervalSeconds))
            {
                if (!_activationLogged)
                {
                    // Logged once per session.
                    _activationLogged = true;
                    Plugin.Log?.LogInfo(
                        "Vivox 3D-position safety guard active: coalescing the game's " +
                        "per-frame requests to 4 Hz; exact voice identities remain private.");
                }
                return false;
            }

            state.LastForwardedAt = now;
            state.Channel = channelName;
            return true;
        }

        private static void EvictMostRecentlySeen()
        {
            // Stale and dead entries are pruned first, so this only runs when all are active.
            int victim = 0;
            bool found = false;
            float latest = float.MinValue;
            foreach (KeyValuePair<int, PositionState> pair in States)
            {
                float seen = pair.Value != null ? pair.Value.LastSeenAt : float.MaxValue;
                if (!found || seen > latest)
                {
                    found = true;
                    latest = seen;
                    victim = pair.Key;
                }
            }
            if (found)
                States.Remove(victim);
        }

        private static void PruneIfNeeded(float now)
        {
            // Prunes at most every 10 s, unless the table is full.
            if (now < _nextPruneAt && States.Count < MaximumTrackedObjects)
                return;

            _nextPruneAt = now + 10f;
            List<int> remove = new List<int>();
            foreach (KeyValuePair<int, PositionState> pair in States)
            {
                PositionState state = pair.Value;
                // Removes entries whose object is gone or that have not been seen for more than 30
                // s.
                if (state == null || state.Participant == null ||
                    !state.Participant.IsAlive ||
                    now - state.LastSeenAt > StaleStateSeconds)
                {
                    remove.Add(pair.Key);
                }
            }
            // Removal happens after the loop because changing a Dictionary during foreach throws.
            foreach (int key in remove)
                States.Remove(key);
        }
    }
}
