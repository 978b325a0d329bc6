using System;
using System.Security;

namespace VALMEBEX.IceLink.Yuv
{
    /// <summary>
    /// Converts images to different <see cref="VideoFormat" />s.
    /// </summary>
    public class ImageConverter : VideoPipe
    {
        /// <summary>
        /// Created on the first frame and released in DoDestroy.
        /// </summary>
        private Native _YuvFM;
        private int _FilterMode;
        private double _Scale = 1.0;

        /// <summary>
        /// The pipe label.
        /// </summary>
        public override string Label
        {
            get
            {
                return "Image Converter";
            }
        }

        /// <summary>
        /// The scaling factor to apply when resizing images.
        /// </summary>
        public double Scale
        {
            get
            {
                return _Scale;
            }
            set
            {
                // Zero and negative factors are rejected. 1.0 keeps the size.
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
            get
            {
                return _FilterMode;
            }
            set
            {
                _FilterMode = value;
            }
        }

        /// <summary>
        /// Creates a image converter with the given output format.
        /// </summary>
        /// <param name="outputFormat">The output format to convert to.</param>
        public ImageConverter(VideoFormat outputFormat)
            : base(outputFormat)
        {
        }

        /// <summary>
        /// Creates a image converter with the given input and output formats.
        /// </summary>
        /// <param name="inputFormat">The input format to convert from.</param>
        /// <param name="outputFormat">The output format to convert to.</param>
        public ImageConverter(VideoFormat inputFormat, VideoFormat outputFormat)
            : base(inputFormat, outputFormat)
        {
        }

        /// <summary>
        /// Creates a image converter with the given input and output formats.
        /// </summary>
        /// <param name="input">The input to convert from.</param>
        /// <param name="outputFormat">The output format to convert to.</param>
        public ImageConverter(IVideoOutput input, VideoFormat outputFormat)
            : this(input.OutputFormat, outputFormat)
        {
            AddInput(input);
        }

        /// <summary>
        /// Creates a image converter with the given input and output formats.
        /// </summary>
        /// <param name="inputs">The input to convert from.</param>
        /// <param name="outputFormat">The output format to convert to.</param>
        public ImageConverter(IVideoOutput[] inputs, VideoFormat outputFormat)
            : this(inputs[0].OutputFormat, outputFormat)
        {
            // The input format is taken from the first element, so an empty array fails in the
            // constructor chain before this line.
            AddInputs(inputs);
        }

        /// <summary>
        /// Called every time a frame requires processing.
        /// </summary>
        protected override void DoProcessFrame(VideoFrame frame, VideoBuffer inputBuffer)
        {
            if (_YuvFM == null)
            {
                _YuvFM = new Native();
            }

            // Do nothing
            if (Scale == 1 && inputBuffer.Orientation == 0 && InputFormat.IsEquivalent(OutputFormat))
            {
                // Pass-through: with no scaling, no rotation and equivalent formats, the frame is
                // raised untouched.
                RaiseFrame(frame);
                return;
            }

            // Keep a reference to the buffer
            VideoBuffer buffer = inputBuffer;
            // Each step below frees the buffer it replaces, and the end frees what remains.
            // Exactly one Free therefore lands on inputBuffer, and this Keep is taken to balance
            // it.
            buffer.Keep();

            // Convert to I420
            buffer = DoConvertToI420(buffer);
            // A null from any native step drops the frame without raising it.
            if (buffer == null)
            {
                return;
            }

            // Read once, so both scale checks use the same value even if Scale changes during the
            // frame.
            double scale = Scale;

            // Scale on way down
            if (scale < 1)
            {
                // Shrinking before the rotation and enlarging after it means the rotation always
                // runs on the smaller image.
                buffer = DoScale(buffer, scale);
            }
            if (buffer == null)
            {
                return;
            }

            // Rotate
            buffer = DoRotate(buffer);
            if (buffer == null)
            {
                return;
            }

            // Scale on way up
            if (scale > 1)
            {
                buffer = DoScale(buffer, scale);
            }
            if (buffer == null)
            {
                return;
            }

            // Convert to output
            buffer = DoConvertToOutputFormat(buffer);

            if (buffer == null)
            {
                return;
            }
            
            // Add and raise
            frame.AddBuffer(buffer);
            RaiseFrame(frame);
            // The frame is raised before this pipe's reference to the result is released.
            buffer.Free();
        }

        private VideoBuffer DoRotate(VideoBuffer buffer)
        {
            // Rotate
            if (buffer.Orientation != 0)
            {
                VideoBuffer rotatedBuffer = _YuvFM.Rotate(buffer);
                buffer.Free();
                return (rotatedBuffer);
            }

            // No need to do anything
            return (buffer);
        }

        private VideoBuffer DoScale(VideoBuffer buffer, double scale)
        {
            // Scale
            if (scale != 1)
            {
                // Truncates, then rounds each side down to even, as I420 chroma is half size.
                // Example: 650x490 at 0.5 gives 325x245, then 324x244.
                int width = (int)(buffer.Width * scale);
                int height = (int)(buffer.Height * scale);
                width -= (width % 2);
                height -= (height % 2);
                VideoBuffer scaledBuffer = _YuvFM.Scale(buffer, width, height, FilterMode);
                if (scaledBuffer != null)
                {
                    // Orientation is copied so the rotation step still sees it on the scaled
                    // buffer.
                    scaledBuffer.Orientation = buffer.Orientation;
                }
                buffer.Free();
                return (scaledBuffer);
            }

            // No need to do anything
            return (buffer);
        }

        private VideoBuffer DoConvertToI420(VideoBuffer buffer)
        {
            // Already I420
            if (buffer.IsI420)
            {
                return (buffer);
            }

            int orientation = buffer.Orientation;
            // Orientation is zeroed for the conversion and moved onto the I420 result, which
            // leaves rotation to DoRotate.
            buffer.Orientation = 0;
            VideoBuffer fromBufferI420 = _YuvFM.ConvertToI420(buffer);
            if (fromBufferI420 != null)
            {
                fromBufferI420.Orientation = orientation;
            }
            buffer.Free();
            return (fromBufferI420);
        }

        private VideoBuffer DoConvertToOutputFormat(VideoBuffer buffer)
        {
            // Convert to output format
            if (!buffer.Format.Name.Equals(OutputFormat.Name, StringComparison.OrdinalIgnoreCase))
            {
                VideoBuffer toBuffer = _YuvFM.ConvertFromI420(buffer.ToPlanar(), OutputFormat);
                if (toBuffer != null)
                {
                    toBuffer.Orientation = buffer.Orientation;
                }
                buffer.Free();
                return (toBuffer);
            }

            // No need to do anything
            return (buffer);
        }

        /// <summary>
        /// Called when the pipe needs to be destroyed.
        /// </summary>
        protected override void DoDestroy()
        {
            // The null check lets DoDestroy run before any frame or more than once.
            if (_YuvFM != null)
            {
                _YuvFM.Destroy();
                _YuvFM = null;
            }
        }
    }
}
