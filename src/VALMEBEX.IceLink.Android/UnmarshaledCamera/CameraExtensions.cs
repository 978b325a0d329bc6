using Java.Interop;

namespace VALMEBEX.IceLink.Android.UnmarshaledCamera
{
    /// <summary>
    /// Camera preview callbacks that pass JNI array references instead of managed copies of the frames.
    /// </summary>
    public static class CameraExtensions
    {
        /// <summary>
        /// Installs the callback for frames in the queued callback buffers. The stock
        /// <c>SetPreviewCallback(null)</c> removes it again and clears the queue.
        /// </summary>
        public static void SetUnmarshaledPreviewCallback(this global::Android.Hardware.Camera camera, Events.UnmarshaledPreviewCallbackDelegate callback)
        {
            // Uses the buffer-based preview callback, so frames arrive only in arrays queued
            // through AddCallbackBuffer.
            camera.SetPreviewCallbackWithBuffer(callback);
        }

        /// <summary>
        /// Queues a Java byte array (by its JNI reference) as a callback buffer.
        /// </summary>
        public static void AddCallbackBuffer(this global::Android.Hardware.Camera camera, JniObjectReference callbackBuffer)
        {
            // Each frame consumes one queued array. The array must be queued again after use or
            // frames stop arriving.
            camera.AddCallbackBuffer(JniEnvironment.Arrays.GetArray(callbackBuffer));
        }
    }
}
