/*
 * Plays 16-bit PCM frames through an Android AudioTrack in stream mode, with a ring buffer between
 * the pipeline thread and playback. DoProcessFrame appends incoming bytes to the ring under
 * samplesLock and drops whole frames that would overflow it. A render thread started by Initialize
 * paces itself by elapsed time, writing one chunk per chunkTime milliseconds and padding with
 * silence when data runs short. Until 200 ms of audio has been received in total, it writes only
 * silence. DoDestroy stops the render thread and releases the track; changing AudioStreamType
 * while rendering runs DoDestroy then Initialize, which rebuilds the track with empty counters.
 */
using System;

using Android.Bluetooth;
using Android.Content;
using Android.Media;

using VALMEBEX.IceLink.Pcm;

namespace VALMEBEX.IceLink.Android {
/// <summary>
/// A sink subclass that renders audio using the AudioTrack API.
/// </summary>
/// <see cref="VALMEBEX.IceLink.Sink" />
public class AudioTrackSink
    : AudioSink
{
    /// <summary>
    /// Gets or sets the audio stream type. A new type rebuilds the track, which drops the samples not yet played.
    /// </summary>
    /// <returns>The audio stream type.</returns>
    public Stream AudioStreamType
    {
        get { return audioStreamType; }
        set
        {
            // A change while rendering tears down and rebuilds the track with the new type; after
            // DoDestroy the value is only stored.
            var changed = value != audioStreamType;
            audioStreamType = value;
            if (changed && isRendering)
            {
                DoDestroy();
                Initialize();
            }
        }
    }

    /// <summary>
    /// Gets the label.
    /// </summary>
    /// <returns>The label.</returns>
    public override string Label { get { return "Android AudioTrack Sink"; } }

    /// <summary>
    /// Calculates the delay, in milliseconds, introduced by an AudioTrack instance.
    /// </summary>
    /// <param name="config">The AudioTrack config.</param>
    /// <returns>The delay, in milliseconds.</returns>
    public static int getBufferDelay(AudioConfig config)
    {
        int clockRate = config.ClockRate;
        int channelCount = config.ChannelCount;
        var channelConfig = channelCount == 1 ? ChannelOut.Mono : ChannelOut.Stereo;
        int size = AudioTrack.GetMinBufferSize(clockRate, channelConfig, Encoding.Pcm16bit);
        // Bytes per millisecond of 16-bit PCM; at 16000 Hz mono this is 32, so a 1280-byte
        // playback minimum reports 40 ms, truncated.
        int chunk = (clockRate * channelCount * 2) / 1000;
        return size / chunk;
    }

    /// <summary>
    /// Pre-buffer threshold in milliseconds; the ring is sized for twice this, giving
    /// bufferLengthMillis of 400.
    /// </summary>
    private static int latencyMillis = 200;

    private int sampleLength = 2;
    private int bufferLengthMillis = latencyMillis * 2;
    /// <summary>
    /// Splits the minimum track buffer into two chunks. It is also the number of render passes
    /// counted before Play is called.
    /// </summary>
    private int chunkDivisor = 2;

    private Stream audioStreamType;
    private AudioTrack audioTrack;
    /// <summary>
    /// Indexes are byte positions in samples that wrap at its length. The counts are cumulative
    /// byte totals, so their difference is the number of bytes waiting to be played.
    /// </summary>
    private int samplesReadIndex;
    private int samplesWriteIndex;
    private long samplesReadCount;
    private long samplesWriteCount;
    private byte[] samples;
    /// <summary>
    /// Guards the ring and counters, which the frame-processing thread and the render thread both
    /// touch.
    /// </summary>
    private object samplesLock = new object();
    private int chunkSize;
    private int chunkTime;
    private bool isRendering;
    private bool isStopped;

    /// <summary>
    /// Creates a new AudioTrackSink.
    /// </summary>
    /// <param name="config">The AudioConfig to use when creating the sink.</param>
    public AudioTrackSink(AudioConfig config)
        : base(new VALMEBEX.IceLink.Pcm.Format(config))
    {
        Initialize();
    }

    /// <summary>
    /// Creates a new AudioTrackSink.
    /// </summary>
    /// <param name="input">An audio output to connect to the sink.</param>
    public AudioTrackSink(IAudioOutput input)
        : this(input.Config)
    {
        AddInput(input);
    }

    /// <summary>
    /// Creates a new AudioTrackSink.
    /// </summary>
    /// <param name="inputs">The audio outputs to connect to the sink.</param>
    public AudioTrackSink(IAudioOutput[] inputs)
        : this(inputs[0].Config)
    {
        // Only inputs[0] sets the format; an empty array throws before anything is built.
        AddInputs(inputs);
    }

    private void Initialize()
    {
        int clockRate = InputFormat.ClockRate;
        int channelCount = InputFormat.ChannelCount;
        var channelConfig = channelCount == 1 ? ChannelOut.Mono : ChannelOut.Stereo;
        int minBufferSize = AudioTrack.GetMinBufferSize(clockRate, channelConfig, Encoding.Pcm16bit);
        // 48000 Hz mono with a 3840-byte minimum gives chunkSize 1920 and chunkTime 1920 × 1000 /
        // 96000 = 20 ms.
        chunkSize = minBufferSize / chunkDivisor;
        chunkTime = (chunkSize * 1000) / (clockRate * channelCount * sampleLength);
        // Resetting the counters makes a rebuilt track start empty and go through the 200 ms
        // pre-buffer phase again.
        samplesReadIndex = 0;
        samplesWriteIndex = 0;
        samplesReadCount = 0;
        samplesWriteCount = 0;
        // Ring capacity for bufferLengthMillis: 48000 Hz stereo gives 48000 × 2 × 2 × 400 / 1000 =
        // 76800 bytes.
        samples = new byte[(clockRate * channelCount * sampleLength * bufferLengthMillis) / 1000];
        audioTrack = new AudioTrack(AudioStreamType, clockRate, channelConfig, Encoding.Pcm16bit, minBufferSize, AudioTrackMode.Stream);
        // For an unsupported format, the track is released and construction throws before any
        // render thread starts.
        if (audioTrack.State != AudioTrackState.Initialized)
        {
            audioTrack.Release();
            throw new Exception("Device does not support requested audio format.");
        }
        isRendering = true;
        isStopped = false;
        new ManagedThread((t) =>
        {
            renderLoop();
        }).Start();
    }

    /// <summary>
    /// Processes the specified frame.
    /// </summary>
    /// <param name="frame">The frame to process.</param>
    /// <param name="inputBuffer">The buffer to process.</param>
    protected override void DoProcessFrame(AudioFrame frame, AudioBuffer inputBuffer)
    {
        if (audioTrack == null)
        {
            throw new Exception("AudioTrackSink must be opened before a frame can be processed!");
        }
        var data = inputBuffer.DataBuffer;
        int bufferAmount = data.Length;
        lock (samplesLock)
        {
            // Unread bytes plus the new frame must fit within the capacity; otherwise the whole
            // frame is dropped, not truncated. This also keeps every write no longer than the
            // ring.
            if ((samplesWriteCount - samplesReadCount) + bufferAmount <= samples.Length)
            {
                writeToSamples(data.Data, data.Index, data.Length);
            }
            else
            {
                Log.Debug("AudioTrackSink buffer overrun.");
            }
        }
    }

    /// <summary>
    /// Destroys the AudioTrackSink.
    /// </summary>
    protected override void DoDestroy()
    {
        // Waits until renderLoop has stopped the track itself, and only then releases it.
        isRendering = false;
        while (!isStopped)
        {
            ManagedThread.Sleep(10);
        }
        if (audioTrack != null)
        {
            audioTrack.Release();
        }
    }

    private void writeToSamples(Byte[] source, int index, int length)
    {
        // The strict less-than sends an exact fit up to the end into the split path, where count1
        // is 0 and the index wraps to 0. With capacity 76800, write index 76000 and length 1920,
        // 800 bytes fill the tail, 1120 go to the start, and the index becomes 1120.
        if (samplesWriteIndex + length < samples.Length)
        {
            Array.Copy(source, index, samples, samplesWriteIndex, length);
            samplesWriteIndex += length;
        }
        else
        {
            int sourceIndex = index;
            int count0 = samples.Length - samplesWriteIndex;
            Array.Copy(source, sourceIndex, samples, samplesWriteIndex, count0);
            samplesWriteIndex = 0;
            sourceIndex += count0;
            int count1 = length - count0;
            Array.Copy(source, sourceIndex, samples, samplesWriteIndex, count1);
            samplesWriteIndex += count1;
        }
        if (samplesWriteIndex == samples.Length)
        {
            samplesWriteIndex = 0;
        }
        // Never wraps; renderLoop treats its difference from samplesReadCount as the readable
        // amount.
        samplesWriteCount += length;
    }

    private void readFromSamples(byte[] target, int index, int length)
    {
        // Mirrors writeToSamples. Callers never pass more than the readable count, so reading
        // never overtakes the write position.
        if (samplesReadIndex + length < samples.Length)
        {
            Array.Copy(samples, samplesReadIndex, target, index, length);
            samplesReadIndex += length;
        }
        else
        {
            int targetIndex = index;
            int count0 = samples.Length - samplesReadIndex;
            Array.Copy(samples, samplesReadIndex, target, targetIndex, count0);
            samplesReadIndex = 0;
            targetIndex += count0;
            int count1 = length - count0;
            Array.Copy(samples, samplesReadIndex, target, targetIndex, count1);
            samplesReadIndex += count1;
        }
        if (samplesReadIndex == samples.Length)
        {
            samplesReadIndex = 0;
        }
        samplesReadCount += length;
    }

    private void renderLoop()
    {
        if (global::Android.OS.Process.GetThreadPriority(global::Android.OS.Process.MyTid()) != global::Android.OS.ThreadPriority.UrgentAudio)
        {
            global::Android.OS.Process.SetThreadPriority(global::Android.OS.ThreadPriority.UrgentAudio);
        }
        int clockRate = InputFormat.ClockRate;
        int channelCount = InputFormat.ChannelCount;
        long skipPlays = 0;
        long time = Java.Lang.JavaSystem.NanoTime();
        long nanosPerMillisecond = 1000000L;
        long padTime = 0;
        var toneBuffer = new byte[chunkSize];
        while (isRendering)
        {
            // Elapsed milliseconds since the loop began. The inner loop writes chunks until
            // padTime catches up, so a late wake-up produces several chunks in one pass.
            var curTime = (Java.Lang.JavaSystem.NanoTime() - time) / nanosPerMillisecond;
            while (padTime < curTime)
            {
                lock (samplesLock)
                {
                    var readableCount = (int)(samplesWriteCount - samplesReadCount);
                    // samplesWriteCount is cumulative, so this holds back audio only until 200 ms
                    // has ever been received, which is 19200 bytes at 48000 Hz mono. After that it
                    // never triggers again until Initialize resets the counters.
                    if ((int)(samplesWriteCount * 1000L / (clockRate * channelCount * sampleLength)) < latencyMillis)
                    {
                        readableCount = 0;
                    }
                    // The chunk is filled with real data, with silence, or with partial data
                    // topped up by zeros. The track always receives exactly chunkSize bytes, so
                    // padTime can advance by a fixed chunkTime.
                    if (chunkSize <= readableCount)
                    {
                        readFromSamples(toneBuffer, 0, chunkSize);
                    }
                    else if (readableCount == 0)
                    {
                        BitAssistant.Set(toneBuffer, 0, chunkSize, 0);
                    }
                    else
                    {
                        readFromSamples(toneBuffer, 0, readableCount);
                        BitAssistant.Set(toneBuffer, readableCount, chunkSize - readableCount, 0);
                        Log.Debug("AudioTrackSink buffer underrun.");
                    }
                }

                audioTrack.Write(toneBuffer, 0, chunkSize);
                padTime += chunkTime;
            }
            //Sometimes audioTrack does not start playing even after sufficient data is written to the track.
            //Calling Play explicitly.
            if (skipPlays < chunkDivisor)
            {
                skipPlays++;
                // skipPlays counts up to chunkDivisor, and Play runs once on the second outer
                // pass, after chunks have already been written.
                if (skipPlays == 2)
                {
                    audioTrack.Play();
                }
            }
            try
            {
                ManagedThread.Sleep(chunkTime);
            }
            catch (Exception ex)
            {
                Log.Error("AudioTrackSink", ex);
            }
        }
        // The track is stopped on the render thread before isStopped lets DoDestroy release it.
        audioTrack.Stop();
        isStopped = true;
    }
}
}
