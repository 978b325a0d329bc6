namespace VALMEBEX.IceLink.Opus
{
    /// <summary>
    /// The signal type. Provides a hint to the encoder's mode selection.
    /// </summary>
    public sealed class Signal
    {
        /// @cond hide-from-docs

        Signal()
        {
        }

        /// <summary>
        /// Private, so only Auto, Voice and Music exist.
        /// </summary>
        Signal(int value)
        {
            _Value = value;
        }

        int _Value;

        /// @endcond

        /// <summary>
        /// Gets the value.
        /// </summary>
        /// <value>The value.</value>
        public int Value
        {
            get { return _Value; }
        }

        /// @cond hide-from-docs

        /// <summary>
        /// Signal type not defined.
        /// </summary>
        public static Signal Auto
        {
            get { return _Auto; }
        }
        /// <summary>
        /// Bias thresholds towards the voice mode.
        /// </summary>
        public static Signal Voice
        {
            get { return _Voice; }
        }
        /// <summary>
        /// Bias thresholds towards the music mode.
        /// </summary>
        public static Signal Music
        {
            get { return _Music; }
        }

        /// <summary>
        /// Auto takes the OpusAuto sentinel, while Voice and Music are native constants.
        /// EncoderConfig defaults to Voice.
        /// </summary>
        static readonly Signal _Auto = new Signal(OpusAuto.Value);
        static readonly Signal _Voice = new Signal(Native.OPUS_SIGNAL_VOICE);
        static readonly Signal _Music = new Signal(Native.OPUS_SIGNAL_MUSIC);

        /// @endcond
    }
}
