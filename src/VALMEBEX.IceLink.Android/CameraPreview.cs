/*
 * Shows a legacy Camera preview on a TextureView inside a FrameLayout; the container is what
 * callers place in their layout through View. The texture starts at zero size, and
 * UpdateSurfaceSize later sizes and offsets it within the container from the LayoutScale and the
 * stored rotation. Preview starts once a camera has been given through SetCamera and the texture's
 * surface exists, whichever happens second. It stops when the surface is destroyed, a null camera
 * is set, or Dispose runs. _cameraLock serializes changes to the camera reference along with the
 * preview start and stop calls.
 */
using System;

using Android.Content;
using Android.Graphics;
using Android.Hardware;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace VALMEBEX.IceLink.Android
{
    public class CameraPreview
    {
        private LayoutScale _scale;
        private global::Android.Hardware.Camera _camera;
        private Context _context;
        private TextureView _cameraView;
        private ViewGroup _cameraViewContainer;

        public Context Context
        {
            get
            {
                return _context;
            }
        }

        public LayoutScale ViewScale
        {
            get
            {
                return _scale;
            }
            set
            {
                _scale = value;
            }
        }

        protected TextureView CameraView
        {
            get
            {
                return _cameraView;
            }
        }

        public View View
        {
            get
            {
                return _cameraViewContainer;
            }
        }

        /// <summary>
        /// Guards _camera in SetCamera, StartPreview and StopPreview, which are reached both from
        /// callers and from the surface callbacks.
        /// </summary>
        private object _cameraLock = new object();

        private bool muted;
        private int cameraRotation;

        public bool Muted
        {
            get
            {
                return muted;
            }
            set
            {
                // Hides the view by alpha instead of removing it, so the preview keeps running
                // while muted. The posted code reads muted when it runs, so rapid toggles end on
                // the latest value.
                if (muted != value)
                {
                    muted = value;
                    new Handler(Looper.MainLooper).Post(() =>
                    {
                        if(muted)
                        {
                            _cameraViewContainer.Alpha = 0.0F;
                        }
                        else
                        {
                            _cameraViewContainer.Alpha = 1.0F;
                        }
                    });
                }
            }
        }

        public CameraPreview(Context context, LayoutScale scale)
        {
            _scale = scale;

            if (context == null)
            {
                throw new Exception("Context cannot be null.");
            }
            // Views are built from the application context, not the context passed in.
            _context = context.ApplicationContext;
   
            Utility.DispatchToMainThread(() =>
            {
				_cameraView = new TextureView(_context);
				_cameraViewContainer = new FrameLayout(_context);
				
				//creating Frame Layout with width = 0 and height = 0 makes camera size equal to what camer video measurements.
				_cameraViewContainer.AddView(_cameraView, 
                                        new FrameLayout.LayoutParams(0, 0));

				// Layout changes trigger resizing, and the surface events start and stop the
				// preview.
				_cameraViewContainer.LayoutChange += OnLayoutChange;
				_cameraView.SurfaceTextureAvailable += OnSurfaceTextureAvailable;
				_cameraView.SurfaceTextureDestroyed += OnSurfaceTextureDestroyed;
            }, true);
        }

        public void SetCamera(global::Android.Hardware.Camera camera)
        {
            if (camera != null)
            {
                lock (_cameraLock)
                {
                    _camera = camera;
                    // If the surface already exists, the preview starts now. Otherwise only sizing
                    // runs, and OnSurfaceTextureAvailable starts the preview later.
                    var surface = _cameraView.SurfaceTexture;
                    if (surface != null)
                    {
                        StartPreview(surface);
                    }
                    else
                    {
                        UpdateSurfaceSize();
                    }
                }
            }
            else
            {
                // A null camera stops the current preview and clears the reference.
                StopPreview();
            }
        }

        public void OnSurfaceTextureAvailable(object sender, TextureView.SurfaceTextureAvailableEventArgs e)
        {
            StartPreview(e.Surface);
        }

        public void OnSurfaceTextureDestroyed(object sender, TextureView.SurfaceTextureDestroyedEventArgs e)
        {
            StopPreview();
        }

        public void OnLayoutChange(object sender, View.LayoutChangeEventArgs e)
        {
            // Recomputes only when the bounds actually move or resize.
            if (e.Left != e.OldLeft || e.Top != e.OldTop || e.Right != e.OldRight || e.Bottom != e.OldBottom)
            {
                UpdateSurfaceSize();
            }
        }

        protected void UpdateSurfaceSize()
        {
            Utility.DispatchToMainThread(() =>
            {
                try
                {
                    int width = 0;
                    int height = 0;

					// Sizes are tried in order: layout params, which are negative for match-parent
					// or wrap-content; then the current size; then the measured size. If the
					// result is still not positive, the update is skipped.
					ViewGroup.LayoutParams layoutParams = _cameraViewContainer.LayoutParameters;
					if (layoutParams != null)
					{
						width = layoutParams.Width;
						height = layoutParams.Height;
					}
					if (width < 0 || height < 0)
					{
						width = _cameraViewContainer.Width;
						height = _cameraViewContainer.Height;
					}
					if (width < 0 || height < 0)
					{
						width = _cameraViewContainer.MeasuredWidth;
						height = _cameraViewContainer.MeasuredHeight;
					}

                    if (width > 0 && height > 0 && _camera != null)
                    {
                        var cameraParams = _camera.GetParameters();
                        var cameraSize = cameraParams.PreviewSize;
                        int srcWidth = cameraSize.Width;
                        int srcHeight = cameraSize.Height;

                        if (srcWidth > 0 && srcHeight > 0)
                        {
                            // At 90 or 270 degrees the preview's sides are swapped, so a 640×480
                            // preview is fitted as 480×640.
                            if (cameraRotation % 180 != 0)
                            {
                                int tmp = srcWidth;
                                srcWidth = srcHeight;
                                srcHeight = tmp;
                            }

                            // The texture is offset to frame.X and frame.Y and takes the frame's
                            // size; the container keeps its own size.
                            var frame = LayoutFrame.GetScaledFrame(_scale, width, height, srcWidth, srcHeight);
                            _cameraView.SetX(frame.X);
                            _cameraView.SetY(frame.Y);
	                        var layoutParamsSurface = _cameraView.LayoutParameters;
	                        layoutParamsSurface.Width = frame.Width;
	                        layoutParamsSurface.Height = frame.Height;
	                        _cameraView.LayoutParameters = layoutParamsSurface;
                        }
                    }
                }
                catch(Exception ex)
                {
                    Log.Error("Could not update camera preview surface size.", ex);
                }
            });
        }

        public void SetCameraRotation(int cameraRotation)
        {
            // Only stored here; it applies at the next UpdateSurfaceSize, run by a layout change,
            // SetCamera or StartPreview.
            this.cameraRotation = cameraRotation;
        }

        protected void StartPreview(global::Android.Graphics.SurfaceTexture surface)
        {
            lock (_cameraLock)
            {
                if (_camera != null)
                {
                    try
                    {
                        // The texture must be attached before the preview starts. Errors are
                        // logged, not thrown, so callers get no failure signal.
                        _camera.SetPreviewTexture(surface);
                        _camera.StartPreview();
                        UpdateSurfaceSize();
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Could not start camera preview.", ex);
                    }
                }
            }
        }

        protected void StopPreview()
        {
            lock(_cameraLock)
            {
                if(_camera != null)
                {
                    try
                    {
                        _camera.StopPreview();
                        // The reference is cleared only when StopPreview succeeds. After the
                        // surface is destroyed, a camera must be set again before a new surface
                        // shows it.
                        _camera = null;
                    }
                    catch(Exception ex)
                    {
                        Log.Error("Could not stop camera preview.", ex);
                    }
                }
            }
        }

        public void Dispose()
        {
            // Stops the preview and drops the reference; the camera itself is not released here,
            // so its owner must still release it.
            StopPreview();
        }
    }
}
