namespace VALMEBEX.IceLink.Opus
{
    /// <summary>
    /// The settings Opus.Native applies to libopus's encoder, one opus_encoder_ctl each, as libopus's int values.
    /// </summary>
    internal class NativeEncoderConfig
    {
        /// <summary>OPUS_SET_APPLICATION; default VOIP.</summary>
        public int Application { get; set; } = Native.OPUS_APPLICATION_VOIP;

        /// <summary>OPUS_SET_FORCE_CHANNELS; default OPUS_AUTO.</summary>
        public int ForceChannels { get; set; } = OpusAuto.Value;

        /// <summary>OPUS_SET_MAX_BANDWIDTH; default FULLBAND.</summary>
        public int MaxBandwidth { get; set; } = Native.OPUS_BANDWIDTH_FULLBAND;

        /// <summary>OPUS_SET_BANDWIDTH; default FULLBAND.</summary>
        public int Bandwidth { get; set; } = Native.OPUS_BANDWIDTH_FULLBAND;

        /// <summary>OPUS_SET_DTX (0/1); default 0.</summary>
        public int Dtx { get; set; }

        /// <summary>OPUS_SET_COMPLEXITY (0..10); default 10.</summary>
        public int Complexity { get; set; } = 10;

        /// <summary>OPUS_SET_INBAND_FEC (0/1); default 0.</summary>
        public int ForwardErrorCorrection { get; set; }

        /// <summary>OPUS_SET_PACKET_LOSS_PERC (0..100); default 5. The Opus encoder also reads it as the loss that turns FEC on.</summary>
        public int PacketLossPercent { get; set; } = 5;

        /// <summary>OPUS_SET_VBR (0/1); default 1.</summary>
        public int IsVbr { get; set; } = 1;

        /// <summary>OPUS_SET_VBR_CONSTRAINT (0/1); default 1.</summary>
        public int UseConstrainedVBR { get; set; } = 1;

        /// <summary>OPUS_SET_SIGNAL; default VOICE.</summary>
        public int Signal { get; set; } = Native.OPUS_SIGNAL_VOICE;

        /// <summary>OPUS_SET_EXPERT_FRAME_DURATION; default ARG (the frame size passed to encode).</summary>
        public int ExpertFrameDuration { get; set; } = Native.OPUS_FRAMESIZE_ARG;

        /// <summary>OPUS_SET_PREDICTION_DISABLED (0/1); default 0.</summary>
        public int IsPredictionDisabled { get; set; }

        /// <summary>
        /// Makes a copy.
        /// </summary>
        public NativeEncoderConfig DeepCopy()
        {
            // All properties are ints, so the shallow MemberwiseClone already yields an
            // independent copy. A reference-typed property added later would be shared between the
            // original and the copy.
            return (NativeEncoderConfig)MemberwiseClone();
        }
    }
}
