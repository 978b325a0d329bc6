namespace VALMEBEX.IceLink.Opus
{
    /// <summary>
    /// encoder configuration
    /// </summary>
    public sealed class EncoderConfig
    {
        /// @cond hide-from-docs

        ApplicationType _Application;
        Signal _Signal;
        ExpertFrameDuration _ExpertFrameDuration;
        Bandwidth _MaxBandwidth;
        Bandwidth _Bandwidth;
        /// <summary>
        /// This holds the numbers the native side reads. The typed fields above only mirror the
        /// chosen instances so the getters can return them.
        /// </summary>
        NativeEncoderConfig _Config = new NativeEncoderConfig();

        /// @endcond

        /// <summary>
        /// Creates an instance.
        /// </summary>
        public EncoderConfig()
        {
            // These fields are assigned directly, bypassing the setters, so the constructor writes
            // nothing into _Config. _Config keeps whatever NativeEncoderConfig sets itself.
            _Application = ApplicationType.Voip;
            _Signal = VALMEBEX.IceLink.Opus.Signal.Voice;
            _ExpertFrameDuration = VALMEBEX.IceLink.Opus.ExpertFrameDuration.Argument;
            _MaxBandwidth = VALMEBEX.IceLink.Opus.Bandwidth.FullBand;
            _Bandwidth = VALMEBEX.IceLink.Opus.Bandwidth.FullBand;
        }

        /// <summary>
        /// Gets the automatic value.
        /// </summary>
        /// <value>The automatic.</value>
        public static int Auto
        {
            // Same sentinel as Bandwidth.Auto and Signal.Auto.
            get { return OpusAuto.Value; }
        }

        /// <summary>
        /// Gets or sets the application.
        /// </summary>
        /// <value>The application.</value>
        public ApplicationType Application
        {
            get
            {
                return _Application;
            }
            set
            {
                // The typed field is assigned first; a null value then throws
                // NullReferenceException when Value is read on the next line.
                _Application = value;
                _Config.Application = value.Value;
            }
        }

        /// <summary>
        /// Gets or sets the force channels.
        /// </summary>
        /// <value>The force channels.</value>
        public int ForceChannels
        {
            get
            {
                // Plain ints like this have no typed mirror and no range check; DeepCopy carries
                // them only through _Config.DeepCopy.
                return _Config.ForceChannels;
            }
            set
            {
                _Config.ForceChannels = value;
            }
        }

        /// <summary>
        /// Gets or sets the maximum bandwidth.
        /// </summary>
        /// <value>The maximum bandwidth.</value>
        public Bandwidth MaxBandwidth
        {
            get
            {
                return _MaxBandwidth;
            }
            set
            {
                _MaxBandwidth = value;
                _Config.MaxBandwidth = value.Value;
            }
        }

        /// <summary>
        /// Gets or sets the bandwidth.
        /// </summary>
        /// <value>The bandwidth.</value>
        public Bandwidth Bandwidth
        {
            get { return _Bandwidth; }
            set
            {
                _Bandwidth = value;
                _Config.Bandwidth = value.Value;
            }
        }

        /// <summary>
        /// Gets or sets the dtx.
        /// </summary>
        /// <value>The dtx.</value>
        public int Dtx
        {
            get { return _Config.Dtx; }
            set { _Config.Dtx = value; }
        }

        /// <summary>
        /// Gets or sets the complexity.
        /// </summary>
        /// <value>The complexity.</value>
        public int Complexity
        {
            get { return _Config.Complexity; }
            set { _Config.Complexity = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="EncoderConfig"/> uses forward error correction (FEC).
        /// </summary>
        /// <value><c>true</c> if forward error correction; otherwise, <c>false</c>.</value>
        public bool ForwardErrorCorrection
        {
            get
            {
                // Only exactly 1 reads as true; the setter always writes 1 or 0.
                return _Config.ForwardErrorCorrection == 1;
            }
            set
            {
                _Config.ForwardErrorCorrection = value ? 1 : 0;
            }
        }

        /// <summary>
        /// Gets or sets the packet loss percent.
        /// </summary>
        /// <value>The packet loss percent.</value>
        public int PacketLossPercent
        {
            get
            {
                return _Config.PacketLossPercent;
            }
            set
            {
                _Config.PacketLossPercent = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is vbr.
        /// </summary>
        /// <value><c>true</c> if this instance is vbr; otherwise, <c>false</c>.</value>
        public bool IsVbr
        {
            get
            {
                return _Config.IsVbr == 1;
            }
            set
            {
                _Config.IsVbr = value ? 1 : 0;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance uses constrained vbr.
        /// </summary>
        /// <value><c>true</c> if this instance uses constrained vbr; otherwise, <c>false</c>.</value>
        public bool UseConstrainedVBR
        {
            get
            {
                return _Config.UseConstrainedVBR == 1;
            }
            set
            {
                _Config.UseConstrainedVBR = value ? 1 : 0;
            }
        }

        /// <summary>
        /// Gets or sets the signal.
        /// </summary>
        /// <value>The signal.</value>
        public Signal Signal
        {
            get
            {
                return _Signal;
            }
            set
            {
                _Signal = value;
                _Config.Signal = value.Value;
            }
        }

        /// <summary>
        /// Gets or sets the expert frame duration.
        /// </summary>
        /// <value>The expert frame duration.</value>
        public ExpertFrameDuration ExpertFrameDuration
        {
            get { return _ExpertFrameDuration; }
            set
            {
                _ExpertFrameDuration = value;
                _Config.ExpertFrameDuration = value.Value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is prediction disabled.
        /// </summary>
        /// <value><c>true</c> if this instance is prediction disabled; otherwise, <c>false</c>.</value>
        public bool IsPredictionDisabled
        {
            get
            {
                return _Config.IsPredictionDisabled == 1;
            }
            set
            {
                _Config.IsPredictionDisabled = value ? 1 : 0;
            }
        }

        /// @cond hide-from-docs

        /// <summary>
        /// Gets the native config.
        /// </summary>
        /// <returns>The native config.</returns>
        internal NativeEncoderConfig GetNativeConfig()
        {
            // Returns the live object rather than a copy, so later setter calls are seen by
            // whoever holds it.
            return _Config;
        }
        /// @endcond

        /// <summary>
        /// Makes a deep copy.
        /// </summary>
        /// <returns>The copy.</returns>
        public EncoderConfig DeepCopy()
        {
            // The initializer runs the constructor first and then overwrites every field. The
            // typed values are shared static instances, so copying references is enough; only
            // _Config gets its own copy to keep the two configs apart.
            return new EncoderConfig
            {
                _Application = this._Application,
                _Signal = this._Signal,
                _ExpertFrameDuration = this._ExpertFrameDuration,
                _MaxBandwidth = this._MaxBandwidth,
                _Bandwidth = this._Bandwidth,
                _Config = this._Config.DeepCopy()
            };
        }
    }
}
