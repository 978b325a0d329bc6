namespace VALMEBEX.IceLink.Opus
{
    /// <summary>
    /// The Opus audio format.
    /// </summary>
    public class Format : AudioFormat
    {
        /// <summary>
        /// Gets the default configuration: 48000 Hz, stereo.
        /// </summary>
        public static AudioConfig DefaultConfig
        {
            // Returns a new instance on every read, so a caller that alters it does not change the
            // default seen by others.
            get { return new AudioConfig(48000, 2); }
        }

        /// <summary>
        /// Creates the Opus format with the default configuration.
        /// </summary>
        public Format()
            : this(DefaultConfig)
        {
        }

        /// <summary>
        /// Creates the Opus format with the given configuration.
        /// </summary>
        public Format(AudioConfig config)
            : base(AudioFormat.OpusName, config)
        {
        }
    }
}
