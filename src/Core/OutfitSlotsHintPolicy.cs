namespace GalsaVia.QoLTweaks.Core
{
    // A one-time note that the extra outfit slots are ready to be claimed.
    internal static class OutfitSlotsHintPolicy
    {
        internal const string Notice = "Your extra outfit slots are ready: " +
            "styles 4 to 9 sit below the game's three in the style list. " +
            "Pick one to make it yours.";

        /// <summary>
        /// Zero or negative extra rows keep the hint hidden even when it has never been shown.
        /// </summary>
        internal static bool ShouldShow(bool alreadyShown, bool toastsEnabled, int extraRowsReady)
        {
            return !alreadyShown && toastsEnabled && extraRowsReady > 0;
        }
    }
}
