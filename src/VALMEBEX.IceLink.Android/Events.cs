using System;
using Android.Content;
using Android.Hardware;
using Android.Views;
using Java.Interop;

namespace VALMEBEX.IceLink.Android
{
    /// <summary>
    /// Android listener interfaces implemented by delegates.
    /// </summary>
    public static class Events
    {
        /// <summary>
        /// An orientation listener calling a delegate with the device's orientation in degrees.
        /// </summary>
        public class OrientationEventListenerDelegate : OrientationEventListener
        {
            private readonly Action1<int> _callback;

            /// <summary>
            /// Creates the listener.
            /// </summary>
            public OrientationEventListenerDelegate(Context context, SensorDelay rate, Action1<int> callback)
                : base(context, rate)
            {
                _callback = callback;
            }

            /// <summary>
            /// Calls the delegate.
            /// </summary>
            public override void OnOrientationChanged(int orientation)
            {
                // The angle is forwarded unchanged, including Android's -1 value for an unknown
                // orientation.
                _callback(orientation);
            }
        }

        /// <summary>
        /// A camera preview callback calling a delegate with a JNI reference to the frame's byte array (the queued
        /// callback buffer itself, not a managed copy). Install it with SetUnmarshaledPreviewCallback.
        /// </summary>
        public class UnmarshaledPreviewCallbackDelegate : Java.Lang.Object, global::Android.Hardware.Camera.IPreviewCallback
        {
            private readonly Action1<JniObjectReference> _callback;

            /// <summary>
            /// Creates the callback.
            /// </summary>
            public UnmarshaledPreviewCallbackDelegate(Action1<JniObjectReference> callback)
            {
                _callback = callback;
            }

            /// <summary>
            /// Calls the delegate with the reference of the frame's array.
            /// </summary>
            public void OnPreviewFrame(byte[] data, global::Android.Hardware.Camera camera)
            {
                // The delegate reads and releases the array elements itself through JNI.
                // CameraSource gives this same array back to the camera with AddCallbackBuffer.
                _callback(JniEnvironment.Arrays.GetReference(data));
            }
        }

        /// <summary>
        /// A layout change listener calling a delegate.
        /// </summary>
        public class OnLayoutChangeListenerDelegate : Java.Lang.Object, View.IOnLayoutChangeListener
        {
            private readonly Action<View, int, int, int, int, int, int, int, int> _callback;

            /// <summary>
            /// Creates the listener.
            /// </summary>
            public OnLayoutChangeListenerDelegate(Action<View, int, int, int, int, int, int, int, int> callback)
            {
                _callback = callback;
            }

            /// <summary>
            /// Calls the delegate.
            /// </summary>
            public void OnLayoutChange(View v, int left, int top, int right, int bottom, int oldLeft, int oldTop, int oldRight, int oldBottom)
            {
                // Android's arguments are forwarded in the same order: the new bounds, then the
                // old bounds.
                _callback(v, left, top, right, bottom, oldLeft, oldTop, oldRight, oldBottom);
            }
        }

        /// <summary>
        /// A global layout listener calling a delegate with itself, so that the delegate can remove it.
        /// </summary>
        public class OnGlobalLayoutListenerDelegate : Java.Lang.Object, ViewTreeObserver.IOnGlobalLayoutListener
        {
            private readonly Action1<ViewTreeObserver.IOnGlobalLayoutListener> _callback;

            /// <summary>
            /// Creates the listener.
            /// </summary>
            public OnGlobalLayoutListenerDelegate(Action1<ViewTreeObserver.IOnGlobalLayoutListener> callback)
            {
                _callback = callback;
            }

            /// <summary>
            /// Calls the delegate.
            /// </summary>
            public void OnGlobalLayout()
            {
                // Passing itself lets the delegate remove this listener from the ViewTreeObserver,
                // for example after the first layout.
                _callback(this);
            }
        }
    }
}
