/*
 * Turns raw supporter transactions into display-ready data. RollUp groups the transactions by
 * sender into ordered per-supporter totals through a private builder, and the remaining methods
 * count, filter, total and format the same transactions for the ledger UI. Every amount passes
 * through ParseReceived, so a single unparsable Received value throws and aborts the whole call
 * that met it. Every free text shown to players passes through SanitizeForDisplay, which removes
 * control characters and defuses rich-text tags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// User-facing presentation policy for the signed supporter ledger. This layer owns
    /// deterministic roll-up, ordering, empty-state, and safe rich-text presentation decisions.
    /// </summary>
    internal static class SupporterLedgerPolicy
    {
        /// <summary>
        /// Shown by GetDisplayMessage in place of a null or empty message; it is returned as is and
        /// never sanitized.
        /// </summary>
        public const string EmptyMessageLabel = "No public message was included.";

        /// <summary>
        /// Returns one rollup per distinct sender, in the order each sender first appears. Null
        /// input, empty input, or input holding only null entries gives an empty array.
        /// </summary>
        public static SupporterIdentityRollup[] RollUp(SupporterTransaction[] transactions)
        {
            if (transactions == null || transactions.Length == 0)
            {
                return new SupporterIdentityRollup[0];
            }

            List<RollupBuilder> builders = new List<RollupBuilder>();
            // The list keeps first-seen order and the dictionary finds an existing group. Lookups
            // ignore case, so "Ana" and "ANA" share one rollup, and that rollup keeps the spelling
            // seen first, here "Ana".
            Dictionary<string, RollupBuilder> byName = new Dictionary<string, RollupBuilder>(StringComparer.OrdinalIgnoreCase);
            foreach (SupporterTransaction transaction in transactions)
            {
                if (transaction == null)
                {
                    continue;
                }

                // A null sender is grouped with the empty-string sender, because a Dictionary key
                // can't be null.
                var name = transaction.From ?? string.Empty;
                RollupBuilder builder;
                if (!byName.TryGetValue(name, out builder))
                {
                    builder = new RollupBuilder(name);
                    byName.Add(name, builder);
                    builders.Add(builder);
                }

                // Can throw FormatException through ParseReceived, and that discards the whole
                // roll-up, including any groups already built.
                builder.Add(transaction);
            }

            var result = new SupporterIdentityRollup[builders.Count];
            for (var index = 0; index < builders.Count; index++)
            {
                result[index] = builders[index].Build();
            }
            return result;
        }

        /// <summary>
        /// Counts messages that are not null or empty. A whitespace-only message is counted here,
        /// though GetPublicMessages leaves it out.
        /// </summary>
        public static int CountNonEmptyMessages(SupporterTransaction[] transactions)
        {
            if (transactions == null)
            {
                return 0;
            }

            var count = 0;
            foreach (SupporterTransaction transaction in transactions)
            {
                if (transaction != null && !string.IsNullOrEmpty(transaction.Message))
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Keeps only transactions whose message has at least one non-whitespace character, in
        /// their original order.
        /// </summary>
        public static SupporterTransaction[] GetPublicMessages(SupporterIdentityRollup supporter)
        {
            if (supporter == null || supporter.Transactions.Length == 0)
            {
                return new SupporterTransaction[0];
            }

            var messages = new List<SupporterTransaction>();
            foreach (SupporterTransaction transaction in supporter.Transactions)
            {
                if (transaction != null && !string.IsNullOrWhiteSpace(transaction.Message))
                {
                    messages.Add(transaction);
                }
            }
            return messages.ToArray();
        }

        /// <summary>
        /// Sums every non-null transaction. It throws instead of skipping when an amount won't
        /// parse, so a partial total is never returned.
        /// </summary>
        public static decimal GetTotalReceived(SupporterTransaction[] transactions)
        {
            if (transactions == null)
            {
                return decimal.Zero;
            }

            decimal total = 0;
            foreach (SupporterTransaction transaction in transactions)
            {
                if (transaction != null)
                {
                    total += ParseReceived(transaction.Received);
                }
            }
            return total;
        }

        /// <summary>
        /// Always gives two decimals in invariant culture: 5 becomes "$5.00", 12.3 becomes
        /// "$12.30", and -5 becomes "$-5.00".
        /// </summary>
        public static string FormatReceived(decimal amount)
        {
            return "$" + amount.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A null or whitespace-only date gets a fixed placeholder; any other value is shown as
        /// stored, only sanitized, and is never parsed as a date.
        /// </summary>
        public static string FormatDateLabel(string dateTimeUtc)
        {
            return string.IsNullOrWhiteSpace(dateTimeUtc)
                ? "Date not recorded"
                : SanitizeForDisplay(dateTimeUtc);
        }

        /// <summary>
        /// Builds "♥ date • sender • $amount" from sanitized parts. It throws ArgumentNullException
        /// for a null transaction and FormatException for an unparsable amount.
        /// </summary>
        public static string BuildTransactionHeading(SupporterTransaction transaction)
        {
            if (transaction == null)
            {
                throw new ArgumentNullException("transaction");
            }

            return "♥ " + FormatDateLabel(transaction.DateTimeUtc) +
                " • " + SanitizeForDisplay(transaction.From) +
                " • " + FormatReceived(ParseReceived(transaction.Received));
        }

        public static string GetDisplayMessage(string message)
        {
            return string.IsNullOrEmpty(message) ? EmptyMessageLabel : SanitizeForDisplay(message);
        }

        public static string SanitizeForDisplay(string value)
        {
            var text = value ?? string.Empty;
            if (text.Length == 0)
            {
                return string.Empty;
            }

            var builder = new StringBuilder(text.Length);
            for (var i = 0; i < text.Length; i++)
            {
                var character = text[i];
                if (char.IsControl(character))
                {
                    continue;
                }

                builder.Append(character);
                // The lookahead skips the control characters that are about to be dropped. Without
                // it, "<\nb" would bypass the check and come out as a live "<b".
                var next = i + 1;
                while (next < text.Length && char.IsControl(text[next]))
                {
                    next++;
                }
                if (character == '<' && next < text.Length && CouldStartRichTextTag(text[next]))
                {
                    // ZERO WIDTH SPACE breaks TMP markup without adding a visible glyph. Raw
                    // signed message strings are tainted input until every insertion site passes
                    // through this helper; plain text deliberately still renders as plain text.
                    builder.Append('\u200B');
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Letters, closing slash, colour hash and the '!'/'?' forms are treated as possible tag
        /// starts; digits and spaces are not.
        /// </summary>
        private static bool CouldStartRichTextTag(char character)
        {
            return char.IsLetter(character) ||
                character == '/' || character == '#' || character == '!' || character == '?';
        }

        /// <summary>
        /// Accepts only an optional sign, digits and an invariant '.' decimal point. "12.50" and
        /// "-3" parse, while "1,000", " 5" and null throw FormatException.
        /// </summary>
        private static decimal ParseReceived(string received)
        {
            decimal amount;
            if (decimal.TryParse(
                received,
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture,
                out amount))
            {
                return amount;
            }

            throw new FormatException("Supporter received amount is not a canonical decimal value.");
        }

        /// <summary>
        /// Collects one sender's transactions. The total and message count are updated as each
        /// transaction is added, and Build copies the list so the rollup holds its own array.
        /// </summary>
        private sealed class RollupBuilder
        {
            private decimal _totalReceived;
            private int _messageCount;
            private readonly List<SupporterTransaction> _transactions = new List<SupporterTransaction>();

            public RollupBuilder(string name)
            {
                Name = name;
            }

            public string Name { get; }

            public void Add(SupporterTransaction transaction)
            {
                _transactions.Add(transaction);
                _totalReceived += ParseReceived(transaction.Received);
                if (!string.IsNullOrEmpty(transaction.Message))
                {
                    _messageCount++;
                }
            }

            public SupporterIdentityRollup Build()
            {
                return new SupporterIdentityRollup(
                    Name,
                    _totalReceived,
                    _transactions.ToArray(),
                    _messageCount);
            }
        }
    }
}
