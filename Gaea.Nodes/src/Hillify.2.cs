/*
 * Wraps Erosions.Hillify as a graph node. Build copies the heightfield on the In port and hands it
 * to that routine together with Coverage, Creep, Surface and Seed. It receives a pair of maps: the
 * first becomes the node's main output, and the second is committed under the name Ridge for
 * display as a mask.
 */
using System;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Enums;
using DalsaTec.Gaea.Engine.Fx;

#nullable disable

namespace DalsaTec.Gaea.Nodes;

[Family("Erosion")]
[Name("Hillify")]
[ShortCode("hi")]
[Toolbox(NodeCategory.Modifiers)]
[Classification(Classification.Erosion)]

public class Hillify : Node
{
    private HillCoverage creep;
    private float coverage = 0.5f;
    private HillSurface surface = HillSurface.Eroded;
    /// <summary>
    /// Drawn once when the node is constructed and kept until the Seed property overwrites it.
    /// </summary>
    private int seed = Global.GetRandomSeed();

    public  Hillify()
    {
        this.Name = string.Intern("Hillify");
        this.Ports.Add(new Port(string.Intern("In"), PortType.Mountains){RenderIntent = RenderIntent.Mask});
    }

    
    [Parameter(0.5f, 0.0f, 1f)]
    public float Coverage
    {
        get => this.coverage;
        set => this.coverage = value;
    }

    
    [Parameter(Parameters.Enum, HillCoverage.Moderate, 0.0f, 1f)]
    public HillCoverage Creep
    {
        get => this.creep;
        set => this.creep = value;
    }

    
    [Parameter(Parameters.Enum, HillSurface.Eroded, 0.0f, 1f)]
    public HillSurface Surface
    {
        get => this.surface;
        set => this.surface = value;
    }

    
    [Parameter(Parameters.Seed)]
    public int Seed
    {
        get => this.seed;
        set => this.seed = value;
    }

    internal override void Build()
    {
        (Map, Map) tuple =
            Erosions.Hillify((this.In.As<MountainMap>().Map.Copy()), this.Coverage, this.Creep, this.Surface, this.Seed);
        Map map1 = tuple.Item1;
        Map map2 = tuple.Item2;
        // Tuple order matters here: only Item1 goes to the main output, and Item2 feeds the
        // separate Ridge output.
        this.Commit(map1, true, true);
        this.Commit("Ridge", map2, RenderIntent.Mask);
    }
}
