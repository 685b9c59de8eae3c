/*
 * Owns one framebuffer with a single RGBA8 color texture that can be rendered into and then
 * sampled. Resize creates or recreates the GL objects, Dispose deletes them, and the exposed ids
 * stay zero until the first Resize.
 */
using System;
using OpenTK.Graphics.OpenGL4;

/// <summary>
/// An offscreen FBO with a single RGBA8 color attachment.
/// </summary>
internal sealed class ColorTarget : IDisposable
{
    int _fbo;
    int _colorTex;
    int _width;
    int _height;

    /// <summary>The framebuffer id</summary>
    public int Framebuffer => _fbo;

    /// <summary>The color texture id</summary>
    public int Texture => _colorTex;

    /// <summary>Resize to the given pixel size if it changed</summary>
    public void Resize(int width, int height)
    {
        // Sizes are clamped to at least one pixel, so Resize(0, 720) builds a 1×720 target.
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        // A nonzero framebuffer id means the objects exist, so an unchanged size needs no rebuild;
        // after Dispose the id is zero and the next call rebuilds.
        if (_fbo != 0 && _width == width && _height == height)
        {
            return;
        }

        Dispose();
        _width = width;
        _height = height;

        _fbo = GL.GenFramebuffer();
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, _fbo);

        _colorTex = GL.GenTexture();
        GL.BindTexture(TextureTarget.Texture2D, _colorTex);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
        // A null data pointer allocates storage without uploading pixels, so contents are
        // undefined until first drawn.
        GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba8, _width, _height, 0, PixelFormat.Rgba, PixelType.UnsignedByte, nint.Zero);
        GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, TextureTarget.Texture2D, _colorTex, 0);

        GL.DrawBuffer(DrawBufferMode.ColorAttachment0);
        GL.ReadBuffer(ReadBufferMode.ColorAttachment0);
        FramebufferErrorCode status = GL.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
        if (status != FramebufferErrorCode.FramebufferComplete)
        {
            // Throws with the framebuffer status appended to the message.
            throw new InvalidOperationException(StringTable.a(28784) + status);
        }

        // Unbinds so later draws go to the default framebuffer until a caller binds this one.
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
    }

    /// <summary>Release GL objects</summary>
    public void Dispose()
    {
        if (_colorTex != 0)
        {
            GL.DeleteTexture(_colorTex);
        }

        if (_fbo != 0)
        {
            GL.DeleteFramebuffer(_fbo);
        }

        // Zeroing the ids lets Dispose run again without deleting twice and forces the next Resize
        // to rebuild.
        _colorTex = 0;
        _fbo = 0;
        _width = 0;
        _height = 0;
    }
}
