/*
 * Raises an alert only when the mismatch count rises; an equal or falling count stays silent.
 */
namespace GalsaVia.QoLTweaks.Core
{
    internal static class SteamIdTruthAlertPolicy
    {
        internal static bool ShouldAlert(int previousMismatchCount, int currentMismatchCount)
        {
            return currentMismatchCount > previousMismatchCount;
        }
    }

}
