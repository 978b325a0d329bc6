/*
 * Converts between Android ARGB_8888 bitmaps and ARGB video buffers by copying pixel bytes through
 * a Java ByteBuffer. BitmapToBuffer copies the bitmap's whole pixel store into a pooled data
 * buffer, and BufferToBitmap copies rows from a buffer, skipping stride padding, into a new
 * bitmap.
 */
using System;
using Android.Graphics;
using Java.Nio;

namespace VALMEBEX.IceLink.Android
{
    /// <summary>
    /// A utility class that converts between buffers and misc objects.
    /// </summary>
    public class ImageUtility
    {
        #region Methods

        /// <summary>
        /// Converts a bitmap to a video buffer.
        /// </summary>
        /// <param name="bitmap">The bitmap.</param>
        public static VideoBuffer BitmapToBuffer(Bitmap bitmap)
        {
            if (!bitmap.GetConfig().Equals(Bitmap.Config.Argb8888))
            {
                throw new Exception("Bitmap config must be ARGB_8888.");
            }

            int width = bitmap.Width;
            int height = bitmap.Height;
            // Sized from RowBytes so row padding is copied too, e.g. 100 x 50 with 400 row bytes
            // needs 20000 bytes; Rewind puts the position back at 0 so Remaining is the full
            // copied length.
            var rgbBitmapBuffer = ByteBuffer.Allocate(bitmap.RowBytes * height);
            bitmap.CopyPixelsToBuffer(rgbBitmapBuffer);
            rgbBitmapBuffer.Rewind();

            var buffer = DataBufferPool.Instance.Take(rgbBitmapBuffer.Remaining());
            rgbBitmapBuffer.Get(buffer.Data, buffer.Index, buffer.Length);
            return new VideoBuffer(width, height, buffer, VideoFormat.Argb);
        }

        /// <summary>
        /// Converts a video buffer to a bitmap.
        /// </summary>
        /// <param name="videoBuffer">The video buffer.</param>
        public static Bitmap BufferToBitmap(VideoBuffer videoBuffer)
        {
            var format = videoBuffer.Format;
            if (format.Name != VideoFormat.ArgbName)
            {
                throw new Exception("Video buffer format must be ARGB.");
            }

            var width = videoBuffer.Width;
            var height = videoBuffer.Height;
            var buffer = videoBuffer.DataBuffer;
            var stride = videoBuffer.Stride;
            var bytes = buffer.Data;
            int bytesOffset = buffer.Index;
            // A stride of 0 means rows are packed at 4 bytes per pixel.
            if (stride == 0)
            {
                stride = width * 4;
            }

            if (format.IsEquivalent(VideoFormat.Argb))
            {
                var argbByteBuffer = ByteBuffer.Allocate(4 * width * height);
                // Copies 4 x width bytes per row, starting at row x stride; with width 100 and
                // stride 416 each row's 16 padding bytes are skipped.
                for (int row = 0; row < height; row++)
                {
                    argbByteBuffer.Put(bytes, bytesOffset + row * stride, 4 * width);
                }
                argbByteBuffer.Rewind();

                var bitmap = Bitmap.CreateBitmap(width, height, Bitmap.Config.Argb8888);
                bitmap.CopyPixelsFromBuffer(argbByteBuffer);

                return bitmap;
            }
            // Reached when the format name is ARGB but IsEquivalent rejects it; callers get null
            // rather than an exception.
            return null;
        }

        #endregion
    }
}
