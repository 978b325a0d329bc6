// Stand-in for Mono.Android (not Android itself): Android.Media (audio record/track, audio manager, image reader),
// Android.Media.Audiofx, Android.Media.Projection and Android.Bluetooth.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Android.Media
{
    public enum AudioSource
    {
        Mic = 1,
        VoiceCommunication = 7,
    }

    public enum ChannelIn
    {
        Stereo = 12,
        Mono = 16,
    }

    public enum ChannelOut
    {
        Mono = 4,
        Stereo = 12,
    }

    public enum Encoding
    {
        Pcm16bit = 2,
    }

    public enum State
    {
        Uninitialized = 0,
        Initialized = 1,
    }

    public enum AudioTrackState
    {
        Uninitialized = 0,
        Initialized = 1,
        NoStaticData = 2,
    }

    public enum AudioTrackMode
    {
        Stream = 1,
    }

    public enum Stream
    {
        VoiceCall = 0,
        Music = 3,
    }

    public enum Mode
    {
        Normal = 0,
        InCommunication = 3,
    }

    internal static class Pcm
    {
        public const int ErrorBadValue = -2;
        public const int ErrorInvalidOperation = -3;

        // 16-bit PCM only; the minimum buffer holds 40 ms.
        public static int MinBufferSize(int rate, int channels, Encoding encoding)
        {
            // Computes a fixed 40 ms of 16-bit audio, e.g. 8000 Hz mono gives 8000 * 1 * 2 * 40 /
            // 1000 = 640 bytes; on Android the device reports the minimum, and it is not a fixed
            // duration.
            return rate < 4000 || rate > 192000 || encoding != Encoding.Pcm16bit ? ErrorBadValue : rate * channels * 2 * 40 / 1000;
        }
    }

    /// <summary>
    /// Records 16-bit PCM from the microphone. A read waits for the bytes asked for as long as they take to record at the
    /// record's rate; it returns what the microphone heard meanwhile (nothing when nothing was handed to it), fewer at stop.
    /// </summary>
    public class AudioRecord : Java.Lang.Object
    {
        private static readonly List<AudioRecord> recording = new List<AudioRecord>();
        private static int sessions;
        private readonly Queue<byte> heard = new Queue<byte>();
        private readonly int bytesPerSecond;
        private bool isRecording;

        /// <summary>
        /// audioSource is ignored: every started record gets the same bytes from FeedMicrophone,
        /// whereas on Android the source selects the capture path.
        /// </summary>
        public AudioRecord(AudioSource audioSource, int sampleRateInHz, ChannelIn channelConfig, Encoding audioFormat, int bufferSizeInBytes)
        {
            int channels = channelConfig == ChannelIn.Stereo ? 2 : 1;
            int min = Pcm.MinBufferSize(sampleRateInHz, channels, audioFormat);
            State = min > 0 && bufferSizeInBytes >= min ? State.Initialized : State.Uninitialized;
            bytesPerSecond = sampleRateInHz * channels * 2;
            AudioSessionId = Interlocked.Increment(ref sessions);
        }

        public static int GetMinBufferSize(int sampleRateInHz, ChannelIn channelConfig, Encoding audioFormat)
        {
            return Pcm.MinBufferSize(sampleRateInHz, channelConfig == ChannelIn.Stereo ? 2 : 1, audioFormat);
        }

        public State State { get; private set; }
        public int AudioSessionId { get; }

        public void StartRecording()
        {
            if (State != State.Initialized)
            {
                // Throws InvalidOperationException here; Android throws IllegalStateException.
                throw new InvalidOperationException("startRecording() called on an uninitialized AudioRecord.");
            }
            lock (heard)
            {
                isRecording = true;
            }
            lock (recording)
            {
                recording.Add(this);
            }
        }

        public void Stop()
        {
            lock (recording)
            {
                recording.Remove(this);
            }
            lock (heard)
            {
                isRecording = false;
                Monitor.PulseAll(heard);
            }
        }

        public void Release()
        {
            Stop();
            State = State.Uninitialized;
        }

        /// <summary>
        /// Returns fewer bytes than asked, down to 0, when too little was fed before the deadline,
        /// e.g. 3200 bytes at 16000 Hz mono wait at most 3200 * 1000 / 32000 = 100 ms; Android's
        /// blocking read normally fills the whole request.
        /// </summary>
        public int Read(byte[] audioData, int offsetInBytes, int sizeInBytes)
        {
            if (State != State.Initialized)
            {
                return Pcm.ErrorInvalidOperation;
            }
            var end = Environment.TickCount64 + sizeInBytes * 1000L / bytesPerSecond;
            lock (heard)
            {
                int n = 0;
                while (n < sizeInBytes && isRecording)
                {
                    if (heard.Count > 0)
                    {
                        audioData[offsetInBytes + n++] = heard.Dequeue();
                    }
                    else if (!Monitor.Wait(heard, (int)Math.Max(0, end - Environment.TickCount64)))
                    {
                        break;
                    }
                }
                return n;
            }
        }

        // Device side (not part of Android): the microphone hears PCM (in the recording's format); the records recording now get it.
        public static void FeedMicrophone(byte[] pcm)
        {
            lock (recording)
            {
                foreach (var record in recording)
                {
                    lock (record.heard)
                    {
                        foreach (var b in pcm)
                        {
                            record.heard.Enqueue(b);
                        }
                        Monitor.PulseAll(record.heard);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Plays 16-bit PCM in stream mode: bytes written before Play wait in the track, then all go to the output of the
    /// track's stream type in order.
    /// </summary>
    public class AudioTrack : Java.Lang.Object
    {
        private static readonly Dictionary<Stream, MemoryStream> outputs = new Dictionary<Stream, MemoryStream>();
        private readonly MemoryStream speaker;
        private readonly MemoryStream pending = new MemoryStream();
        private bool playing;

        public AudioTrack(Stream streamType, int sampleRateInHz, ChannelOut channelConfig, Encoding audioFormat, int bufferSizeInBytes, AudioTrackMode mode)
        {
            speaker = Output(streamType);
            int min = Pcm.MinBufferSize(sampleRateInHz, channelConfig == ChannelOut.Stereo ? 2 : 1, audioFormat);
            State = min > 0 && bufferSizeInBytes >= min && mode == AudioTrackMode.Stream ? AudioTrackState.Initialized : AudioTrackState.Uninitialized;
        }

        public static int GetMinBufferSize(int sampleRateInHz, ChannelOut channelConfig, Encoding audioFormat)
        {
            return Pcm.MinBufferSize(sampleRateInHz, channelConfig == ChannelOut.Stereo ? 2 : 1, audioFormat);
        }

        public AudioTrackState State { get; private set; }

        /// <summary>
        /// Never blocks and keeps everything written; Android's stream-mode write blocks while the
        /// track's buffer is full.
        /// </summary>
        public int Write(byte[] audioData, int offsetInBytes, int sizeInBytes)
        {
            lock (speaker)
            {
                if (State != AudioTrackState.Initialized)
                {
                    return Pcm.ErrorInvalidOperation;
                }
                (playing ? speaker : pending).Write(audioData, offsetInBytes, sizeInBytes);
                return sizeInBytes;
            }
        }

        public void Play()
        {
            lock (speaker)
            {
                if (State != AudioTrackState.Initialized)
                {
                    throw new InvalidOperationException("play() called on an uninitialized AudioTrack.");
                }
                playing = true;
                pending.WriteTo(speaker);
                pending.SetLength(0);
            }
        }

        public void Stop()
        {
            lock (speaker)
            {
                playing = false;
            }
        }

        public void Release()
        {
            lock (speaker)
            {
                (playing, State) = (false, AudioTrackState.Uninitialized);
            }
        }

        private static MemoryStream Output(Stream streamType)
        {
            lock (outputs)
            {
                return outputs.TryGetValue(streamType, out var output) ? output : outputs[streamType] = new MemoryStream();
            }
        }

        // Device side (not part of Android): takes what the tracks of a stream type played so far, in order.
        public static byte[] TakePlayed(Stream streamType)
        {
            var speaker = Output(streamType);
            lock (speaker)
            {
                var played = speaker.ToArray();
                speaker.SetLength(0);
                return played;
            }
        }
    }

    /// <summary>Audio routing.</summary>
    public class AudioManager : Java.Lang.Object
    {
        public Mode Mode { get; set; }
        public bool SpeakerphoneOn { get; set; }
        public bool WiredHeadsetOn { get; set; }
        public bool BluetoothScoOn { get; set; }

        // Device side (not part of Android): whether the Bluetooth SCO link was started.
        public bool ScoStarted { get; private set; }

        /// <summary>
        /// Only sets a flag; Android starts the SCO link asynchronously and reports its state
        /// through a broadcast.
        /// </summary>
        public void StartBluetoothSco() => ScoStarted = true;
        public void StopBluetoothSco() => ScoStarted = false;
    }

    /// <summary>Reads images from a surface (RGBA_8888, one plane, rows padded to 64 bytes) that a virtual display draws into.</summary>
    public class ImageReader : Java.Lang.Object
    {
        private readonly int width;
        private readonly int height;
        private readonly int maxImages;
        private int lastVersion;
        internal int acquired;

        private ImageReader(int width, int height, int maxImages)
        {
            (this.width, this.height, this.maxImages) = (width, height, maxImages);
        }

        public static ImageReader NewInstance(int width, int height, Android.Graphics.ImageFormatType format, int maxImages)
        {
            // Only RGBA_8888 is accepted; Android's ImageReader also takes other formats.
            if (width < 1 || height < 1 || maxImages < 1 || (int)format != (int)Android.Graphics.Format.Rgba8888)
            {
                throw new ArgumentException("The stand-in reads RGBA_8888 images of a positive size.");
            }
            return new ImageReader(width, height, maxImages);
        }

        public Android.Views.Surface Surface { get; } = new Android.Views.Surface();

        /// <summary>The newest image the producer drew since the last one, or null.</summary>
        public Image AcquireLatestImage()
        {
            var screen = Surface.Producer?.Source.Screen();
            lock (this)
            {
                if (screen == null || screen.Value.Pixels == null || screen.Value.Version == lastVersion)
                {
                    return null;
                }
                if (acquired >= maxImages)
                {
                    throw new InvalidOperationException("maxImages (" + maxImages + ") has already been acquired.");
                }
                lastVersion = screen.Value.Version;
                acquired++;
            }
            var (pixels, sw, sh, _) = screen.Value;
            // Rows are padded to a multiple of 64 bytes, e.g. width 100 gives 400 bytes, rounded
            // up to 448; on Android the device chooses the row stride.
            int rowStride = (width * 4 + 63) / 64 * 64;
            var bytes = new byte[rowStride * (height - 1) + width * 4]; // the last row ends without padding
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int c = pixels[y * sh / height * sw + x * sw / width];
                    int i = y * rowStride + x * 4;
                    (bytes[i], bytes[i + 1], bytes[i + 2], bytes[i + 3]) = ((byte)(c >> 16), (byte)(c >> 8), (byte)c, (byte)(c >> 24));
                }
            }
            return new Image(this, new Image.Plane(Java.Nio.ByteBuffer.Wrap(bytes), rowStride, 4));
        }

        /// <summary>
        /// Does nothing here; on Android closing frees the reader's resources and the images it
        /// handed out.
        /// </summary>
        public void Close()
        {
        }
    }

    /// <summary>An image from an ImageReader.</summary>
    public class Image : Java.Lang.Object
    {
        private ImageReader reader;
        private readonly Plane[] planes;

        internal Image(ImageReader reader, params Plane[] planes)
        {
            (this.reader, this.planes) = (reader, planes);
        }

        /// <summary>A plane of pixel bytes.</summary>
        public class Plane : Java.Lang.Object
        {
            internal Plane(Java.Nio.ByteBuffer buffer, int rowStride, int pixelStride)
            {
                (Buffer, RowStride, PixelStride) = (buffer, rowStride, pixelStride);
            }

            public Java.Nio.ByteBuffer Buffer { get; }
            public int RowStride { get; }
            public int PixelStride { get; }
        }

        public Plane[] GetPlanes() => planes;

        public void Close()
        {
            if (reader != null)
            {
                lock (reader)
                {
                    reader.acquired--;
                }
                reader = null;
            }
        }
    }
}

namespace Android.Media.Audiofx
{
    /// <summary>An audio effect. The stand-in device has none, so none is available.</summary>
    public abstract class AudioEffect : Java.Lang.Object
    {
        public bool Enabled { get; private set; }

        public int SetEnabled(bool enabled)
        {
            Enabled = enabled;
            return 0;
        }

        public void Release()
        {
        }
    }

    public class AcousticEchoCanceler : AudioEffect
    {
        public static bool IsAvailable => false;
        public static AcousticEchoCanceler Create(int audioSession) => null;
    }

    public class AutomaticGainControl : AudioEffect
    {
        public static bool IsAvailable => false;
        public static AutomaticGainControl Create(int audioSession) => null;
    }

    public class NoiseSuppressor : AudioEffect
    {
        public static bool IsAvailable => false;
        public static NoiseSuppressor Create(int audioSession) => null;
    }
}

namespace Android.Media.Projection
{
    /// <summary>A screen capture granted to the app.</summary>
    public class MediaProjection : Java.Lang.Object
    {
        private readonly Android.Views.Display display;

        // Device side (not part of Android): the host grants a projection of this display.
        public MediaProjection(Android.Views.Display display)
        {
            this.display = display;
        }

        /// <summary>Mirrors the display into the surface.</summary>
        public Android.Hardware.Display.VirtualDisplay CreateVirtualDisplay(string name, int width, int height, int dpi, int flags,
            Android.Views.Surface surface, Android.Hardware.Display.VirtualDisplay.Callback callback, Android.OS.Handler handler)
        {
            // The name, width, height, dpi, flags, callback and handler are ignored, and the
            // reader scales the display to its own size; on Android the virtual display has the
            // given size.
            return new Android.Hardware.Display.VirtualDisplay(display, surface);
        }
    }
}

namespace Android.Bluetooth
{
    public enum ProfileType
    {
        Headset = 1,
    }

    public enum ProfileState
    {
        Disconnected = 0,
        Connected = 2,
    }

    /// <summary>The Bluetooth adapter.</summary>
    public class BluetoothAdapter : Java.Lang.Object
    {
        // Device side (not part of Android): the setters choose the adapter (null: none), whether it is on, and the headset's state.
        public static BluetoothAdapter DefaultAdapter { get; set; } = new BluetoothAdapter();
        public bool IsEnabled { get; set; }
        public ProfileState HeadsetState { get; set; }

        public ProfileState GetProfileConnectionState(ProfileType profile)
        {
            return profile == ProfileType.Headset ? HeadsetState : ProfileState.Disconnected;
        }
    }

    public class BluetoothHeadset : Java.Lang.Object
    {
        public const string ActionConnectionStateChanged = "android.bluetooth.headset.profile.action.CONNECTION_STATE_CHANGED";
    }

    public static class BluetoothProfile
    {
        public const string ExtraState = "android.bluetooth.profile.extra.STATE";
    }
}
