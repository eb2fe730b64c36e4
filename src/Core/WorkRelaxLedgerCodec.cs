using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>The JSON form of the data-contract ledger, in UTF-8.</summary>
    internal static class WorkRelaxLedgerCodec
    {
        private static readonly DataContractJsonSerializer Serializer =
            new DataContractJsonSerializer(typeof(WorkRelaxLedger));

        internal static string Serialize(WorkRelaxLedger ledger)
        {
            if (ledger == null) throw new ArgumentNullException(nameof(ledger));
            using (var stream = new MemoryStream())
            {
                Serializer.WriteObject(stream, ledger);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// Bad data throws SerializationException (or ArgumentNullException for null text), which
        /// the store reports and answers with the backup.
        /// </summary>
        internal static WorkRelaxLedger Deserialize(string json)
        {
            if (json == null) throw new ArgumentNullException(nameof(json));
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                if (!(Serializer.ReadObject(stream) is WorkRelaxLedger ledger))
                    throw new SerializationException("The Work / Relax ledger is empty.");
                ledger.NormalizeAfterDeserialize();
                return ledger;
            }
        }
    }

    internal static class WorkRelaxProfileKey
    {
        /// <summary>
        /// "p_" and the lowercase hex SHA-256 of the SteamID64 text, so file names never carry the
        /// Steam id itself.
        /// </summary>
        internal static string Create(string steamId64)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(steamId64));
                var builder = new StringBuilder(2 + hash.Length * 2).Append("p_");
                foreach (byte value in hash) builder.Append(value.ToString("x2"));
                return builder.ToString();
            }
        }
    }
}
