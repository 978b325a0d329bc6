using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Base of the native bindings. The native side asks for every buffer it returns through the allocation
    /// callback, fills it and returns its pointer; <see cref="PullBuffer"/> hands back the buffer given out for it.
    /// </summary>
    public class Native
    {
        /// <summary>
        /// Allocates a buffer of the given size for the native side and returns its address.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr AllocCallbackDelegate(int size);

        /// <summary>
        /// Releases a buffer the native side no longer needs.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void ReleaseCallbackDelegate(IntPtr buffer);

        /// <summary>
        /// Logs a native error.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void ErrorLogCallbackDelegate([MarshalAs(UnmanagedType.LPUTF8Str)] string message);

        /// <summary>
        /// Logs a native debug message.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void DebugLogCallbackDelegate([MarshalAs(UnmanagedType.LPUTF8Str)] string message);

        /// <summary>
        /// Static, so all bindings share one map. An entry lives from allocation until
        /// ReleaseCallback or PullBuffer removes it.
        /// </summary>
        private static readonly ConcurrentDictionary<IntPtr, DataBuffer> _Buffers = new ConcurrentDictionary<IntPtr, DataBuffer>();

        /// <summary>
        /// Allocation callback.
        /// </summary>
        public static readonly AllocCallbackDelegate AllocCallback = (size) => Allocate(size, 16);

        /// <summary>
        /// Allocation callback whose buffers are 64-byte aligned.
        /// </summary>
        public static readonly AllocCallbackDelegate Alloc64Callback = (size) => Allocate(size, 64);

        /// <summary>
        /// Release callback.
        /// </summary>
        public static readonly ReleaseCallbackDelegate ReleaseCallback = (buffer) =>
        {
            DataBuffer dataBuffer;
            // Unknown pointers are ignored.
            _Buffers.TryRemove(buffer, out dataBuffer);
        };

        /// <summary>
        /// Error log callback.
        /// </summary>
        public static readonly ErrorLogCallbackDelegate ErrorLogCallback = (message) => Log.Error(message);

        /// <summary>
        /// Debug log callback.
        /// </summary>
        public static readonly DebugLogCallbackDelegate DebugLogCallback = (message) => Log.Debug(message);

        private static IntPtr Allocate(int size, int alignment)
        {
            // Arrays on the pinned object heap never move, so their address stays valid for the native side.
            var data = GC.AllocateArray<byte>(size + alignment, true);
            // The address of element 0 does not move, because the array is pinned.
            var address = Marshal.UnsafeAddrOfPinnedArrayElement(data, 0).ToInt64();
            // Bytes to skip to the next boundary. For example, with alignment 16 and an address
            // ending at 8, this is (16 - 8) % 16 = 8. An aligned address gives 0, not 16.
            var index = (int)((alignment - address % alignment) % alignment);
            // Because index is at most alignment - 1, the extra alignment bytes always leave size
            // bytes after the pointer.
            var pointer = new IntPtr(address + index);
            _Buffers[pointer] = DataBuffer.Wrap(data, index, size);
            return pointer;
        }

        /// <summary>
        /// Hands back the buffer that the pointer was given out for, and stops tracking it; null for an unknown pointer.
        /// </summary>
        protected DataBuffer PullBuffer(IntPtr buffer)
        {
            DataBuffer dataBuffer;
            // TryRemove makes each pointer pull at most once. A second pull returns null.
            return _Buffers.TryRemove(buffer, out dataBuffer) ? dataBuffer : null;
        }
    }
}
