/*
 * Wraps the native Opus frame-size constants in fixed instances. EncoderConfig stores the chosen
 * instance and copies its Value into the native encoder configuration. Because both constructors
 * are private, the eight static instances below are the only ones that ever exist, so two
 * references to the same duration are always the same object.
 */
namespace VALMEBEX.IceLink.Opus
{
    /// <summary>
    /// Controls the frame duration.
    /// </summary>
    public sealed class ExpertFrameDuration
    {
        /// @cond hide-from-docs

        ExpertFrameDuration()
        {
        }

        /// <summary>
        /// Called only by the static field initializers below.
        /// </summary>
        ExpertFrameDuration(int value)
        {
            _Value = value;
        }

        /// <summary>
        /// Assigned once at construction and never changed afterwards.
        /// </summary>
        int _Value;

        /// @endcond

        /// <summary>
        /// Gets the value.
        /// </summary>
        /// <value>The value.</value>
        public int Value
        {
            // The raw integer handed to the native encoder configuration by EncoderConfig.
            get { return _Value; }
        }

        /// @cond hide-from-docs

        /// <summary>
        /// Invalid value.
        /// </summary>
        public static ExpertFrameDuration Argument
        {
            // EncoderConfig's constructor selects this instance as its default.
            get { return _Argument; }
        }

        /// <summary>
        /// 2.5 ms frames.
        /// </summary>
        public static ExpertFrameDuration Size2_5ms
        {
            get { return _Size2_5ms; }
        }
        /// <summary>
        /// 5 ms frames.
        /// </summary>
        public static ExpertFrameDuration Size5ms
        {
            get { return _Size5ms; }
        }
        /// <summary>
        /// 10 ms frames.
        /// </summary>
        public static ExpertFrameDuration Size10ms
        {
            get { return _Size10ms; }
        }
        /// <summary>
        /// 20 ms frames.
        /// </summary>
        public static ExpertFrameDuration Size20ms
        {
            get { return _Size20ms; }
        }
        /// <summary>
        /// 40 ms frames.
        /// </summary>
        public static ExpertFrameDuration Size40ms
        {
            get { return _Size40ms; }
        }
        /// <summary>
        /// 60 ms frames.
        /// </summary>
        public static ExpertFrameDuration Size60ms
        {
            get { return _Size60ms; }
        }
        /// <summary>
        /// Selects frame size dynamically.
        /// </summary>
        public static ExpertFrameDuration Variable
        {
            get { return _Variable; }
        }

        /// <summary>
        /// Created once when the type is first used, each taking its integer from the matching
        /// Native constant.
        /// </summary>
        static readonly ExpertFrameDuration _Argument = new ExpertFrameDuration(Native.OPUS_FRAMESIZE_ARG);
        static readonly ExpertFrameDuration _Size2_5ms = new ExpertFrameDuration(Native.OPUS_FRAMESIZE_2_5_MS);
        static readonly ExpertFrameDuration _Size5ms = new ExpertFrameDuration(Native.OPUS_FRAMESIZE_5_MS);
        static readonly ExpertFrameDuration _Size10ms = new ExpertFrameDuration(Native.OPUS_FRAMESIZE_10_MS);
        static readonly ExpertFrameDuration _Size20ms = new ExpertFrameDuration(Native.OPUS_FRAMESIZE_20_MS);
        static readonly ExpertFrameDuration _Size40ms = new ExpertFrameDuration(Native.OPUS_FRAMESIZE_40_MS);
        static readonly ExpertFrameDuration _Size60ms = new ExpertFrameDuration(Native.OPUS_FRAMESIZE_60_MS);
        static readonly ExpertFrameDuration _Variable = new ExpertFrameDuration(Native.OPUS_FRAMESIZE_VARIABLE);

        /// @endcond
    }
}
