/*
 * Runs synthetic 320×240 I420 frames through the VP8 and VP9 encoders and their matching decoders.
 * Chain subscribes to an encoder's output, keeping each encoded frame in order. When a decoder is
 * given, it also scores each decoded image against the input that Send recorded just before
 * encoding, using PSNR. Because the tests check counts right after sending, the whole encode and
 * decode chain is expected to run within ProcessFrame.
 */
using System.Collections.Generic;
using System.Linq;
using VALMEBEX.IceLink;
using Xunit;

namespace IceLink.Tests
{
    public class VpxTests
    {
        private const int Width = 320;
        private const int Height = 240;

        private class Chain
        {
            public readonly List<DataBuffer> Encoded = new List<DataBuffer>();
            public readonly List<double> Psnrs = new List<double>();
            /// <summary>
            /// This is set before each ProcessFrame, so the decoder handler compares against the
            /// frame that was just sent.
            /// </summary>
            public byte[] LastInput;

            public Chain(VideoEncoder encoder, VideoDecoder decoder)
            {
                // Frames are stored in arrival order, so Encoded[i] is the encoding of frame i.
                encoder.OnRaiseFrame += (frame) => Encoded.Add(DataBuffer.Wrap(frame.GetBuffer(encoder.OutputFormat).DataBuffer.ToArray()));
                // Tests that only measure encoder output pass a null decoder, and then no PSNR is
                // scored.
                if (decoder != null)
                {
                    decoder.OnRaiseFrame += (frame) =>
                    {
                        var decoded = frame.Buffers.Last();
                        // The decoder has to restore the full size before the bytes can be
                        // compared.
                        Assert.Equal(Width, decoded.Width);
                        Assert.Equal(Height, decoded.Height);
                        var bytes = Helpers.Bytes(decoded);
                        Psnrs.Add(Helpers.Psnr(LastInput, 0, bytes, 0, bytes.Length));
                    };
                }
            }

            public void Send(VideoEncoder encoder, int frameNumber)
            {
                var buffer = Helpers.MakeI420(Width, Height, frameNumber);
                LastInput = Helpers.Bytes(buffer);
                encoder.ProcessFrame(new VideoFrame(buffer));
            }
        }

        /// <summary>
        /// Sends ten frames and expects the first to be a key frame and the sixth not. Every decode
        /// must score above 33 dB. ForceKeyFrame must then make the eleventh frame a key frame
        /// again.
        /// </summary>
        private static void RoundTrip(VideoEncoder encoder, VideoDecoder decoder, Function1<DataBuffer, bool> isKeyFrame)
        {
            var chain = new Chain(encoder, decoder);
            for (var i = 0; i < 10; i++)
            {
                chain.Send(encoder, i);
            }
            Assert.Equal(10, chain.Encoded.Count);
            Assert.True(isKeyFrame(chain.Encoded[0]));
            Assert.False(isKeyFrame(chain.Encoded[5]));
            Assert.Equal(10, chain.Psnrs.Count);
            Assert.All(chain.Psnrs, (psnr) => Assert.True(psnr > 33, "PSNR " + psnr));

            encoder.ForceKeyFrame = true;
            chain.Send(encoder, 10);
            Assert.True(isKeyFrame(chain.Encoded[10]));
            encoder.Destroy();
            decoder.Destroy();
        }

        [Fact]
        public void Vp8RoundTripKeepsTheImage()
        {
            var encoder = new VALMEBEX.IceLink.Vp8.Encoder();
            // The decoder is built from the encoder it decodes.
            RoundTrip(encoder, new VALMEBEX.IceLink.Vp8.Decoder(encoder), VALMEBEX.IceLink.Vp8.Utility.IsKeyFrame);
        }

        [Fact]
        public void Vp9RoundTripKeepsTheImage()
        {
            var encoder = new VALMEBEX.IceLink.Vp9.Encoder();
            RoundTrip(encoder, new VALMEBEX.IceLink.Vp9.Decoder(encoder), VALMEBEX.IceLink.Vp9.Utility.IsKeyFrame);
        }

        [Fact]
        public void LowerBitrateOrQualityGivesSmallerFrames()
        {
            var sizes = new List<double>();
            // Three runs: a bitrate of 2000 at quality 1, then 150 at quality 1, then 150 at
            // quality 0. Each pair of neighbouring runs changes only one setting.
            foreach (var quality in new[] { 1.0, 1.0, 0.0 })
            {
                var encoder = new VALMEBEX.IceLink.Vp8.Encoder();
                var bitrate = sizes.Count == 0 ? 2000 : 150;
                encoder.Bitrate = bitrate;
                encoder.Quality = quality;
                var chain = new Chain(encoder, null);
                for (var i = 0; i < 30; i++)
                {
                    chain.Send(encoder, i);
                }
                // The encoder must keep the bitrate it was given after encoding.
                Assert.Equal(bitrate, encoder.Bitrate);
                // The first frame is skipped because it is a key frame, and its size would swamp
                // the average.
                sizes.Add(chain.Encoded.Skip(1).Average((b) => b.Length));
                encoder.Destroy();
            }
            // Lowering the bitrate from 2000 to 150 must cut the average frame size by more than
            // 30 percent.
            Assert.True(sizes[1] < sizes[0] * 0.7, "sizes " + sizes[0] + " / " + sizes[1]);
            // At the same bitrate, quality 0 must give frames at least 20 percent smaller than
            // quality 1.
            Assert.True(sizes[2] < sizes[1] * 0.8, "sizes " + sizes[1] + " / " + sizes[2]);
        }

        [Fact]
        public void DecoderStartingOnDeltaFrameAsksForKeyFrame()
        {
            var encoder = new VALMEBEX.IceLink.Vp8.Encoder();
            var chain = new Chain(encoder, null);
            chain.Send(encoder, 0);

            // The decoder is attached only after the key frame 0 has gone out, so its first input
            // is a delta frame.
            var decoder = new VALMEBEX.IceLink.Vp8.Decoder(encoder);
            var decoded = 0;
            decoder.OnRaiseFrame += (frame) => decoded++;
            chain.Send(encoder, 1);
            Assert.False(VALMEBEX.IceLink.Vp8.Utility.IsKeyFrame(chain.Encoded[1]));
            Assert.Equal(0, decoded);
            // The delta frame cannot be decoded without a key frame, so nothing is raised and the
            // decoder flags that it needs one.
            Assert.True(decoder.NeedsKeyFrame);

            chain.Send(encoder, 2);
            // The test never sets ForceKeyFrame, so this key frame comes from the decoder's
            // request reaching the encoder.
            Assert.True(VALMEBEX.IceLink.Vp8.Utility.IsKeyFrame(chain.Encoded[2]));
            Assert.Equal(1, decoded);
            Assert.False(decoder.NeedsKeyFrame);
            decoder.Destroy();
            encoder.Destroy();
        }
    }
}
