/*
 * Defines a node that passes its input map, Seed and Amount to Migrated.OrigamiProcess and commits
 * the returned map as its output.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using Serilog;

namespace DalsaTec.Gaea.Nodes;

[Name("Origami")]
[Family("Effect")]
[Toolbox(NodeCategory.Shape)]
[Classification(Classification.New)]
[ShortCode("or")]
public class Origami : Node
{
    private float amount = 0.25f;

    [Parameter(min: 0.0001f, max: 1f, defaultValue: 0.25f)]
    public float Amount
    {
        get => amount;
        set => amount = value;
    }

    /// <summary>
    /// Each new instance starts with a seed from Global.GetRandomSeed, which the Seed property can
    /// later overwrite.
    /// </summary>
    private int seed = Global.GetRandomSeed();

    [Parameter(Parameters.Seed)]
    public int Seed
    {
        get => seed;
        set => seed = value;
    }

    public Origami() => Name = "Origami";

    internal override void Build()
    {
        var input = GetMap(In);
        Commit(Migrated.OrigamiProcess(input, Seed, Amount), true, true);
    }
}
