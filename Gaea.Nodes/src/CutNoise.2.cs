/*
 * Generates cut noise at the context's X resolution, scales it by Gain, multiplies it by the input
 * map when the input is connected, and commits the result.
 */
using System.Runtime.InteropServices;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using Serilog;

namespace DalsaTec.Gaea.Nodes;

[Name(nameof(CutNoise))]
[Family("Basic")]
[Classification(Classification.Base)]
[Toolbox(NodeCategory.Generators)]
[RequiresBaking]
public class CutNoise : Node
{
    private float scale = 0.5f;

    private int octaves = 3;

    private float gain = 0.5f;

    /// <summary>
    /// Each new instance draws its own seed, so two fresh nodes differ until Seed is set.
    /// </summary>
    private int seed = Global.GetRandomSeed();

    [Parameter(0.5f, 0f, 1f)]
    public float Scale
    {
        get
        {
            return scale;
        }
        set
        {
            scale = value;
        }
    }

    [Parameter(3f, 1f, 14f)]
    public int Octaves
    {
        get
        {
            return octaves;
        }
        set
        {
            octaves = value;
        }
    }

    [Parameter(0.5f, 0f, 1f)]
    public float Gain
    {
        get
        {
            return gain;
        }
        set
        {
            gain = value;
        }
    }

    [Parameter(Parameters.Seed)]
    public int Seed
    {
        get
        {
            return seed;
        }
        set
        {
            seed = value;
        }
    }

    public CutNoise()
    {
        base.Name = LanguageStrings.CutNoise;
    }

    internal override void Build()
    {
        // Gain multiplies every value, so Gain 0 gives an all-zero map whatever the other
        // settings.
        Map map = Migrated.CutNoiseProcess(context.Resolution.X, Scale, Octaves, Seed) * Gain;
        // An unconnected input leaves the noise as is; a connected one acts as a multiplier, so
        // input values of 0 cut the noise to 0.
        if (base.In.IsConnected)
        {
            map *= base.In.GetMap();
        }
        Commit(map, true, true);
    }
}
