/*
 * Picks which journal rows the player box shows for a filter, and renders those rows as compact
 * lines. It also builds the pinned status sentence and a capped clipboard block. The input lists
 * are expected newest-first, and each output keeps that order. The clipboard block uses
 * HostJournalFormat.ToDisplayLine rather than ToShortLine, so copied text is the fuller display
 * form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GalsaVia.QoLTweaks.Core
{
    // Pure presentation policy for the player-box journal. Selection, rendering, and the
    // bounded copy handoff are testable without Unity's GUI.
    internal static class HostJournalBoxPolicy
    {
        internal const int CopyRowCount = 20;

        /// <summary>
        /// Status returns the status list, and AllActions returns the action list unchanged. Any
        /// other filter value returns only the failed actions. A null list is treated as empty.
        /// </summary>
        internal static IReadOnlyList<HostJournalRow> Select(
            IReadOnlyList<HostJournalRow> actionsNewestFirst,
            IReadOnlyList<HostJournalRow> statusNewestFirst,
            HostJournalBoxFilter filter)
        {
            if (filter == HostJournalBoxFilter.Status)
            {
                return statusNewestFirst ?? Array.Empty<HostJournalRow>();
            }

            var actions = actionsNewestFirst ?? Array.Empty<HostJournalRow>();
            if (filter == HostJournalBoxFilter.AllActions)
            {
                return actions;
            }

            var refusals = new List<HostJournalRow>();
            foreach (var row in actions)
            {
                if (!row.Success)
                {
                    refusals.Add(row);
                }
            }

            return refusals;
        }

        // Not the handoff text: this is the app's rendering of a stored row's parts.
        internal static string ToShortLine(HostJournalRow row)
        {
            // Ticks are read as UTC and shown as local HH:mm, with a fixed invariant format.
            var local = new DateTime(row.UtcTicks, DateTimeKind.Utc).ToLocalTime();
            var time = local.ToString("HH:mm", CultureInfo.InvariantCulture);
            if (row.Kind == HostJournalRowKind.Status)
            {
                return time + "  status  "
                    + row.SteamCount.ToString(CultureInfo.InvariantCulture) + "/" + row.SteamLimit.ToString(CultureInfo.InvariantCulture)
                    + "  live " + row.LiveRoster.ToString(CultureInfo.InvariantCulture)
                    + "  " + row.HostHealth;
            }

            var builder = new StringBuilder(96);
            builder.Append(time).Append("  ").Append(row.Action.ToUpperInvariant())
                .Append("  ").Append(row.ActorRole).Append(" -> ");
            if (!string.IsNullOrEmpty(row.TargetName))
            {
                builder.Append(row.TargetName).Append(' ');
            }

            // The target id is always shown in shortened form, or as "no id" when empty.
            builder.Append('(').Append(Suffix(row.TargetSteamId)).Append(')');
            if (!string.IsNullOrEmpty(row.Label))
            {
                builder.Append("  ").Append(row.Label);
            }

            builder.Append("  ").Append(row.Success ? "ok" : "refused");
            return builder.ToString();
        }

        /// <summary>
        /// A null status gives a placeholder sentence. A count of exactly 1 uses the singular
        /// sentence, and every other count, zero included, uses "changed N times".
        /// </summary>
        internal static string PinnedStatusLine(HostJournalRow latestStatus, int statusChangeCount)
        {
            if (latestStatus == null)
            {
                return "No status yet this session.";
            }

            var changes = statusChangeCount == 1
                ? "Lobby or health changed once this session."
                : "Lobby or health changed " + statusChangeCount.ToString(CultureInfo.InvariantCulture) + " times this session.";
            return "Now: " + (latestStatus.IsHost ? "you're hosting" : "you're a guest")
                + ", lobby " + (latestStatus.LobbyValid ? "OK" : "not ready")
                + ", " + latestStatus.SteamCount.ToString(CultureInfo.InvariantCulture) + " of "
                + latestStatus.SteamLimit.ToString(CultureInfo.InvariantCulture) + " players"
                + ", health " + latestStatus.HostHealth + ". " + changes;
        }

        // The display lines, capped at a readable clipboard length.
        internal static string CopyBlock(IReadOnlyList<HostJournalRow> rowsNewestFirst, int maximumRows)
        {
            // A null or empty list, or a non-positive cap, gives an empty string. Otherwise at
            // most min(maximumRows, Count) rows are joined.
            if (rowsNewestFirst == null || rowsNewestFirst.Count == 0 || maximumRows <= 0)
            {
                return string.Empty;
            }

            var builder = new StringBuilder();
            var count = Math.Min(maximumRows, rowsNewestFirst.Count);
            for (var index = 0; index < count; index++)
            {
                // Newlines go only between rows, so the block has no trailing newline.
                if (index > 0)
                {
                    builder.Append('\n');
                }

                builder.Append(HostJournalFormat.ToDisplayLine(rowsNewestFirst[index]));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Keeps the last six characters behind an ellipsis. For example, "1234567890" becomes
        /// "…567890", and ids of six characters or fewer are shown whole.
        /// </summary>
        private static string Suffix(string steamId)
        {
            if (string.IsNullOrEmpty(steamId))
            {
                return "no id";
            }

            return steamId.Length <= 6 ? steamId : "…" + steamId.Substring(steamId.Length - 6);
        }
    }
}
