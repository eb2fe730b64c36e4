using System.Diagnostics;

namespace GalsaVia.QoLTweaks.Core
{
    internal static class ProcessRuntimeMetricsCapture
    {
        /// <summary>
        /// The process working set (the overlay's RAM figure), or null when it cannot be read.
        /// </summary>
        internal static long? ReadWorkingSetBytes()
        {
            try
            {
                using (Process process = Process.GetCurrentProcess())
                {
                    return process.WorkingSet64;
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
