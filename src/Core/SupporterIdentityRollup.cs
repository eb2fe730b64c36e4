/*
 * Plain immutable records for supporter payments. A rollup groups one supporter's name, decimal
 * total, transaction list and message count. Each transaction keeps its date, sender, message and
 * amount as raw strings.
 */
using System.Linq;

namespace GalsaVia.QoLTweaks.Core
{
    internal sealed class SupporterIdentityRollup
    {
        public SupporterIdentityRollup(
            string name,
            decimal totalReceived,
            SupporterTransaction[] transactions,
            int messageCount)
        {
            Name = name;
            TotalReceived = totalReceived;
            Transactions = transactions;
            MessageCount = messageCount;
        }

        public string Name { get; }
        public decimal TotalReceived { get; }
        public SupporterTransaction[] Transactions { get; }
        public int MessageCount { get; }
    }

    internal sealed class SupporterTransaction
    {
        /// <summary>
        /// Nulls become empty strings here, unlike the rollup constructor, which stores its
        /// arguments, including the array reference, as given.
        /// </summary>
        public SupporterTransaction(
            string dateTimeUtc,
            string from,
            string message,
            string received)
        {
            DateTimeUtc = dateTimeUtc ?? string.Empty;
            From = from ?? string.Empty;
            Message = message ?? string.Empty;
            Received = received ?? string.Empty;
        }

        public string DateTimeUtc { get; }
        public string From { get; }
        public string Message { get; }
        public string Received { get; }
    }
}
