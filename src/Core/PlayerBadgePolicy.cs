/*
 * Builds the badge list for a player row from evidence flags, then turns it into compact tokens
 * and a tooltip for a given capacity. Compose tests each badge against the evidence in display
 * order and joins one description line per badge into the tooltip. It then passes the list,
 * tooltip and capacity to BuildPresentation. Collapse reruns only that last step on an existing
 * presentation with a new capacity. Supporter recognition hashes a 17-digit identity with SHA-256
 * and compares it with a list of hex digests.
 */
using System;using System.Collections.Generic;using System.Linq;using System.Security.Cryptography;using System.Text;using System.Text.RegularExpressions;

namespace GalsaVia.QoLTweaks.Core
{
    internal static partial class PlayerBadgePolicy
    {
        /// <summary>
        /// Compose adds badges in exactly this sequence, so its result list already follows the
        /// display order.
        /// </summary>
        private static readonly PlayerBadgeKind[] OrderedBadges={PlayerBadgeKind.Host,PlayerBadgeKind.Helper,PlayerBadgeKind.CompatibleClient,PlayerBadgeKind.ProtectedVictim,PlayerBadgeKind.Suspect,PlayerBadgeKind.Supporter,PlayerBadgeKind.Creator};
        /// <summary>
        /// A second ranking that puts Creator and Supporter right after Host and Helper, ahead of
        /// CompatibleClient and the two safety badges.
        /// </summary>
        private static readonly PlayerBadgeKind[] OverflowPriority={PlayerBadgeKind.Host,PlayerBadgeKind.Helper,PlayerBadgeKind.Creator,PlayerBadgeKind.Supporter,PlayerBadgeKind.CompatibleClient,PlayerBadgeKind.ProtectedVictim,PlayerBadgeKind.Suspect};
        internal static IReadOnlyList<PlayerBadgeKind> PresentationOrder => OrderedBadges;
        internal static PlayerBadgePresentation Compose(PlayerBadgeEvidence evidence,int capacity)
        {
            List<PlayerBadgeKind> result=new List<PlayerBadgeKind>(OrderedBadges.Length);
            // Every badge except CompatibleClient needs the row to be both the unique exact row
            // and the unique current lobby member; CompatibleClient can rest on
            // CompatiblePresentationRow instead.
            bool referenced=evidence.UniqueExactRow&&evidence.UniqueCurrentMember;
            if(referenced&&evidence.OwnerMatchesRow&&evidence.NativeHostAgreement)result.Add(PlayerBadgeKind.Host);
            // Host and Helper can't both be added: Host needs OwnerMatchesRow, and Helper needs it
            // false, along with no native host agreement, fresh moderation capability and the
            // owner listing this row as a helper.
            if(referenced&&!evidence.OwnerMatchesRow&&!evidence.NativeHostAgreement&&evidence.ModerationCapabilityFresh&&evidence.OwnerListsRowAsHelper)result.Add(PlayerBadgeKind.Helper);
            if((referenced||evidence.CompatiblePresentationRow)&&evidence.CompatibleHeartbeatFresh)result.Add(PlayerBadgeKind.CompatibleClient);
            bool safetyAuthorized=referenced&&evidence.CloneFeatureEnabled&&evidence.LocalSafetyAuthorized; // local kill switch/trust degradation suppresses all layered safety tags
            // Victim and Suspect are checked independently, so one row can carry both.
            if(safetyAuthorized&&evidence.OpenVictim)result.Add(PlayerBadgeKind.ProtectedVictim);
            if(safetyAuthorized&&evidence.OpenSuspect)result.Add(PlayerBadgeKind.Suspect);
            if(referenced&&evidence.SupporterIdentityHashMatched)result.Add(PlayerBadgeKind.Supporter);
            // Prefer the creator heartbeat. The owner host-label payload
            // is only a fallback when the row is the agreed host.
            if(referenced&&(evidence.CreatorContributionFresh||(evidence.OwnerPublishedCreatorHostLabelFresh&&evidence.OwnerMatchesRow&&evidence.NativeHostAgreement)))result.Add(PlayerBadgeKind.Creator);
            // The tooltip has one line per badge in result order. CompatibleClient uses the peer
            // version from the evidence, and the other badges use fixed text. An empty result
            // gives an empty tooltip.
            string tooltipText=string.Join("\n",result.Select(kind=>kind==PlayerBadgeKind.CompatibleClient?DescribeCompatibleClient(evidence.CompatibleClientVersion):Describe(kind)));
            return BuildPresentation(result,tooltipText,capacity);
        }
        internal static PlayerBadgePresentation Collapse(PlayerBadgePresentation source,int capacity)
        {
            // A null source yields an empty presentation, with empty strings and zero, instead of
            // throwing.
            if(source is null)return new PlayerBadgePresentation(Array.Empty<PlayerBadgeKind>(),string.Empty,string.Empty,0);
            // Rebuilds from the stored full badge list and tooltip with the new capacity, without
            // reading any evidence again.
            return BuildPresentation(source.AllBadges,source.TooltipText,capacity);
        }
        /// <summary>
        /// These token strings match the cases in PlayerBadgeRenderPolicy.RenderToken. A token
        /// changed here alone would fall through to that method's default color case.
        /// </summary>
        private static string Token(PlayerBadgeKind badge)
        {
            switch(badge)
            {
                case PlayerBadgeKind.Host:return "[O]";
                case PlayerBadgeKind.Helper:return "[M]";
                case PlayerBadgeKind.CompatibleClient:return "[U]";
                case PlayerBadgeKind.ProtectedVictim:return "[V]";
                case PlayerBadgeKind.Suspect:return "[S]";
                case PlayerBadgeKind.Supporter:return "[♥]";
                case PlayerBadgeKind.Creator:return "[♪]";
                default:return string.Empty;
            }
        }
        /// <summary>
        /// Puts the token and two spaces before the version text from
        /// CompatibleClientPresencePolicy.LongLabel.
        /// </summary>
        private static string DescribeCompatibleClient(string peerVersion){return "[U]  "+CompatibleClientPresencePolicy.LongLabel(peerVersion);}
        private static string Describe(PlayerBadgeKind badge)
        {
            switch(badge)
            {
                case PlayerBadgeKind.Host:return "[O]  Owner / Host";
                case PlayerBadgeKind.Helper:return "[M] GalsaVia Helper (this lobby)";
                // Delegates to DescribeCompatibleClient so both tooltip paths share one format.
                case PlayerBadgeKind.CompatibleClient:return DescribeCompatibleClient("");
                case PlayerBadgeKind.ProtectedVictim:return "[V] — Protected clone-incident victim";
                case PlayerBadgeKind.Suspect:return "[S] — Open clone-incident suspect";
                case PlayerBadgeKind.Supporter:return "[♥] — GalsaVia community supporter";
                case PlayerBadgeKind.Creator:return "[♪] — GalsaVia creator identity";
                default:return string.Empty;
            }
        }
    }
    /// <summary>
    /// Recognizes supporter identities only through their SHA-256 hex digest. The raw identity is
    /// never compared with the list directly.
    /// </summary>
    internal static class SupporterBadgeIdentityPolicy
    {
        private static readonly string[] CompiledIdentityHashes=Array.Empty<string>();
        internal static bool IsRecognizedExactIdentity(string exactIdentity)=>MatchesCompiledIdentityHash(exactIdentity,CompiledIdentityHashes);
        internal static bool MatchesCompiledIdentityHash(string exactIdentity,IEnumerable<string> compiledIdentityHashes)
        {
            // The identity must be exactly 17 ASCII digits and the list non-null; anything else
            // returns false before any hashing.
            if(!IsExactSteamIdentityShape(exactIdentity)||compiledIdentityHashes is null)return false;
            string digest=ComputeSha256Hex(exactIdentity);
            foreach(string candidate in compiledIdentityHashes)
                if(IsSha256Hex(candidate)&&string.Equals(digest,candidate,StringComparison.OrdinalIgnoreCase))return true;
            return false;
        }
        private static bool IsExactSteamIdentityShape(string value)
        {
            // Checks only length and ASCII digits, so a 16- or 18-digit value, or one containing a
            // space or sign, fails.
            if(string.IsNullOrWhiteSpace(value)||value.Length!=17)return false;
            for(int i=0;i<value.Length;i++)if(value[i]<'0'||value[i]>'9')return false;
            return true;
        }
        private static bool IsSha256Hex(string value)
        {
            if(string.IsNullOrWhiteSpace(value)||value.Length!=64)return false;
            for(int i=0;i<value.Length;i++)
            {
                char c=value[i];
                if(!((c>='0'&&c<='9')||(c>='a'&&c<='f')||(c>='A'&&c<='F')))return false;
            }
            return true;
        }
        private static string ComputeSha256Hex(string value)
        {
            byte[] hash;
            // Hashes the UTF-8 bytes of the digit string; the using block disposes the hash
            // object.
            using(SHA256 sha=SHA256.Create())hash=sha.ComputeHash(Encoding.UTF8.GetBytes(value));
            StringBuilder builder=new StringBuilder(hash.Length*2);
            // X2 gives two uppercase hex characters per byte, so the 32-byte digest becomes the 64
            // characters that IsSha256Hex requires.
            foreach(byte b in hash)builder.Append(b.ToString("X2"));
            return builder.ToString();
        }
    }
}
