namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>Explicit lifetime for audit tail/copy bytes, enabling constant-allocation regression tests.</summary>
    internal sealed class AuditMirrorTransferBuffer
    {
        internal const int Capacity = 64 * 1024;
        private byte[] _buffer;

        internal int AllocationCount { get; private set; }

        /// <summary>
        /// Reuses one maximum-size array. Callers track how many bytes they actually read or write;
        /// the returned array is never shortened to fit a request.
        /// </summary>
        internal byte[] Acquire(long sourceLength, long sourceOffset, int maximumBytes)
        {
            // Invalid requests return null before anything is allocated, so a rejected call never
            // raises AllocationCount.
            if (maximumBytes <= 0 || sourceOffset < 0L || sourceOffset >= sourceLength)
            {
                return null;
            }

            if (_buffer == null)
            {
                // The array is always Capacity bytes whatever maximumBytes asks for, and
                // AllocationCount stays at 1 for the life of this instance.
                _buffer = new byte[Capacity];
                AllocationCount++;
            }

            return _buffer; // maximumBytes is a contract limit; callers must pass the read count/write count.
        }
    }
}
