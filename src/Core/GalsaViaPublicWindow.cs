namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// The two public IMGUI windows. The same value picks the window's visibility slot, its
    /// first-open comfort size and its help frame.
    /// </summary>
    internal enum GalsaViaPublicWindow
    {
        QolMenu,
        StyleHelper
    }
}
