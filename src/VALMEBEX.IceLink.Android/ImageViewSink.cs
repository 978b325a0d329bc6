using System;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace VALMEBEX.IceLink.Android
{
    /// <summary>
    /// An ImageView sink.
    /// </summary>
    public class ImageViewSink : ViewSink<ImageView>
    {
        #region Fields

        private ImageView _view;
        private bool _viewMirror;

        private LayoutScale _viewScale = LayoutScale.Letterbox;

        private LayoutScale _lastViewScale;
        private bool _lastViewMirror;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the ImageView that will render images.
        /// </summary>
        public override ImageView View
        {
            get
            {
                return _view;
            }
        }

        /// <summary>
        /// Gets or sets the view scale.
        /// </summary>
        public override LayoutScale ViewScale
        {
            get
            {
                return _viewScale;
            }
            set
            {
                _viewScale = value;
            }
        }

        /// <summary>
        /// Gets or sets the view mirror.
        /// </summary>
        public override bool ViewMirror
        {
            get
            {
                return _viewMirror;
            }
            set
            {
                _viewMirror = value;
            }
        }

        /// <summary>
        /// Gets the label.
        /// </summary>
        public override string Label
        {
            get
            {
                return "Android ImageView Sink";
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public ImageViewSink(Context context)
            : base(VideoFormat.Argb)
        {
            Initialize(context);
        }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public ImageViewSink(Context context, IVideoOutput input)
            : base(input)
        {
            Initialize(context);
        }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public ImageViewSink(Context context, IVideoOutput[] inputs)
            : base(inputs)
        {
            Initialize(context);
        }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public ImageViewSink(ImageView view)
            : base(VideoFormat.Argb)
        {
            Initialize(view);
        }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public ImageViewSink(ImageView view, IVideoOutput input)
            : base(input)
        {
            Initialize(view);
        }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public ImageViewSink(ImageView view, IVideoOutput[] inputs)
            : base(inputs)
        {
            Initialize(view);
        }

        private void Initialize(Context context)
        {
            // Android views must be created on the main thread, so the ImageView is built there
            // and _view is assigned from inside the dispatched action.
            Utility.DispatchToMainThread(() =>
            {
                Initialize(new ImageView(context));
            }, true);
        }
        private void Initialize(ImageView view)
        {
            // Only ARGB input can be shown. The constructors taking inputs get their format from
            // those inputs, so this rejects any non-ARGB output.
            if (InputFormat.Name != VideoFormat.ArgbName)
            {
                throw new Exception("Input format must be ARGB.");
            }
            if (view == null)
            {
                throw new Exception("View cannot be null.");
            }
            _view = view;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Handles the shared processing logic.
        /// </summary>
        /// <param name="frame">The incoming frame.</param>
        /// <param name="inputBuffer">The incoming frame buffer.</param>
        protected override void DoProcessFrame(VideoFrame frame, VideoBuffer inputBuffer)
        {
            base.DoProcessFrame(frame, inputBuffer);

            RenderBuffer(inputBuffer);
        }

        /// <summary>
        /// Renders the given buffer.
        /// </summary>
        /// <param name="buffer">The buffer to render.</param>
        protected override void RenderBuffer(VideoBuffer buffer)
        {
            // The buffer is converted on the main thread after this method returns, so it is kept
            // here and freed in the dispatched action once the bitmap has been made from it.
            buffer.Keep();

            Utility.DispatchToMainThread(() =>
            {
                RenderBitmap(ImageUtility.BufferToBitmap(buffer));
                buffer.Free();
            });
        }

        /// <summary>
        /// Renders the given bitmap.
        /// </summary>
        /// <param name="bitmap">The bitmap to render.</param>
        public void RenderBitmap(global::Android.Graphics.Bitmap bitmap)
        {
            // A null bitmap is ignored, and the view keeps showing the last image.
            if (bitmap != null)
            {
                // Read the fields once into locals, so that the value applied to the view and the
                // value recorded as last applied are always the same, even if a setter runs
                // meanwhile.
                var viewScale = _viewScale;
                // The scale type is set only when it changes, not on every frame. Any other value
                // changes nothing but is still recorded.
                if (viewScale != _lastViewScale)
                {
                    if (viewScale == LayoutScale.Letterbox)
                    {
                        _view.SetScaleType(ImageView.ScaleType.FitCenter);
                    }
                    else if (viewScale == LayoutScale.Crop)
                    {
                        _view.SetScaleType(ImageView.ScaleType.CenterCrop);
                    }
                    else if (viewScale == LayoutScale.None)
                    {
                        // None stretches the image to fill the view and ignores its aspect ratio.
                        _view.SetScaleType(ImageView.ScaleType.FitXy);
                    }
                    _lastViewScale = viewScale;
                }

                bool viewMirror = _viewMirror;
                if (viewMirror != _lastViewMirror)
                {
                    if (viewMirror)
                    {
                        // A horizontal scale of -1 mirrors the whole view around its pivot.
                        _view.ScaleX = -1;
                    }
                    else
                    {
                        _view.ScaleX = 1;
                    }
                    _lastViewMirror = viewMirror;
                }

                _view.SetImageBitmap(bitmap);
            }
        }

        #endregion
    }
}
