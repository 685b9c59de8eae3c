/*
 * Derives a color-rendered flow map by passing the input heightmap, a second input map and the
 * length, volume and seed settings to the flow simulation. The main input is required and the
 * second input map is passed on as it is fetched.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

[Name("Flow"), Family("Generative"), Classification(Classification.Prolific), Toolbox(NodeCategory.Derive), ShortCode("fl")]
public class FlowMap : Node
{
    private const string PORT_Precipitation = "Precipitation";
    
    private float m_FlowLength = 0.1f;

    private float m_FlowVolume = 0.5f;
    
    /// <summary>
    /// Each new node starts with its own seed from Global.GetRandomSeed until Seed is set, so two
    /// fresh nodes usually give different flow patterns.
    /// </summary>
    private int m_Seed = Global.GetRandomSeed();

    /// <summary>
    /// Initializes the new instance of the node.
    /// </summary>
    public FlowMap()
    { 
        Name = "Flow Map";
        // The added Extra port supplies a map beside the main In input.
        Ports.Add(new Port("K", PortType.Extra));
    }

    /// <summary>
    /// The length of simulation iterations
    /// </summary>
    [Parameter(0.1f, 0.0f, 1.0f), Curve(2f)]
    public float FlowLength
    {
        get
        {
            return m_FlowLength;
        }
        set
        {
            m_FlowLength = value;
        }
    }

    [Parameter(0.5f, 0.0f, 1.0f)]
    public float FlowVolume
    {
        get
        {
            return m_FlowVolume;
        }
        set
        {
            m_FlowVolume = value;
        }
    }

    [Parameter(Parameters.Seed)]
    public int Seed
    {
        get
        {
            return m_Seed;
        }
        set
        {
            m_Seed = value;
        }
    }

    internal override void Build()
    {
        var input = In.GetMap();
        var precipitation = Ins[1].GetMap();
        // Both maps are fetched before this check, and only a missing main input stops the build
        // with an exception.
        if (input == null)
        {
            throw ExHelper.RequiredNotConnected("In");
        }
        
        var map = Simulations.Flow2(input, precipitation, FlowLength, FlowVolume, Seed);
        // RenderIntent is set on Out before the commit so the flow result is shown as color.
        Out.RenderIntent = RenderIntent.Color;
        Commit(map, true, true);
    }
}
