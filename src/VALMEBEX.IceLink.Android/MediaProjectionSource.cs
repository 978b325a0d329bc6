/*
 * Captures the device's default display through a MediaProjection and raises it as frames of a
 * source declared as ARGB, at a fixed frame rate. DoStart runs on a dispatched thread. It sizes an
 * ImageReader to the display, mirrors the screen into it through a virtual display and starts a
 * separate capture thread. CaptureLoop then repeatedly takes the newest image, strips its row
 * padding, reorders the bytes of each pixel and raises the result. The capture thread and DoStop
 * share the isCapturing and isStopped flags: DoStop clears the first and waits for the loop to set
 * the second before releasing the display and reader the loop reads from.
 */
using System;
using System.Linq;
using Android.Graphics;
using Android.Content;
using Android.Media.Projection;
using Android.Runtime;
using Android.Util;
using Android.Media;
using Java.Nio;
using Java.Lang;
using Android.Views;
using Android.Hardware.Display;

namespace VALMEBEX.IceLink.Android
{
    /// <summary>
    /// A lossless software-based MediaProjection video source.
    /// Requires API level 21.
    /// </summary>
    public class MediaProjectionSource : VideoSource
    {
        public override string Label => "Android MediaProjection Source";

        private MediaProjection _projection;
        private Context _context;
        private int _frameRate;
        /// <summary>
        /// Filled with the display size in pixels by DoStart and read on each pass of the capture
        /// loop.
        /// </summary>
        private Point _size;
        private ImageReader _imageReader;
        private VirtualDisplay _virtualDisplay;
        /// <summary>
        /// Keeps the capture loop running while true; DoStop clears it to ask the loop to exit.
        /// </summary>
        private bool isCapturing;
        /// <summary>
        /// Starts true so that a DoStop with no running loop does not wait; DoStart clears it, and
        /// only the capture loop's exit sets it again.
        /// </summary>
        private bool isStopped = true;
        private Image latestImage;

        /// <summary>
        /// Creates a new instance of <see cref="MediaProjectionSource"/>.
        /// </summary>
        /// <param name="projection">The projection.</param>
        /// <param name="context">The Android context.</param>
        /// <param name="frameRate">The frame rate per second.</param>
        public MediaProjectionSource(MediaProjection projection, Context context, int frameRate)
            : base(VideoFormat.Argb)
        {
            _projection = projection;
            _context = context;
            _frameRate = frameRate;
            _size = new Point();
        }

        protected override Future<object> DoStart()
        {
            var promise = new Promise<object>();

            ManagedThread.Dispatch(() =>
            {
                try
                {
                    var metrics = new DisplayMetrics();
                    var windowManager = _context.GetSystemService(Context.WindowService).JavaCast<IWindowManager>();
                    var display = windowManager.DefaultDisplay;

                    display.GetMetrics(metrics);
                    display.GetSize(_size);

                    latestImage = null;

                    // The reader holds at most two images, so every acquired image must be closed,
                    // as the loop's finally block does, before more can be taken.
                    _imageReader = ImageReader.NewInstance(_size.X, _size.Y, (ImageFormatType)Format.Rgba8888, 2);

                    // The virtual display matches the display's pixel size and density and renders
                    // straight into the reader's surface, so images appear there without further
                    // calls.
                    _virtualDisplay = _projection.CreateVirtualDisplay("screencapture", _size.X, _size.Y, (int)metrics.DensityDpi, 0, _imageReader.Surface, null, null);
                    isCapturing = true;
                    isStopped = false;

                    //Start capture loop
                    new ManagedThread((th) =>
                    {
                        CaptureLoop(th);
                    }).Start();

                    promise.Resolve(null);
                }
                catch (System.Exception ex)
                {
                    promise.Reject(ex);
                }
            });

            return promise;
        }

        protected override Future<object> DoStop()
        {
            var promise = new Promise<object>();

            ManagedThread.Dispatch(() =>
            {
                try
                {
                    // The order matters here. The loop is stopped and awaited before the reader is
                    // closed and nulled, because the loop calls AcquireLatestImage on it each
                    // pass.
                    isCapturing = false;
                    while(!isStopped)
                    {
                        ManagedThread.Sleep(10);
                    }

                    if(_virtualDisplay != null)
                    {
                        _virtualDisplay.Release();
                        _virtualDisplay = null;
                    }

                    if (_imageReader != null)
                    {
                        _imageReader.Close();
                        _imageReader = null;
                    }

                    promise.Resolve(null);
                }
                catch (System.Exception ex)
                {
                    promise.Reject(ex);
                }
            });

            return promise;
        }

        private void CaptureLoop(ManagedThread thread)
        {
            while (isCapturing)
            {
                int rw = _size.X;
                int rh = _size.Y;

                long before = JavaSystem.NanoTime();

                if (rw > 0 && rh > 0)
                {
                    // Dimensions are rounded down to even values, so a display 1081 pixels wide
                    // yields frames 1080 pixels wide; the dropped column or row is simply not
                    // copied.
                    while (rw % 2 != 0)
                    {
                        rw--;
                    }
                    while (rh % 2 != 0)
                    {
                        rh--;
                    }

                    try
                    {
                        // AcquireLatestImage returns only the newest queued image, so images the
                        // loop was too slow for are skipped rather than queued; null means nothing
                        // new arrived since the last pass.
                        var image = _imageReader.AcquireLatestImage();
                        if (image != null)
                        {
                            try
                            {
                                var planes = image.GetPlanes();
                                if (planes != null && planes.Length == 1)
                                {
                                    var plane = planes[0];
                                    var buffer = plane.Buffer;

                                    // Row width in whole pixels including padding. For example, a
                                    // RowStride of 4352 bytes with a PixelStride of 4 gives 1088,
                                    // wider than a 1080-pixel screen.
                                    int w = plane.RowStride / plane.PixelStride;
                                    // the last row may end without its padding
                                    var pixels = new int[w * (rh - 1) + rw];
                                    buffer.AsIntBuffer().Get(pixels);
                                    // RGBA (0xRRGGBBAA read big-endian) to the ARGB SetPixels takes
                                    for (int i = 0; i < pixels.Length; i++)
                                    {
                                        // Rotating right by 8 bits moves the alpha byte to the
                                        // top, so 0x11223344 becomes 0x44112233.
                                        pixels[i] = (int)((uint)pixels[i] >> 8 | (uint)pixels[i] << 24);
                                    }

                                    var bitmap = Bitmap.CreateBitmap(rw, rh, Bitmap.Config.Argb8888);
                                    // Passing w as the stride makes SetPixels skip each row's
                                    // padding and copy only rw pixels per row.
                                    bitmap.SetPixels(pixels, 0, w, 0, 0, rw, rh);

                                    var videoBuffer = ImageUtility.BitmapToBuffer(bitmap);
                                    bitmap.Recycle();
                                    RaiseFrame(new VideoFrame(videoBuffer));
                                    // The video buffer is freed as soon as RaiseFrame returns, so
                                    // its data is only valid during that call.
                                    videoBuffer.DataBuffer.Free();
                                }
                            }
                            finally
                            {
                                // Closing hands the slot back to the two-image reader; it runs
                                // even when the plane layout is skipped or the conversion throws.
                                image.Close();

                                latestImage = null;
                            }
                        }
                    }
                    catch(System.Exception ex)
                    {
                        // A failed image is only logged, and the loop goes on with its next pass.
                        Log.Error("Could not raise screen image.", ex);
                    }
                }

                long after = JavaSystem.NanoTime();

                // Sleeps for what remains of one frame period. At 30 fps the period is 33.3 ms, so
                // 12 ms of work gives a 21 ms sleep, and work longer than the period gives 0.
                ManagedThread.Sleep(MathAssistant.Max(0, (int)((1000d / _frameRate) - ((after - before) / 1000000))));
            }
            // Tells the waiting DoStop that the loop no longer touches the reader.
            isStopped = true;
        }
    }
}
