// Stand-in for PurrNet's core (NetworkManager, NetworkIdentity/Behaviour/Transform, PlayerID, PlayersManager, RPC types): a loopback session in one process.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PurrNet.Modules;
using PurrNet.Packing;
using PurrNet.Transports;
using UnityEngine;

namespace PurrNet
{
    [Serializable]
    public readonly struct PlayerID : IEquatable<PlayerID>
    {
        public PlayerID(PackedULong id, bool isBot)
        {
            this.id = id;
            this.isBot = isBot;
        }

        public PackedULong id { get; }

        public bool isBot { get; }

        public bool isServer => id.value == 0;

        public static bool operator ==(PlayerID a, PlayerID b) => a.Equals(b);

        public static bool operator !=(PlayerID a, PlayerID b) => !a.Equals(b);

        public bool Equals(PlayerID other) => id.value == other.id.value;

        public override bool Equals(object obj) => obj is PlayerID other && Equals(other);

        public override int GetHashCode() => id.value.GetHashCode();

        public override string ToString() => id.value == 0 ? "Server" : id.value.ToString("000");
    }

    public struct RPCInfo
    {
        public NetworkManager manager;
        public PlayerID sender;
        public bool asServer;
    }

    public struct RPCPacket
    {
        public BitData data;
    }

    /// <summary>The connected players of the session, as the local peer knows them.</summary>
    public class PlayersManager
    {
        public List<PlayerID> players { get; } = new List<PlayerID>();

        public PlayerID? localPlayerId { get; internal set; }

        public bool IsPlayerConnected(PlayerID playerId) => players.Contains(playerId);

        public bool IsValidPlayer(PlayerID player) => player.id.value != 0;
    }

    public class NetworkManager : MonoBehaviour
    {
        private static NetworkManager _main;

        public static NetworkManager main
        {
            get => _main != null ? _main : null;
            private set => _main = value;
        }

        internal readonly PlayersManager players = new PlayersManager();
        internal readonly TickManager tickManager = new TickManager();

        public ConnectionState serverState { get; internal set; } = ConnectionState.Disconnected;

        public ConnectionState clientState { get; internal set; } = ConnectionState.Disconnected;

        public bool isServer => serverState == ConnectionState.Connected;

        public bool isClient => clientState == ConnectionState.Connected;

        public bool isHost => isServer && isClient;

        public bool isOffline => !isServer && !isClient;

        public GenericTransport transport { get; internal set; }

        public PlayerID localPlayer => isClient ? players.localPlayerId ?? default : default;

        public PlayersManager playerModule => isServer || isClient ? players : null;

        /// <summary>The server-side or client-side module of type T, present only while that side is connected.</summary>
        public bool TryGetModule<T>(bool asServer, out T module) where T : class
        {
            module = null;
            if (asServer ? isServer : isClient)
            {
                // Both sides share this one PlayersManager and TickManager, and no other module
                // type is ever found. PurrNet keeps separate server and client module instances.
                module = players as T ?? tickManager as T;
            }
            return module != null;
        }

        internal static NetworkManager GetOrCreate()
        {
            if (main == null)
            {
                main = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            }
            return main;
        }

        internal static void Forget() => _main = null;
    }

    public class NetworkIdentity : MonoBehaviour
    {
        private PlayerID? _owner;

        public NetworkManager networkManager => NetworkManager.main;

        public bool isSpawned => networkManager != null && !networkManager.isOffline;

        public bool isServer => isSpawned && networkManager.isServer;

        public bool isClient => isSpawned && networkManager.isClient;

        public bool isHost => isSpawned && networkManager.isHost;

        public PlayerID? owner => isSpawned ? _owner : null;

        public PlayerID? localPlayer => isClient ? networkManager.playerModule.localPlayerId : null;

        public PlayerID localPlayerForced => localPlayer ?? default;

        public bool isOwner => owner.HasValue && localPlayer.HasValue && owner.Value == localPlayer.Value;

        /// <summary>Hands the object to a player (the server's call in PurrNet).</summary>
        public void GiveOwnership(PlayerID player) => _owner = player;
    }

    public class NetworkBehaviour : NetworkIdentity
    {
    }

    public class NetworkTransform : NetworkIdentity
    {
        /// <summary>Sends this transform's current position to the other peers now (owner or server only).</summary>
        public void ForceSync()
        {
            if (isOwner || isServer)
            {
                // Only the position is sent here, keyed by the object's name, through
                // NetworkStandIn.Broadcast; nothing else of the transform is synced.
                NetworkStandIn.Broadcast(nameof(NetworkTransform), (name, transform.position));
            }
        }
    }

    /// <summary>PurrNet's reflection sync component: observers receive the reflected values once they are set up (at Start).</summary>
    public partial class NetworkReflection : NetworkBehaviour
    {
        private List<object> _reflectedValues;

        protected virtual void Start()
        {
            _reflectedValues ??= new List<object>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ObserversRpc_Original_1(object[] values)
        {
            _reflectedValues.Clear();
            _reflectedValues.AddRange(values);
        }
    }
}

namespace PurrNet.Modules
{
    /// <summary>
    /// rtt here is NetworkStandIn.RoundTripSeconds, a settable fixed value (0.05 s by default)
    /// rather than a measured round trip.
    /// </summary>
    public class TickManager
    {
        /// <summary>Round trip time in seconds.</summary>
        public double rtt => NetworkStandIn.RoundTripSeconds;
    }
}

namespace PurrNet.Transports
{
    public enum ConnectionState
    {
        Connected,
        Disconnected,
    }

    public abstract class GenericTransport : MonoBehaviour
    {
    }
}

namespace PurrNet.Steam
{
    using Steamworks;

    /// <summary>The Steam transport: each connected player came in over a Steam connection with its CSteamID.</summary>
    public class SteamTransport : GenericTransport
    {
        internal readonly Dictionary<PlayerID, CSteamID> steamIds = new Dictionary<PlayerID, CSteamID>();
    }

    public static class PurrSteamUtils
    {
        /// <summary>The Steam id a player connected with; known to the server only.</summary>
        public static bool TryGetSteamID(PlayerID playerID, out ulong steamID)
        {
            steamID = 0;
            NetworkManager manager = NetworkManager.main;
            if (manager == null || !manager.isServer || !(manager.transport is SteamTransport steam)
                || !steam.steamIds.TryGetValue(playerID, out CSteamID id))
            {
                return false;
            }
            steamID = id.m_SteamID;
            return true;
        }
    }
}

namespace PurrNet.Logging
{
    internal static class NamespaceAnchor
    {
    }
}

namespace PurrNet.Utils
{
    internal static class NamespaceAnchor
    {
    }
}

namespace PurrNet.Pooling
{
    internal static class NamespaceAnchor
    {
    }
}
