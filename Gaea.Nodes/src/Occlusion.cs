/*
 * Computes an occlusion mask from a copy of the input heightmap, using Strength and the number of
 * octaves. Version is passed to the occlusion call as a flag.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

[Name("Occlusion"), Family("Generative"), Classification(Classification.Common), Toolbox(NodeCategory.Derive), ShortCode("ccl")]
public class Occlusion : Node
{
    private float _mStrength = 1f;

    private int _mOctaves = 3;

    /// <summary>
    /// Initializes the new instance of the node
    /// </summary>
    public Occlusion()
    { 
        Name = "Occlusion";
        // Build passes Version > 0 as the third argument to Occlusion, so a node built here with
        // Version 3 passes true.
        Version = 3;
    }

    [Parameter(2f, 0f, 10f)]
    public float Strength
    {
        get
        {
            return _mStrength;
        }
        set
        {
            _mStrength = value;
        }
    }

    /// <summary>
    /// Octaves is an int, while the parameter range of 1 to 10 is given in floats.
    /// </summary>
    [Parameter(1f, 1f, 10f)]
    public int Octaves
    {
        get
        {
            return _mOctaves;
        }
        set
        {
            _mOctaves = value;
        }
    }

    internal override void Build()
    {
        RenderAsMask();
        var map = In.GetMap().Copy();
        var output = map.Occlusion(Strength, Octaves, Version > 0);
        Commit(output);
    }
}
