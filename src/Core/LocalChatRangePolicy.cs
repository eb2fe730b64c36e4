/*
 * Turns a configured local-chat range into the squared distance for the game's range check, and
 * finds where that check's constant sits in an instruction listing. Ranges are clamped to 5–25 m,
 * with NaN falling back to 15 m. The game's own 5 m (25 squared) is kept as the baseline value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GalsaVia.QoLTweaks.Core
{
    internal static class LocalChatRangePolicy
    {
        public const float GameMeters = 5f;
        public const float GameSquaredMeters = 25f;
        public const float DefaultMeters = 15f;
        public const float MinMeters = 5f;
        public const float MaxMeters = 25f;

        public static float ClampMeters(float configuredMeters)
        {
            // Math.Min and Math.Max return NaN for a NaN argument, so NaN is mapped to the default
            // first.
            if (float.IsNaN(configuredMeters))
            {
                return DefaultMeters;
            }
            return Math.Max(MinMeters, Math.Min(MaxMeters, configuredMeters));
        }

        public static float ResolveSquaredMeters(float configuredMeters)
        {
            float meters = ClampMeters(configuredMeters);
            // At or below 5 m, the exact game constant 25 is returned. Above that, the clamped
            // value is squared: 15 gives 225, and 40 is clamped to 25 and gives 625.
            return meters <= MinMeters ? GameSquaredMeters : meters * meters;
        }

        /// <summary>Finds the indexes of the game's squared chat-range constant that directly
        /// follows a SqrMagnitude call.</summary>
        public static int[] FindGateConstantIndexes(
            IList<string> opcodes,
            IList<string> operands)
        {
            List<int> indexes = new List<int>();
            // Null lists, or lists of unequal length, give an empty result instead of a partial
            // scan, since opcodes and operands are read as parallel pairs.
            if (opcodes == null || operands == null || opcodes.Count != operands.Count)
            {
                return indexes.ToArray();
            }

            // The loop starts at 1 because each candidate inspects the previous instruction. A
            // match needs an ldc.r4 whose operand parses to exactly 25, preceded by a call whose
            // operand contains "SqrMagnitude".
            for (int i = 1; i < opcodes.Count; i++)
            {
                float operandValue;
                if (string.Equals(opcodes[i], "ldc.r4", StringComparison.Ordinal) &&
                    TryParseInvariant(operands[i], out operandValue) &&
                    operandValue == GameSquaredMeters &&
                    string.Equals(opcodes[i - 1], "call", StringComparison.Ordinal) &&
                    operands[i - 1] != null &&
                    operands[i - 1].IndexOf("SqrMagnitude", StringComparison.Ordinal) >= 0)
                {
                    indexes.Add(i);
                }
            }
            return indexes.ToArray();
        }

        /// <summary>
        /// Invariant culture keeps a '.' decimal point meaning the same on every locale.
        /// </summary>
        private static bool TryParseInvariant(string operand, out float value)
        {
            return float.TryParse(
                operand,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out value);
        }
    }
}
