namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// A row's geometry counts as settled once the same positive width and fingerprint are seen on
    /// two observations in a row. Any change starts over.
    /// </summary>
    internal sealed class PlayerRowGeometryReadinessPolicy
    {
        private bool _hasObservation;
        private float _width;
        private int _fingerprint;

        internal bool Observe(float width, int geometryFingerprint)
        {
            if (float.IsNaN(width) || float.IsInfinity(width) || width <= 0f)
            {
                Reset();
                return false;
            }

            bool settled = _hasObservation && _width.Equals(width) && _fingerprint == geometryFingerprint;
            _hasObservation = true;
            _width = width;
            _fingerprint = geometryFingerprint;
            return settled;
        }

        internal void Reset()
        {
            _hasObservation = false;
        }
    }
}
