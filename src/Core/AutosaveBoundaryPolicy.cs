namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// Boundary classifier for the only deterministic native-autosave split: immediately
    /// before an impending save and through its early recovery. It never changes spacing.
    /// </summary>
    internal static class AutosaveBoundaryPolicy
    {
        internal const float AutosavePeriodSeconds = 180f;
        internal const float BeforeWindowSeconds = 30f;
        internal const float AfterWindowSeconds = 20f;

        /// <summary>
        /// True while the save timer is shortly after the last save or shortly before the next one.
        /// </summary>

        internal static bool ShouldDefer(
            float saveTimerSeconds,
            float periodSeconds = AutosavePeriodSeconds,
            float beforeSeconds = BeforeWindowSeconds,
            float afterSeconds = AfterWindowSeconds)
        {
            // Only the timer and period are validated. The before and after widths are used
            // exactly as passed.
            if (float.IsNaN(saveTimerSeconds) || float.IsInfinity(saveTimerSeconds) || saveTimerSeconds < 0f ||
                float.IsNaN(periodSeconds) || float.IsInfinity(periodSeconds) || periodSeconds <= 0f)
            {
                return false; // invalid boundary input cannot hide traffic behind an undefined API
            }

            if (saveTimerSeconds < afterSeconds)
            {
                return true; // freshly recovered period; no greater dead window is possible
            }

            // With the defaults, saving is deferred when the timer is below 20 or at least 150;
            // the open window is 20 up to 150.
            return saveTimerSeconds >= periodSeconds - beforeSeconds;
        }
    }
}
