/*
 * Serializes and parses a multi-slot avatar store as newline-separated key=value lines. The layout
 * is a header, the selected slot, a legacy hash line (current format only), a name/payload pair
 * per slot, and an end= line carrying the slot count. Parsing accepts a store only if that end
 * line sits exactly where the expected slot count puts it, so a partially written file is
 * rejected. ChooseFirstValid applies that test across candidate files, and RotationPlan lists the
 * moves that shift files one place down a backup chain.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// Line-oriented ASCII envelope (format BSAVSTORE2) that holds every avatar
    /// slot in one file with a commit line (format BSAVSTORE1 stays parseable).
    /// Names travel as UTF-8 base64 so any text survives. Pure and Unity-free;
    /// the caller owns directory durability.
    /// </summary>
    internal static class AvatarSlotStoreFormat
    {
        internal const string Header = "BSAVSTORE2";
        internal const string LegacyHeader = "BSAVSTORE1";

        /// <summary>
        /// Writes the current header with an empty legacy line.
        /// </summary>
        internal static string Format(int selectedSlot, IReadOnlyList<string> names, IReadOnlyList<string> payloads)
        {
            return Format(selectedSlot, null, names, payloads);
        }

        internal static string Format(int selectedSlot, string legacyConfigHash, IReadOnlyList<string> names, IReadOnlyList<string> payloads)
        {
            // Extra entries in the longer list are dropped, and the end line records the count
            // actually written; for example, 3 names and 2 payloads yield two slot pairs and
            // end=2.
            int slotCount = Math.Min(names.Count, payloads.Count);
            var builder = new StringBuilder();
            builder.Append(Header).Append('\n');
            builder.Append("selected=").Append(selectedSlot.ToString(CultureInfo.InvariantCulture)).Append('\n');
            builder.Append("legacy=").Append(legacyConfigHash ?? string.Empty).Append('\n');
            for (int slot = 0; slot < slotCount; slot++)
            {
                builder.Append("name=").Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(names[slot] ?? string.Empty))).Append('\n');
                // Payloads are written as-is, so each must stay on one line for TryParse to find
                // the lines that follow it.
                builder.Append("payload=").Append(payloads[slot] ?? string.Empty).Append('\n');
            }

            builder.Append("end=").Append(slotCount.ToString(CultureInfo.InvariantCulture)).Append('\n');
            return builder.ToString();
        }

        internal static bool TryParse(string text, int slotCount, out int selectedSlot, out string[] names, out string[] payloads)
        {
            string legacyConfigHash;
            return TryParse(text, slotCount, out selectedSlot, out legacyConfigHash, out names, out payloads);
        }

        internal static bool TryParse(string text, int slotCount, out int selectedSlot, out string legacyConfigHash, out string[] names, out string[] payloads)
        {
            selectedSlot = -1;
            legacyConfigHash = null;
            // The output arrays are sized to the requested count even when parsing fails, so
            // callers always get non-null arrays.
            names = new string[slotCount];
            payloads = new string[slotCount];
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            // CRLF is folded to LF first, so files rewritten with Windows line endings still split
            // into the same lines.
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            if (lines.Length == 0)
            {
                return false;
            }

            int cursor;
            if (lines[0] == Header)
            {
                cursor = 3; // header, selected, and non-secret legacy hash precede slot rows
            }
            else if (lines[0] == LegacyHeader)
            {
                cursor = 2; // legacy stores lack this line but still must commit with an end marker
            }
            else
            {
                return false;
            }

            // Example: the current header with 2 slots puts the commit line at index 3 + 4 = 7,
            // and the legacy header puts it at index 6. Lines after the commit line are ignored.
            int commitIndex = cursor + (slotCount * 2);
            if (lines.Length <= commitIndex)
            {
                return false; // no commit line: the store was never fully written
            }

            int endCount;
            // The end count must equal the requested slot count, so a store written with a
            // different number of slots is rejected rather than read partially.
            if (!lines[commitIndex].StartsWith("end=", StringComparison.Ordinal) ||
                !int.TryParse(lines[commitIndex].Substring(4), NumberStyles.Integer, CultureInfo.InvariantCulture, out endCount) ||
                endCount != slotCount)
            {
                return false;
            }

            if (!lines[1].StartsWith("selected=", StringComparison.Ordinal) ||
                !int.TryParse(lines[1].Substring(9), NumberStyles.Integer, CultureInfo.InvariantCulture, out selectedSlot))
            {
                return false;
            }

            if (cursor == 3)
            {
                if (!lines[2].StartsWith("legacy=", StringComparison.Ordinal))
                {
                    return false;
                }

                // The hash is everything after the prefix and may be empty; legacy stores leave it
                // null.
                legacyConfigHash = lines[2].Substring(7);
            }

            try
            {
                for (int slot = 0; slot < slotCount; slot++)
                {
                    string nameLine = lines[cursor + (slot * 2)];
                    string payloadLine = lines[cursor + 1 + (slot * 2)];
                    if (!nameLine.StartsWith("name=", StringComparison.Ordinal) ||
                        !payloadLine.StartsWith("payload=", StringComparison.Ordinal))
                    {
                        return false;
                    }

                    // Invalid base64 raises FormatException, which is caught below and reported as
                    // a parse failure.
                    names[slot] = Encoding.UTF8.GetString(Convert.FromBase64String(nameLine.Substring(5)));
                    payloads[slot] = payloadLine.Substring(8);
                }
            }
            catch (FormatException)
            {
                return false;
            }

            return true;
        }

        /// <summary>Index of the first candidate that parses as a complete store; -1 when none does.</summary>
        internal static int ChooseFirstValid(IReadOnlyList<string> candidatesInOrder, int slotCount)
        {
            for (int index = 0; index < candidatesInOrder.Count; index++)
            {
                int selected;
                string[] names;
                string[] payloads;
                string legacyConfigHash;
                if (candidatesInOrder[index] != null &&
                    TryParse(candidatesInOrder[index], slotCount, out selected, out legacyConfigHash, out names, out payloads))
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// Pairs each file with its successor, working from the second-to-last back to the first.
        /// Applied in order, the chain shifts down one place and no file is overwritten before it
        /// has been moved. Example: [a, b, c] gives (b, c) then (a, b); fewer than two files give
        /// an empty plan.
        /// </summary>
        internal static KeyValuePair<string, string>[] RotationPlan(IReadOnlyList<string> filesInOrder)
        {
            var plan = new List<KeyValuePair<string, string>>();
            for (int index = filesInOrder.Count - 2; index >= 0; index--)
            {
                plan.Add(new KeyValuePair<string, string>(filesInOrder[index], filesInOrder[index + 1]));
            }

            return plan.ToArray();
        }
    }
}
