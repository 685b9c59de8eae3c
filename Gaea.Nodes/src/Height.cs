/*
 * Derives a mask from the input heightmap that keeps heights between the lower and upper ends of
 * Range, with the edges softened by Falloff.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

[Family("Aspect"), Name("Height"), Classification(Classification.Prolific), Toolbox(NodeCategory.Derive), ShortCode("h")]
public class Height : Node
{
    /// <summary>
    /// X is passed as the lower bound and Y as the upper bound of the height mask, so the default
    /// covers heights from 0 to 0.5.
    /// </summary>
    private Float2 m_Range = new(0f, 0.5f);

    /// <summary>
    /// The Falloff parameter has a minimum of 0.0001 rather than 0.
    /// </summary>
    private float m_Falloff = 0.2f;

    /// <summary>
    /// Initializes the new instance of the node
    /// </summary>
    public Height()
    { 
        Name = "Height";
    }

    /// <summary>
    /// Range 
    /// </summary>
    [Parameter(0f, 0.5f, 0f, 1f)]
    public Float2 Range
    {
        get
        {
            return m_Range;
        }
        set
        {
            m_Range = value;
        }
    }

    /// <summary>
    /// Falloff
    /// </summary>
    [Parameter(0.2f, 0.0001f, 1f)]
    public float Falloff
    {
        get
        {
            return m_Falloff;
        }
        set
        {
            m_Falloff = value;
        }
    }

    internal override void Build()
    {
        // Render mode is set to mask before the mask is built and committed.
        RenderAsMask();
        var map = In.GetMap();
        map = Core.SurfaceMasks.HeightMask(map, Range.X, Range.Y, Falloff);
        Commit(map);
    }
}
