// Stand-in for Mono.Android (not Android itself): the Java.Lang, Java.IO and Java.Interop members VALMEBEX.IceLink.Android calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Java.Lang
{
    /// <summary>Base of the Java objects.</summary>
    public class Object : Android.Runtime.IJavaObject
    {
    }

    /// <summary>A Java thread; one object per managed thread.</summary>
    public class Thread : Object
    {
        [ThreadStatic]
        internal static Thread current;

        /// <summary>The thread that runs the caller.</summary>
        public static Thread CurrentThread()
        {
            return current ??= new Thread();
        }
    }

    /// <summary>java.lang.System.</summary>
    public static class JavaSystem
    {
        /// <summary>A monotonic clock in nanoseconds.</summary>
        public static long NanoTime()
        {
            return (long)(Stopwatch.GetTimestamp() * (1e9 / Stopwatch.Frequency));
        }
    }

    /// <summary>Thrown when a method is missing on the running platform.</summary>
    public class NoSuchMethodError : System.Exception
    {
    }

    /// <summary>java.lang.RuntimeException.</summary>
    public class RuntimeException : System.Exception
    {
        /// <summary>Creates the exception.</summary>
        public RuntimeException(string message) : base(message)
        {
        }
    }
}

namespace Java.IO
{
    /// <summary>java.io.IOException.</summary>
    public class IOException : System.Exception
    {
        /// <summary>Creates the exception.</summary>
        public IOException(string message) : base(message)
        {
        }
    }
}

namespace Java.Interop
{
    /// <summary>A JNI object reference; for arrays, the handle is the address of the pinned array.</summary>
    public struct JniObjectReference
    {
        /// <summary>The JNI handle.</summary>
        public IntPtr Handle { get; }

        /// <summary>Creates a reference from a handle.</summary>
        public JniObjectReference(IntPtr handle)
        {
            Handle = handle;
        }
    }

    /// <summary>How ReleaseByteArrayElements treats the elements.</summary>
    public enum JniReleaseArrayElementsMode
    {
        Abort = 2,
    }

    /// <summary>The JNI environment.</summary>
    public static class JniEnvironment
    {
        /// <summary>JNI array functions. Java arrays of the stand-in are pinned managed arrays, kept in a handle table.</summary>
        public static class Arrays
        {
            private static readonly Dictionary<IntPtr, GCHandle> arrays = new Dictionary<IntPtr, GCHandle>();

            /// <summary>Creates a Java byte array.</summary>
            public static JniObjectReference NewByteArray(int length)
            {
                var handle = GCHandle.Alloc(new byte[length], GCHandleType.Pinned);
                var address = handle.AddrOfPinnedObject();
                lock (arrays)
                {
                    arrays[address] = handle;
                }
                return new JniObjectReference(address);
            }

            /// <summary>Pins the elements and returns their address (never a copy here).</summary>
            public static unsafe sbyte* GetByteArrayElements(JniObjectReference array, bool* isCopy)
            {
                GetArray(array);
                if (isCopy != null)
                {
                    *isCopy = false;
                }
                return (sbyte*)array.Handle;
            }

            /// <summary>Releases elements got from GetByteArrayElements.</summary>
            public static unsafe void ReleaseByteArrayElements(JniObjectReference array, sbyte* elements, JniReleaseArrayElementsMode mode)
            {
                // The elements and the mode are ignored. With Abort, a JVM that handed out a copy
                // drops what was written through the elements; here those writes always stay in
                // the array.
                GetArray(array);
            }

            /// <summary>The length of a Java array.</summary>
            public static int GetArrayLength(JniObjectReference array)
            {
                return GetArray(array).Length;
            }

            // Stand-in bridge (not part of Java.Interop): the Java array behind a reference, and the reference of a Java array.
            /// <summary>The array a reference points at.</summary>
            public static byte[] GetArray(JniObjectReference array)
            {
                lock (arrays)
                {
                    if (!arrays.TryGetValue(array.Handle, out var handle))
                    {
                        throw new ArgumentException("Not a Java array reference.");
                    }
                    return (byte[])handle.Target;
                }
            }

            /// <summary>The reference of an array made by NewByteArray.</summary>
            public static JniObjectReference GetReference(byte[] javaArray)
            {
                var reference = new JniObjectReference(Marshal.UnsafeAddrOfPinnedArrayElement(javaArray, 0));
                GetArray(reference);
                return reference;
            }
        }
    }
}
