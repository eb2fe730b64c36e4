/*
 * Reads and writes PlayerMovementController's private zoom value and copies it to the Cinemachine
 * third-person follow distance. The field accessors are resolved lazily once. A failure logs one
 * warning and makes every later call return false.
 */
using Cinemachine;
using HarmonyLib;

namespace GalsaVia.QoLTweaks.Patches
{
    /// <summary>Reads and drives camera-zoom fields inside Assembly-CSharp.dll through HarmonyLib reflection helpers.</summary>
    internal static class FlyZoomAccess
    {
        private static AccessTools.FieldRef<PlayerMovementController, float> _currentZoom;
        private static AccessTools.FieldRef<PlayerMovementController, CinemachineVirtualCamera> _virtualCamera;
        private static bool _initialized;
        private static bool _disabled;

        internal static bool TryGetZoom(PlayerMovementController instance, out float zoom)
        {
            zoom = 0f;
            if (instance == null || !EnsureInitialized())
            {
                return false;
            }

            // No try here: an accessor exception reaches the caller.
            zoom = _currentZoom(instance);
            return true;
        }

        internal static bool TrySetZoom(PlayerMovementController instance, float zoom)
        {
            if (instance == null || !EnsureInitialized())
            {
                return false;
            }

            _currentZoom(instance) = zoom;
            // The follow component gets the same distance, so the camera matches the zoom.
            CinemachineVirtualCamera camera = _virtualCamera(instance);
            // If there is no virtual camera or follow component, only the field changes, and the
            // call still returns true.
            var follow = camera != null ? camera.GetCinemachineComponent<Cinemachine3rdPersonFollow>() : null;
            if (follow != null)
            {
                follow.CameraDistance = zoom;
            }

            return true;
        }

        private static bool EnsureInitialized()
        {
            if (_initialized)
            {
                return !_disabled;
            }

            // Marked initialized before the lookup, so a failed lookup is never retried.
            _initialized = true;
            try
            {
                _currentZoom = AccessTools.FieldRefAccess<PlayerMovementController, float>("_currentZoom");
                _virtualCamera = AccessTools.FieldRefAccess<PlayerMovementController, CinemachineVirtualCamera>("_cinemachineVC");
            }
            catch (System.Exception ex)
            {
                _disabled = true;
                Plugin.Log?.LogWarning("Fly zoom disabled (game camera fields changed): " + ex.GetType().Name + ". Normal zoom and movement are unaffected.");
            }

            return !_disabled;
        }
    }
}
