namespace VALMEBEX.IceLink
{
    /// <summary>
    /// An input a source can capture from, such as one camera.
    /// </summary>
    public class SourceInput
    {
        /// <summary>
        /// Creates an input.
        /// </summary>
        public SourceInput(string id, string name)
        {
            Id = id;
            Name = name;
        }

        /// <summary>
        /// Gets the id.
        /// </summary>
        public string Id { get; private set; }

        /// <summary>
        /// Gets the name.
        /// </summary>
        public string Name { get; private set; }
    }

    /// <summary>
    /// The start of a media chain: captures frames from a device and raises them.
    /// </summary>
    public abstract class MediaSource<TFrame, TFormat>
        where TFormat : MediaFormatBase
    {
        private readonly object _StateLock = new object();
        private bool _Started;
        private bool _Destroyed;

        /// <summary>
        /// Creates a source raising frames in the given format.
        /// </summary>
        protected MediaSource(TFormat outputFormat)
        {
            OutputFormat = outputFormat;
        }

        /// <summary>
        /// Gets the label.
        /// </summary>
        public abstract string Label { get; }

        /// <summary>
        /// Gets the format of the frames raised.
        /// </summary>
        public TFormat OutputFormat { get; private set; }

        /// <summary>
        /// Gets or sets the input to capture from; null for the default one.
        /// </summary>
        public SourceInput Input { get; set; }

        /// <summary>
        /// Raised for each captured frame.
        /// </summary>
        public event Action1<TFrame> OnRaiseFrame;

        /// <summary>
        /// Gets the inputs the source can capture from; none by default.
        /// </summary>
        public virtual Future<SourceInput[]> GetInputs()
        {
            var promise = new Promise<SourceInput[]>();
            // Resolved at once with an empty array, never with null.
            promise.Resolve(new SourceInput[0]);
            return promise;
        }

        /// <summary>
        /// Starts capturing. DoStart runs once; starting a started source resolves at once.
        /// </summary>
        public Future<object> Start()
        {
            lock (_StateLock)
            {
                // Also true while DoStart is still pending, so a second Start resolves at once
                // without waiting for the device.
                if (_Started)
                {
                    return Resolved();
                }
                // Set under the lock before DoStart, so two racing Start calls run DoStart only
                // once.
                _Started = true;
            }
            return DoStart().Fail((ex) =>
            {
                lock (_StateLock)
                {
                    // A failed start clears the flag, so a later Start runs DoStart again.
                    _Started = false;
                }
            });
        }

        /// <summary>
        /// Stops capturing. DoStop runs once after a start; stopping a stopped source resolves at once.
        /// </summary>
        public Future<object> Stop()
        {
            lock (_StateLock)
            {
                if (!_Started)
                {
                    return Resolved();
                }
                // Cleared before DoStop, so a Start during a pending stop runs DoStart at once. A
                // failed DoStop leaves the source marked stopped.
                _Started = false;
            }
            return DoStop();
        }

        /// <summary>
        /// Starts the device.
        /// </summary>
        protected abstract Future<object> DoStart();

        /// <summary>
        /// Stops the device.
        /// </summary>
        protected abstract Future<object> DoStop();

        /// <summary>
        /// Raises a captured frame.
        /// </summary>
        protected virtual void RaiseFrame(TFrame frame)
        {
            OnRaiseFrame?.Invoke(frame);
        }

        /// <summary>
        /// Receives feedback from downstream; a source has no inputs to pass it to.
        /// </summary>
        public void ProcessControlFrames(MediaControlFrame[] controlFrames)
        {
        }

        /// <summary>
        /// Releases what the source holds, once.
        /// </summary>
        public void Destroy()
        {
            lock (_StateLock)
            {
                if (_Destroyed)
                {
                    return;
                }
                _Destroyed = true;
            }
            // Runs outside the lock. Destroy does not call Stop.
            DoDestroy();
        }

        /// <summary>
        /// Releases what the source holds.
        /// </summary>
        protected virtual void DoDestroy()
        {
        }

        private static Future<object> Resolved()
        {
            var promise = new Promise<object>();
            // A new resolved promise on every call.
            promise.Resolve(null);
            return promise;
        }
    }

    /// <summary>
    /// A source of video frames.
    /// </summary>
    public abstract class VideoSource : MediaSource<VideoFrame, VideoFormat>, IVideoOutput
    {
        /// <summary>
        /// Creates a source raising frames in the given format.
        /// </summary>
        protected VideoSource(VideoFormat outputFormat)
            : base(outputFormat)
        {
        }
    }

    /// <summary>
    /// A source of audio frames. Frames raised without a system timestamp get one from a steady clock: the first
    /// frame's time, advanced by each frame's duration, until <see cref="ForceTimestampReset"/> restarts it.
    /// </summary>
    public abstract class AudioSource : MediaSource<AudioFrame, AudioFormat>, IAudioOutput
    {
        /// <summary>
        /// -1 means that no frame has set the clock yet.
        /// </summary>
        private long _NextTimestamp = -1;

        /// <summary>
        /// Creates a source raising frames in the given format.
        /// </summary>
        protected AudioSource(AudioFormat outputFormat)
            : base(outputFormat)
        {
        }

        /// <summary>
        /// Gets the clock rate and channel count of the frames raised.
        /// </summary>
        public AudioConfig Config
        {
            get { return OutputFormat.Config; }
        }

        /// <summary>
        /// Gets or sets whether the next frame restarts the timestamp clock at the current time.
        /// </summary>
        public bool ForceTimestampReset { get; set; }

        /// <summary>
        /// Gets the duration, in milliseconds, of 16-bit samples filling the given bytes.
        /// </summary>
        public double CalculateDuration(int byteCount)
        {
            // Assumes 2 bytes per sample. For example, 1920 bytes at 48000 Hz stereo is 1920 *
            // 1000 / (48000 * 2 * 2) = 10 ms. A zero rate or channel count gives infinity or NaN.
            return byteCount * 1000.0 / (OutputFormat.ClockRate * OutputFormat.ChannelCount * 2);
        }

        /// <summary>
        /// Stamps the frame (system timestamps are in ticks) and raises it.
        /// </summary>
        protected override void RaiseFrame(AudioFrame frame)
        {
            // Frames that already have a timestamp keep it and do not advance the clock.
            if (frame.SystemTimestamp < 0)
            {
                if (ForceTimestampReset || _NextTimestamp < 0)
                {
                    ForceTimestampReset = false;
                    // Restarts from the current time, which drops any drift that accumulated
                    // between the capture and the stopwatch.
                    _NextTimestamp = ManagedStopwatch.GetTimestamp();
                }
                frame.SystemTimestamp = _NextTimestamp;
                // Stamps follow frame durations, not the wall clock. A 20 ms frame advances the
                // clock by 20 * TicksPerMillisecond. The cast truncates fractional ticks each
                // frame.
                _NextTimestamp += (long)(frame.Duration * Constants.TicksPerMillisecond);
            }
            base.RaiseFrame(frame);
        }
    }
}
