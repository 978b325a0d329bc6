namespace VALMEBEX.IceLink
{
    /// <summary>
    /// An echo canceller: microphone frames come in through its input and leave with the echo of what the speaker
    /// played removed; the frames that the speaker plays are handed in through <see cref="RenderSpeakerFrame"/>.
    /// </summary>
    public abstract class AecPipe : AudioPipe
    {
        /// <summary>
        /// Creates an echo canceller for audio in the given format.
        /// </summary>
        protected AecPipe(AudioFormat format)
            : base(format, format)
        {
        }

        /// <summary>
        /// Hands in a frame that the speaker plays.
        /// </summary>
        public void RenderSpeakerFrame(AudioFrame frame)
        {
            // Speaker frames reach the canceller here, not through the pipe input, which carries
            // only microphone frames. Input and output share one format, so no conversion takes
            // place.
            ProcessSpeakerFrame(frame);
        }

        /// <summary>
        /// Processes a frame that the speaker plays.
        /// </summary>
        protected abstract void ProcessSpeakerFrame(AudioFrame frame);
    }
}
