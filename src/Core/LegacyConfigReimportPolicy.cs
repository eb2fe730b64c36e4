/*
 * Decides whether a legacy config source should be reimported by comparing a recorded content hash
 * with the current one. ContentHash hashes paired names and payloads with SHA-256, and
 * HasAnyPayload tells whether any payload has text. Decide combines the two hashes with that flag
 * into Keep, RecordHash or Reimport.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace GalsaVia.QoLTweaks.Core
{
    internal static class LegacyConfigReimportPolicy
    {
        internal static LegacyConfigAction Decide(
            string recordedHash,
            string currentHash,
            bool legacyHasAnyPayload)
        {
            // No recorded hash: treat as first observation.
            if (recordedHash == null)
            {
                return LegacyConfigAction.RecordHash;
            }

            // The physical file disappeared.
            if (currentHash == null)
            {
                return recordedHash.Length == 0
                    ? LegacyConfigAction.Keep                 // never recorded either
                    : LegacyConfigAction.RecordHash;
            }

            // Steady state: nothing changed since the last action.
            if (string.Equals(recordedHash, currentHash, StringComparison.Ordinal))
            {
                return LegacyConfigAction.Keep;
            }

            // The content changed, but the legacy source has nothing to import: record only.
            if (!legacyHasAnyPayload)
            {
                return LegacyConfigAction.RecordHash;
            }

            // Only a changed hash with real payload reaches this line, so content that is already
            // recorded is never reimported again.
            return LegacyConfigAction.Reimport;
        }

        /// <summary>
        /// Null or whitespace-only payloads don't count, and an empty list returns false.
        /// </summary>
        internal static bool HasAnyPayload(IReadOnlyList<string> payloads)
        {
            for (int i = 0; i < payloads.Count; i++)
            {
                if (!string.IsNullOrWhiteSpace(payloads[i]))
                {
                    return true;
                }
            }

            return false;
        }

        internal static string ContentHash(IReadOnlyList<string> names, IReadOnlyList<string> payloads)
        {
            StringBuilder builder = new StringBuilder();
            // Entries past the shorter of the two lists are ignored and do not affect the hash.
            int count = Math.Min(names.Count, payloads.Count);
            for (int i = 0; i < count; i++)
            {
                // Base64 keeps each name on a single line of the hashed text, whatever characters
                // the name contains.
                builder.Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(names[i] ?? string.Empty))).Append('\n');
                builder.Append(payloads[i] ?? string.Empty).Append('\n');
            }

            using (SHA256 sha = SHA256.Create())
            {
                // Produces 64 uppercase hex characters, because BitConverter's dashes are
                // stripped.
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(builder.ToString()))).Replace("-", string.Empty);
            }
        }
    }
}
