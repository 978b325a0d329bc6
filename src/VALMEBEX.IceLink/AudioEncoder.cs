namespace VALMEBEX.IceLink
{
    /// <summary>
    /// An audio encoder.
    /// </summary>
    public abstract class AudioEncoder : AudioPipe
    {
        /// <summary>
        /// Starts at -1, so a new encoder has no bitrate limit until one is set.
        /// </summary>
        private int _MaxOutputBitrate = -1;

        /// <summary>
        /// Creates an encoder.
        /// </summary>
        protected AudioEncoder(AudioFormat inputFormat, AudioFormat outputFormat)
            : base(inputFormat, outputFormat)
        {
        }

        /// <summary>
        /// Gets or sets the highest bitrate in kbps the output may have; negative for no limit.
        /// </summary>
        public virtual int MaxOutputBitrate
        {
            get { return _MaxOutputBitrate; }
            set { _MaxOutputBitrate = value; }
        }

        /// <summary>
        /// Applies an SDP media description (local or remote, offer or answer) to the encoder.
        /// </summary>
        public Error ProcessSdpMediaDescription(Sdp.MediaDescription mediaDescription, bool isOffer, bool isLocalDescription)
        {
            return DoProcessSdpMediaDescription(mediaDescription, isOffer, isLocalDescription);
        }

        /// <summary>
        /// Checks that the media description has an rtpmap for the output format; an error if it has none.
        /// </summary>
        protected virtual Error DoProcessSdpMediaDescription(Sdp.MediaDescription mediaDescription, bool isOffer, bool isLocalDescription)
        {
            // The flags for offer and local description are not used here. Only the output
            // format's rtpmap is checked.
            return CheckFormat(mediaDescription, OutputFormat);
        }

        internal static Error CheckFormat(Sdp.MediaDescription mediaDescription, AudioFormat format)
        {
            // A null media description gets the same Error as one with no matching rtpmap, so
            // callers never get an exception. The match needs name, clock rate and parameters
            // together.
            if (mediaDescription == null || mediaDescription.GetRtpMapAttribute(format.Name, format.ClockRate, format.Parameters) == null)
            {
                // Parameters are added after a second slash only when set.
                return new Error(string.Format("The media description has no rtpmap for {0}/{1}{2}.", format.Name, format.ClockRate, format.Parameters == null ? "" : "/" + format.Parameters));
            }
            // Null means success; callers test the result against null.
            return null;
        }
    }
}
