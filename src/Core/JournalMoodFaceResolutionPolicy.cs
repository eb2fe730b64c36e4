/*
 * Turns the checks for the game's mood-face sprites into a readable reason, or into an empty
 * string when all five required sprites are usable. Conditions are tested in a fixed order
 * (manager, field, sprite count, destroyed sprites), so only the first failure is reported.
 */
using System.Globalization;

namespace GalsaVia.QoLTweaks.Core
{
    internal static class JournalMoodFaceResolutionPolicy
    {
        internal const int RequiredFaceCount = 5;

        internal static string Describe(
            bool managerAvailable,
            bool fieldFound,
            int spriteCount,
            int destroyedCount)
        {
            if (!managerAvailable)
            {
                return "the game's StatisticManager is not available yet " +
                       "(no Statistics tab opened and the scene singleton is absent)";
            }

            if (!fieldFound)
            {
                return "the game's StatisticManager has no _moodIcons list on this build";
            }

            // For example, spriteCount 3 gives "the game's _moodIcons list has 3 sprites; 5 are
            // needed".
            if (spriteCount < RequiredFaceCount)
            {
                return "the game's _moodIcons list has " +
                       spriteCount.ToString(CultureInfo.InvariantCulture) +
                       " sprites; " +
                       RequiredFaceCount.ToString(CultureInfo.InvariantCulture) +
                       " are needed";
            }

            if (destroyedCount > 0)
            {
                return destroyedCount.ToString(CultureInfo.InvariantCulture) +
                       " of the first " +
                       RequiredFaceCount.ToString(CultureInfo.InvariantCulture) +
                       " mood sprites are destroyed or missing";
            }

            // An empty string is the success signal: every check above passed.
            return string.Empty;
        }
    }
}
