/*
 * Decides which player rows have a dependable identity by cross-checking the game's native roster,
 * its parallel player-ID and transform lists, and Steam lobby membership. A row qualifies only
 * when its SteamID64 occurs exactly once where required and the parallel lists are long enough to
 * index it. Rows that fail are classified and described for display. A cooldown-limited manual
 * resync picks unverified IDs to retry. PlayerLimitCompanionStatus formats companion settings and
 * lobby counts into a diagnostic line, and PlayerLookupCandidate carries one row's identity
 * fields.
 */
using System;using System.Collections;using System.Collections.Generic;using System.IO;using System.Linq;using System.Reflection;using System.Text;
using HarmonyLib;using UnityEngine;using UnityEngine.UI;
using Steamworks;using PurrNet;using PurrNet.Transports;

namespace GalsaVia.QoLTweaks.Core
{
    internal static class PlayerIdentityEvidencePolicy
    {
        /// <summary>
        /// Finds the single roster position holding steamId and checks that the player-ID and
        /// transform lists reach it. On any failure, index is -1 and error names the check that
        /// failed.
        /// </summary>
        internal static bool TryResolveExactRosterIndex(string steamId,IReadOnlyList<string> rosterSteamIds,int playerIdCount,int transformCount,out int index,out string error)
        {
            index=-1;error="The row does not contain a valid SteamID64.";
            if(!ModerationProtocolPolicy.IsSteamId64(steamId)||rosterSteamIds==null)return false;
            // Counts every match instead of stopping at the first, so duplicates are caught. Index
            // ends at the last match but is kept only when there is exactly one.
            int matches=0;for(int i=0;i<rosterSteamIds.Count;i++)if(string.Equals(rosterSteamIds[i],steamId,StringComparison.Ordinal)){matches++;index=i;}
            if(matches!=1){index=-1;error=matches==0?"That Steam ID is no longer in the native player roster.":"That Steam ID appears more than once in the native player roster.";return false;}
            // Example: a match at index 5 with only 5 player IDs fails, because the valid
            // positions are 0 to 4.
            if(index>=playerIdCount||index>=transformCount){index=-1;error="The native Steam, network-player, and transform lists are not aligned for this row.";return false;}
            error=string.Empty;return true;
        }

        internal static bool IsUniqueCurrentLobbyMember(string steamId,IReadOnlyList<string> lobbyMemberSteamIds)
        {
            // A malformed ID or null list gives false, and so does a duplicate entry, because the
            // ID must appear exactly once.
            if(!ModerationProtocolPolicy.IsSteamId64(steamId)||lobbyMemberSteamIds==null)return false;
            int matches=0;
            for(int i=0;i<lobbyMemberSteamIds.Count;i++)if(string.Equals(lobbyMemberSteamIds[i],steamId,StringComparison.Ordinal))matches++;
            return matches==1;
        }

        internal static bool IsCoverageComplete(bool captureReady,int missingCurrentSteamMembers,int liveNativeOnlyRows,int ambiguousRows)
        {
            // Each of the three counters must be exactly zero, so a negative count also fails.
            return captureReady&&missingCurrentSteamMembers==0&&liveNativeOnlyRows==0&&ambiguousRows==0;
        }

        internal static bool TryAcquireManualResync(long nowUtcTicks,long lastAcquiredUtcTicks,long cooldownTicks,out long acquiredUtcTicks,out int retryAfterSeconds)
        {
            // A negative cooldown counts as zero. Like a never-acquired state (last tick zero or
            // below), it grants at once.
            long cooldown=Math.Max(0L,cooldownTicks);
            if(lastAcquiredUtcTicks<=0||cooldown==0)
            {
                acquiredUtcTicks=nowUtcTicks;
                retryAfterSeconds=0;
                return true;
            }
            // If the clock went backwards, elapsed is zero and the full cooldown applies from the
            // stored time.
            long elapsed=nowUtcTicks>=lastAcquiredUtcTicks?nowUtcTicks-lastAcquiredUtcTicks:0L;
            if(elapsed>=cooldown)
            {
                acquiredUtcTicks=nowUtcTicks;
                retryAfterSeconds=0;
                return true;
            }
            // Remaining time rounds up to whole seconds. With a 30 s cooldown and 10.2 s elapsed,
            // 19.8 s remain, giving 19 whole seconds plus a remainder, so retryAfterSeconds is 20.
            long remaining=cooldown-elapsed;
            long retry=remaining/TimeSpan.TicksPerSecond;
            if(remaining%TimeSpan.TicksPerSecond!=0)retry++;
            // On refusal the stored acquisition time is returned unchanged, so repeated attempts
            // don't push the cooldown further out.
            acquiredUtcTicks=lastAcquiredUtcTicks;
            // The clamp keeps the value at least 1, and the upper bound keeps the cast to int from
            // overflowing.
            retryAfterSeconds=(int)Math.Min(int.MaxValue,Math.Max(1L,retry));
            return false;
        }

        internal static IReadOnlyList<string> SelectManualResyncTargets(IReadOnlyList<string> nativeSteamIds,
            IReadOnlyList<string> lobbyMemberSteamIds,
            IReadOnlyList<string> verifiedSteamIds)
        {
            // Null and blank verified entries are ignored; the set uses ordinal comparison like
            // the other ID checks here.
            HashSet<string> verified=new HashSet<string>(StringComparer.Ordinal);
            if(verifiedSteamIds!=null)
                for(int i=0;i<verifiedSteamIds.Count;i++)
                {
                    string steamId=verifiedSteamIds[i]??string.Empty;
                    if(!string.IsNullOrWhiteSpace(steamId))verified.Add(steamId);
                }
            List<string> targets=new List<string>();
            // seen is shared by both passes, so an ID present in both lists is added once, at its
            // native position.
            HashSet<string> seen=new HashSet<string>(StringComparer.Ordinal);
            // Native rows rank ahead of the full Steam lobby member list.
            AddUnverified(nativeSteamIds,verified,seen,targets);
            AddUnverified(lobbyMemberSteamIds,verified,seen,targets);
            return targets;
        }

        private static void AddUnverified(IReadOnlyList<string> candidates,
            HashSet<string> verified,
            HashSet<string> seen,
            List<string> targets)
        {
            if(candidates==null)return;
            for(int i=0;i<candidates.Count;i++)
            {
                string steamId=candidates[i]??string.Empty;
                // Malformed, already verified and repeated IDs are skipped. Short-circuiting means
                // seen only records IDs that passed the first two checks.
                if(ModerationProtocolPolicy.IsSteamId64(steamId)
                    &&!verified.Contains(steamId)
                    &&seen.Add(steamId))targets.Add(steamId);
            }
        }

        internal static string DescribeUnresolvedExactRow(string steamId,
            IReadOnlyList<string> currentLobbyMembers,
            string captureError,
            int nativeSteamMatches=0,
            bool hasUniquePlayerId=false,
            bool hasLiveTransform=false,
            bool? isPurrNetConnected=null)
        {
            // Checks run in a fixed order: malformed ID, then the live/steam-check and left/stale
            // states. Only a Checking row shows the capture error or the generic syncing text.
            if(!ModerationProtocolPolicy.IsSteamId64(steamId))return "the row does not contain a valid SteamID64";
            UnresolvedRowState state=ClassifyUnresolvedRow(
                steamId,currentLobbyMembers,nativeSteamMatches,hasUniquePlayerId,hasLiveTransform,isPurrNetConnected);
            if(state==UnresolvedRowState.LiveSteamCheck)
                return "live/steam-check row; the game/PurrNet row is live but its SteamID is absent from current Steam lobby membership";
            if(state==UnresolvedRowState.LeftStale)
                return "left/stale native-history row; Steam and PurrNet no longer report this player, so GalsaVia excludes the lingering game row";
            if(!string.IsNullOrWhiteSpace(captureError))return captureError;
            return "the live identity row is still syncing";
        }

        internal static UnresolvedRowState ClassifyUnresolvedRow(string steamId,
            IReadOnlyList<string> currentLobbyMembers,
            int nativeSteamMatches,
            bool hasUniquePlayerId,
            bool hasLiveTransform,
            bool? isPurrNetConnected=null)
        {
            if(!ModerationProtocolPolicy.IsSteamId64(steamId))return UnresolvedRowState.Checking;
            // A live row needs exactly one native Steam match, a unique player ID and a live
            // transform.
            bool liveRow=nativeSteamMatches==1&&hasUniquePlayerId&&hasLiveTransform;
            bool currentMember=currentLobbyMembers!=null&&IsUniqueCurrentLobbyMember(steamId,currentLobbyMembers);
            // For a live row missing from lobby membership, only an explicit false from PurrNet
            // marks it LeftStale. Null (unknown) or true keeps it LiveSteamCheck.
            if(liveRow&&!currentMember)return isPurrNetConnected==false?UnresolvedRowState.LeftStale:UnresolvedRowState.LiveSteamCheck;
            // A live row that is a current member but reported disconnected stays Checking rather
            // than being called stale.
            if(liveRow&&currentMember&&isPurrNetConnected==false)return UnresolvedRowState.Checking;
            // A non-live row with zero native matches, or one match and no transform, is stale.
            // Two or more matches, or a single match with a transform but no unique player ID,
            // stays Checking.
            if(nativeSteamMatches==0||(nativeSteamMatches==1&&!hasLiveTransform))return UnresolvedRowState.LeftStale;
            return UnresolvedRowState.Checking;
        }

        internal static bool IsVerifiedActiveRow(string steamId,
            IReadOnlyList<string> rosterSteamIds,
            string playerId,
            IReadOnlyList<string> rosterPlayerIds,
            bool hasLiveTransform,
            IReadOnlyList<string> lobbyMemberSteamIds)
        {
            // Returns false early for a missing transform, malformed ID, null roster list, blank
            // player ID or non-unique lobby membership, before any counting.
            if(!hasLiveTransform
                ||!ModerationProtocolPolicy.IsSteamId64(steamId)
                ||rosterSteamIds==null
                ||rosterPlayerIds==null
                ||string.IsNullOrWhiteSpace(playerId)
                ||!IsUniqueCurrentLobbyMember(steamId,lobbyMemberSteamIds))return false;

            int steamMatches=0;
            for(int i=0;i<rosterSteamIds.Count;i++)
                if(string.Equals(rosterSteamIds[i],steamId,StringComparison.Ordinal))steamMatches++;
            int playerIdMatches=0;
            for(int i=0;i<rosterPlayerIds.Count;i++)
                if(string.Equals(rosterPlayerIds[i],playerId,StringComparison.Ordinal))playerIdMatches++;
            // The SteamID and the player ID must each occur exactly once in their own roster list.
            return steamMatches==1&&playerIdMatches==1;
        }

        /// <summary>
        /// Checking means undecided or still syncing, LiveSteamCheck is a live game row absent from
        /// Steam membership, and LeftStale is a row whose player is gone.
        /// </summary>
        internal enum UnresolvedRowState
        {
            Checking,
            LiveSteamCheck,
            LeftStale
        }
    }

    /// <summary>
    /// An immutable snapshot of the companion's values; a null field means the value was
    /// unavailable, and it prints as "?".
    /// </summary>
    internal sealed class PlayerLimitCompanionStatus
    {
        private PlayerLimitCompanionStatus(bool isLoaded,int? effectiveMaxLobbySize,int? effectiveDefaultLobbySize,int? effectiveShiftSkipRate,bool? chatRelayPatchEnabled,int? lobbyMemberCount=null,int? lobbySteamMaxPlayers=null)
        {
            IsLoaded=isLoaded;
            LobbyMemberCount=lobbyMemberCount;
            LobbySteamMaxPlayers=lobbySteamMaxPlayers;
            EffectiveMaxLobbySize=effectiveMaxLobbySize;
            EffectiveDefaultLobbySize=effectiveDefaultLobbySize;
            EffectiveShiftSkipRate=effectiveShiftSkipRate;
            ChatRelayPatchEnabled=chatRelayPatchEnabled;
        }
        public bool IsLoaded{get;}
        public int? EffectiveMaxLobbySize{get;}
        public int? EffectiveDefaultLobbySize{get;}
        public int? EffectiveShiftSkipRate{get;}
        public bool? ChatRelayPatchEnabled{get;}
        public int? LobbyMemberCount{get;}
        public int? LobbySteamMaxPlayers{get;}
        /// <summary>
        /// Returns a new snapshot with the lobby counts replaced and every other value kept; the
        /// instance itself never changes.
        /// </summary>
        public PlayerLimitCompanionStatus WithLobby(int? memberCount,int? steamMaxPlayers){return new PlayerLimitCompanionStatus(IsLoaded,EffectiveMaxLobbySize,EffectiveDefaultLobbySize,EffectiveShiftSkipRate,ChatRelayPatchEnabled,memberCount,steamMaxPlayers);}
        public static PlayerLimitCompanionStatus NotLoaded()
        {
            // A not-loaded status carries no values, and ToDiagnosticText prints only that it is
            // not loaded.
            return new PlayerLimitCompanionStatus(false,null,null,null,null);
        }
        public static PlayerLimitCompanionStatus FromLoadedValues(int? effectiveMaxLobbySize,int? effectiveDefaultLobbySize,int? effectiveShiftSkipRate,bool? chatRelayPatchEnabled)
        {
            return new PlayerLimitCompanionStatus(true,effectiveMaxLobbySize,effectiveDefaultLobbySize,effectiveShiftSkipRate,chatRelayPatchEnabled);
        }
        public string ToDiagnosticText()
        {
            if(!IsLoaded)return "PlayerLimit=not loaded";
            return "PlayerLimit=loaded "+FormatLobby()+" pllMax="+FormatInt(EffectiveMaxLobbySize)
            +" default="+FormatInt(EffectiveDefaultLobbySize)+" shift="+FormatInt(EffectiveShiftSkipRate)
            +" chatRelay="+FormatBool(ChatRelayPatchEnabled);
        }
        /// <summary>
        /// The capacity shown is the Steam max minus one, and only when that max is at least 2. For
        /// example, 5 members with a Steam max of 9 prints "lobby=5/8", and a max of 1 prints
        /// "lobby=5/?".
        /// </summary>
        private string FormatLobby(){if(!LobbyMemberCount.HasValue&&!LobbySteamMaxPlayers.HasValue)return "lobby=?";int? capacity=LobbySteamMaxPlayers.HasValue&&LobbySteamMaxPlayers.Value>=2?LobbySteamMaxPlayers.Value-1:(int?)null;return "lobby="+FormatInt(LobbyMemberCount)+"/"+FormatInt(capacity);}
        private static string FormatInt(int? value){return value.HasValue?value.Value.ToString():"?";}
        /// <summary>
        /// Null prints "?", which keeps an unknown value distinct from "off".
        /// </summary>
        private static string FormatBool(bool? value){return value.HasValue?(value.Value?"on":"off"):"?";}
    }

    /// <summary>
    /// A mutable holder for one row's identity fields; its string properties start as empty strings
    /// rather than null.
    /// </summary>
    internal sealed class PlayerLookupCandidate
    {
        internal bool IsLocal{get;set;}
        internal string SteamId{get;set;}=string.Empty;
        internal string DisplayNameRaw{get;set;}=string.Empty;
        internal string DisplayNamePlain{get;set;}=string.Empty;
        internal string SteamPersona{get;set;}=string.Empty;
        internal string Role{get;set;}=string.Empty;
    }
}
