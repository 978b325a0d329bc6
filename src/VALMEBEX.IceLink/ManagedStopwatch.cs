using System.Diagnostics;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A monotonic clock for measuring durations.
    /// </summary>
    public static class ManagedStopwatch
    {
        /// <summary>
        /// Stopwatch units per tick. For example, a frequency of 1,000,000 with 10,000,000 ticks
        /// per second gives a factor of 10.
        /// </summary>
        private static readonly double _TicksPerStopwatchTick = (double)Constants.TicksPerSecond / Stopwatch.Frequency;

        /// <summary>
        /// Gets the current time of a monotonic clock in ticks of <see cref="Constants.TicksPerMillisecond"/> per millisecond.
        /// </summary>
        public static long GetTimestamp()
        {
            // Multiplying by a double avoids the long overflow that timestamp * TicksPerSecond
            // could reach, at a double's precision.
            return (long)(Stopwatch.GetTimestamp() * _TicksPerStopwatchTick);
        }
    }
}
