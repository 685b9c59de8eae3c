/*
 * Runs a fullscreen lighting pass inside a PassScope: color goes to unit 0 and depth to unit 1,
 * camera and strength uniforms are uploaded, and then LightingMode picks the color set before the
 * final device call. Mode 2 derives its colors from the scene's LightingSettings; every other mode
 * uploads the three color properties.
 */
using System;
using System.Numerics;
using DalsaTec.Gaea.RenderEngine.Backends;
using DalsaTec.Gaea.RenderEngine.Rendering;

// Screen-space lighting post-effect. A fullscreen pass reads the color + depth inputs, receives the
// clip-to-world matrix and camera position, and is fed either the scene's lighting colors
// (mode 2) or its own ambient, sun and shadow colors.
internal sealed class LightingEffect : IGlPostProcessEffect, IDisposable
{
    public string Name => _name;

    public bool IsEnabled { get => _enabled; set => _enabled = value; }

    public float Strength { get => _strength; set => _strength = value; }

    public int LightingMode { get => _lightingMode; set => _lightingMode = value; }

    public Vector3 AmbientColor { get => _ambientColor; set => _ambientColor = value; }
    public Vector3 SunColor { get => _sunColor; set => _sunColor = value; }
    public Vector3 ShadowColor { get => _shadowColor; set => _shadowColor = value; }

    private readonly string _name = StringTable.sgt(10878);
    /// <summary>
    /// Left at its default of false, so the effect starts disabled.
    /// </summary>
    private bool _enabled;
    private float _strength = 0.25f;
    /// <summary>
    /// Defaults to 2, so a new instance takes its colors from the scene.
    /// </summary>
    private int _lightingMode = 2;
    private Vector3 _ambientColor = new Vector3(0.55f, 0.6f, 0.7f);
    private Vector3 _sunColor = new Vector3(0.7f, 0.6f, 0.55f);
    private Vector3 _shadowColor = new Vector3(0.0f, 0.1f, 0.2f);

    private readonly ShaderProgram _program;

    public LightingEffect(OpenTKRenderDevice device)
    {
        _program = device.CreateProgram(ShaderIncluder.ExpandIncludes(StringTable.sgt(11077)), ShaderIncluder.ExpandIncludes(StringTable.sgt(11545)));
    }

    public void Apply(OpenTKRenderDevice device, RenderContext context, int inputColorTex, int depthTex, int outputFbo, int width, int height)
    {
        using PassScope scope = PassHelpers.BeginPass(outputFbo, width, height);
        _program.Bind();
        PassHelpers.BindColorInput(_program, inputColorTex);
        PassHelpers.BindSecondInput(_program, depthTex);
        _program.SetUniform(StringTable.sgt(11631), context.ClipToWorldMatrix);
        _program.SetUniform(StringTable.sgt(11936), context.Camera.Position);
        _program.SetUniform(StringTable.sgt(11952), Strength);
        // Collapses the mode to a flag: 0 gives 0, and any other value, 1 or 2 alike, gives 1.
        _program.SetUniform(StringTable.sgt(11972), (LightingMode != 0) ? 1 : 0);
        if (LightingMode == 2)
        {
            // Example: an ambient of (0.5, 0.5, 0.5) uploads 0.85 per channel here; with a sun of
            // (1, 1, 1) the next uniform gets 0.35 + 0.55 = 0.9 per channel.
            _program.SetUniform(StringTable.sgt(11982), context.LightingSettings.AmbientColor * 1.7f);
            _program.SetUniform(StringTable.sgt(11984), context.LightingSettings.SunColor * 0.35f + context.LightingSettings.AmbientColor * 1.1f);
            // Fixed at the same value as the ShadowColor default, so the ShadowColor property has
            // no effect in this mode.
            _program.SetUniform(StringTable.sgt(12023), new Vector3(0f, 0.1f, 0.2f));
            _program.SetUniform(StringTable.sgt(11784), context.LightingSettings.SunDirection);
        }
        else
        {
            // The sun direction is uploaded only in mode 2; here that uniform keeps whatever value
            // was last set on the program, since GL uniform values persist in the program object.
            _program.SetUniform(StringTable.sgt(11982), AmbientColor);
            _program.SetUniform(StringTable.sgt(11984), SunColor);
            _program.SetUniform(StringTable.sgt(12023), ShadowColor);
        }
        // Called last, while the pass scope is still open and before its dispose resets state.
        device.EndGpuTimer();
    }

    public void Dispose()
    {
        _program.Dispose();
    }
}
