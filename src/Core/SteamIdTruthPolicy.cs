/*
 * Grades how well a player's claimed SteamID is backed and carries those grades between peers.
 * SteamIdTruthPolicy grades a claim either from direct transport data (Classify) or from an
 * owner's published attestation (ClassifyFromHostAttestation); IsTrusted and IsSpoofed collapse
 * the grades into two groups. SteamIdTruthAttestationPolicy writes transport verdicts into one
 * pipe-delimited string with an issue time. It also parses such a string back into the map keyed
 * by PurrNet id that ClassifyFromHostAttestation reads, rejecting it once it is too old.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GalsaVia.QoLTweaks.Core
{
    internal readonly struct SteamIdTruthRow
    {
        /// <summary>
        /// Null ids are stored as empty strings, so readers of a row never see null.
        /// </summary>
        internal SteamIdTruthRow(
            string purrNetId,
            string claimedSteamId,
            SteamIdTruthState state)
        {
            PurrNetId = purrNetId ?? string.Empty;
            ClaimedSteamId = claimedSteamId ?? string.Empty;
            State = state;
        }

        internal string PurrNetId { get; }
        internal string ClaimedSteamId { get; }
        internal SteamIdTruthState State { get; }
    }

    internal readonly struct SteamIdTruthAttestationEntry
    {
        internal SteamIdTruthAttestationEntry(string claimedSteamId, bool verified)
        {
            ClaimedSteamId = claimedSteamId;
            Verified = verified;
        }

        internal string ClaimedSteamId { get; }
        internal bool Verified { get; }
    }

    // Pure policy kernel; callers pass only claim strings, booleans, and integer SteamIDs.
    internal static class SteamIdTruthPolicy
    {
        /// <summary>
        /// Checks run in a fixed order. An unparsable claim wins over everything, and the local
        /// player is accepted as itself. Transport data decides when present, with a zero transport
        /// id counting as unknown. Only without transport does unique lobby membership corroborate.
        /// Example: a claim X with transport id X gives TransportVerified; with a different
        /// non-zero id it gives TransportMismatch.
        /// </summary>
        internal static SteamIdTruthState Classify(
            string claimedSteamId,
            bool isLocalPlayer,
            bool transportAvailable,
            ulong transportSteamId,
            bool isUniqueCurrentLobbyMember)
        {
            if (!TryParseClaim(claimedSteamId, out ulong claimed))
            {
                return SteamIdTruthState.InvalidClaim;
            }

            if (isLocalPlayer)
            {
                return SteamIdTruthState.LocalSelf;
            }

            if (transportAvailable)
            {
                if (transportSteamId == 0UL)
                {
                    return SteamIdTruthState.Unconfirmed;
                }

                return transportSteamId == claimed
                    ? SteamIdTruthState.TransportVerified
                    : SteamIdTruthState.TransportMismatch;
            }

            return isUniqueCurrentLobbyMember
                ? SteamIdTruthState.LobbyCorroborated
                : SteamIdTruthState.Unconfirmed;
        }

        /// <summary>
        /// An attestation row counts only if it records the very claim being checked. A row for the
        /// same PurrNet id with a different claim gives Unconfirmed instead of falling back to the
        /// lobby check. With no matching row, or no map, the lobby check applies as in Classify.
        /// </summary>
        internal static SteamIdTruthState ClassifyFromHostAttestation(
            string claimedSteamId,
            string purrNetId,
            IReadOnlyDictionary<string, SteamIdTruthAttestationEntry> attestation,
            bool isUniqueCurrentLobbyMember)
        {
            SteamIdTruthAttestationEntry entry;
            if (!TryParseClaim(claimedSteamId, out _))
            {
                return SteamIdTruthState.InvalidClaim;
            }

            if (attestation != null &&
                attestation.TryGetValue(purrNetId ?? string.Empty, out entry))
            {
                if (!string.Equals(entry.ClaimedSteamId, claimedSteamId, StringComparison.Ordinal))
                {
                    return SteamIdTruthState.Unconfirmed;
                }

                return entry.Verified
                    ? SteamIdTruthState.HostAttestedVerified
                    : SteamIdTruthState.HostAttestedMismatch;
            }

            return isUniqueCurrentLobbyMember
                ? SteamIdTruthState.LobbyCorroborated
                : SteamIdTruthState.Unconfirmed;
        }

        /// <summary>
        /// LobbyCorroborated counts here alongside the direct verifications. Unconfirmed and
        /// InvalidClaim belong to neither this group nor IsSpoofed.
        /// </summary>
        internal static bool IsTrusted(SteamIdTruthState state)
        {
            return state == SteamIdTruthState.LocalSelf ||
                state == SteamIdTruthState.TransportVerified ||
                state == SteamIdTruthState.HostAttestedVerified ||
                state == SteamIdTruthState.LobbyCorroborated;
        }

        internal static bool IsSpoofed(SteamIdTruthState state)
        {
            return state == SteamIdTruthState.TransportMismatch ||
                state == SteamIdTruthState.HostAttestedMismatch;
        }

        /// <summary>
        /// NumberStyles.None rejects signs, spaces and separators, so the claim must be bare digits
        /// that also pass IsSteamId64.
        /// </summary>
        private static bool TryParseClaim(string claimedSteamId, out ulong claimed)
        {
            claimed = 0UL;
            return ModerationProtocolPolicy.IsSteamId64(claimedSteamId ?? string.Empty) &&
                ulong.TryParse(
                    claimedSteamId,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out claimed);
        }
    }

    // Pure owner-snapshot encode/decode policy. Callers pass the expected owner and the
    // current clock.
    internal static class SteamIdTruthAttestationPolicy
    {
        internal const string Version = "sidtruth1";
        internal const int MaxValueLength = 8000;
        /// <summary>
        /// MaxLeaseAgeSeconds and MaxFutureClockSkewSeconds bound how old an issue time may be, and
        /// how far ahead of the reader's clock.
        /// </summary>
        internal const long MaxLeaseAgeSeconds = 20L;
        private const long MaxFutureClockSkewSeconds = 5L;

        /// <summary>
        /// Output shape: sidtruth1|owner|issued|id=claim:V;id=claim:X. Only TransportVerified (V)
        /// and TransportMismatch (X) rows are written; every other state is skipped. The first row
        /// that would push the text past MaxValueLength ends the list, so later rows are dropped
        /// even if they are shorter. An empty row list still yields a header with an empty fourth
        /// field.
        /// </summary>
        internal static string Build(
            string ownerSteamId,
            long issuedUnixSeconds,
            IEnumerable<SteamIdTruthRow> rows)
        {
            var builder = new StringBuilder();
            builder
                .Append(Version)
                .Append('|')
                .Append(ownerSteamId)
                .Append('|')
                .Append(issuedUnixSeconds.ToString(CultureInfo.InvariantCulture))
                .Append('|');

            bool wroteRow = false;
            foreach (SteamIdTruthRow row in rows ?? Array.Empty<SteamIdTruthRow>())
            {
                char stateToken;
                if (row.State == SteamIdTruthState.TransportVerified)
                {
                    stateToken = 'V';
                }
                else if (row.State == SteamIdTruthState.TransportMismatch)
                {
                    stateToken = 'X';
                }
                else
                {
                    continue;
                }

                string fragment = (wroteRow ? ";" : string.Empty) +
                    row.PurrNetId + "=" +
                    row.ClaimedSteamId + ":" +
                    stateToken;
                if (builder.Length + fragment.Length > MaxValueLength)
                {
                    break;
                }

                builder.Append(fragment);
                wroteRow = true;
            }

            return builder.ToString();
        }

        internal static bool TryParse(
            string value,
            string expectedOwnerSteamId,
            long nowUnixSeconds,
            out Dictionary<string, SteamIdTruthAttestationEntry> entries)
        {
            entries = new Dictionary<string, SteamIdTruthAttestationEntry>(StringComparer.Ordinal);
            string[] parts = (value ?? string.Empty).Split('|');
            // Exactly four fields are required. The owner must both look like a SteamID and match
            // the caller's expected owner exactly.
            if (parts.Length != 4 ||
                !string.Equals(parts[0], Version, StringComparison.Ordinal) ||
                !ModerationProtocolPolicy.IsSteamId64(expectedOwnerSteamId ?? string.Empty) ||
                !string.Equals(parts[1], expectedOwnerSteamId, StringComparison.Ordinal) ||
                !long.TryParse(
                    parts[2],
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out long issuedUnixSeconds))
            {
                return false;
            }

            // The accepted age runs from -5 to 20 seconds. Example: a string issued at 1000 is
            // accepted at now 995 or 1020 and rejected at 994 or 1021.
            long age = nowUnixSeconds - issuedUnixSeconds;
            if (age < -MaxFutureClockSkewSeconds || age > MaxLeaseAgeSeconds)
            {
                return false;
            }

            if (parts[3].Length == 0)
            {
                return true;
            }

            string[] rows = parts[3].Split(';');
            foreach (string row in rows)
            {
                int separator = row.IndexOf('=');
                int stateSeparator = row.LastIndexOf(':');
                // Requires a non-empty id before '=' and a non-empty claim, with exactly one state
                // character after the last colon; e.g. "12=C:V" splits into 12, C and V.
                if (separator <= 0 ||
                    stateSeparator <= separator + 1 ||
                    stateSeparator != row.Length - 2)
                {
                    entries.Clear();
                    return false;
                }

                string purrNetId = row.Substring(0, separator);
                string claimedSteamId = row.Substring(separator + 1, stateSeparator - separator - 1);
                char stateToken = row[row.Length - 1];
                // Any bad row rejects the whole string: a zero or non-numeric PurrNet id, an
                // unexpected token, a claim that fails IsSteamId64 or a repeated id clears all
                // entries and returns false. Callers therefore get the whole snapshot or nothing.
                // Keys are stored as written, so "07" and "7" are different keys.
                if (!ulong.TryParse(
                        purrNetId,
                        NumberStyles.None,
                        CultureInfo.InvariantCulture,
                        out ulong parsedPurrNetId) ||
                    parsedPurrNetId == 0UL ||
                    !ModerationProtocolPolicy.IsSteamId64(claimedSteamId) ||
                    (stateToken != 'V' && stateToken != 'X') ||
                    entries.ContainsKey(purrNetId))
                {
                    entries.Clear();
                    return false;
                }

                entries[purrNetId] = new SteamIdTruthAttestationEntry(
                    claimedSteamId,
                    stateToken == 'V');
            }

            return true;
        }
    }
}
