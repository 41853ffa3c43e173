/*
 * Scales a Linux DMA-BUF video frame to a requested size on the GPU and reads the result into a
 * managed RGBA byte array. On the first call to Scale, EnsureInitialized sets up process-wide
 * state: a headless EGL display, a GLES2 context made current without a surface, a shader program,
 * a quad vertex buffer, a source texture and a framebuffer. All of it lives in static fields. For
 * each frame, Scale imports the buffer as an EGLImage, binds it to an external texture, draws it
 * into the framebuffer texture at the target size and reads the pixels back. If initialization
 * fails once, every later call returns false.
 */
using System;
using System.Runtime.InteropServices;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Evlatia.Charon.Client.Rtc.Internal.Video.ScreenCapture;

internal static partial class EglDmaBufScaler
{
    /// <summary>
    /// Defaults to a logger that discards output, so warnings appear only after a caller assigns
    /// one.
    /// </summary>
    internal static ILogger Logger { private get; set; } = NullLogger.Instance;

    /// <summary>
    /// The libraries are loaded by these names the first time any P/Invoke below is called.
    /// </summary>
    private const string LibEgl = "libEGL.so.1";
    private const string LibGles = "libGLESv2.so.2";

    // EGL constants
    private static readonly IntPtr EglNoDisplay = IntPtr.Zero;
    private static readonly IntPtr EglNoContext = IntPtr.Zero;
    private static readonly IntPtr EglNoSurface = IntPtr.Zero;   // surfaceless
    private static readonly IntPtr EglNoImage = IntPtr.Zero;
    private static readonly IntPtr EglDefaultDisplay = IntPtr.Zero;

    private const int EglFalse = 0;
    private const int EglOpenGlEsApi = 0x30A0;
    private const int EglRenderableType = 0x3040;
    private const int EglOpenGlEs2Bit = 0x0004;
    private const int EglNone = 0x3038;
    private const int EglContextClientVersion = 0x3098;
    private const int EglLinuxDmaBufExt = 0x3270;
    private const int EglLinuxDrmFourccExt = 0x3271;
    private const int EglDmaBufPlane0FdExt = 0x3272;
    private const int EglDmaBufPlane0OffsetExt = 0x3273;
    private const int EglDmaBufPlane0PitchExt = 0x3274;
    private const int EglDmaBufPlane0ModLoExt = 0x3443;
    private const int EglDmaBufPlane0ModHiExt = 0x3444;
    private const int EglWidth = 0x3057;
    private const int EglHeight = 0x3056;

    // GL constants
    private const uint GlTexture2D = 0x0DE1;
    private const uint GlTextureExternalOes = 0x8D65;
    private const uint GlRgba = 0x1908;
    private const uint GlUnsignedByte = 0x1401;
    private const uint GlFramebuffer = 0x8D40;
    private const uint GlColorAttachment0 = 0x8CE0;
    private const uint GlFramebufferComplete = 0x8CD5;
    private const uint GlTextureMinFilter = 0x2801;
    private const uint GlTextureMagFilter = 0x2800;
    private const uint GlLinear = 0x2601;
    private const uint GlTriangleStrip = 0x0005;
    private const uint GlArrayBuffer = 0x8892;
    private const uint GlStaticDraw = 0x88E4;
    private const uint GlFloat = 0x1406;
    private const uint GlVertexShader = 0x8B31;
    private const uint GlFragmentShader = 0x8B30;
    private const uint GlCompileStatus = 0x8B81;
    private const uint GlLinkStatus = 0x8B82;
    private const uint GlTexture0 = 0x84C0;
    private const int GlTrue = 1;
    private const int GlFalse = 0;

    // DRM fourcc codes for PipeWire SPA video formats.
    // PipeWire SPA_VIDEO_FORMAT_BGRx: bytes in memory: B, G, R, x → fourcc XRGB8888
    // PipeWire SPA_VIDEO_FORMAT_RGBx: bytes in memory: R, G, B, x → fourcc XBGR8888
    internal const uint DrmFormatXrgb8888 = 0x34325258u; // 'XR24' = PipeWire BGRx
    internal const uint DrmFormatArgb8888 = 0x34325241u; // 'AR24' = PipeWire BGRA
    internal const uint DrmFormatXbgr8888 = 0x34324258u; // 'XB24' = PipeWire RGBx
    internal const uint DrmFormatAbgr8888 = 0x34324241u; // 'AB24' = PipeWire RGBA

    /// <summary>
    /// Maps a PipeWire SPA video format to the DRM fourcc used to import the buffer. Any SPA format
    /// not listed falls back to ARGB8888.
    /// </summary>
    internal static uint SpaFormatToDrmFourcc(uint spaFormat) => spaFormat switch
    {
        PipeWireNative.SpaVideoFormatRGBx => DrmFormatXbgr8888,  // RGBx → XBGR8888: memory R,G,B,x
        PipeWireNative.SpaVideoFormatBGRx => DrmFormatXrgb8888,  // BGRx → XRGB8888: memory B,G,R,x
        PipeWireNative.SpaVideoFormatRGBA => DrmFormatAbgr8888,  // RGBA → ABGR8888: memory R,G,B,A
        PipeWireNative.SpaVideoFormatBGRA => DrmFormatArgb8888,  // BGRA → ARGB8888: memory B,G,R,A
        _ => DrmFormatArgb8888,
    };

    // ---- EGL P/Invokes ----

    [DllImport(LibEgl)]
    private static extern IntPtr eglGetDisplay(IntPtr displayId);

    [DllImport(LibEgl)]
    private static extern int eglInitialize(IntPtr dpy, out int major, out int minor);

    [DllImport(LibEgl)]
    private static extern int eglBindAPI(uint api);

    [DllImport(LibEgl)]
    private static extern int eglChooseConfig(IntPtr dpy,
        int[] attribList, out IntPtr config, int configSize, out int numConfig);

    [DllImport(LibEgl)]
    private static extern IntPtr eglCreateContext(IntPtr dpy,
        IntPtr config, IntPtr shareContext, int[] attribList);

    [DllImport(LibEgl)]
    private static extern int eglMakeCurrent(IntPtr dpy,
        IntPtr draw, IntPtr read, IntPtr ctx);

    [DllImport(LibEgl)]
    private static extern IntPtr eglCreateImageKHR(IntPtr dpy,
        IntPtr ctx, uint target, IntPtr buffer, int[] attribList);

    [DllImport(LibEgl)]
    private static extern int eglDestroyImageKHR(IntPtr dpy, IntPtr image);

    [DllImport(LibEgl)]
    private static extern int eglGetError();

    /// <summary>
    /// Has no DllImport. EnsureInitialized resolves the entry point through eglGetProcAddress and
    /// wraps it in this delegate.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void GlEGLImageTargetTexture2DOESFn(uint target, IntPtr image);

    [DllImport(LibEgl, CharSet = CharSet.Ansi)]
    private static extern IntPtr eglGetProcAddress(string procName);

    // ---- GLES2 P/Invokes ----

    [DllImport(LibGles)]
    private static extern unsafe void glGenTextures(int n, uint* textures);

    [DllImport(LibGles)]
    private static extern unsafe void glDeleteTextures(int n, uint* textures);

    [DllImport(LibGles)]
    private static extern void glBindTexture(uint target, uint texture);

    [DllImport(LibGles)]
    private static extern void glTexParameteri(uint target, uint pname, int param);

    [DllImport(LibGles)]
    private static extern void glTexImage2D(uint target, int level, int internalFormat,
        int width, int height, int border, uint format, uint type, IntPtr pixels);

    [DllImport(LibGles)]
    private static extern unsafe void glGenFramebuffers(int n, uint* framebuffers);

    [DllImport(LibGles)]
    private static extern void glBindFramebuffer(uint target, uint framebuffer);

    [DllImport(LibGles)]
    private static extern void glFramebufferTexture2D(uint target, uint attachment,
        uint textarget, uint texture, int level);

    [DllImport(LibGles)]
    private static extern uint glCheckFramebufferStatus(uint target);

    [DllImport(LibGles)]
    private static extern void glViewport(int x, int y, int width, int height);

    [DllImport(LibGles)]
    private static extern unsafe void glReadPixels(int x, int y, int width, int height,
        uint format, uint type, void* pixels);

    [DllImport(LibGles)]
    private static extern uint glCreateShader(uint type);

    [DllImport(LibGles)]
    private static extern unsafe void glShaderSource(uint shader, int count,
        nint* strings, int* lengths);

    [DllImport(LibGles)]
    private static extern void glCompileShader(uint shader);

    [DllImport(LibGles)]
    private static extern void glGetShaderiv(uint shader, uint pname, out int param);

    [DllImport(LibGles)]
    private static extern void glDeleteShader(uint shader);

    [DllImport(LibGles)]
    private static extern uint glCreateProgram();

    [DllImport(LibGles)]
    private static extern void glAttachShader(uint program, uint shader);

    [DllImport(LibGles)]
    private static extern void glLinkProgram(uint program);

    [DllImport(LibGles)]
    private static extern void glGetProgramiv(uint program, uint pname, out int param);

    [DllImport(LibGles)]
    private static extern void glUseProgram(uint program);

    [DllImport(LibGles, CharSet = CharSet.Ansi)]
    private static extern int glGetUniformLocation(uint program, string name);

    [DllImport(LibGles)]
    private static extern void glUniform1i(int location, int value);

    [DllImport(LibGles, CharSet = CharSet.Ansi)]
    private static extern int glGetAttribLocation(uint program, string name);

    [DllImport(LibGles)]
    private static extern void glEnableVertexAttribArray(uint index);

    [DllImport(LibGles)]
    private static extern void glDisableVertexAttribArray(uint index);

    [DllImport(LibGles)]
    private static unsafe extern void glVertexAttribPointer(uint index, int size,
        uint type, int normalized, int stride, void* pointer);

    [DllImport(LibGles)]
    private static extern unsafe void glGenBuffers(int n, uint* buffers);

    [DllImport(LibGles)]
    private static extern void glBindBuffer(uint target, uint buffer);

    [DllImport(LibGles)]
    private static extern unsafe void glBufferData(uint target, nint size,
        void* data, uint usage);

    [DllImport(LibGles)]
    private static extern void glActiveTexture(uint texture);

    [DllImport(LibGles)]
    private static extern void glDrawArrays(uint mode, int first, int count);

    // ---- State ----

    private static GlEGLImageTargetTexture2DOESFn? _glEGLImageTargetTexture2DOES;
    /// <summary>
    /// Set only after every setup step succeeds. From then on EnsureInitialized returns at once.
    /// </summary>
    private static bool _initialized;
    /// <summary>
    /// Once set, initialization is never retried, so a missing library or driver costs only one
    /// attempt.
    /// </summary>
    private static bool _initFailed;

    /// <summary>
    /// The display and context are created once and kept for the life of the process.
    /// </summary>
    private static IntPtr _eglDisplay = IntPtr.Zero;
    private static IntPtr _eglContext = IntPtr.Zero;

    // GL object ids (uint handles)
    private static uint _srcTex;  // GL_TEXTURE_EXTERNAL_OES
    /// <summary>
    /// This texture is the framebuffer's color attachment. Its storage is sized by EnsureFboSize.
    /// </summary>
    private static uint _dstTex;  // GL_TEXTURE_2D (FBO color)
    private static uint _fbo;
    private static uint _vbo;
    private static uint _program;
    /// <summary>
    /// These attribute and uniform locations are looked up after linking and used on every draw.
    /// </summary>
    private static int _posAttr;
    private static int _tcAttr;
    private static int _texUnif;

    /// <summary>
    /// Both start at 0, so the first non-zero size requested allocates the framebuffer texture.
    /// </summary>
    private static int _fboW;
    private static int _fboH;

    /// <summary>
    /// Returns true once dst holds dstW×dstH RGBA pixels, and false if initialization or the image
    /// import failed. dst must hold at least dstW*dstH*4 bytes; for example, 1280×720 needs
    /// 3,686,400 bytes. The context is made current only in EnsureInitialized, and EGL tracks the
    /// current context per thread, so calls belong on the thread that first initialized.
    /// </summary>
    internal static unsafe bool Scale(
        int fd, int srcW, int srcH, int srcStride, uint drmFourcc, ulong modifier,
        int planeOffset,
        int dstW, int dstH, byte[] dst)
    {
        if (!EnsureInitialized()) return false;

        // The 64-bit format modifier is split into two 32-bit attributes. For example,
        // 0x0000000500000002 gives lo 2 and hi 5, and the cast keeps the bit pattern even when the
        // low half is above int.MaxValue. EglNone ends the list.
        int[] attribs = {
            EglWidth,  srcW,
            EglHeight, srcH,
            EglLinuxDrmFourccExt, (int)drmFourcc,
            EglDmaBufPlane0FdExt, fd,
            EglDmaBufPlane0OffsetExt, planeOffset,
            EglDmaBufPlane0PitchExt, srcStride,
            EglDmaBufPlane0ModLoExt, (int)(modifier & 0xFFFFFFFF),
            EglDmaBufPlane0ModHiExt, (int)(modifier >> 32),
            EglNone
        };

        // A dma-buf import takes no context and no client buffer. The buffer is described entirely
        // by the attribute list.
        var image = eglCreateImageKHR(_eglDisplay, EglNoContext, EglLinuxDmaBufExt, IntPtr.Zero, attribs);
        if (image == EglNoImage)
        {
            Logger.LogWarning("EglDmaBufScaler: eglCreateImageKHR failed (err={E:X})", eglGetError());
            return false;
        }

        // The finally releases the EGLImage after each frame, on success and on exceptions alike.
        try
        {
            // Bind EGLImage → GL_TEXTURE_EXTERNAL_OES
            glBindTexture(GlTextureExternalOes, _srcTex);
            // The non-null assertion holds because EnsureInitialized sets the delegate before it
            // marks the state initialized.
            _glEGLImageTargetTexture2DOES!(GlTextureExternalOes, image);
            glBindTexture(GlTextureExternalOes, 0);

            // (Re)allocate FBO color texture if size changed
            EnsureFboSize(dstW, dstH);

            // Bind FBO as draw target
            glBindFramebuffer(GlFramebuffer, _fbo);
            // Matching the viewport to the destination size makes the full-screen quad cover
            // exactly dstW×dstH pixels. That is where the scaling happens, with linear filtering
            // on the source texture.
            glViewport(0, 0, dstW, dstH);

            // Draw scaled quad
            glUseProgram(_program);
            glActiveTexture(GlTexture0);
            glBindTexture(GlTextureExternalOes, _srcTex);
            // This points the sampler uniform at texture unit 0, the unit selected just above.
            glUniform1i(_texUnif, 0);

            glBindBuffer(GlArrayBuffer, _vbo);
            glEnableVertexAttribArray((uint)_posAttr);
            // Each vertex is four floats (16 bytes). Position takes the first two and the texture
            // coordinate starts at byte offset 8.
            glVertexAttribPointer((uint)_posAttr, 2, GlFloat, GlFalse, 4 * sizeof(float), (void*)0);
            glEnableVertexAttribArray((uint)_tcAttr);
            glVertexAttribPointer((uint)_tcAttr, 2, GlFloat, GlFalse, 4 * sizeof(float), (void*)(2 * sizeof(float)));
            // The four vertices form two triangles in strip order and fill the viewport.
            glDrawArrays(GlTriangleStrip, 0, 4);

            // Read scaled pixels into the caller's buffer
            fixed (byte* pDst = dst)
                glReadPixels(0, 0, dstW, dstH, GlRgba, GlUnsignedByte, pDst);

            // Clean up per-frame bindings
            glDisableVertexAttribArray((uint)_posAttr);
            glDisableVertexAttribArray((uint)_tcAttr);
            glBindBuffer(GlArrayBuffer, 0);
            glBindTexture(GlTextureExternalOes, 0);
            glBindFramebuffer(GlFramebuffer, 0);
            return true;
        }
        finally
        {
            eglDestroyImageKHR(_eglDisplay, image);
        }
    }

    // ---- Initialization ----

    private static bool EnsureInitialized()
    {
        // Each step below that fails logs a warning and goes through Fail, so the outcome is
        // remembered.
        if (_initialized) return true;
        if (_initFailed) return false;

        try
        {
            // The default display needs no window-system handle, which allows headless use.
            _eglDisplay = eglGetDisplay(EglDefaultDisplay);
            if (_eglDisplay == EglNoDisplay)
            {
                Logger.LogWarning("EglDmaBufScaler: eglGetDisplay failed");
                return Fail();
            }

            int major, minor;
            if (eglInitialize(_eglDisplay, out major, out minor) == EglFalse)
            {
                Logger.LogWarning("EglDmaBufScaler: eglInitialize failed (err={E:X})", eglGetError());
                return Fail();
            }

            // The GLES API is bound before the context is created, so the new context is a GLES
            // context.
            if (eglBindAPI(EglOpenGlEsApi) == EglFalse)
            {
                Logger.LogWarning("EglDmaBufScaler: eglBindAPI(ES) failed");
                return Fail();
            }

            int[] cfgAttribs = { EglRenderableType, EglOpenGlEs2Bit, EglNone };
            // Asks for one config with ES2 rendering support. A success result with a count of 0
            // means nothing matched, and it is treated as a failure.
            if (eglChooseConfig(_eglDisplay, cfgAttribs, out var config, 1, out int cfgCount) == EglFalse ||
                cfgCount == 0)
            {
                Logger.LogWarning("EglDmaBufScaler: eglChooseConfig failed (err={E:X})", eglGetError());
                return Fail();
            }

            // Requests an OpenGL ES 2.0 context, which matches the GLSL ES 1.00 shaders below.
            int[] ctxAttribs = { EglContextClientVersion, 2, EglNone };
            _eglContext = eglCreateContext(_eglDisplay, config, EglNoContext, ctxAttribs);
            if (_eglContext == EglNoContext)
            {
                Logger.LogWarning("EglDmaBufScaler: eglCreateContext failed (err={E:X})", eglGetError());
                return Fail();
            }

            // No draw or read surface is bound. Rendering goes only into the framebuffer object.
            if (eglMakeCurrent(_eglDisplay, EglNoSurface, EglNoSurface, _eglContext) == EglFalse)
            {
                Logger.LogWarning("EglDmaBufScaler: eglMakeCurrent surfaceless failed (err={E:X})", eglGetError());
                return Fail();
            }

            // Load the extension function
            var fnPtr = eglGetProcAddress("glEGLImageTargetTexture2DOES");
            if (fnPtr == IntPtr.Zero)
            {
                Logger.LogWarning("EglDmaBufScaler: glEGLImageTargetTexture2DOES not found");
                return Fail();
            }
            _glEGLImageTargetTexture2DOES =
                Marshal.GetDelegateForFunctionPointer<GlEGLImageTargetTexture2DOESFn>(fnPtr);

            // The program must link before CreateVbo and CreateTextures run, and all three need
            // the context made current above.
            if (!CompileProgram()) return Fail();
            CreateVbo();
            CreateTextures();

            _initialized = true;
            Logger.LogInformation("EglDmaBufScaler: initialized (EGL+GLES2).");
            return true;
        }
        catch (Exception ex)
        {
            // Exceptions such as DllNotFoundException, when a library is missing, are logged and
            // counted as a failed initialization.
            Logger.LogWarning(ex, "EglDmaBufScaler: initialization exception.");
            return Fail();
        }
    }

    /// <summary>
    /// Records the failure for later calls and returns false so callers can write return Fail().
    /// </summary>
    private static bool Fail()
    {
        _initFailed = true;
        return false;
    }

    /// <summary>
    /// Returns the shader name, or 0 on compile failure. GL never hands out 0 as a shader name, so
    /// callers test for it.
    /// </summary>
    private static uint CompileShader(uint type, string src)
    {
        uint shader = glCreateShader(type);
        SetShaderSource(shader, src);
        glCompileShader(shader);
        glGetShaderiv(shader, GlCompileStatus, out int ok);
        if (ok == 0)
        {
            Logger.LogWarning("EglDmaBufScaler: shader compile failed (type={T})", type);
            glDeleteShader(shader);
            return 0;
        }
        return shader;
    }

    private static bool CompileProgram()
    {
        const string vs =
            "attribute vec4 aPos;\n" +
            "attribute vec2 aTex;\n" +
            "varying vec2 vTex;\n" +
            "void main() { gl_Position = aPos; vTex = aTex; }\n";

        // No swizzle: the buffer is imported with the fourcc of its format, so sampling already
        // returns red, green, blue and alpha in place, and the RGBA readback keeps that order.
        const string fs =
            "#extension GL_OES_EGL_image_external : require\n" +
            "precision mediump float;\n" +
            "uniform samplerExternalOES uTex;\n" +
            "varying vec2 vTex;\n" +
            "void main() { gl_FragColor = texture2D(uTex, vTex); }\n";

        uint vert = CompileShader(GlVertexShader, vs);
        uint frag = CompileShader(GlFragmentShader, fs);
        // If either stage failed, the program is never created.
        if (vert == 0 || frag == 0) return false;

        _program = glCreateProgram();
        glAttachShader(_program, vert);
        glAttachShader(_program, frag);
        glLinkProgram(_program);
        glGetProgramiv(_program, GlLinkStatus, out int ok);
        // The shaders are deleted right after linking. The linked program keeps its compiled code,
        // so they are not needed again.
        glDeleteShader(vert);
        glDeleteShader(frag);

        if (ok == 0)
        {
            Logger.LogWarning("EglDmaBufScaler: shader link failed");
            return false;
        }

        // These names must match the attribute and uniform names declared in the shader sources
        // above.
        _posAttr = glGetAttribLocation(_program, "aPos");
        _tcAttr = glGetAttribLocation(_program, "aTex");
        _texUnif = glGetUniformLocation(_program, "uTex");
        return true;
    }

    private static unsafe void CreateVbo()
    {
        // Full-screen quad: pos(x,y) + texcoord(s,t)
        // GL viewport origin is bottom-left; flip V (t) so output matches top-left row-major memory layout.
        float[] verts =
        {
            // x     y     s    t
            -1f,  1f,  0f, 1f,
             1f,  1f,  1f, 1f,
            -1f, -1f,  0f, 0f,
             1f, -1f,  1f, 0f,
        };

        // Upload happens once. The quad never changes, so the buffer uses static draw.
        uint vbo;
        glGenBuffers(1, &vbo);
        _vbo = vbo;
        glBindBuffer(GlArrayBuffer, _vbo);
        fixed (float* p = verts)
            glBufferData(GlArrayBuffer, verts.Length * sizeof(float), p, GlStaticDraw);
        glBindBuffer(GlArrayBuffer, 0);
    }

    /// <summary>
    /// Creates the GL objects that are reused every frame. Linear filtering on the source texture
    /// gives smooth sampling when the output size differs from the input.
    /// </summary>
    private static unsafe void CreateTextures()
    {
        uint src;
        glGenTextures(1, &src);
        _srcTex = src;
        glBindTexture(GlTextureExternalOes, _srcTex);
        glTexParameteri(GlTextureExternalOes, GlTextureMinFilter, (int)GlLinear);
        glTexParameteri(GlTextureExternalOes, GlTextureMagFilter, (int)GlLinear);
        glBindTexture(GlTextureExternalOes, 0);

        uint dst;
        glGenTextures(1, &dst);
        // This texture gets no storage here. EnsureFboSize allocates it at the requested size.
        _dstTex = dst;
        // GL_TEXTURE_2D and its filter params are configured in EnsureFboSize
        // after the correct dimensions are known.

        uint fbo;
        glGenFramebuffers(1, &fbo);
        _fbo = fbo;
    }

    /// <summary>
    /// Reallocates the color texture only when the size changes. For example, calls with 1920×1080
    /// and then 1920×1080 again allocate once, while a later 1280×720 call allocates again.
    /// </summary>
    private static void EnsureFboSize(int w, int h)
    {
        if (_fboW == w && _fboH == h) return;

        glBindTexture(GlTexture2D, _dstTex);
        // Passing no pixels allocates storage at the new size without uploading data.
        glTexImage2D(GlTexture2D, 0, (int)GlRgba, w, h, 0, GlRgba, GlUnsignedByte, IntPtr.Zero);
        glTexParameteri(GlTexture2D, GlTextureMinFilter, (int)GlLinear);
        glTexParameteri(GlTexture2D, GlTextureMagFilter, (int)GlLinear);
        glBindTexture(GlTexture2D, 0);

        glBindFramebuffer(GlFramebuffer, _fbo);
        glFramebufferTexture2D(GlFramebuffer, GlColorAttachment0, GlTexture2D, _dstTex, 0);
        // An incomplete status is only logged. The cached size is still updated, so the same size
        // is not checked again.
        uint status = glCheckFramebufferStatus(GlFramebuffer);
        if (status != GlFramebufferComplete)
            Logger.LogWarning("EglDmaBufScaler: FBO incomplete (status={S:X})", status);
        glBindFramebuffer(GlFramebuffer, 0);

        _fboW = w;
        _fboH = h;
    }
}
