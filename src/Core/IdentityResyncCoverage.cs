/*
 * Summarises how well the identity sources agree: verified rows against native game rows, PurrNet
 * rows and Steam lobby members, plus rows held back as live native-only, left-stale or ambiguous.
 * The constructor clamps every count to zero or more, works out how many rows stay locked and
 * whether coverage is Ready, then picks a single readable Reason. Unavailable builds the empty,
 * not-captured case.
 */
using System;

namespace GalsaVia.QoLTweaks.Core
{
    internal sealed class IdentityResyncCoverage
    {
        /// <summary>
        /// Counts every native row as raw and kept, so ExcludedNativeRows is 0.
        /// </summary>
        internal IdentityResyncCoverage(
            int verifiedRows,
            int nativeRows,
            int purrNetRows,
            int steamMembers,
            int liveNativeOnlyRows,
            int leftStaleRows,
            int ambiguousRows,
            bool captureAvailable,
            string errorReason)
            : this(
                verifiedRows,
                nativeRows,
                nativeRows,
                purrNetRows,
                steamMembers,
                liveNativeOnlyRows,
                leftStaleRows,
                ambiguousRows,
                captureAvailable,
                errorReason)
        {
        }

        internal IdentityResyncCoverage(
            int verifiedRows,
            int nativeRows,
            int rawNativeRows,
            int purrNetRows,
            int steamMembers,
            int liveNativeOnlyRows,
            int leftStaleRows,
            int ambiguousRows,
            bool captureAvailable,
            string errorReason)
        {
            VerifiedRows = Math.Max(0, verifiedRows);
            NativeRows = Math.Max(0, nativeRows);
            // The raw count is never below the kept native rows; the difference is the excluded
            // count, e.g. raw 5 and native 4 give 1 excluded.
            RawNativeRows = Math.Max(NativeRows, rawNativeRows);
            ExcludedNativeRows = Math.Max(0, RawNativeRows - NativeRows);
            PurrNetRows = Math.Max(0, purrNetRows);
            SteamMembers = Math.Max(0, steamMembers);
            LiveNativeOnlyRows = Math.Max(0, liveNativeOnlyRows);
            LeftStaleRows = Math.Max(0, leftStaleRows);
            AmbiguousRows = Math.Max(0, ambiguousRows);
            CaptureAvailable = captureAvailable;
            ErrorReason = errorReason ?? string.Empty;

            // LockedRows is the largest shortfall of verified rows against any source, or live
            // native-only plus ambiguous rows if that is larger. Example: verified 3, native 4,
            // PurrNet 3, Steam 5, live 0, ambiguous 1 gives max(1, 0, 2, 1) = 2.
            var missingNativeRows = Math.Max(0, NativeRows - VerifiedRows);
            var missingPurrNetRows = Math.Max(0, PurrNetRows - VerifiedRows);
            var missingSteamRows = Math.Max(0, SteamMembers - VerifiedRows);
            LockedRows = Math.Max(
                Math.Max(missingNativeRows, missingPurrNetRows),
                Math.Max(missingSteamRows, LiveNativeOnlyRows + AmbiguousRows));

            // Left-stale and excluded rows do not block readiness; the four main counts must all
            // be equal, the capture present and the error text blank.
            Ready = CaptureAvailable
                && string.IsNullOrWhiteSpace(ErrorReason)
                && VerifiedRows == NativeRows
                && NativeRows == PurrNetRows
                && PurrNetRows == SteamMembers
                && LiveNativeOnlyRows == 0
                && AmbiguousRows == 0;
            Reason = BuildReason();
        }

        internal int VerifiedRows { get; }

        internal int NativeRows { get; }

        internal int RawNativeRows { get; }

        internal int ExcludedNativeRows { get; }

        internal int PurrNetRows { get; }

        internal int SteamMembers { get; }

        internal int LiveNativeOnlyRows { get; }

        internal int LeftStaleRows { get; }

        internal int AmbiguousRows { get; }

        internal int LockedRows { get; }

        internal bool CaptureAvailable { get; }

        internal bool Ready { get; }

        internal string ErrorReason { get; }

        internal string Reason { get; }

        internal static IdentityResyncCoverage Unavailable(string reason)
        {
            return new IdentityResyncCoverage(0, 0, 0, 0, 0, 0, 0, 0, false, reason);
        }

        /// <summary>
        /// The first matching case wins: no capture, error text, more rows than Steam members,
        /// fewer rows than members, ambiguous rows, live native-only rows, then the ready or
        /// incomplete summary. A whitespace-only error with no capture gets the default message.
        /// </summary>
        private string BuildReason()
        {
            if (!CaptureAvailable)
            {
                return string.IsNullOrWhiteSpace(ErrorReason)
                    ? "no authoritative identity snapshot is available yet"
                    : ErrorReason;
            }

            if (!string.IsNullOrWhiteSpace(ErrorReason))
            {
                return ErrorReason;
            }

            if (NativeRows > SteamMembers || PurrNetRows > SteamMembers)
            {
                return "native/PurrNet rows exceed current Steam membership; unmatched rows remain locked";
            }

            if (SteamMembers > NativeRows || SteamMembers > PurrNetRows)
            {
                return "current Steam members are still waiting for exact native/PurrNet rows";
            }

            if (AmbiguousRows > 0)
            {
                return "ambiguous native/PurrNet rows remain locked";
            }

            if (LiveNativeOnlyRows > 0)
            {
                return "live native-only rows remain outside current Steam membership and locked";
            }

            if (Ready && LeftStaleRows > 0)
            {
                // Example: 2 stale rows give "...ready; 2 stale native rows excluded pending game
                // cleanup".
                return "exact Steam/PurrNet/native-row coverage is ready; " + LeftStaleRows.ToString() + " stale native " + (LeftStaleRows == 1 ? "row excluded" : "rows excluded") + " pending game cleanup";
            }

            return Ready
                ? "exact Steam/PurrNet/native-row coverage is ready"
                : "exact Steam/PurrNet/native-row coverage is incomplete";
        }
    }
}
