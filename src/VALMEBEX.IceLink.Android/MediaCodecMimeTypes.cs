namespace VALMEBEX.IceLink.Android
{
    /// <summary>
    /// A wrapper class encapsulating MediaCodec mime types.
    /// </summary>
    public class MediaCodecMimeTypes
    {
        /// <summary>
        /// The video base type.
        /// </summary>
        public const string BaseTypeVideo = "video";

        /// <summary>
        /// The audio base type.
        /// </summary>
        public const string BaseTypeAudio = "audio";
        
        /// <summary>
        /// H.264 Video (aka AVC). 
        /// </summary>
        public const string H264        = "video/avc";

        /// <summary>
        /// Vp8 Video.
        /// </summary>
        public const string Vp8         = "video/x-vnd.on2.vp8";

        /// <summary>
        /// Vp9 Video.
        /// </summary>
        public const string Vp9         = "video/x-vnd.on2.vp9";

        /// <summary>
        /// Pcm Audio.
        /// </summary>
        public const string Pcm         = "audio/raw";

        /// <summary>
        /// Opus Audio.
        /// </summary>
        public const string Opus        = "audio/opus";

    }
}
