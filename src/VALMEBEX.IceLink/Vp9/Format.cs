namespace VALMEBEX.IceLink.Vp9
{
    /// <summary>
    /// The VP9 video format.
    /// </summary>
    public class Format : VideoFormat
    {
        /// <summary>
        /// Creates the VP9 format.
        /// </summary>
        public Format()
            : base(VideoFormat.Vp9Name)
        {
        }
    }

    /// <summary>
    /// VP9 bitstream helpers.
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// Gets whether the encoded frame is a key frame, read from its uncompressed header:
        /// frame marker, profile, show_existing_frame, then frame_type 0.
        /// </summary>
        public static bool IsKeyFrame(DataBuffer buffer)
        {
            if (buffer == null || buffer.Length < 1)
            {
                return false;
            }
            int header = buffer.Data[buffer.Index];
            // The top two bits are frame_marker, which must be binary 10.
            if ((header >> 6) != 2)
            {
                return false;
            }
            // profile_low_bit is bit 5 and profile_high_bit is bit 4: bits 1 and 0 give profile 1.
            var profile = ((header >> 5) & 1) | (((header >> 4) & 1) << 1);
            // Profile 3 has a reserved zero bit before show_existing_frame, which moves that flag
            // one bit lower.
            var bit = profile == 3 ? 2 : 3;
            if (((header >> bit) & 1) == 1)
            {
                // show_existing_frame
                return false;
            }
            // frame_type follows show_existing_frame, and 0 marks a key frame.
            return ((header >> (bit - 1)) & 1) == 0;
        }
    }
}
