using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

[Name("RockMap"), Family("Generative"), Classification(Classification.Prolific), Toolbox(NodeCategory.Derive), ShortCode("km")]
public class RockMap : Node
{
    /// <summary>
    /// Density defaults to 0, which matches its parameter default.
    /// </summary>
    private float m_Density = 0.0f;

    private float m_Coverage = 0.33f;

    /// <summary>
    /// Initializes the new instance of the node
    /// </summary>
    public RockMap()
    { 
        Name = "Rock Map";
    }

    /// <summary>
    /// The amount of terrain with cliff details 
    /// </summary>
    [Parameter(0.33f, 0.0f, 1f)]
    public float Coverage
    {
        get
        {
            return this.m_Coverage;
        }
        set
        {
            this.m_Coverage = value;
        }
    }

    /// <summary>
    /// Strength of the cliff effect 
    /// </summary>
    [Parameter(0.0f, -1f, 1f)]
    public float Density
    {
        get
        {
            return m_Density;
        }
        set
        {
            m_Density = value;
        }
    }

    internal override void Build()
    {
        RenderAsMask();
        // No copy is taken here. The Cliffy result replaces the local reference to the input map.
        var map = In.GetMap();
        if (map == null)
            return;
        // Coverage sets how much terrain gets cliff detail, from 0 to 1. Density sets its strength
        // and may be negative, down to -1.
        map = map.Cliffy(Coverage, Density);
        Commit(map);
    }
}
