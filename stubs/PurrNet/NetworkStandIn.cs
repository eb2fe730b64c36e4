// Stand-in host control for PurrNet (PurrNet networking): starts a loopback host or client session, adds/removes peers and records what is sent to them.
using System;
using System.Collections.Generic;
using PurrNet.Steam;
using PurrNet.Transports;
using Steamworks;
using UnityEngine;

namespace PurrNet
{
    public static class NetworkStandIn
    {
        private const float DefaultRoundTripSeconds = 0.05f;

        private static readonly List<(string channel, object payload)> SentLog = new List<(string channel, object payload)>();
        private static readonly Dictionary<ulong, PlayerID> Connections = new Dictionary<ulong, PlayerID>();
        private static ulong _nextConnection = 1;

        public static float RoundTripSeconds { get; set; } = DefaultRoundTripSeconds;

        public static IReadOnlyList<(string channel, object payload)> Sent => SentLog;

        /// <summary>Raised for each broadcast, after it is logged, so a host can deliver it to the other peers.</summary>
        public static event Action<string, object> Delivered;

        /// <summary>Starts this peer as server and client; the local player connects first.</summary>
        public static PlayerID StartHost(ulong localSteamId)
        {
            NetworkManager manager = Begin();
            manager.serverState = ConnectionState.Connected;
            manager.clientState = ConnectionState.Connected;
            PlayerID local = Connect(localSteamId);
            manager.players.localPlayerId = local;
            return local;
        }

        /// <summary>Connects this peer as a client to the host's server; the host is the first player.</summary>
        public static PlayerID StartClient(ulong localSteamId, ulong hostSteamId)
        {
            NetworkManager manager = Begin();
            manager.clientState = ConnectionState.Connected;
            Connect(hostSteamId);
            PlayerID local = Connect(localSteamId);
            manager.players.localPlayerId = local;
            return local;
        }

        public static PlayerID AddRemotePlayer(ulong steamId) => Connect(steamId);

        public static void RemoveRemotePlayer(ulong steamId)
        {
            if (Connections.Remove(steamId, out PlayerID player) && NetworkManager.main != null)
            {
                NetworkManager.main.players.players.Remove(player);
                (NetworkManager.main.transport as SteamTransport)?.steamIds.Remove(player);
            }
        }

        /// <summary>The connection drops: both sides go Disconnected and the player list empties.</summary>
        public static void Disconnect()
        {
            NetworkManager manager = NetworkManager.main;
            Connections.Clear();
            if (manager == null)
            {
                return;
            }
            manager.serverState = ConnectionState.Disconnected;
            manager.clientState = ConnectionState.Disconnected;
            manager.players.players.Clear();
            manager.players.localPlayerId = null;
            (manager.transport as SteamTransport)?.steamIds.Clear();
        }

        /// <summary>
        /// Nothing goes over a network here. The payload is only added to Sent and passed to the
        /// Delivered handlers, synchronously on the calling thread and in broadcast order.
        /// </summary>
        public static void Broadcast(string channel, object payload)
        {
            SentLog.Add((channel, payload));
            Delivered?.Invoke(channel, payload);
        }

        public static void Reset()
        {
            Disconnect();
            if (NetworkManager.main != null)
            {
                UnityEngine.Object.Destroy(NetworkManager.main.gameObject);
            }
            NetworkManager.Forget();
            _nextConnection = 1;
            SentLog.Clear();
            Delivered = null;
            RoundTripSeconds = DefaultRoundTripSeconds;
        }

        private static NetworkManager Begin()
        {
            Disconnect();
            _nextConnection = 1;
            NetworkManager manager = NetworkManager.GetOrCreate();
            if (manager.transport == null)
            {
                manager.transport = manager.gameObject.AddComponent<SteamTransport>();
            }
            return manager;
        }

        private static PlayerID Connect(ulong steamId)
        {
            NetworkManager manager = NetworkManager.main ?? throw new InvalidOperationException("No session: call StartHost or StartClient first.");
            if (Connections.TryGetValue(steamId, out PlayerID existing))
            {
                return existing;
            }
            var player = new PlayerID(_nextConnection++, false);
            Connections[steamId] = player;
            manager.players.players.Add(player);
            (manager.transport as SteamTransport)?.steamIds.Add(player, new CSteamID(steamId));
            return player;
        }
    }
}
