// Stand-in for Mono.Android (not Android itself): Android.Opengl and Javax.Microedition.Khronos. GLSurfaceView runs its
// renderer on a GL thread (OnSurfaceCreated and OnSurfaceChanged once the view is laid out with a size, OnDrawFrame
// when a render is requested, queued events first); GLES20 keeps each GL thread's textures, the texture bound on each
// unit and what each GlTexImage2D uploads, and accepts any shader. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Threading;
using Android.Content;

namespace Javax.Microedition.Khronos.Opengles
{
    public interface IGL10
    {
    }

    internal sealed class GL10 : Java.Lang.Object, IGL10
    {
    }
}

namespace Javax.Microedition.Khronos.Egl
{
    public class EGLConfig : Java.Lang.Object
    {
    }
}

namespace Android.Opengl
{
    using Javax.Microedition.Khronos.Opengles;

    public enum Rendermode
    {
        WhenDirty = 0,
        Continuously = 1,
    }

    /// <summary>A view rendering with OpenGL ES through a renderer on its GL thread; its surface is its laid-out size.</summary>
    public class GLSurfaceView : Android.Views.View
    {
        private readonly object gate = new object();
        private readonly Queue<Action> events = new Queue<Action>();
        private bool renderRequested = true;
        private bool sizeChanged;
        private bool exit;
        private int surfaceWidth;
        private int surfaceHeight;

        public GLSurfaceView(Context context) : base(context)
        {
        }

        /// <summary>Renders the view's frames.</summary>
        public interface IRenderer
        {
            void OnSurfaceCreated(IGL10 gl, Javax.Microedition.Khronos.Egl.EGLConfig config);
            void OnSurfaceChanged(IGL10 gl, int width, int height);
            void OnDrawFrame(IGL10 gl);
        }

        internal int EGLContextClientVersion { get; private set; }
        internal IRenderer Renderer { get; private set; }
        public Rendermode RenderMode { get; set; }

        // Device side (not part of Android): the GL context of the view's GL thread.
        public GLContext Gl { get; } = new GLContext();

        public void SetEGLContextClientVersion(int version) => EGLContextClientVersion = version;

        /// <summary>Sets the renderer and starts the GL thread.</summary>
        public void SetRenderer(IRenderer renderer)
        {
            if (Renderer != null)
            {
                throw new InvalidOperationException("setRenderer has already been called for this instance.");
            }
            Renderer = renderer;
            new Thread(GlLoop) { IsBackground = true, Name = "GLThread" }.Start();
        }

        public void RequestRender() => Signal(() => renderRequested = true);

        /// <summary>Runs the action on the GL thread.</summary>
        public void QueueEvent(Action action) => Signal(() => events.Enqueue(action));

        protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
            if (Width != surfaceWidth || Height != surfaceHeight)
            {
                Signal(() => (surfaceWidth, surfaceHeight, sizeChanged) = (Width, Height, true));
            }
        }

        protected override void OnDetachedFromWindow() => Signal(() => exit = true);

        private void Signal(Action change)
        {
            lock (gate)
            {
                change();
                Monitor.PulseAll(gate);
            }
        }

        private void GlLoop()
        {
            GLES20.current = Gl;
            var gl = new GL10();
            bool created = false;
            while (true)
            {
                Action action = null;
                int width, height;
                bool resized;
                lock (gate)
                {
                    bool hasSurface() => surfaceWidth > 0 && surfaceHeight > 0;
                    while (!exit && events.Count == 0 && !(hasSurface() && (renderRequested || sizeChanged)))
                    {
                        Monitor.Wait(gate);
                    }
                    if (exit)
                    {
                        return;
                    }
                    (width, height, resized) = (surfaceWidth, surfaceHeight, sizeChanged);
                    if (events.Count > 0)
                    {
                        action = events.Dequeue();
                    }
                    else
                    {
                        renderRequested = sizeChanged = false;
                    }
                }
                try
                {
                    if (action != null)
                    {
                        action();
                        continue;
                    }
                    if (!created)
                    {
                        Renderer.OnSurfaceCreated(gl, new Javax.Microedition.Khronos.Egl.EGLConfig());
                        created = true;
                    }
                    if (resized)
                    {
                        Renderer.OnSurfaceChanged(gl, width, height);
                    }
                    Renderer.OnDrawFrame(gl);
                }
                catch (Exception ex)
                {
                    // An app would crash here; the stand-in reports it and keeps the GL thread running.
                    Console.Error.WriteLine("Uncaught exception on GL thread: " + ex);
                }
            }
        }
    }

    // Device side (not part of Android): the state of one GL context: its textures, the texture bound on each unit,
    // the viewport, and the textures bound on units 0-7 at the latest GlDrawElements.
    public sealed class GLContext
    {
        /// <summary>A texture's latest level-0 upload: its size, pixel format and packed bytes.</summary>
        public sealed record Texture(int Name, int Width, int Height, int Format, byte[] Pixels);

        internal readonly Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
        internal readonly int[] bound = new int[8];
        internal int activeUnit;
        internal int unpackAlignment = 4;
        internal int nextName = 1;
        private volatile Texture[] lastDraw;
        private int drawCount;

        public (int X, int Y, int Width, int Height) Viewport { get; internal set; }
        public int DrawCount => Volatile.Read(ref drawCount);
        public Texture[] LastDraw => lastDraw;

        internal void Draw()
        {
            lastDraw = Array.ConvertAll(bound, (name) => textures.TryGetValue(name, out var texture) ? texture : null);
            Interlocked.Increment(ref drawCount);
        }
    }

    /// <summary>OpenGL ES 2.0.</summary>
    public static class GLES20
    {
        public const int GlColorBufferBit = 0x4000;
        public const int GlTriangleStrip = 0x0005;
        public const int GlTexture2d = 0x0DE1;
        public const int GlUnpackAlignment = 0x0CF5;
        public const int GlUnsignedByte = 0x1401;
        public const int GlUnsignedShort = 0x1403;
        public const int GlFloat = 0x1406;
        public const int GlLuminance = 0x1909;
        public const int GlLinear = 0x2601;
        public const int GlTextureMagFilter = 0x2800;
        public const int GlTextureMinFilter = 0x2801;
        public const int GlTextureWrapS = 0x2802;
        public const int GlTextureWrapT = 0x2803;
        public const int GlClampToEdge = 0x812F;
        public const int GlTexture0 = 0x84C0;
        public const int GlArrayBuffer = 0x8892;
        public const int GlElementArrayBuffer = 0x8893;
        public const int GlStaticDraw = 0x88E4;
        public const int GlDynamicDraw = 0x88E8;
        public const int GlFragmentShader = 0x8B30;
        public const int GlVertexShader = 0x8B31;
        public const int GlCompileStatus = 0x8B81;
        public const int GlLinkStatus = 0x8B82;

        // The calling thread's context (a GLSurfaceView's GL thread); calls without one do nothing, as on a device.
        [ThreadStatic]
        internal static GLContext current;

        public static void GlActiveTexture(int texture) => With((gl) => gl.activeUnit = texture - GlTexture0);
        public static void GlViewport(int x, int y, int width, int height) => With((gl) => gl.Viewport = (x, y, width, height));
        public static void GlEnable(int cap) { }

        public static void GlGenTextures(int n, int[] textures, int offset) => With((gl) =>
        {
            for (int i = 0; i < n; i++)
            {
                textures[offset + i] = gl.nextName++;
            }
        });

        public static void GlUseProgram(int program) { }
        public static void GlUniform1i(int location, int x) { }
        public static void GlClear(int mask) { }

        /// <summary>Uploads level 0 of the texture bound on the active unit: rows of width pixels (1 byte each for
        /// LUMINANCE, else 4) read from the buffer's position, each row starting at the unpack alignment.</summary>
        public static void GlTexImage2D(int target, int level, int internalformat, int width, int height, int border, int format, int type, Java.Nio.Buffer pixels) => With((gl) =>
        {
            var bytes = (Java.Nio.ByteBuffer)pixels;
            int rowLength = width * (format == GlLuminance ? 1 : 4);
            int stride = (rowLength + gl.unpackAlignment - 1) / gl.unpackAlignment * gl.unpackAlignment;
            if (height > 0 && bytes.Remaining() < stride * (height - 1) + rowLength)
            {
                throw new ArgumentException("remaining() < needed");
            }
            var packed = new byte[rowLength * height];
            for (int row = 0; row < height; row++)
            {
                Array.Copy(bytes.hb, bytes.offset + bytes.Position() + row * stride, packed, row * rowLength, rowLength);
            }
            int name = gl.bound[gl.activeUnit];
            if (level == 0)
            {
                gl.textures[name] = new GLContext.Texture(name, width, height, format, packed);
            }
        });

        public static void GlBindTexture(int target, int texture) => With((gl) => gl.bound[gl.activeUnit] = texture);
        public static void GlTexParameteri(int target, int pname, int param) { }
        public static void GlTexParameterf(int target, int pname, float param) { }
        public static void GlDrawElements(int mode, int count, int type, int offset) => With((gl) => gl.Draw());
        public static void GlGenBuffers(int n, Java.Nio.IntBuffer buffers) { }
        public static void GlBindBuffer(int target, int buffer) { }
        public static void GlBufferData(int target, int size, Java.Nio.Buffer data, int usage) { }
        public static void GlEnableVertexAttribArray(int index) { }
        public static void GlVertexAttribPointer(int indx, int size, int type, bool normalized, int stride, int offset) { }

        public static void GlPixelStorei(int pname, int param) => With((gl) =>
        {
            if (pname == GlUnpackAlignment)
            {
                gl.unpackAlignment = param;
            }
        });

        public static void GlDeleteBuffers(int n, Java.Nio.IntBuffer buffers) { }
        public static int GlCreateProgram() => current != null ? current.nextName++ : 0;
        public static void GlAttachShader(int program, int shader) { }
        public static void GlBindAttribLocation(int program, int index, string name) { }
        public static void GlDeleteShader(int shader) { }
        public static void GlDeleteProgram(int program) { }
        public static int GlGetUniformLocation(int program, string name) => -1;
        public static void GlDetachShader(int program, int shader) { }
        public static int GlCreateShader(int type) => current != null ? current.nextName++ : 0;
        public static void GlShaderSource(int shader, string source) { }
        public static void GlCompileShader(int shader) { }

        // The stand-in compiles and links any source (it draws nothing).
        public static void GlGetShaderiv(int shader, int pname, Java.Nio.IntBuffer parameters) => Status(pname == GlCompileStatus, parameters);
        public static void GlLinkProgram(int program) { }
        public static void GlGetProgramiv(int program, int pname, Java.Nio.IntBuffer parameters) => Status(pname == GlLinkStatus, parameters);

        private static void Status(bool known, Java.Nio.IntBuffer parameters)
        {
            if (known && current != null)
            {
                parameters.Put(0, 1);
            }
        }

        private static void With(Action<GLContext> action)
        {
            if (current != null)
            {
                action(current);
            }
        }
    }
}
