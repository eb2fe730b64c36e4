/*
 * Reports the overlay as active only when the plugin is ready and enabled, the controller has
 * started, the overlay is enabled, and observation-only mode is off.
 */
namespace GalsaVia.QoLTweaks.Core
{
    internal static class PerformanceOverlayOwnershipPolicy
    {
        public static bool IsActive(
            bool pluginReady,
            bool pluginEnabled,
            bool observationOnly,
            bool controllerStarted,
            bool overlayEnabled)
        {
            return pluginReady
                && pluginEnabled
                && !observationOnly
                && controllerStarted
                && overlayEnabled;
        }
    }
}
