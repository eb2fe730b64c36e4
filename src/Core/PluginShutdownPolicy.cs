using System.Threading;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// Claim-once latches for plugin shutdown, safe across threads. Shutdown begins once,
    /// whichever trigger comes first; then Steam cleanup may be claimed once, and local cleanup
    /// once, only after Steam cleanup has finished.
    /// </summary>
    internal sealed class PluginShutdownPolicy
    {
        private const int Open = 0;
        private const int Claimed = 1;
        private const int Finished = 2;

        private int _begun;
        private int _steamCleanup;
        private int _localCleanup;

        internal bool IsShuttingDown => Volatile.Read(ref _begun) != 0;

        /// <summary>
        /// True only for the first trigger; the trigger names the caller and is not kept.
        /// </summary>
        internal bool TryBegin(string trigger)
        {
            return Interlocked.CompareExchange(ref _begun, 1, 0) == 0;
        }

        internal bool TryClaimSteamCleanup()
        {
            return IsShuttingDown && Interlocked.CompareExchange(ref _steamCleanup, Claimed, Open) == Open;
        }

        internal void FinishSteamCleanup()
        {
            Interlocked.CompareExchange(ref _steamCleanup, Finished, Claimed);
        }

        internal bool TryClaimLocalCleanup()
        {
            return Volatile.Read(ref _steamCleanup) == Finished
                && Interlocked.CompareExchange(ref _localCleanup, Claimed, Open) == Open;
        }

        internal void FinishLocalCleanup()
        {
            Interlocked.CompareExchange(ref _localCleanup, Finished, Claimed);
        }
    }
}
