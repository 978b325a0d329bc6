namespace VALMEBEX.IceLink.Opus
{
    /// <summary>
    /// Control the low-level encoder algorithm.
    /// </summary>
    public sealed class ApplicationType
    {
        /// @cond hide-from-docs

        ApplicationType()
        {
        }

        /// <summary>
        /// Private, so the only instances are the three static ones below. Callers cannot wrap an
        /// arbitrary int, and comparisons by reference stay meaningful.
        /// </summary>
        ApplicationType(int value)
        {
            _Value = value;
        }

        /// <summary>
        /// Only the constructor assigns this, so the shared instances never change once created.
        /// </summary>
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
        /// Favor VoIP.
        /// </summary>
        public static ApplicationType Voip
        {
            get { return _Voip; }
        }
        /// <summary>
        /// Favor faithfulness to the original input.
        /// </summary>
        public static ApplicationType Audio
        {
            get { return _Audio; }
        }
        /// <summary>
        /// Restricted low-delay mode.
        /// </summary>
        public static ApplicationType RestrictedLowDelay
        {
            get { return _RestrictedLowDelay; }
        }

        /// <summary>
        /// Each instance carries the libopus constant unchanged; EncoderConfig.Application copies
        /// Value into the native config.
        /// </summary>
        static readonly ApplicationType _Voip = new ApplicationType(Native.OPUS_APPLICATION_VOIP);
        static readonly ApplicationType _Audio = new ApplicationType(Native.OPUS_APPLICATION_AUDIO);
        static readonly ApplicationType _RestrictedLowDelay = new ApplicationType(Native.OPUS_APPLICATION_RESTRICTED_LOWDELAY);

        /// @endcond
    }
}
