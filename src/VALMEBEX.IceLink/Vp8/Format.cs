namespace VALMEBEX.IceLink.Vp8
{
    /// <summary>
    /// The VP8 video format.
    /// </summary>
    public class Format : VideoFormat
    {
        /// <summary>
        /// Creates the VP8 format.
        /// </summary>
        public Format()
            : base(VideoFormat.Vp8Name)
        {
        }
    }

    /// <summary>
    /// VP8 bitstream helpers.
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// Gets whether the encoded frame is a key frame: bit 0 of the frame tag is 0 and the start code follows.
        /// </summary>
        public static bool IsKeyFrame(DataBuffer buffer)
        {
            // The frame tag takes three bytes and the start code takes the next three, so six
            // bytes are needed.
            if (buffer == null || buffer.Length < 6)
            {
                return false;
            }
            var data = buffer.Data;
            var i = buffer.Index;
            // Bytes are read from buffer.Index, not from 0. A tag bit 0 of 1 marks an inter frame.
            return (data[i] & 0x01) == 0 && data[i + 3] == 0x9d && data[i + 4] == 0x01 && data[i + 5] == 0x2a;
        }
    }
}
