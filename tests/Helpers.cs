using System;
using VALMEBEX.IceLink;

namespace IceLink.Tests
{
    /// <summary>
    /// Test inputs made here and the measures the tests read results with.
    /// </summary>
    internal static class Helpers
    {
        /// <summary>
        /// A moving I420 pattern: diagonal luma ramp and chroma gradients shifted by the frame number.
        /// </summary>
        public static VideoBuffer MakeI420(int width, int height, int frameNumber)
        {
            // Chroma sizes round up for odd dimensions, so a width of 5 gives 3 chroma columns.
            var chromaWidth = (width + 1) / 2;
            var chromaHeight = (height + 1) / 2;
            // Layout is the Y plane, then U, then V. For 320×240 that is 76800 + 2 × 19200 =
            // 115200 bytes.
            var data = new byte[width * height + 2 * chromaWidth * chromaHeight];
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    // Luma stays within 40..199 and shifts two steps per frame, so every frame
                    // differs.
                    data[y * width + x] = (byte)(40 + ((x + y + frameNumber * 2) % 160));
                }
            }
            var u = width * height;
            var v = u + chromaWidth * chromaHeight;
            for (var y = 0; y < chromaHeight; y++)
            {
                for (var x = 0; x < chromaWidth; x++)
                {
                    data[u + y * chromaWidth + x] = (byte)(90 + (x + frameNumber) % 80);
                    data[v + y * chromaWidth + x] = (byte)(170 - (y % 80));
                }
            }
            return new VideoBuffer(width, height, DataBuffer.Wrap(data), VideoFormat.I420);
        }

        /// <summary>
        /// Peak signal-to-noise ratio, in dB, between two equally long byte ranges.
        /// </summary>
        public static double Psnr(byte[] a, int aIndex, byte[] b, int bIndex, int length)
        {
            double sum = 0;
            for (var i = 0; i < length; i++)
            {
                double d = a[aIndex + i] - b[bIndex + i];
                sum += d * d;
            }
            // Identical ranges return 100 instead of an infinite ratio. An empty range returns 100
            // too.
            return sum == 0 ? 100 : 10 * Math.Log10(255.0 * 255.0 * length / sum);
        }

        /// <summary>
        /// The bytes of all planes of a video buffer, packed.
        /// </summary>
        public static byte[] Bytes(VideoBuffer buffer)
        {
            // Plane lengths are summed first so the array is allocated once. Planes are packed in
            // DataBuffers order.
            var length = 0;
            foreach (var plane in buffer.DataBuffers)
            {
                length += plane.Length;
            }
            var bytes = new byte[length];
            var offset = 0;
            foreach (var plane in buffer.DataBuffers)
            {
                Buffer.BlockCopy(plane.Data, plane.Index, bytes, offset, plane.Length);
                offset += plane.Length;
            }
            return bytes;
        }
    }
}
