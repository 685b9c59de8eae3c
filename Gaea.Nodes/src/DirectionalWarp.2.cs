/*
 * Warps the input heightmap in one direction, with the Custom elevation port supplying the warp
 * map. Build throws if either port is unconnected. When Randomizations is above 1, further warps
 * at jittered angles are blended into the first result, and UpdateUI shows BlendMode and Seed only
 * in that case.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

/// <summary>
/// Warp a Heightmap in a constant direction.
/// </summary>
[Family(kFamilyWarp)]
[Name("DirectionalWarp")]
[Keywords("directional warp")]
[ShortCode("dw")]
[Toolbox(NodeCategory.Adjust)]
[Classification(Classification.LOCAL)]
public class DirectionalWarp : Node
{
    private const string PORT_CUSTOM = "Custom";

    private float strength = 0.25f;
    private float angle = 45f;
    private int randomizations = 1;
    private BlendMode blend;
    private int seed = Global.GetRandomSeed();
    private EdgeBehaviour edgeBehaviour = EdgeBehaviour.Wrap;

    public DirectionalWarp()
    {
        Name = "DirectionalWarp";
        Ports.Add(new(PORT_CUSTOM, PortType.Elevation));
    }

    [Parameter(0.25f, 0f, 5f)]
    public float Strength
    {
        get => strength;
        set => strength = value;
    }

    [Parameter(45, 0, 360f)]
    public float Direction
    {
        get => angle;
        set => angle = value;
    }

    [Parameter(1, 1, 10)]
    public int Randomizations
    {
        get => randomizations;
        set => randomizations = value;
    }

    [Parameter(Parameters.Radio, BlendMode.Blend)]
    public BlendMode BlendMode
    {
        get => blend;
        set => blend = value;
    }

    [Parameter(Parameters.Seed)]
    public int Seed
    {
        get => seed;
        set => seed = value;
    }

    [Parameter(Parameters.Radio, EdgeBehaviour.Wrap)]
    [Name("Edge Behaviour")]
    public EdgeBehaviour EdgeBehaviour
    {
        get => edgeBehaviour;
        set => edgeBehaviour = value;
    }

    internal override void UpdateUI()
    {
        var visWarpMode = Randomizations > 1;
        VisibilityTable[nameof(BlendMode)] = visWarpMode;
        VisibilityTable[nameof(Seed)] = visWarpMode;
    }

    internal override void Build()
    {
        var inMap = GetInputMap(kPortInput);
        var custom = GetInputMap(PORT_CUSTOM);

        if (inMap == null)
        {
            throw ExHelper.RequiredNotConnected(kPortInput);
        }

        if (custom == null)
        {
            throw ExHelper.RequiredNotConnected(PORT_CUSTOM);
        }

        var output = Warps.DirectionWarp(inMap, custom, Strength, Direction, EdgeBehaviour);

        if (Randomizations > 1)
        {
            // Seeding from Seed makes the jitter sequence, and so the output, repeat for the same
            // seed.
            var prng = new XorShift64Star(Seed);
            // Each pass blends a new warp into the running output at weight 1/Randomizations, with
            // prng.NextRange(0, 51) added to Direction and no wrap to 360. With Randomizations 4
            // this gives four blends at 0.25 each, on top of the base warp.
            for (int i = 0; i < Randomizations; i++)
            {
                output = Blends.CombineBlend(BlendMode, 1f / Randomizations, output,
                    Warps.DirectionWarp(inMap, custom, Strength, Direction + prng.NextRange(0, 51), EdgeBehaviour));
            }
        }

        Commit(output, true, false);
    }
}
