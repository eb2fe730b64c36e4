// Stand-in for Steamworks.NET's SteamUser, SteamFriends, SteamMatchmaking and SteamUtils: answers from SteamStandIn's in-memory client.
using System;

namespace Steamworks
{
    public enum EFriendRelationship
    {
        k_EFriendRelationshipNone = 0,
        k_EFriendRelationshipFriend = 3,
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID()
        {
            SteamStandIn.RequireInitialized();
            return SteamStandIn.LocalUser;
        }
    }

    public static class SteamFriends
    {
        public static string GetPersonaName()
        {
            return GetFriendPersonaName(SteamUser.GetSteamID());
        }

        /// <summary>Known users are the local user, friends and anyone met in a lobby; Steam answers "[unknown]" for others.</summary>
        public static string GetFriendPersonaName(CSteamID steamIDFriend)
        {
            SteamStandIn.RequireInitialized();
            return SteamStandIn.Names.TryGetValue(steamIDFriend, out string name) ? name : "[unknown]";
        }

        public static EFriendRelationship GetFriendRelationship(CSteamID steamIDFriend)
        {
            SteamStandIn.RequireInitialized();
            return SteamStandIn.Friends.Contains(steamIDFriend)
                ? EFriendRelationship.k_EFriendRelationshipFriend
                : EFriendRelationship.k_EFriendRelationshipNone;
        }

        /// <summary>Returns false when the information is already at hand, as Steam does; the stand-in has nothing to fetch.</summary>
        public static bool RequestUserInformation(CSteamID steamIDUser, bool bRequireNameOnly)
        {
            SteamStandIn.RequireInitialized();
            return false;
        }

        public static void ActivateGameOverlayToUser(string pchDialog, CSteamID steamID)
        {
            SteamStandIn.RequireInitialized();
            Console.WriteLine("[SteamFriends] ActivateGameOverlayToUser " + pchDialog + " " + steamID);
        }
    }

    public static class SteamMatchmaking
    {
        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey)
        {
            var lobby = SteamStandIn.Find(steamIDLobby);
            return lobby != null && pchKey != null && lobby.Data.TryGetValue(pchKey, out string value) ? value : string.Empty;
        }

        /// <summary>Only the lobby owner can write lobby data; false otherwise.</summary>
        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue)
        {
            return SteamStandIn.WriteLobbyData(steamIDLobby, SteamUser.GetSteamID(), pchKey, pchValue);
        }

        public static string GetLobbyMemberData(CSteamID steamIDLobby, CSteamID steamIDUser, string pchKey)
        {
            var lobby = SteamStandIn.Find(steamIDLobby);
            return lobby != null && pchKey != null && lobby.MemberData.TryGetValue(steamIDUser, out var data)
                && data.TryGetValue(pchKey, out string value) ? value : string.Empty;
        }

        /// <summary>Writes the local user's own member data in a lobby they are in.</summary>
        public static void SetLobbyMemberData(CSteamID steamIDLobby, string pchKey, string pchValue)
        {
            var lobby = SteamStandIn.Find(steamIDLobby);
            if (lobby != null && pchKey != null && lobby.MemberData.TryGetValue(SteamUser.GetSteamID(), out var data))
            {
                data[pchKey] = pchValue ?? string.Empty;
            }
        }

        public static CSteamID GetLobbyOwner(CSteamID steamIDLobby)
        {
            return SteamStandIn.Find(steamIDLobby)?.Owner ?? CSteamID.Nil;
        }

        /// <summary>The count of a known lobby, as Steam gives it for lobbies with data at hand; 0 for an unknown lobby. Member ids are visible only to a user in the lobby.</summary>
        public static int GetNumLobbyMembers(CSteamID steamIDLobby)
        {
            return SteamStandIn.Find(steamIDLobby)?.Members.Count ?? 0;
        }

        public static CSteamID GetLobbyMemberByIndex(CSteamID steamIDLobby, int iMember)
        {
            var lobby = SteamStandIn.Find(steamIDLobby);
            return lobby != null && lobby.Members.Contains(SteamStandIn.LocalUser) && iMember >= 0 && iMember < lobby.Members.Count
                ? lobby.Members[iMember]
                : CSteamID.Nil;
        }

        public static int GetLobbyMemberLimit(CSteamID steamIDLobby)
        {
            return SteamStandIn.Find(steamIDLobby)?.MemberLimit ?? 0;
        }

        /// <summary>The data of known lobbies is always at hand; false for an unknown lobby.</summary>
        public static bool RequestLobbyData(CSteamID steamIDLobby)
        {
            return SteamStandIn.Find(steamIDLobby) != null;
        }
    }

    public static class SteamUtils
    {
        public static uint GetServerRealTime()
        {
            SteamStandIn.RequireInitialized();
            return (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }
    }
}
