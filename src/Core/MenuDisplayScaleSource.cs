namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// Where MenuDisplayScalePolicy.Resolve took its percent from.
    /// </summary>
    internal enum MenuDisplayScaleSource
    {
        Manual,
        Fallback,
        ReportedDpi
    }
}
