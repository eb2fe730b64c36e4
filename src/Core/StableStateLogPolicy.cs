/*
 * Debounces a stream of state keys for logging. A changed key must persist for a hold period
 * before it is announced, and an announced key that stays unchanged can produce periodic
 * reminders. Callers keep one StableStateLogState per stream and pass it by ref to Observe on each
 * sample. Reset makes the next key announce immediately again.
 */
using System;

namespace GalsaVia.QoLTweaks.Core
{
    internal struct StableStateLogState
    {
        internal string PendingKey;
        internal float PendingSince;
        internal string AnnouncedKey;
        internal float AnnouncedAt;
        internal float LastReminderAt;

        /// <summary>
        /// Returns zero until a key has been announced, and never goes negative if the clock steps
        /// back.
        /// </summary>
        internal float AnnouncedAgeSeconds(float now)
        {
            return AnnouncedKey == null
                ? 0f
                : Math.Max(0f, now - AnnouncedAt);
        }
    }

    internal static class StableStateLogPolicy
    {
        internal const float DefaultHoldSeconds = 60f;
        internal const float DefaultReminderSeconds = 3600f;

        internal static StableStateLogDecision Observe(
            ref StableStateLogState state,
            string currentKey,
            bool remindWhileHeld,
            float now,
            float holdSeconds = DefaultHoldSeconds,
            float reminderSeconds = DefaultReminderSeconds)
        {
            if (currentKey == null)
            {
                currentKey = string.Empty;
            }

            // A new candidate changes both pending fields. A candidate that survives the
            // caller-supplied hold becomes announced.
            if (!string.Equals(state.PendingKey, currentKey, StringComparison.Ordinal))
            {
                state.PendingKey = currentKey;
                state.PendingSince = now;
            }

            if (!string.Equals(state.AnnouncedKey, currentKey, StringComparison.Ordinal))
            {
                bool initial = state.AnnouncedKey == null;
                // Only the very first key is announced at once; later changes must wait out the
                // hold. Example: A is announced and B is first seen at 100. Observe returns None
                // for B at 130, then announces B at 160 with AnnouncedAt 100, the moment the
                // change began.
                if (!initial && now - state.PendingSince < holdSeconds)
                {
                    return StableStateLogDecision.None;
                }

                state.AnnouncedKey = currentKey;
                state.AnnouncedAt = initial ? now : state.PendingSince;
                // A changed key cannot also become a reminder in the same call.
                state.LastReminderAt = now;
                return StableStateLogDecision.Announce;
            }

            // Reminders fire only for the key already announced, at most once per reminderSeconds
            // counted from the last announce or reminder.
            if (remindWhileHeld && now - state.LastReminderAt >= reminderSeconds)
            {
                state.LastReminderAt = now;
                return StableStateLogDecision.Reminder;
            }

            return StableStateLogDecision.None;
        }

        internal static void Reset(ref StableStateLogState state)
        {
            state = default(StableStateLogState);
        }
    }
}
