/*
 * Turns Opus-encoded audio buffers into PCM through a native decoder that is created lazily on the
 * first real buffer. Its packet time comes from the remote SDP description, else from the frame's
 * duration, else 20 ms. DoProcessFrame calls Decode. When the base reports missing audio, Decode
 * first tries one FEC decode of the current packet, then fills any remaining gap with concealment
 * buffers placed ahead of it, and finally decodes the packet itself. Each resulting buffer is
 * raised in its own frame and freed afterwards, and DoDestroy releases the native decoder.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink.Opus
{
    /// <summary>
    /// An Opus audio decoder.
    /// </summary>
    public class Decoder : AudioDecoder
    {
        /// <summary>
        /// Native decoder handle; null until Decode sees its first non-null buffer, and null again
        /// after DoDestroy.
        /// </summary>
        Native _Decoder;
        /// <summary>
        /// -1 means unset. It is read only while _Decoder is null, so a later change affects only
        /// the next native decoder that gets created.
        /// </summary>
        double _PacketTime = -1;

        /// <summary>
        /// Reused result list, cleared at the start of each Decode, so the list Decode returns
        /// stays valid only until the next call.
        /// </summary>
        List<AudioBuffer> _DecodedBuffers;

        /// @cond hide-from-docs

        /// <summary>
        /// Gets the label.
        /// </summary>
        /// <value>The label.</value>
        public override string Label
        {
            get
            {
                return "Opus Decoder";
            }
        }

        /// @endcond

        /// <summary>
        /// Creates an instance with the default configuration.
        /// </summary>
        public Decoder()
            : this(new Format().Config)
        {
        }

        /// <summary>
        /// Creates an instance with the specified configuration.
        /// </summary>
        /// <param name="config">The configuration.</param>
        public Decoder(AudioConfig config)
            : base(new Format(config), new Pcm.Format(config))
        {
            // Gaps are filled by this class itself in Decode, through DecodePlc or GeneratePlc.
            DisablePlc = true;
        }

        /// <summary>
        /// Creates an instance with the specified input. The configuration is based on the specified input.
        /// </summary>
        /// <param name="input">The input.</param>
        public Decoder(IAudioOutput input)
            : this(input.Config)
        {
            // The configuration was already taken from this same input by the chained constructor.
            base.AddInput(input);
        }

        List<AudioBuffer> Decode(AudioFrame frame, AudioBuffer encodedBuffer, AudioFormat outputFormat)
        {
            if (encodedBuffer != null) // This is null when this audio is just going to be recovered with PLC.
            {
                if (_Decoder == null)
                {
                    // A ptime from the remote SDP wins if it arrived first; otherwise the first
                    // frame's duration is used, or 20 ms when that duration is not positive.
                    if (_PacketTime == -1)
                    {
                        if (frame.Duration > 0)
                        {
                            _PacketTime = frame.Duration;
                        }
                        else
                        {
                            _PacketTime = 20;
                        }
                    }
                    _Decoder = new Native(false, Config.ClockRate, Config.ChannelCount, _PacketTime);
                }

                if (_DecodedBuffers == null)
                {
                    _DecodedBuffers = new List<AudioBuffer>();
                }
                _DecodedBuffers.Clear();

                var recoveredDuration = 0;

                // If buffer is missing, try to recover it with forward error correction (FEC).
                if (MissingDuration > 0)
                {
                    // Decoding the current packet in FEC mode recovers audio for the gap just
                    // before it, and only one such attempt is made per call. Example: 60 ms
                    // missing and 20 ms recovered leaves 40 ms for the loop below.
                    var recoveredBuffer = DecodeFec(encodedBuffer);
                    if (recoveredBuffer != null)
                    {
                        recoveredDuration = SoundUtility.CalculateDuration(recoveredBuffer.DataBuffer.Length, Config);
                        if (Log.IsVerboseEnabled)
                        {
                            Log.Verbose(String.Format("Opus decoder recovered {0}ms of audio using forward error correction (FEC).", recoveredDuration.ToString()));
                        }
                        MissingDuration -= recoveredDuration;

                        _DecodedBuffers.Add(recoveredBuffer);
                    }
                }

                var plcDuration = 0d;
                // Repeats until the gap is covered, falling back to GeneratePlc(MissingDuration)
                // when the native decoder yields nothing.
                while ((MissingDuration) > 0)
                {
                    var plcBuffer = DecodePlc();
                    if (plcBuffer == null)
                    {
                        plcBuffer = GeneratePlc(MissingDuration);
                    }

                    var concealedDuration = SoundUtility.CalculateDuration(plcBuffer.DataBuffer.Length, Config);
                    if (Log.IsVerboseEnabled)
                    {
                        Log.Verbose(String.Format("Opus decoder generated {0}ms of audio using packet loss concealment (PLC).", concealedDuration.ToString()));
                    }

                    MissingDuration -= concealedDuration;
                    plcDuration += concealedDuration;

                    // Each concealment buffer goes to the front, ahead of the FEC buffer, so
                    // output runs concealment, recovered, then current packet; with 40 ms left and
                    // 20 ms per buffer, two buffers are inserted.
                    _DecodedBuffers.Insert(0, plcBuffer);
                }

                // The normal decode may return null; DoProcessFrame skips null entries.
                _DecodedBuffers.Add(DecodeNormal(encodedBuffer));

                return _DecodedBuffers;
            }
            return null;
        }

        AudioBuffer DecodePlc()
        {
            var plcBuffer = Decode(null, false);
            if (plcBuffer != null)
            {
                plcBuffer.GeneratedByPlc = true;
            }
            return plcBuffer;
        }

        AudioBuffer DecodeFec(AudioBuffer encodedBuffer)
        {
            var buffer = Decode(encodedBuffer, true);
            if (buffer != null)
            {
                buffer.RecoveredByFec = true;
            }
            return buffer;
        }

        AudioBuffer DecodeNormal(AudioBuffer encodedBuffer)
        {
            return Decode(encodedBuffer, false);
        }

        AudioBuffer Decode(AudioBuffer encodedBuffer, bool fec)
        {
            // A null encodedBuffer asks the native decoder for concealment, and fec selects FEC
            // recovery instead of a normal decode.
            var decodedBuffer = _Decoder.Decode(encodedBuffer, OutputFormat, fec);
            if (decodedBuffer != null)
            {
                // Marks the decoded data's byte order to match OutputFormat.
                decodedBuffer.DataBuffer.LittleEndian = OutputFormat.LittleEndian;
                return decodedBuffer;
            }
            return null;
        }

        /// @cond hide-from-docs

        protected override void DoProcessFrame(AudioFrame frame, AudioBuffer inputBuffer)
        {
            var buffers = Decode(frame, inputBuffer, OutputFormat);
            if (buffers != null)
            {
                foreach (var buffer in buffers)
                {
                    if (buffer != null)
                    {
                        AudioFrame f;
                        // With a single buffer the incoming frame is reused; otherwise each buffer
                        // is added to its own clone.
                        if (buffers.Count == 1)
                        {
                            f = frame;
                        }
                        else
                        {
                            f = frame.Clone();
                        }
                        f.AddBuffer(buffer);
                        RaiseFrame(f);
                    }
                }
                // Data is freed only after every frame has been raised.
                foreach (var buffer in buffers)
                {
                    if (buffer != null)
                    {
                        buffer.DataBuffer.Free();
                    }
                }
            }
        }

        protected override void DoDestroy()
        {
            if (_Decoder != null)
            {
                _Decoder.Destroy();
                // Nulling it means a later Decode would build a new native decoder.
                _Decoder = null;
            }
        }

        protected override Error DoProcessSdpMediaDescription(Sdp.MediaDescription mediaDescription, bool isOffer, bool isLocalDescription)
        {
            // Must call the base first since it checks that formats match.
            var error = base.DoProcessSdpMediaDescription(mediaDescription, isOffer, isLocalDescription);
            if (error != null)
            {
                return error;
            }

            if (isLocalDescription)
            {
                // Finds the payload type matching this decoder's input format and advertises
                // useinbandfec=1 for it; the Encoder reads exactly this value to decide whether
                // the remote side supports FEC.
                var rtpMapAttribute = mediaDescription.GetRtpMapAttribute(InputFormat.Name, InputFormat.ClockRate, InputFormat.Parameters);
                if (rtpMapAttribute != null)
                {
                    mediaDescription.SetFormatParameterValue(rtpMapAttribute.PayloadType, "useinbandfec", "1");
                }
            }
            else
            {
                // For a remote description, the packet time is taken from its ptime attribute,
                // defaulting to 20 ms.
                int packetTime = 20;
                var packetTimeAttribute = mediaDescription.GetPacketTimeAttribute();
                if (packetTimeAttribute != null)
                {
                    packetTime = packetTimeAttribute.PacketTime;
                }
                _PacketTime = packetTime;
            }

            return null;
        }

        /// @endcond
    }
}
