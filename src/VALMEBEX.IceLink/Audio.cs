namespace VALMEBEX.IceLink
{
    /// <summary>
    /// An audio clock rate and channel count.
    /// </summary>
    public class AudioConfig
    {
        /// <summary>
        /// Gets the clock rate in Hz.
        /// </summary>
        public int ClockRate { get; private set; }

        /// <summary>
        /// Gets the channel count.
        /// </summary>
        public int ChannelCount { get; private set; }

        /// <summary>
        /// Creates an audio configuration.
        /// </summary>
        public AudioConfig(int clockRate, int channelCount)
        {
            // Values are stored as given, with no range check.
            ClockRate = clockRate;
            ChannelCount = channelCount;
        }
    }

    /// <summary>
    /// An audio format: name, clock rate and channel count.
    /// </summary>
    public class AudioFormat : MediaFormatBase
    {
        /// <summary>PCM name.</summary>
        public const string PcmName = "PCM";
        /// <summary>Opus name.</summary>
        public const string OpusName = "opus";

        /// <summary>
        /// Creates an audio format.
        /// </summary>
        public AudioFormat(string name, AudioConfig config)
        {
            Name = name;
            ClockRate = config.ClockRate;
            ChannelCount = config.ChannelCount;
        }

        /// <summary>
        /// Gets the clock rate in Hz.
        /// </summary>
        public int ClockRate { get; private set; }

        /// <summary>
        /// Gets the channel count.
        /// </summary>
        public int ChannelCount { get; private set; }

        /// <summary>
        /// Gets the format parameters of its SDP rtpmap line (the channel count where it is more than one), or null.
        /// </summary>
        public string Parameters
        {
            // Example: opus at 48000 Hz with 2 channels gives "2". Mono gives null, so the rtpmap
            // line carries no channel part.
            get { return ChannelCount > 1 ? ChannelCount.ToString() : null; }
        }

        /// <summary>
        /// Gets or sets whether 16-bit samples are little-endian.
        /// </summary>
        public bool LittleEndian { get; set; } = true;

        /// <summary>
        /// Gets the clock rate and channel count.
        /// </summary>
        public AudioConfig Config
        {
            // A new object on each read, so compare its fields, not references.
            get { return new AudioConfig(ClockRate, ChannelCount); }
        }

        /// <summary>
        /// Gets whether the other format has the same name, clock rate and channel count.
        /// </summary>
        public override bool IsEquivalent(MediaFormatBase format)
        {
            var audioFormat = format as AudioFormat;
            // A format of another kind casts to null and is never equivalent. The LittleEndian
            // flag is not compared.
            return base.IsEquivalent(format) && audioFormat != null && audioFormat.ClockRate == ClockRate && audioFormat.ChannelCount == ChannelCount;
        }
    }

    /// <summary>
    /// Audio data in one format.
    /// </summary>
    public class AudioBuffer : MediaBuffer<AudioFormat>
    {
        /// <summary>
        /// Creates an audio buffer.
        /// </summary>
        public AudioBuffer(DataBuffer dataBuffer, AudioFormat format)
        {
            // An audio buffer always wraps exactly one data buffer.
            DataBuffers = new DataBuffer[] { dataBuffer };
            Format = format;
        }

        /// <summary>
        /// Gets or sets whether the audio was concealed by packet loss concealment.
        /// </summary>
        public bool GeneratedByPlc { get; set; }

        /// <summary>
        /// Gets or sets whether the audio was recovered by forward error correction.
        /// </summary>
        public bool RecoveredByFec { get; set; }
    }

    /// <summary>
    /// An audio frame.
    /// </summary>
    public class AudioFrame : MediaFrame<AudioBuffer, AudioFormat>
    {
        /// <summary>
        /// Gets the duration in milliseconds.
        /// </summary>
        public double Duration { get; private set; }

        /// <summary>
        /// Creates a frame of the given duration in milliseconds holding one buffer.
        /// </summary>
        public AudioFrame(double duration, AudioBuffer buffer)
        {
            // Duration is in milliseconds. For example, 20 ms at 48000 Hz is 960 samples per
            // channel.
            Duration = duration;
            AddBuffer(buffer);
        }

        /// <summary>
        /// Gets a copy of the frame with the same buffers.
        /// </summary>
        public AudioFrame Clone()
        {
            // The buffers are shared with the original, not copied. Besides duration and buffers,
            // only SystemTimestamp and SynchronizationSource carry over.
            var buffers = Buffers;
            var frame = new AudioFrame(Duration, buffers[0]) { SystemTimestamp = SystemTimestamp, SynchronizationSource = SynchronizationSource };
            // Starts at 1 because the constructor has already added buffers[0].
            for (var i = 1; i < buffers.Length; i++)
            {
                frame.AddBuffer(buffers[i]);
            }
            return frame;
        }
    }

    /// <summary>
    /// Something that raises audio frames.
    /// </summary>
    public interface IAudioOutput : IMediaOutput<AudioFrame>
    {
        /// <summary>
        /// Gets the format of the frames raised.
        /// </summary>
        AudioFormat OutputFormat { get; }

        /// <summary>
        /// Gets the clock rate and channel count of the frames raised.
        /// </summary>
        AudioConfig Config { get; }
    }

    /// <summary>
    /// An audio pipe.
    /// </summary>
    public abstract class AudioPipe : MediaPipe<IAudioOutput, AudioFrame, AudioBuffer, AudioFormat>, IAudioOutput
    {
        /// <summary>
        /// Creates a pipe.
        /// </summary>
        protected AudioPipe(AudioFormat inputFormat, AudioFormat outputFormat)
            : base(inputFormat, outputFormat)
        {
        }

        /// <summary>
        /// Gets the clock rate and channel count of the output.
        /// </summary>
        public AudioConfig Config
        {
            // Derived from OutputFormat on each read, so it follows whatever the output format is.
            get { return OutputFormat.Config; }
        }
    }
}
