/*
 * Tests the echo canceller by sending each 20 ms slice of a speech-like signal to its speaker side
 * and a delayed, quieter copy of that slice as the microphone frame. It then compares microphone
 * and output energy over the frames that come after a settling period. A second test checks that
 * Initialize resolves and that TailLength is held within bounds.
 */
using System;
using System.Linq;
using System.Threading;
using VALMEBEX.IceLink;
using VALMEBEX.IceLink.AudioProcessing;
using Xunit;

namespace IceLink.Tests
{
    public class AudioProcessingTests
    {
        /// <summary>
        /// A speech-like signal: two tones whose pitch glides and whose level rises and falls in syllables.
        /// </summary>
        private static double Speech(int sample, int clockRate)
        {
            var t = (double)sample / clockRate;
            var pitch = 180 + 60 * Math.Sin(2 * Math.PI * 0.7 * t);
            var envelope = 0.25 + 0.75 * Math.Abs(Math.Sin(2 * Math.PI * 2.5 * t));
            // The phase is the integral of 2π·pitch: ∫(180 + 60·sin(2π·0.7t))dt = 180t −
            // 60/(2π·0.7)·cos(2π·0.7t), so the tone's instantaneous frequency is the gliding
            // pitch.
            var phase = 2 * Math.PI * (180 * t - 60 / (2 * Math.PI * 0.7) * Math.Cos(2 * Math.PI * 0.7 * t));
            // The peak is 8000 · 1 · 1.5 = 12000, so a gain of up to 1 fits in a 16-bit sample.
            return 8000 * envelope * (Math.Sin(phase) + 0.5 * Math.Sin(2.7 * phase + 0.3 * pitch / 180));
        }

        private static AudioFrame MakeFrame(AudioFormat format, int start, int delay, double gain)
        {
            // A 20 ms frame holds 960 samples at 48000 Hz, which in stereo 16-bit is 3840 bytes.
            var samples = format.ClockRate / 50;
            var data = new byte[samples * format.ChannelCount * 2];
            for (var i = 0; i < samples; i++)
            {
                // Samples before the delay are silence, so the echo starts late.
                var n = start + i - delay;
                var value = (short)(n < 0 ? 0 : gain * Speech(n, format.ClockRate));
                for (var c = 0; c < format.ChannelCount; c++)
                {
                    var offset = (i * format.ChannelCount + c) * 2;
                    data[offset] = (byte)value;
                    data[offset + 1] = (byte)(value >> 8);
                }
            }
            return new AudioFrame(20, new AudioBuffer(DataBuffer.Wrap(data, true), format));
        }

        private static double Energy(DataBuffer buffer)
        {
            double sum = 0;
            for (var i = 0; i + 1 < buffer.Length; i += 2)
            {
                // Reads little-endian 16-bit samples, summing the squares of all channels
                // together.
                double value = (short)(buffer.Data[buffer.Index + i] | (buffer.Data[buffer.Index + i + 1] << 8));
                sum += value * value;
            }
            return sum;
        }

        [Theory]
        [InlineData(48000, 2)]
        [InlineData(16000, 1)]
        public void EchoIsRemoved(int clockRate, int channelCount)
        {
            var aec = new AecProcessor(new AudioConfig(clockRate, channelCount));
            double micEnergy = 0, outEnergy = 0;
            var frames = 0;
            AudioFrame inFrame = null;
            aec.OnRaiseFrame += (frame) =>
            {
                frames++;
                // The first 100 frames (2 s) are skipped to let the canceller adapt. Each output
                // is paired with the microphone frame most recently passed to ProcessFrame.
                if (frames > 100)
                {
                    micEnergy += Energy(inFrame.Buffers[0].DataBuffer);
                    outEnergy += Energy(frame.Buffers.Last().DataBuffer);
                }
            };
            var samples = clockRate / 50;
            for (var i = 0; i < 150; i++)
            {
                aec.RenderSpeakerFrame(MakeFrame(aec.InputFormat, i * samples, 0, 1.0));
                // The echo is delayed 5 ms (240 samples at 48 kHz, 80 at 16 kHz) and scaled by
                // 0.5, which puts it 6 dB below the speaker signal.
                inFrame = MakeFrame(aec.InputFormat, i * samples, clockRate * 5 / 1000, 0.5);
                aec.ProcessFrame(inFrame);
            }
            aec.Destroy();
            Assert.Equal(150, frames);
            // The reduction is in dB; Max(…, 1) avoids dividing by zero on silent output. A result
            // of 10 dB or more means the output has at most a tenth of the microphone energy.
            var reduction = 10 * Math.Log10(micEnergy / Math.Max(outEnergy, 1));
            Assert.True(reduction >= 10, "echo reduced by " + reduction + " dB");
        }

        [Fact]
        public void InitializeResolvesAndTailLengthIsBounded()
        {
            var done = new ManualResetEventSlim();
            VALMEBEX.IceLink.AudioProcessing.Utility.Initialize().Then((o) => done.Set());
            Assert.True(done.Wait(5000));

            var aec = new AecProcessor(new AudioConfig(16000, 1), 1000);
            Assert.Equal(512, aec.TailLength);
            aec.TailLength = 5;
            // A requested 1000 reads back as 512 and 5 as 32.
            Assert.Equal(32, aec.TailLength);
            aec.Destroy();
        }
    }
}
