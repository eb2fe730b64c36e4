/*
 * Moves an amount of a tracked metric between the Work, Relax and unclassified shares of a
 * ModeAllocation and records the move as a WorkRelaxCorrection. Reclassify and Undo both pass
 * through Move, which checks the request, builds the new balance and returns it together with the
 * correction. The balance passed in is left as it was, and the caller decides what to keep.
 * PlayerMessage turns the exceptions these calls throw into short chat text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>One Move or Undo of an amount between labels; the ledger stores it as a correction row.</summary>
    internal sealed class WorkRelaxCorrection
    {
        internal WorkRelaxCorrection(
            string metricKey,
            WorkRelaxAttributionMode fromMode,
            WorkRelaxAttributionMode toMode,
            double amount,
            string targetEventId,
            bool isUndo)
        {
            MetricKey = metricKey;
            FromMode = fromMode;
            ToMode = toMode;
            Amount = amount;
            TargetEventId = targetEventId;
            IsUndo = isUndo;
        }

        internal string MetricKey { get; }
        internal WorkRelaxAttributionMode FromMode { get; }
        internal WorkRelaxAttributionMode ToMode { get; }
        internal double Amount { get; }
        internal string TargetEventId { get; }
        internal bool IsUndo { get; }
    }

    /// <summary>A validated correction and the balance after it.</summary>
    internal readonly struct WorkRelaxCorrectionResult
    {
        internal WorkRelaxCorrectionResult(WorkRelaxCorrection correction, ModeAllocation balance)
        {
            Correction = correction;
            Balance = balance;
        }

        internal WorkRelaxCorrection Correction { get; }
        internal ModeAllocation Balance { get; }
    }

    internal static class WorkRelaxCorrectionPolicy
    {
        /// <summary>
        /// Moves amount from one label to another. Throws ArgumentException when the amount is not
        /// a positive finite number, the labels are the same, or the from-label holds less than
        /// the amount in balance.
        /// </summary>
        internal static WorkRelaxCorrectionResult Reclassify(
            string metricKey,
            ModeAllocation balance,
            WorkRelaxAttributionMode from,
            WorkRelaxAttributionMode to,
            double amount,
            string targetEventId)
        {
            return Move(metricKey, balance, from, to, amount, targetEventId, false);
        }

        /// <summary>Moves the original correction's amount back, under the same balance rules.</summary>
        internal static WorkRelaxCorrectionResult Undo(
            string metricKey,
            ModeAllocation balance,
            WorkRelaxCorrection original,
            string targetId)
        {
            if (original == null) throw new ArgumentNullException(nameof(original));
            // Undo swaps the original labels and reuses the original amount. With Work 10 and
            // Relax 2, a move of 3 from Work to Relax leaves Work 7 and Relax 5. Undoing it moves
            // 3 back from Relax and restores Work 10 and Relax 2. It throws if Relax has since
            // dropped below 3.
            return Move(metricKey, balance, original.ToMode, original.FromMode, original.Amount, targetId, true);
        }

        internal static string PlayerMessage(Exception ex)
        {
            if (ex is KeyNotFoundException) return "The GalsaVia Report does not track that value.";
            // ArgumentNullException derives from ArgumentException, so a null original from Undo
            // also lands here. Move builds its exceptions without a parameter name, so their
            // messages are returned whole.
            if (ex is ArgumentException argument)
            {
                // ArgumentException adds " (Parameter 'name')" to its message; the player only
                // needs the reason.
                int cut = argument.ParamName == null ? -1 : argument.Message.IndexOf(" (Parameter '", StringComparison.Ordinal);
                // The message is cut only when a parameter name is set and the marker is found
                // after the first character; otherwise the full message is returned.
                return cut > 0 ? argument.Message.Substring(0, cut) : argument.Message;
            }
            if (ex is InvalidOperationException) return ex.Message;
            // A null exception fails every type test above and reaches this line, giving the
            // unknown error text.
            return "The change could not be made (" + (ex == null ? "unknown error" : ex.GetType().Name) + ").";
        }

        private static WorkRelaxCorrectionResult Move(
            string metricKey,
            ModeAllocation balance,
            WorkRelaxAttributionMode from,
            WorkRelaxAttributionMode to,
            double amount,
            string targetEventId,
            bool isUndo)
        {
            // The checks run in this order, so a NaN amount between two equal labels reports the
            // amount problem first.
            if (double.IsNaN(amount) || double.IsInfinity(amount) || amount <= 0d)
            {
                throw new ArgumentException("The amount to move must be a number above zero.");
            }
            if (from == to)
            {
                throw new ArgumentException("That is already labelled " + to + ".");
            }
            double available = Share(balance, from);
            // The comparison has no tolerance. Moving exactly the available share is allowed and
            // leaves that share at zero, while a negative share rejects every amount.
            if (amount > available)
            {
                // The numbers show at most two decimals in the invariant culture. With 2.5
                // available and an amount of 3, the text reads "Only 2.5 is labelled Work, so 3
                // cannot be moved."
                throw new ArgumentException(
                    "Only " + available.ToString("0.##", CultureInfo.InvariantCulture) + " is labelled " + from
                    + ", so " + amount.ToString("0.##", CultureInfo.InvariantCulture) + " cannot be moved.");
            }
            // Taking the amount from one share and adding it to the other keeps Work plus Relax
            // plus Unclassified unchanged. Each Add returns a new ModeAllocation.
            ModeAllocation next = Add(Add(balance, from, -amount), to, amount);
            return new WorkRelaxCorrectionResult(
                new WorkRelaxCorrection(metricKey, from, to, amount, targetEventId, isUndo),
                next);
        }

        private static double Share(ModeAllocation balance, WorkRelaxAttributionMode mode)
        {
            switch (mode)
            {
                case WorkRelaxAttributionMode.Work: return balance.Work;
                case WorkRelaxAttributionMode.Relax: return balance.Relax;
                // Any mode other than Work or Relax reads the unclassified share, and Add below
                // uses the same mapping, so reading and writing always agree.
                default: return balance.Unclassified;
            }
        }

        private static ModeAllocation Add(ModeAllocation value, WorkRelaxAttributionMode mode, double amount)
        {
            switch (mode)
            {
                case WorkRelaxAttributionMode.Work: return new ModeAllocation(value.Work + amount, value.Relax, value.Unclassified);
                case WorkRelaxAttributionMode.Relax: return new ModeAllocation(value.Work, value.Relax + amount, value.Unclassified);
                default: return new ModeAllocation(value.Work, value.Relax, value.Unclassified + amount);
            }
        }
    }
}
