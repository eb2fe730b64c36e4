/*
 * Reduces a set of identity strings to a 16-digit uppercase hex fingerprint that does not depend
 * on input order. Values are trimmed, blanks are dropped, the rest are sorted ordinally, joined
 * with '|', and hashed with 64-bit FNV-1a over their UTF-8 bytes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace GalsaVia.QoLTweaks.Core
{
    internal static class IdentityAuthorityFingerprintPolicy
    {
        internal static string Build(IEnumerable<string> identities)
        {
            // Duplicates are kept, so ["a","a"] and ["a"] give different fingerprints. A null or
            // all-blank input hashes the empty string.
            string joined = string.Join(
                "|",
                (identities ?? Enumerable.Empty<string>())
                    .Select(value => (value ?? string.Empty).Trim())
                    .Where(value => value.Length > 0)
                    .OrderBy(value => value, StringComparer.Ordinal));
            ulong hash = 14695981039346656037;
            byte[] bytes = Encoding.UTF8.GetBytes(joined);
            for (int i = 0; i < bytes.Length; i++)
            {
                hash ^= bytes[i];
                hash *= 1099511628211;
            }

            return hash.ToString("X16", CultureInfo.InvariantCulture);
        }
    }

}
