/*
 * Wraps one libopus encoder or decoder state through P/Invoke. The constructor creates the state
 * and throws if libopus reports an error. Bitrate and SetEncoderConfig tune an encoder through
 * opus_encoder_ctl, Encode and Decode move 16-bit PCM through pooled DataBuffers, and Destroy
 * releases the state. Encode reads the input bytes as shorts in the input format's byte order
 * before opus_encode, and Decode writes the decoded shorts in the output format's byte order. For
 * FEC, Decode first reads the packet's SILK header flags with a small range decoder (HasFec,
 * RangeDecoder), so opus_decode is asked for recovery data only when the packet holds some.
 */
using System;
using System.Runtime.InteropServices;

namespace VALMEBEX.IceLink.Opus
{
    /// <summary>
    /// One libopus encoder or decoder (Debian's libopus, called directly), for a clock rate, channel count and packet time.
    /// PCM is 16-bit; the buffers returned come from the shared pool and the caller frees them.
    /// </summary>
    internal unsafe class Native : VALMEBEX.IceLink.Native
    {
        /// <summary>OPUS_APPLICATION_VOIP.</summary>
        public const int OPUS_APPLICATION_VOIP = 2048;
        /// <summary>OPUS_APPLICATION_AUDIO.</summary>
        public const int OPUS_APPLICATION_AUDIO = 2049;
        /// <summary>OPUS_APPLICATION_RESTRICTED_LOWDELAY.</summary>
        public const int OPUS_APPLICATION_RESTRICTED_LOWDELAY = 2051;
        /// <summary>OPUS_SIGNAL_VOICE.</summary>
        public const int OPUS_SIGNAL_VOICE = 3001;
        /// <summary>OPUS_SIGNAL_MUSIC.</summary>
        public const int OPUS_SIGNAL_MUSIC = 3002;
        /// <summary>OPUS_BANDWIDTH_NARROWBAND (4 kHz).</summary>
        public const int OPUS_BANDWIDTH_NARROWBAND = 1101;
        /// <summary>OPUS_BANDWIDTH_MEDIUMBAND (6 kHz).</summary>
        public const int OPUS_BANDWIDTH_MEDIUMBAND = 1102;
        /// <summary>OPUS_BANDWIDTH_WIDEBAND (8 kHz).</summary>
        public const int OPUS_BANDWIDTH_WIDEBAND = 1103;
        /// <summary>OPUS_BANDWIDTH_SUPERWIDEBAND (12 kHz).</summary>
        public const int OPUS_BANDWIDTH_SUPERWIDEBAND = 1104;
        /// <summary>OPUS_BANDWIDTH_FULLBAND (20 kHz).</summary>
        public const int OPUS_BANDWIDTH_FULLBAND = 1105;
        /// <summary>OPUS_FRAMESIZE_ARG: the frame size passed to encode.</summary>
        public const int OPUS_FRAMESIZE_ARG = 5000;
        /// <summary>OPUS_FRAMESIZE_2_5_MS.</summary>
        public const int OPUS_FRAMESIZE_2_5_MS = 5001;
        /// <summary>OPUS_FRAMESIZE_5_MS.</summary>
        public const int OPUS_FRAMESIZE_5_MS = 5002;
        /// <summary>OPUS_FRAMESIZE_10_MS.</summary>
        public const int OPUS_FRAMESIZE_10_MS = 5003;
        /// <summary>OPUS_FRAMESIZE_20_MS.</summary>
        public const int OPUS_FRAMESIZE_20_MS = 5004;
        /// <summary>OPUS_FRAMESIZE_40_MS.</summary>
        public const int OPUS_FRAMESIZE_40_MS = 5005;
        /// <summary>OPUS_FRAMESIZE_60_MS.</summary>
        public const int OPUS_FRAMESIZE_60_MS = 5006;
        /// <summary>OPUS_FRAMESIZE_VARIABLE of libopus 1.1; libopus 1.2 and later (Debian has 1.3.1) reject it with OPUS_BAD_ARG.</summary>
        public const int OPUS_FRAMESIZE_VARIABLE = 5010;

        /// <summary>
        /// Request codes for opus_encoder_ctl; SetEncoderConfig pairs each one with one
        /// NativeEncoderConfig field.
        /// </summary>
        private const int OPUS_SET_APPLICATION_REQUEST = 4000;
        private const int OPUS_SET_BITRATE_REQUEST = 4002;
        private const int OPUS_SET_MAX_BANDWIDTH_REQUEST = 4004;
        private const int OPUS_SET_VBR_REQUEST = 4006;
        private const int OPUS_SET_BANDWIDTH_REQUEST = 4008;
        private const int OPUS_SET_COMPLEXITY_REQUEST = 4010;
        private const int OPUS_SET_INBAND_FEC_REQUEST = 4012;
        private const int OPUS_SET_PACKET_LOSS_PERC_REQUEST = 4014;
        private const int OPUS_SET_DTX_REQUEST = 4016;
        private const int OPUS_SET_VBR_CONSTRAINT_REQUEST = 4020;
        private const int OPUS_SET_FORCE_CHANNELS_REQUEST = 4022;
        private const int OPUS_SET_SIGNAL_REQUEST = 4024;
        private const int OPUS_SET_EXPERT_FRAME_DURATION_REQUEST = 4040;
        private const int OPUS_SET_PREDICTION_DISABLED_REQUEST = 4042;
        /// <summary>
        /// Size of the pooled buffer taken for one encoded packet and the limit handed to
        /// opus_encode, so a packet written there never exceeds it.
        /// </summary>
        private const int MaxPacketBytes = 4000;

        [DllImport("opus", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr opus_encoder_create(int fs, int channels, int application, out int error);

        [DllImport("opus", CallingConvention = CallingConvention.Cdecl)]
        private static extern void opus_encoder_destroy(IntPtr st);

        [DllImport("opus", CallingConvention = CallingConvention.Cdecl)]
        private static extern int opus_encode(IntPtr st, short* pcm, int frameSize, byte* data, int maxDataBytes);

        // opus_encoder_ctl is variadic; with one int after the request this fixed-arity form matches the platform's C calls (x86-64 SysV, Linux AArch64).
        [DllImport("opus", CallingConvention = CallingConvention.Cdecl)]
        private static extern int opus_encoder_ctl(IntPtr st, int request, int value);

        [DllImport("opus", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr opus_decoder_create(int fs, int channels, out int error);

        [DllImport("opus", CallingConvention = CallingConvention.Cdecl)]
        private static extern void opus_decoder_destroy(IntPtr st);

        [DllImport("opus", CallingConvention = CallingConvention.Cdecl)]
        private static extern int opus_decode(IntPtr st, byte* data, int len, short* pcm, int frameSize, int decodeFec);

        /// <summary>
        /// Splits a packet into frames; HasFec uses the TOC byte, the pointer to the first frame
        /// and that frame's size, and the return is the frame count or a negative error.
        /// </summary>
        [DllImport("opus", CallingConvention = CallingConvention.Cdecl)]
        private static extern int opus_packet_parse(byte* data, int len, out byte toc, IntPtr* frames, short* size, out int payloadOffset);

        private readonly bool _IsEncoder;
        private readonly int _ClockRate;
        private readonly int _ChannelCount;
        /// <summary>
        /// Samples per channel in one packet time; FEC and concealment decode exactly this many.
        /// </summary>
        private readonly int _PacketSamples;
        /// <summary>
        /// The libopus state; Destroy sets it back to IntPtr.Zero.
        /// </summary>
        private IntPtr _State;

        /// <summary>
        /// Creates an encoder or a decoder for the clock rate, channel count and packet time (ms, used for FEC and PLC).
        /// </summary>
        public Native(bool encoder, int clockRate, int channelCount, double packetTime)
        {
            _IsEncoder = encoder;
            _ClockRate = clockRate;
            _ChannelCount = channelCount;
            // Example: 48000 Hz and 20 ms give 960 samples per channel; the cast truncates, so
            // 8000 Hz and 2.5 ms give 20.
            _PacketSamples = (int)(clockRate * packetTime / 1000);
            int error;
            // Encoders start in VOIP mode; SetEncoderConfig can send another application later.
            _State = encoder ? opus_encoder_create(clockRate, channelCount, OPUS_APPLICATION_VOIP, out error) : opus_decoder_create(clockRate, channelCount, out error);
            // libopus reports success as 0; throwing here means no instance is handed out without
            // a state.
            if (_State == IntPtr.Zero || error != 0)
            {
                throw new Exception(string.Format("Could not create Opus {0} ({1} Hz, {2} channels): error {3}.", encoder ? "encoder" : "decoder", clockRate, channelCount, error));
            }
        }

        /// <summary>
        /// Sets the encoder's bitrate in kbps.
        /// </summary>
        public int Bitrate
        {
            set
            {
                // libopus takes bits per second, so 32 kbps is sent as 32000; a refusal is only
                // logged, not thrown.
                var result = opus_encoder_ctl(_State, OPUS_SET_BITRATE_REQUEST, value * 1000);
                if (result != 0)
                {
                    Log.Error(string.Format("Could not set Opus bitrate {0} kbps: error {1}.", value, result));
                }
            }
        }

        /// <summary>
        /// Applies every field of the configuration to the encoder; 0 when all were taken, else the first libopus error.
        /// </summary>
        public int SetEncoderConfig(NativeEncoderConfig config)
        {
            // Each row is a request code and its value, sent in row order, so the maximum
            // bandwidth is sent before the bandwidth.
            int[,] settings =
            {
                { OPUS_SET_APPLICATION_REQUEST, config.Application },
                { OPUS_SET_FORCE_CHANNELS_REQUEST, config.ForceChannels },
                { OPUS_SET_MAX_BANDWIDTH_REQUEST, config.MaxBandwidth },
                { OPUS_SET_BANDWIDTH_REQUEST, config.Bandwidth },
                { OPUS_SET_DTX_REQUEST, config.Dtx },
                { OPUS_SET_COMPLEXITY_REQUEST, config.Complexity },
                { OPUS_SET_INBAND_FEC_REQUEST, config.ForwardErrorCorrection },
                { OPUS_SET_PACKET_LOSS_PERC_REQUEST, config.PacketLossPercent },
                { OPUS_SET_VBR_REQUEST, config.IsVbr },
                { OPUS_SET_VBR_CONSTRAINT_REQUEST, config.UseConstrainedVBR },
                { OPUS_SET_SIGNAL_REQUEST, config.Signal },
                { OPUS_SET_EXPERT_FRAME_DURATION_REQUEST, config.ExpertFrameDuration },
                { OPUS_SET_PREDICTION_DISABLED_REQUEST, config.IsPredictionDisabled },
            };
            var firstError = 0;
            // Every row is sent even after a refusal, so one bad value does not keep the later
            // settings from being applied.
            for (var i = 0; i < settings.GetLength(0); i++)
            {
                var result = opus_encoder_ctl(_State, settings[i, 0], settings[i, 1]);
                if (result != 0)
                {
                    Log.Error(string.Format("Opus encoder refused request {0} with value {1}: error {2}.", settings[i, 0], settings[i, 1], result));
                    // Only the first error code is kept for the return; later refusals are only
                    // logged.
                    if (firstError == 0)
                    {
                        firstError = result;
                    }
                }
            }
            return firstError;
        }

        /// <summary>
        /// Encodes one frame of 16-bit PCM into one Opus packet, or null on failure.
        /// </summary>
        public AudioBuffer Encode(AudioBuffer input, AudioFormat outputFormat)
        {
            // A decoder or a destroyed state gives null instead of a call into libopus.
            if (_State == IntPtr.Zero || !_IsEncoder)
            {
                return null;
            }
            // Input with no format is read as little-endian, the same as AudioFormat's default.
            var pcm = ToSamples(input.DataBuffer, input.Format == null || input.Format.LittleEndian);
            // On failure this pooled buffer is freed here; on success it leaves inside the
            // returned AudioBuffer for the caller to free.
            var output = DataBufferPool.Instance.Take(MaxPacketBytes);
            int length;
            fixed (short* pcmPointer = pcm)
            fixed (byte* outputPointer = output.Data)
            {
                // The frame size is per channel: 20 ms of 48000 Hz stereo is 3840 bytes, 1920
                // shorts, 960 per channel; the result is the packet length in bytes or a negative
                // error.
                length = opus_encode(_State, pcmPointer, pcm.Length / _ChannelCount, outputPointer, MaxPacketBytes);
            }
            if (length < 0)
            {
                output.Free();
                Log.Error(string.Format("Opus could not encode {0} bytes: error {1}.", input.DataBuffer.Length, length));
                return null;
            }
            // The result covers only the length bytes that opus_encode wrote.
            return new AudioBuffer(output.Subset(0, length), outputFormat);
        }

        /// <summary>
        /// Decodes an Opus packet into 16-bit PCM. With fec, it decodes instead the copy of the previous (lost) packet
        /// that this one carries, or gives null when it carries none. With no packet, it conceals one packet time (PLC).
        /// </summary>
        public AudioBuffer Decode(AudioBuffer encoded, AudioFormat outputFormat, bool fec)
        {
            if (_State == IntPtr.Zero || _IsEncoder)
            {
                return null;
            }
            var input = encoded == null ? null : encoded.DataBuffer;
            // Normal decoding leaves room for the largest Opus packet, 120 ms (5760 samples per
            // channel at 48000 Hz); FEC and concealment produce as many samples as asked, so they
            // ask for one packet time, e.g. 960 at 20 ms.
            var frameSize = input == null || fec ? _PacketSamples : _ClockRate * 120 / 1000;
            var pcm = new short[frameSize * _ChannelCount];
            int samples;
            // fixed gives a null pointer for a null or empty array, so a missing packet reaches
            // opus_decode as null with length 0, which libopus conceals as a lost packet.
            fixed (byte* data = input == null ? null : input.Data)
            fixed (short* pcmPointer = pcm)
            {
                // The packet starts at the DataBuffer's Index within its backing array.
                var packet = data == null ? null : data + input.Index;
                // Returning before opus_decode leaves the decoder state untouched when there is
                // nothing to recover.
                if (fec && (packet == null || !HasFec(packet, input.Length)))
                {
                    return null;
                }
                // decodeFec 1 makes libopus decode the LBRR copy of the previous packet carried in
                // this one instead of this packet.
                samples = opus_decode(_State, packet, packet == null ? 0 : input.Length, pcmPointer, frameSize, fec ? 1 : 0);
            }
            if (samples < 0)
            {
                Log.Error(string.Format("Opus could not decode {0}: error {1}.", input == null ? "(concealment)" : input.Length + " bytes", samples));
                return null;
            }
            // Two bytes per sample: 960 stereo samples need 3840 bytes.
            var output = DataBufferPool.Instance.Take(samples * _ChannelCount * 2);
            // Write16 follows the buffer's byte order, so the PCM comes out in the output format's
            // order.
            output.LittleEndian = outputFormat.LittleEndian;
            for (var i = 0; i < samples * _ChannelCount; i++)
            {
                output.Write16(pcm[i], i * 2);
            }
            return new AudioBuffer(output, outputFormat);
        }

        /// <summary>
        /// Releases the libopus state.
        /// </summary>
        public void Destroy()
        {
            if (_State != IntPtr.Zero)
            {
                if (_IsEncoder)
                {
                    opus_encoder_destroy(_State);
                }
                else
                {
                    opus_decoder_destroy(_State);
                }
                // A second Destroy then does nothing, and later Encode and Decode calls return
                // null.
                _State = IntPtr.Zero;
            }
        }

        private static short[] ToSamples(DataBuffer buffer, bool littleEndian)
        {
            // Two bytes per sample; an odd trailing byte is ignored.
            var samples = new short[buffer.Length / 2];
            var data = buffer.Data;
            for (var i = 0; i < samples.Length; i++)
            {
                var a = data[buffer.Index + 2 * i];
                var b = data[buffer.Index + 2 * i + 1];
                // Example: bytes 0x34, 0x12 give 0x1234 little-endian and 0x3412 big-endian;
                // values above 0x7FFF wrap negative in the cast, so 0xFF, 0xFF gives -1.
                samples[i] = (short)(littleEndian ? (b << 8) | a : (a << 8) | b);
            }
            return samples;
        }

        // Whether the packet's first frame carries SILK LBRR (in-band FEC) data: TOC mode, then the first SILK header
        // flags (per channel: one VAD flag per SILK frame, then the LBRR flag), read with libopus's range decoder rules.
        private static bool HasFec(byte* packet, int length)
        {
            byte toc;
            int payloadOffset;
            // 48 is the most frames one Opus packet may hold (120 ms of 2.5 ms frames).
            var frames = stackalloc IntPtr[48];
            var sizes = stackalloc short[48];
            // A parse error or an empty first frame means there is nothing to read, so no FEC.
            if (opus_packet_parse(packet, length, out toc, frames, sizes, out payloadOffset) <= 0 || sizes[0] == 0)
            {
                return false;
            }
            // The top five TOC bits are the configuration: 0 to 11 SILK-only, 12 to 15 hybrid, 16
            // to 31 CELT-only.
            var config = toc >> 3;
            if (config >= 16)
            {
                return false; // CELT only: no FEC.
            }
            // SILK-only configurations cycle through 10, 20, 40 and 60 ms packets holding 1, 1, 2
            // and 3 SILK frames; hybrid packets hold one. Example: config 3 (60 ms) gives 3.
            var silkFrames = config < 12 ? new[] { 1, 1, 2, 3 }[config & 3] : 1;
            // TOC bit 2 marks stereo, where each channel carries its own VAD and LBRR flags.
            var channels = (toc & 0x4) != 0 ? 2 : 1;
            // libopus takes FEC data from the packet's first frame, so only that frame is read.
            var decoder = new RangeDecoder((byte*)frames[0], sizes[0]);
            for (var channel = 0; channel < channels; channel++)
            {
                for (var i = 0; i < silkFrames; i++)
                {
                    // The VAD flags are decoded only to move past them to the LBRR flag.
                    decoder.DecodeBit();
                }
                if (decoder.DecodeBit())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Follows libopus's range decoder setup and renormalization, enough to read equiprobable
        /// bits from the start of a SILK frame.
        /// </summary>
        private struct RangeDecoder
        {
            private readonly byte* _Buffer;
            private readonly int _Storage;
            private int _Position;
            private uint _Range;
            private uint _Value;
            private int _Rem;

            public RangeDecoder(byte* buffer, int storage)
            {
                _Buffer = buffer;
                _Storage = storage;
                _Position = 0;
                // As in libopus, the range starts at 128 and the value comes from the first byte's
                // top seven bits; Normalize then widens the range above 2^23.
                _Range = 128;
                _Rem = 0;
                _Value = 0;
                _Rem = ReadByte();
                _Value = (uint)(_Range - 1 - (_Rem >> 1));
                Normalize();
            }

            public bool DecodeBit()
            {
                // Splits the range into halves: a value below s decodes as true and keeps the
                // lower half, otherwise the value drops by s and the remaining part stays.
                // Example: range 2^31 gives s = 2^30.
                var s = _Range >> 1;
                var bit = _Value < s;
                if (!bit)
                {
                    _Value -= s;
                }
                _Range = bit ? s : _Range - s;
                Normalize();
                return bit;
            }

            private int ReadByte()
            {
                // Bytes past the end of the frame read as zero, so a short frame is never read
                // beyond its size.
                return _Position < _Storage ? _Buffer[_Position++] : 0;
            }

            private void Normalize()
            {
                // Shifts in one byte at a time until the range exceeds 2^23; each symbol straddles
                // two input bytes by one bit, hence the carried _Rem and the shift by one, and the
                // mask keeps the value within 31 bits.
                while (_Range <= (1u << 23))
                {
                    _Range <<= 8;
                    var symbol = _Rem;
                    _Rem = ReadByte();
                    symbol = ((symbol << 8) | _Rem) >> 1;
                    _Value = ((_Value << 8) + (uint)(255 & ~symbol)) & ((1u << 31) - 1);
                }
            }
        }
    }
}
