namespace VALMEBEX.IceLink.Yuv
{
    /// <summary>
    /// Yuv filter mode values.
    /// </summary>
    public class FilterMode
    {
        /// <summary>
        /// No filter.
        /// </summary>
        public static int None
        {
            get
            {
                // These values reach the native scaler unchanged as its filter_mode argument (cast
                // to uint in Native.Scale), so they must match the native numbering.
                return (0);
            }
        }

        /// <summary>
        /// Linear filter.
        /// </summary>
        public static int Linear
        {
            get
            {
                return (1);
            }
        }

        /// <summary>
        /// Bilinear filter.
        /// </summary>
        public static int Bilinear
        {
            get
            {
                return (2);
            }
        }

        /// <summary>
        /// Box filter.
        /// </summary>
        public static int Box
        {
            get
            {
                return (3);
            }
        }
    }
}
