/*
 * Turns the sender details of a clicked chat row into a short, line-based record for the
 * clipboard, or into a reason for refusing. The caller fills a ScopedSenderEvidenceContext at
 * click time. TryBuild checks it in a fixed order, so the first failing check picks the denial
 * text.
 */
namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>What a chat row knows about its sender when "copy player details" is clicked.</summary>
    internal sealed class ScopedSenderEvidenceContext
    {
        internal bool HasSenderBinding { get; set; }
        internal bool UniqueCurrentAgreement { get; set; }
        internal bool FreshAtClick { get; set; }
        internal bool ExactTupleMatches { get; set; }
        internal bool PrivilegedObserver { get; set; }
        internal string SteamId { get; set; } = string.Empty;
        internal string PlayerId { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to -1, which fails the row check until the caller sets a real index.
        /// </summary>
        internal int NativeRowIndex { get; set; } = -1;
        internal string SessionRowCorrelator { get; set; } = string.Empty;
    }

    internal static class ScopedSenderEvidencePolicy
    {
        internal const int MaximumEvidenceLength = 512;

        /// <summary>
        /// Builds the copyable sender record only for the host or a ready Helper, and only when the
        /// row's sender binding still agrees exactly at click time. The denial texts carry the
        /// phrases ChatActionDenialLogPolicy sorts by.
        /// </summary>
        internal static bool TryBuild(ScopedSenderEvidenceContext context, out string evidence, out string denial)
        {
            evidence = string.Empty;
            // A null context is denied with the same text as a missing binding.
            if (context == null || !context.HasSenderBinding)
            {
                denial = "this row has no exact player-sender binding";
                return false;
            }
            if (!context.PrivilegedObserver)
            {
                denial = "player details are available only to the host or a ready Helper";
                return false;
            }
            // All three agreement flags must hold; any one of them false gives the same denial.
            if (!context.UniqueCurrentAgreement || !context.FreshAtClick || !context.ExactTupleMatches)
            {
                denial = "the exact sender tuple did not agree at click time";
                return false;
            }
            // Line breaks are refused because the record puts one field per line, and a break
            // would add a line that reads as another field.
            if (!ModerationProtocolPolicy.IsSteamId64(context.SteamId)
                || string.IsNullOrWhiteSpace(context.PlayerId)
                || context.NativeRowIndex < 0
                || string.IsNullOrWhiteSpace(context.SessionRowCorrelator)
                || HasLineBreak(context.PlayerId)
                || HasLineBreak(context.SessionRowCorrelator))
            {
                denial = "a sender evidence field was malformed";
                return false;
            }

            // PlayerID and the session row are trimmed here, after the whitespace checks. The
            // zero-based row index is shown one-based, so 0 gives "#1".
            string record = "GalsaVia chat sender (this session only)" +
                            "\nSteamID64: " + context.SteamId +
                            "\nPlayerID: " + context.PlayerId.Trim() +
                            "\nPlayer row: #" + (context.NativeRowIndex + 1) +
                            "\nSession row: " + context.SessionRowCorrelator.Trim();
            // The cap applies to the whole record, so a long PlayerID or correlator can push it
            // past 512 even when every field is well formed.
            if (record.Length > MaximumEvidenceLength)
            {
                denial = "the clipboard record was too large";
                return false;
            }
            evidence = record;
            denial = string.Empty;
            return true;
        }

        private static bool HasLineBreak(string value)
        {
            return value.IndexOf('\n') >= 0 || value.IndexOf('\r') >= 0;
        }
    }
}
