/*
 * Round-trips audio through the Opus encoder and decoder: a two-tone PCM signal is encoded frame
 * by frame, the decoder's raised frames are collected, and the result is compared with the input
 * by correlation. Other tests pass SDP media descriptions to the codecs, checking that the decoder
 * offers in-band FEC and that the encoder turns FEC on only when the answer allows it and smoothed
 * loss reports reach PercentLossToTriggerFEC. The last test drops one encoded packet between
 * encoder and decoder and checks that exactly one substitute frame, from FEC or from concealment,
 * fills the gap.
 */
using System;
using System.Collections.Generic;
using VALMEBEX.IceLink;
using VALMEBEX.IceLink.Opus;
using Xunit;

namespace IceLink.Tests
{
    /// <summary>
    /// Opus coding (VALMEBEX.IceLink.Opus) over Debian's libopus.
    /// </summary>
    public class OpusTests
    {
        /// <summary>
        /// Opus is payload type 111 and PCMU is 0; the tests add fmtp lines by replacing the
        /// "a=rtpmap:0" text, so that prefix must stay in the offer.
        /// </summary>
        private const string Offer = "m=audio 9 UDP/TLS/RTP/SAVPF 111 0\r\na=rtpmap:111 opus/48000/2\r\na=rtpmap:0 PCMU/8000\r\na=ptime:20\r\n";

        // 20 ms of 16-bit little-endian PCM, continuing from the frame index: 440 Hz + 660 Hz, the 440 Hz quieter on the right.
        private static byte[] Tone(AudioConfig config, int frameIndex)
        {
            // One frame is clock rate / 50 samples per channel: 960 at 48000 Hz, which gives 960 ×
            // 2 channels × 2 bytes = 3840 bytes.
            var samples = config.ClockRate / 50;
            var data = new byte[samples * config.ChannelCount * 2];
            for (var i = 0; i < samples; i++)
            {
                for (var c = 0; c < config.ChannelCount; c++)
                {
                    // Time counts from the stream start, not the frame start, so the sine phase
                    // carries over between frames and frames join without clicks.
                    var t = (double)(frameIndex * samples + i) / config.ClockRate;
                    // The peak is at most 8000 + 3000 = 11000, which stays inside the short range.
                    // Channel 1 gets 6000 for the 440 Hz tone, so the channels differ.
                    var value = (short)((8000 - 2000 * c) * Math.Sin(2 * Math.PI * 440 * t) + 3000 * Math.Sin(2 * Math.PI * 660 * t));
                    // Samples are interleaved by channel, with the low byte first.
                    data[(i * config.ChannelCount + c) * 2] = (byte)value;
                    data[(i * config.ChannelCount + c) * 2 + 1] = (byte)(value >> 8);
                }
            }
            return data;
        }

        private static AudioFrame Frame(Encoder encoder, int frameIndex)
        {
            // The buffer uses the encoder's own Config and InputFormat, so the PCM always matches
            // what the encoder was built for.
            var frame = new AudioFrame(20, new AudioBuffer(DataBuffer.Wrap(Tone(encoder.Config, frameIndex), true), encoder.InputFormat));
            // For example, frame 12 is stamped 12 × 20 ms = 240 ms, or 2,400,000 ticks.
            frame.SystemTimestamp = frameIndex * 20 * TimeSpan.TicksPerMillisecond; // as an AudioSource stamps them
            return frame;
        }

        private static void Report(IAudioOutput target, double fractionLost)
        {
            // Each call sends one ReportBlock, so every call is one loss sample for the encoder's
            // smoothing.
            target.ProcessControlFrames(new MediaControlFrame[] { new ReportControlFrame(new[] { new ReportBlock(fractionLost) }) });
        }

        [Theory]
        [InlineData(48000, 2)]
        [InlineData(16000, 1)]
        public void ToneSurvivesEncoderIntoDecoder(int clockRate, int channelCount)
        {
            var config = new AudioConfig(clockRate, channelCount);
            var encoder = new Encoder(config);
            // The decoder is built from the encoder, so it takes the encoder's output format and
            // config.
            var decoder = new Decoder(encoder);
            var output = new List<byte>();
            decoder.OnRaiseFrame += (frame) =>
            {
                var buffer = frame.Buffers[frame.Buffers.Length - 1];
                // Every decoded frame has to be exactly one 20 ms frame; for example 16000 Hz mono
                // gives 320 × 1 × 2 = 640 bytes.
                Assert.Equal(clockRate / 50 * channelCount * 2, buffer.DataBuffer.Length);
                output.AddRange(buffer.DataBuffer.ToArray());
            };
            var input = new List<byte>();
            for (var i = 0; i < 50; i++)
            {
                input.AddRange(Tone(config, i));
                encoder.ProcessFrame(Frame(encoder, i));
            }
            // All 50 frames come out again, so the output is as long as the input.
            Assert.Equal(input.Count, output.Count);

            // Per channel, the best normalised correlation over the codec delay (up to 20 ms), past the first 100 ms.
            var inSamples = ToShorts(input.ToArray());
            var outSamples = ToShorts(output.ToArray());
            for (var c = 0; c < channelCount; c++)
            {
                var best = 0.0;
                // The lags run from 0 to one frame of samples (960 at 48000 Hz), so the codec
                // delay is found without aligning the streams by hand.
                for (var lag = 0; lag <= clockRate / 50; lag++)
                {
                    double xy = 0, xx = 0, yy = 0;
                    // Counting starts at clockRate / 10 samples, which is 100 ms, so the encoder's
                    // start-up is left out of the comparison.
                    for (var n = clockRate / 10; n + lag < inSamples.Length / channelCount; n++)
                    {
                        double x = inSamples[n * channelCount + c], y = outSamples[(n + lag) * channelCount + c];
                        xy += x * y;
                        xx += x * x;
                        yy += y * y;
                    }
                    // Adding 1 under the root keeps the division finite when a channel comes out
                    // silent.
                    best = Math.Max(best, xy / Math.Sqrt(xx * yy + 1));
                }
                Assert.True(best > 0.95, "channel " + c + " correlation " + best);
            }
            decoder.Destroy();
            encoder.Destroy();
        }

        private static short[] ToShorts(byte[] data)
        {
            var samples = new short[data.Length / 2];
            // The bytes are copied straight into shorts, which reads them as little-endian samples
            // when the host is little-endian.
            Buffer.BlockCopy(data, 0, samples, 0, data.Length);
            return samples;
        }

        [Fact]
        public void DecoderOffersInbandFecInItsLocalDescription()
        {
            var decoder = new Decoder();
            var local = VALMEBEX.IceLink.Sdp.MediaDescription.Parse(Offer);
            // A null result means the description was taken. The decoder then writes
            // useinbandfec=1 for payload 111 only, placing it directly after the Opus rtpmap line.
            Assert.Null(decoder.ProcessSdpMediaDescription(local, true, true));
            Assert.Equal("1", local.GetFormatParameterValue(111, "useinbandfec"));
            Assert.Contains("a=rtpmap:111 opus/48000/2\r\na=fmtp:111 useinbandfec=1\r\n", local.ToString());
            Assert.Null(local.GetFormatParameterValue(0, "useinbandfec"));

            var noOpus = VALMEBEX.IceLink.Sdp.MediaDescription.Parse("m=audio 9 RTP/AVP 0\r\na=rtpmap:0 PCMU/8000\r\n");
            // Without an Opus format, processing returns a non-null result and adds no fmtp line.
            Assert.NotNull(decoder.ProcessSdpMediaDescription(noOpus, true, true));
            Assert.DoesNotContain("fmtp", noOpus.ToString());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void RisingLossTurnsFecOnOnlyWhenTheAnswerAllowsIt(bool answerHasFec)
        {
            var encoder = new Encoder();
            var decoder = new Decoder(encoder);
            // With a threshold of 10 percent, FEC switches on once the smoothed loss reaches 0.10.
            encoder.PercentLossToTriggerFEC = 10;
            encoder.ProcessFrame(Frame(encoder, 0)); // the native encoder starts before the answer, FEC off
            var answer = VALMEBEX.IceLink.Sdp.MediaDescription.Parse(Offer.Replace("a=rtpmap:0", answerHasFec ? "a=fmtp:111 minptime=10;useinbandfec=1\r\na=rtpmap:0" : "a=fmtp:111 minptime=10\r\na=rtpmap:0"));
            // Even an answer that allows FEC leaves it off here, because no loss has been reported
            // yet.
            Assert.Null(encoder.ProcessSdpMediaDescription(answer, false, false));
            Assert.False(encoder.CodecConfig.ForwardErrorCorrection);

            // Reports travel upstream through the decoder; the encoder smooths them (alpha 0.75).
            var smoothed = 0.0;
            var reached = false;
            // Trace of the smoothed loss over the reports: 0, 0.005, 0.01625, 0.0372, 0.0779,
            // 0.1334 and then 0.2001. The threshold is first reached at the 0.3 report.
            foreach (var loss in new[] { 0.0, 0.02, 0.05, 0.1, 0.2, 0.3, 0.4 })
            {
                Report(decoder, loss);
                smoothed = 0.75 * smoothed + 0.25 * loss;
                // The flag latches, so once the threshold is reached the test expects FEC to stay
                // on for every later report.
                reached |= smoothed * 100 >= 10;
                Assert.Equal(answerHasFec && reached, encoder.CodecConfig.ForwardErrorCorrection);
            }
            Assert.True(reached);
            // Encoding one more frame after the switch must succeed with the changed settings.
            encoder.ProcessFrame(Frame(encoder, 1));
            decoder.Destroy();
            encoder.Destroy();
        }

        // FEC codes what was lost only at the loss the latest reports give (threshold 0: FEC from the first report on),
        // and never with DisableFec.
        [Theory]
        [InlineData(true, false, 10)]
        [InlineData(false, false, 10)]
        [InlineData(true, false, 0)]
        [InlineData(true, true, 10)]
        public void MissingFrameIsRecoveredOrConcealedBeforeTheNext(bool answerHasFec, bool disableFec, int threshold)
        {
            // FEC is expected only when the answer allows it and the encoder has not been built
            // with DisableFec.
            var fec = answerHasFec && !disableFec;
            var encoder = new Encoder { DisableFec = disableFec };
            // This decoder is built from a config only, not from the encoder, so the reports below
            // go to the encoder directly.
            var decoder = new Decoder(encoder.OutputFormat.Config);
            var answer = VALMEBEX.IceLink.Sdp.MediaDescription.Parse(Offer.Replace("a=rtpmap:0", "a=fmtp:111 useinbandfec=" + (answerHasFec ? "1" : "0") + "\r\na=rtpmap:0"));
            Assert.Null(encoder.ProcessSdpMediaDescription(answer, false, false));
            const int lost = 12; // early: SILK's VAD stops taking a steady tone for speech (and sends no FEC) after about 0.6 s
            var sent = 0;
            encoder.OnRaiseFrame += (frame) =>
            {
                // The counter advances on every encoded frame, so exactly the frame with index 12
                // never reaches the decoder.
                if (sent++ != lost)
                {
                    decoder.ProcessFrame(frame); // the network, which loses one packet
                }
            };
            var raised = new List<Tuple<long, bool, bool, int>>();
            decoder.OnRaiseFrame += (frame) =>
            {
                var buffer = frame.Buffers[frame.Buffers.Length - 1];
                raised.Add(Tuple.Create(frame.SystemTimestamp, buffer.RecoveredByFec, buffer.GeneratedByPlc, buffer.DataBuffer.Length));
            };
            // The first frame is encoded before the threshold is set and before any report
            // arrives.
            encoder.ProcessFrame(Frame(encoder, 0));
            encoder.PercentLossToTriggerFEC = threshold;
            // Smoothed from a report of 0, four reports of 0.3 give 0.075, 0.131, 0.173 and 0.205.
            // With threshold 10 the second of them turns FEC on; with threshold 0 the first one
            // does.
            Report(encoder, 0);
            for (var i = 0; i < 4; i++)
            {
                Report(encoder, 0.3);
            }
            Assert.Equal(fec, encoder.CodecConfig.ForwardErrorCorrection);
            for (var i = 1; i < 40; i++)
            {
                encoder.ProcessFrame(Frame(encoder, i));
            }

            // 960 samples × 2 channels × 2 bytes per 20 ms stereo frame at 48000 Hz.
            var frameBytes = 960 * 2 * 2;
            Assert.Equal(40, raised.Count); // 39 frames arrived; the lost one is made up before the next
            // Frames 0 to 11 arrive in order, so index 12 is the substitute and index 13 is the
            // next real frame.
            var gap = raised[lost];
            var next = raised[lost + 1];
            // The substitute and the next frame both carry frame 13's stamp, (12 + 1) × 20 ms =
            // 260 ms, which is 2,600,000 ticks.
            Assert.Equal((lost + 1) * 20 * TimeSpan.TicksPerMillisecond, gap.Item1);
            Assert.Equal((lost + 1) * 20 * TimeSpan.TicksPerMillisecond, next.Item1);
            Assert.False(next.Item2 || next.Item3);
            // Exactly one of the two flags is set: RecoveredByFec when FEC was on, otherwise
            // GeneratedByPlc.
            Assert.True(fec ? gap.Item2 && !gap.Item3 : gap.Item3 && !gap.Item2, "FEC " + gap.Item2 + ", PLC " + gap.Item3);
            Assert.All(raised, (r) => Assert.Equal(frameBytes, r.Item4));
            // Only the one gap is filled; no other frame is marked recovered or generated.
            Assert.Single(raised.FindAll((r) => r.Item2 || r.Item3));
            decoder.Destroy();
            encoder.Destroy();
        }
    }
}
