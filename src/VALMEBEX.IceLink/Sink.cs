namespace VALMEBEX.IceLink
{
    /// <summary>
    /// The end of an audio chain: plays the frames its inputs raise.
    /// </summary>
    public abstract class AudioSink : MediaPipe<IAudioOutput, AudioFrame, AudioBuffer, AudioFormat>
    {
        /// <summary>
        /// Creates a sink taking frames in the given format.
        /// </summary>
        protected AudioSink(AudioFormat inputFormat)
            : base(inputFormat, inputFormat)
        {
        }
    }

    /// <summary>
    /// The end of a video chain: renders the frames its inputs raise.
    /// </summary>
    public abstract class VideoSink : MediaPipe<IVideoOutput, VideoFrame, VideoBuffer, VideoFormat>
    {
        /// <summary>
        /// Creates a sink taking frames in the given format.
        /// </summary>
        protected VideoSink(VideoFormat inputFormat)
            : base(inputFormat, inputFormat)
        {
        }

        /// <summary>
        /// Creates a sink taking the frames of the input, in its output format.
        /// </summary>
        protected VideoSink(IVideoOutput input)
            : this(input.OutputFormat)
        {
            // The format was already taken from input.OutputFormat in the chained constructor, so
            // a null input throws there, before it is added.
            AddInput(input);
        }

        /// <summary>
        /// Creates a sink taking the frames of the inputs, in the first one's output format.
        /// </summary>
        protected VideoSink(IVideoOutput[] inputs)
            : this(inputs[0].OutputFormat)
        {
            // Only the first input's output format sets the sink's format. The other inputs are
            // added without comparing their formats, and an empty array throws at inputs[0].
            AddInputs(inputs);
        }
    }

    /// <summary>
    /// A video sink that shows frames in a view of type T.
    /// </summary>
    public abstract class ViewSink<T> : VideoSink
    {
        /// <summary>
        /// Creates a sink taking frames in the given format.
        /// </summary>
        protected ViewSink(VideoFormat inputFormat)
            : base(inputFormat)
        {
        }

        /// <summary>
        /// Creates a sink taking the frames of the input.
        /// </summary>
        protected ViewSink(IVideoOutput input)
            : base(input)
        {
        }

        /// <summary>
        /// Creates a sink taking the frames of the inputs.
        /// </summary>
        protected ViewSink(IVideoOutput[] inputs)
            : base(inputs)
        {
        }

        /// <summary>
        /// Gets the view.
        /// </summary>
        public abstract T View { get; }

        /// <summary>
        /// Gets or sets how frames are scaled into the view.
        /// </summary>
        public abstract LayoutScale ViewScale { get; set; }

        /// <summary>
        /// Gets or sets whether frames are mirrored.
        /// </summary>
        public abstract bool ViewMirror { get; set; }

        /// <summary>
        /// Renders the frame's buffer in the input format, its planes apart.
        /// </summary>
        protected override void DoProcessFrame(VideoFrame frame, VideoBuffer inputBuffer)
        {
            // A frame may hold no buffer in the input format, and then nothing is rendered.
            if (inputBuffer != null)
            {
                // ToPlanar returns the same buffer when it is packed or already split, so
                // RenderBuffer gets one data buffer per plane for a single-buffer I420 or NV21
                // image.
                RenderBuffer(inputBuffer.ToPlanar());
            }
        }

        /// <summary>
        /// Shows a buffer in the view.
        /// </summary>
        protected abstract void RenderBuffer(VideoBuffer buffer);
    }
}
