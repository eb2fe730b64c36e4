/*
 * Pure policy helpers for chalkboard commands and chat UI: they validate typed tokens, authorize
 * destructive board actions, build and parse a pipe-delimited chalk request, and decide chat
 * click, copy, link, size and color behavior. The chalkboard path starts with an index token
 * checked against a fixed three-entry catalog and the live board count. It then passes a rollback
 * lock, a board-set signature match and a freshness window before a bounded request payload is
 * built. That payload carries a fingerprint hashed from scene, hierarchy path and rounded
 * coordinates. Each chat helper clamps or classifies its own input and returns a value or
 * decision. Only static readonly tables and compiled regexes are held, so the methods need no call
 * order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// Fixed catalog of the three supported boards; each entry's position in Entries equals its
    /// index, which TryGet relies on when it indexes the array directly.
    /// </summary>
    internal static class ChalkboardCatalogPolicy
    {
        internal const string CatalogRevision = "build-24259292-v1";
        /// <summary>
        /// Upper bound used by TryGet; it has to stay equal to Entries.Length - 1 for the range
        /// check to match the array.
        /// </summary>
        internal const int MaxCatalogIndex = 2;

        private static readonly ChalkboardCatalogEntry[] Entries =
        {
            new ChalkboardCatalogEntry(0, "River/Stage"),
            new ChalkboardCatalogEntry(1, "Classroom board A (face A)"),
            new ChalkboardCatalogEntry(2, "Classroom board B (face B)")
        };

        /// <summary>
        /// Exposes the same array read-only, in index order 0, 1, 2.
        /// </summary>
        internal static IReadOnlyList<ChalkboardCatalogEntry> Build24259292 => Entries;

        /// <summary>
        /// Range-checks before indexing, so negative or too-large values yield false and a default
        /// entry instead of throwing.
        /// </summary>
        internal static bool TryGet(int index, out ChalkboardCatalogEntry entry)
        {
            if (index < 0 || index > MaxCatalogIndex)
            {
                entry = default;
                return false;
            }

            entry = Entries[index];
            return true;
        }

        /// <summary>
        /// Parses a typed index and checks it against both the catalog and the number of boards
        /// live in the scene. On failure entry is default and error holds a user-facing message; on
        /// success error is empty.
        /// </summary>
        internal static bool TryParseExactIndex(
            string token,
            int liveBoardCount,
            out ChalkboardCatalogEntry entry,
            out string error)
        {
            entry = default;
            error = string.Empty;
            // NumberStyles.None allows no sign, separator or whitespace, hence the Trim: " 2 "
            // parses as 2, while "+1", "-0" and "1.0" fail here.
            if (string.IsNullOrWhiteSpace(token) ||
                !int.TryParse(token.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int index))
            {
                error = "Choose an exact board index 0, 1, or 2 from /chalk boards.";
                return false;
            }

            if (!TryGet(index, out entry))
            {
                error = "Board index " + index + " is outside the verified chalkboard catalog (boards 0-2); index 3 never identifies a supported board.";
                return false;
            }

            // Index 2 needs at least three live boards: with liveBoardCount 2, index 2 fails here
            // while 0 and 1 pass.
            if (liveBoardCount <= index)
            {
                error = "Board " + index + " is not available in the current scene. Refresh /chalk boards.";
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Gatekeeper for destructive chalk actions and formatter for their one-line status report.
    /// </summary>
    internal static class ChalkboardCommandPolicy
    {
        /// <summary>
        /// Maximum age in seconds of the last board listing that TryAuthorizeDestructiveAction
        /// accepts.
        /// </summary>
        internal const int FreshListSeconds = 30;

        /// <summary>
        /// Checks run in a fixed order and the first failure sets error: rollback lock, then
        /// catalog and live-count range, then listing signature match, then listing age. The caller
        /// supplies the signature and time of the last listing plus the current signature, so an
        /// action proceeds only shortly after a listing of the same board set.
        /// </summary>
        internal static bool TryAuthorizeDestructiveAction(
            int boardIndex,
            int liveBoardCount,
            string lastListedBoardSetSignature,
            long lastListedUnixSeconds,
            string currentBoardSetSignature,
            long nowUnixSeconds,
            bool rollbackUnresolved,
            out string error)
        {
            error = string.Empty;
            // Tested before everything else, so an unresolved rollback blocks even a request that
            // is otherwise valid and fresh.
            if (rollbackUnresolved)
            {
                error = "A prior board replacement has unresolved rollback state. Destructive chalk actions remain locked until the board set changes or the game is restarted.";
                return false;
            }

            if (!ChalkboardCatalogPolicy.TryGet(boardIndex, out _) || liveBoardCount <= boardIndex)
            {
                error = "That exact board is not in the verified chalkboard catalog (boards 0-2).";
                return false;
            }

            // A blank signature on either side counts as not listed, so two empty strings never
            // match; the comparison is ordinal and case-sensitive.
            if (string.IsNullOrWhiteSpace(lastListedBoardSetSignature) ||
                string.IsNullOrWhiteSpace(currentBoardSetSignature) ||
                !string.Equals(lastListedBoardSetSignature, currentBoardSetSignature, StringComparison.Ordinal))
            {
                error = "The live board map changed or has not been listed. Run /chalk boards, then repeat the exact action within 30 seconds.";
                return false;
            }

            // Worked bounds: listed at 1000 and now 1030 gives age 30 and passes; now 1031 gives
            // 31 and fails; now 999 gives -1 and also fails, so a listing stamped in the future is
            // refused.
            long age = nowUnixSeconds - lastListedUnixSeconds;
            if (age < 0 || age > FreshListSeconds)
            {
                error = "The board map is stale. Run /chalk boards, then repeat the exact action within 30 seconds.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Every free-text part passes through Bound with its own fallback, and a negative
        /// recipient count is shown as 0. With all texts null the slots read status, unavailable,
        /// local-only, none, not-needed and not-observed.
        /// </summary>
        internal static string BuildActionTruth(
            string action,
            int boardIndex,
            string scene,
            string authority,
            int compatibleRecipients,
            string snapshot,
            string rollback,
            string vanillaObserver)
        {
            return "Chalk " + Bound(action, "status") +
                ": board=" + boardIndex.ToString(CultureInfo.InvariantCulture) +
                ", scene=" + Bound(scene, "unavailable") +
                ", authority=" + Bound(authority, "local-only") +
                ", compatibleRecipients=" + Math.Max(0, compatibleRecipients).ToString(CultureInfo.InvariantCulture) +
                ", snapshot=" + Bound(snapshot, "none") +
                ", rollback=" + Bound(rollback, "not-needed") +
                ", vanillaObserver=" + Bound(vanillaObserver, "not-observed") + ".";
        }

        /// <summary>
        /// Trims the value and collapses each run of whitespace or control characters to one space.
        /// It drops '&lt;' and '&gt;', stops once 96 characters are written, trims again, and
        /// returns the fallback when nothing is left. For example, a followed by two line breaks, a
        /// space and b&lt;x&gt; becomes "a bx".
        /// </summary>
        private static string Bound(string value, string fallback)
        {
            var builder = new System.Text.StringBuilder(Math.Min((value ?? string.Empty).Trim().Length, 96));
            bool previousWasSpace = false;
            string trimmed = (value ?? string.Empty).Trim();
            for (int i = 0; i < trimmed.Length && builder.Length < 96; i++)
            {
                char c = trimmed[i];
                if (char.IsControl(c) || char.IsWhiteSpace(c))
                {
                    // The length test keeps a leading control character from turning into a
                    // leading space, and the flag stops a second separator in a row.
                    if (builder.Length > 0 && !previousWasSpace)
                    {
                        builder.Append(' ');
                        previousWasSpace = true;
                    }

                    continue;
                }

                if (c == '<' || c == '>')
                {
                    continue;
                }

                builder.Append(c);
                previousWasSpace = false;
            }

            // A separator written just before the 96-character cap is trimmed here, so a capped
            // result can be one character shorter.
            string bounded = builder.ToString().Trim();
            return bounded.Length == 0 ? fallback : bounded;
        }
    }

    /// <summary>
    /// Outcome counts for a send to recipients. The constructor requires both counts within
    /// 0..attempted and sent + skipped == attempted, and throws on any other combination.
    /// </summary>
    internal readonly struct ChalkboardDeliveryResult
    {
        internal ChalkboardDeliveryResult(int attempted, int sent, int skipped)
        {
            if (attempted < 0) throw new ArgumentOutOfRangeException(nameof(attempted));
            if (sent < 0 || sent > attempted) throw new ArgumentOutOfRangeException(nameof(sent));
            if (skipped < 0 || skipped > attempted) throw new ArgumentOutOfRangeException(nameof(skipped));
            if (sent + skipped != attempted) throw new ArgumentException("Sent and skipped counts must account for every attempted recipient.");

            Attempted = attempted;
            Sent = sent;
            Skipped = skipped;
        }

        internal int Attempted { get; }
        internal int Sent { get; }
        internal int Skipped { get; }
        /// <summary>
        /// Given the constructor's invariant, Skipped == 0 already implies Sent == Attempted; zero
        /// attempts counts as complete.
        /// </summary>
        internal bool IsComplete => Sent == Attempted && Skipped == 0;
    }

    /// <summary>
    /// Parsed form of a chalk request for both the clear and load actions, with SnapshotName empty
    /// for clear. The constructor does no validation; TryParseMemberData checks every field before
    /// building one.
    /// </summary>
    internal readonly struct ChalkboardClearRequest
    {
        internal ChalkboardClearRequest(string action, int boardIndex, string boardFingerprint, long issuedUnixSeconds, string nonce, string snapshotName)
        {
            Action = action;
            BoardIndex = boardIndex;
            BoardFingerprint = boardFingerprint;
            IssuedUnixSeconds = issuedUnixSeconds;
            Nonce = nonce;
            SnapshotName = snapshotName;
        }

        internal string Action { get; }
        internal int BoardIndex { get; }
        internal string BoardFingerprint { get; }
        internal long IssuedUnixSeconds { get; }
        internal string Nonce { get; }
        internal string SnapshotName { get; }
    }

    /// <summary>
    /// Builds, parses and time-checks chalk request payloads, and classifies and fingerprints
    /// boards by scene, path and position.
    /// </summary>
    internal static class ChalkboardModerationPolicy
    {
        internal const string MemberDataKey = "galsavia_chalk_request_v2";
        /// <summary>
        /// IsFresh accepts requests up to 15 seconds old and at most 2 seconds ahead of the local
        /// clock.
        /// </summary>
        internal const int RequestExpirySeconds = 15;
        internal const int AllowedFutureClockSkewSeconds = 2;
        internal const int MaxProtocolBoardIndex = 2;
        /// <summary>
        /// Limit in UTF-8 bytes, enforced both when a payload is built and before a received one is
        /// split.
        /// </summary>
        internal const int MaxPayloadBytes = 256;

        /// <summary>
        /// Per-axis windows for ClassifyBuild24259292Location; the two classroom faces lie within a
        /// few hundredths of each other, so their window is far tighter than the river one.
        /// </summary>
        private const double RiverCoordinateTolerance = 0.25;
        private const double ClassroomFaceCoordinateTolerance = 0.02;
        private const string Prefix = "v2|";
        /// <summary>
        /// The nonce, fingerprint and snapshot patterns all exclude '|', which keeps every field in
        /// its own segment when the payload is split.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex NoncePattern =
            new System.Text.RegularExpressions.Regex("^[A-Za-z0-9_-]{8,64}$", System.Text.RegularExpressions.RegexOptions.Compiled);
        /// <summary>
        /// Matches exactly the sixteen uppercase hex digits that BuildBoardFingerprint produces.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex FingerprintPattern =
            new System.Text.RegularExpressions.Regex("^[0-9A-F]{16}$", System.Text.RegularExpressions.RegexOptions.Compiled);
        private static readonly System.Text.RegularExpressions.Regex SnapshotNamePattern =
            new System.Text.RegularExpressions.Regex("^[A-Za-z0-9][A-Za-z0-9_-]{0,39}$", System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Builds a clear payload after checking index, fingerprint, issue time and nonce; the
        /// private overload checks them again and adds the size limit.
        /// </summary>
        internal static string BuildMemberData(int boardIndex, string boardFingerprint, long issuedUnixSeconds, string nonce)
        {
            string safeFingerprint = boardFingerprint ?? string.Empty;
            string safeNonce = nonce ?? string.Empty;
            if (boardIndex < 0 || boardIndex > MaxProtocolBoardIndex) throw new ArgumentOutOfRangeException(nameof(boardIndex));
            if (!FingerprintPattern.IsMatch(safeFingerprint)) throw new ArgumentException("Board fingerprint must be sixteen uppercase hexadecimal characters.", nameof(boardFingerprint));
            if (issuedUnixSeconds < 1) throw new ArgumentOutOfRangeException(nameof(issuedUnixSeconds));
            if (!NoncePattern.IsMatch(safeNonce)) throw new ArgumentException("Nonce must be 8-64 URL-safe characters.", nameof(nonce));

            return BuildMemberData("clear", boardIndex, safeFingerprint, issuedUnixSeconds, safeNonce, string.Empty);
        }

        /// <summary>
        /// Builds a load payload. Only the snapshot name is checked here: null becomes empty and
        /// fails the 1-40 pattern. The other fields are checked by the private overload.
        /// </summary>
        internal static string BuildRestoreMemberData(int boardIndex, string boardFingerprint, long issuedUnixSeconds, string nonce, string snapshotName)
        {
            string safeSnapshot = snapshotName ?? string.Empty;
            if (!SnapshotNamePattern.IsMatch(safeSnapshot))
            {
                throw new ArgumentException("Snapshot name must be 1-40 safe characters.", nameof(snapshotName));
            }

            return BuildMemberData("load", boardIndex, boardFingerprint, issuedUnixSeconds, nonce, safeSnapshot);
        }

        /// <summary>
        /// Field order is fixed: v2|action|index|fingerprint|issued|nonce, with |snapshot appended
        /// only for a non-empty name. That gives six segments for clear and seven for load, the
        /// shapes TryParseMemberData expects.
        /// </summary>
        private static string BuildMemberData(string action, int boardIndex, string boardFingerprint, long issuedUnixSeconds, string nonce, string snapshotName)
        {
            if (boardIndex < 0 || boardIndex > MaxProtocolBoardIndex) throw new ArgumentOutOfRangeException(nameof(boardIndex));
            if (!FingerprintPattern.IsMatch(boardFingerprint ?? string.Empty)) throw new ArgumentException("Board fingerprint must be sixteen uppercase hexadecimal characters.", nameof(boardFingerprint));
            if (issuedUnixSeconds < 1) throw new ArgumentOutOfRangeException(nameof(issuedUnixSeconds));
            if (!NoncePattern.IsMatch(nonce ?? string.Empty)) throw new ArgumentException("Nonce must be 8-64 URL-safe characters.", nameof(nonce));

            string payload = Prefix + action + "|" +
                boardIndex.ToString(CultureInfo.InvariantCulture) + "|" +
                boardFingerprint + "|" +
                issuedUnixSeconds.ToString(CultureInfo.InvariantCulture) + "|" +
                nonce +
                (snapshotName.Length > 0 ? "|" + snapshotName : string.Empty);
            // Measured on the finished string, so the limit covers all fields together and is
            // counted in UTF-8 bytes, not characters.
            if (System.Text.Encoding.UTF8.GetByteCount(payload) > MaxPayloadBytes)
            {
                throw new ArgumentException("Chalkboard request exceeds the transport limit.");
            }

            return payload;
        }

        /// <summary>
        /// Returns false without throwing on any malformed input, leaving request default. It
        /// mirrors the builder: tag v2, clear with six segments or load with seven, an unsigned
        /// index 0-2, a sixteen-digit uppercase hex fingerprint, a positive issue time and a nonce
        /// matching the pattern.
        /// </summary>
        internal static bool TryParseMemberData(string payload, out ChalkboardClearRequest request)
        {
            request = default;
            // The byte limit is tested before Split, so an oversized payload is rejected without
            // allocating its segments.
            if (System.Text.Encoding.UTF8.GetByteCount(payload ?? string.Empty) > MaxPayloadBytes)
            {
                return false;
            }

            // A null payload becomes empty, which splits into one segment and fails the shape
            // checks below.
            var segments = (payload ?? string.Empty).Split('|');
            // Segment count and action name are tested together, so a clear with a trailing
            // snapshot or a load without one is rejected.
            bool isClear = segments.Length == 6 && string.Equals(segments[1], "clear", StringComparison.Ordinal);
            bool isLoad = segments.Length == 7 && string.Equals(segments[1], "load", StringComparison.Ordinal);
            // The length tests guarantee that segments 0 to 5 exist before this chain indexes
            // them, and evaluation stops at the first failing test.
            if ((!isClear && !isLoad) ||
                !string.Equals(segments[0], "v2", StringComparison.Ordinal) ||
                !int.TryParse(segments[2], NumberStyles.None, CultureInfo.InvariantCulture, out int boardIndex) ||
                boardIndex < 0 || boardIndex > MaxProtocolBoardIndex ||
                !FingerprintPattern.IsMatch(segments[3]) ||
                !long.TryParse(segments[4], NumberStyles.None, CultureInfo.InvariantCulture, out long issuedUnixSeconds) ||
                issuedUnixSeconds < 1 ||
                !NoncePattern.IsMatch(segments[5]))
            {
                return false;
            }

            // segments[6] exists only for load; for clear the name stays empty, as the builder
            // wrote it.
            string snapshotName = isLoad ? segments[6] : string.Empty;
            if (isLoad && !SnapshotNamePattern.IsMatch(snapshotName)) return false;
            request = new ChalkboardClearRequest(
                segments[1],
                boardIndex,
                segments[3],
                issuedUnixSeconds,
                segments[5],
                snapshotName);
            return true;
        }

        /// <summary>
        /// Age is now minus issued: issued at 100 and now 98 gives -2 and passes, now 97 gives -3
        /// and fails, now 115 passes and now 116 fails.
        /// </summary>
        internal static bool IsFresh(long issuedUnixSeconds, long nowUnixSeconds)
        {
            long age = nowUnixSeconds - issuedUnixSeconds;
            return age >= -AllowedFutureClockSkewSeconds && age <= RequestExpirySeconds;
        }

        /// <summary>
        /// Adapter over ChalkboardCatalogPolicy.TryParseExactIndex that returns the plain index, -1
        /// on failure, and passes that method's message through error.
        /// </summary>
        internal static bool TryParseExplicitBoardIndex(string token, int boardCount, out int boardIndex, out string error)
        {
            boardIndex = -1;
            error = string.Empty;
            bool parsed = ChalkboardCatalogPolicy.TryParseExactIndex(
                token,
                boardCount,
                out ChalkboardCatalogEntry entry,
                out error);
            boardIndex = parsed ? entry.Index : -1;
            return parsed;
        }

        /// <summary>
        /// Classifies by substring on the lowercased scene and path joined by '/'. Classroom words
        /// are tested first, so a path containing both school and river is Classroom. Substring
        /// matching means a name such as waterfall also counts as River.
        /// </summary>
        internal static string ClassifyLocation(string sceneName, string hierarchyPath)
        {
            string value = ((sceneName ?? string.Empty) + "/" + (hierarchyPath ?? string.Empty)).ToLowerInvariant();
            if (ContainsAny(value, "classroom", "school", "lesson", "teacher", "academy")) return "Classroom";
            if (ContainsAny(value, "river", "stream", "water", "bridge", "dock")) return "River";
            return "Unmapped";
        }

        /// <summary>
        /// Confirms that the board at a given index sits at that index's expected position, each
        /// axis within its window. The index is tested first, so index 0 at a classroom position
        /// returns Unmapped. For index 0, x = 39.1 is 0.191 from 38.909 and passes the 0.25 window.
        /// The returned labels match the catalog entries' text.
        /// </summary>
        internal static string ClassifyBuild24259292Location(int boardIndex, double x, double y, double z)
        {
            if (boardIndex == 0 && Near(x, 38.909, RiverCoordinateTolerance) &&
                Near(y, 1.601, RiverCoordinateTolerance) &&
                Near(z, -12.322, RiverCoordinateTolerance))
            {
                return "River/Stage";
            }

            if (boardIndex == 1 && Near(x, -19.605, ClassroomFaceCoordinateTolerance) &&
                Near(y, 4.999, ClassroomFaceCoordinateTolerance) &&
                Near(z, 7.912, ClassroomFaceCoordinateTolerance))
            {
                return "Classroom board A (face A)";
            }

            if (boardIndex == 2 && Near(x, -19.620, ClassroomFaceCoordinateTolerance) &&
                Near(y, 4.999, ClassroomFaceCoordinateTolerance) &&
                Near(z, 7.954, ClassroomFaceCoordinateTolerance))
            {
                return "Classroom board B (face B)";
            }

            return "Unmapped";
        }

        /// <summary>
        /// Coordinates are fixed at zero, so this equals the five-argument overload called with 0,
        /// 0, 0. It differs from a fingerprint taken at a real position.
        /// </summary>
        internal static string BuildBoardFingerprint(string sceneName, string hierarchyPath)
        {
            return BuildBoardFingerprint(sceneName, hierarchyPath, 0, 0, 0);
        }

        /// <summary>
        /// Hashes the trimmed scene and path plus coordinates rounded to hundredths, all
        /// lowercased. Case and surrounding whitespace do not change the result, and positions that
        /// round to the same hundredths share a fingerprint. The output is sixteen uppercase hex
        /// digits, the form FingerprintPattern accepts.
        /// </summary>
        internal static string BuildBoardFingerprint(string sceneName, string hierarchyPath, double worldX, double worldY, double worldZ)
        {
            string value = ((sceneName ?? string.Empty).Trim() + "|" +
                (hierarchyPath ?? string.Empty).Trim() + "|" +
                QuantizeCoordinate(worldX) + "," + QuantizeCoordinate(worldY) + "," + QuantizeCoordinate(worldZ)).ToLowerInvariant();
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(value);
            // FNV-1a order: each byte is XORed into the 64-bit state, which is then multiplied by
            // the fixed constant; unchecked makes the product wrap modulo 2^64 instead of
            // throwing.
            ulong hash = 14695981039346656037UL;
            foreach (byte b in bytes)
            {
                unchecked
                {
                    hash ^= b;
                    hash *= 1099511628211UL;
                }
            }

            return hash.ToString("X16", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Scales by 100 and rounds half away from zero: 1.601 gives 160, 0.125 gives 13 and -0.125
        /// gives -13. The checked cast throws OverflowException when the scaled value is outside
        /// the long range, after NaN and infinities have already been refused.
        /// </summary>
        private static string QuantizeCoordinate(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                throw new ArgumentOutOfRangeException(nameof(value), "Board coordinates must be finite.");
            }

            return checked((long)Math.Round(value * 100.0, MidpointRounding.AwayFromZero))
                .ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Ordinal, case-sensitive search; ClassifyLocation lowercases the text first and passes
        /// lowercase candidates.
        /// </summary>
        private static bool ContainsAny(string value, params string[] candidates)
        {
            foreach (string candidate in candidates)
            {
                if (value.IndexOf(candidate, StringComparison.Ordinal) >= 0) return true;
            }

            return false;
        }

        /// <summary>
        /// Inclusive: a difference exactly equal to the tolerance still counts as near.
        /// </summary>
        private static bool Near(double actual, double expected, double tolerance)
        {
            return Math.Abs(actual - expected) <= tolerance;
        }
    }

    /// <summary>
    /// Pure value policy for the separate chat accessibility size multiplier.
    /// </summary>
    internal static class ChatAccessibilityScalePolicy
    {
        public const int MinScalePercent = 75;
        public const int DefaultScalePercent = 100;
        public const int MaxScalePercent = 200;

        public static int ClampScalePercent(int configured)
        {
            if (configured < MinScalePercent) return MinScalePercent;
            if (configured > MaxScalePercent) return MaxScalePercent;
            return configured;
        }

        /// <summary>
        /// Returns the clamped percent as a multiplier, so 150 gives 1.5 and 20 gives 0.75.
        /// </summary>
        public static float NormalizeScale(int configured)
        {
            return ClampScalePercent(configured) / 100f;
        }

        /// <summary>
        /// Accepts reset or default, an integer percent, or a decimal multiplier; blank, status and
        /// ? return false with percent left at 100. Worked cases: "150%" gives 150, "1.5" gives
        /// 150, "0.5" gives 50 clamped to 75, "300" gives 200, and "2" is read as 2 percent and
        /// clamped to 75.
        /// </summary>
        public static bool TryParseScaleToken(string token, out int percent)
        {
            percent = DefaultScalePercent;
            string value = (token ?? string.Empty).Trim();
            if (string.Equals(value, "reset", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(value, "default", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.IsNullOrWhiteSpace(value) ||
                string.Equals(value, "status", StringComparison.OrdinalIgnoreCase) ||
                value == "?")
            {
                return false;
            }

            // Only trailing percent signs are removed, so "1.5%" still takes the multiplier branch
            // and yields 150.
            value = value.TrimEnd('%');
            // The dot picks the branch; a dotted token that fails float parsing then falls to
            // integer parsing, which also rejects it.
            if (value.Contains(".") &&
                float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float multiplier))
            {
                // Math.Round uses banker's rounding by default, so "1.125" gives 112.5, which
                // becomes 112.
                percent = ClampScalePercent((int)Math.Round(multiplier * 100f));
                return true;
            }

            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int configured))
            {
                percent = ClampScalePercent(configured);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Computes how far a rectangle, given by its edges, must move to sit inside the screen
        /// inset by margin. Left and bottom take priority, so a rectangle wider than the safe area
        /// is aligned to the left margin. With width 1920 and margin 10, left 5 gives deltaX 5, and
        /// left 100 with right 1930 gives deltaX -20. It returns false for a non-positive screen
        /// size or shifts of at most 0.001.
        /// </summary>
        public static bool TryCalculateScreenClampDelta(
            float left,
            float right,
            float bottom,
            float top,
            float screenWidth,
            float screenHeight,
            float margin,
            out float deltaX,
            out float deltaY)
        {
            deltaX = 0f;
            deltaY = 0f;
            if (screenWidth <= 0f || screenHeight <= 0f) return false;

            float safeMargin = Math.Max(0f, margin);
            // A negative margin counts as zero; when the margin exceeds half the screen, the far
            // limits fall back to the margin itself instead of dropping below it.
            float maxRight = Math.Max(safeMargin, screenWidth - safeMargin);
            float maxTop = Math.Max(safeMargin, screenHeight - safeMargin);
            if (left < safeMargin) deltaX = safeMargin - left;
            else if (right > maxRight) deltaX = maxRight - right;

            if (bottom < safeMargin) deltaY = safeMargin - bottom;
            else if (top > maxTop) deltaY = maxTop - top;

            return Math.Abs(deltaX) > 0.001f || Math.Abs(deltaY) > 0.001f;
        }
    }

    /// <summary>
    /// Bounds denial evidence to stable, non-secret classes.
    /// </summary>
    internal static class ChatActionDenialLogPolicy
    {
        internal const int MaximumReasonLength = 180;
        internal const string FallbackReason = "unspecified safety rejection";
        internal const string UnknownReason = "unclassified safety rejection";

        /// <summary>
        /// Maps free-form rejection text to a fixed phrase by case-insensitive substring, first
        /// match winning, so the raw reason is never returned. Blank input gives FallbackReason,
        /// and text matching no phrase gives UnknownReason. The Denied texts from
        /// ChatClickActionPolicy.Decide contain these phrases; for example, use exactly one
        /// modifier maps to invalid modifier combination.
        /// </summary>
        internal static string CategorizeReason(string reason)
        {
            if (string.IsNullOrWhiteSpace(reason)) return FallbackReason;
            // Line breaks become spaces, so a phrase split across lines still matches.
            string value = reason.Replace("\r", " ").Replace("\n", " ");

            if (value.IndexOf("player-sender binding", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "sender binding unavailable";
            }

            if (value.IndexOf("exact sender tuple changed", StringComparison.OrdinalIgnoreCase) >= 0 ||
                value.IndexOf("tuple did not agree", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "sender evidence changed or disagreed";
            }

            if (value.IndexOf("field was malformed", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "sender evidence malformed";
            }

            if (value.IndexOf("clipboard record was too large", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "sender evidence exceeded the safety bound";
            }

            if (value.IndexOf("bounded copy payload", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "bounded copy payload unavailable";
            }

            if (value.IndexOf("safe http(s) link", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "safe link unavailable";
            }

            // Because this test runs last, a reason that also contains an earlier phrase is
            // classified by that phrase instead.
            if (value.IndexOf("modifier", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "invalid modifier combination";
            }

            return UnknownReason;
        }
    }

    /// <summary>Normal-chat signals sampled at mouse-down or click.</summary>
    internal sealed class ChatClickContext
    {
        internal bool IsRightButton { get; set; }
        internal bool ShiftHeld { get; set; }
        internal bool ControlHeld { get; set; }
        internal bool AltHeld { get; set; }
        internal bool HasPayload { get; set; }
        internal bool LinkOpeningEnabled { get; set; }
        internal bool HasSafeUrl { get; set; }
        internal bool HasSenderBinding { get; set; }
    }

    /// <summary>
    /// Pairs the chosen action with a readable reason; a null reason is stored as empty.
    /// </summary>
    internal readonly struct ChatClickDecision
    {
        internal ChatClickDecision(ChatClickAction action, string reason)
        {
            Action = action;
            Reason = reason ?? string.Empty;
        }

        internal ChatClickAction Action { get; }
        internal string Reason { get; }
    }

    internal static class ChatClickActionPolicy
    {
        /// <summary>
        /// Maps the sampled click signals to one action, and holding two or more of Shift, Control
        /// and Alt is denied outright. On the left button, Control copies, Shift takes the guarded
        /// link path, and otherwise the ID card opens only with a sender binding. On the right
        /// button every action first needs a payload. There Control copies identity evidence, Alt
        /// opens the ID card, Shift opens a link, and a plain right click copies the message.
        /// </summary>
        internal static ChatClickDecision Decide(ChatClickContext context)
        {
            if (context == null) return new ChatClickDecision(ChatClickAction.Ignore, "no click context");

            int modifiers = (context.ShiftHeld ? 1 : 0) +
                (context.ControlHeld ? 1 : 0) +
                (context.AltHeld ? 1 : 0);
            if (modifiers > 1) return Denied("use exactly one modifier");

            if (!context.IsRightButton)
            {
                if (context.ControlHeld)
                {
                    if (!context.HasPayload) return Denied("the row has no bounded copy payload");
                    return new ChatClickDecision(ChatClickAction.CopyMessage, "copy the bounded message from the native button path");
                }

                if (context.ShiftHeld)
                {
                    if (!context.HasPayload || !context.LinkOpeningEnabled || !context.HasSafeUrl)
                    {
                        return Denied("this row has no enabled safe HTTP(S) link");
                    }

                    return new ChatClickDecision(ChatClickAction.GuardedSafeLink, "use the two-step safe-link path from the native button");
                }

                // Alt alone on the left button also reaches this point, since only Control and
                // Shift are tested above, so it acts as a plain left click. Without a binding the
                // result is Ignore, not Denied, leaving the click to the game.
                if (!context.HasSenderBinding)
                {
                    return new ChatClickDecision(ChatClickAction.Ignore, "plain left click without an exact sender binding remains owned by the game");
                }

                return new ChatClickDecision(ChatClickAction.OpenNativeIdCard, "override the native listener with the fresh exact sender tuple");
            }

            // Tested before the modifier branches, so on the right button even the identity
            // actions are denied when the row has no payload.
            if (!context.HasPayload) return Denied("the row has no bounded copy payload");
            if (context.ControlHeld)
            {
                if (!context.HasSenderBinding) return Denied("this row has no exact player-sender binding");
                return new ChatClickDecision(ChatClickAction.CopyScopedIdentityEvidence, "fresh exact sender revalidation is required");
            }

            if (context.AltHeld)
            {
                if (!context.HasSenderBinding) return Denied("this row has no exact player-sender binding");
                return new ChatClickDecision(ChatClickAction.OpenNativeIdCard, "fresh exact sender revalidation is required");
            }

            if (context.ShiftHeld)
            {
                if (!context.LinkOpeningEnabled || !context.HasSafeUrl) return Denied("this row has no enabled safe HTTP(S) link");
                return new ChatClickDecision(ChatClickAction.GuardedSafeLink, "use the two-step safe-link path");
            }

            return new ChatClickDecision(ChatClickAction.CopyMessage, "copy only the bounded message payload");
        }

        private static ChatClickDecision Denied(string reason)
        {
            return new ChatClickDecision(ChatClickAction.Denied, reason);
        }
    }

    /// <summary>
    /// Removes presentation wrappers before a human copies bounded chat content.
    /// </summary>
    public static class ChatCopySanitizer
    {
        private static readonly Regex RichTextTagPattern = new Regex("<[^>]+>", RegexOptions.Compiled);

        /// <summary>
        /// Removes every span from '&lt;' to the next '&gt;', then turns CRLF and lone CR into LF
        /// and trims, so &lt;b&gt;hi&lt;/b&gt; followed by CRLF becomes hi. CRLF is replaced first
        /// so the pair becomes one LF rather than two.
        /// </summary>
        public static string ToClipboardText(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            return RichTextTagPattern.Replace(value, string.Empty)
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Trim();
        }
    }

    /// <summary>Native chat font-size policy presented in honest percentages.</summary>
    internal static class ChatFontSizePolicy
    {
        public const int MinFontSizePercent = 75;
        public const int DefaultFontSizePercent = 100;
        public const int EnabledFontSizePercent = 125;
        public const int MaxFontSizePercent = 200;

        public static int ClampFontSizePercent(int configured)
        {
            if (configured < MinFontSizePercent) return MinFontSizePercent;
            if (configured > MaxFontSizePercent) return MaxFontSizePercent;
            return configured;
        }

        public static float NormalizeFontSize(int configured)
        {
            return ClampFontSizePercent(configured) / 100f;
        }

        /// <summary>
        /// Same grammar as the chat scale parser, plus switch words: off, disable and disabled mean
        /// 100 like reset, while on, enable and enabled select 125. These words are tested before
        /// the status check, so they always succeed.
        /// </summary>
        public static bool TryParseFontSizeToken(string token, out int percent)
        {
            percent = DefaultFontSizePercent;
            string value = (token ?? string.Empty).Trim();
            if (string.Equals(value, "reset", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "default", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "off", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "disable", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "disabled", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.Equals(value, "on", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "enable", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "enabled", StringComparison.OrdinalIgnoreCase))
            {
                percent = EnabledFontSizePercent;
                return true;
            }

            if (string.IsNullOrWhiteSpace(value)
                || string.Equals(value, "status", StringComparison.OrdinalIgnoreCase)
                || value == "?")
            {
                return false;
            }

            value = value.TrimEnd('%');
            if (value.Contains(".")
                && float.TryParse(
                    value,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out float multiplier))
            {
                percent = ClampFontSizePercent((int)Math.Round(multiplier * 100f));
                return true;
            }

            if (int.TryParse(
                value,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out int configured))
            {
                percent = ClampFontSizePercent(configured);
                return true;
            }

            return false;
        }
    }

    /// <summary>Pure policy for the optional chat-history limit override.</summary>
    internal static class ChatHistoryLimitPolicy
    {
        public const int DefaultRows = 150;
        public const int MinRows = 25;
        public const int MaxRows = 250;

        public static int ClampRows(int configuredRows)
        {
            return Math.Max(MinRows, Math.Min(MaxRows, configuredRows));
        }

        /// <summary>
        /// Raises the game's limit but never lowers it. Original 200 with configured 100 stays 200,
        /// and original 100 with configured 300 clamps to 250. Configured 10 clamps to 25, so an
        /// original of 100 stays.
        /// </summary>
        public static int ApplyConfiguredRows(int originalLimit, int configuredRows)
        {
            return Math.Max(originalLimit, ClampRows(configuredRows));
        }
    }

    /// <summary>
    /// Pure-text URL formatter for chat links.
    /// </summary>
    internal static class ChatLinkFormatter
    {
        private const string LinkColor = "70D6FF";
        /// <summary>
        /// The lookbehind skips a URL right after '=', '&gt;' or a quote, so attribute values and
        /// text directly after a tag stay untouched; a match ends at whitespace, an angle bracket
        /// or a quote.
        /// </summary>
        private static readonly Regex WebUrlPattern = new Regex(
            @"(?<![=>""'])\b((?:https?://|www\.)[^\s<>""']+)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly char[] TrailingSentencePunctuation = { '.', ',', '!', '?', ';', ':', ')', ']', '}' };

        /// <summary>
        /// Returns true only if at least one URL was wrapped. Text already containing this link
        /// color tag comes back unchanged with false, so repeat calls do not wrap twice. Trailing
        /// punctuation moves outside the tags, so a link ending in ')' and then '.' keeps both
        /// characters after the closing tags.
        /// </summary>
        internal static bool TryColorizeUrls(string value, out string formatted)
        {
            formatted = value ?? string.Empty;
            if (string.IsNullOrWhiteSpace(formatted) || formatted.Contains("<color=#" + LinkColor + ">")) return false;

            bool changed = false;
            formatted = WebUrlPattern.Replace(formatted, match =>
            {
                string capture = match.Groups[1].Value;
                string url = capture.TrimEnd(TrailingSentencePunctuation);
                // If trimming leaves nothing, the capture goes back unchanged and does not count
                // as a change.
                if (url.Length == 0) return capture;

                changed = true;
                string suffix = capture.Substring(url.Length);
                return "<color=#" + LinkColor + "><u>" + url + "</u></color>" + suffix;
            });
            return changed;
        }
    }

    /// <summary>Pure value policy for optional native text readability overrides.</summary>
    internal static class ChatReadabilityStylePolicy
    {
        public const int MinOutlineIntensityPercent = 25;
        public const int DefaultOutlineIntensityPercent = 75;
        public const int MaxOutlineIntensityPercent = 100;

        // Tolerate float and HDR precision without repainting weak #010101 text.
        private const float AbsoluteBlackTolerance = 0.00001f;

        private static readonly Regex ColorTagRegex = new Regex(
            "<\\s*(?:color\\s*=\\s*)?(?:#(?<hex>[0-9a-fA-F]{6}(?:[0-9a-fA-F]{2})?)|(?<name>black))\\s*>",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static int ClampOutlineIntensityPercent(int configured)
        {
            if (configured < MinOutlineIntensityPercent) return MinOutlineIntensityPercent;
            if (configured > MaxOutlineIntensityPercent) return MaxOutlineIntensityPercent;
            return configured;
        }

        public static float NormalizeOutlineIntensity(int configured)
        {
            return ClampOutlineIntensityPercent(configured) / 100f;
        }

        /// <summary>
        /// True only when every channel is at or below the tolerance; one 8-bit step, 1/255 or
        /// about 0.0039, is far above it.
        /// </summary>
        public static bool ShouldUseLightOutline(float red, float green, float blue)
        {
            return red <= AbsoluteBlackTolerance
                && green <= AbsoluteBlackTolerance
                && blue <= AbsoluteBlackTolerance;
        }

        /// <summary>
        /// Finds color tags written as &lt;color=#RRGGBB&gt; or &lt;#RRGGBB&gt;, each with optional
        /// alpha digits, or the name black with or without color=. A hex tag counts when its first
        /// six digits are zero, whatever the alpha. Matching ignores case and allows spaces around
        /// the parts.
        /// </summary>
        public static bool ContainsTrueBlackRichTextColorTag(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;

            foreach (Match match in ColorTagRegex.Matches(text))
            {
                if (string.Equals(match.Groups["name"].Value, "black", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                string hex = match.Groups["hex"].Value;
                if (hex.Length >= 6 && string.Equals(hex.Substring(0, 6), "000000", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the value as six uppercase hex digits if valid, otherwise the fallback
        /// normalized the same way, otherwise empty. For example, " #70d6ff " gives 70D6FF, and
        /// #abc falls back.
        /// </summary>
        public static string NormalizeHexColor(string value, string fallback)
        {
            string normalizedFallback = NormalizeHexColorOrEmpty(fallback);
            string normalizedValue = NormalizeHexColorOrEmpty(value);
            if (!string.IsNullOrEmpty(normalizedValue)) return normalizedValue;
            return normalizedFallback;
        }

        private static bool IsHexCharacter(char value)
        {
            return (value >= '0' && value <= '9')
                || (value >= 'a' && value <= 'f')
                || (value >= 'A' && value <= 'F');
        }

        private static string NormalizeHexColorOrEmpty(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            // TrimStart removes every leading '#', and only six digits pass, so an eight-digit
            // color with alpha is rejected.
            string trimmed = value.Trim().TrimStart('#');
            if (trimmed.Length != 6) return string.Empty;

            for (int i = 0; i < trimmed.Length; i++)
            {
                if (!IsHexCharacter(trimmed[i])) return string.Empty;
            }

            return trimmed.ToUpperInvariant();
        }
    }

    /// <summary>
    /// HasExactCreatedRow false with id 0 is also the default value, which Resolve returns for
    /// every ambiguous or empty case.
    /// </summary>
    internal readonly struct ChatRowReconciliationDecision
    {
        internal ChatRowReconciliationDecision(bool hasExactCreatedRow, int createdRowInstanceId)
        {
            HasExactCreatedRow = hasExactCreatedRow;
            CreatedRowInstanceId = createdRowInstanceId;
        }

        internal bool HasExactCreatedRow { get; }
        internal int CreatedRowInstanceId { get; }
    }

    internal static class ChatRowReconciliationPolicy
    {
        /// <summary>
        /// Finds the single instance id present after but not before. Before {1, 2} and after {1,
        /// 2, 7} give 7, but after {1, 2, 7, 8} gives none because two rows are new. An id listed
        /// twice in the after list also counts twice. A null or empty after list gives none, and a
        /// null before list counts as empty.
        /// </summary>
        internal static ChatRowReconciliationDecision Resolve(
            IReadOnlyList<int> beforeInstanceIds,
            IReadOnlyList<int> afterInstanceIds)
        {
            if (afterInstanceIds == null || afterInstanceIds.Count == 0) return default;

            var beforeSet = new HashSet<int>();
            if (beforeInstanceIds != null)
            {
                for (int i = 0; i < beforeInstanceIds.Count; i++)
                {
                    beforeSet.Add(beforeInstanceIds[i]);
                }
            }

            int createdId = 0;
            int createdCount = 0;
            for (int i = 0; i < afterInstanceIds.Count; i++)
            {
                int afterId = afterInstanceIds[i];
                if (beforeSet.Contains(afterId)) continue;

                createdId = afterId;
                createdCount++;
                // Returns at the second new id, so the rest of the list is not scanned once the
                // result is ambiguous.
                if (createdCount > 1) return default;
            }

            if (createdCount != 1) return default;
            return new ChatRowReconciliationDecision(true, createdId);
        }
    }
}
