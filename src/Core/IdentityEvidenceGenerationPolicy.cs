/*
 * Turns a snapshot of lobby identity evidence into a canonical fingerprint string, and tracks the
 * accepted fingerprint with a generation counter. TryBuildFingerprint validates the snapshot and
 * writes it in a fixed field order, sorting lobby members and helpers so their input order does
 * not matter, while native rows keep their index. TryObserve compares a new observation with the
 * accepted state and says whether a new generation is issued; the caller feeds its next* outputs
 * back as the accepted state on the following call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace GalsaVia.QoLTweaks.Core
{
    internal static class IdentityEvidenceGenerationPolicy
    {
        /// <summary>
        /// Any failed precondition returns false with an empty fingerprint: a zero id, a null list,
        /// no native rows, native lists of unequal length, no lobby members, blank or ordinally
        /// duplicate member or helper ids, a zero transform instance id, or a negative count. The
        /// helper list may be empty.
        /// </summary>
        internal static bool TryBuildFingerprint(
            ulong lobbyId,
            ulong ownerSteamId,
            IReadOnlyList<string> nativeSteamIds,
            IReadOnlyList<string> nativePurrNetIds,
            IReadOnlyList<int> transformInstanceIds,
            IReadOnlyList<string> lobbyMemberSteamIds,
            ulong localSteamId,
            IReadOnlyList<string> helperSteamIds,
            bool coverageComplete,
            int liveSteamCheckCount,
            int leftStaleCount,
            int ambiguousCount,
            out string fingerprint)
        {
            fingerprint = string.Empty;
            if (lobbyId == 0UL
                || ownerSteamId == 0UL
                || localSteamId == 0UL
                || nativeSteamIds == null
                || nativePurrNetIds == null
                || transformInstanceIds == null
                || lobbyMemberSteamIds == null
                || helperSteamIds == null
                || nativeSteamIds.Count == 0
                || nativeSteamIds.Count != nativePurrNetIds.Count
                || nativeSteamIds.Count != transformInstanceIds.Count
                || lobbyMemberSteamIds.Count == 0
                || lobbyMemberSteamIds.Any(string.IsNullOrWhiteSpace)
                || lobbyMemberSteamIds.Distinct(StringComparer.Ordinal).Count() != lobbyMemberSteamIds.Count
                || helperSteamIds.Any(string.IsNullOrWhiteSpace)
                || helperSteamIds.Distinct(StringComparer.Ordinal).Count() != helperSteamIds.Count
                || transformInstanceIds.Any(value => value == 0)
                || liveSteamCheckCount < 0
                || leftStaleCount < 0
                || ambiguousCount < 0)
            {
                return false;
            }

            var builder = new StringBuilder(256);
            Append(builder, "lobby", lobbyId.ToString(CultureInfo.InvariantCulture));
            Append(builder, "owner", ownerSteamId.ToString(CultureInfo.InvariantCulture));
            Append(builder, "local", localSteamId.ToString(CultureInfo.InvariantCulture));
            Append(builder, "coverage", coverageComplete ? "1" : "0");
            Append(builder, "live-native-only", liveSteamCheckCount.ToString(CultureInfo.InvariantCulture));
            Append(builder, "left-stale", leftStaleCount.ToString(CultureInfo.InvariantCulture));
            Append(builder, "ambiguous", ambiguousCount.ToString(CultureInfo.InvariantCulture));
            // Native rows are written with their index, so reordering them changes the fingerprint
            // even when the ids stay the same.
            for (var i = 0; i < nativeSteamIds.Count; i++)
            {
                Append(builder, "row", i.ToString(CultureInfo.InvariantCulture));
                Append(builder, "steam", nativeSteamIds[i]);
                Append(builder, "purr", nativePurrNetIds[i]);
                Append(builder, "live", transformInstanceIds[i].ToString(CultureInfo.InvariantCulture));
            }
            // Ordinal sorting makes the member and helper sections independent of the order the
            // caller supplied.
            foreach (var steamId in lobbyMemberSteamIds.OrderBy(value => value, StringComparer.Ordinal))
            {
                Append(builder, "member", steamId);
            }
            foreach (var helperId in helperSteamIds.OrderBy(value => value, StringComparer.Ordinal))
            {
                Append(builder, "helper", helperId);
            }

            fingerprint = builder.ToString();
            return fingerprint.Length > 0;
        }

        /// <summary>
        /// Returns false for invalid input (a negative generation, or a valid observation with a
        /// blank fingerprint) and when the generation is already long.MaxValue; in that case
        /// requiresEpochAdvance asks the caller for a new epoch and the accepted values come back
        /// unchanged with nextValid false. Otherwise it returns true, and changed says whether a
        /// new generation was issued.
        /// </summary>
        internal static bool TryObserve(
            string acceptedFingerprint,
            long acceptedGeneration,
            bool acceptedValid,
            string observedFingerprint,
            bool observedValid,
            out string nextFingerprint,
            out long nextGeneration,
            out bool nextValid,
            out bool changed,
            out bool requiresEpochAdvance)
        {
            nextFingerprint = acceptedFingerprint ?? string.Empty;
            nextGeneration = acceptedGeneration;
            nextValid = false;
            changed = false;
            requiresEpochAdvance = false;

            if (acceptedGeneration < 0L || (observedValid && string.IsNullOrWhiteSpace(observedFingerprint)))
            {
                return false;
            }
            // Nothing changes when validity agrees and either both sides are invalid, or both are
            // valid with equal fingerprints and a generation already issued. Generation 0 never
            // counts as a match, so the first valid observation always creates generation 1.
            if (acceptedValid == observedValid
                && (!observedValid || (acceptedGeneration > 0L
                    && string.Equals(acceptedFingerprint, observedFingerprint, StringComparison.Ordinal))))
            {
                nextValid = acceptedValid;
                return true;
            }
            if (acceptedGeneration == long.MaxValue)
            {
                requiresEpochAdvance = true;
                return false;
            }
            if (observedValid
                && string.Equals(acceptedFingerprint, observedFingerprint, StringComparison.Ordinal))
            {
                nextFingerprint = observedFingerprint;
            }
            else if (observedValid)
            {
                nextFingerprint = observedFingerprint;
            }
            // Math.Max keeps the result at least 1: 0 becomes 1 and 7 becomes 8. An invalid
            // observation keeps the previous fingerprint but still advances the generation, with
            // nextValid false.
            nextGeneration = Math.Max(1L, acceptedGeneration + 1L);
            nextValid = observedValid;
            changed = true;
            return true;
        }

        /// <summary>
        /// Writes label:length:value; so every field is length-prefixed and a value that contains
        /// ':' or ';' cannot shift a field boundary. Example: label steam, value 123 gives
        /// "steam:3:123;".
        /// </summary>
        private static void Append(StringBuilder destination, string label, string value)
        {
            destination.Append(label);
            destination.Append(':');
            destination.Append(value.Length.ToString(CultureInfo.InvariantCulture));
            destination.Append(':');
            destination.Append(value);
            destination.Append(';');
        }
    }
}
