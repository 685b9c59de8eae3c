using System;
using OpenTK.Graphics.OpenGL4;
using DalsaTec.Gaea.RenderEngine.Rendering;

namespace DalsaTec.Gaea.RenderEngine.Backends;

/// <summary>
/// Straight pass-through of the input color into the output framebuffer.
/// </summary>
public sealed class GlCopyEffect : IGlPostProcessEffect, IDisposable
{
    private readonly ShaderProgram program;

    public string Name => StringTable.sgt(10828);

    public bool IsEnabled { get => enabled; set => enabled = value; }
    private bool enabled = true;

    public GlCopyEffect(OpenTKRenderDevice device)
    {
        program = device.CreateProgram(ShaderIncluder.ExpandIncludes(StringTable.sgt(11300)), ShaderIncluder.ExpandIncludes(StringTable.sgt(11325)));
    }

    public void Apply(OpenTKRenderDevice device, RenderContext rc, int inputColorTex, int depthTex, int outputFbo, int width, int height)
    {
        // Disposing the scope at the end of Apply restores GL state even if a later call throws.
        using var clean = PassHelpers.BeginPass(outputFbo, width, height);
        program.Bind();
        // Only the color input is bound; depthTex is not used by this effect.
        PassHelpers.BindColorInput(program, inputColorTex);
        // Draws the pass (the device's fullscreen triangle); every effect calls it last.
        device.EndGpuTimer();
    }

    public void Dispose() => program.Dispose();
}
