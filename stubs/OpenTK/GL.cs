// Stand-in for OpenTK.Graphics.OpenGL4 (OpenGL bindings): the calls do nothing; object names count up from 1,
// status queries report success, everything else returns its default. Enum values are the OpenGL constants.
namespace OpenTK.Graphics.OpenGL4;

public enum EnableCap { CullFace = 0x0B44, DepthTest = 0x0B71, Blend = 0x0BE2 }
public enum DepthFunction { Lequal = 0x0203 }
public enum TriangleFace { Front = 0x0404, Back = 0x0405 }
public enum FrontFaceDirection { Cw = 0x0900, Ccw = 0x0901 }
public enum BlendingFactor { One = 1, SrcAlpha = 0x0302, OneMinusSrcAlpha = 0x0303 }
public enum BlendEquationMode { FuncAdd = 0x8006 }
public enum GetPName
{
    PackAlignment = 0x0D05, ArrayBufferBinding = 0x8894, VertexArrayBinding = 0x85B5, CurrentProgram = 0x8B8D,
    FramebufferBinding = 0x8CA6, DrawFramebufferBinding = 0x8CA6, ReadFramebufferBinding = 0x8CAA,
    NumExtensions = 0x821D, ShaderStorageBufferBinding = 0x90D3,
}
public enum StringNameIndexed { Extensions = 0x1F03 }
[Flags] public enum ClearBufferMask { DepthBufferBit = 0x0100, ColorBufferBit = 0x4000 }
public enum ClearBuffer { Color = 0x1800 }
public enum ReadBufferMode { None = 0, ColorAttachment0 = 0x8CE0 }
public enum DrawBufferMode { None = 0, ColorAttachment0 = 0x8CE0 }
public enum DrawBuffersEnum { None = 0, ColorAttachment0 = 0x8CE0 }
public enum PixelInternalFormat { Rgb8 = 0x8051, Rgba8 = 0x8058, DepthComponent24 = 0x81A6, R32f = 0x822E, R32ui = 0x8236 }
public enum PixelFormat { DepthComponent = 0x1902, Red = 0x1903, Rgb = 0x1907, Rgba = 0x1908, RedInteger = 0x8D94 }
public enum PixelType { UnsignedByte = 0x1401, UnsignedInt = 0x1405, Float = 0x1406 }
public enum PixelStoreParameter { PackAlignment = 0x0D05 }
public enum TextureTarget { Texture2D = 0x0DE1 }
public enum TextureParameterName { TextureMagFilter = 0x2800, TextureMinFilter = 0x2801, TextureWrapS = 0x2802, TextureWrapT = 0x2803 }
public enum TextureMinFilter { Nearest = 0x2600, Linear = 0x2601, LinearMipmapLinear = 0x2703 }
public enum TextureMagFilter { Nearest = 0x2600, Linear = 0x2601 }
public enum TextureWrapMode { ClampToEdge = 0x812F }
public enum GenerateMipmapTarget { Texture2D = 0x0DE1 }
public enum ExtTextureFilterAnisotropic { TextureMaxAnisotropyExt = 0x84FE, MaxTextureMaxAnisotropyExt = 0x84FF }
public enum TextureUnit { Texture0 = 0x84C0, Texture1 = 0x84C1 }
public enum FramebufferTarget { ReadFramebuffer = 0x8CA8, DrawFramebuffer = 0x8CA9, Framebuffer = 0x8D40 }
public enum FramebufferAttachment { ColorAttachment0 = 0x8CE0, DepthAttachment = 0x8D00 }
public enum FramebufferErrorCode { FramebufferComplete = 0x8CD5 }
public enum BlitFramebufferFilter { Nearest = 0x2600 }
public enum PrimitiveType { Triangles = 0x0004 }
public enum BufferTarget { ArrayBuffer = 0x8892, ElementArrayBuffer = 0x8893, ShaderStorageBuffer = 0x90D2 }
public enum BufferRangeTarget { ShaderStorageBuffer = 0x90D2 }
public enum BufferUsageHint { DynamicDraw = 0x88E8, StaticDraw = 0x88E4 }
public enum VertexAttribPointerType { Float = 0x1406 }
public enum DrawElementsType { UnsignedInt = 0x1405 }
public enum ShaderType { FragmentShader = 0x8B30, VertexShader = 0x8B31 }
public enum ShaderParameter { CompileStatus = 0x8B81 }
public enum GetProgramParameterName { LinkStatus = 0x8B82 }
public enum ErrorCode { NoError = 0 }

public static class GL
{
    private static int _lastName;

    private static int NewName() => Interlocked.Increment(ref _lastName);

    public static int GenBuffer() => NewName();
    public static int GenFramebuffer() => NewName();
    public static int GenTexture() => NewName();
    public static int GenVertexArray() => NewName();
    public static int CreateProgram() => NewName();
    public static int CreateShader(ShaderType type) => NewName();

    public static FramebufferErrorCode CheckFramebufferStatus(FramebufferTarget target) => FramebufferErrorCode.FramebufferComplete;
    public static void GetShader(int shader, ShaderParameter name, out int value) => value = 1;
    public static void GetProgram(int program, GetProgramParameterName name, out int value) => value = 1;
    public static string GetShaderInfoLog(int shader) => string.Empty;
    public static string GetProgramInfoLog(int program) => string.Empty;
    public static string GetString(StringNameIndexed name, int index) => string.Empty;
    public static int GetInteger(GetPName name) => 0;
    public static void GetFloat(GetPName name, ref float value) { }
    public static ErrorCode GetError() => ErrorCode.NoError;
    public static int GetUniformLocation(int program, string name) => -1;

    public static void ActiveTexture(TextureUnit unit) { }
    public static void AttachShader(int program, int shader) { }
    public static void DetachShader(int program, int shader) { }
    public static void ShaderSource(int shader, string source) { }
    public static void CompileShader(int shader) { }
    public static void LinkProgram(int program) { }
    public static void UseProgram(int program) { }
    public static void BindBuffer(BufferTarget target, int buffer) { }
    public static void BindBufferBase(BufferRangeTarget target, int index, int buffer) { }
    public static void BindFramebuffer(FramebufferTarget target, int framebuffer) { }
    public static void BindTexture(TextureTarget target, int texture) { }
    public static void BindVertexArray(int array) { }
    public static void BlendEquation(BlendEquationMode mode) { }
    public static void BlendFunc(BlendingFactor src, BlendingFactor dst) { }
    public static void BlitFramebuffer(int srcX0, int srcY0, int srcX1, int srcY1, int dstX0, int dstY0, int dstX1, int dstY1,
        ClearBufferMask mask, BlitFramebufferFilter filter) { }
    public static void BufferData<T>(BufferTarget target, int size, T[] data, BufferUsageHint usage) where T : struct { }
    public static void BufferSubData<T>(BufferTarget target, IntPtr offset, int size, T[] data) where T : struct { }
    public static void Clear(ClearBufferMask mask) { }
    public static void ClearBuffer(ClearBuffer buffer, int drawBuffer, ref uint value) { }
    public static void ClearColor(float r, float g, float b, float a) { }
    public static void ColorMask(bool r, bool g, bool b, bool a) { }
    public static void CullFace(TriangleFace face) { }
    public static void DeleteBuffer(int buffer) { }
    public static void DeleteFramebuffer(int framebuffer) { }
    public static void DeleteProgram(int program) { }
    public static void DeleteShader(int shader) { }
    public static void DeleteTexture(int texture) { }
    public static void DeleteVertexArray(int array) { }
    public static void DepthFunc(DepthFunction func) { }
    public static void DepthMask(bool flag) { }
    public static void Enable(EnableCap cap) { }
    public static void Disable(EnableCap cap) { }
    public static void DrawArrays(PrimitiveType mode, int first, int count) { }
    public static void DrawBuffer(DrawBufferMode mode) { }
    public static void DrawBuffers(int n, DrawBuffersEnum[] bufs) { }
    public static void DrawElements(PrimitiveType mode, int count, DrawElementsType type, int offset) { }
    public static void EnableVertexAttribArray(int index) { }
    public static void FramebufferTexture2D(FramebufferTarget target, FramebufferAttachment attachment, TextureTarget textarget, int texture, int level) { }
    public static void FrontFace(FrontFaceDirection mode) { }
    public static void GenerateMipmap(GenerateMipmapTarget target) { }
    public static void PixelStore(PixelStoreParameter name, int param) { }
    public static void ReadBuffer(ReadBufferMode mode) { }
    public static void ReadPixels<T>(int x, int y, int width, int height, PixelFormat format, PixelType type, T[] pixels) where T : struct { }
    public static void ReadPixels<T>(int x, int y, int width, int height, PixelFormat format, PixelType type, ref T pixels) where T : struct { }
    public static void TexImage2D<T>(TextureTarget target, int level, PixelInternalFormat internalformat, int width, int height, int border,
        PixelFormat format, PixelType type, T[] pixels) where T : struct { }
    public static void TexImage2D(TextureTarget target, int level, PixelInternalFormat internalformat, int width, int height, int border,
        PixelFormat format, PixelType type, IntPtr pixels) { }
    public static void TexParameter(TextureTarget target, TextureParameterName name, int param) { }
    public static void TexParameter(TextureTarget target, TextureParameterName name, float param) { }
    public static void Uniform1(int location, float v) { }
    public static void Uniform1(int location, int v) { }
    public static void Uniform1(int location, uint v) { }
    public static void Uniform2(int location, float x, float y) { }
    public static void Uniform3(int location, float x, float y, float z) { }
    public static void Uniform4(int location, float x, float y, float z, float w) { }
    public static void UniformMatrix4(int location, bool transpose, ref OpenTK.Mathematics.Matrix4 matrix) { }
    public static void VertexAttribPointer(int index, int size, VertexAttribPointerType type, bool normalized, int stride, int offset) { }
    public static void Viewport(int x, int y, int width, int height) { }
}
