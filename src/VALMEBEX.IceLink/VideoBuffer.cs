using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A video image: its size, planes, strides and orientation.
    /// </summary>
    public class VideoBuffer : MediaBuffer<VideoFormat>
    {
        /// <summary>
        /// Gets the width.
        /// </summary>
        public int Width { get; private set; }

        /// <summary>
        /// Gets the height.
        /// </summary>
        public int Height { get; private set; }

        /// <summary>
        /// Gets or sets the stride of each plane.
        /// </summary>
        public int[] Strides { get; set; }

        /// <summary>
        /// Gets the stride of the first plane.
        /// </summary>
        public int Stride
        {
            // Throws if Strides is null or empty, which its public setter allows.
            get { return Strides[0]; }
        }

        /// <summary>
        /// Gets or sets the clockwise rotation, in degrees, that shows the image upright.
        /// </summary>
        public int Orientation { get; set; }

        /// <summary>
        /// Gets whether the image is I420.
        /// </summary>
        public bool IsI420
        {
            // Format must be set before this is read, as the constructor does ahead of its stride
            // choice. A null Name throws.
            get { return Format.Name.Equals(VideoFormat.I420Name, StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Creates a video buffer held in one data buffer.
        /// </summary>
        public VideoBuffer(int width, int height, DataBuffer dataBuffer, VideoFormat format)
            : this(width, height, new DataBuffer[] { dataBuffer }, format)
        {
        }

        /// <summary>
        /// Creates a video buffer held in planes, with tightly packed strides.
        /// </summary>
        public VideoBuffer(int width, int height, DataBuffer[] planes, VideoFormat format)
        {
            Width = width;
            Height = height;
            DataBuffers = planes;
            Format = format;
            // Chroma is half width, rounded up: width 5 gives 3.
            var chromaWidth = (width + 1) / 2;
            if (IsI420)
            {
                Strides = new int[] { width, chromaWidth, chromaWidth };
            }
            else if (format.Name.Equals(VideoFormat.Nv21Name, StringComparison.OrdinalIgnoreCase))
            {
                // NV21 interleaves its two chroma planes, so each row holds two bytes per chroma
                // sample: width 5 gives stride 6.
                Strides = new int[] { width, chromaWidth * 2 };
            }
            else
            {
                // Any other format is taken as packed. An encoded or unknown format has
                // BytesPerPixel 0, so its stride is 0.
                Strides = new int[] { width * format.BytesPerPixel };
            }
        }

        /// <summary>
        /// Gets this image with one data buffer per plane, sharing the data; an I420 or NV21 image held in one buffer is split.
        /// </summary>
        public VideoBuffer ToPlanar()
        {
            // Only a multi-plane format held in one data buffer is split. Packed or already split
            // images are returned as they are, not copied.
            if (DataBuffers.Length != 1 || Strides.Length == 1)
            {
                return this;
            }
            // Chroma is half height, rounded up: height 5 gives 3 rows.
            var chromaHeight = (Height + 1) / 2;
            var planes = new DataBuffer[Strides.Length];
            var offset = 0;
            for (var i = 0; i < planes.Length; i++)
            {
                // The planes must lie back to back from the start of the buffer. A 4x4 I420 image
                // gives Y at 0 (16 bytes), U at 16 (4 bytes) and V at 20 (4 bytes).
                planes[i] = DataBuffer.Subset(offset, Strides[i] * (i == 0 ? Height : chromaHeight));
                offset += planes[i].Length;
            }
            // Strides is set after the constructor has recomputed packed ones, so the strides used
            // for splitting carry over. The array is shared with this buffer.
            return new VideoBuffer(Width, Height, planes, Format) { Strides = Strides, Orientation = Orientation };
        }

        /// <summary>
        /// Creates a black image in the named format.
        /// </summary>
        public static VideoBuffer CreateBlack(int width, int height, string formatName)
        {
            // The null data buffer only lets the constructor work out the strides, and it is
            // replaced below.
            var buffer = new VideoBuffer(width, height, (DataBuffer)null, new VideoFormat(formatName));
            var lumaLength = buffer.Strides[0] * height;
            var length = lumaLength;
            for (var i = 1; i < buffer.Strides.Length; i++)
            {
                length += buffer.Strides[i] * ((height + 1) / 2);
            }
            var data = new byte[length];
            // Packed formats keep all-zero bytes.
            if (buffer.Strides.Length > 1)
            {
                // Y at video black, chroma at neutral.
                Array.Fill(data, (byte)16, 0, lumaLength);
                Array.Fill(data, (byte)128, lumaLength, length - lumaLength);
            }
            // The result is held in one data buffer, and ToPlanar splits it for I420 or NV21.
            buffer.DataBuffers = new DataBuffer[] { DataBuffer.Wrap(data) };
            return buffer;
        }
    }

    /// <summary>
    /// A video frame.
    /// </summary>
    public class VideoFrame : MediaFrame<VideoBuffer, VideoFormat>
    {
        /// <summary>
        /// Creates a frame holding one buffer.
        /// </summary>
        public VideoFrame(VideoBuffer buffer)
        {
            AddBuffer(buffer);
        }
    }

    /// <summary>
    /// Something that raises video frames.
    /// </summary>
    public interface IVideoOutput : IMediaOutput<VideoFrame>
    {
        /// <summary>
        /// Gets the format of the frames raised.
        /// </summary>
        VideoFormat OutputFormat { get; }
    }
}
