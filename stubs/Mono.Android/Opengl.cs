// Stand-in for Mono.Android (not Android itself): Android.Opengl and Javax.Microedition.Khronos, in their plain
// compiling form: GLSurfaceView keeps its settings, GLES20 calls do nothing yet (a later issue gives them behaviour).
using Android.Content;

namespace Javax.Microedition.Khronos.Opengles
{
    public interface IGL10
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

    /// <summary>A view rendering with OpenGL ES through a renderer.</summary>
    public class GLSurfaceView : Android.Views.View
    {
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
        public void SetEGLContextClientVersion(int version) => EGLContextClientVersion = version;
        public void SetRenderer(IRenderer renderer) => Renderer = renderer;

        public void RequestRender()
        {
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

        public static void GlActiveTexture(int texture) { }
        public static void GlViewport(int x, int y, int width, int height) { }
        public static void GlEnable(int cap) { }
        public static void GlGenTextures(int n, int[] textures, int offset) { }
        public static void GlUseProgram(int program) { }
        public static void GlUniform1i(int location, int x) { }
        public static void GlClear(int mask) { }
        public static void GlTexImage2D(int target, int level, int internalformat, int width, int height, int border, int format, int type, Java.Nio.Buffer pixels) { }
        public static void GlBindTexture(int target, int texture) { }
        public static void GlTexParameteri(int target, int pname, int param) { }
        public static void GlTexParameterf(int target, int pname, float param) { }
        public static void GlDrawElements(int mode, int count, int type, int offset) { }
        public static void GlGenBuffers(int n, Java.Nio.IntBuffer buffers) { }
        public static void GlBindBuffer(int target, int buffer) { }
        public static void GlBufferData(int target, int size, Java.Nio.Buffer data, int usage) { }
        public static void GlEnableVertexAttribArray(int index) { }
        public static void GlVertexAttribPointer(int indx, int size, int type, bool normalized, int stride, int offset) { }
        public static void GlPixelStorei(int pname, int param) { }
        public static void GlDeleteBuffers(int n, Java.Nio.IntBuffer buffers) { }
        public static int GlCreateProgram() => 0;
        public static void GlAttachShader(int program, int shader) { }
        public static void GlBindAttribLocation(int program, int index, string name) { }
        public static void GlDeleteShader(int shader) { }
        public static void GlDeleteProgram(int program) { }
        public static int GlGetUniformLocation(int program, string name) => -1;
        public static void GlDetachShader(int program, int shader) { }
        public static int GlCreateShader(int type) => 0;
        public static void GlShaderSource(int shader, string source) { }
        public static void GlCompileShader(int shader) { }
        public static void GlGetShaderiv(int shader, int pname, Java.Nio.IntBuffer parameters) { }
        public static void GlLinkProgram(int program) { }
        public static void GlGetProgramiv(int program, int pname, Java.Nio.IntBuffer parameters) { }
    }
}
