/*
 * Builds a slope mask from a copy of the input heightmap that keeps angles between Range.X and
 * Range.Y degrees, with the edges softened by Falloff. The Accurate type uses SlopeFancy when
 * MicroAccent is above zero and SlopeNormSpline otherwise. The Fast type passes the same values
 * rescaled from degrees to FastSlope. UpdateUI shows MicroAccent only for Accurate.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

[Family("Aspect"), Name("Slope"), Classification(Classification.Prolific), Toolbox(NodeCategory.Derive), ShortCode("sl")]
public partial class Slope : Node
{
    private SlopeMapType m_Type;

    private float m_MicroAccent;

    private Float2 m_Range = new (0f, 50f);

    private float m_Falloff = 15f;

    /// <summary>
    /// Initializes the new instance of the node
    /// </summary>
    public Slope()
    { 
        Name = "Slope";
    }

    /// <summary>
    /// Angles 
    /// </summary>
    [Parameter(0f, 30f, 0f, 90f)]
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
    [Parameter(15f, 0.0001f, 90f)]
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

    [Parameter(Parameters.Curve1, SlopeMapType.Accurate, 0f, 1f)]
    public SlopeMapType Type
    {
        get
        {
            return m_Type;
        }
        set
        {
            m_Type = value;
        }
    }

    [Parameter(0f, 0f, 1f)]
    public float MicroAccent
    {
        get
        {
            return m_MicroAccent;
        }
        set
        {
            m_MicroAccent = value;
        }
    }

    internal override void UpdateUI()
    {
        VisibilityTable["MicroAccent"] = Type == SlopeMapType.Accurate;
    }

    internal override void Build()
    {
        RenderAsMask();
        var map = In.GetMap().Copy();
        // Only Accurate and Fast commit a map; any other value commits nothing.
        switch (Type)
        {
            case SlopeMapType.Accurate:
                // A MicroAccent of exactly 0 falls back to SlopeNormSpline, which takes no accent
                // argument.
                if (MicroAccent > 0)
                {
                    Commit(map.SlopeFancy(MicroAccent, Range.X, Range.Y, Falloff));
                }
                else
                {
                    Commit(map.SlopeNormSpline(Range.X, Range.Y, Falloff));
                }
                break;
            case SlopeMapType.Fast:
                // FastSlope takes fractions of 90 degrees: a Range of (0, 30) with Falloff 15
                // becomes 0, about 0.333 and about 0.167.
                Commit(map.FastSlope(Range.X / 90, Range.Y / 90, Falloff / 90));
                break;
        }
    }
}
