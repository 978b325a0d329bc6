namespace VALMEBEX.IceLink.Pcm
{
    /// <summary>
    /// 16-bit little-endian PCM.
    /// </summary>
    public class Format : AudioFormat
    {
        /// <summary>
        /// Creates a PCM format.
        /// </summary>
        public Format(AudioConfig config)
            : base(AudioFormat.PcmName, config)
        {
        }
    }
}
