/*
 * Holds two GL helpers used for rendering and picking. RenderTarget owns a framebuffer with an
 * RGBA8 color texture and a 24-bit depth texture; Resize recreates them whenever the clamped size
 * changes, and Bind makes the target current and sets the viewport. PickingShaderPair owns a
 * normal and a picking shader program for one definition. It returns one of them per draw
 * according to whether the DrawContext is in picking mode, and disposes both together.
 */
using System;
using OpenTK.Graphics.OpenGL4;
using DalsaTec.Gaea.RenderEngine.Rendering;

/// <summary>
/// An offscreen FBO holding an RGBA8 color attachment and a 24-bit depth attachment
/// </summary>
internal sealed class RenderTarget : IDisposable
{
    int _fbo;
    int _colorTex;
    int _depthTex;

    /// <summary>The color texture id</summary>
    public int ColorTexture => _colorTex;

    /// <summary>The depth texture id</summary>
    public int DepthTexture => _depthTex;

    /// <summary>Resize to the given pixel size if it changed</summary>
    public void Resize(int width, int height)
    {
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        // Width and Height double as the cached size, so with a live framebuffer and an equal
        // clamped size nothing is rebuilt; zero or negative sizes become one pixel.
        if (_fbo != 0 && Width == width && Height == height)
        {
            return;
        }

        Dispose();
        Width = width;
        Height = height;

        _fbo = GL.GenFramebuffer();
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, _fbo);

        _colorTex = GL.GenTexture();
        GL.BindTexture(TextureTarget.Texture2D, _colorTex);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
        GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba8, Width, Height, 0, PixelFormat.Rgba, PixelType.UnsignedByte, nint.Zero);
        GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, TextureTarget.Texture2D, _colorTex, 0);

        _depthTex = GL.GenTexture();
        GL.BindTexture(TextureTarget.Texture2D, _depthTex);
        // Depth uses Nearest filtering so samples return stored depth values rather than blends of
        // neighbouring texels.
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Nearest);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Nearest);
        // DepthComponent24 gives the depth test its storage; the Float type only describes the
        // absent upload data.
        GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.DepthComponent24, Width, Height, 0, PixelFormat.DepthComponent, PixelType.Float, nint.Zero);
        GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthAttachment, TextureTarget.Texture2D, _depthTex, 0);

        GL.DrawBuffer(DrawBufferMode.ColorAttachment0);
        GL.ReadBuffer(ReadBufferMode.ColorAttachment0);
        FramebufferErrorCode status = GL.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
        if (status != FramebufferErrorCode.FramebufferComplete)
        {
            throw new InvalidOperationException(StringTable.a(28812) + status);
        }

        GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
    }

    /// <summary>Bind this target for rendering and set the viewport to its full size</summary>
    public void Bind()
    {
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, _fbo);
        // Changes the GL viewport to the whole target, so a caller drawing to another surface
        // afterwards must set its own viewport.
        GL.Viewport(0, 0, Width, Height);
    }

    /// <summary>Release GL objects</summary>
    public void Dispose()
    {
        if (_colorTex != 0)
        {
            GL.DeleteTexture(_colorTex);
        }

        if (_depthTex != 0)
        {
            GL.DeleteTexture(_depthTex);
        }

        if (_fbo != 0)
        {
            GL.DeleteFramebuffer(_fbo);
        }

        // Ids and size go to zero so a repeated Dispose deletes nothing twice and the next Resize
        // rebuilds.
        _colorTex = 0;
        _depthTex = 0;
        _fbo = 0;
        Width = 0;
        Height = 0;
    }

    /// <summary>The texture width in pixels</summary>
    public int Width { get; private set; }

    /// <summary>The texture height in pixels</summary>
    public int Height { get; private set; }
}

/// <summary>
/// Paired normal-pass + picking-pass shader programs for one shader definition.
/// </summary>
internal sealed class PickingShaderPair : IDisposable
{
    /// <summary>The normal-pass program</summary>
    public readonly ShaderProgram NormalProgram;

    /// <summary>The picking-pass program</summary>
    public readonly ShaderProgram PickingProgram;

    /// <summary>Construct a shader pair</summary>
    public PickingShaderPair(ShaderProgram normalProgram, ShaderProgram pickingProgram)
    {
        NormalProgram = normalProgram;
        PickingProgram = pickingProgram;
    }

    /// <summary>Pick the program appropriate for the current render-context state</summary>
    public ShaderProgram SelectProgram(DrawContext ctx) => ctx.IsPicking ? PickingProgram : NormalProgram;

    /// <summary>Release GL resources</summary>
    public void Dispose()
    {
        // The pair owns both programs, so disposing it disposes both and neither should be
        // disposed separately.
        NormalProgram.Dispose();
        PickingProgram.Dispose();
    }
}
