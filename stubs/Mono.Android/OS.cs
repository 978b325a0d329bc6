// Stand-in for Mono.Android (not Android itself): Android.OS, Android.Runtime, Android.Util, Android.App and Android.Manifest.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Android.OS
{
    /// <summary>Android API levels.</summary>
    public enum BuildVersionCodes
    {
        JellyBean = 16,
        JellyBeanMr1 = 17,
        JellyBeanMr2 = 18,
        Kitkat = 19,
        Lollipop = 21,
        M = 23,
        N = 24,
        O = 26,
        P = 28,
        Q = 29,
    }

    /// <summary>Information about the device.</summary>
    public static class Build
    {
        // Device side (not part of Android): the setter names the device model.
        /// <summary>The device model.</summary>
        public static string Model { get; set; } = "Stand-in";

        /// <summary>The version of the running system.</summary>
        public static class VERSION
        {
            // Device side (not part of Android): the setter chooses the API level.
            /// <summary>The API level.</summary>
            public static BuildVersionCodes SdkInt { get; set; } = BuildVersionCodes.P;
        }
    }

    /// <summary>Clocks.</summary>
    public static class SystemClock
    {
        /// <summary>Milliseconds since boot.</summary>
        public static long ElapsedRealtime()
        {
            return Environment.TickCount64;
        }
    }

    /// <summary>A message loop on one thread; the main looper runs on a dedicated "main" thread.</summary>
    public sealed class Looper : Java.Lang.Object
    {
        private static readonly Lazy<Looper> main = new Lazy<Looper>(() => new Looper("main"));
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

        private Looper(string name)
        {
            Thread = new Java.Lang.Thread();
            new System.Threading.Thread(Loop) { IsBackground = true, Name = name }.Start();
        }

        /// <summary>The application's main looper.</summary>
        public static Looper MainLooper => main.Value;

        /// <summary>The thread the looper runs on.</summary>
        public Java.Lang.Thread Thread { get; }

        internal void Enqueue(Action action)
        {
            queue.Add(action);
        }

        private void Loop()
        {
            Java.Lang.Thread.current = Thread;
            foreach (var action in queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    // An app would crash here; the stand-in reports it and keeps the looper running.
                    Console.Error.WriteLine("Uncaught exception on looper thread: " + ex);
                }
            }
        }
    }

    /// <summary>Posts work to a looper.</summary>
    public class Handler : Java.Lang.Object
    {
        private readonly Looper looper;

        /// <summary>Creates a handler for a looper.</summary>
        public Handler(Looper looper)
        {
            this.looper = looper;
        }

        /// <summary>Runs the action on the looper's thread, after what is already posted.</summary>
        public bool Post(Action action)
        {
            looper.Enqueue(action);
            return true;
        }
    }

    /// <summary>A key/value bundle.</summary>
    public class Bundle : Java.Lang.Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        /// <summary>Puts an int.</summary>
        public void PutInt(string key, int value)
        {
            values[key] = value;
        }

        /// <summary>Whether the key is set.</summary>
        public bool ContainsKey(string key) => values.ContainsKey(key);
    }

    /// <summary>Thread priorities.</summary>
    public enum ThreadPriority
    {
        UrgentAudio = -19,
        Audio = -16,
        Display = -4,
        Default = 0,
        Background = 10,
    }

    /// <summary>The process and its threads.</summary>
    public static class Process
    {
        private static readonly ConcurrentDictionary<int, ThreadPriority> priorities = new ConcurrentDictionary<int, ThreadPriority>();

        /// <summary>The caller's thread id.</summary>
        public static int MyTid()
        {
            return Environment.CurrentManagedThreadId;
        }

        /// <summary>The priority of a thread.</summary>
        public static ThreadPriority GetThreadPriority(int tid)
        {
            return priorities.TryGetValue(tid, out var priority) ? priority : ThreadPriority.Default;
        }

        /// <summary>Sets the caller's priority.</summary>
        public static void SetThreadPriority(ThreadPriority priority)
        {
            priorities[MyTid()] = priority;
        }
    }
}

namespace Android.Runtime
{
    /// <summary>A Java object seen from .NET.</summary>
    public interface IJavaObject
    {
    }

    /// <summary>Java interop helpers.</summary>
    public static class Extensions
    {
        /// <summary>Casts a Java object to a Java interface or class.</summary>
        public static TResult JavaCast<TResult>(this IJavaObject instance) where TResult : class, IJavaObject
        {
            return (TResult)instance;
        }
    }
}

namespace Android.Util
{
    /// <summary>Log priorities.</summary>
    public enum LogPriority
    {
        Verbose = 2,
        Debug = 3,
        Info = 4,
        Warn = 5,
        Error = 6,
        Assert = 7,
    }

    /// <summary>The Android log.</summary>
    public static class Log
    {
        private static readonly ConcurrentQueue<(LogPriority Priority, string Tag, string Message)> entries = new ConcurrentQueue<(LogPriority, string, string)>();

        private static int Write(LogPriority priority, string tag, string msg)
        {
            entries.Enqueue((priority, tag, msg));
            return msg.Length;
        }

        // Device side (not part of Android): what was logged at a priority under a tag, in order.
        public static string[] Logged(LogPriority priority, string tag)
        {
            return entries.Where((e) => e.Priority == priority && e.Tag == tag).Select((e) => e.Message).ToArray();
        }

        public static int Debug(string tag, string msg) => Write(LogPriority.Debug, tag, msg);
        public static int Info(string tag, string msg) => Write(LogPriority.Info, tag, msg);
        public static int Warn(string tag, string msg) => Write(LogPriority.Warn, tag, msg);
        public static int Error(string tag, string msg) => Write(LogPriority.Error, tag, msg);
        public static int Verbose(string tag, string msg) => Write(LogPriority.Verbose, tag, msg);
    }

    /// <summary>Display size and density.</summary>
    public class DisplayMetrics : Java.Lang.Object
    {
        /// <summary>Dots per inch.</summary>
        public int DensityDpi;
    }
}

namespace Android.App
{
    /// <summary>An activity.</summary>
    public class Activity : Android.Content.Context
    {
        private Android.Views.Window window;

        /// <summary>The activity's window.</summary>
        public Android.Views.Window Window => window ?? (window = new Android.Views.Window(this));

        /// <summary>Called when the activity is created.</summary>
        protected virtual void OnCreate(Android.OS.Bundle savedInstanceState)
        {
        }

        // Device side (not part of Android's API): what the system calls to create the activity.
        public void PerformCreate(Android.OS.Bundle savedInstanceState)
        {
            OnCreate(savedInstanceState);
        }

        /// <summary>Runs the action on the UI thread: now when on it, else posted.</summary>
        public void RunOnUiThread(Action action)
        {
            if (Android.OS.Looper.MainLooper.Thread == Java.Lang.Thread.CurrentThread())
            {
                action();
            }
            else
            {
                new Android.OS.Handler(Android.OS.Looper.MainLooper).Post(action);
            }
        }
    }
}

namespace Android
{
    /// <summary>The manifest's names.</summary>
    public static class Manifest
    {
        /// <summary>Permission names.</summary>
        public static class Permission
        {
            /// <summary>Camera access.</summary>
            public const string Camera = "android.permission.CAMERA";

            /// <summary>Microphone access.</summary>
            public const string RecordAudio = "android.permission.RECORD_AUDIO";
        }
    }
}
