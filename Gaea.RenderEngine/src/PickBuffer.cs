/*
 * Keeps an offscreen picking target, with an unsigned-integer id texture as its only color output
 * plus a depth texture, sized on demand. BeginPass resizes, binds and clears it and sets the depth
 * and blend state; the caller then draws ids, and EndPass returns rendering to the default
 * framebuffer. TryReadPick fetches the id and depth under one pixel. Dispose releases all three GL
 * objects and zeroes the size, so the next Resize rebuilds them.
 */
using System;
using OpenTK.Graphics.OpenGL4;

/// <summary>
/// Offscreen framebuffer for picking: an unsigned integer id attachment plus a depth attachment.
/// </summary>
internal sealed class PickBuffer : IDisposable
{
    /// <summary>
    /// Zero means no target exists; TryReadPick returns false in that case.
    /// </summary>
    private int _framebuffer;
    private int _idTexture;
    private int _depthTexture;
    private int _width;
    private int _height;

    public int Width
    {
        get
        {
            return _width;
        }
    }

    public int Height
    {
        get
        {
            return _height;
        }
    }

    // (Re)creates the offscreen target to match the size, with an R32UI id attachment
    // and a depth attachment.
    public void Resize(int width, int height)
    {
        // Sizes of zero or below are clamped to 1, giving at least a 1x1 target.
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        // A rebuild happens only on a size change or when no target exists; Dispose deletes the
        // old objects first.
        if (width == _width && height == _height && _framebuffer != 0)
        {
            return;
        }

        Dispose();
        _width = width;
        _height = height;
        _framebuffer = GL.GenFramebuffer();
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, _framebuffer);
        _idTexture = GL.GenTexture();
        GL.BindTexture(TextureTarget.Texture2D, _idTexture);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, 9728);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, 9728);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, 33071);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, 33071);
        // A 32-bit unsigned integer format, so each pixel holds one whole id that reads back as a
        // uint.
        GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.R32ui, _width, _height, 0, PixelFormat.RedInteger, PixelType.UnsignedInt, IntPtr.Zero);
        GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, TextureTarget.Texture2D, _idTexture, 0);
        _depthTexture = GL.GenTexture();
        GL.BindTexture(TextureTarget.Texture2D, _depthTexture);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, 9728);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, 9728);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, 33071);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, 33071);
        GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.DepthComponent24, _width, _height, 0, PixelFormat.DepthComponent, PixelType.Float, IntPtr.Zero);
        GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthAttachment, TextureTarget.Texture2D, _depthTexture, 0);
        // Routes fragment output 0 to the id texture.
        DrawBuffersEnum[] drawBuffers = { DrawBuffersEnum.ColorAttachment0 };
        GL.DrawBuffers(1, drawBuffers);
        FramebufferErrorCode status = GL.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
        if (status != FramebufferErrorCode.FramebufferComplete)
        {
            throw new InvalidOperationException(StringTable.sgt(11454) + status.ToString());
        }

        // Leaves the default framebuffer bound, while the depth texture stays bound on the active
        // unit.
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
    }

    // Binds it for rendering: clears ids & depth, and sets the depth/blend state
    // the pick pass needs.
    public void BeginPass(int width, int height)
    {
        Resize(width, height);
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, _framebuffer);
        GL.Viewport(0, 0, _width, _height);
        // The integer attachment is cleared through ClearBuffer rather than GL.Clear, since
        // GL.Clear gives undefined results for integer buffers; every id starts at 0, and pixels
        // left undrawn read back as 0.
        uint clearId = 0;
        GL.ClearBuffer(ClearBuffer.Color, 0, ref clearId);
        GL.Clear(ClearBufferMask.DepthBufferBit);
        GL.Disable(EnableCap.Blend);
        GL.Enable(EnableCap.DepthTest);
        GL.DepthMask(true);
        // With less-or-equal, a later draw at exactly the same depth still passes and overwrites
        // the id.
        GL.DepthFunc(DepthFunction.Lequal);
    }

    // Returns to the default framebuffer.
    public void EndPass()
    {
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
        // Turns writing back on for all four color channels when leaving the pass.
        GL.ColorMask(true, true, true, true);
    }

    public bool TryReadPick(int x, int y, out uint id, out float depth)
    {
        id = 0;
        depth = 1f;
        if (_framebuffer == 0) return false;
        // The uint cast rejects negative coordinates in the same comparison as too-large ones.
        if ((uint)x >= (uint)_width || (uint)y >= (uint)_height) return false;
        // Input y counts from the top while GL rows count from the bottom: with height 480, y = 10
        // reads row 469.
        int flippedY = _height - 1 - y;
        GL.ReadPixels(x, flippedY, 1, 1, PixelFormat.RedInteger, PixelType.UnsignedInt, ref id);
        GL.ReadPixels(x, flippedY, 1, 1, PixelFormat.DepthComponent, PixelType.Float, ref depth);
        return true;
    }

    public void Dispose()
    {
        if (_depthTexture != 0) GL.DeleteTexture(_depthTexture);
        if (_idTexture != 0) GL.DeleteTexture(_idTexture);
        if (_framebuffer != 0) GL.DeleteFramebuffer(_framebuffer);
        _depthTexture = 0;
        _idTexture = 0;
        _framebuffer = 0;
        _width = 0;
        _height = 0;
    }
}
