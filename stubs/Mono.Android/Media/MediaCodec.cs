// Stand-in for Mono.Android (not Android itself): MediaCodec, MediaCodecList, MediaFormat and MediaCodecInfo in their plain
// compiling form. The stand-in device lists no codecs yet, so no MediaCodec can be made; a later issue fills this in.
using System;
using System.Collections.Generic;
using Java.Nio;

namespace Android.Media
{
    [Flags]
    public enum MediaCodecBufferFlags
    {
        None = 0,
        KeyFrame = 1,
        SyncFrame = 1,
        CodecConfig = 2,
        EndOfStream = 4,
    }

    [Flags]
    public enum MediaCodecConfigFlags
    {
        None = 0,
        Encode = 1,
    }

    public enum MediaCodecListKind
    {
        RegularCodecs = 0,
        AllCodecs = 1,
    }

    public enum MediaCodecCapabilities
    {
        Formatyuv420planar = 19,
        Formatyuv420semiplanar = 21,
        Format24bitrgb888 = 12,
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

        public int GetInteger(string name)
        {
            return values.TryGetValue(name, out var value) && value is int i ? i : throw new KeyNotFoundException(name);
        }
    }

    /// <summary>A codec of the device.</summary>
    public class MediaCodecInfo : Java.Lang.Object
    {
        public string Name { get; }
        public bool IsEncoder { get; }

        public class CodecCapabilities : Java.Lang.Object
        {
            public IList<int> ColorFormats { get; } = new List<int>();
        }

        public string[] GetSupportedTypes() => throw new NotImplementedException();
        public CodecCapabilities GetCapabilitiesForType(string type) => throw new NotImplementedException();
    }

    /// <summary>The device's codecs: none yet.</summary>
    public class MediaCodecList : Java.Lang.Object
    {
        public MediaCodecList(MediaCodecListKind kind)
        {
        }

        public static int CodecCount => 0;
        public static MediaCodecInfo GetCodecInfoAt(int index) => throw new ArgumentOutOfRangeException(nameof(index));
        public MediaCodecInfo[] GetCodecInfos() => new MediaCodecInfo[0];
    }

    /// <summary>A hardware codec.</summary>
    public class MediaCodec : Java.Lang.Object
    {
        private MediaCodec()
        {
        }

        public class BufferInfo : Java.Lang.Object
        {
            public int Offset;
            public int Size;
            public long PresentationTimeUs;
            public MediaCodecBufferFlags Flags;
        }

        public static MediaCodec CreateByCodecName(string name) => throw new Java.IO.IOException("No codec named " + name);
        public MediaFormat OutputFormat => throw new NotImplementedException();
        public void Configure(MediaFormat format, Android.Views.Surface surface, MediaCrypto crypto, MediaCodecConfigFlags flags) => throw new NotImplementedException();
        public void Start() => throw new NotImplementedException();
        public void Stop() => throw new NotImplementedException();
        public void Release() => throw new NotImplementedException();
        public void SetParameters(Android.OS.Bundle parameters) => throw new NotImplementedException();
        public int DequeueInputBuffer(long timeoutUs) => throw new NotImplementedException();
        public ByteBuffer[] GetInputBuffers() => throw new NotImplementedException();
        public ByteBuffer GetInputBuffer(int index) => throw new NotImplementedException();
        public void QueueInputBuffer(int index, int offset, int size, long presentationTimeUs, MediaCodecBufferFlags flags) => throw new NotImplementedException();
        public int DequeueOutputBuffer(BufferInfo info, long timeoutUs) => throw new NotImplementedException();
        public ByteBuffer[] GetOutputBuffers() => throw new NotImplementedException();
        public ByteBuffer GetOutputBuffer(int index) => throw new NotImplementedException();
        public void ReleaseOutputBuffer(int index, bool render) => throw new NotImplementedException();
    }
}
