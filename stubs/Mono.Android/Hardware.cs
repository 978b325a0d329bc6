// Stand-in for Mono.Android (not Android itself): Android.Hardware (the camera) and Android.Hardware.Display.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Graphics;
using Android.OS;

namespace Android.Hardware
{
    public enum CameraFacing
    {
        Back = 0,
        Front = 1,
    }

    public enum SensorDelay
    {
        Normal = 3,
    }

    /// <summary>
    /// A camera (the old android.hardware.Camera API). Preview frames flow only while the camera is open, previewing on a
    /// texture and has a preview callback; they are called back on the main thread.
    /// </summary>
    public class Camera : Java.Lang.Object
    {
        // Device side (not part of Android): the phone's cameras (facing, sensor orientation) and what their sensors offer.
        private static readonly CameraInfo[] DeviceCameras =
        {
            new CameraInfo { Facing = CameraFacing.Back, Orientation = 90 },
            new CameraInfo { Facing = CameraFacing.Front, Orientation = 270 },
        };
        private static readonly int[][] DevicePreviewSizes = { new[] { 1280, 720 }, new[] { 640, 480 }, new[] { 320, 240 } };
        private static readonly int[][] DeviceFpsRanges = { new[] { 15000, 15000 }, new[] { 7000, 30000 }, new[] { 30000, 30000 } };
        private static readonly string[] DeviceFocusModes = { "auto", "continuous-video", "fixed" };

        private static readonly Dictionary<int, Camera> open = new Dictionary<int, Camera>();
        private readonly int id;
        private readonly Queue<byte[]> buffers = new Queue<byte[]>();
        private Parameters parameters = new Parameters();
        private IPreviewCallback callback;
        private bool withBuffer;
        private SurfaceTexture texture;
        private bool previewing;
        private bool released;

        private Camera(int id)
        {
            this.id = id;
        }

        /// <summary>Receives preview frames.</summary>
        public interface IPreviewCallback
        {
            void OnPreviewFrame(byte[] data, Camera camera);
        }

        /// <summary>A camera's facing and sensor orientation.</summary>
        public class CameraInfo : Java.Lang.Object
        {
            public CameraFacing Facing;
            public int Orientation;
        }

        /// <summary>A preview size.</summary>
        public class Size : Java.Lang.Object
        {
            internal Size(int width, int height)
            {
                Width = width;
                Height = height;
            }

            public int Width;
            public int Height;
        }

        /// <summary>Camera settings.</summary>
        public class Parameters : Java.Lang.Object
        {
            internal int width = DevicePreviewSizes[0][0];
            internal int height = DevicePreviewSizes[0][1];
            internal int[] fps = DeviceFpsRanges[DeviceFpsRanges.Length - 1];

            public ImageFormatType PreviewFormat { get; set; } = ImageFormatType.Nv21;
            public string FocusMode { get; set; } = DeviceFocusModes[0];
            public IList<Size> SupportedPreviewSizes => DevicePreviewSizes.Select(s => new Size(s[0], s[1])).ToList();
            public IList<int[]> SupportedPreviewFpsRange => DeviceFpsRanges.Select(r => (int[])r.Clone()).ToList();
            public IList<string> SupportedFocusModes => DeviceFocusModes.ToList();
            public Size PreviewSize => new Size(width, height);
            public void SetPreviewSize(int width, int height) => (this.width, this.height) = (width, height);
            public void SetPreviewFpsRange(int min, int max) => fps = new[] { min, max };

            internal bool IsSupported()
            {
                return DevicePreviewSizes.Any(s => s[0] == width && s[1] == height) && DeviceFpsRanges.Any(r => r.SequenceEqual(fps))
                    && DeviceFocusModes.Contains(FocusMode) && PreviewFormat == ImageFormatType.Nv21;
            }

            internal Parameters Copy() => (Parameters)MemberwiseClone();
        }

        public static int NumberOfCameras => DeviceCameras.Length;

        public static void GetCameraInfo(int cameraId, CameraInfo cameraInfo)
        {
            cameraInfo.Facing = DeviceCameras[cameraId].Facing;
            cameraInfo.Orientation = DeviceCameras[cameraId].Orientation;
        }

        /// <summary>Opens a camera; fails when it does not exist or is open already.</summary>
        public static Camera Open(int cameraId)
        {
            lock (open)
            {
                if (cameraId < 0 || cameraId >= DeviceCameras.Length || open.ContainsKey(cameraId))
                {
                    throw new Java.Lang.RuntimeException("Fail to connect to camera service");
                }
                return open[cameraId] = new Camera(cameraId);
            }
        }

        public Parameters GetParameters()
        {
            lock (this)
            {
                return Alive().parameters.Copy();
            }
        }

        public void SetParameters(Parameters value)
        {
            lock (this)
            {
                var p = Alive().parameters;
                if (value.IsSupported() && (!previewing || (value.width == p.width && value.height == p.height)))
                {
                    parameters = value.Copy();
                    return;
                }
            }
            throw new Java.Lang.RuntimeException("setParameters failed");
        }

        public void SetDisplayOrientation(int degrees)
        {
            if (degrees % 90 != 0 || degrees < 0 || degrees >= 360)
            {
                throw new Java.Lang.RuntimeException("set display orientation failed");
            }
        }

        public void SetPreviewTexture(SurfaceTexture surfaceTexture)
        {
            lock (this)
            {
                Alive().texture = surfaceTexture;
            }
        }

        public void StartPreview()
        {
            lock (this)
            {
                Alive().previewing = true;
            }
        }

        public void StopPreview()
        {
            lock (this)
            {
                Alive().previewing = false;
            }
        }

        /// <summary>Installs a callback receiving a new array per frame; null stops the callbacks and clears the buffer queue.</summary>
        public void SetPreviewCallback(IPreviewCallback cb) => SetCallback(cb, false);

        /// <summary>Installs a callback receiving frames in the queued buffers; null stops the callbacks and clears the queue.</summary>
        public void SetPreviewCallbackWithBuffer(IPreviewCallback cb) => SetCallback(cb, true);

        /// <summary>Queues a buffer for a preview frame.</summary>
        public void AddCallbackBuffer(byte[] callbackBuffer)
        {
            lock (this)
            {
                Alive().buffers.Enqueue(callbackBuffer);
            }
        }

        public void Release()
        {
            lock (open)
            {
                if (open.TryGetValue(id, out var camera) && camera == this)
                {
                    open.Remove(id);
                }
            }
            lock (this)
            {
                (released, previewing, callback) = (true, false, null);
                buffers.Clear();
            }
        }

        private void SetCallback(IPreviewCallback cb, bool useBuffers)
        {
            lock (this)
            {
                (Alive().callback, withBuffer) = (cb, useBuffers);
                if (cb == null)
                {
                    buffers.Clear();
                }
            }
        }

        private Camera Alive()
        {
            if (released)
            {
                throw new Java.Lang.RuntimeException("Camera is being used after Camera.release() was called");
            }
            return this;
        }

        // Device side (not part of Android): the camera's sensor delivers a preview frame (the bytes of one frame of the
        // preview size and format). The open camera copies it into the next queued buffer (or a new array when the callback
        // takes no buffers) and calls back on the main thread. Returns whether the frame was taken.
        public static bool DeliverPreviewFrame(int cameraId, byte[] frame)
        {
            Camera camera;
            lock (open)
            {
                open.TryGetValue(cameraId, out camera);
            }
            return camera != null && camera.Deliver(frame);
        }

        private bool Deliver(byte[] frame)
        {
            IPreviewCallback cb;
            byte[] data;
            lock (this)
            {
                cb = callback;
                if (released || !previewing || texture == null || cb == null)
                {
                    return false;
                }
                int length = parameters.width * parameters.height * ImageFormat.GetBitsPerPixel(parameters.PreviewFormat) / 8;
                if (frame.Length != length)
                {
                    throw new ArgumentException("A preview frame has " + length + " bytes.");
                }
                data = withBuffer ? (buffers.Count > 0 ? buffers.Dequeue() : null) : new byte[length];
                if (data == null || data.Length < length)
                {
                    return false;
                }
                Array.Copy(frame, data, length);
            }
            new Handler(Looper.MainLooper).Post(() =>
            {
                if (callback == cb)
                {
                    cb.OnPreviewFrame(data, this);
                }
            });
            return true;
        }
    }
}

namespace Android.Hardware.Display
{
    /// <summary>A virtual display mirroring a display into a surface.</summary>
    public class VirtualDisplay : Java.Lang.Object
    {
        internal VirtualDisplay(Android.Views.Display source, Android.Views.Surface surface)
        {
            Source = source;
            Surface = surface;
            surface.Producer = this;
        }

        /// <summary>Callbacks about the display's state.</summary>
        public abstract class Callback : Java.Lang.Object
        {
        }

        internal Android.Views.Display Source { get; }

        public Android.Views.Surface Surface { get; private set; }

        public void Release()
        {
            if (Surface != null && Surface.Producer == this)
            {
                Surface.Producer = null;
            }
            Surface = null;
        }
    }
}
