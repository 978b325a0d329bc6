/*
 * Wraps the native libyuvfm library so that frames can be converted to I420, rotated, scaled and
 * converted back out of I420. One native state handle is created per instance and passed to every
 * call, so an instance is constructed, used for any number of operations, and then released once
 * with Destroy. Each operation pins the managed byte arrays of every input plane, hands the native
 * code parallel arrays of plane pointers, strides, offsets and lengths, then unpins them. The
 * native result comes back as one pointer that PullBuffer turns into a DataBuffer, plus up to
 * three plane lengths used to split it into Y, U and V subsets. Any failure or exception yields
 * null instead of a buffer.
 */
using System;
using System.Security;
using System.Runtime.InteropServices;

namespace VALMEBEX.IceLink.Yuv
{
    /// <summary>
    /// Tells the runtime to skip the code access security stack walk it would otherwise do on each
    /// call into unmanaged code; the calls below run once per plane operation on every frame.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    class Native : VALMEBEX.IceLink.Native
    {
        /// <summary>
        /// Library name that every DllImport below binds to; the platform loader resolves it to the
        /// actual shared library file.
        /// </summary>
        protected const string DllName = "libyuvfm";

        #region Extern Functions

        /// <summary>
        /// The four callbacks come from the base Native class, so the native side allocates,
        /// releases and logs through managed code; the returned pointer is the state handle stored
        /// in _State.
        /// </summary>
        [DllImport(DllName, EntryPoint = "YuvFMCreate", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern IntPtr YuvFMCreate(VALMEBEX.IceLink.Native.AllocCallbackDelegate alloc_callback, VALMEBEX.IceLink.Native.ReleaseCallbackDelegate release_callback, VALMEBEX.IceLink.Native.ErrorLogCallbackDelegate error_log_callback, VALMEBEX.IceLink.Native.DebugLogCallbackDelegate debug_log_callback);
        [DllImport(DllName, EntryPoint = "YuvFMDestroy", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern IntPtr YuvFMDestroy([In] IntPtr state);
        /// <summary>
        /// The plane arrays are parallel and plane_count gives their length; the native side fills
        /// dst_length_array with the byte length of each output plane, and fourcc identifies the
        /// source pixel layout.
        /// </summary>
        [DllImport(DllName, EntryPoint = "YuvFMConvertToi420", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern IntPtr YuvFMConvertToi420([In] IntPtr state, uint width, uint height, uint rotate, IntPtr[] plane_datas, uint[] plane_strides, uint[] plane_indexes, uint[] plane_lengths, uint plane_count, [Out] uint[] dst_length_array, uint fourcc);
        [DllImport(DllName, EntryPoint = "YuvFMI420Rotate", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern IntPtr YuvFMI420Rotate([In] IntPtr state, uint width, uint height, uint rotate, IntPtr[] plane_datas, uint[] plane_strides, uint[] plane_indexes, uint[] plane_lengths, uint plane_count, [Out] uint[] dst_length_array);
        [DllImport(DllName, EntryPoint = "YuvFMConvertFromI420", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern IntPtr YuvFMConvertFromI420([In] IntPtr state, uint width, uint height, [In] IntPtr[] plane_datas, uint[] plane_strides, uint[] plane_indexes, uint[] plane_lengths, uint plane_count, [Out] uint[] dst_length_array, uint fourcc);
        /// <summary>
        /// filter_mode receives one of the FilterMode values, 0 to 3, cast to uint.
        /// </summary>
        [DllImport(DllName, EntryPoint = "YuvFMScalei420", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern IntPtr YuvFMScalei420([In] IntPtr state, uint width, uint height, uint width_scaled, uint height_scaled, uint filter_mode, [In] IntPtr[] plane_datas, uint[] plane_strides, uint[] plane_indexes, uint[] plane_lengths, uint plane_count, [Out] uint[] dst_length_array);

        #endregion

        /// <summary>
        /// Native state handle from YuvFMCreate; IntPtr.Zero once Destroy has run.
        /// </summary>
        private IntPtr _State;

        public Native()
        {
            // Passing the callbacks at creation means every later call on this instance shares the
            // same allocator and loggers.
            _State = YuvFMCreate(VALMEBEX.IceLink.Native.Alloc64Callback, VALMEBEX.IceLink.Native.ReleaseCallback, VALMEBEX.IceLink.Native.ErrorLogCallback, VALMEBEX.IceLink.Native.DebugLogCallback);
        }

        /// <summary>
        /// Releases the native state at most once; zeroing _State makes further Destroy calls do
        /// nothing.
        /// </summary>
        public void Destroy()
        {
            if (_State != IntPtr.Zero)
            {
                YuvFMDestroy(_State);
                _State = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Converts any supported input layout to I420, applying the buffer's orientation on the
        /// way; ImageConverter clears Orientation to 0 before calling, so from that caller the size
        /// is never swapped here.
        /// </summary>
        public VideoBuffer ConvertToI420(VideoBuffer fromBuffer)
        {
            uint numBuffers = (uint)fromBuffer.DataBuffers.Length;
            // One pin handle per input plane, kept so each can be released after the native call.
            var pinnedBuffers = new GCHandle[numBuffers];
            try
            {
                var planeData = new IntPtr[numBuffers];
                var planeStrides = new uint[numBuffers];
                var planeIndexes = new uint[numBuffers];
                var planeLengths = new uint[numBuffers];
                for (int index = 0; index < fromBuffer.DataBuffers.Length; index++)
                {
                    var planeBuffer = fromBuffer.DataBuffers[index];
                    // Pinning stops the garbage collector from moving the array while native code
                    // reads it through the raw address.
                    var pinnedBuffer = GCHandle.Alloc(planeBuffer.Data, GCHandleType.Pinned);
                    pinnedBuffers[index] = pinnedBuffer;
                    planeData[index] = pinnedBuffer.AddrOfPinnedObject();
                    // Strides are read by the same index as DataBuffers, so Strides must have at
                    // least as many entries as there are planes.
                    planeStrides[index] = (uint)fromBuffer.Strides[index];
                    // AddrOfPinnedObject points at the start of the whole array, so the plane's
                    // own offset inside that array is passed separately.
                    planeIndexes[index] = (uint)planeBuffer.Index;
                    planeLengths[index] = (uint)planeBuffer.Length;
                }
                // Three slots because the I420 result always has a Y, a U and a V plane.
                var dstLengthArray = new uint[3];
                IntPtr toBufferPointer = YuvFMConvertToi420(_State, (uint)fromBuffer.Width, (uint)fromBuffer.Height, (uint)fromBuffer.Orientation, planeData, planeStrides, planeIndexes, planeLengths, numBuffers, dstLengthArray, (uint)fromBuffer.Format.FourCC);
                // Unpinning only after the native call returns keeps every plane address valid for
                // the whole call.
                for (int index = 0; index < numBuffers; index++)
                {
                    pinnedBuffers[index].Free();
                }
                // A zero pointer means the native side produced nothing, and the method falls
                // through to return null.
                if (toBufferPointer != IntPtr.Zero)
                {
                    DataBuffer toBufferData = PullBuffer(toBufferPointer);
                    if (toBufferData != null)
                    {
                        // Two extra Keep calls on the pulled block come before it is split into
                        // three plane subsets.
                        toBufferData.Keep();
                        toBufferData.Keep();
                        // The planes sit back to back in one block; if the native side reports
                        // lengths {307200, 76800, 76800}, the subsets are Y at 0 for 307200 bytes,
                        // U at 307200 for 76800 bytes and V at 384000 for 76800 bytes.
                        DataBuffer[] toBufferDatas = new DataBuffer[] { toBufferData.Subset(0, (int)dstLengthArray[0]), toBufferData.Subset((int)dstLengthArray[0], (int)dstLengthArray[1]), toBufferData.Subset((int)(dstLengthArray[0] + dstLengthArray[1]), (int)dstLengthArray[2]) };

                        // Create
                        VideoFormat toFormat = fromBuffer.Format.Clone();
                        // The cloned format keeps the source's other settings and changes only its
                        // name, since the data is now I420.
                        toFormat.Name = VideoFormat.I420Name; // Set to I420
                        // A quarter or three-quarter turn swaps the dimensions; a 640x480 source
                        // at 90 becomes a 480x640 buffer with strides {480, 240, 240}.
                        if(fromBuffer.Orientation == 90 || fromBuffer.Orientation == 270)
                        {
                            VideoBuffer toBuffer = new VideoBuffer(fromBuffer.Height, fromBuffer.Width, toBufferDatas, toFormat);
                            toBuffer.Strides = new int[] { fromBuffer.Height, fromBuffer.Height/2, fromBuffer.Height / 2};
                            return (toBuffer);
                        }
                        else
                        {
                            VideoBuffer toBuffer = new VideoBuffer(fromBuffer.Width, fromBuffer.Height, toBufferDatas, toFormat);
                            toBuffer.Strides = new int[] { fromBuffer.Width, fromBuffer.Width/2, fromBuffer.Width / 2};
                            return (toBuffer);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged with their stack trace rather than thrown, so callers see
                // only a null result.
                Log.Error(ex.Message + ex.StackTrace);
            }
            return (null);
        }

        public VideoBuffer ConvertFromI420(VideoBuffer fromBuffer, VideoFormat toFormat)
        {
            uint numBuffers = (uint)fromBuffer.DataBuffers.Length;
            var pinnedBuffers = new GCHandle[numBuffers];
            try
            {
                var planeData = new IntPtr[numBuffers];
                var planeStrides = new uint[numBuffers];
                var planeIndexes = new uint[numBuffers];
                var planeLengths = new uint[numBuffers];
                for (int index = 0; index < fromBuffer.DataBuffers.Length; index++)
                {
                    var planeBuffer = fromBuffer.DataBuffers[index];
                    var pinnedBuffer = GCHandle.Alloc(planeBuffer.Data, GCHandleType.Pinned);
                    pinnedBuffers[index] = pinnedBuffer;
                    planeData[index] = pinnedBuffer.AddrOfPinnedObject();
                    planeStrides[index] = (uint)fromBuffer.Strides[index];
                    planeIndexes[index] = (uint)planeBuffer.Index;
                    planeLengths[index] = (uint)planeBuffer.Length;
                }
                var dstLengthArray = new uint[3];
                // Here the fourcc is the target format's, telling the native side which layout to
                // produce from the I420 planes.
                IntPtr toBufferPointer = YuvFMConvertFromI420(_State, (uint)fromBuffer.Width, (uint)fromBuffer.Height, planeData, planeStrides, planeIndexes, planeLengths, numBuffers, dstLengthArray, (uint)toFormat.FourCC);
                for (int index = 0; index < numBuffers; index++)
                {
                    pinnedBuffers[index].Free();
                }
                if (toBufferPointer != IntPtr.Zero)
                {
                    DataBuffer toBufferData = PullBuffer(toBufferPointer);
                    if (toBufferData != null)
                    {
                        // The output stays as one undivided DataBuffer with the source dimensions
                        // and the requested format; no strides are set on it.
                        return (new VideoBuffer(fromBuffer.Width, fromBuffer.Height, toBufferData, toFormat));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.StackTrace);
            }
            return (null);
        }

        /// <summary>
        /// Rotates an I420 buffer by its Orientation; ImageConverter frees the input and keeps the
        /// returned buffer, whose Orientation it does not reset.
        /// </summary>
        public VideoBuffer Rotate(VideoBuffer fromBuffer)
        {
            uint numBuffers = (uint)fromBuffer.DataBuffers.Length;
            var pinnedBuffers = new GCHandle[numBuffers];
            try
            {
                var planeData = new IntPtr[numBuffers];
                var planeStrides = new uint[numBuffers];
                var planeIndexes = new uint[numBuffers];
                var planeLengths = new uint[numBuffers];
                for (int index = 0; index < fromBuffer.DataBuffers.Length; index++)
                {
                    var planeBuffer = fromBuffer.DataBuffers[index];
                    var pinnedBuffer = GCHandle.Alloc(planeBuffer.Data, GCHandleType.Pinned);
                    pinnedBuffers[index] = pinnedBuffer;
                    planeData[index] = pinnedBuffer.AddrOfPinnedObject();
                    planeStrides[index] = (uint)fromBuffer.Strides[index];
                    planeIndexes[index] = (uint)planeBuffer.Index;
                    planeLengths[index] = (uint)planeBuffer.Length;
                }
                var dstLengthArray = new uint[3];
                // The orientation value is passed straight through as the rotation amount, for
                // example 90, 180 or 270.
                IntPtr toBufferPointer = YuvFMI420Rotate(_State, (uint)fromBuffer.Width, (uint)fromBuffer.Height, (uint)fromBuffer.Orientation, planeData, planeStrides, planeIndexes, planeLengths, numBuffers, dstLengthArray);
                for (int index = 0; index < numBuffers; index++)
                {
                    pinnedBuffers[index].Free();
                }
                if (toBufferPointer != IntPtr.Zero)
                {
                    DataBuffer toBufferData = PullBuffer(toBufferPointer);
                    toBufferData.Keep();
                    toBufferData.Keep();
                    if (toBufferData != null)
                    {
                        DataBuffer[] toBufferDatas = new DataBuffer[] { toBufferData.Subset(0, (int)dstLengthArray[0]), toBufferData.Subset((int)dstLengthArray[0], (int)dstLengthArray[1]), toBufferData.Subset((int)(dstLengthArray[0] + dstLengthArray[1]), (int)dstLengthArray[2]) };

                        // Create
                        VideoFormat toFormat = fromBuffer.Format.Clone();
                        // Unlike the conversions, the cloned format keeps its name, since rotation
                        // leaves the layout as I420.
                        if (fromBuffer.Orientation == 90 || fromBuffer.Orientation == 270)
                        {
                            VideoBuffer toBuffer = new VideoBuffer(fromBuffer.Height, fromBuffer.Width, toBufferDatas, toFormat);
                            toBuffer.Strides = new int[] { fromBuffer.Height, fromBuffer.Height/2, fromBuffer.Height / 2 };
                            return (toBuffer);
                        }
                        else
                        {
                            VideoBuffer toBuffer = new VideoBuffer(fromBuffer.Width, fromBuffer.Height, toBufferDatas, toFormat);
                            toBuffer.Strides = new int[] { fromBuffer.Width, fromBuffer.Width/2, fromBuffer.Width / 2 };
                            return (toBuffer);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.StackTrace);
            }
            return (null);
        }

        /// <summary>
        /// Resizes an I420 buffer to exactly toWidth by toHeight; both callers round the size down
        /// to even numbers first, so the chroma strides below divide evenly.
        /// </summary>
        public VideoBuffer Scale(VideoBuffer fromBuffer, int toWidth, int toHeight, int filterMode)
        {
            uint numBuffers = (uint)fromBuffer.DataBuffers.Length;
            var pinnedBuffers = new GCHandle[numBuffers];
            try
            {
                var planeData = new IntPtr[numBuffers];
                var planeStrides = new uint[numBuffers];
                var planeIndexes = new uint[numBuffers];
                var planeLengths = new uint[numBuffers];
                for (int index = 0; index < fromBuffer.DataBuffers.Length; index++)
                {
                    var planeBuffer = fromBuffer.DataBuffers[index];
                    var pinnedBuffer = GCHandle.Alloc(planeBuffer.Data, GCHandleType.Pinned);
                    pinnedBuffers[index] = pinnedBuffer;
                    planeData[index] = pinnedBuffer.AddrOfPinnedObject();
                    planeStrides[index] = (uint)fromBuffer.Strides[index];
                    planeIndexes[index] = (uint)planeBuffer.Index;
                    planeLengths[index] = (uint)planeBuffer.Length;
                }
                var dstLengthArray = new uint[3];
                // Source and target sizes are both passed, letting the native side derive the
                // scaling ratio itself.
                IntPtr toBufferPointer = YuvFMScalei420(_State, (uint)fromBuffer.Width, (uint)fromBuffer.Height, (uint)toWidth, (uint)toHeight, (uint)filterMode, planeData, planeStrides, planeIndexes, planeLengths, numBuffers, dstLengthArray);
                for (int index = 0; index < numBuffers; index++)
                {
                    pinnedBuffers[index].Free();
                }
                if (toBufferPointer != IntPtr.Zero)
                {
                    DataBuffer toBufferData = PullBuffer(toBufferPointer);
                    toBufferData.Keep();
                    toBufferData.Keep();
                    if (toBufferData != null)
                    {
                        DataBuffer[] toBufferDatas = new DataBuffer[] { toBufferData.Subset(0, (int)dstLengthArray[0]), toBufferData.Subset((int)dstLengthArray[0], (int)dstLengthArray[1]), toBufferData.Subset((int)(dstLengthArray[0] + dstLengthArray[1]), (int)dstLengthArray[2]) };

                        // Create
                        VideoFormat toFormat = fromBuffer.Format.Clone();
                        toFormat.Name = VideoFormat.I420Name; // Set to I420
                        // Dimensions come from the requested size, not the source, so a 640x480
                        // buffer scaled by 0.5 becomes 320x240.
                        VideoBuffer toBuffer = new VideoBuffer(toWidth, toHeight, toBufferDatas, toFormat);
                        // Strides equal the new width and half of it, so for a 320 wide result
                        // they are {320, 160, 160}.
                        toBuffer.Strides = new int[]{toWidth, toWidth/2, toWidth / 2};

                        return(toBuffer);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.StackTrace);
            }
            return (null);
        }
    }
}
