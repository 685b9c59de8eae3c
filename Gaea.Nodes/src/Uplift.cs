/*
 * Builds an uplift terrain and can sum extra passes whose directions are randomly jittered around
 * Direction. The result is normalized and, if In is connected, multiplied by the input. Pass 0
 * uses Direction and Seed. Each extra pass i uses Seed + i for its own noise and takes its jitter
 * from an XorShift64Star seeded with Seed, so the same settings always give the same map.
 */
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

[Name(nameof(Uplift))]
[Family("Landscape")]
[Toolbox(NodeCategory.Substance)]
[Classification(Classification.Internal)]
[RequiresBaking]
public class Uplift : Node
{
    private int direction;
    private int passes = nv.ebp(1);
    private float scale = nv.ebr(2);
    private float spacing = nv.ebr(72);
    private int octaves = nv.ebp(11);
    private float jitter = nv.ebr(2);
    private int seed = Global.GetRandomSeed();

    public Uplift()
    {
        Name = ns.ebj(8335);
    }

    [Parameter(1, 1, 10)]
    public int Passes
    {
        get => passes;
        set => passes = value;
    }

    [Parameter(.5f, 0, 1)]
    public float Scale
    {
        get => scale;
        set => scale = value;
    }

    [Parameter(.6f, 0, 2)]
    public float Spacing
    {
        get => spacing;
        set => spacing = value;
    }

    [Parameter(10, 2, 12)]
    public int Octaves
    {
        get => octaves;
        set => octaves = value;
    }

    [Parameter(0, 0, 360)]
    public int Direction
    {
        get => direction;
        set => direction = value;
    }

    [Parameter(.5, 0, 1)]
    public float Jitter
    {
        get => jitter;
        set => jitter = value;
    }

    [Parameter(Parameters.Seed)]
    public int Seed
    {
        get => seed;
        set => seed = value;
    }

    internal override void Build()
    {
        var map = Landscapes.Uplift(context.Resolution, Scale, Spacing, Octaves, Direction, Seed);

        // Pass 0 is the base map, so the loop starts at 1; with Passes at 1 only the base map is
        // used.
        if (Passes > 1)
        {
            var maps = new List<Map>();
            var random = new XorShift64Star(Seed);
            for (var i = 1; i < Passes; i++)
            {
                Progress.Report((float)i / ((float)Passes) * nv.ebr(92));
                // nv.ebr(2) is subtracted from NextFloat to centre the random offset, which is
                // then scaled by Jitter, so a Jitter of 0 keeps every pass at Direction.
                var dir = Direction + (int)(nv.ebr(151) * ((random.NextFloat() - nv.ebr(2)) * Jitter));
                maps.Add(Landscapes.Uplift(context.Resolution, Scale, Spacing, Octaves, dir, Seed + i));
            }
            foreach (var m in maps)
            {
                // The extra maps are combined one at a time into the running map and disposed
                // afterwards. The running map is not disposed because it is committed.
                map = Blends.Combine(map, m);
            }
            maps.ForEach(x => x.Dispose());
        }
        // Normalizing happens before the input multiply, so In scales the normalized result.
        map.Normalize();

        if (In.IsConnected)
        {
            var inData = In.GetData();
            map *= inData;
        }
        Commit(map, true, true);
    }
}
