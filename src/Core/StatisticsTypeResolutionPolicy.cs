/*
 * Decides whether a loaded assembly is the expected game surface. The simple name must be exactly
 * "Assembly-CSharp", and the caller's probe must report every name in RequiredGlobalTypes as a
 * global type.
 */
using System;

namespace GalsaVia.QoLTweaks.Core
{
    internal static class StatisticsTypeResolutionPolicy
    {
        private static readonly string[] RequiredGlobalTypes =
        {
            "StatisticsData",
            "DataManager",
            "AchievementManager",
            "Achievement"
        };

        public static bool IsExactGameSurface(
            string assemblySimpleName,
            Func<string, bool> hasGlobalType)
        {
            if (!string.Equals(assemblySimpleName, "Assembly-CSharp", StringComparison.Ordinal) ||
                hasGlobalType == null)
            {
                return false;
            }

            try
            {
                // Stops at the first type the probe reports missing, so later names are never
                // probed.
                foreach (string typeName in RequiredGlobalTypes)
                {
                    if (!hasGlobalType(typeName))
                    {
                        return false;
                    }
                }

                return true;
            }
            catch
            {
                // A failed metadata probe is not evidence of the expected game surface.
                return false;
            }
        }
    }
}
