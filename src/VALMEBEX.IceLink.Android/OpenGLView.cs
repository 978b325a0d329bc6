/*
 * Renders I420 frames with OpenGL ES 2.0 in a GLSurfaceView that is also its own renderer, and it
 * redraws only on request. Render is called from the frame source. It copies the frame into an
 * OpenGLState, stores it in the volatile state field and requests a draw; a second frame arriving
 * before that draw runs is dropped. On the GL thread, OnDrawFrame uploads the three planes as
 * luminance textures on units 0 to 2, where the fragment shader samples them and converts them to
 * RGB. It then draws a quad and keeps the state until the next draw frees it. InitializeBuffers
 * rebuilds the quad and texture coordinates, applying the Contain or Cover scale, whenever the
 * frame size or the surface changes.
 */
using System;
using System.Linq;
using Android.OS;
using Android.Content;
using Javax.Microedition.Khronos.Egl;
using Java.Nio;
using Android.Util;
using Android.Opengl;
using Javax.Microedition.Khronos.Opengles;
using Java.Lang;

namespace VALMEBEX.IceLink.Android
{
    /// <summary>
    /// An Android <c>View</c> that renders frames using OpenGL.
    /// </summary>
    public class OpenGLView : GLSurfaceView, GLSurfaceView.IRenderer
    {
        /// <summary>
        /// Set by Render on the caller's thread and cleared at the end of OnDrawFrame on the GL
        /// thread; while it is set, new frames are dropped.
        /// </summary>
        private volatile bool renderRequested;
        private int yTexture;
        private int uTexture;
        private int vTexture;

        /// <summary>
        /// True once vertex buffers exist; bufferWidth and bufferHeight record the frame size they
        /// were built for.
        /// </summary>
        private bool buffersInitialized;
        private bool reconfigureBuffers;
        private int bufferWidth;
        private int bufferHeight;

        /// <summary>
        /// Handoff from Render to the GL thread; OnDrawFrame clears it after drawing.
        /// </summary>
        private volatile OpenGLState state;
        /// <summary>
        /// The state drawn last, freed at the start of the next draw rather than right after
        /// drawing.
        /// </summary>
        private OpenGLState lastState;

        private LayoutScale scale;
        public LayoutScale Scale
        {
            get { return scale; }
        }

        public OpenGLView(Context context)
            : this(context, LayoutScale.Contain)
        { }

        public OpenGLView(Context context, LayoutScale scale)
            : base(context)
        {
            this.scale = scale;

            this.renderRequested = false;

            // SetEGLContextClientVersion has to come before SetRenderer, and RenderMode after it,
            // because the render thread exists only once a renderer is set.
            SetEGLContextClientVersion(2);
            this.SetRenderer(this);
            // WhenDirty draws a frame only after RequestRender, so at most once per accepted
            // Render call.
            RenderMode = Rendermode.WhenDirty;
        }

        public void OnSurfaceChanged(IGL10 gl, int width, int height)
        {
            GLES20.GlActiveTexture(GLES20.GlTexture0);
            GLES20.GlViewport(0, 0, width, height);

            // Zeroing the recorded size makes the next OnDrawFrame see a mismatch and rebuild the
            // quad for the new view size.
            this.bufferWidth = 0;
            this.bufferHeight = 0;
        }

        public void OnSurfaceCreated(IGL10 gl, Javax.Microedition.Khronos.Egl.EGLConfig config)
        {
            // LoadShaders also looks up the sampler locations that are set just below.
            this.LoadShaders();

            // Three texture names, one per plane.
            int[] textureArray = new int[3];
            GLES20.GlEnable(GLES20.GlTexture2d);
            GLES20.GlGenTextures(3, textureArray, 0);
            this.yTexture = textureArray[0];
            this.uTexture = textureArray[1];
            this.vTexture = textureArray[2];

            GLES20.GlUseProgram(this.program);

            // Samplers Y, U and V read texture units 0, 1 and 2, the units OnDrawFrame binds the
            // planes to.
            GLES20.GlUniform1i(this.uniforms[(int)UNIFORM.Y], 0);
            GLES20.GlUniform1i(this.uniforms[(int)UNIFORM.U], 1);
            GLES20.GlUniform1i(this.uniforms[(int)UNIFORM.V], 2);
        }

        private string vertShaderCode = @"attribute vec4 position;
attribute vec2 texCoord;

varying vec2 texCoordVarying;

void main()
{
    gl_Position = position;
    texCoordVarying = texCoord;
}";

        /// <summary>
        /// Chroma is centered by subtracting 0.5. GLSL matrices are column-major, so R = Y +
        /// 1.57481·V, G = Y − 0.18732·U − 0.46813·V and B = Y + 1.8556·U, which are the BT.709
        /// coefficients with Y used as full range.
        /// </summary>
        private string fragShaderCode = @"uniform sampler2D SamplerY;
uniform sampler2D SamplerU;
uniform sampler2D SamplerV;

varying highp vec2 texCoordVarying;

void main()
{
    mediump vec3 yuv;
    lowp vec3 rgb;

    yuv.x = texture2D(SamplerY, texCoordVarying).r;
    yuv.y = texture2D(SamplerU, texCoordVarying).r - 0.5;
    yuv.z = texture2D(SamplerV, texCoordVarying).r - 0.5;

    rgb = mat3(      1,       1,      1,
                     0, -.18732, 1.8556,
               1.57481, -.46813,      0) * yuv;

    gl_FragColor = vec4(rgb, 1);
}";

        /// <summary>
        /// Sampler locations indexed by UNIFORM; each VBO handle is a one-element buffer that
        /// GlGenBuffers fills and GlDeleteBuffers reads.
        /// </summary>
        private int[] uniforms = new int[3];
        private IntBuffer texcoordVBO = IntBuffer.Allocate(1);
        private IntBuffer positionVBO = IntBuffer.Allocate(1);
        private IntBuffer indexVBO = IntBuffer.Allocate(1);

        /// <summary>
        /// These values are used directly as attribute locations and are bound to "position" and
        /// "texCoord" before linking.
        /// </summary>
        private enum ATTRIB
        {
            VERTEX,
            TEXCOORD,
        };

        private enum UNIFORM
        {
            Y,
            U,
            V,
        }

        public void OnDrawFrame(IGL10 gl)
        {
            // Frees the frame drawn on the previous call; the current one is kept until the next
            // call.
            if(lastState != null)
            {
                lastState.Free();
                lastState = null;
            }

            // A call with no pending state still clears, so the surface is left blank.
            GLES20.GlClear(GLES20.GlColorBufferBit);

            // Read once into a local, since Render may replace the field from another thread.
            var state = this.state;
            if(state != null)
            {
                int width = state.Width;
                int height = state.Height;
                var yBuffer = state.yBuffer;
                var uBuffer = state.uBuffer;
                var vBuffer = state.vBuffer;

                if (buffersInitialized == true)
                {
                    //ensure these values match
                    if(this.bufferWidth != width || this.bufferHeight != height)
                    {
                        reconfigureBuffers = true;
                    }
                }

                // A size change, including the zeroed size after OnSurfaceChanged, rebuilds the
                // quad and texture coordinates for the current view.
                if (buffersInitialized == false || reconfigureBuffers == true)
                {
                    InitializeBuffers(width, height);
                    reconfigureBuffers = false;
                }

                GLES20.GlActiveTexture(GLES20.GlTexture0);
                GLES20.GlBindTexture(GLES20.GlTexture2d, this.yTexture);
                // Luminance textures take one byte per texel, so each plane uploads as a
                // single-channel texture that the shader reads through .r.
                GLES20.GlTexImage2D(GLES20.GlTexture2d, 0, GLES20.GlLuminance, width, height, 0, GLES20.GlLuminance, GLES20.GlUnsignedByte, yBuffer);
                GLES20.GlTexParameteri(GLES20.GlTexture2d, GLES20.GlTextureMinFilter, GLES20.GlLinear);
                GLES20.GlTexParameteri(GLES20.GlTexture2d, GLES20.GlTextureMagFilter, GLES20.GlLinear);
                GLES20.GlTexParameterf(GLES20.GlTexture2d, GLES20.GlTextureWrapS, GLES20.GlClampToEdge);
                GLES20.GlTexParameterf(GLES20.GlTexture2d, GLES20.GlTextureWrapT, GLES20.GlClampToEdge);

                GLES20.GlActiveTexture(GLES20.GlTexture0 + 1);
                GLES20.GlBindTexture(GLES20.GlTexture2d, this.uTexture);
                // Chroma textures are half size in both directions, for example 320×240 for a
                // 640×480 frame, matching the packed planes in OpenGLState.
                GLES20.GlTexImage2D(GLES20.GlTexture2d, 0, GLES20.GlLuminance, width / 2, height / 2, 0, GLES20.GlLuminance, GLES20.GlUnsignedByte, uBuffer);
                GLES20.GlTexParameteri(GLES20.GlTexture2d, GLES20.GlTextureMinFilter, GLES20.GlLinear);
                GLES20.GlTexParameteri(GLES20.GlTexture2d, GLES20.GlTextureMagFilter, GLES20.GlLinear);
                GLES20.GlTexParameterf(GLES20.GlTexture2d, GLES20.GlTextureWrapS, GLES20.GlClampToEdge);
                GLES20.GlTexParameterf(GLES20.GlTexture2d, GLES20.GlTextureWrapT, GLES20.GlClampToEdge);

                GLES20.GlActiveTexture(GLES20.GlTexture0 + 2);
                GLES20.GlBindTexture(GLES20.GlTexture2d, this.vTexture);
                GLES20.GlTexImage2D(GLES20.GlTexture2d, 0, GLES20.GlLuminance, width / 2, height / 2, 0, GLES20.GlLuminance, GLES20.GlUnsignedByte, vBuffer);
                GLES20.GlTexParameteri(GLES20.GlTexture2d, GLES20.GlTextureMinFilter, GLES20.GlLinear);
                GLES20.GlTexParameteri(GLES20.GlTexture2d, GLES20.GlTextureMagFilter, GLES20.GlLinear);
                GLES20.GlTexParameterf(GLES20.GlTexture2d, GLES20.GlTextureWrapS, GLES20.GlClampToEdge);
                GLES20.GlTexParameterf(GLES20.GlTexture2d, GLES20.GlTextureWrapT, GLES20.GlClampToEdge);

                // Six indices from the bound element buffer, starting at offset 0, draw the quad
                // over the VBOs set up in InitializeBuffers.
                GLES20.GlDrawElements(GLES20.GlTriangleStrip, 6, GLES20.GlUnsignedShort, 0);

                this.lastState = state;
                this.state = null;
            }

            this.renderRequested = false;
        }

        /// <summary>
        /// Builds the index, position and texture-coordinate VBOs for a textureWidth×textureHeight
        /// frame in the current view size, and records that size for the mismatch check in
        /// OnDrawFrame.
        /// </summary>
        private void InitializeBuffers(int textureWidth, int textureHeight)
        {
            // Old VBOs are deleted before new ones are generated, so repeated rebuilds don't pile
            // up buffers.
            this.DestroyBuffers();

            this.buffersInitialized = true;
            this.bufferWidth = textureWidth;
            this.bufferHeight = textureHeight;

            int viewWidth = this.Width;
            int viewHeight = this.Height;

            float displaySizeWidth;
            float displaySizeHeight;
            float displayRegionLeft;
            float displayRegionRight;
            float displayRegionTop;
            float displayRegionBottom;

            //track texture and view aspect ratio and adjust to provide ideal rendering

            if (scale == LayoutScale.Cover)
            {
                // Cover crops the texture so it fills the view. A 1920×1080 view (ratio 0.5625)
                // with a 640×480 frame (0.75) takes this branch: the size is 640·1080/(480·1920) =
                // 0.75 and the gap is 0.125, so rows from 12.5% to 87.5% are shown.
                if ((float)viewHeight / viewWidth < (float)textureHeight / textureWidth)
                {
                    displaySizeWidth = 1.0f; // The quad will span the full width of the view
                    displaySizeHeight = (textureWidth * viewHeight) / (float)(textureHeight * viewWidth); // Quad height expressed as a percentage of view height
                    displayRegionLeft = 0.0f; // No gap left of the quad
                    displayRegionTop = (1.0f - displaySizeHeight) / 2.0f; // Gap above quad is half of the total gap height
                    displayRegionRight = 1.0f; // No gap right of the quad
                    displayRegionBottom = (1.0f - displaySizeHeight) / 2.0f; // Gap below quad is half of the total gap height
                }
                else
                {
                    // Otherwise the crop is horizontal, using the same formula with the axes
                    // swapped.
                    displaySizeWidth = (textureHeight * viewWidth) / (float)(textureWidth * viewHeight); // Quad width expressed as a percentage of view width
                    displayRegionLeft = (1.0f - displaySizeWidth) / 2.0f;  // Gap left of quad is half of the total gap width
                    displayRegionTop = 0.0f; // No gap above the quad
                    displayRegionRight = (1.0f - displaySizeWidth) / 2.0f; // Gap right of quad is half of the total gap width
                    displaySizeHeight = 1.0f; // The quad will span the full height of the view
                    displayRegionBottom = 0.0f; // No gap below the quad
                }
            }
            else
            {
                // Contain and the other scales show the whole texture.
                displaySizeWidth = 1.0f; // The quad will span the full width of the view
                displaySizeHeight = 1.0f; // The quad will span the full height of the view
                displayRegionLeft = 0.0f; // No gap left of the quad
                displayRegionTop = 0.0f; // No gap above quad
                displayRegionRight = 0.0f; // No gap right of the quad
                displayRegionBottom = 0.0f; // No gap below quad
            }

            float quadWidth;
            float quadHeight;

            if(scale == LayoutScale.Contain)
            {
                // Contain shrinks the quad to keep the frame's aspect: a 1920×1080 view (1.778)
                // with a 640×480 frame (1.333) gives extents of 1 and 0.75.
                var viewAspect = viewWidth / (float)viewHeight;
                var textureAspect = textureWidth / (float)textureHeight;
                if (viewAspect > textureAspect)
                {
                    quadWidth = 1;
                    quadHeight = textureAspect / viewAspect;
                }
                else
                {
                    quadWidth = viewAspect / textureAspect;
                    quadHeight = 1;
                }
            }
            else
            {
                quadWidth = 1;
                quadHeight = 1;
            }

            // Quad corners in clip space from -1 to 1, ordered top-left, top-right, bottom-left,
            // bottom-right to pair with the texture coordinates below.
            float[] rectangleVertices =
            {
                -quadHeight, quadWidth,
                quadHeight, quadWidth,
                -quadHeight, -quadWidth,
                quadHeight, -quadWidth
            };

            // Direct buffers in native byte order are the form GLES20 takes for client data.
            FloatBuffer positionBuffer = ByteBuffer.AllocateDirect(rectangleVertices.Length * 4).Order(ByteOrder.NativeOrder()).AsFloatBuffer();
            ((Java.Nio.Buffer)positionBuffer.Put(rectangleVertices)).Position(0);

            // The top vertices get t = displayRegionBottom, so the first uploaded row, at the
            // small t end, appears at the top of the view.
            float[] textureVertices =
            {
                displayRegionLeft, displayRegionBottom,
                displayRegionLeft + displaySizeWidth, displayRegionBottom,
                displayRegionLeft, displayRegionBottom + displaySizeHeight,
                displayRegionLeft + displaySizeWidth, displayRegionBottom + displaySizeHeight
            };

            FloatBuffer texcoordBuffer = ByteBuffer.AllocateDirect(textureVertices.Length * 4).Order(ByteOrder.NativeOrder()).AsFloatBuffer();
            ((Java.Nio.Buffer)texcoordBuffer.Put(textureVertices)).Position(0);

            short[] indices =
            {
                0, 1, 2,
                1, 2, 3,
            };

            ShortBuffer indexBuffer = ByteBuffer.AllocateDirect(indices.Length * 2).Order(ByteOrder.NativeOrder()).AsShortBuffer();
            ((Java.Nio.Buffer)indexBuffer.Put(indices)).Position(0);

            GLES20.GlGenBuffers(1, this.indexVBO);
            GLES20.GlBindBuffer(GLES20.GlElementArrayBuffer, this.indexVBO.Get(0));
            // Sizes are in bytes: two per short index and four per float.
            GLES20.GlBufferData(GLES20.GlElementArrayBuffer, indexBuffer.Capacity() * 2, indexBuffer, GLES20.GlStaticDraw);

            GLES20.GlGenBuffers(1, this.positionVBO);
            GLES20.GlBindBuffer(GLES20.GlArrayBuffer, this.positionVBO.Get(0));
            GLES20.GlBufferData(GLES20.GlArrayBuffer, positionBuffer.Capacity() * 4, positionBuffer, GLES20.GlStaticDraw);
            GLES20.GlEnableVertexAttribArray((int)ATTRIB.VERTEX);
            // Two floats per vertex with an 8-byte stride, read from the start of the bound
            // buffer.
            GLES20.GlVertexAttribPointer((int)ATTRIB.VERTEX, 2, GLES20.GlFloat, false, sizeof(float) * 2, 0);

            GLES20.GlGenBuffers(1, this.texcoordVBO);
            GLES20.GlBindBuffer(GLES20.GlArrayBuffer, this.texcoordVBO.Get(0));
            GLES20.GlBufferData(GLES20.GlArrayBuffer, texcoordBuffer.Capacity() * 4, texcoordBuffer, GLES20.GlDynamicDraw);
            GLES20.GlEnableVertexAttribArray((int)ATTRIB.TEXCOORD);
            GLES20.GlVertexAttribPointer((int)ATTRIB.TEXCOORD, 2, GLES20.GlFloat, false, sizeof(float) * 2, 0);

            // The unpack alignment is chosen to divide both the Y row width and the chroma row
            // width of half that, since OpenGLState packs rows without padding. Width 1080 gives
            // 4, because 540-byte chroma rows are a multiple of 4 but not of 8.
            if ((textureWidth % 16) == 0)
            {
                GLES20.GlPixelStorei(GLES20.GlUnpackAlignment, 8);
            }
            else if ((textureWidth % 8) == 0)
            {
                GLES20.GlPixelStorei(GLES20.GlUnpackAlignment, 4);
            }
            else if ((textureWidth % 4) == 0)
            {
                GLES20.GlPixelStorei(GLES20.GlUnpackAlignment, 2);
            }
            else
            {
                GLES20.GlPixelStorei(GLES20.GlUnpackAlignment, 1);
            }
        }

        private void DestroyBuffers()
        {
            // Skips deletion when no buffers have been generated yet.
            if (this.buffersInitialized)
            {
                GLES20.GlDeleteBuffers(1, this.texcoordVBO);
                GLES20.GlDeleteBuffers(1, this.positionVBO);
                GLES20.GlDeleteBuffers(1, this.indexVBO);
                this.buffersInitialized = false;
            }
        }

        int program;

        /// <summary>
        /// Returns false and logs when either shader fails to compile or the program fails to link.
        /// </summary>
        bool LoadShaders()
        {
            program = GLES20.GlCreateProgram();
            int vertShader = CompileShader(GLES20.GlVertexShader, vertShaderCode);
            if (vertShader == 0)
            {
                Log.Error("Could not compile vertex shader.");
                return false;
            }

            int fragShader = CompileShader(GLES20.GlFragmentShader, fragShaderCode);
            if (fragShader == 0)
            {
                Log.Error("Could not compile fragment shader.");
                return false;
            }

            GLES20.GlAttachShader(program, vertShader);
            GLES20.GlAttachShader(program, fragShader);
            // Attribute locations take effect only if bound before linking.
            GLES20.GlBindAttribLocation(program, (int)ATTRIB.VERTEX, "position");
            GLES20.GlBindAttribLocation(program, (int)ATTRIB.TEXCOORD, "texCoord");

            if (!LinkProgram(program))
            {
                Log.Error("Could not link program.");
                if (vertShader > 0)
                {
                    GLES20.GlDeleteShader(vertShader);
                    vertShader = 0;
                }
                if (fragShader > 0)
                {
                    GLES20.GlDeleteShader(fragShader);
                    fragShader = 0;
                }
                if (program > 0)
                {
                    GLES20.GlDeleteProgram(program);
                    program = 0;
                }

                return false;
            }

            // Locations are read after a successful link; OnSurfaceCreated then points them at
            // texture units.
            uniforms[(int)UNIFORM.Y] = GLES20.GlGetUniformLocation(program, "SamplerY");
            uniforms[(int)UNIFORM.U] = GLES20.GlGetUniformLocation(program, "SamplerU");
            uniforms[(int)UNIFORM.V] = GLES20.GlGetUniformLocation(program, "SamplerV");

            // Release vertex and fragment shaders.
            if (vertShader > 0)
            {
                // A linked program keeps its compiled code, so the shaders can be detached and
                // deleted without affecting drawing.
                GLES20.GlDetachShader(program, vertShader);
                GLES20.GlDeleteShader(vertShader);
            }
            if (fragShader > 0)
            {
                GLES20.GlDetachShader(program, fragShader);
                GLES20.GlDeleteShader(fragShader);
            }

            return true;
        }

        private int CompileShader(int type, string source)
        {
            // Returns 0 on failure, a name GL never gives a shader, which is what LoadShaders
            // tests for.
            int shader = GLES20.GlCreateShader(type);
            GLES20.GlShaderSource(shader, source);
            GLES20.GlCompileShader(shader);

            var status = IntBuffer.Allocate(1);
            GLES20.GlGetShaderiv(shader, GLES20.GlCompileStatus, status);
            if (status.Get(0) == 0)
            {
                GLES20.GlDeleteShader(shader);
                return 0;
            }

            return shader;
        }

        bool LinkProgram(int prog)
        {
            // Only reports the link status; LoadShaders deletes the objects on failure.
            GLES20.GlLinkProgram(prog);

            var linkStatus = IntBuffer.Allocate(1);
            GLES20.GlGetProgramiv(prog, GLES20.GlLinkStatus, linkStatus);
            if (linkStatus.Get(0) == 0)
            {
                return false;
            }

            return true;
        }

        public void Render(VideoBuffer buffer)
        {
            // A frame arriving before the previous draw ran is dropped rather than queued, so at
            // most one frame is pending.
            if (this.renderRequested == true)
            {
                Log.Warn("OpenGL cannot keep up. Dropping Frame.");
                return;
            }
            this.renderRequested = true;

            // The copy happens here on the caller's thread, so the caller's buffer is no longer
            // read once this returns.
            if (this.state == null)
            {
                this.state = new OpenGLState(buffer);
            }

            // Queues one OnDrawFrame on the GL thread.
            RequestRender();
        }
    }
}
