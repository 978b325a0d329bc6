// Stand-in for Mono.Android (not Android itself): MediaCodec, MediaCodecList, MediaFormat and MediaCodecInfo as Android
// documents them. The stand-in device has two software codecs, OMX.google.vp8.encoder and OMX.google.vp8.decoder (YUV420
// planar); the device's coding is done by libvpx through the libvpxfm shim of stubs/native.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Java.Nio;

namespace Android.Media
{
    [Flags]
    public enum MediaCodecBufferFlags
    {
        None = 0,
        KeyFrame = 1,
        SyncFrame = 1,
    }

    [Flags]
    public enum MediaCodecConfigFlags
    {
        Encode = 1,
    }

    public enum MediaCodecListKind
    {
        RegularCodecs = 0,
    }

    public enum MediaCodecCapabilities
    {
        Formatyuv420planar = 19,
        Formatyuv420semiplanar = 21,
        Format24bitrgb888 = 11,
        Format24bitbgr888 = 12,
        Format32bitargb8888 = 16,
        Format32bitbgra8888 = 15,
    }

    public class MediaCrypto : Java.Lang.Object
    {
    }

    /// <summary>A media format: a mime type and int keys.</summary>
    public class MediaFormat : Java.Lang.Object
    {
        public const string KeyBitRate = "bitrate";
        public const string KeyColorFormat = "color-format";
        public const string KeyFrameRate = "frame-rate";
        public const string KeyIFrameInterval = "i-frame-interval";
        public const string KeyWidth = "width";
        public const string KeyHeight = "height";
        public const string KeyMime = "mime";

        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public static MediaFormat CreateVideoFormat(string mime, int width, int height)
        {
            var format = new MediaFormat();
            format.values[KeyMime] = mime;
            format.SetInteger(KeyWidth, width);
            format.SetInteger(KeyHeight, height);
            return format;
        }

        public void SetInteger(string name, int value) => values[name] = value;
        public bool ContainsKey(string name) => values.ContainsKey(name);
        public string GetString(string name) => values.TryGetValue(name, out var value) ? value as string : null;

        public int GetInteger(string name)
        {
            // A missing key throws KeyNotFoundException here; Android's getInteger throws
            // NullPointerException.
            return values.TryGetValue(name, out var value) && value is int i ? i : throw new KeyNotFoundException(name);
        }

        internal int GetInteger(string name, int defaultValue) => ContainsKey(name) ? GetInteger(name) : defaultValue;
    }

    /// <summary>A codec of the device.</summary>
    public class MediaCodecInfo : Java.Lang.Object
    {
        private readonly string[] types;
        private readonly int[] colorFormats;

        internal MediaCodecInfo(string name, bool isEncoder, string[] types, params int[] colorFormats)
        {
            (Name, IsEncoder, this.types, this.colorFormats) = (name, isEncoder, types, colorFormats);
        }

        public string Name { get; }
        public bool IsEncoder { get; }

        public class CodecCapabilities : Java.Lang.Object
        {
            public IList<int> ColorFormats { get; } = new List<int>();
        }

        public string[] GetSupportedTypes() => (string[])types.Clone();

        public CodecCapabilities GetCapabilitiesForType(string type)
        {
            if (Array.IndexOf(types, type) < 0)
            {
                throw new ArgumentException("Unsupported mime type " + type);
            }
            var capabilities = new CodecCapabilities();
            foreach (var colorFormat in colorFormats)
            {
                capabilities.ColorFormats.Add(colorFormat);
            }
            return capabilities;
        }
    }

    /// <summary>The device's codecs.</summary>
    public class MediaCodecList : Java.Lang.Object
    {
        // Device side (not part of Android): the codecs this device has, software VP8 (YUV420 planar) both ways.
        internal static readonly MediaCodecInfo[] Codecs =
        {
            new MediaCodecInfo("OMX.google.vp8.encoder", true, new[] { "video/x-vnd.on2.vp8" }, (int)MediaCodecCapabilities.Formatyuv420planar),
            new MediaCodecInfo("OMX.google.vp8.decoder", false, new[] { "video/x-vnd.on2.vp8" }, (int)MediaCodecCapabilities.Formatyuv420planar),
        };

        public MediaCodecList(MediaCodecListKind kind)
        {
        }

        public static int CodecCount => Codecs.Length;
        public static MediaCodecInfo GetCodecInfoAt(int index) => index >= 0 && index < Codecs.Length ? Codecs[index] : throw new ArgumentOutOfRangeException(nameof(index));
        public MediaCodecInfo[] GetCodecInfos() => (MediaCodecInfo[])Codecs.Clone();
    }

    /// <summary>
    /// A codec made by name. Input buffers are dequeued, filled and queued; a codec thread codes them, in order, into
    /// output buffers that are dequeued and released. Wrong-state calls throw as on Android.
    /// </summary>
    public class MediaCodec : Java.Lang.Object
    {
        public const int InfoTryAgainLater = -1;
        public const int InfoOutputFormatChanged = -2;
        private const int BufferCount = 4;

        private enum State { Uninitialized, Configured, Executing, Released }

        private readonly MediaCodecInfo info;
        private readonly object gate = new object();
        private readonly Queue<int> freeInputs = new Queue<int>();
        private readonly Queue<int> freeOutputs = new Queue<int>();
        private readonly Queue<(int index, int offset, int size, long pts)> queued = new Queue<(int, int, int, long)>();
        private readonly Queue<(int index, BufferInfo info, MediaFormat format)> ready = new Queue<(int, BufferInfo, MediaFormat)>();
        private State state;
        private MediaFormat outputFormat;
        private int width, height, stride, sliceHeight, kbps, colorFormat;
        private ByteBuffer[] inputs, outputs;
        private bool requestSync;
        private Thread thread;

        private MediaCodec(MediaCodecInfo info)
        {
            this.info = info;
        }

        public class BufferInfo : Java.Lang.Object
        {
            public int Offset;
            public int Size;
            public long PresentationTimeUs;
            public MediaCodecBufferFlags Flags;

            public void Set(int newOffset, int newSize, long newTimeUs, MediaCodecBufferFlags newFlags)
            {
                (Offset, Size, PresentationTimeUs, Flags) = (newOffset, newSize, newTimeUs, newFlags);
            }
        }

        /// <summary>Thrown when the codec cannot do what it is asked in its state.</summary>
        public class CodecException : Java.Lang.RuntimeException
        {
            public CodecException(string message) : base(message)
            {
            }
        }

        public static MediaCodec CreateByCodecName(string name)
        {
            var info = Array.Find(MediaCodecList.Codecs, (codec) => codec.Name == name);
            // An unknown name throws Java.IO.IOException; Android throws IllegalArgumentException
            // for a name that is not valid.
            return info != null ? new MediaCodec(info) : throw new Java.IO.IOException("No codec named " + name);
        }

        public MediaFormat OutputFormat
        {
            get { lock (gate) { Expect(State.Configured, State.Executing); return outputFormat; } }
        }

        /// <summary>
        /// surface and crypto are ignored, so output is never rendered to a surface; Android
        /// renders decoder output to a given surface.
        /// </summary>
        public void Configure(MediaFormat format, Android.Views.Surface surface, MediaCrypto crypto, MediaCodecConfigFlags flags)
        {
            lock (gate)
            {
                Expect(State.Uninitialized);
                var mime = format.GetString(MediaFormat.KeyMime);
                if (Array.IndexOf(info.GetSupportedTypes(), mime) < 0 || ((flags & MediaCodecConfigFlags.Encode) != 0) != info.IsEncoder)
                {
                    throw new CodecException(info.Name + " cannot be configured for " + mime + " with flags " + flags);
                }
                width = format.GetInteger(MediaFormat.KeyWidth);
                height = format.GetInteger(MediaFormat.KeyHeight);
                colorFormat = format.GetInteger(MediaFormat.KeyColorFormat, (int)MediaCodecCapabilities.Formatyuv420planar);
                if (info.IsEncoder)
                {
                    if (!info.GetCapabilitiesForType(mime).ColorFormats.Contains(colorFormat))
                    {
                        throw new CodecException(info.Name + " does not take color format " + colorFormat);
                    }
                    kbps = Math.Max(1, format.GetInteger(MediaFormat.KeyBitRate) / 1000);
                    stride = format.GetInteger("stride", width);
                    sliceHeight = format.GetInteger("slice-height", height);
                    outputFormat = MediaFormat.CreateVideoFormat(mime, width, height);
                }
                else
                {
                    outputFormat = MediaFormat.CreateVideoFormat("video/raw", width, height);
                }
                state = State.Configured;
            }
        }

        public void Start()
        {
            lock (gate)
            {
                Expect(State.Configured);
                var rawSize = I420Size(info.IsEncoder ? stride : width, info.IsEncoder ? sliceHeight : height);
                // There are always four input and four output buffers; Android picks the count per
                // codec.
                inputs = new ByteBuffer[BufferCount];
                outputs = new ByteBuffer[BufferCount];
                for (int i = 0; i < BufferCount; i++)
                {
                    inputs[i] = ByteBuffer.AllocateDirect(info.IsEncoder ? rawSize : Math.Max(rawSize, 1 << 20));
                    outputs[i] = ByteBuffer.AllocateDirect(rawSize);
                    freeInputs.Enqueue(i);
                    freeOutputs.Enqueue(i);
                }
                state = State.Executing;
                thread = new Thread(Run) { IsBackground = true, Name = info.Name };
                thread.Start();
            }
        }

        public void Stop()
        {
            lock (gate)
            {
                Expect(State.Configured, State.Executing);
                state = State.Uninitialized;
                Monitor.PulseAll(gate);
            }
            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join();
            }
            lock (gate)
            {
                thread = null;
                freeInputs.Clear();
                freeOutputs.Clear();
                queued.Clear();
                ready.Clear();
            }
        }

        public void Release()
        {
            if (state == State.Executing)
            {
                Stop();
            }
            lock (gate)
            {
                state = State.Released;
            }
        }

        public void SetParameters(Android.OS.Bundle parameters)
        {
            lock (gate)
            {
                Expect(State.Executing);
                // Only request-sync is acted on, forcing a key frame on the next encoded input;
                // other keys such as video-bitrate are ignored, whereas Android applies them.
                requestSync |= parameters.ContainsKey("request-sync");
            }
        }

        public int DequeueInputBuffer(long timeoutUs)
        {
            lock (gate)
            {
                return Await(timeoutUs, () => freeInputs.Count > 0) ? freeInputs.Dequeue() : InfoTryAgainLater;
            }
        }

        public ByteBuffer[] GetInputBuffers()
        {
            lock (gate) { Expect(State.Executing); return inputs; }
        }

        public ByteBuffer GetInputBuffer(int index)
        {
            var buffer = GetInputBuffers()[index];
            buffer.Limit(buffer.Capacity());
            buffer.Position(0);
            return buffer;
        }

        /// <summary>
        /// flags are ignored; Android acts on flags such as end of stream and codec config.
        /// </summary>
        public void QueueInputBuffer(int index, int offset, int size, long presentationTimeUs, MediaCodecBufferFlags flags)
        {
            lock (gate)
            {
                Expect(State.Executing);
                if (index < 0 || index >= BufferCount || freeInputs.Contains(index) || offset < 0 || offset + size > inputs[index].Capacity())
                {
                    throw new CodecException("Bad input buffer " + index + " (" + offset + ", " + size + ")");
                }
                queued.Enqueue((index, offset, size, presentationTimeUs));
                Monitor.PulseAll(gate);
            }
        }

        public int DequeueOutputBuffer(BufferInfo info, long timeoutUs)
        {
            lock (gate)
            {
                if (!Await(timeoutUs, () => ready.Count > 0))
                {
                    return InfoTryAgainLater;
                }
                var output = ready.Dequeue();
                if (output.format != null)
                {
                    outputFormat = output.format;
                    return InfoOutputFormatChanged;
                }
                info.Set(output.info.Offset, output.info.Size, output.info.PresentationTimeUs, output.info.Flags);
                return output.index;
            }
        }

        public ByteBuffer[] GetOutputBuffers()
        {
            lock (gate) { Expect(State.Executing); return outputs; }
        }

        public ByteBuffer GetOutputBuffer(int index) => GetOutputBuffers()[index];

        /// <summary>
        /// render is ignored because there is never a surface; Android renders the buffer to the
        /// configured surface when it is true.
        /// </summary>
        public void ReleaseOutputBuffer(int index, bool render)
        {
            lock (gate)
            {
                Expect(State.Executing);
                freeOutputs.Enqueue(index);
                Monitor.PulseAll(gate);
            }
        }

        private void Expect(params State[] states)
        {
            if (Array.IndexOf(states, state) < 0)
            {
                throw new CodecException(info.Name + " is " + state);
            }
        }

        // Waits, holding gate, until the condition holds (timeout < 0: forever, 0: no wait); the codec must be executing.
        private bool Await(long timeoutUs, Func<bool> condition)
        {
            var deadline = Environment.TickCount64 + (timeoutUs + 999) / 1000;
            while (true)
            {
                Expect(State.Executing);
                if (condition())
                {
                    return true;
                }
                var left = deadline - Environment.TickCount64;
                if (timeoutUs >= 0 && left <= 0)
                {
                    return false;
                }
                Monitor.Wait(gate, timeoutUs < 0 ? Timeout.Infinite : (int)left);
            }
        }

        private static int I420Size(int w, int h) => w * h + 2 * ((w + 1) / 2) * ((h + 1) / 2);

        // Device side (not part of Android): the codec thread, coding queued input buffers with libvpx in order.
        private unsafe void Run()
        {
            var native = info.IsEncoder ? VpxFMEncoderCreate(Alloc, Free, ErrorLog, DebugLog) : VpxFMDecoderCreate(Alloc, Free, ErrorLog, DebugLog);
            if (info.IsEncoder)
            {
                VpxFMEncoderSetBitrate(native, kbps);
            }
            int lastWidth = 0, lastHeight = 0;
            var planes = stackalloc IntPtr[3];
            int* strides = stackalloc int[3], indexes = stackalloc int[3], lengths = stackalloc int[3];
            try
            {
                while (true)
                {
                    (int index, int offset, int size, long pts) input;
                    bool sync;
                    lock (gate)
                    {
                        while (state == State.Executing && (queued.Count == 0 || freeOutputs.Count == 0))
                        {
                            Monitor.Wait(gate);
                        }
                        if (state != State.Executing)
                        {
                            return;
                        }
                        input = queued.Dequeue();
                        (sync, requestSync) = (requestSync, false);
                    }
                    IntPtr result;
                    int length = 0, w = width, h = height, count;
                    fixed (byte* data = inputs[input.index].hb)
                    {
                        var start = data + inputs[input.index].offset + input.offset;
                        if (info.IsEncoder)
                        {
                            if (sync)
                            {
                                VpxFMEncoderSetForceKeyFrame(native, 1);
                            }
                            int cstride = (stride + 1) / 2, cheight = (sliceHeight + 1) / 2;
                            planes[0] = planes[1] = planes[2] = (IntPtr)start;
                            (strides[0], strides[1], strides[2]) = (stride, cstride, cstride);
                            (indexes[0], indexes[1], indexes[2]) = (0, stride * sliceHeight, stride * sliceHeight + cstride * cheight);
                            (lengths[0], lengths[1], lengths[2]) = (stride * sliceHeight, cstride * cheight, cstride * cheight);
                            result = input.size > 0 ? VpxFMEncoderEncodei420(native, width, height, planes, strides, indexes, lengths, out length) : IntPtr.Zero;
                        }
                        else
                        {
                            result = input.size > 0 ? VpxFMDecoderDecode(native, start, input.size, out w, out h, strides, indexes, lengths, out count) : IntPtr.Zero;
                            length = result == IntPtr.Zero ? 0 : lengths[0] + lengths[1] + lengths[2];
                        }
                    }
                    lock (gate)
                    {
                        if (state != State.Executing)
                        {
                            Free(result);
                            return;
                        }
                        freeInputs.Enqueue(input.index);
                        if (result != IntPtr.Zero)
                        {
                            if (!info.IsEncoder && (w != lastWidth || h != lastHeight))
                            {
                                var changed = MediaFormat.CreateVideoFormat("video/raw", w, h);
                                changed.SetInteger("stride", w);
                                changed.SetInteger("slice-height", h);
                                changed.SetInteger(MediaFormat.KeyColorFormat, (int)MediaCodecCapabilities.Formatyuv420planar);
                                ready.Enqueue((InfoOutputFormatChanged, null, changed));
                                (lastWidth, lastHeight) = (w, h);
                            }
                            var index = freeOutputs.Dequeue();
                            if (outputs[index].Capacity() < length)
                            {
                                outputs[index] = ByteBuffer.AllocateDirect(length);
                            }
                            Marshal.Copy(result, outputs[index].hb, outputs[index].offset, length);
                            outputs[index].Limit(length);
                            outputs[index].Position(0);
                            var key = info.IsEncoder && (outputs[index].hb[outputs[index].offset] & 1) == 0;
                            var bufferInfo = new BufferInfo();
                            bufferInfo.Set(0, length, input.pts, key ? MediaCodecBufferFlags.KeyFrame : MediaCodecBufferFlags.None);
                            ready.Enqueue((index, bufferInfo, null));
                            Free(result);
                        }
                        Monitor.PulseAll(gate);
                    }
                }
            }
            finally
            {
                if (info.IsEncoder)
                {
                    VpxFMEncoderDestroy(native);
                }
                else
                {
                    VpxFMDecoderDestroy(native);
                }
            }
        }

        // Device side (not part of Android): libvpxfm asks for every buffer it returns through Alloc; kept alive here.
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr AllocCallback(int size);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void ReleaseCallback(IntPtr buffer);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void LogCallback([MarshalAs(UnmanagedType.LPUTF8Str)] string message);

        private static readonly AllocCallback Alloc = (size) => Marshal.AllocHGlobal(size);
        private static readonly ReleaseCallback Free = (buffer) =>
        {
            if (buffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(buffer);
            }
        };
        private static readonly LogCallback ErrorLog = (message) => Android.Util.Log.Error("MediaCodec", message);
        private static readonly LogCallback DebugLog = (message) => Android.Util.Log.Debug("MediaCodec", message);

        private const string Lib = "libvpxfm";

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr VpxFMEncoderCreate(AllocCallback alloc, ReleaseCallback release, LogCallback error, LogCallback debug);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        private static extern void VpxFMEncoderDestroy(IntPtr state);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        private static extern int VpxFMEncoderSetBitrate(IntPtr state, int kbps);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        private static extern void VpxFMEncoderSetForceKeyFrame(IntPtr state, int forceKeyFrame);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe IntPtr VpxFMEncoderEncodei420(IntPtr state, int width, int height, IntPtr* planeDatas, int* planeStrides, int* planeIndexes, int* planeLengths, out int encodedLength);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr VpxFMDecoderCreate(AllocCallback alloc, ReleaseCallback release, LogCallback error, LogCallback debug);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        private static extern void VpxFMDecoderDestroy(IntPtr state);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe IntPtr VpxFMDecoderDecode(IntPtr state, byte* data, int length, out int width, out int height, int* planeStrides, int* planeIndexes, int* planeLengths, out int planeCount);
    }
}
