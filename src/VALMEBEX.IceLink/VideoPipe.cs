namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A video pipe.
    /// </summary>
    public abstract class VideoPipe : MediaPipe<IVideoOutput, VideoFrame, VideoBuffer, VideoFormat>, IVideoOutput
    {
        /// <summary>
        /// Creates a pipe whose input is in its output format.
        /// </summary>
        protected VideoPipe(VideoFormat outputFormat)
            : this(outputFormat, outputFormat)
        {
        }

        /// <summary>
        /// Creates a pipe.
        /// </summary>
        protected VideoPipe(VideoFormat inputFormat, VideoFormat outputFormat)
            : base(inputFormat, outputFormat)
        {
        }
    }

    /// <summary>
    /// A video encoder. A key frame request from downstream makes it force a key frame.
    /// </summary>
    public abstract class VideoEncoder : VideoPipe
    {
        /// <summary>
        /// Creates an encoder.
        /// </summary>
        protected VideoEncoder(VideoFormat inputFormat, VideoFormat outputFormat)
            : base(inputFormat, outputFormat)
        {
        }

        /// <summary>
        /// Gets or sets whether the next frame is encoded as a key frame.
        /// </summary>
        public abstract bool ForceKeyFrame { get; set; }

        /// <summary>
        /// Gets the highest output bitrate in kbps, or -1 for no limit.
        /// </summary>
        public virtual int MaxOutputBitrate
        {
            // The base has no limit. Subclasses override this to report one.
            get { return -1; }
        }

        /// <summary>
        /// Forces a key frame when asked for one.
        /// </summary>
        protected override void DoProcessControlFrames(MediaControlFrame[] controlFrames)
        {
            // Several requests in one batch set the flag just once. The control frames are not
            // passed on to the base here.
            foreach (var controlFrame in controlFrames)
            {
                if (controlFrame is KeyFrameRequestControlFrame)
                {
                    ForceKeyFrame = true;
                }
            }
        }
    }

    /// <summary>
    /// A video decoder.
    /// </summary>
    public abstract class VideoDecoder : VideoPipe
    {
        /// <summary>
        /// Creates a decoder.
        /// </summary>
        protected VideoDecoder(VideoFormat inputFormat, VideoFormat outputFormat)
            : base(inputFormat, outputFormat)
        {
        }

        /// <summary>
        /// Gets or sets whether decoding is held back; frames that arrive meanwhile are not decoded.
        /// </summary>
        public bool DelayDecode { get; set; }

        /// <summary>
        /// Processes an encoded frame before the decoder decodes it.
        /// </summary>
        protected override void DoProcessFrame(VideoFrame frame, VideoBuffer inputBuffer)
        {
        }

        /// <summary>
        /// Gets whether the encoded data is a key frame.
        /// </summary>
        protected virtual bool IsKeyFrame(DataBuffer dataBuffer)
        {
            // The base never reports a key frame. Subclasses override this to read the bitstream.
            return false;
        }

        /// <summary>
        /// Asks the inputs upstream for a key frame.
        /// </summary>
        protected void SendKeyFrameRequest(string reason)
        {
            // The reason only goes to the debug log and is not carried in the request.
            Log.Debug(reason);
            // This calls the base method directly, so an override of DoProcessControlFrames in a
            // subclass never sees this request.
            base.DoProcessControlFrames(new MediaControlFrame[] { new KeyFrameRequestControlFrame() });
        }
    }
}
