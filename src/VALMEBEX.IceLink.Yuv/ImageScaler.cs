using System;
using System.Security;

namespace VALMEBEX.IceLink.Yuv
{
    /// <summary>
    /// Scales images.
    /// </summary>
    public class ImageScaler : VideoPipe
    {
        private Native _YuvFM;
        private double _Scale;

        /// <summary>
        /// The pipe label.
        /// </summary>
        public override string Label
        {
            get
            {
                return "Image Scaler";
            }
        }

        /// <summary>
        /// The amount of scaling.
        /// </summary>
        public double Scale
        {
            get
            {
                return _Scale;
            }
            set
            {
                if (value <= 0)
                {
                    throw new System.Exception("Scale must be greater than 0.0.");
                }
                _Scale = value;
            }
        }

        /// <summary>
        /// The Yuv filter mode to use.
        /// </summary>
        public int FilterMode
        {
            get;
            set;
        }

        /// <summary>
        /// Creates a image scaler with the given scale.
        /// </summary>
        /// <param name="scale">The scaling factor to apply when resizing images.</param>
        public ImageScaler(double scale)
            : base(VideoFormat.I420, VideoFormat.I420)
        {
            // Created eagerly here. DoDestroy releases it and clears the field.
            _YuvFM = new Native();
            Scale = scale;
            // By default no filter is set for scaling.
            FilterMode = VALMEBEX.IceLink.Yuv.FilterMode.None;
        }

        /// <summary>
        /// Creates a image scaler with the given scale.
        /// </summary>
        /// <param name="scale">The scaling factor to apply when resizing images.</param>
        /// <param name="input">The input source of video.</param>
        public ImageScaler(double scale, IVideoOutput input)
            : this(scale)
        {
            AddInput(input);
        }

        /// <summary>
        /// Creates a image scaler with the given scale.
        /// </summary>
        /// <param name="scale">The scaling factor to apply when resizing images.</param>
        /// <param name="inputs">The input sources of video.</param>
        public ImageScaler(double scale, IVideoOutput[] inputs)
            : this(scale)
        {
            AddInputs(inputs);
        }

        /// <summary>
        /// Called every time a frame requires processing.
        /// </summary>
        protected override void DoProcessFrame(VideoFrame frame, VideoBuffer inputBuffer)
        {
            double thisScale = Scale;
            // Truncates, then rounds down to even. Example: 1279x719 at 0.75 gives 959x539, then
            // 958x538.
            int width = (int)(inputBuffer.Width * thisScale);
            int height = (int)(inputBuffer.Height * thisScale);
            // Must be multiple of two.
            width -= (width % 2);
            height -= (height % 2);

            // Input and output are both I420 by the base constructor, so this only resizes. It
            // does no conversion or rotation.
            VideoBuffer scaledBuffer = _YuvFM.Scale(inputBuffer, width, height, FilterMode);
            // A null result drops the frame without raising it.
            if (scaledBuffer != null)
            {
                // Add and raise
                frame.AddBuffer(scaledBuffer);
                RaiseFrame(frame);
                // Only the scaled data is freed here, after the frame has been raised. inputBuffer
                // is not freed by this method.
                scaledBuffer.DataBuffer.Free();
            }
        }

        /// <summary>
        /// Called when the pipe needs to be destroyed.
        /// </summary>
        protected override void DoDestroy()
        {
            _YuvFM.Destroy();
            _YuvFM = null;
        }
    }
}
