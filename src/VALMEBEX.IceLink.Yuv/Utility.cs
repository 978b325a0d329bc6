using System;

namespace VALMEBEX.IceLink.Yuv
{
    /// <summary>
    /// Utility.
    /// </summary>
    public class Utility
    {
        /// <summary>
        /// Ensures libyuv will perform reasonably. This is an optional
        /// optimization for the first time libyuv is encountered during a
        /// process.
        /// </summary>
        /// <returns>A future that indicates when the initialization is finished.</returns>
        public static Future<object> Initialize()
        {
            // A Bgr-to-I420 converter is used once. Bgr is not equivalent to I420, so the frame
            // goes through the native library instead of being passed through.
            return Initialize(new ImageConverter(VideoFormat.Bgr, VideoFormat.I420));
        }

        private static Future<object> Initialize(ImageConverter converter)
        {
            var promise = new Promise<object>();

            // Init
            try
            {
                // Exceptions thrown during setup reject the promise instead of escaping to the
                // caller.
                DoInitialize(converter, promise);
            }
            catch (Exception ex)
            {
                promise.Reject(ex);
            }

            // Return
            return (promise);
        }

        private static void DoInitialize(ImageConverter converter, Promise<object> promise)
        {
            // Setup callback
            converter.OnRaiseFrame += (frame) =>
            {
                promise.Resolve(null);
                // Destroy is dispatched rather than called inline, so the converter is not
                // destroyed inside its own raise.
                ManagedThread.Dispatch(delegate
                {
                    converter.Destroy();
                });
            };

            // Process frame
            var blackBuffer = VideoBuffer.CreateBlack(160, 120, converter.InputFormat.Name);
            // A small 160x120 black frame is enough to exercise the conversion once.
            var blackFrame = new VideoFrame(blackBuffer);
            converter.ProcessFrame(blackFrame);
        }
    }
}
