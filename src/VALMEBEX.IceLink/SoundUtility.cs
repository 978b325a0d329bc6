namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Helpers for 16-bit PCM audio.
    /// </summary>
    public static class SoundUtility
    {
        /// <summary>
        /// Gets the duration in milliseconds of the given number of bytes of 16-bit PCM in the given configuration.
        /// </summary>
        public static int CalculateDuration(int byteLength, AudioConfig config)
        {
            // Divides by bytes per second at 2 bytes a sample. The long keeps byteLength * 1000
            // from overflowing: 48000 bytes of stereo at 48000 Hz gives 48000000 / 192000 = 250
            // ms.
            return (int)((long)byteLength * 1000 / (2L * config.ChannelCount * config.ClockRate));
        }
    }
}
