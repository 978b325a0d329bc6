/*
 * Binds the libvpxfm library through P/Invoke and keeps one native encoder or decoder state per
 * instance, chosen at construction. Properties forward flags, the bitrate and the VP9 switch to
 * that state. Encode pins each managed plane array, hands native code the pointers with stride,
 * offset and length, and wraps the returned pointer with PullBuffer. Decode pins the encoded bytes
 * and splits the single returned buffer into planes. Destroy releases and zeroes the state, so it
 * comes last.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;

namespace VALMEBEX.IceLink.Vpx
{
	/// <summary>
	/// Skips the runtime security stack walk on each call into the library.
	/// </summary>
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal class Native
		: VALMEBEX.IceLink.Native
	{
		protected const string DllName = "libvpxfm";

		#region Properties

		/// <summary>
		/// After construction only one of these is nonzero and the other stays IntPtr.Zero. Destroy
		/// returns both to zero.
		/// </summary>
		private IntPtr _decoderState;
		private IntPtr _encoderState;
		/// <summary>
		/// Remembers the last Codec that was set, so the getter needs no native call.
		/// </summary>
		private bool _isVP9;

		#endregion

		#region Encoder Methods

		[DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr VpxFMEncoderCreate(AllocCallbackDelegate alloc_callback, ReleaseCallbackDelegate release_callback, ErrorLogCallbackDelegate error_log_callback, DebugLogCallbackDelegate debug_log_callback);

		[DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
		public static extern void VpxFMEncoderDestroy(IntPtr state);

		[DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr VpxFMEncoderEncodei420(
			IntPtr state,
			int width,
			int height,
			IntPtr[] plane_datas,
			int[] plane_strides,
			int[] plane_indexes,
			int[] plane_lengths,
			int[] encoded_length
		);

		[DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
		private static extern int VpxFMEncoderGetForceKeyFrame(IntPtr state);

		[DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
		private static extern void VpxFMEncoderSetForceKeyFrame(IntPtr state, int force_key_frame);

		public bool ForceKeyFrame
		{
			get
			{
				return VpxFMEncoderGetForceKeyFrame(_encoderState) != 0;
			}
			set
			{
				VpxFMEncoderSetForceKeyFrame(_encoderState, value ? 1 : 0);
			}
		}

		[DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
		private static extern int VpxFMEncoderGetBitrate(IntPtr state);

		[DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
		private static extern int VpxFMEncoderSetBitrate(IntPtr state, int bitrate);

		[DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
		private static extern void VpxFMEncoderSetVP9(IntPtr state, int setVP9);

		public Codec Codec
		{
			get { return _isVP9 ? Codec.Vp9 : Codec.Vp8; }
			set
			{
				// On a decoder instance the encoder state is zero, so the flag goes to the decoder
				// state instead. It must be set after the constructor has created the state.
				var isVP9 = (value == Codec.Vp9);
				_isVP9 = isVP9;
				if (_encoderState != IntPtr.Zero)
				{
					VpxFMEncoderSetVP9(_encoderState, isVP9 ? 1 : 0);
				}
				else
				{
					VpxFMDecoderSetVP9(_decoderState, isVP9 ? 1 : 0);
				}
			}
		}

		public int Bitrate
		{
			// Reads and writes the encoder state, so it is meant for encoder instances.
			get { return VpxFMEncoderGetBitrate(_encoderState); }
			set { VpxFMEncoderSetBitrate(_encoderState, value); }
		}

		[DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
		private static extern int VpxFMEncoderSetConfig(IntPtr state, NativeEncoderConfig config);

		#endregion

		#region Decoder Methods

		[DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr VpxFMDecoderCreate(AllocCallbackDelegate alloc_callback, ReleaseCallbackDelegate release_callback, ErrorLogCallbackDelegate error_log_callback, DebugLogCallbackDelegate debug_log_callback);

		[DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
		private static extern void VpxFMDecoderDestroy(IntPtr state);

		[DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr VpxFMDecoderDecode(
			IntPtr state,
			IntPtr encoded_data,
			int encoded_length,
			int[] width,
			int[] height,
			int[] plane_strides,
			int[] plane_indexes,
			int[] plane_lengths,
			int[] plane_count
		);

		[DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
		private static extern int VpxFMDecoderGetNeedsKeyFrame(IntPtr state);

		[DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
		private static extern void VpxFMDecoderSetNeedsKeyFrame(IntPtr state, int needs_key_frame);

		[DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
		private static extern void VpxFMDecoderSetVP9(IntPtr state, int setVP9);

		public bool NeedsKeyFrame
		{
			get { return VpxFMDecoderGetNeedsKeyFrame(_decoderState) != 0; }
			set { VpxFMDecoderSetNeedsKeyFrame(_decoderState, value ? 1 : 0); }
		}

		#endregion

		#region Common Methods

		public Native(bool encoder)
		{
			if (encoder)
			{
				// The base class supplies the allocation, release and logging callbacks that
				// native code calls back into.
				_encoderState = VpxFMEncoderCreate(AllocCallback, ReleaseCallback, ErrorLogCallback, DebugLogCallback);
				_decoderState = IntPtr.Zero;

				// A zero handle means native creation failed, so the constructor throws instead of
				// leaving an object it cannot use.
				if (_encoderState == IntPtr.Zero)
				{
					throw new Exception("Could not create VPX encoder.");
				}
			}
			else
			{
				_encoderState = IntPtr.Zero;
				_decoderState = VpxFMDecoderCreate(AllocCallback, ReleaseCallback, ErrorLogCallback, DebugLogCallback);

				if (_decoderState == IntPtr.Zero)
				{
					throw new Exception("Could not create VPX decoder.");
				}
			}
		}

		public void Destroy()
		{
			// Zeroing after release makes a repeated Destroy do nothing.
			if (IntPtr.Zero != _encoderState)
			{
				VpxFMEncoderDestroy(_encoderState);
				_encoderState = IntPtr.Zero;
			}

			if (IntPtr.Zero != _decoderState)
			{
				VpxFMDecoderDestroy(_decoderState);
				_decoderState = IntPtr.Zero;
			}
		}

		public int SetEncoderConfig(NativeEncoderConfig config)
		{
			// Only encoder instances accept a config. Encoder.SetCodecConfig treats a return of 0
			// as success.
			if (_encoderState == IntPtr.Zero)
			{
				throw new Exception("Not an encoder");
			}

			return VpxFMEncoderSetConfig(_encoderState, config);
		}

		#endregion

		#region VALMEBEX.IceLink.VideoEncoder

		public VideoBuffer Encode(VideoBuffer buffer, VideoFormat outputFormat)
		{
			// Holds one handle per plane. If pinning fails part way, the untouched default handles
			// throw on Free, and the empty catch skips them.
			var dataHandles = new GCHandle[buffer.DataBuffers.Length];
			try
			{
				// Sized for at most four planes, and unused slots stay zero.
				var pinnedPlanes = new IntPtr[4];
				var planeStrides = new int[4];
				var planeIndexes = new int[4];
				var planeLengths = new int[4];

				for (var i = 0; i < buffer.DataBuffers.Length; i++)
				{
					var dataBuffer = buffer.DataBuffers[i];
					// Pinning stops the garbage collector from moving the array while native code
					// reads through the raw pointer.
					var dataHandle = GCHandle.Alloc(dataBuffer.Data, GCHandleType.Pinned);
					dataHandles[i] = dataHandle;
					pinnedPlanes[i] = dataHandle.AddrOfPinnedObject();
					planeStrides[i] = buffer.Strides[i];
					// The offset is passed separately, so native code reads from the start of the
					// pinned array plus Index.
					planeIndexes[i] = dataBuffer.Index;
					planeLengths[i] = dataBuffer.Length;
				}

				var encodedLength = new int[1];

				// encodedLength is a one-element array that native code fills as an out value.
				var encodedPtr = VpxFMEncoderEncodei420(_encoderState, buffer.Width, buffer.Height, pinnedPlanes, planeStrides, planeIndexes, planeLengths, encodedLength);
				if (encodedPtr != IntPtr.Zero)
				{
					// PullBuffer turns the native result into a DataBuffer, which Encoder frees
					// after raising the frame.
					return new VideoBuffer(buffer.Width, buffer.Height, PullBuffer(encodedPtr), outputFormat);
				}
			}
			finally
			{
				foreach (var dataHandle in dataHandles)
				{
					try
					{
						dataHandle.Free();
					}
					catch { }
				}
			}
			return null;
		}

		#endregion

		#region VALMEBEX.IceLink.VideoDecoder

		public VideoBuffer Decode(VideoBuffer encodedBuffer, VideoFormat outputFormat)
		{
			// Only the first data buffer is decoded, so an encoded frame must arrive as one
			// contiguous buffer.
			var dataHandle = GCHandle.Alloc(encodedBuffer.DataBuffers[0].Data, GCHandleType.Pinned);
			try
			{
				var encodedData = dataHandle.AddrOfPinnedObject();

				var width = new int[1];
				var height = new int[1];
				var planeStrides = new int[4];
				var planeIndexes = new int[4];
				var planeLengths = new int[4];
				var planeCount = new int[1];

				// Adding Index to the pinned address gives native code the start of the slice, not
				// of the whole array.
				var decodedPtr = VpxFMDecoderDecode(_decoderState, encodedData + encodedBuffer.DataBuffers[0].Index, encodedBuffer.DataBuffers[0].Length, width, height, planeStrides, planeIndexes, planeLengths, planeCount);
				if (decodedPtr != IntPtr.Zero)
				{
					var decodedWidth = width[0];
					var decodedHeight = height[0];
					// Strides beyond planeCount stay 0.
					var decodedStrides = new int[planeStrides.Length];
					var dataBuffer = PullBuffer(decodedPtr);
					var count = planeCount[0];
					var decodedDataBuffers = new DataBuffer[count];
					// Planes lie back to back in the returned buffer, so lengths 100, 25 and 25
					// give subsets at offsets 0, 100 and 125.
					var lengthOffset = 0;
					for (var i = 0; i < count; i++)
					{
						decodedStrides[i] = planeStrides[i];
						decodedDataBuffers[i] = dataBuffer.Subset(lengthOffset, planeLengths[i]);
						lengthOffset += planeLengths[i];
					}
					return new VideoBuffer(decodedWidth, decodedHeight, decodedDataBuffers, outputFormat)
					{
						Strides = decodedStrides
					};
				}
			}
			catch (Exception ex)
			{
				// There are several fatal exceptions that can be thrown, and so a decoder could be stuck forever if it simply relied on
				// success paths to trigger the need for a keyframe. Here we request a keyframe when encountering an exception.
				Log.Error("Decode failed with exception. Attempting to recover with keyframe request.", ex);
				// Decoder reads this flag right after Decode returns and sends a keyframe request.
				NeedsKeyFrame = true;
			}
			finally
			{
				try
				{
					dataHandle.Free();
				}
				catch { }
			}

			// Returns null on a zero native pointer or after an exception.
			return null;
		}

		#endregion
	}
}
