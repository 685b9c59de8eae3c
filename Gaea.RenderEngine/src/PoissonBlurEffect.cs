/*
 * Runs a blur pass inside a PassScope, with color on unit 0 and depth on unit 1. It passes the
 * size of one texel and a sample count chosen from Quality, then makes the closing device call.
 */
using System;
using System.Numerics;
using DalsaTec.Gaea.RenderEngine.Backends;
using DalsaTec.Gaea.RenderEngine.Rendering;

// Fullscreen blur pass: samples the color and depth inputs and writes the output framebuffer.
// Quality selects the sample count handed to the shader.
internal sealed class PoissonBlurEffect : IGlPostProcessEffect, IDisposable
{
    public string Name => _name;

    public bool IsEnabled { get => _enabled; set => _enabled = value; }

    private readonly string _name = StringTable.sgt(10825);
    private bool _enabled = true;

    /// <summary>
    /// Public field with a default of 1, which maps to 8 samples.
    /// </summary>
    public int Quality = 1;

    private readonly ShaderProgram _program;

    public PoissonBlurEffect(OpenTKRenderDevice device)
    {
        _program = device.CreateProgram(ShaderIncluder.ExpandIncludes(StringTable.sgt(11346)), ShaderIncluder.ExpandIncludes(StringTable.sgt(11371)));
    }

    public void Apply(OpenTKRenderDevice device, RenderContext context, int inputColorTex, int depthTex, int outputFbo, int width, int height)
    {
        using PassScope scope = PassHelpers.BeginPass(outputFbo, width, height);
        _program.Bind();
        PassHelpers.BindColorInput(_program, inputColorTex);
        PassHelpers.BindSecondInput(_program, depthTex);
        // One texel in 0..1 texture coordinates; for a 1920x1080 output this is about (0.00052,
        // 0.00093).
        Vector2 texelSize = new Vector2(1f / width, 1f / height);
        _program.SetUniform(StringTable.sgt(11648), in texelSize);
        int sampleCount = 0;
        // 0 gives 4 samples, 1 gives 8 and 2 gives 12; 3 and any other value, negatives included,
        // give 13.
        switch (Quality)
        {
            case 0:
                sampleCount = 4;
                break;
            case 1:
                sampleCount = 8;
                break;
            case 2:
                sampleCount = 12;
                break;
            case 3:
                sampleCount = 13;
                break;
            default:
                sampleCount = 13;
                break;
        }
        _program.SetUniform(StringTable.sgt(11684), sampleCount);
        device.EndGpuTimer();
    }

    public void Dispose()
    {
        _program.Dispose();
    }
}
