namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A video format. <see cref="FourCC"/> is libyuv's code for the format's bytes in memory.
    /// </summary>
    public class VideoFormat : MediaFormatBase
    {
        /// <summary>I420 name.</summary>
        public const string I420Name = "I420";
        /// <summary>NV21 name.</summary>
        public const string Nv21Name = "NV21";
        /// <summary>ARGB name: the memory of an Android ARGB_8888 bitmap, bytes R, G, B, A.</summary>
        public const string ArgbName = "ARGB";
        /// <summary>BGRA name: bytes B, G, R, A.</summary>
        public const string BgraName = "BGRA";
        /// <summary>RGB name: bytes R, G, B.</summary>
        public const string RgbName = "RGB";
        /// <summary>BGR name: bytes B, G, R.</summary>
        public const string BgrName = "BGR";
        /// <summary>H.264 name.</summary>
        public const string H264Name = "H264";
        /// <summary>VP8 name.</summary>
        public const string Vp8Name = "VP8";
        /// <summary>VP9 name.</summary>
        public const string Vp9Name = "VP9";

        /// <summary>
        /// Creates a video format.
        /// </summary>
        public VideoFormat(string name)
        {
            Name = name;
        }

        /// <summary>Gets a new I420 format.</summary>
        public static VideoFormat I420 { get { return new VideoFormat(I420Name); } }
        /// <summary>Gets a new NV21 format.</summary>
        public static VideoFormat Nv21 { get { return new VideoFormat(Nv21Name); } }
        /// <summary>Gets a new ARGB format.</summary>
        public static VideoFormat Argb { get { return new VideoFormat(ArgbName); } }
        /// <summary>Gets a new BGRA format.</summary>
        public static VideoFormat Bgra { get { return new VideoFormat(BgraName); } }
        /// <summary>Gets a new RGB format.</summary>
        public static VideoFormat Rgb { get { return new VideoFormat(RgbName); } }
        /// <summary>Gets a new BGR format.</summary>
        public static VideoFormat Bgr { get { return new VideoFormat(BgrName); } }

        /// <summary>
        /// Packs the first four characters with the first in the lowest byte, so the code needs at
        /// least four characters.
        /// </summary>
        private static int MakeFourCC(string code)
        {
            // "I420" gives 0x30323449 from 'I' 0x49, '4' 0x34, '2' 0x32 and '0' 0x30.
            return code[0] | (code[1] << 8) | (code[2] << 16) | (code[3] << 24);
        }

        /// <summary>
        /// Gets libyuv's FOURCC code for the bytes of this format, or 0 for an encoded format.
        /// </summary>
        public int FourCC
        {
            get
            {
                // Upper-casing makes the match ignore case, since all the name constants are upper
                // case. A null name falls to the default.
                switch (Name == null ? null : Name.ToUpperInvariant())
                {
                    case I420Name: return MakeFourCC("I420");
                    case Nv21Name: return MakeFourCC("NV21");
                    // libyuv names packed formats by word order on a little-endian machine. So
                    // bytes R, G, B, A are its "ABGR", and bytes B, G, R, A below are its "ARGB".
                    case ArgbName: return MakeFourCC("ABGR");
                    case BgraName: return MakeFourCC("ARGB");
                    // libyuv's "raw " is bytes R, G, B and its "24BG" is bytes B, G, R.
                    case RgbName: return MakeFourCC("raw ");
                    case BgrName: return MakeFourCC("24BG");
                    // Encoded formats such as H264, VP8 and VP9, and unknown names, give 0.
                    default: return 0;
                }
            }
        }

        /// <summary>
        /// Gets the bytes per pixel of a packed format, or 0.
        /// </summary>
        public int BytesPerPixel
        {
            get
            {
                switch (Name == null ? null : Name.ToUpperInvariant())
                {
                    // I420 and NV21 have no single byte count per pixel and give 0. VideoBuffer
                    // works out their plane strides itself.
                    case ArgbName:
                    case BgraName: return 4;
                    case RgbName:
                    case BgrName: return 3;
                    default: return 0;
                }
            }
        }

        /// <summary>
        /// Gets a copy of this format.
        /// </summary>
        public VideoFormat Clone()
        {
            // Clone is not virtual, so a subclass such as Vp8.Format clones to a plain VideoFormat
            // with the same name.
            return new VideoFormat(Name);
        }
    }
}
