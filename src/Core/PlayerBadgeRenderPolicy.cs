/*
 * Formats badge tokens as Unity rich text and handles the host label beside a player name. It
 * reads a label from the owner's role-label payload. When a custom label replaces the game's own
 * host suffix, it strips that suffix, but only for the agreed host row.
 */
using System;using System.Linq;using System.Text.RegularExpressions;

namespace GalsaVia.QoLTweaks.Core
{
    internal static class PlayerBadgeRenderPolicy
    {
        internal static string RenderCompactRichText(string displayText)
        {
            if(string.IsNullOrWhiteSpace(displayText))return string.Empty;
            // Dropping empty entries lets runs of spaces collapse. Tokens are joined with no
            // separator, so "[O] [U]" becomes two adjacent color tags.
            return string.Concat(displayText
                .Split(new[]{' '},StringSplitOptions.RemoveEmptyEntries)
                .Select(RenderToken));
        }

        private static string RenderToken(string token)
        {
            switch(token)
            {
                case "[O]":return "<color=#70D6FF>[O]</color>";
                case "[M]":return "<color=#A8D27A>[M]</color>";
                case "[U]":return "<color=#F4A261>[U]</color>";
                case "[V]":return "<color=#54D9E8>[V]</color>";
                case "[S]":return "<color=#FF5C5C>[S]</color>";
                case "[♥]":return "<color=#FF9EC4>[♥]</color>";
                case "[♪]":return "<color=#C29BFF>[♪]</color>";
                // Unrecognized tokens are still shown, wrapped in a default color tag, rather than
                // dropped.
                default:return "<color=#B9C7D6>"+token+"</color>";
            }
        }
    }
    internal static class PlayerHostLabelDisplayPolicy
    {
        internal static bool TryResolve(string payload,long nowUnixSeconds,bool isExactCurrentOwner,out string label)
        {
            // A label comes only from the exact current owner and only from a parsed Set
            // message with a non-blank label.
            label=string.Empty;if(!isExactCurrentOwner||!RoleLabelProtocolPolicy.TryParse(payload,nowUnixSeconds,out RoleLabelProtocolMessage message,out _)||message.Action!=RoleLabelProtocolAction.Set||string.IsNullOrWhiteSpace(message.Label))return false;
            label=message.Label;return true;
        }
        internal static bool TrySuppressNativeHostSuffix(string renderedName,string nativeHostLabel,bool uniqueExactRow,bool ownerMatchesRow,bool nativeHostAgreement,bool customHostLabelActive,out string replacement)
        {
            string cleanNativeLabel=(nativeHostLabel??string.Empty).Trim();
            // Example: native label "(Host)" gives the suffix " (Host)", and "Player (Host)"
            // becomes "Player". Matching is ordinal, so it is case-sensitive.
            string suffix=string.IsNullOrWhiteSpace(cleanNativeLabel)?string.Empty:" "+cleanNativeLabel;
            replacement=string.Empty;
            if(!uniqueExactRow||!ownerMatchesRow||!nativeHostAgreement||!customHostLabelActive||string.IsNullOrWhiteSpace(suffix)||string.IsNullOrWhiteSpace(renderedName)||!renderedName.EndsWith(suffix,StringComparison.Ordinal))return false;
            // Returns false when stripping leaves only whitespace, so a name made only of the
            // suffix is never blanked.
            replacement=renderedName.Substring(0,renderedName.Length-suffix.Length);return !string.IsNullOrWhiteSpace(replacement);
        }
        internal static bool TrySuppressNativeHostSuffix(string renderedName,bool uniqueExactRow,bool ownerMatchesRow,bool nativeHostAgreement,bool creatorContributionFresh,bool customHostLabelActive,out string replacement)
        {
            // This overload fixes the native label to "(Host)" and also requires a fresh creator
            // contribution; otherwise replacement stays empty.
            replacement=string.Empty;return creatorContributionFresh&&TrySuppressNativeHostSuffix(renderedName,"(Host)",uniqueExactRow,ownerMatchesRow,nativeHostAgreement,customHostLabelActive,out replacement);
        }
    }
}
