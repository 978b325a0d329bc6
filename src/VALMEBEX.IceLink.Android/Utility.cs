using System;
using Android.OS;
using Java.Lang;

namespace VALMEBEX.IceLink.Android
{
    public class Utility
    {
        /// <summary>
        /// True when the running SDK level is at or above version.
        /// </summary>
        public static bool IsSDKVersionSupported(BuildVersionCodes version)
        {
            return Build.VERSION.SdkInt >= version;
        }

        public static void DispatchToMainThread(Action0 action)
        {
            DispatchToMainThread(action, false);
        }

        /// <summary>
        /// Dispatches to the main UI thread. If MainLooper is the current thread, <c>action</c> is executed synchronously.
        /// If MainLooper is not the current thread, <c>action</c> is posted to the main thread.
        /// </summary>
        /// <param name="action">The action to execute.</param>
        /// <param name="forceSync">Whether to wait for a posted action to complete.</param>
        public static void DispatchToMainThread(Action0 action, bool forceSync)
        {
            // On the main thread the action runs inline, and its exceptions propagate directly.
            if (global::Android.OS.Looper.MainLooper.Thread == Java.Lang.Thread.CurrentThread())
            {
                action();
            }
            else
            {
                var condition = new ManagedCondition();
                System.Exception error = null;
                // Guards against the action finishing before the caller waits. It is set under the
                // same lock, so the caller skips Halt when the pulse has already happened.
                bool haltExecution = true;
                
                var handler = new global::Android.OS.Handler(global::Android.OS.Looper.MainLooper);
                handler.Post(() =>
                {
                    try
                    {
                        action();
                    }
                    catch(System.Exception ex)
                    {
                        error = ex;
                        // With forceSync the error is rethrown on the caller, so it is logged here
                        // only when nobody waits.
                        if (!forceSync)
                        {
                            Log.Error("Action dispatched to the main thread failed.", ex);
                        }
                    }

                    lock (condition)
                    {
                        condition.Pulse();
                        haltExecution = false;
                    }
                });

                if (forceSync)
                {
                    lock (condition)
                    {
                        if (haltExecution)
                        {
                            condition.Halt();
                        }
                    }

                    if (error != null)
                    {
                        // Rethrows on the calling thread, so the stack trace starts at this throw.
                        throw error;
                    }
                }
            }
        }
    }
}
