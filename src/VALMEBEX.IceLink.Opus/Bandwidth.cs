namespace VALMEBEX.IceLink.Opus
{
    /// <summary>
    /// The bandwidth.
    /// </summary>
    public sealed class Bandwidth
    {
        /// @cond hide-from-docs

        Bandwidth()
        {
        }

        /// <summary>
        /// Private, so only the six static instances exist and comparing by reference is enough.
        /// </summary>
        Bandwidth(int value)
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
        /// Bandwidth not defined.
        /// </summary>
        public static Bandwidth Auto
        {
            get { return _Auto; }
        }
        /// <summary>
        /// 4 kHz bandpass.
        /// </summary>
        public static Bandwidth NarrowBand
        {
            get { return _NarrowBand; }
        }
        /// <summary>
        /// 6 kHz bandpass.
        /// </summary>
        public static Bandwidth MediumBand
        {
            get { return _MediumBand; }
        }
        /// <summary>
        /// 8 kHz bandpass.
        /// </summary>
        public static Bandwidth WideBand
        {
            get { return _WideBand; }
        }
        /// <summary>
        /// 12 kHz bandpass.
        /// </summary>
        public static Bandwidth SuperWideBand
        {
            get { return _SuperWideBand; }
        }
        /// <summary>
        /// 20 kHz bandpass.
        /// </summary>
        public static Bandwidth FullBand
        {
            get { return _FullBand; }
        }

        /// <summary>
        /// Auto reuses the OpusAuto sentinel instead of a native constant, which keeps it equal to
        /// EncoderConfig.Auto and Signal.Auto.
        /// </summary>
        static readonly Bandwidth _Auto = new Bandwidth(OpusAuto.Value);
        /// <summary>
        /// The remaining values pass libopus bandwidth constants through unchanged; both
        /// EncoderConfig bandwidth setters copy Value into the native config.
        /// </summary>
        static readonly Bandwidth _NarrowBand = new Bandwidth(Native.OPUS_BANDWIDTH_NARROWBAND);
        static readonly Bandwidth _MediumBand = new Bandwidth(Native.OPUS_BANDWIDTH_MEDIUMBAND);
        static readonly Bandwidth _WideBand = new Bandwidth(Native.OPUS_BANDWIDTH_WIDEBAND);
        static readonly Bandwidth _SuperWideBand = new Bandwidth(Native.OPUS_BANDWIDTH_SUPERWIDEBAND);
        static readonly Bandwidth _FullBand = new Bandwidth(Native.OPUS_BANDWIDTH_FULLBAND);

        /// @endcond
    }
}
