using OpenTK.Graphics.OpenGL4;
using DalsaTec.Gaea.RenderEngine.Rendering;

/// <summary>
/// Helpers for running a screen-space post-processing pass into a target framebuffer.
/// </summary>
internal static class PassHelpers
{
    public static PassScope BeginPass(int framebuffer, int width, int height)
    {
        return new PassScope(framebuffer, width, height);
    }

    // Texture units the fullscreen effects sample: unit 0 = the source color,
    // unit 1 = (where used) the second input.
    public static void BindColorInput(ShaderProgram program, int texture)
    {
        // Unit 0 is the main color input; the sampler uniform must point at the same unit.
        GL.ActiveTexture(TextureUnit.Texture0);
        GL.BindTexture(TextureTarget.Texture2D, texture);
        program.SetUniform(StringTable.sgt(10834), 0);
    }

    public static void BindSecondInput(ShaderProgram program, int texture)
    {
        // Unit 1 carries the second input, usually depth, and leaves unit 1 active afterwards.
        GL.ActiveTexture(TextureUnit.Texture1);
        GL.BindTexture(TextureTarget.Texture2D, texture);
        program.SetUniform(StringTable.sgt(11294), 1);
    }
}
