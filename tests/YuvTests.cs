/*
 * Tests the Yuv image conversion on a 64×48 test image of four coloured quadrants. Convert chains
 * two ImageConverters, one from the input format to I420 (optionally scaled) and one from I420 to
 * the output format, and keeps the last buffer raised by the second. Results are compared byte by
 * byte within a tolerance. Other tests cover rotation through Orientation, scaling with its
 * limits, and the Initialize future resolving.
 */
using System;
using System.Linq;
using System.Threading;
using VALMEBEX.IceLink;
using VALMEBEX.IceLink.Yuv;
using Xunit;

namespace IceLink.Tests
{
    public class YuvTests
    {
        private const int Width = 64;
        private const int Height = 48;

        // Quadrant colours as R, G, B: red, green, blue, white.
        private static readonly byte[][] Colours = { new byte[] { 220, 30, 30 }, new byte[] { 30, 200, 40 }, new byte[] { 20, 40, 210 }, new byte[] { 235, 235, 235 } };

        private static int Quadrant(int x, int y, int width, int height)
        {
            // Left or right adds 0 or 1 and top or bottom adds 0 or 2; for example (40, 10) gives
            // 1 (green) and (10, 30) gives 2 (blue).
            return (x < width / 2 ? 0 : 1) + (y < height / 2 ? 0 : 2);
        }

        /// <summary>
        /// Packed pixels; order maps R, G, B (0, 1, 2) and 3 (alpha) to the byte positions of the format.
        /// </summary>
        private static VideoBuffer MakePacked(VideoFormat format, int[] order)
        {
            var data = new byte[Width * Height * order.Length];
            for (var y = 0; y < Height; y++)
            {
                for (var x = 0; x < Width; x++)
                {
                    var colour = Colours[Quadrant(x, y, Width, Height)];
                    for (var c = 0; c < order.Length; c++)
                    {
                        // For example, Bgr uses the order {2, 1, 0}, so each pixel starts with its
                        // blue byte. Position 3 always becomes 255.
                        data[(y * Width + x) * order.Length + c] = order[c] == 3 ? (byte)255 : colour[order[c]];
                    }
                }
            }
            return new VideoBuffer(Width, Height, DataBuffer.Wrap(data), format);
        }

        private static VideoBuffer Convert(VideoBuffer input, VideoFormat outputFormat, double scale = 1)
        {
            var toI420 = new ImageConverter(input.Format, VideoFormat.I420) { Scale = scale };
            // The second converter is built from the first, so a frame given to toI420 goes on to
            // back and raises the result.
            var back = new ImageConverter(toI420, outputFormat);
            VideoBuffer result = null;
            back.OnRaiseFrame += (frame) => result = frame.Buffers.Last();
            toI420.ProcessFrame(new VideoFrame(input));
            // Both converters are destroyed only after ProcessFrame has returned the frame.
            toI420.Destroy();
            back.Destroy();
            Assert.NotNull(result);
            return result;
        }

        private static void AssertClose(VideoBuffer expected, VideoBuffer actual, int tolerance)
        {
            var a = Helpers.Bytes(expected);
            var b = Helpers.Bytes(actual);
            Assert.Equal(a.Length, b.Length);
            for (var i = 0; i < a.Length; i++)
            {
                // Any single byte off by more than the tolerance fails the test and names the
                // byte; the tolerance is 12 for RGB round trips and 2 for NV21.
                Assert.True(Math.Abs(a[i] - b[i]) <= tolerance, "byte " + i + ": " + a[i] + " became " + b[i]);
            }
        }

        [Fact]
        public void ConversionThroughI420KeepsColours()
        {
            var argb = MakePacked(VideoFormat.Argb, new[] { 0, 1, 2, 3 });
            AssertClose(argb, Convert(argb, VideoFormat.Argb), 12);
            var bgr = MakePacked(VideoFormat.Bgr, new[] { 2, 1, 0 });
            AssertClose(bgr, Convert(bgr, VideoFormat.Bgr), 12);
            var rgb = MakePacked(VideoFormat.Rgb, new[] { 0, 1, 2 });
            AssertClose(rgb, Convert(rgb, VideoFormat.Rgb), 12);

            // NV21 made from the ARGB image's I420, then round-tripped.
            var nv21 = Convert(argb, VideoFormat.Nv21);
            // NV21 has a full-size luma plane plus half as many chroma bytes: 64 × 48 × 3 / 2 =
            // 4608.
            Assert.Equal(Width * Height * 3 / 2, nv21.DataBuffer.Length);
            AssertClose(nv21, Convert(nv21, VideoFormat.Nv21), 2);
            AssertClose(argb, Convert(nv21, VideoFormat.Argb), 12);
        }

        [Fact]
        public void OrientationRotatesClockwise()
        {
            // Red top-left quadrant moves to the top right after 90 degrees.
            var argb = MakePacked(VideoFormat.Argb, new[] { 0, 1, 2, 3 });
            // The orientation is set on the input buffer and applied during conversion, so the
            // 64×48 image comes out 48×64.
            argb.Orientation = 90;
            var rotated = Convert(argb, VideoFormat.Argb);
            Assert.Equal(Height, rotated.Width);
            Assert.Equal(Width, rotated.Height);
            var data = rotated.DataBuffer;
            // The top right sample is pixel 93 (row 1, column 45) and the top left sample is pixel
            // 98 (row 2, column 2), each 4 bytes wide; both sit away from the edges.
            var topRight = data.Index + (2 * rotated.Width - 3) * 4;
            var topLeft = data.Index + 2 * rotated.Width * 4 + 8;
            Assert.True(data.Data[topRight] > 180 && data.Data[topRight + 1] < 80, "top right is red");
            // Turned clockwise, the blue bottom-left quadrant moves to the top left. Byte 2 is
            // blue in this byte order.
            Assert.True(data.Data[topLeft + 2] > 180 && data.Data[topLeft] < 80, "top left is blue");
        }

        [Fact]
        public void ScaleResizesAndRefusesZero()
        {
            var argb = MakePacked(VideoFormat.Argb, new[] { 0, 1, 2, 3 });
            var half = Convert(argb, VideoFormat.Argb, 0.5);
            Assert.Equal(Width / 2, half.Width);
            Assert.Equal(Height / 2, half.Height);
            // A scale of 0 is refused as soon as it is set.
            Assert.Throws<Exception>(() => new ImageConverter(VideoFormat.I420) { Scale = 0 });

            // A scale that leaves no pixel drops the frame.
            var tiny = new ImageConverter(VideoFormat.Argb, VideoFormat.I420) { Scale = 0.01 };
            var raised = false;
            tiny.OnRaiseFrame += (frame) => raised = true;
            tiny.ProcessFrame(new VideoFrame(argb));
            Assert.False(raised);
            tiny.Destroy();

            var scaler = new ImageScaler(0.5);
            VideoBuffer scaled = null;
            scaler.OnRaiseFrame += (frame) => scaled = frame.Buffers.Last();
            var input = Helpers.MakeI420(Width, Height, 0);
            scaler.ProcessFrame(new VideoFrame(input));
            Assert.Equal(Width / 2, scaled.Width);
            Assert.Equal(Height / 2, scaled.Height);
            // Half of 64×48 is 32×24, which in I420 takes 32 × 24 × 3 / 2 = 1152 bytes.
            Assert.Equal(Width / 2 * Height / 2 * 3 / 2, Helpers.Bytes(scaled).Length);
            scaler.Destroy();
        }

        [Fact]
        public void InitializeResolves()
        {
            var done = new ManualResetEventSlim();
            VALMEBEX.IceLink.Yuv.Utility.Initialize().Then((o) => done.Set());
            // Initialize returns a future, and it must resolve within 5 seconds.
            Assert.True(done.Wait(5000));
        }
    }
}
