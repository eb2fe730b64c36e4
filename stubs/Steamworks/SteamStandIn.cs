// Stand-in for the Steam client (host side of Steamworks.NET): the local user, friends and lobbies kept in memory.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    /// <summary>Host control of the in-memory Steam client that SteamUser/SteamFriends/SteamMatchmaking answer from.</summary>
    public static class SteamStandIn
    {
        internal sealed class Lobby
        {
            public CSteamID Id;
            public CSteamID Owner;
            public int MemberLimit;
            public readonly List<CSteamID> Members = new List<CSteamID>();
            public readonly Dictionary<string, string> Data = new Dictionary<string, string>(StringComparer.Ordinal);
            public readonly Dictionary<CSteamID, Dictionary<string, string>> MemberData = new Dictionary<CSteamID, Dictionary<string, string>>();
        }

        private const ulong FirstLobbyId = 109775241000000001UL;

        internal static readonly Dictionary<CSteamID, string> Names = new Dictionary<CSteamID, string>();
        internal static readonly HashSet<CSteamID> Friends = new HashSet<CSteamID>();
        internal static readonly Dictionary<CSteamID, Lobby> Lobbies = new Dictionary<CSteamID, Lobby>();
        private static ulong _nextLobby = FirstLobbyId;

        public static bool Initialized { get; private set; }

        public static CSteamID LocalUser { get; private set; }

        public static CSteamID CurrentLobby { get; private set; }

        public static void Start(ulong localSteamId, string personaName)
        {
            Reset();
            LocalUser = new CSteamID(localSteamId);
            Names[LocalUser] = personaName ?? string.Empty;
            Initialized = true;
        }

        public static void AddFriend(ulong id, string name)
        {
            var friend = new CSteamID(id);
            Friends.Add(friend);
            Names[friend] = name ?? string.Empty;
        }

        /// <summary>Creates a lobby owned by ownerId (a member of it); unless localJoins is false, the local user joins it and it becomes the current lobby. A lobbyId of 0 lets Steam pick one.</summary>
        public static CSteamID CreateLobby(ulong ownerId, int memberLimit = 8, ulong lobbyId = 0, bool localJoins = true)
        {
            var lobby = new Lobby { Id = new CSteamID(lobbyId != 0 ? lobbyId : _nextLobby++), Owner = new CSteamID(ownerId), MemberLimit = memberLimit };
            Lobbies[lobby.Id] = lobby;
            Join(lobby, lobby.Owner);
            if (localJoins)
            {
                Join(lobby, LocalUser);
                CurrentLobby = lobby.Id;
            }
            return lobby.Id;
        }

        /// <summary>Another user joins the current lobby.</summary>
        public static void AddMember(ulong id, string name)
        {
            var member = new CSteamID(id);
            Names[member] = name ?? string.Empty;
            Join(RequireCurrent(), member);
        }

        /// <summary>A user leaves the current lobby (or the given one); their member data goes, and Steam hands ownership to a remaining member.</summary>
        public static void RemoveMember(ulong id, CSteamID lobbyId = default)
        {
            Leave(lobbyId == CSteamID.Nil ? RequireCurrent() : Find(lobbyId) ?? throw new ArgumentException("No lobby " + lobbyId), new CSteamID(id));
        }

        /// <summary>A lobby list request: the known lobbies whose data equals every filter, at most max of them (all lobbies here are close by).</summary>
        public static List<CSteamID> SearchLobbies(IDictionary<string, string> filters, int max)
        {
            var found = new List<CSteamID>();
            foreach (var lobby in Lobbies.Values)
            {
                bool matches = true;
                foreach (var filter in filters ?? new Dictionary<string, string>())
                {
                    matches &= lobby.Data.TryGetValue(filter.Key, out string value) && string.Equals(value, filter.Value, StringComparison.OrdinalIgnoreCase);
                }
                if (matches && found.Count < max)
                {
                    found.Add(lobby.Id);
                }
            }
            return found;
        }

        /// <summary>The member's own client writes its member data.</summary>
        public static void SetMemberDataAs(ulong memberId, string key, string value)
        {
            var lobby = RequireCurrent();
            if (lobby.MemberData.TryGetValue(new CSteamID(memberId), out var data))
            {
                data[key] = value ?? string.Empty;
            }
        }

        /// <summary>The given user's client writes data of the current lobby (or the given one); only the owner's write takes effect, as on Steam.</summary>
        public static bool SetLobbyDataAs(ulong ownerId, string key, string value, CSteamID lobbyId = default)
        {
            return WriteLobbyData(lobbyId == CSteamID.Nil ? CurrentLobby : lobbyId, new CSteamID(ownerId), key, value);
        }

        /// <summary>The local user joins an existing lobby that has room, as SteamMatchmaking.JoinLobby does; it becomes the current lobby.</summary>
        public static bool JoinLobby(CSteamID lobbyId)
        {
            var lobby = Find(lobbyId);
            if (lobby == null || (lobby.Members.Count >= lobby.MemberLimit && !lobby.Members.Contains(LocalUser)))
            {
                return false;
            }
            Join(lobby, LocalUser);
            CurrentLobby = lobby.Id;
            return true;
        }

        /// <summary>The local user leaves the current lobby.</summary>
        public static void LeaveLobby()
        {
            if (Lobbies.TryGetValue(CurrentLobby, out var lobby))
            {
                Leave(lobby, LocalUser);
            }
            CurrentLobby = CSteamID.Nil;
        }

        // Lobby ids keep counting across a reset: Steam never hands out a lobby id twice.
        public static void Reset()
        {
            Names.Clear();
            Friends.Clear();
            Lobbies.Clear();
            LocalUser = CSteamID.Nil;
            CurrentLobby = CSteamID.Nil;
            Initialized = false;
        }

        internal static void RequireInitialized()
        {
            if (!Initialized)
            {
                throw new InvalidOperationException("Steamworks is not initialized.");
            }
        }

        internal static Lobby Find(CSteamID lobbyId)
        {
            RequireInitialized();
            return Lobbies.TryGetValue(lobbyId, out var lobby) ? lobby : null;
        }

        internal static bool WriteLobbyData(CSteamID lobbyId, CSteamID writer, string key, string value)
        {
            var lobby = Find(lobbyId);
            if (lobby == null || lobby.Owner != writer || key == null)
            {
                return false;
            }
            lobby.Data[key] = value ?? string.Empty;
            return true;
        }

        private static Lobby RequireCurrent()
        {
            return Find(CurrentLobby) ?? throw new InvalidOperationException("No current lobby: call SteamStandIn.CreateLobby first.");
        }

        private static void Join(Lobby lobby, CSteamID member)
        {
            if (!lobby.Members.Contains(member))
            {
                lobby.Members.Add(member);
                lobby.MemberData[member] = new Dictionary<string, string>(StringComparer.Ordinal);
            }
        }

        private static void Leave(Lobby lobby, CSteamID member)
        {
            if (!lobby.Members.Remove(member))
            {
                return;
            }
            lobby.MemberData.Remove(member);
            if (lobby.Members.Count == 0)
            {
                Lobbies.Remove(lobby.Id);
            }
            else if (lobby.Owner == member)
            {
                lobby.Owner = lobby.Members[0];
            }
        }
    }
}
