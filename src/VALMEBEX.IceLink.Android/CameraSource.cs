/*
 * Captures NV21 preview frames from an Android camera and raises them as video frames. The
 * constructor checks the camera permission, keeps the default display and hooks an orientation
 * listener that calls setRotation as the device turns. DoStart picks a camera input and opens it.
 * It applies the preview size, frame-rate range and focus mode nearest the config, queues ten
 * callback buffers and installs a preview callback that throttles, copies and dispatches each
 * frame. DoStop stops new frames, waits for one already in flight, then releases the camera. The
 * camera field is shared by the capture, orientation and stop paths, and cameraLock guards it
 * where callbacks touch it or it is released.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Android.Content;
using Android.Content.PM;
using Android.Hardware;
using Android.OS;
using Android.Runtime;
using Android.Views;
using VALMEBEX.IceLink.Android.UnmarshaledCamera;

namespace VALMEBEX.IceLink.Android
{
    /// <summary>
    /// A camera source.
    /// </summary>
    public class CameraSource : VideoSource
    {
        #region Fields

        /// <summary>
        /// Requested width, height and frame rate; DoStart reads it to choose the nearest supported
        /// preview size and fps range and to set the throttle interval.
        /// </summary>
        private VideoConfig config;
        /// <summary>
        /// Open camera while capturing, null otherwise; setRotation, the preview callback and the
        /// release paths take cameraLock before using or clearing it, so callbacks see either a
        /// live camera or null.
        /// </summary>
        private global::Android.Hardware.Camera camera;
        private CameraPreview preview;

        /// <summary>
        /// Elapsed-realtime milliseconds of the last frame passed on; -1 means none yet, so the
        /// first frame is never throttled.
        /// </summary>
        private long lastTimestamp = -1;
        /// <summary>
        /// Display rotation last applied by setRotation, as the integer value of
        /// SurfaceOrientation; -1 forces the next call to recompute, which DoStart relies on after
        /// opening the camera.
        /// </summary>
        private int lastRotation = -1;
        /// <summary>
        /// Minimum milliseconds between raised frames, 1000 / FrameRate; at 15 fps that is about
        /// 66.7 ms, so a camera delivering every 33 ms has roughly every other frame dropped.
        /// </summary>
        private float desiredFrameDuration;
        private DataBuffer threadData;
        private global::Android.Views.OrientationEventListener orientationEventListener;
        private global::Android.Views.Display defaultDisplay;
        private int selectedWidth;
        private int selectedHeight;
        /// <summary>
        /// Clockwise rotation in degrees, before the front-camera negation, stamped on each raised
        /// buffer so consumers can rotate the image.
        /// </summary>
        private int bufferOrientation;
        private ManagedCondition cameraLock = new ManagedCondition();
        /// <summary>
        /// Index of the camera in use, matching the SourceInput id; it defaults to 0, so the
        /// constructor's first setRotation reads camera 0's info.
        /// </summary>
        private int cameraId;
        /// <summary>
        /// Set only once DoStart has fully configured the camera and cleared first in DoStop;
        /// frames arriving while it is false are dropped.
        /// </summary>
        private volatile bool isCapturing;
        /// <summary>
        /// True from when a frame is accepted until its dispatched raise finishes; new frames are
        /// dropped meanwhile and DoStop polls it before releasing the camera.
        /// </summary>
        private volatile bool isRaising;

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the video config.
        /// </summary>
        public VideoConfig Config
        {
            get
            {
                return config;
            }
            set
            {
                config = value;
            }
        }

        /// <summary>
        /// Gets the camera.
        /// </summary>
        public global::Android.Hardware.Camera Camera
        {
            get
            {
                return camera;
            }
        }

        /// <summary>
        /// Gets the camera preview.
        /// </summary>
        public CameraPreview Preview
        {
            get
            {
                return preview;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Gets the available inputs.
        /// </summary>
        public override Future<SourceInput[]> GetInputs()
        {
            // Resolves at once with one input per camera index, in index order; each id is the
            // index as text, which DoStart parses back into cameraId.
            var promise = new Promise<SourceInput[]>();
            var results = new List<SourceInput>();

            var info = new global::Android.Hardware.Camera.CameraInfo();
            for (int ii = 0; ii < global::Android.Hardware.Camera.NumberOfCameras; ii++)
            {
                global::Android.Hardware.Camera.GetCameraInfo(ii, info);
                results.Add(SourceInputFromCameraInfo(info, ii));
            }

            promise.Resolve(results.ToArray());

            return promise;
        }

        /// <summary>
        /// Gets the front-facing camera input.
        /// </summary>
        public SourceInput FrontInput
        {
            get
            {
                var info = new global::Android.Hardware.Camera.CameraInfo();
                // Scans by index and returns the first front-facing camera, or null when there is
                // none.
                for (int ii = 0; ii < global::Android.Hardware.Camera.NumberOfCameras; ii++)
                {
                    global::Android.Hardware.Camera.GetCameraInfo(ii, info);
                    if (info.Facing == global::Android.Hardware.CameraFacing.Front)
                    {
                        return SourceInputFromCameraInfo(info, ii);
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Gets the rear-facing camera input.
        /// </summary>
        public SourceInput BackInput
        {
            get
            {
                var info = new global::Android.Hardware.Camera.CameraInfo();
                // Same scan as FrontInput but for the first back-facing camera.
                for (int ii = 0; ii < global::Android.Hardware.Camera.NumberOfCameras; ii++)
                {
                    global::Android.Hardware.Camera.GetCameraInfo(ii, info);
                    if (info.Facing == global::Android.Hardware.CameraFacing.Back)
                    {
                        return SourceInputFromCameraInfo(info, ii);
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// The id is the camera index as text and the name only records facing, so two cameras
        /// facing the same way share a name.
        /// </summary>
        private static SourceInput SourceInputFromCameraInfo(global::Android.Hardware.Camera.CameraInfo cameraInfo, int index)
        {
            string name;
            if (cameraInfo.Facing == global::Android.Hardware.CameraFacing.Front)
            {
                name = "Front-Facing Camera";
            }
            else
            {
                name = "Back-Facing Camera";
            }
            return new SourceInput(index.ToString(), name);
        }

        /// <summary>
        /// Gets the label.
        /// </summary>
        public override string Label
        {
            get
            {
                return "Android Camera Source";
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public CameraSource(CameraPreview preview, VideoConfig config)
            : base(VideoFormat.Nv21)
        {
            // The preview supplies the context used for the permission check, the window service
            // and the orientation listener.
            if (preview == null)
            {
                throw new Exception("Preview cannot be null.");
            }
            var context = preview.Context;
            if (context.CheckCallingOrSelfPermission(global::Android.Manifest.Permission.Camera) != Permission.Granted)
            {
                throw new Exception("Video capture permission has not been granted. Please add android.permission.CAMERA to your application manifest.");
            }
            this.preview = preview;
            this.config = config;

            // Keeps the default display so every later rotation check, from the listener or
            // DoStart, reads the same display.
            defaultDisplay = context.GetSystemService(Context.WindowService).JavaCast<IWindowManager>().DefaultDisplay;
            // Applies rotation once now; camera is still null here, so only the preview is
            // rotated.
            setRotation(defaultDisplay);
            // The listener fires on sensor orientation changes, but setRotation acts only when the
            // display rotation differs from lastRotation, so small tilts cost one comparison. It
            // is enabled in DoStart and disabled on stop or failure.
            orientationEventListener = new Events.OrientationEventListenerDelegate(context.ApplicationContext, global::Android.Hardware.SensorDelay.Normal, (o) =>
            {
                setRotation(defaultDisplay);
            });
        }

        #endregion

        #region Private

        /// <summary>
        /// Set the current rotation.
        /// </summary>
        public bool setRotation(global::Android.Views.Display display)
        {
            // Returns false without changes when the display rotation equals the last applied one.
            var displayRotation = display.Rotation;
            if ((int)displayRotation == lastRotation)
            {
                return false;
            }
            lastRotation = (int)displayRotation;

            var info = new global::Android.Hardware.Camera.CameraInfo();
            global::Android.Hardware.Camera.GetCameraInfo(cameraId, info);

            // Converts the display's quarter-turn value to degrees; any other value leaves 0.
            int degrees = 0;
            switch (displayRotation)
            {
                case SurfaceOrientation.Rotation0:
                    degrees = 0;
                    break;
                case SurfaceOrientation.Rotation90:
                    degrees = 90;
                    break;
                case SurfaceOrientation.Rotation180:
                    degrees = 180;
                    break;
                case SurfaceOrientation.Rotation270:
                    degrees = 270;
                    break;
            }

            int newRotation;
            // Combines the sensor's mounting orientation with the display rotation; the front case
            // is negated for the mirrored preview. Front, sensor 270, display Rotation0: buffer
            // (270+0)%360 = 270, display (360-270)%360 = 90. Back, sensor 90, display Rotation270:
            // (90-270+360)%360 = 180 for both.
            if (info.Facing == global::Android.Hardware.CameraFacing.Front)
            {
                newRotation = (info.Orientation + degrees) % 360;
                bufferOrientation = newRotation;
                newRotation = (360 - newRotation) % 360;
            }
            else
            {
                newRotation = (info.Orientation - degrees + 360) % 360;
                bufferOrientation = newRotation;
            }

            // camera may be null before DoStart opens it or after DoStop releases it; the preview
            // is rotated either way.
            lock (cameraLock)
            {
                if (camera != null)
                {
                    camera.SetDisplayOrientation(newRotation);
                }
            }
            preview.SetCameraRotation(newRotation);
            return true;
        }

        /// <summary>
        /// Handles the shared start logic.
        /// </summary>
        protected unsafe override Future<object> DoStart()
        {
            // The promise is settled from the dispatched work, so callers must wait on it before
            // Camera is usable.
            var promise = new Promise<object>();
            ManagedThread.Dispatch(() =>
            {
                try
                {
                    desiredFrameDuration = 1000f / config.FrameRate;
                    if (orientationEventListener.CanDetectOrientation())
                    {
                        orientationEventListener.Enable();
                    }
                    else
                    {
                        Log.Error("Orientation event listener cannot detect orientation changes!");
                    }

                    // Uses the chosen Input, then the first front camera, then the first back
                    // camera; the choice is written back to Input only after setup succeeds.
                    var input = Input;
                    if (input == null)
                    {
                        input = FrontInput;
                    }
                    if (input == null)
                    {
                        input = BackInput;
                    }
                    if (input == null)
                    {
                        throw new Exception("Device has no available cameras.");
                    }
                    cameraId = ParseAssistant.ParseIntegerValue(input.Id);

                    camera = global::Android.Hardware.Camera.Open(cameraId);
                    var param = camera.GetParameters();
                    // NV21 matches the VideoFormat given to the base constructor and the format
                    // stamped on every raised VideoBuffer.
                    param.PreviewFormat = global::Android.Graphics.ImageFormatType.Nv21;

                    // Picks the supported size with the smallest sum of width and height
                    // differences; ties keep the earlier entry because the test is strict. For a
                    // 640x480 config, 720x480 (sum 80) beats 640x360 (sum 120).
                    global::Android.Hardware.Camera.Size closestPreviewSize = null;
                    int minPreviewSizeDelta = -1;
                    foreach (var ps in param.SupportedPreviewSizes)
                    {
                        var widthDelta = Math.Abs(ps.Width - config.Width);
                        var heightDelta = Math.Abs(ps.Height - config.Height);
                        var totalDelta = widthDelta + heightDelta;
                        if (minPreviewSizeDelta == -1 || totalDelta < minPreviewSizeDelta)
                        {
                            closestPreviewSize = ps;
                            minPreviewSizeDelta = totalDelta;
                        }
                    }
                    if (closestPreviewSize == null)
                    {
                        throw new Exception("No supported preview size.");
                    }
                    selectedWidth = closestPreviewSize.Width;
                    selectedHeight = closestPreviewSize.Height;
                    param.SetPreviewSize(selectedWidth, selectedHeight);

                    // Android reports preview fps ranges in thousandths of a frame per second,
                    // hence the scaling by 1000. At 30 fps the target is 30000: [15000, 30000]
                    // scores 15000 and [30000, 30000] scores 0 and wins. With no ranges the camera
                    // default stays.
                    int[] closestPreviewFpsRange = null;
                    int minPreviewFpsRangeDelta = -1;
                    foreach (var fps in param.SupportedPreviewFpsRange)
                    {
                        var minFpsDelta = Math.Abs(fps[0] - config.FrameRate * 1000);
                        var maxFpsDelta = Math.Abs(fps[1] - config.FrameRate * 1000);
                        var totalDelta = minFpsDelta + maxFpsDelta;
                        if (minPreviewFpsRangeDelta == -1 || totalDelta < minPreviewFpsRangeDelta)
                        {
                            closestPreviewFpsRange = fps;
                            minPreviewFpsRangeDelta = totalDelta;
                        }
                    }

                    if (closestPreviewFpsRange != null)
                    {
                        param.SetPreviewFpsRange(closestPreviewFpsRange[0], closestPreviewFpsRange[1]);
                    }

                    // Continuous video autofocus is used when offered; otherwise the camera's
                    // default focus mode stays.
                    string focusMode = null;
                    foreach (var supportedFocusMode in param.SupportedFocusModes)
                    {
                        if (supportedFocusMode.Equals("continuous-video"))
                        {
                            focusMode = supportedFocusMode;
                        }
                    }
                    if (focusMode != null)
                    {
                        param.FocusMode = focusMode;
                    }

                    // The choices above take effect only with this call.
                    camera.SetParameters(param);

                    // One NV21 frame is width x height x 12 bits / 8, e.g. 640 x 480 x 12 / 8 =
                    // 460800 bytes.
                    var bufferSize = (param.PreviewSize.Width * param.PreviewSize.Height *
                                      global::Android.Graphics.ImageFormat.GetBitsPerPixel(param.PreviewFormat)) / 8;
                    // Ten buffers let the camera keep filling frames while earlier ones are
                    // copied; each is handed back after its callback.
                    for (uint bufferIndex = 0; bufferIndex < 10; bufferIndex++)
                    {
                        camera.AddCallbackBuffer(Java.Interop.JniEnvironment.Arrays.NewByteArray(bufferSize));
                    }

                    // Runs per preview frame with the raw Java byte array, not a marshaled managed
                    // copy; it copies the bytes into a pooled buffer and returns the Java array to
                    // the camera in the finally block.
                    camera.SetUnmarshaledPreviewCallback(new Events.UnmarshaledPreviewCallbackDelegate((cameraData) =>
                    {
                        try
                        {
                            // Only one frame is raised at a time; frames arriving while one is in
                            // flight are dropped, not queued.
                            if (isRaising)
                            {
                                return;
                            }
                            isRaising = true;
                            if (!isCapturing)
                            {
                                isRaising = false;
                                return;
                            }
                            long now = SystemClock.ElapsedRealtime();
                            // Drops the frame unless at least desiredFrameDuration ms have passed
                            // since the last accepted one.
                            if (lastTimestamp != -1 && now - lastTimestamp < desiredFrameDuration)
                            {
                                isRaising = false;
                                return;
                            }
                            lastTimestamp = now;

                            bool isCopy;
                            // Gets a pointer to the Java array's bytes, pinned or copied; this
                            // pointer use is why DoStart is unsafe.
                            var cameraDataPtr = Java.Interop.JniEnvironment.Arrays.GetByteArrayElements(cameraData, &isCopy);
                            var cameraDataIntPtr = new IntPtr(cameraDataPtr);

                            // The pooled buffer is sized from the Java array's length and freed in
                            // the dispatched finally after raising.
                            var buffer = DataBufferPool.Instance.Take(Java.Interop.JniEnvironment.Arrays.GetArrayLength(cameraData));
                            Marshal.Copy(cameraDataIntPtr, buffer.Data, buffer.Index, buffer.Length);

                            // Abort mode releases the elements without writing anything back,
                            // since the bytes were only read.
                            Java.Interop.JniEnvironment.Arrays.ReleaseByteArrayElements(cameraData, cameraDataPtr, Java.Interop.JniReleaseArrayElementsMode.Abort);

                            // Raising runs in dispatched work so the Java array can be returned at
                            // once; isRaising is cleared only when this work ends, on success or
                            // failure.
                            ManagedThread.Dispatch(() =>
                            {
                                try
                                {
                                    // bufferOrientation is read at raise time, so a rotation
                                    // change between capture and raise applies to this frame.
                                    var videoBuffer = new VideoBuffer(selectedWidth, selectedHeight, buffer, VideoFormat.Nv21);
                                    videoBuffer.Orientation = bufferOrientation;
                                    RaiseFrame(new VideoFrame(videoBuffer));
                                }
                                catch (Exception ex)
                                {
                                    Log.Error("Could not raise camera image.", ex);
                                }
                                finally
                                {
                                    isRaising = false;
                                    buffer.Free();
                                }
                            });
                        }
                        finally
                        {
                            // Returns the array to the camera's queue for reuse unless the camera
                            // has been released, in which case it is dropped.
                            lock (cameraLock)
                            {
                                if (camera != null)
                                {
                                    camera.AddCallbackBuffer(cameraData);
                                }
                            }
                        }
                    }));
                    // Input is recorded only after the callback is in place, so a failed start
                    // leaves it unchanged.
                    Input = input;

                    preview.SetCamera(camera);

                    // Resets the rotation cache so setRotation recomputes for the camera just
                    // opened, whose facing and mounting may differ from camera 0.
                    lastRotation = -1;
                    setRotation(defaultDisplay);
                    // Set last, so no frame is raised before the preview and rotation are set up.
                    isCapturing = true;
                    promise.Resolve(null);
                }
                catch (Exception ex)
                {
                    // Undoes partial setup: stops orientation updates, detaches the preview and
                    // releases the camera if it was opened, then rejects with the original error.
                    orientationEventListener.Disable();
                    preview.SetCamera(null);
                    lock (cameraLock)
                    {
                        if (camera != null)
                        {
                            camera.Release();
                            camera = null;
                        }
                    }
                    promise.Reject(ex);
                }
            });
            return promise;
        }

        /// <summary>
        /// Handles the shared stop logic.
        /// </summary>
        protected override Future<object> DoStop()
        {
            var promise = new Promise<object>();
            ManagedThread.Dispatch(() =>
            {
                try
                {
                    // Clearing this first makes the callback drop new frames; the loop then waits
                    // in 10 ms steps for a frame already dispatched to finish raising before the
                    // camera goes away.
                    isCapturing = false;
                    while (isRaising)
                    {
                        ManagedThread.Sleep(10);
                    }

                    // Detaches the preview, then releases the camera under cameraLock so the
                    // preview callback and setRotation see null afterwards.
                    preview.SetCamera(null);
                    if (camera != null)
                    {
                        camera.SetPreviewCallback(null);
                        lock (cameraLock)
                        {
                            camera.Release();
                            camera = null;
                        }
                    }
                    if (orientationEventListener != null)
                    {
                        orientationEventListener.Disable();
                    }
                    promise.Resolve(null);
                }
                catch (Exception ex)
                {
                    promise.Reject(ex);
                }
            });
            return promise;
        }

        #endregion
    }
}
