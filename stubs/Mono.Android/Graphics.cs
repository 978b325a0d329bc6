// Stand-in for Mono.Android (not Android itself): Android.Graphics.
using System;

namespace Android.Graphics
{
    /// <summary>Image formats (ImageFormat constants).</summary>
    public enum ImageFormatType
    {
        Unknown = 0,
        Nv21 = 17,
    }

    /// <summary>Pixel formats (PixelFormat constants).</summary>
    public enum Format
    {
        Unknown = 0,
        Rgba8888 = 1,
        Rgbx8888 = 2,
        Rgb888 = 3,
        Rgb565 = 4,
    }

    /// <summary>Image format helpers.</summary>
    public class ImageFormat : Java.Lang.Object
    {
        /// <summary>Bits per pixel of a YUV or RGB format, -1 for others.</summary>
        public static int GetBitsPerPixel(ImageFormatType format)
        {
            switch (format)
            {
                case ImageFormatType.Nv21:
                    return 12;
                default:
                    return -1;
            }
        }
    }

    /// <summary>A colour (only Transparent: views here are not drawn).</summary>
    public struct Color
    {
        public static Color Transparent => default(Color);
    }

    /// <summary>A point.</summary>
    public class Point : Java.Lang.Object
    {
        public int X;
        public int Y;
    }

    /// <summary>A texture a producer (a camera preview) draws into.</summary>
    public class SurfaceTexture : Java.Lang.Object
    {
        /// <summary>
        /// texName is ignored. On Android the texture streams its frames into that OpenGL texture.
        /// </summary>
        public SurfaceTexture(int texName)
        {
        }
    }

    /// <summary>
    /// A bitmap: ARGB_8888, or RGB_565 (2 bytes a pixel, no colour access). ARGB_8888 memory is as on Android: 4 bytes
    /// a pixel, R, G, B, A; colours given to SetPixels and read by GetPixel are 0xAARRGGBB ints (kept unpremultiplied).
    /// </summary>
    public sealed class Bitmap : Java.Lang.Object
    {
        private byte[] pixels;
        private readonly Config config;

        private Bitmap(int width, int height, Config config)
        {
            Width = width;
            Height = height;
            this.config = config;
            pixels = new byte[width * height * config.bytes];
        }

        /// <summary>Bitmap configurations.</summary>
        public sealed class Config : Java.Lang.Object
        {
            public static readonly Config Argb8888 = new Config(4);
            public static readonly Config Rgb565 = new Config(2);
            internal readonly int bytes;

            private Config(int bytes) => this.bytes = bytes;
        }

        public int Width { get; }
        public int Height { get; }
        public int RowBytes => Width * config.bytes;
        public Config GetConfig() => config;

        public static Bitmap CreateBitmap(int width, int height, Config config)
        {
            if (width <= 0 || height <= 0 || config == null)
            {
                throw new ArgumentException("A bitmap has a positive size and a config.");
            }
            return new Bitmap(width, height, config);
        }

        /// <summary>Copies the pixel memory into a ByteBuffer at its position.</summary>
        public void CopyPixelsToBuffer(Java.Nio.Buffer dst) => ((Java.Nio.ByteBuffer)dst).Put(pixels);

        /// <summary>Copies the pixel memory from a ByteBuffer at its position.</summary>
        public void CopyPixelsFromBuffer(Java.Nio.Buffer src) => ((Java.Nio.ByteBuffer)src).Get(pixels);

        /// <summary>Frees the pixel memory; the bitmap can't be used after.</summary>
        public void Recycle() => pixels = null;

        /// <summary>Writes colours (0xAARRGGBB) into a rectangle.</summary>
        public void SetPixels(int[] colors, int offset, int stride, int x, int y, int width, int height)
        {
            ArgbOnly();
            if (x < 0 || y < 0 || x + width > Width || y + height > Height)
            {
                throw new ArgumentException("The rectangle is outside the bitmap.");
            }
            for (int row = 0; row < height; row++)
            {
                for (int col = 0; col < width; col++)
                {
                    int c = colors[offset + row * stride + col];
                    int i = ((y + row) * Width + x + col) * 4;
                    (pixels[i], pixels[i + 1], pixels[i + 2], pixels[i + 3]) = ((byte)(c >> 16), (byte)(c >> 8), (byte)c, (byte)(c >> 24));
                }
            }
        }

        /// <summary>The colour (0xAARRGGBB) of a pixel.</summary>
        public int GetPixel(int x, int y)
        {
            ArgbOnly();
            // Unlike Android, nothing checks the bounds here, where Android throws
            // IllegalArgumentException. An x past the width reads the next row.
            int i = (y * Width + x) * 4;
            return pixels[i + 3] << 24 | pixels[i] << 16 | pixels[i + 1] << 8 | pixels[i + 2];
        }

        private void ArgbOnly()
        {
            // Android also reads and writes RGB_565 colours, and this stub throws for them.
            if (config != Config.Argb8888)
            {
                throw new NotSupportedException("The stand-in keeps colours of ARGB_8888 bitmaps only.");
            }
        }
    }
}
