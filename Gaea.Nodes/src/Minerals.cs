/*
 * Generates a mask texture by passing the node's size, layer, deformation, correlation,
 * dispersion, warp, depth offset and seed settings to Texture3D.Generate in volume display mode
 * with SliceY at zero, then commits the result. The In port's map and an output that starts as
 * default are both passed by reference, and the generator fills the output.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.SyclFunctions;

namespace DalsaTec.Gaea.Nodes;

[New(NewNodeType.Featured)]
[Family("Texture")]
[Name("Minerals")]
[Classification(Classification.Texture)]
[Toolbox(NodeCategory.Default)]
[ShortCode("min")]
public class Minerals : Node
{
    private float _offsetZ;
    private float _size = 0.5f;
    private int _layers = 5;
    private float _deformation = 0.25f;
    private float _correlation = 0.5f;
    private float _dispersion = 0.5f;
    private float _warp = 0.25f;
    /// <summary>
    /// Each new node draws a random seed, so two fresh instances differ until Seed is set.
    /// </summary>
    private int _seed = Global.GetRandomSeed();

    public Minerals()
    {
        Name = "";
    }

    [Parameter(0.5f, 0f, 2f)]
    public float Size
    {
        get => _size;
        set => _size = value;
    }

    /// <summary>
    /// Declared as an int, while the parameter bounds are written as floats from 1 to 30.
    /// </summary>
    [Parameter(5f, 1f, 30f)]
    public int Layers
    {
        get => _layers;
        set => _layers = value;
    }

    [Parameter(0.25f, 0f, 1f)]
    public float Deformation
    {
        get => _deformation;
        set => _deformation = value;
    }

    [Parameter(0.5f, 0f, 1f)]
    public float Correlation
    {
        get => _correlation;
        set => _correlation = value;
    }

    [Parameter(0.5f, 0f, 1f)]
    public float Dispersion
    {
        get => _dispersion;
        set => _dispersion = value;
    }

    [Parameter(0.25f, 0f, 1f)]
    public float Warp
    {
        get => _warp;
        set => _warp = value;
    }

    [Parameter(0f, -1f, 1f)]
    public float OffsetZ
    {
        get => _offsetZ;
        set => _offsetZ = value;
    }

    [Parameter(Parameters.Seed)]
    public int Seed
    {
        get => _seed;
        set => _seed = value;
    }

    internal override void Build()
    {
        RenderAsMask(true);
        // The input map is fetched without checking whether the port is connected, and it is
        // handed to the generator as is.
        Map input = Ports.GetMap(In);
        Map output = default;
        Texture3D.Generate(new Texture3D.Parameters
        {
            Size = Size,
            LayerCount = Layers,
            Deformation = Deformation,
            Correlation = Correlation,
            Dispersion = Dispersion,
            Warp = Warp,
            OffsetZ = OffsetZ,
            Seed = Seed,
            DisplayMode = Texture3D.DisplayMode.Volume,
            SliceY = 0f
        }, ref input, ref output);
        // Output is committed only after Generate returns, so it holds whatever the generator
        // wrote into the reference.
        Commit(output, true, true);
    }
}
