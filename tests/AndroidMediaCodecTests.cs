/*
 * Runs against the device's VP8 MediaCodecs, first checking how MediaCodecUtility filters codec
 * infos by mime type and color format and maps formats to mime types and color formats. It then
 * builds a MediaCodecEncoder and a MediaCodecDecoder from those infos. The round-trip test drives
 * the encoder and the decoder in lockstep: it feeds one generated I420 frame and waits for its
 * decoded frame before sending the next. Because of that, the encoded, decoded and input lists
 * line up by index, and the test can check key frames and image quality frame by frame.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.Media;
using VALMEBEX.IceLink;
using VALMEBEX.IceLink.Android;
using Xunit;

namespace IceLink.Tests
{
    /// <summary>The device's VP8 MediaCodecs found by MediaCodecUtility, encoding and decoding through MediaCodecEncoder and MediaCodecDecoder.</summary>
    public class AndroidMediaCodecTests
    {
        private const int Width = 320;
        private const int Height = 240;
        /// <summary>
        /// The planar YUV 4:2:0 MediaCodec color format as an int, the form the info lookups take
        /// as their color-format filter.
        /// </summary>
        private const int I420 = (int)MediaCodecCapabilities.Formatyuv420planar;

        [Fact]
        public void UtilityFindsTheDevicesVp8CodecsByTypeAndColorFormat()
        {
            var encoders = MediaCodecUtility.GetEncoderInfos(MediaCodecMimeTypes.Vp8, I420);
            // Select projects the names, so this demands exactly one matching encoder, not merely
            // that one exists.
            Assert.Equal(new[] { "OMX.google.vp8.encoder" }, encoders.Select((info) => info.Name));
            Assert.True(encoders[0].IsEncoder);
            Assert.Equal(new[] { "OMX.google.vp8.decoder" }, MediaCodecUtility.GetDecoderInfos(MediaCodecMimeTypes.Vp8, I420).Select((info) => info.Name));
            // Each of the three empty results shows one criterion excluding the single VP8 codec:
            // the boolean flag, a mime type the device has no encoder for, and a semiplanar color
            // format.
            Assert.Empty(MediaCodecUtility.GetEncoderInfos(MediaCodecMimeTypes.Vp8, I420, true));
            Assert.Empty(MediaCodecUtility.GetEncoderInfos(MediaCodecMimeTypes.H264));
            Assert.Empty(MediaCodecUtility.GetEncoderInfos(MediaCodecMimeTypes.Vp8, (int)MediaCodecCapabilities.Formatyuv420semiplanar));
        }

        [Fact]
        public void MimeTypesFormatNamesAndColorFormatsMapBothWays()
        {
            Assert.Equal(MediaCodecMimeTypes.Vp8, MediaCodecUtility.GetMimeType(new VALMEBEX.IceLink.Vp8.Format()));
            Assert.Equal(VideoFormat.Vp8Name, MediaCodecUtility.GetFormatName(MediaCodecMimeTypes.Vp8));
            Assert.Equal(VideoFormat.Vp9Name, MediaCodecUtility.GetFormatName(MediaCodecMimeTypes.Vp9));
            Assert.Equal(MediaCodecMimeTypes.H264, MediaCodecUtility.GetMimeType(new VideoFormat(VideoFormat.H264Name)));
            Assert.Equal(VideoFormat.H264Name, MediaCodecUtility.GetFormatName(MediaCodecMimeTypes.H264));
            // A raw format has no codec mime type, and the lookup yields null for it rather than
            // throwing.
            Assert.Null(MediaCodecUtility.GetMimeType(VideoFormat.I420));
            Assert.Equal(MediaCodecCapabilities.Formatyuv420planar, MediaCodecUtility.GetColorFormat(VideoFormat.I420));
            Assert.Equal(MediaCodecCapabilities.Formatyuv420semiplanar, MediaCodecUtility.GetColorFormat(VideoFormat.Nv21));
            Assert.Equal(MediaCodecCapabilities.Format24bitrgb888, MediaCodecUtility.GetColorFormat(VideoFormat.Rgb));
            Assert.Equal(MediaCodecCapabilities.Format24bitbgr888, MediaCodecUtility.GetColorFormat(VideoFormat.Bgr));
            // Together with the line above, this shows MediaCodecColorFormats.Bgr holds the same
            // value as the capability constant.
            Assert.Equal(MediaCodecColorFormats.Bgr, MediaCodecUtility.GetColorFormat(VideoFormat.Bgr));
            Assert.True(MediaCodecUtility.IsVideo(MediaCodecMimeTypes.Vp8));
            Assert.False(MediaCodecUtility.IsAudio(MediaCodecMimeTypes.Vp8));
        }

        [Fact]
        public void EncoderRefusesADecoderInfo()
        {
            var decoderInfo = MediaCodecUtility.GetDecoderInfos(MediaCodecMimeTypes.Vp8, I420)[0];
            // Each constructor must reject an info of the opposite kind; ThrowsAny accepts any
            // exception subtype.
            Assert.ThrowsAny<Exception>(() => new MediaCodecEncoder(decoderInfo, VideoFormat.I420, new VALMEBEX.IceLink.Vp8.Format()));
            var encoderInfo = MediaCodecUtility.GetEncoderInfos(MediaCodecMimeTypes.Vp8, I420)[0];
            Assert.ThrowsAny<Exception>(() => new MediaCodecDecoder(encoderInfo, new VALMEBEX.IceLink.Vp8.Format(), VideoFormat.I420));
        }

        [Fact]
        public void MediaCodecEncoderAndDecoderRoundTripI420ThroughVp8()
        {
            var encoderInfo = MediaCodecUtility.GetEncoderInfos(MediaCodecMimeTypes.Vp8, I420)[0];
            var decoderInfo = MediaCodecUtility.GetDecoderInfos(MediaCodecMimeTypes.Vp8, I420)[0];
            var encoder = new MediaCodecEncoder(encoderInfo, VideoFormat.I420, new VALMEBEX.IceLink.Vp8.Format());
            // The decoder is given the encoder where the other constructor takes an input format,
            // and AddInput then routes every frame the encoder raises into it.
            var decoder = new MediaCodecDecoder(decoderInfo, encoder, VideoFormat.I420);
            decoder.AddInput(encoder);

            var encoded = new List<byte[]>();
            var decoded = new List<VideoBuffer>();
            var decodedOne = new AutoResetEvent(false);
            // Handlers run on whichever thread raises the frame, so the lists are locked; the
            // bytes are kept as arrays so they can still be read after Destroy.
            encoder.OnRaiseFrame += (frame) => { lock (encoded) encoded.Add(frame.GetBuffer(encoder.OutputFormat).DataBuffer.ToArray()); };
            // The last buffer of a decoded frame is taken as the picture; setting decodedOne
            // releases the wait for the current input.
            decoder.OnRaiseFrame += (frame) => { lock (decoded) decoded.Add(frame.Buffers.Last()); decodedOne.Set(); };

            var inputs = new List<byte[]>();
            try
            {
                // The 18 frames exercise four cases: a forced key frame at 10, a bitrate change at
                // 12, and a drop from 320x240 to 160x120 from 15 on.
                for (var i = 0; i < 18; i++)
                {
                    if (i == 10)
                    {
                        encoder.ForceKeyFrame = true;
                    }
                    if (i == 12)
                    {
                        encoder.Bitrate = 640;
                    }
                    var buffer = i < 15 ? Helpers.MakeI420(Width, Height, i) : Helpers.MakeI420(Width / 2, Height / 2, i);
                    inputs.Add(Helpers.Bytes(buffer));
                    encoder.ProcessFrame(new VideoFrame(buffer));
                    // AutoResetEvent clears after each successful wait, so every single input must
                    // yield its own decoded frame within 5 s.
                    Assert.True(decodedOne.WaitOne(5000), "no decoded frame for input " + i);
                }
            }
            finally
            {
                // Destroy runs in finally so both codecs are released even when a wait or an
                // assertion fails.
                encoder.Destroy();
                decoder.Destroy();
            }

            Assert.Equal(18, encoded.Count);
            var keyFrames = encoded.Select((bytes) => VALMEBEX.IceLink.Vp8.Utility.IsKeyFrame(DataBuffer.Wrap(bytes))).ToArray();
            Assert.True(keyFrames[0], "the first frame is a key frame");
            Assert.False(keyFrames[5], "a later frame is a delta frame");
            Assert.True(keyFrames[10], "ForceKeyFrame gives a key frame");
            // Both a bitrate change (frame 12) and a resolution change (frame 15) must restart
            // with a key frame.
            Assert.True(keyFrames[12] && keyFrames[15], "a new bitrate or size starts with a key frame");
            Assert.Equal(18, decoded.Count);
            for (var i = 0; i < decoded.Count; i++)
            {
                Assert.Equal(i < 15 ? Width : Width / 2, decoded[i].Width);
                Assert.Equal(i < 15 ? Height : Height / 2, decoded[i].Height);
                var bytes = Helpers.Bytes(decoded[i]);
                // Bytes packs all planes, so 320x240 gives 76800 + 2·160·120 = 115200 bytes and
                // 160x120 gives 28800.
                Assert.Equal(inputs[i].Length, bytes.Length);
                // PSNR runs over luma and chroma together; identical data scores 100, and above 30
                // dB counts as a close lossy match.
                var psnr = Helpers.Psnr(inputs[i], 0, bytes, 0, bytes.Length);
                Assert.True(psnr > 30, "PSNR of frame " + i + ": " + psnr);
            }
        }

        // A frame larger than the codec's input buffers (padded rows) fails alone: the output loop of the dropped
        // codec ends before it is released, and the next frame starts a new codec.
        [Fact]
        public void MediaCodecEncoderGoesOnAfterAFrameItCannotQueue()
        {
            var encoderInfo = MediaCodecUtility.GetEncoderInfos(MediaCodecMimeTypes.Vp8, I420)[0];
            var encoder = new MediaCodecEncoder(encoderInfo, VideoFormat.I420, new VALMEBEX.IceLink.Vp8.Format());
            // BlockingCollection lets TryTake wait up to 5 s for output raised on the codec's
            // thread.
            var encoded = new BlockingCollection<bool>();
            encoder.OnRaiseFrame += (frame) => encoded.Add(VALMEBEX.IceLink.Vp8.Utility.IsKeyFrame(frame.GetBuffer(encoder.OutputFormat).DataBuffer));
            // Rows of 384 luma and 192 chroma bytes make 384·240·3/2 = 138240 zero bytes for a
            // 320x240 picture, against 115200 unpadded.
            var padded = new VideoBuffer(Width, Height, DataBuffer.Wrap(new byte[(Width + 64) * Height * 3 / 2]), VideoFormat.I420)
            {
                Strides = new[] { Width + 64, (Width + 64) / 2, (Width + 64) / 2 },
            };
            try
            {
                encoder.ProcessFrame(new VideoFrame(Helpers.MakeI420(Width, Height, 0)));
                // The first output of a fresh codec must be a key frame.
                Assert.True(encoded.TryTake(out var first, 5000) && first);
                encoder.ProcessFrame(new VideoFrame(padded));
                Thread.Sleep(50); // the dropped codec's loop would run on
                encoder.ProcessFrame(new VideoFrame(Helpers.MakeI420(Width, Height, 1)));
                Assert.True(encoded.TryTake(out var next, 5000) && next, "a new codec starts with a key frame");
            }
            finally
            {
                encoder.Destroy();
            }
        }
    }
}
