/*
 * Sets the rules for moderation commands. It decides who may issue them and who may be banned,
 * builds and checks short-lived owner leases, and encodes and parses requests in a colon-separated
 * chat form and a pipe-separated member-data form. It also evaluates a two-step confirmation and
 * resolves a typed query to the SteamID of a present lobby member. Member-data parsing rewrites
 * the text into the chat form and reuses TryParse, so both forms share the same field rules. All
 * time checks are pure and take the current Unix time from the caller.
 */
using System;

namespace GalsaVia.QoLTweaks.Core;

/// <summary>
/// Authority rules for owner-issued moderation.
/// </summary>
internal static class ModerationAuthorizationPolicy
{
    /// <summary>
    /// Issuer authority is decided entirely by LobbyPingAuthorizationPolicy, which receives the
    /// arguments unchanged.
    /// </summary>
    internal static bool IsAuthorizedIssuer(
        string senderSteamId,
        string ownerSteamId,
        string persistedDelegates,
        string persistedDelegateOwnerSteamId,
        bool hasLobby)
    {
        return LobbyPingAuthorizationPolicy.IsAuthorized(
            senderSteamId,
            ownerSteamId,
            persistedDelegates,
            persistedDelegateOwnerSteamId,
            hasLobby);
    }

    internal static bool CanBanTarget(
        string targetSteamId,
        string ownerSteamId,
        string persistedDelegates,
        string issuerSteamId,
        bool targetIsProtectedVictim,
        bool targetIsPresent)
    {
        // A target that is absent, protected, or not a valid SteamID64 is refused before any
        // identity comparison.
        if (!targetIsPresent
            || targetIsProtectedVictim
            || !ModerationProtocolPolicy.IsSteamId64(targetSteamId))
        {
            return false;
        }

        // Neither the lobby owner nor the issuer can be banned through this path.
        if (targetSteamId == ownerSteamId || targetSteamId == issuerSteamId)
            return false;

        // Delegates parsed from the persisted list are also unbannable. The comparison is exact,
        // so the target ID must match a listed entry character for character.
        return Array.IndexOf(
            LobbyPingAuthorizationPolicy.ParseDelegates(persistedDelegates),
            targetSteamId) < 0;
    }
}
/// <summary>Short-lived owner lease for delegate authority.</summary>
internal static class ModerationCapabilityPolicy
{
    /// <summary>
    /// A lease older than 20 seconds is stale, and one issued up to 5 seconds in the future is
    /// still accepted.
    /// </summary>
    internal const long MaxLeaseAgeSeconds = 20;
    private const long MaxFutureClockSkewSeconds = 5;
    private const string Version = "v3-memberdata";
    private const string NetworkTransportVersion = "net-v1-chat";
    /// <summary>
    /// The lease format is "owner|v3-memberdata|issued". The owner is trimmed here but compared
    /// untrimmed in IsFreshWithVersion, so the expected owner must be passed already trimmed.
    /// </summary>
    internal static string Build(string ownerSteamId, long issuedUnixSeconds) =>
        (ownerSteamId ?? string.Empty).Trim() + "|" + Version + "|" + issuedUnixSeconds;

    internal static bool IsFresh(string value, string expectedOwnerSteamId, long nowUnixSeconds) =>
        IsFreshWithVersion(value, expectedOwnerSteamId, Version, nowUnixSeconds);

    internal static string BuildNetworkTransport(string ownerSteamId, long issuedUnixSeconds) =>
        (ownerSteamId ?? string.Empty).Trim() + "|" + NetworkTransportVersion + "|" + issuedUnixSeconds;

    internal static bool IsNetworkTransportFresh(string value, string expectedOwnerSteamId, long nowUnixSeconds) =>
        IsFreshWithVersion(value, expectedOwnerSteamId, NetworkTransportVersion, nowUnixSeconds);

    /// <summary>
    /// The distinct version strings keep the two kinds of lease apart: a chat-transport lease never
    /// passes IsFresh, and a member-data lease never passes IsNetworkTransportFresh.
    /// </summary>
    private static bool IsFreshWithVersion(string value, string expectedOwnerSteamId, string expectedVersion, long nowUnixSeconds)
    {
        string[] parts = (value ?? string.Empty).Split('|');
        long issued;
        // Exactly three pipe-separated parts are required, so an owner ID containing '|' can never
        // be fresh.
        if (parts.Length != 3 ||
            !string.Equals(parts[0], expectedOwnerSteamId, StringComparison.Ordinal) ||
            !string.Equals(parts[1], expectedVersion, StringComparison.Ordinal) ||
            !long.TryParse(parts[2], out issued))
            return false;
        // Example with a lease issued at 1000: at 1020 the age is 20, which is fresh, and at 1021
        // it is stale. At 995 the age is −5, which is fresh, and at 994 it is rejected.
        long ageSeconds = nowUnixSeconds - issued;
        return ageSeconds >= -MaxFutureClockSkewSeconds && ageSeconds <= MaxLeaseAgeSeconds;
    }
}
internal readonly struct ModerationRequest
{
    internal ModerationRequest(string action,string targetSteamId,string incidentId,long issuedUnixSeconds,string nonce)
    {
        Action=action;TargetSteamId=targetSteamId;IncidentId=incidentId;
        IssuedUnixSeconds=issuedUnixSeconds;Nonce=nonce;
    }
    internal string Action{get;}
    internal string TargetSteamId{get;}
    internal string IncidentId{get;}
    internal long IssuedUnixSeconds{get;}
    internal string Nonce{get;}
}
/// <summary>Pure confirmation state; incident ID and SteamID call the same target.</summary>
internal readonly struct ModerationConfirmationReadiness
{
    /// <summary>
    /// SecondsRemaining is always 0 when IsReady is false.
    /// </summary>
    internal ModerationConfirmationReadiness(bool isReady,int secondsRemaining)
    {IsReady=isReady;SecondsRemaining=secondsRemaining;}
    internal bool IsReady{get;}
    internal int SecondsRemaining{get;}
}
/// <summary>
/// Wire contract for delegate-issued, owner-authoritative moderation.
/// The nonce and timestamp are replay-resistance data.
/// </summary>
internal static class ModerationProtocolPolicy
{
    /// <summary>
    /// The chat form is "!bsmod:v1:action:target:incident:issued:nonce", with exactly five fields
    /// after the prefix.
    /// </summary>
    internal const string Prefix = "!bsmod:v1:";
    internal const string MemberDataKey = "galsavia_moderation_request_v2";
    internal const string MemberDataPrefix = "v2|";
    /// <summary>
    /// Request freshness allows 15 seconds of age and 2 seconds of future skew. These limits are
    /// tighter than the lease limits.
    /// </summary>
    internal const int RequestExpirySeconds = 15;

    internal static string Build(
        string action,
        string targetSteamId,
        string incidentId,
        long issuedUnixSeconds,
        string nonce)
    {
        // Only the incident is normalized, with a malformed value becoming "none". TryParse
        // accepts the text only if the other fields already meet its rules and contain no ':'.
        return Prefix + action + ":" + targetSteamId + ":" +
               NormalizeIncident(incidentId) + ":" +
               issuedUnixSeconds + ":" + nonce;
    }

    internal static bool IsModerationAction(string action)
    {
        return action == "ban" || action == "unban" ||
               action == "kick" || action == "mute" || action == "unmute";
    }

    /// <summary>Canonical v2 MemberData form.</summary>
    internal static string BuildMemberData(
        string action,string targetSteamId,string incidentId,long issuedUnixSeconds,string nonce)
    {
        // Any invalid field yields an empty string, except the incident, which is replaced by
        // "none" instead of failing.
        if(!IsModerationAction(action)||!IsSteamId64(targetSteamId)||
           !IsIncident(NormalizeIncident(incidentId))||issuedUnixSeconds<=0||!IsNonce(nonce))return string.Empty;
        return MemberDataPrefix+action+"|"+targetSteamId+"|"+NormalizeIncident(incidentId)+"|"+
               issuedUnixSeconds+"|"+nonce;
    }

    internal static bool TryParseMemberData(string value,out ModerationRequest request)
    {
        request=default(ModerationRequest);
        if(string.IsNullOrWhiteSpace(value)||!value.StartsWith(MemberDataPrefix,StringComparison.Ordinal))
            return false;
        // The five pipe-separated fields are rejoined with ':' under the chat prefix. For example,
        // "v2|ban|<id>|C12|1000|abcd1234" is checked as "!bsmod:v1:ban:<id>:C12:1000:abcd1234". A
        // field containing ':' therefore changes the part count and fails.
        string[] parts=value.Substring(MemberDataPrefix.Length).Split('|');
        return parts.Length==5&&TryParse(Prefix+string.Join(":",parts),out request);
    }

    internal static bool TryParse(string text, out ModerationRequest request)
    {
        request = default(ModerationRequest);
        if (string.IsNullOrWhiteSpace(text) ||
            !text.StartsWith(Prefix, StringComparison.Ordinal))
            return false;

        // Exactly five colon-separated fields are required after the prefix.
        string[] parts = text.Substring(Prefix.Length).Split(':');
        if (parts.Length != 5 || !IsModerationAction(parts[0]))
            return false;

        long issued;
        // Unlike the builders, parsing rejects a malformed incident instead of normalizing it. The
        // timestamp must also be positive.
        if (!IsSteamId64(parts[1]) || !IsIncident(parts[2]) ||
            !long.TryParse(parts[3], out issued) || issued <= 0)
            return false;

        string nonce = parts[4];
        // The nonce must be 8–24 characters, all letters or digits by char.IsLetterOrDigit.
        if (nonce.Length < 8 || nonce.Length > 24)
            return false;

        foreach (char value in nonce)
        {
            if (!char.IsLetterOrDigit(value))
                return false;
        }

        request = new ModerationRequest(
            parts[0],
            parts[1],
            parts[2],
            issued,
            nonce);
        return true;
    }

    internal static bool IsFresh(ModerationRequest request, long nowUnixSeconds)
    {
        // With a request issued at 1000, it is fresh from 998 through 1015 and stale at 1016 or
        // later.
        long age = nowUnixSeconds - request.IssuedUnixSeconds;
        return age >= -2 && age <= RequestExpirySeconds;
    }

    /// <summary>
    /// Pure readiness rule for explicit two-step confirmation. Neither a
    /// non-matching request nor an expired deadline may consume it.
    /// </summary>
    internal static ModerationConfirmationReadiness EvaluateConfirmation(
        string requestedAction,string requestedTarget,string currentLobbyCode,long nowUnixSeconds,
        string pendingAction,string pendingTargetSteamId,string pendingIncidentId,
        string pendingLobbyCode,long pendingExpiresUnixSeconds)
    {
        // The typed target confirms the pending action if it equals the pending SteamID exactly,
        // or equals the pending incident ID ignoring case, so "c12" confirms "C12". An incident of
        // "none" is never matched, so typing "none" cannot confirm.
        bool sameTarget=string.Equals(requestedTarget,pendingTargetSteamId,StringComparison.Ordinal)||
                        (!string.Equals(pendingIncidentId,"none",StringComparison.Ordinal)&&
                         string.Equals(requestedTarget,pendingIncidentId,StringComparison.OrdinalIgnoreCase));
        long remaining=pendingExpiresUnixSeconds-nowUnixSeconds;
        // The action and lobby code must match exactly, with null lobby codes treated as empty.
        // The check still passes at the deadline second itself, when remaining is 0.
        bool ready=!string.IsNullOrWhiteSpace(requestedAction)&&!string.IsNullOrWhiteSpace(requestedTarget)&&
                   string.Equals(requestedAction,pendingAction,StringComparison.Ordinal)&&
                   sameTarget&&
                   string.Equals(currentLobbyCode??string.Empty,pendingLobbyCode??string.Empty,StringComparison.Ordinal)&&
                   remaining>=0;
        // The remaining seconds are capped at int.MaxValue before the cast.
        return ready?new ModerationConfirmationReadiness(true,(int)Math.Min(int.MaxValue,remaining)):
                     new ModerationConfirmationReadiness(false,0);
    }

    internal static bool IsSteamId64(string value)
    {
        ulong parsed;
        // The value must be exactly 17 characters that parse as a nonzero unsigned integer.
        return value != null && value.Length == 17 &&
               ulong.TryParse(value, out parsed) && parsed != 0;
    }

    /// <summary>
    /// Accepts "none", or an uppercase 'C' followed by 1–7 digits, such as "C7" or "C1234567". "C"
    /// alone and "c7" are rejected.
    /// </summary>
    private static bool IsIncident(string value)
    {
        if (string.Equals(value, "none", StringComparison.Ordinal))
            return true;
        if (string.IsNullOrEmpty(value) ||
            value.Length < 2 || value.Length > 8 || value[0] != 'C')
            return false;
        for (int i = 1; i < value.Length; i++)
        {
            if (!char.IsDigit(value[i]))
                return false;
        }
        return true;
    }

    private static string NormalizeIncident(string value)
    {
        return IsIncident(value) ? value : "none";
    }

    private static bool IsNonce(string value)
    {
        if (string.IsNullOrEmpty(value)||value.Length<8||value.Length>24) return false;
        foreach(char c in value)if(!char.IsLetterOrDigit(c))return false;
        return true;
    }
}
internal readonly struct ModerationTarget
{
    internal ModerationTarget(string steamId,string incidentId)
    {SteamId=steamId;IncidentId=incidentId;}
    internal string SteamId{get;}
    internal string IncidentId{get;}
}
internal static class ModerationTargetResolver
{
    /// <summary>Resolves an incident ID or unique SteamID suffix to the exact member.</summary>
    internal static bool TryResolve(string query,System.Collections.Generic.IEnumerable<string> presentSteamIds,
        out ModerationTarget target,out string error)
    {
        // Queries are tried in this order: incident ID first, then full SteamID64, then a numeric
        // suffix. The first form that applies decides the result.
        target=default(ModerationTarget);
        // This default message is kept for queries that fit no form, such as fewer than 6
        // characters or non-digit text.
        error="Use a clone incident ID, full SteamID64, or unique 6+ digit suffix.";
        string clean=(query??string.Empty).Trim();
        // Present IDs are reduced to valid, distinct SteamID64 values, so a duplicated member does
        // not make a suffix ambiguous.
        string[] ids=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Where(presentSteamIds??System.Array.Empty<string>(),ModerationProtocolPolicy.IsSteamId64),System.StringComparer.Ordinal));
        CloneIncident incident;
        // An incident found by CloneIncidentLedger still fails unless its suspect is currently
        // present.
        if(CloneIncidentLedger.TryResolveIncident(clean,out incident))
        {
            if(!System.Linq.Enumerable.Contains(ids,incident.SuspectSteamId,System.StringComparer.Ordinal))
            {error=incident.Id+" suspect is no longer present; no action was taken.";return false;}
            target=new ModerationTarget(incident.SuspectSteamId,incident.Id);return true;
        }
        if(ModerationProtocolPolicy.IsSteamId64(clean))
        {
            if(!System.Linq.Enumerable.Contains(ids,clean,System.StringComparer.Ordinal))
            {error="That SteamID64 is not uniquely present in the current lobby.";return false;}
            // Targets given directly by SteamID carry "none", the same value the wire forms use
            // for a missing incident.
            target=new ModerationTarget(clean,"none");return true;
        }
        if(clean.Length<6||System.Linq.Enumerable.Any(clean,c=>!char.IsDigit(c)))return false;
        // With members ending in …123456 and …923456, the query "123456" matches only the first.
        // "23456" is too short and is refused at the previous check, and "3456" never reaches this
        // point.
        string[] matches=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(ids,id=>id.EndsWith(clean,StringComparison.Ordinal)));
        if(matches.Length!=1){error=matches.Length>1?"That Steam ID suffix is ambiguous; use more digits or the full SteamID64.":"No current lobby member matches that Steam ID suffix.";return false;}
        target=new ModerationTarget(matches[0],"none");return true;
    }
}
