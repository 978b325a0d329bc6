namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A video size and frame rate.
    /// </summary>
    public class VideoConfig
    {
        /// <summary>
        /// Creates a video configuration.
        /// </summary>
        public VideoConfig(int width, int height, int frameRate)
        {
            // The values are stored as given, with no range check.
            Width = width;
            Height = height;
            FrameRate = frameRate;
        }

        /// <summary>
        /// Gets the width.
        /// </summary>
        public int Width { get; private set; }

        /// <summary>
        /// Gets the height.
        /// </summary>
        public int Height { get; private set; }

        /// <summary>
        /// Gets the frame rate in frames per second.
        /// </summary>
        public int FrameRate { get; private set; }
    }
}
