using System.Globalization;

namespace GalsaVia.QoLTweaks.Core
{
    internal static class PurrNetPlayerIdPolicy
    {
        /// <summary>The canonical text of a PurrNet PlayerID: invariant decimal digits.</summary>
        internal static string Format(ulong playerId)
        {
            return playerId.ToString(CultureInfo.InvariantCulture);
        }
    }
}
