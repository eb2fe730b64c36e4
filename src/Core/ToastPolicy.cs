/*
 * Holds the timing, sizing, eviction, de-duplication and summary rules for on-screen toasts, with
 * no Unity calls. Each toast's opacity is a function of seconds since ShownAt: fade in, hold, fade
 * out. The hold time always goes through ClampHoldSeconds, so alpha, expiry and duplicate checks
 * agree. Summarize reduces a detail string to one short line, or null when no toast is warranted.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>Pure v0.4.x/v0.5.0 rich ready-toast behavior; Unity UI construction lives in QoLTweaksPlugin.</summary>
    internal readonly struct ToastEntry
    {
        /// <summary>
        /// ShownAt is in the same clock the caller later passes as "now". Pinned entries are passed
        /// over by IndexToEvict.
        /// </summary>
        internal ToastEntry(string text, float shownAt, bool pinned = false)
        {
            Text = text;
            ShownAt = shownAt;
            Pinned = pinned;
        }
        internal string Text { get; }
        internal float ShownAt { get; }
        internal bool Pinned { get; }
    }

    internal static class ToastPolicy
    {
        internal const float FadeInSeconds = 0.25f;
        internal const float HoldSeconds = 3.5f;
        internal const float FadeOutSeconds = 0.75f;
        /// <summary>
        /// Equals FadeInSeconds + HoldSeconds + FadeOutSeconds (0.25 + 3.5 + 0.75) at the default
        /// hold.
        /// </summary>
        internal const float TotalLifetimeSeconds = 4.5f;
        internal const int MaxVisible = 4;
        internal const float DefaultHoldSeconds = 3.5f;
        internal const float MinHoldSeconds = 2f;
        internal const float MaxHoldSeconds = 15f;
        /// <summary>
        /// A configured scale of 0 selects screen-responsive sizing in ResolveScale; any other
        /// value is a percentage.
        /// </summary>
        internal const int AutoScalePercent = 0;
        internal const int MinScalePercent = 75;
        internal const int MaxScalePercent = 200;
        private const float BaselineScreenHeight = 1080f;
        internal const float MaxWidth = 360f;
        internal const float ScreenGutter = 16f;
        internal const int MaxSummaryLength = 110;

        internal static float ComputeAlpha(float elapsedSeconds)
        {
            return ComputeAlpha(elapsedSeconds, HoldSeconds);
        }

        /// <summary>
        /// With the default 3.5 s hold, opacity is 0.4 at 0.1 s and 1 from 0.25 s to 3.75 s. At 4.0
        /// s it is about 0.67, and from 4.5 s on it is 0.
        /// </summary>
        internal static float ComputeAlpha(float elapsedSeconds, float holdSeconds)
        {
            var hold = ClampHoldSeconds(holdSeconds);
            if (elapsedSeconds < 0f)
            {
                return 0f;
            }
            if (elapsedSeconds < FadeInSeconds)
            {
                return elapsedSeconds / FadeInSeconds;
            }
            if (elapsedSeconds < FadeInSeconds + hold)
            {
                return 1f;
            }

            var fadeElapsed = elapsedSeconds - FadeInSeconds - hold;
            return fadeElapsed < FadeOutSeconds ? 1f - fadeElapsed / FadeOutSeconds : 0f;
        }

        internal static bool IsExpired(float elapsedSeconds)
        {
            return IsExpired(elapsedSeconds, HoldSeconds);
        }

        /// <summary>
        /// Uses the same clamped hold as ComputeAlpha, so a toast counts as expired exactly when
        /// its alpha reaches 0.
        /// </summary>
        internal static bool IsExpired(float elapsedSeconds, float holdSeconds)
        {
            return elapsedSeconds >= FadeInSeconds + ClampHoldSeconds(holdSeconds) + FadeOutSeconds;
        }

        /// <summary>
        /// NaN falls back to the default. Anything else is held within 2 to 15 seconds, and
        /// positive infinity becomes 15.
        /// </summary>
        internal static float ClampHoldSeconds(float seconds)
        {
            return float.IsNaN(seconds) ? HoldSeconds : Math.Max(MinHoldSeconds, Math.Min(MaxHoldSeconds, seconds));
        }

        /// <summary>
        /// Auto mode scales by screen height against 1080 and keeps the result between 1 and 2, so
        /// 1440 px gives about 1.33. A percentage is clamped to 75–200, so 50 gives 0.75.
        /// </summary>
        internal static float ResolveScale(int configuredPercent, float screenHeight)
        {
            if (configuredPercent == AutoScalePercent)
            {
                var responsive = screenHeight > 0f ? screenHeight / BaselineScreenHeight : 1f;
                return Math.Max(1f, Math.Min(2f, responsive));
            }
            return Math.Max(MinScalePercent, Math.Min(MaxScalePercent, configuredPercent)) / 100f;
        }

        /// <summary>Oldest non-pinned display slot, or 0 when only pinned diagnostics remain.</summary>
        internal static int IndexToEvict(IReadOnlyList<ToastEntry> toasts)
        {
            // -1 means there is nothing to evict.
            if (toasts == null || toasts.Count == 0)
            {
                return -1;
            }
            for (var i = 0; i < toasts.Count; i++)
            {
                if (!toasts[i].Pinned)
                {
                    return i;
                }
            }
            // When every toast is pinned, the oldest slot is evicted anyway, so a new toast always
            // finds room.
            return 0;
        }

        internal static float ComputeWidth(float screenWidth)
        {
            return ComputeWidth(screenWidth, 1f);
        }

        /// <summary>
        /// The width is the scaled maximum, capped so a 16 px gutter stays on each side. A 300 px
        /// screen gives 268, and a screen narrower than 32 px gives a negative width.
        /// </summary>
        internal static float ComputeWidth(float screenWidth, float scale)
        {
            return Math.Min(MaxWidth * scale, screenWidth - ScreenGutter * 2f);
        }

        /// <summary>True when an exact repeated message is still visibly fading/on screen.</summary>
        internal static bool IsDuplicateOfVisible(string text, IReadOnlyList<ToastEntry> visible, float now)
        {
            return IsDuplicateOfVisible(text, visible, now, HoldSeconds);
        }

        internal static bool IsDuplicateOfVisible(
            string text,
            IReadOnlyList<ToastEntry> visible,
            float now,
            float holdSeconds)
        {
            if (visible == null)
            {
                return false;
            }
            for (var i = 0; i < visible.Count; i++)
            {
                // Only exact, case-sensitive text counts as a duplicate, and only while that
                // earlier toast has not yet fully faded.
                if (string.Equals(visible[i].Text, text, StringComparison.Ordinal)
                    && !IsExpired(now - visible[i].ShownAt, holdSeconds))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Player-facing verdict line from a sweep detail string, or null when there is nothing worth a toast.</summary>
        internal static string Summarize(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            // Removes anything that looks like a tag, then keeps only the first line.
            var noRichText = Regex.Replace(text, "<[^>]+>", string.Empty);
            var firstLine = noRichText.IndexOfAny(new[] { '\r', '\n' });
            if (firstLine >= 0)
            {
                noRichText = noRichText.Substring(0, firstLine);
            }
            var line = Regex.Replace(noRichText, @"\s+", " ").Trim();

            // The first sentence ends at '.', '!' or '?' followed by a space, so "Freed 12 MiB.
            // Next in 40 min." becomes "Freed 12 MiB.". Punctuation at the very end has no
            // following space and is kept.
            var sentenceEnd = -1;
            for (var i = 0; i + 1 < line.Length; i++)
            {
                if ((line[i] == '.' || line[i] == '!' || line[i] == '?') && line[i + 1] == ' ')
                {
                    sentenceEnd = i;
                    break;
                }
            }
            if (sentenceEnd >= 0)
            {
                line = line.Substring(0, sentenceEnd + 1);
            }
            // An empty result, or a bare "Ready." or "Done." in any case, is treated as not worth
            // a toast.
            if (line.Length == 0 || string.Equals(line, "Ready.", StringComparison.OrdinalIgnoreCase)
                || string.Equals(line, "Done.", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            // Keeps at most 107 characters plus "...", for 110 in all. It cuts at the last space
            // if that space lies past character 53, and otherwise cuts mid-word at 107.
            if (line.Length > MaxSummaryLength)
            {
                const int keep = MaxSummaryLength - 3;
                var wordBoundary = line.LastIndexOf(' ', keep);
                var cut = wordBoundary > keep / 2 ? wordBoundary : keep;
                line = line.Substring(0, cut).TrimEnd() + "...";
            }
            return line;
        }
    }
}
