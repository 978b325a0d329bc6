/*
 * Shows I420 video in an Android layout by wrapping an OpenGLView in a FrameLayout container that
 * callers add to their UI. Constructors either build the view from a context or take one. Both
 * paths create the container on the main thread and wait for it. Each frame reaches RenderBuffer.
 * In Contain mode it resizes and positions the view inside the container whenever the container or
 * frame size changes, then it hands the buffer to the view. The scale is fixed by the view, and
 * mirroring is not offered.
 */
using System;
using Android.Util;
using Android.Views;
using Android.Content;
using Java.Nio;
using Android.Widget;

namespace VALMEBEX.IceLink.Android
{
    /// <summary>
    /// A hardware-accelerated video sink that uses OpenGL for rendering.
    /// </summary>
    /// <remarks>
    /// There are potential OpenGL context issues on Android devices which have to
    /// do with the system throwing away your OpenGL context, so you may see
    /// different devices behave differently.
    /// 
    /// The top suspect is methods like onPause in the GLSurfaceView or 
    /// the Surface Texture of a VideoView.
    /// 
    /// The other suspect is when the Android phone is powered off for a period of time
    /// while the context is using IceLink.
    /// </remarks>
    public class OpenGLSink : ViewSink<FrameLayout>
    {
        private OpenGLView _view;
        private FrameLayout _viewContainer;

        /// <summary>
        /// Container and frame sizes from the last layout pass; RenderBuffer recomputes the layout
        /// only when one of them differs.
        /// </summary>
        private int lastContainerWidth;
        private int lastContainerHeight;
        private int lastFrameWidth;
        private int lastFrameHeight;

        public override FrameLayout View => _viewContainer;

        public override LayoutScale ViewScale
        {
            get => _view.Scale;
            set
            {
                // Only the view's current scale is accepted; any other value throws, since the
                // scale is fixed when the view is built.
                if (value != _view.Scale)
                {
                    throw new System.Exception("View scale can not be changed.");
                }
            }
        }

        public override bool ViewMirror
        {
            get => false;
            set
            {
                if (value)
                {
                    throw new System.Exception("View mirroring is not currently supported.");
                }
            }
        }

        public override string Label => "Android OpenGL Sink";

        public OpenGLSink(Context context)
            : this(context, LayoutScale.Contain)
        {
        }

        public OpenGLSink(Context context, IVideoOutput input)
            : this(context, LayoutScale.Contain, input)
        {
        }

        public OpenGLSink(Context context, IVideoOutput[] inputs)
            : this(context, LayoutScale.Contain, inputs)
        {
        }

        public OpenGLSink(Context context, LayoutScale viewScale)
            : base(VideoFormat.I420)
        {
            // Sinks built without inputs are declared I420 directly, so they pass the format check
            // in Initialize.
            Initialize(context, viewScale);
        }

        public OpenGLSink(Context context, LayoutScale viewScale, IVideoOutput input)
            : base(input)
        {
            // Initialize throws unless the InputFormat set up by the base constructor is I420.
            Initialize(context, viewScale);
        }

        public OpenGLSink(Context context, LayoutScale viewScale, IVideoOutput[] inputs)
            : base(inputs)
        {
            Initialize(context, viewScale);
        }

        public OpenGLSink(OpenGLView view)
            : base(VideoFormat.I420)
        {
            Initialize(view);
        }

        public OpenGLSink(OpenGLView view, IVideoOutput input)
            : base(input)
        {
            Initialize(view);
        }

        public OpenGLSink(OpenGLView view, IVideoOutput[] inputs)
            : base(inputs)
        {
            Initialize(view);
        }

        private void Initialize(Context context, LayoutScale viewScale)
        {
            Utility.DispatchToMainThread(() =>
            {
                // The view is created with the application context, and forceSync makes the
                // constructor wait until the view and its container exist.
                Initialize(new OpenGLView(context.ApplicationContext, viewScale));
            }, true);
        }

        private void Initialize(OpenGLView view)
        {
            if(InputFormat.Name != VALMEBEX.IceLink.VideoFormat.I420Name)
            {
                throw new System.Exception("Input format must be I420.");
            }

            if (view == null)
            {
                throw new System.Exception("View cannot be null.");
            }

            Utility.DispatchToMainThread(() =>
            {
                _view = view;

                _viewContainer = new FrameLayout(_view.Context);
                // In Contain mode the view starts at 0×0 and gets its real size and margins from
                // RenderBuffer once frames arrive; other scales simply fill the container.
                var lp = ((_view.Scale == LayoutScale.Contain) ? new FrameLayout.LayoutParams(0, 0) : new FrameLayout.LayoutParams(FrameLayout.LayoutParams.MatchParent, FrameLayout.LayoutParams.MatchParent));
                _viewContainer.AddView(_view, lp);
            }, true);
        }

        protected override void DoProcessFrame(VideoFrame frame, VideoBuffer inputBuffer)
        {
            base.DoProcessFrame(frame, inputBuffer);
        }

        protected override void RenderBuffer(VideoBuffer buffer)
        {
            if (ViewScale == LayoutScale.Contain)
            {
                int containerWidth = _viewContainer.Width;
                int containerHeight = _viewContainer.Height;
                int frameWidth = buffer.Width;
                int frameHeight = buffer.Height;

                // Zero sizes, such as a container not yet laid out, skip the layout step, so the
                // view keeps its previous size; the frame is still rendered.
                if (containerWidth > 0 && containerHeight > 0 && frameWidth > 0 && frameHeight > 0)
                {
                    if (containerWidth != lastContainerWidth ||
                        containerHeight != lastContainerHeight ||
                        frameWidth != lastFrameWidth ||
                        frameHeight != lastFrameHeight)
                    {
                        lastContainerWidth = containerWidth;
                        lastContainerHeight = containerHeight;
                        lastFrameWidth = frameWidth;
                        lastFrameHeight = frameHeight;

                        // The scaled rectangle becomes the view's width, height and left and top
                        // margins within the container.
                        var frame = LayoutFrame.GetScaledFrame(ViewScale, containerWidth, containerHeight, frameWidth, frameHeight);

                        // Waiting for the main thread means the new layout parameters are set
                        // before this frame is passed to the view.
                        Utility.DispatchToMainThread(() =>
                        {
                            var lp = (FrameLayout.LayoutParams)_view.LayoutParameters;
                            lp.Width = frame.Width;
                            lp.Height = frame.Height;
                            lp.LeftMargin = frame.X;
                            lp.TopMargin = frame.Y;
                            _view.LayoutParameters = lp;
                        }, true);
                    }
                }
            }

            // Called for every buffer whatever the scale; in other modes the view fills the
            // container and does the scaling itself.
            _view.Render(buffer);
        }
    }
}
