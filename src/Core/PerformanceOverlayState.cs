/*
 * Tracks a smoothed frame rate from per-frame deltas and formats it, together with ping and
 * working-set memory, into one label. Invariant culture is used throughout, and "--" is shown for
 * any value that is missing, not yet sampled or invalid.
 */
using System;
using System.Globalization;

namespace GalsaVia.QoLTweaks.Core
{
    internal sealed class PerformanceOverlayState
    {
        private const double SmoothingFactor = 0.2;

        public double SmoothedFramesPerSecond { get; private set; }

        public void SampleFrame(double unscaledDeltaSeconds)
        {
            if (unscaledDeltaSeconds <= 0.0
                || double.IsNaN(unscaledDeltaSeconds)
                || double.IsInfinity(unscaledDeltaSeconds))
                return;

            // The instantaneous rate is capped at 1000. The first valid sample seeds the average,
            // and each later sample moves it 20% toward the new rate, so an average of 60 followed
            // by a 30 fps frame gives 54.
            double instantaneous = Math.Min(1000.0, 1.0 / unscaledDeltaSeconds);
            SmoothedFramesPerSecond = SmoothedFramesPerSecond <= 0.0
                ? instantaneous
                : SmoothedFramesPerSecond + (instantaneous - SmoothedFramesPerSecond)
                  * SmoothingFactor;
        }

        public string BuildLabel(int? pingMilliseconds, long? workingSetBytes)
        {
            string fps = SmoothedFramesPerSecond > 0.0
                ? Math.Round(SmoothedFramesPerSecond, MidpointRounding.AwayFromZero)
                    .ToString(CultureInfo.InvariantCulture)
                : "--";
            string ping = pingMilliseconds.HasValue && pingMilliseconds.Value >= 0
                ? pingMilliseconds.Value.ToString(CultureInfo.InvariantCulture) + " ms"
                : "--";
            return "FPS " + fps + "  PING " + ping + "  RAM " + FormatWorkingSet(workingSetBytes);
        }

        private static string FormatWorkingSet(long? workingSetBytes)
        {
            if (!workingSetBytes.HasValue || workingSetBytes.Value <= 0L)
                return "--";
            // Below 1 GiB the size is shown as whole MB, rounded half away from zero, so 1.5 MiB
            // shows as 2 MB; from 1 GiB up it is shown as GB with two decimals.
            if (workingSetBytes.Value < 1024L * 1024L * 1024L)
            {
                long megabytes = Convert.ToInt64(Math.Round(
                    workingSetBytes.Value / (1024.0 * 1024.0),
                    MidpointRounding.AwayFromZero));
                return megabytes.ToString(CultureInfo.InvariantCulture) + " MB";
            }
            double gigabytes = workingSetBytes.Value / (1024.0 * 1024.0 * 1024.0);
            return gigabytes.ToString("0.00", CultureInfo.InvariantCulture) + " GB";
        }
    }
}
