namespace VALMEBEX.IceLink.H264
{
    /// <summary>
    /// H.264 bitstream helpers for Annex B data (NAL units after 00 00 01 or 00 00 00 01 start codes).
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// H.264 nal_unit_type values: 5 is an IDR slice, 7 a sequence parameter set, 8 a picture
        /// parameter set.
        /// </summary>
        private const int Idr = 5;
        private const int Sps = 7;
        private const int Pps = 8;

        /// <summary>
        /// Gets whether the data starts a key frame: an IDR slice or the SPS/PPS that come before one.
        /// </summary>
        public static bool IsKeyFrame(DataBuffer buffer)
        {
            var type = GetNalType(buffer);
            return type == Idr || type == Sps || type == Pps;
        }

        /// <summary>
        /// Gets whether the first NAL unit is a sequence parameter set.
        /// </summary>
        public static bool IsSps(DataBuffer buffer)
        {
            return GetNalType(buffer) == Sps;
        }

        /// <summary>
        /// Gets whether the first NAL unit is a picture parameter set.
        /// </summary>
        public static bool IsPps(DataBuffer buffer)
        {
            return GetNalType(buffer) == Pps;
        }

        /// <summary>
        /// Gets whether the first NAL unit is an IDR slice.
        /// </summary>
        public static bool IsIdr(DataBuffer buffer)
        {
            return GetNalType(buffer) == Idr;
        }

        private static int GetNalType(DataBuffer buffer)
        {
            if (buffer == null)
            {
                return -1;
            }
            var data = buffer.Data;
            var i = buffer.Index;
            var end = buffer.Index + buffer.Length;
            // Data with no start code is read as a bare NAL unit from its first byte.
            if (end - i >= 4 && data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 0 && data[i + 3] == 1)
            {
                i += 4;
            }
            else if (end - i >= 3 && data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 1)
            {
                i += 3;
            }
            // The low five bits of the NAL header are the type: 0x65 gives 5, 0x67 gives 7. Null,
            // empty or start-code-only data gives -1, which matches no type.
            return i < end ? data[i] & 0x1F : -1;
        }
    }
}
