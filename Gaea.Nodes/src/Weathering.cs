using System;
using System.Collections.Generic;
using System.Numerics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing;
using DalsaTec.Gaea.Engine.Processing._1D.Spline;
using DalsaTec.Gaea.Engine.SyclFunctions;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

[Name("Weathering")]
[Family("Surface")]
[ShortCode("we")]
[Classification(Classification.Advanced)]
[Toolbox(NodeCategory.Adjust)]
public class Weathering : Node
{
    #region Variables

    bool _invert;
    bool _washed;
    bool _darker;
    float _scale = oa.edt(93);
    float _creep = oa.edt(93);
    float _amount = oa.edt(2);
    float _dirt = oa.edt(97);

    float _hue;
    float _sat;
    float _lightness;
    private readonly Polyline1DIrregular lineR = new Polyline1DIrregular(PolylineInterpolationMethod.Hermite);

    #endregion

    #region Properties

    /// <summary>
    /// Scale simulates child droplets falling on surfaces. Higher levels will create
    /// fine sprays of liquid over all surfaces.
    /// </summary>
    [Group("Primary"), Parameter(0.1f, 0, 1)]
    public float Scale
    {
        get
        {
            return _scale;
        }
        set
        {
            _scale = value;
        }
    }

    /// <summary>
    /// Creep simulates the spread and coverage of falling liquids. Lower values
    /// have simulated materials that tend to stay put, trapped in crevices.
    /// </summary>
    [Parameter(0.1f, 0, 1)]
    public float Creep
    {
        get
        {
            return _creep;
        }
        set
        {
            _creep = value;
        }
    }

    /// <summary>
    /// Strength controls the visibility of the falling color. Lower amounts
    /// mean more of the current color remains visible.  Higher amounts are
    /// more subtle mixes of falling color on the surface.
    /// </summary>
    [Parameter(0.8f, 0, 1)]
    public float Amount
    {
        get
        {
            return _amount;
        }
        set
        {
            _amount = value;
        }
    }

    /// <summary>
    /// Intensifies the color with it starts to pool.
    /// </summary>
    [Parameter(false, 0, 1)]
    public bool WashedOut
    {
        get
        {
            return _washed;
        }
        set
        {
            _washed = value;
        }
    }

    /// <summary>
    /// Inverts the colorization.
    /// </summary>
    [Parameter(false, 0, 1)]
    public bool Inverse
    {
        get
        {
            return _invert;
        }
        set
        {
            _invert = value;
        }
    }

    /// <summary>
    /// Dirt adds a layer of dust to the surface.
    /// </summary>
    [Parameter(0.01f, 0, 1), Separator]
    public float Dirt
    {
        get
        {
            return _dirt;
        }
        set
        {
            _dirt = value;
        }
    }

    /// <summary>
    /// Discolors areas that have been affected by dirt.
    /// </summary>
    [Parameter(false, 0, 1)]
    public bool Darker
    {
        get
        {
            return _darker;
        }
        set
        {
            _darker = value;
        }
    }

    /// <summary>
    /// Adjusts the hue of the resulting color.
    /// </summary>
    [Group("Post Processing"), Parameter(0, -1, 1)]
    public float Hue
    {
        get
        {
            return _hue;
        }
        set
        {
            _hue = value;
        }
    }

    /// <summary>
    /// Adjusts the colorfulness of the resulting color.
    /// </summary>
    [Parameter(0, -1, 1)]
    public float Saturation
    {
        get
        {
            return _sat;
        }
        set
        {
            _sat = value;
        }
    }

    /// <summary>
    /// Adjusts the brightness of the resulting color.
    /// </summary>
    [Parameter(0, -1, 1)]
    public float Lightness
    {
        get
        {
            return _lightness;
        }
        set
        {
            _lightness = value;
        }
    }

    #endregion

    #region Functions
    /// <summary>
    /// Constructs a new Weathering node.
    /// </summary>
    public Weathering()
    {
        Name = "Weathering";
        Ports.Add(new Port("CW", PortType.Color));
    }

    internal override void Build()
    {
        PluginRegistry.LoadGradientsAsync(false).Wait();

        RenderAsColor(true);

        // Both inputs are copied so the inversion and later processing never modify maps owned by
        // upstream nodes.
        var c = Ins[1]?.GetMap()?.Copy();
        Map i = In.GetMap()?.Copy();

        if (c == null)
        {
            // When the second port is unconnected the node falls back to its own source, and
            // building stops with an error only if that is also missing.
            c = Get.Source(this)?.Copy();
            if (c == null)
            {
                throw ExHelper.RequiredNotConnected(nv.edl(994));
            }
        }

        // Inversion is applied before the ramp, soil texture and occlusion are built, so all three
        // read the inverted surface.
        if (Inverse)
        {
            c = c.Invert();
        }

        var palColors = PluginRegistry.Gradients.GetColors(Guid.Parse(nv.edl(1004)));
        // An empty palette gives a count of zero, the loop adds no points and the ramp is rebuilt
        // from an empty list.
        float pgc = palColors.Length;
        var linePoints = new List<Float4>();
        for (int p = 0; p < pgc; p += 1)
        {
            // Each palette colour becomes a ramp point whose W is its index over the colour count;
            // with four colours the points sit at 0, 0.25, 0.5 and 0.75, so the last colour never
            // lands at 1.
            linePoints.Add(new Float4(((float)palColors[p].R) / oa.edt(257), ((float)palColors[p].G) / oa.edt(257), ((float)palColors[p].B) / oa.edt(257), p / pgc));
        }

        // The palette ramp is rebuilt on every build, keyed on each colour's W position and
        // interpolated against its X channel, so GetRampHue reads the current palette rather than
        // one left from an earlier build.
        lineR.RebuildFromUnsortedData(linePoints, item => item.W, item => item.X);

        var ds = Texturize.Soil2(c, MathEx.Remap(Scale, oa.edt(85), oa.edt(72)));
        float decimalValue = oa.edt(5) - Creep;

        // The soil texture is raised to a power derived from Creep before being looked up in the
        // ramp, so Creep reshapes how the texture spreads across the palette.
        var f = Map.Generate(ds.ToReference().Power(decimalValue), GetRampHue);
        f = f.Saturate();
        Map finalColorOffset = null;

        // Create Color Transport and get the splatter colors
        if (WashedOut)
        {
            var ctsp = new ColorTransport.Parameters()
            {
                Resolution = context.Resolution,
                TransportDistance = oa.edt(2),
                SedimentDensity = oa.edt(102),
                Blend = oa.edt(102),
                FlowVolume = oa.edt(0),
                ColorHold = oa.edt(2),
                LaminarFlow = false,
                Seed = Id
            };

            (Map, Map, Map?, Map?) inputs = (c, f, null, null);
            ColorTransport.Simulation(ctsp, ref inputs, ref finalColorOffset);
            // The transported colour replaces the streak colour, so every later step sees the
            // washed result when WashedOut is on.
            f = finalColorOffset.Copy();
        }

        Map at;
        // Start working on dirt if there is a value
        if (Dirt != oa.edt(0))
        {
            var lightingproperties = new Lightingproperties(context.Resolution) { RelativePowerDistribution = true };
            lightingproperties.Quality = 6;
            lightingproperties.Iterations = 3;
            lightingproperties.Directions = 5;
            lightingproperties.Radius = oa.edt(82);
            lightingproperties.MapSizeRelativity = false;
            lightingproperties.Flip = false;
            lightingproperties.MapResolutionRelativity = true;
            lightingproperties.Normalize = true;
            lightingproperties.Shadows = false;
            lightingproperties.LightingModel = LightingAmbientOcclusionModel.Directional;
            lightingproperties.Directions = 5;
            lightingproperties.Iterations = 3;
            lightingproperties.SetRadiusCurve(oa.edt(254), oa.edt(151));
            lightingproperties.SetInputs(c, null);
            Map heightSharp = lightingproperties.AmbientOcclusionModel.Copy();
            // With Darker set the occlusion is raised to an exponent above one, which deepens its
            // falloff and darkens sheltered areas instead of lightening them.
            heightSharp = heightSharp.Power(Darker ? oa.edt(5) + Dirt : oa.edt(5) - Dirt);
            // The incoming colour is multiplied by the occlusion term before blending, so dirt
            // only tints the base colour and the streaks are mixed over it at Amount.
            at = Blends.Mix(i * heightSharp, f, Amount);
            // The occlusion map is released straight after the mix because nothing later reads it.
            heightSharp.Dispose();
        }
        else
        {
            at = Blends.Mix(i, f, Amount);
        }

        // Hue, Saturation, and Lightness adjustments
        if (Hue != oa.edt(0) || Saturation != oa.edt(0) || Lightness != oa.edt(0))
        {
            at = ColorCore.HSL(at, Hue, Saturation, Lightness);
        }

        Commit(at, true, true);

        // These copies are released only after Commit has taken the result.
        f.Dispose();
        i.Dispose();
        return;

        // This local function reads lineR, so it relies on the ramp having been rebuilt earlier in
        // the same build.
        Vector<float> GetRampHue(Vector<float> h)
        {
            return lineR.Interpolate(h);
        }
    }

    #endregion
}
