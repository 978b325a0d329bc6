using System;
using System.Text;
using System.Collections.Generic;

//========================================
// API Namespaces
//========================================

using Android.Media;
using VALMEBEX.IceLink.Vp8;
using Android.OS;

namespace VALMEBEX.IceLink.Android
{
    /// <summary>
    /// A utility class for the hardware coding API.
    /// </summary>
    public class MediaCodecUtility
    {
        /// <summary>
        /// Logs the available codecs.
        /// </summary>
        public static void LogAvailableCodecs()
        {
			// Writes one line for every codec and mime type pair, so a codec that supports several
			// types appears several times.
			foreach (MediaCodecInfo codecInfo in GetCodecInfos()) 
            {
                foreach (string type in codecInfo.GetSupportedTypes())
                {
                    Log.Info((codecInfo.IsEncoder ? "Encoder" : "Decoder") + " supported with mime-type '" + type + "' and codec name '" + codecInfo.Name + "'.");
                }
            }
        }

        /// <summary>
        /// Gets supported encoder infos.
        /// </summary>
        /// <param name="mimeType">The mime type.</param>
        /// <returns>Supported encoder infos.</returns>
        public static MediaCodecInfo[] GetEncoderInfos(string mimeType)
        {
            return GetCodecInfos(mimeType, -1, false, true);
        }

        /// <summary>
        /// Gets supported encoder infos.
        /// </summary>
        /// <param name="mimeType">The mime type.</param>
        /// <param name="colorFormat">The color format (look for MediaCodecCapabilities).</param>
        /// <returns>Supported encoder infos.</returns>
        public static MediaCodecInfo[] GetEncoderInfos(string mimeType, int colorFormat)
        {
            return GetCodecInfos(mimeType, colorFormat , false, true);
        }

        /// <summary>
        /// Gets supported encoder infos.
        /// </summary>
        /// <param name="mimeType">The mime type.</param>
        /// <param name="colorFormat">The kind of color format (look for MediaCodecCapabilities).</param>
        /// <param name="hardwareAcceleratedOnly">If only hardware accelerated codes shall be returned.</param>
        /// <returns>Supported encoder infos.</returns>
        public static MediaCodecInfo[] GetEncoderInfos(string mimeType, int colorFormat, bool hardwareAcceleratedOnly)
        {
            return GetCodecInfos(mimeType, colorFormat, hardwareAcceleratedOnly, true);
        }

        /// <summary>
        /// Gets supported decoder infos.
        /// </summary>
        /// <param name="mimeType">The mime type.</param>
        /// <returns>Supported decoder infos.</returns>
        public static MediaCodecInfo[] GetDecoderInfos(string mimeType)
        {
            return GetCodecInfos(mimeType, -1, false, false);
        }

        /// <summary>
        /// Gets supported decoder infos.
        /// </summary>
        /// <param name="mimeType">The mime type.</param>
        /// <param name="colorFormat">The color format (look for MediaCodecCapabilities).</param>
        /// <returns>Supported decoder infos.</returns>
        public static MediaCodecInfo[] GetDecoderInfos(string mimeType, int colorFormat)
        {
            return GetCodecInfos(mimeType, colorFormat , false, false);
        }

        /// <summary>
        /// Gets supported decoder infos.
        /// </summary>
        /// <param name="mimeType">The mime type.</param>
        /// <param name="colorFormat">The kind of color format (look for MediaCodecCapabilities).</param>
        /// <param name="hardwareAcceleratedOnly">If only hardware accelerated codes shall be returned.</param>
        /// <returns>Supported decoder infos.</returns>
        public static MediaCodecInfo[] GetDecoderInfos(string mimeType, int colorFormat, bool hardwareAcceleratedOnly)
        {
            return GetCodecInfos(mimeType, colorFormat, hardwareAcceleratedOnly, false);
        }

        /// <summary>
        /// Keeps codecs whose direction matches, then matches the mime type ignoring case. A
        /// negative colorFormat means no colour check. The result holds each codec at most once.
        /// </summary>
        private static MediaCodecInfo[] GetCodecInfos(string mimeType, int colorFormat, bool hardwareAcceleratedOnly, bool encoders)
        {
            List<MediaCodecInfo> infos = new List<MediaCodecInfo>();
			foreach (MediaCodecInfo codecInfo in GetCodecInfos())
            {
				bool add = false;
				if (codecInfo.IsEncoder == encoders)
                {
	                foreach (string type in codecInfo.GetSupportedTypes())
	                {
						if (type.ToLower() == mimeType.ToLower())
	                    {
							add = true;

							// add is always true here, so this simply replaces it with the
							// hardware check.
							if (hardwareAcceleratedOnly)
							{
								add = IsHardwareAccelerated(codecInfo);
							}

							// The shorter overloads pass -1 to skip this. The capabilities are
							// queried with the caller's mimeType spelling, not the matched type
							// string.
							if (colorFormat >= 0)
							{
								add = add && HasColorFormat(codecInfo, mimeType, (MediaCodecCapabilities)colorFormat);
							}

							if(add)
							{
								infos.Add(codecInfo);
								// Stops at the first matching type, so a codec that lists the same
								// mime type in two spellings is added only once.
								break;
							}
						}
					}
				}
			}
			// Returns an empty array, never null, when nothing matches.
			return infos.ToArray();
        }

        /// <summary>
        /// Determines if the MediaCodecInfo has the desired mime type.
        /// </summary>
        /// <param name="codecInfo">The info.</param>
        /// <param name="mimeType">Type of the mime.</param>
        /// <returns>Whether the mime type exists.</returns>
        public static bool HasMimeType (MediaCodecInfo codecInfo, string mimeType)
        {
            foreach (string supportedType in codecInfo.GetSupportedTypes())
            {
                if (supportedType.ToLower() == mimeType.ToLower()) 
                {
                    return true;
                }
            }
			return false;
        }

        /// <summary>
        /// Determines if the MediaCodec uses hardware acceleration.
        /// </summary>
        /// <param name="codecInfo">The codec info.</param>
        /// <returns>True if MediaCodec uses hardware acceleration, false otherwise.</returns>
        public static bool IsHardwareAccelerated(MediaCodecInfo codecInfo) 
        {
            // This is a case-sensitive substring test. Any codec whose name lacks "OMX.google"
            // counts as hardware accelerated.
            if (!codecInfo.Name.Contains("OMX.google"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Determines if the MediaCodecInfo supports the specific color format.
        /// </summary>
        /// <param name="codecInfo">The base info.</param>
        /// <param name="mimeType">The mime type.</param>
        /// <param name="colorFormat">The color format desired.</param>
        /// <returns>True if color format is supported.</returns>
        public static bool HasColorFormat (MediaCodecInfo codecInfo, string mimeType, MediaCodecCapabilities colorFormat)
        {
			foreach (int i in codecInfo.GetCapabilitiesForType(mimeType).ColorFormats)
            {
                if ((int)colorFormat == i)
                {
                    return true;
                }
            }
            return false;
        }

		private static MediaCodecInfo[] GetCodecInfos()
		{
			// Before Lollipop only the static, index-based MediaCodecList API exists. From
			// Lollipop the instance API is used with RegularCodecs, which lists the codecs suited
			// to ordinary buffer-to-buffer coding.
			if (Build.VERSION.SdkInt < BuildVersionCodes.Lollipop) {
				int count = MediaCodecList.CodecCount;
				MediaCodecInfo[] infos = new MediaCodecInfo[count];
				for (int i = 0; i < count; i++) {
					infos [i] = MediaCodecList.GetCodecInfoAt(i);
				}
				return infos;
			} else {
				MediaCodecList codecList = new MediaCodecList (MediaCodecListKind.RegularCodecs);
				return codecList.GetCodecInfos ();
			}
		}

        private static string GetTopLevelType(string mimeType) 
        {
			// The top-level type is the text before the first '/', so "video/avc" gives "video". A
			// string without '/', including an empty one, throws.
			int i = mimeType.IndexOf('/');
			if (i == -1)
			{
				throw new Exception("Invalid mime type: " + mimeType);
			}
            return mimeType.Substring(0, i);
        }

        /// <summary>
        /// Determines whether the mime type is audio.
        /// </summary>
        /// <param name="mimeType">The mime type.</param>
        /// <returns>True if the mime type is audio.</returns>
		public static bool IsAudio(string mimeType) 
		{
			// This is an exact, case-sensitive comparison, unlike the codec lookups above.
			return GetTopLevelType(mimeType) == MediaCodecMimeTypes.BaseTypeAudio;
        }

        /// <summary>
        /// Determines whether the mime type is video.
        /// </summary>
        /// <param name="mimeType">The mime type.</param>
        /// <returns>True if the mime type is video.</returns>
		public static bool IsVideo(string mimeType)
        {
			return GetTopLevelType(mimeType) == MediaCodecMimeTypes.BaseTypeVideo;
        }

		/// <summary>
		/// Gets the name of the format by a matching mime type.
		/// </summary>
		/// <param name="mimeType">The mime type.</param>
		/// <returns>Format name.</returns>
        public static string GetFormatName(string mimeType) 
        {
            // Uses exact string equality. Any other mime type, including one that differs only in
            // case, yields null.
            if (mimeType == MediaCodecMimeTypes.Pcm) 
            {
                return AudioFormat.PcmName;
            }
            if (mimeType == MediaCodecMimeTypes.Opus)
            {
                return AudioFormat.OpusName;
            }
            if (mimeType == MediaCodecMimeTypes.H264) 
            {
                return VideoFormat.H264Name;
            }
            if (mimeType == MediaCodecMimeTypes.Vp8) 
            {
                return VideoFormat.Vp8Name;
            }
            if (mimeType == MediaCodecMimeTypes.Vp9)
            {
                return VideoFormat.Vp9Name;
            }
            return null;
        }

		/// <summary>
		/// Gets the mime type by the given audio format.
		/// </summary>
		/// <param name="audioFormat">The audio format.</param>
		/// <returns>Mime type.</returns>
        public static string GetMimeType(AudioFormat audioFormat) 
        {
            // Formats other than PCM and Opus yield null.
            if (audioFormat.Name == AudioFormat.PcmName) 
            {
                return MediaCodecMimeTypes.Pcm;
            }
            if (audioFormat.Name == AudioFormat.OpusName) 
            {
                return MediaCodecMimeTypes.Opus;
            }
            return null;
        }

		/// <summary>
		/// Gets the mime type by the given video format.
		/// </summary>
		/// <param name="videoFormat">The video format.</param>
		/// <returns>Mime type.</returns>
        public static string GetMimeType(VideoFormat videoFormat) 
        {
            // Formats other than H.264, VP8 and VP9 yield null.
            if (videoFormat.Name == VideoFormat.H264Name) 
            {
                return MediaCodecMimeTypes.H264;
            }
            if (videoFormat.Name == VideoFormat.Vp8Name) 
            {
                return MediaCodecMimeTypes.Vp8;
            }
            if (videoFormat.Name == VideoFormat.Vp9Name)
            {
                return MediaCodecMimeTypes.Vp9;
            }
            return null;
        }

		/// <summary>
		/// Gets the color format for the video format.
		/// </summary>
		/// <param name="format">The video format (renderer or encoder).</param>
		/// <returns>Color format.</returns>
		public static MediaCodecCapabilities GetColorFormat(VideoFormat format)
		{
			// Matches on the format name only. Unlike GetMimeType, an unmapped format throws
			// instead of returning null.
			if (format.Name == VideoFormat.I420Name) {
				return MediaCodecCapabilities.Formatyuv420planar;
			}
			if (format.Name == VideoFormat.Nv21Name) {
				return MediaCodecCapabilities.Formatyuv420semiplanar;
			}
			if (format.Name == VideoFormat.BgrName) {
				return MediaCodecCapabilities.Format24bitbgr888;
			}
			if (format.Name == VideoFormat.RgbName) {
				return MediaCodecCapabilities.Format24bitrgb888;
			}
			if (format.Name == VideoFormat.BgraName) {
				return MediaCodecCapabilities.Format32bitbgra8888;
			}
			if (format.Name == VideoFormat.ArgbName) {
				return MediaCodecCapabilities.Format32bitargb8888;
			}
			throw new Exception("Unknown Color Format");
		}
    }
}
