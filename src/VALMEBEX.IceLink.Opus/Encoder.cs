namespace VALMEBEX.IceLink.Opus
{
    /// <summary>
    /// An Opus audio encoder.
    /// </summary>
    public class Encoder : AudioEncoder
    {
        Native _Encoder;
        /// <summary>
        /// -1 means the user set no bitrate. Values are kbps, since Native.Bitrate multiplies by
        /// 1000.
        /// </summary>
        int _UserSetBitrate = -1;
        int _EncoderBitrate = 32;
        double _PacketTime = -1;
        EncoderConfig _CodecConfig;
        bool _RemoteSupportsFec;

        double _PercentLossAlpha = 0.75;
        double _PercentLossVariance = -1;
        long _ReportsReceived;
        double _SmoothedFractionLoss;
        double _LastPercentLoss;

        /// <summary>
        /// Gets the core encoder instance used to configure encoding options.
        /// </summary>
        /// <value>The codec configuration.</value>
        public EncoderConfig CodecConfig
        {
            get
            {
                // Returns a copy, so changing the returned object has no effect until it is passed
                // to SetCodecConfig.
                return _CodecConfig.DeepCopy();
            }
        }

        /// @cond hide-from-docs

        /// <summary>
        /// Gets the label.
        /// </summary>
        /// <value>The label.</value>
        public override string Label
        {
            get
            {
                return "Opus Encoder";
            }
        }

        /// @endcond

        /// <summary>
        /// Gets the maximum bitrate.
        /// </summary>
        /// <value>The maximum bitrate.</value>
        public override int MaxOutputBitrate
        {
            get
            {
                int maxBitrate = base.MaxOutputBitrate;
                if (_UserSetBitrate >= 0)
                {
                    if (maxBitrate >= 0)
                    {
                        // Both limits apply: a user value of 64 with a base limit of 32 gives 32.
                        return MathAssistant.Min(_UserSetBitrate, maxBitrate);
                    }
                    else
                    {
                        return _UserSetBitrate;
                    }
                }
                else
                {
                    return maxBitrate;
                }
            }
        }

        /// <summary>
        /// Creates an instance with the default configuration.
        /// </summary>
        public Encoder()
            : this(Format.DefaultConfig)
        {
        }

        /// <summary>
        /// Creates an instance with the specified configuration.
        /// </summary>
        /// <param name="config">The configuration.</param>
        public Encoder(AudioConfig config)
            : base(new Pcm.Format(config), new Format(config))
        {
            _CodecConfig = new EncoderConfig();
        }

        /// <summary>
        /// Creates an instance with the specified input and the default configuration.
        /// </summary>
        /// <param name="input">The input.</param>
        public Encoder(IAudioOutput input)
            : this(input.Config)
        {
            base.AddInput(input);
        }

        /// <summary>
        /// Gets or sets the encoder quality.
        /// </summary>
        /// <value>The custom quality.</value>
        public double Quality
        {
            get
            {
                return (double)_CodecConfig.Complexity / 10;
            }
            set
            {
                var config = CodecConfig;

                // Quality is clamped to 0..1 and truncated to a complexity of 0..10. For example,
                // 0.55 gives 5, which reads back as 0.5.
                var quality = (value < 0 ? 0 : (value > 1 ? 1 : value));
                config.Complexity = (int)(quality * 10);
                SetCodecConfig(config);
            }
        }

        /// <summary>
        /// Gets or sets the encoder bitrate.
        /// </summary>
        /// <value>The custom bitrate.</value>
        public int Bitrate
        {
            get { return _EncoderBitrate; }
            set
            {
                // Encode later replaces the bitrate in use with MaxOutputBitrate whenever that is
                // positive and different.
                _UserSetBitrate = value;
                _EncoderBitrate = _UserSetBitrate;
            }
        }

        /// <summary>
        /// Gets or sets the percent loss to trigger fec.
        /// </summary>
        /// <value>The percent loss to trigger fec.</value>
        public int PercentLossToTriggerFEC
        {
            get
            {
                return _CodecConfig.PacketLossPercent;
            }
            set
            {
                var config = CodecConfig;
                config.PacketLossPercent = value;
                SetCodecConfig(config);
            }
        }

        /// <summary>
        /// Gets or sets disable forward error correction (FEC).
        /// </summary>
        /// <value><c>true</c> if disable fec; otherwise, <c>false</c>.</value>
        public bool DisableFec { get; set; }

        /// <summary>
        /// Allows to configure advanced encoding options.
        /// </summary>
        /// <param name="config">The config to set.</param>
        /// <returns>0 on sucess</returns>
        /// <remarks>Note that changes to configuration might get overwritten when some events are triggered (e.g. <see cref="Encoder"/> might overwrite the <see cref="EncoderConfig.PacketLossPercent"/> setting on updating estimated network conditions).</remarks>
        public int SetCodecConfig(EncoderConfig config)
        {
            int result = 0;
            // Before a native encoder exists the config is stored without being checked. Encode
            // applies it when it creates one.
            if (_Encoder != null)
            {
                result = _Encoder.SetEncoderConfig(config.GetNativeConfig());
            }

            // On a non-zero result _CodecConfig keeps its old value, though the native encoder may
            // already hold the fields it accepted before the refusal.
            if (result == 0)
            {
                _CodecConfig = config.DeepCopy();
            }
            return result;
        }

        /// @cond hide-from-docs

        protected override Error DoProcessSdpMediaDescription(Sdp.MediaDescription mediaDescription, bool isOffer, bool isLocalDescription)
        {
            // Must call the base first since it checks that formats match.
            var error = base.DoProcessSdpMediaDescription(mediaDescription, isOffer, isLocalDescription);
            if (error != null)
            {
                return error;
            }

            if (!isLocalDescription) // Process the answer to determine whether inband FEC was enabled.
            {
                var rtpMapAttribute = mediaDescription.GetRtpMapAttribute(OutputFormat.Name, OutputFormat.ClockRate, OutputFormat.Parameters);
                if (rtpMapAttribute != null)
                {
                    var useInBandFecValue = mediaDescription.GetFormatParameterValue(rtpMapAttribute.PayloadType, "useinbandfec");
                    // Read from the remote description. When no matching rtpmap is found, the
                    // previous value is kept.
                    _RemoteSupportsFec = (useInBandFecValue == "1");
                }
            }

            return null;
        }

        protected override void DoProcessFrame(AudioFrame frame, AudioBuffer inputBuffer)
        {
            var buffer = Encode(inputBuffer, OutputFormat, frame.Duration, _RemoteSupportsFec);
            if (buffer != null)
            {
                frame.AddBuffer(buffer);
                RaiseFrame(frame);
                // Freed once RaiseFrame returns, so consumers must not keep the encoded data.
                buffer.DataBuffer.Free();
            }
        }

        AudioBuffer Encode(AudioBuffer buffer, AudioFormat outputFormat, double bufferDuration, bool enableFec)
        {
            // The native encoder is tied to one packet time. A frame of a different duration
            // rebuilds it and reapplies the stored config and bitrate.
            if (_Encoder == null || bufferDuration != _PacketTime)
            {
                if (_Encoder != null)
                {
                    _Encoder.Destroy();
                }

                _PacketTime = bufferDuration;
                if (_Encoder == null)
                {
                    Log.Debug("Creating new Opus native encoder.");
                }
                else
                {
                    Log.Debug("Recreating Opus native encoder.");
                }
                _Encoder = new Native(true, Config.ClockRate, Config.ChannelCount, _PacketTime);
                var cfg = CodecConfig;
                // FEC is on at creation only when the remote accepts it and DisableFec is off.
                cfg.ForwardErrorCorrection = enableFec && !DisableFec;
                SetCodecConfig(cfg);
                _Encoder.Bitrate = _EncoderBitrate;
            }

            var newBitrate = MaxOutputBitrate;
            // Zero or negative means no limit, so the current bitrate stays.
            if (newBitrate > 0 && newBitrate != _EncoderBitrate)
            {
                Log.Debug("Changing Opus encoder bitrate from " + _EncoderBitrate.ToString() + " to " + newBitrate.ToString());
                _Encoder.Bitrate = newBitrate;
                _EncoderBitrate = newBitrate;
            }

            var encodedBuffer = _Encoder.Encode(buffer, outputFormat);
            if (encodedBuffer != null)
            {
                encodedBuffer.DataBuffer.LittleEndian = outputFormat.LittleEndian;
                return encodedBuffer;
            }
            return null;
        }

        protected override void DoDestroy()
        {
            if (_Encoder != null)
            {
                _Encoder.Destroy();
                _Encoder = null;
            }
        }

        protected override void DoProcessControlFrames(MediaControlFrame[] controlFrames)
        {
            // Adjust the amount of loss we are receiving according to the report block from the client.
            if (_Encoder != null)
            {
                var config = CodecConfig;
                var fecEnabled = false;
                var lossUpdated = false;

                foreach (var controlFrame in controlFrames)
                {
                    if (controlFrame is ReportControlFrame)
                    {
                        _ReportsReceived++;
                        foreach (var reportBlock in ((ReportControlFrame)controlFrame).ReportBlocks)
                        {
                            // Apply fraction lost smoothing.
                            _PercentLossVariance = MathAssistant.Abs(reportBlock.PercentLost - _LastPercentLoss);
                            // Exponential smoothing with alpha 0.75: a previous value of 0 and a
                            // new sample of 0.2 give 0.05, stored as 5 percent.
                            _SmoothedFractionLoss = (_PercentLossAlpha * _SmoothedFractionLoss + ((1 - _PercentLossAlpha) * _PercentLossVariance));

                            config.PacketLossPercent = (int)(_SmoothedFractionLoss * 100);
                            lossUpdated = true;

                            // FEC is only ever switched on here, never off, and only when the
                            // remote signalled support.
                            if (!DisableFec && !config.ForwardErrorCorrection && _RemoteSupportsFec && (_SmoothedFractionLoss * 100) >= PercentLossToTriggerFEC)
                            {
                                Log.Debug("Activating FEC for outbound Opus audio stream.");
                                config.ForwardErrorCorrection = true;
                                fecEnabled = true;
                            }
                        }
                    }
                }

                // Only the FEC switch goes through SetCodecConfig and is kept. A loss-only update
                // is sent straight to the native encoder.
                if (fecEnabled)
                {
                    SetCodecConfig(config);
                }
                else if (lossUpdated)
                {
                    // The kept PacketLossPercent stays the threshold that PercentLossToTriggerFEC reads.
                    _Encoder.SetEncoderConfig(config.GetNativeConfig());
                }
            }
            // Runs whether or not a native encoder exists yet.
            base.DoProcessControlFrames(controlFrames);
        }
        /// @endcond
    }
}
