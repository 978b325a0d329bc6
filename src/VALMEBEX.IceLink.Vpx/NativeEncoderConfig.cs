/*
 * Holds the VPX encoder settings in a class laid out sequentially for marshaling, so the field
 * order and the fixed array lengths together make up the layout the native side receives. Each
 * scalar is one int, and each array is marshaled inline with the length given by one of the
 * constants. DeepCopy gives an independent instance, arrays included.
 */
using System;
using System.Runtime.InteropServices;

namespace VALMEBEX.IceLink.Vpx
{
	/// <summary>
	/// The VPX encoder configuration as the native encoder reads it: int fields in this order,
	/// arrays sized as libvpx's layer limits.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal class NativeEncoderConfig
	{
		/// <summary>
		/// These constants set the SizeConst of the arrays below, so changing one changes the
		/// marshaled size and the offset of every later field.
		/// </summary>
		public const int MaxSpatialLayers = 5;
		public const int MaxTemporalLayers = 5;
		public const int MaxTemporalPeriodicity = 16;
		public const int MaxLayers = 12;

		public int BitDepth = 8;
		public int InputBitDepth = 8;
		public int LagInFrames = 0;
		public int Threads = 1;
		public int DropFrameThreshold = 0;
		public int ResizeAllowed = 0;
		public int ScaledWidth = 0;
		public int ScaledHeight = 0;
		public int ResizeUpThreshold = 0;
		public int ResizeDownThreshold = 0;
		public int MinQuantizer = 2;
		public int MaxQuantizer = 56;
		public int UndershootPercentage = 100;
		public int OvershootPercentage = 15;
		public int Profile = 0;
		public int ErrorResilient = 1;
		/// <summary>
		/// With numerator 1 and denominator 1000 the time base is a thousandth of a second.
		/// </summary>
		public int TimebaseNumerator = 1;
		public int TimebaseDenominator = 1000;
		public int Usage = 0;
		public int EndUsage = 1;
		public int BufferSize = 1000;
		public int BufferInitialSize = 500;
		public int BufferOptimalSize = 600;
		public int Cpu = -6;
		public int KeyframeMode = 1;
		public int KeyframeMinDistance = 0;
		public int KeyframeMaxDistance = 3000;
		public int SpatialLayers = 1;
		/// <summary>
		/// Marshaled inline as exactly MaxSpatialLayers ints between SpatialLayers and
		/// SpatialTargetBitrate; the initializer gives the managed array that same length.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxSpatialLayers)]
		public int[] SpatialEnableAutoAltRef = new int[MaxSpatialLayers];
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxSpatialLayers)]
		public int[] SpatialTargetBitrate = new int[MaxSpatialLayers];
		public int TemporalLayers = 1;
		public int TemporalLayerMode = 0;
		public int TemporalPeriodicity = 0;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxTemporalLayers)]
		public int[] TemporalTargetBitrate = new int[MaxTemporalLayers];
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxTemporalLayers)]
		public int[] TemporalRateDecimator = new int[MaxTemporalLayers];
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxTemporalPeriodicity)]
		public int[] TemporalPattern = new int[MaxTemporalPeriodicity];
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxLayers)]
		public int[] LayerTargetBitrate = new int[MaxLayers];

		/// <summary>
		/// Copies the configuration, arrays included.
		/// </summary>
		public NativeEncoderConfig DeepCopy()
		{
			// MemberwiseClone copies the ints but leaves both instances sharing the same arrays,
			// so each array is cloned; otherwise setting copy.SpatialTargetBitrate[0] would change
			// the original's too.
			var copy = (NativeEncoderConfig)MemberwiseClone();
			copy.SpatialEnableAutoAltRef = (int[])SpatialEnableAutoAltRef.Clone();
			copy.SpatialTargetBitrate = (int[])SpatialTargetBitrate.Clone();
			copy.TemporalTargetBitrate = (int[])TemporalTargetBitrate.Clone();
			copy.TemporalRateDecimator = (int[])TemporalRateDecimator.Clone();
			copy.TemporalPattern = (int[])TemporalPattern.Clone();
			copy.LayerTargetBitrate = (int[])LayerTargetBitrate.Clone();
			return copy;
		}
	}
}
