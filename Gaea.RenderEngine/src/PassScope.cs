using System;
using OpenTK.Graphics.OpenGL4;

/// <summary>
/// Scope for the screen-space post-effect passes: binds the destination framebuffer + viewport,
/// disables depth test, depth writes, blending and culling and clears the two input texture units;
/// on dispose it unbinds the textures, vertex array and program and re-enables depth writes.
/// </summary>
internal readonly struct PassScope : IDisposable
{
    /// <summary>
    /// One vertex array shared by every scope, created the first time the type is used, so a GL
    /// context must be current by then.
    /// </summary>
    private static readonly int _vertexArray = GL.GenVertexArray();
    private readonly bool _restoreDepthMask;

    public PassScope(int framebuffer, int width, int height)
    {
        // Always true when built through this constructor; a default-constructed struct leaves it
        // false and will not restore depth writes.
        _restoreDepthMask = true;
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, framebuffer);
        GL.Viewport(0, 0, width, height);
        GL.Disable(EnableCap.DepthTest);
        // Depth writes are turned off so a fullscreen pass cannot overwrite scene depth that later
        // passes sample.
        GL.DepthMask(false);
        GL.Disable(EnableCap.Blend);
        GL.Disable(EnableCap.CullFace);
        // Both input units are cleared so a texture left from an earlier pass is not sampled by
        // accident.
        GL.ActiveTexture(TextureUnit.Texture0);
        GL.BindTexture(TextureTarget.Texture2D, 0);
        GL.ActiveTexture(TextureUnit.Texture1);
        GL.BindTexture(TextureTarget.Texture2D, 0);
        GL.ActiveTexture(TextureUnit.Texture0);
        GL.BindVertexArray(_vertexArray);
    }

    public void Dispose()
    {
        GL.BindVertexArray(0);
        GL.ActiveTexture(TextureUnit.Texture0);
        GL.BindTexture(TextureTarget.Texture2D, 0);
        GL.ActiveTexture(TextureUnit.Texture1);
        GL.BindTexture(TextureTarget.Texture2D, 0);
        GL.ActiveTexture(TextureUnit.Texture0);
        // Dispose re-enables only depth writes; depth test, blend and cull stay disabled for the
        // caller to restore.
        GL.UseProgram(0);
        if (_restoreDepthMask)
        {
            GL.DepthMask(true);
        }
    }
}
