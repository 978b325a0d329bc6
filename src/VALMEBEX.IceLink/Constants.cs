namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Shared constants.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// The number of timestamp ticks (100 ns each) in a millisecond.
        /// </summary>
        public const long TicksPerMillisecond = 10000;

        /// <summary>
        /// The number of timestamp ticks (100 ns each) in a second.
        /// </summary>
        public const long TicksPerSecond = 10000000;
    }
}
