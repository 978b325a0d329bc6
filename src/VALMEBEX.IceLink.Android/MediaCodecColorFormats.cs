using Android.Media;

namespace VALMEBEX.IceLink.Android
{
	/// <summary>
	/// A collection of surfaces known to work in current Android versions.
	/// </summary>
	public class MediaCodecColorFormats
    {
        /// <summary>
        /// I420.
        /// </summary>
        public const MediaCodecCapabilities I420 = MediaCodecCapabilities.Formatyuv420planar;

        /// <summary>
        /// Nv21.
        /// </summary>
        public const MediaCodecCapabilities Nv21 = MediaCodecCapabilities.Formatyuv420semiplanar;

        /// <summary>
        /// RGB.
        /// </summary>
        public const MediaCodecCapabilities Rgb = MediaCodecCapabilities.Format24bitrgb888;

        /// <summary>
        /// BGR.
        /// </summary>
        public const MediaCodecCapabilities Bgr = MediaCodecCapabilities.Format24bitbgr888;

        /// <summary>
        /// ARGB.
        /// </summary>
        public const MediaCodecCapabilities Argb = MediaCodecCapabilities.Format32bitargb8888;

        /// <summary>
        /// BGRA.
        /// </summary>
        public const MediaCodecCapabilities Bgra = MediaCodecCapabilities.Format32bitbgra8888;
    }
}
