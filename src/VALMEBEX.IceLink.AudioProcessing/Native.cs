/*
 * Thin P/Invoke wrapper over the libaudioprocessingfm library that holds one native state pointer.
 * The constructor creates that state with the allocation and logging callbacks inherited from the
 * base Native class, and throws if creation returns zero. Capture and Render pin a managed byte
 * array so native code can read it in place, passing the buffer's index and length instead of
 * copying. Capture receives a result pointer, which PullBuffer turns into a managed data buffer.
 * Destroy releases the state and zeroes the pointer, so repeated calls are harmless.
 */
using System;
using System.Text;
using VALMEBEX.IceLink;
using System.Runtime.InteropServices;

namespace VALMEBEX.IceLink.AudioProcessing
{
    internal class Native : VALMEBEX.IceLink.Native
    {
        /// <summary>
        /// Opaque handle to the native processor; it is IntPtr.Zero after Destroy.
        /// </summary>
        private IntPtr _state;

        protected const string DllName = "libaudioprocessingfm";

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "AudioProcessingFMCreate")]
        private static extern IntPtr AudioProcessingFMCreate
            (VALMEBEX.IceLink.Native.AllocCallbackDelegate alloc_callback, VALMEBEX.IceLink.Native.ReleaseCallbackDelegate release_callback, VALMEBEX.IceLink.Native.ErrorLogCallbackDelegate error_log_callback, VALMEBEX.IceLink.Native.DebugLogCallbackDelegate debug_log_callback,
            uint clock_rate, uint channels, bool mobile
            );
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "AudioProcessingFMDestroy")]
        public static extern void AudioProcessingFMDestroy(IntPtr state);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "AudioProcessingFMProcessReverseStream")]
        public static extern void AudioProcessingFMProcessReverseStream(IntPtr state, IntPtr echoData, int echoIndex, int echoLength);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "AudioProcessingFMProcessStream")]
        public static extern IntPtr AudioProcessingFMProcessStream(IntPtr state, IntPtr inputData, int inputIndex, int inputLength, int tailLength);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "AudioProcessingFMGetAecMetrics")]
        public static extern void AudioProcessingFMGetAecMetrics(IntPtr state, int[] metrics);
        
        public Native(int clockRate, int channelCount)
        {
            _state = AudioProcessingFMCreate(
                VALMEBEX.IceLink.Native.AllocCallback, VALMEBEX.IceLink.Native.ReleaseCallback, VALMEBEX.IceLink.Native.ErrorLogCallback, VALMEBEX.IceLink.Native.DebugLogCallback,
                (uint)clockRate, (uint)channelCount, Platform.Instance.IsMobile);
            if (_state == IntPtr.Zero)
            {
                throw new Exception("Could not create Opusfm encoder.");
            }
        }

        public void Destroy()
        {
            if (IntPtr.Zero != _state)
            {
                // Zeroing the pointer after release keeps a second Destroy from freeing the same
                // state again.
                AudioProcessingFMDestroy(_state);
                _state = IntPtr.Zero;
            }
        }

        public AudioBuffer Capture(AudioFrame frame, AudioBuffer inputBuffer, AudioFormat outputFormat, int tailLength)
        {
            var gch = new GCHandle();
            try
            {
                var inputDataBuffer = inputBuffer.DataBuffer;
                // Pinning stops the garbage collector from moving the array while native code
                // reads from its address.
                gch = GCHandle.Alloc(inputDataBuffer.Data, GCHandleType.Pinned);
                var gcPtr = gch.AddrOfPinnedObject();

                // A zero result means no output is available, and Capture then returns null.
                var outputState = AudioProcessingFMProcessStream(_state,
                    gcPtr, inputDataBuffer.Index, inputDataBuffer.Length, tailLength);
                if (outputState != IntPtr.Zero)
                {
                    var outputDataBuffer = PullBuffer(outputState);
                    // The output keeps the byte order of the input data.
                    outputDataBuffer.LittleEndian = inputDataBuffer.LittleEndian;
                    return new AudioBuffer(outputDataBuffer, outputFormat);
                }
            }
            finally
            {
				// If Alloc threw, the handle was never allocated and Free would throw too. The
				// empty catch keeps that second exception from replacing the first one.
				try { gch.Free(); }
				catch { }
            }
            return null;
        }

        public void Render(AudioFrame frame)
        {
            // Only the last buffer of the frame is sent as the speaker reference. If it has no
            // data buffers, nothing is sent.
            var lastBuffer = frame.Buffers[frame.Buffers.Length - 1];
            int dataBufferCount = lastBuffer.DataBuffers.Length;

            var gch = new GCHandle();
            try
            {
                if (dataBufferCount > 0)
                {
                    // More than one data buffer throws rather than sending only part of the
                    // reference.
                    if (dataBufferCount > 1) throw new Exception("Cannot encode more than one sample at a time. AudioBuffer must contain only one DataBuffer.");

                    //only encode 1 packet at a time.
                    var uncompressedPacket = lastBuffer.DataBuffer;

                    //hold reference to array address in memory
                    gch = GCHandle.Alloc(uncompressedPacket.Data, GCHandleType.Pinned);

                    //get gc ref from gc reference
                    var gcPtr = gch.AddrOfPinnedObject();

                    AudioProcessingFMProcessReverseStream(_state,
                        gcPtr, uncompressedPacket.Index, uncompressedPacket.Length);
                }
            }
            finally
            {
                try { gch.Free(); }
                catch { }
            }
        }

        public void LogMetrics()
        {
            // Native code fills these five values. The two loss figures are summed for the total,
            // and the last value is scaled down by 100, so 250 is logged as 2.5.
            var metrics = new int[5];
            AudioProcessingFMGetAecMetrics(_state, metrics);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("AEC Metrics");
            sb.AppendFormat("Total Signal Loss: {0}\n", metrics[0] + metrics[1]);
            sb.AppendFormat("Echo Return Loss: {0}\n", metrics[0]);
            sb.AppendFormat("Echo Return Loss Enhancement: {0}\n", metrics[1]);
            sb.AppendFormat("Delay Median: {0}\n", metrics[2]);
            sb.AppendFormat("Delay Standard Deviation: {0}\n", metrics[3]);
            sb.AppendFormat("Fraction Poor Delay: {0}\n", metrics[4] / 100.0f);
            Log.Debug(sb.ToString());
        }
    }
}
