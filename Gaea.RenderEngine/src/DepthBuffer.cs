/*
 * Keeps a depth-only offscreen framebuffer whose size follows each call, fills it by blitting
 * depth from either the default framebuffer or the currently bound draw framebuffer, and reads
 * single texels back. Both copy methods call Resize first, so the target exists before the blit.
 * TryReadDepth only succeeds after a Resize. Dispose zeroes the handles and the size, which makes
 * the next Resize rebuild the target and makes reads fail until then.
 */
using System;
using OpenTK.Graphics.OpenGL4;

/// <summary>
/// Depth-only offscreen framebuffer. The scene depth is blitted into it so that single texels
/// can be read back, e.g. for picking.
/// </summary>
internal sealed class DepthBuffer : IDisposable
{
    /// <summary>
    /// Zero means no framebuffer exists; Resize, TryReadDepth and Dispose all test for it.
    /// </summary>
    private int _framebuffer;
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

    // (Re)creates the depth target to match the size, with nearest filtering and no color buffers.
    public void Resize(int width, int height)
    {
        // Sizes of zero or below become 1, so a 0x0 request still yields a 1x1 target.
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        // Rebuilding is skipped only when a target already exists at exactly this size; any size
        // change deletes and recreates both GL objects.
        if (_framebuffer != 0 && width == _width && height == _height)
        {
            return;
        }

        Dispose();
        _width = width;
        _height = height;
        _framebuffer = GL.GenFramebuffer();
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, _framebuffer);
        _depthTexture = GL.GenTexture();
        GL.BindTexture(TextureTarget.Texture2D, _depthTexture);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, 9728);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, 9728);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, 33071);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, 33071);
        // Storage is allocated with no initial data; the blits fill it later.
        GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.DepthComponent24, _width, _height, 0, PixelFormat.DepthComponent, PixelType.Float, IntPtr.Zero);
        GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthAttachment, TextureTarget.Texture2D, _depthTexture, 0);
        // With no color attachment, the draw and read buffers are set to none so the completeness
        // check does not fail on a missing color buffer.
        GL.DrawBuffer(DrawBufferMode.None);
        GL.ReadBuffer(ReadBufferMode.None);
        FramebufferErrorCode status = GL.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
        if (status != FramebufferErrorCode.FramebufferComplete)
        {
            throw new InvalidOperationException(StringTable.sgt(10771) + status.ToString());
        }

        // Leaves the default framebuffer bound on return, while the depth texture stays bound on
        // the active texture unit.
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
    }

    // (Re)creates the depth target and blits the default framebuffer's depth into it.
    public void CopyFromDefault(int width, int height)
    {
        Resize(width, height);
        GL.BindFramebuffer(FramebufferTarget.ReadFramebuffer, 0);
        GL.BindFramebuffer(FramebufferTarget.DrawFramebuffer, _framebuffer);
        // Copies the same rectangle from the origin on both sides; depth blits require nearest
        // filtering.
        GL.BlitFramebuffer(0, 0, _width, _height, 0, 0, _width, _height, ClearBufferMask.DepthBufferBit, BlitFramebufferFilter.Nearest);
        GL.BindFramebuffer(FramebufferTarget.ReadFramebuffer, 0);
        GL.BindFramebuffer(FramebufferTarget.DrawFramebuffer, 0);
    }

    // Blits the depth of the currently bound draw framebuffer into the depth target,
    // then restores the previous read and draw bindings.
    public void CopyFromBound(int width, int height)
    {
        Resize(width, height);
        int previousRead = GL.GetInteger(GetPName.ReadFramebufferBinding);
        int previousDraw = GL.GetInteger(GetPName.DrawFramebufferBinding);
        int source = previousDraw;
        GL.BindFramebuffer(FramebufferTarget.ReadFramebuffer, source);
        GL.BindFramebuffer(FramebufferTarget.DrawFramebuffer, _framebuffer);
        GL.BlitFramebuffer(0, 0, _width, _height, 0, 0, _width, _height, ClearBufferMask.DepthBufferBit, BlitFramebufferFilter.Nearest);
        // Puts back the caller's read and draw bindings, unlike CopyFromDefault, which leaves both
        // at 0.
        GL.BindFramebuffer(FramebufferTarget.ReadFramebuffer, previousRead);
        GL.BindFramebuffer(FramebufferTarget.DrawFramebuffer, previousDraw);
    }

    public bool TryReadDepth(int x, int y, out float depth)
    {
        // On any failure depth stays 1, the far end of the 0..1 range.
        depth = 1f;
        if (_framebuffer == 0)
        {
            return false;
        }

        // Casting to uint turns negative coordinates into huge values, so one comparison rejects
        // both negative and too-large positions; x = -1 becomes 4294967295.
        if ((uint)x >= (uint)_width || (uint)y >= (uint)_height)
        {
            return false;
        }

        // Callers count y from the top while GL rows start at the bottom: with height 600, y = 0
        // reads row 599 and y = 599 reads row 0.
        int flippedY = _height - 1 - y;
        GL.BindFramebuffer(FramebufferTarget.ReadFramebuffer, _framebuffer);
        GL.ReadPixels(x, flippedY, 1, 1, PixelFormat.DepthComponent, PixelType.Float, ref depth);
        // Leaves the read binding at 0, whatever was bound before the call.
        GL.BindFramebuffer(FramebufferTarget.ReadFramebuffer, 0);
        return true;
    }

    public void Dispose()
    {
        // Zero handles are skipped, so a second call, or a call before any Resize, deletes
        // nothing.
        if (_depthTexture != 0) GL.DeleteTexture(_depthTexture);
        if (_framebuffer != 0) GL.DeleteFramebuffer(_framebuffer);
        _depthTexture = 0;
        _framebuffer = 0;
        _width = 0;
        _height = 0;
    }
}
