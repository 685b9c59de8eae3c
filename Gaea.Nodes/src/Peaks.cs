/*
 * Builds a peak mask from a copy of the input. The copy goes through GraphicEQ, a spline
 * normalization and Noise3 with Strength, then a second Noise3 pass with Falloff. Range picks
 * which of the seven GraphicEQ bands stay at 1.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

[Family("Aspect"), Name("Peaks"), Classification(Classification.Prolific), Toolbox(NodeCategory.Derive), ShortCode("pk")]
public class Peaks : Node
{
    private float m_Strength;

    private float m_Falloff;

    /// <summary>
    /// This field backs the Range property.
    /// </summary>
    private PeakDetection m_Type = PeakDetection.Normal;

    /// <summary>
    /// Initializes the new instance of the node
    /// </summary>
    public Peaks()
    { 
        Name = "Peaks";
    }

    /// <summary>
    /// Strength may be negative, down to -1.
    /// </summary>
    [Parameter(0f, -1f, 1f)]
    public float Strength
    {
        get
        {
            return m_Strength;
        }
        set
        {
            m_Strength = value;
        }
    }

    [Parameter(0f, 0f, 1f)]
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

    [Parameter(Parameters.Curve3, PeakDetection.Normal, 0f, 1f)]
    public PeakDetection Range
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

    internal override void Build()
    {
        RenderAsMask();
        
        var map = In.GetMap().Copy();
        Map output;
        // Broad keeps the last five bands, Normal the last four and Precise the last three, so
        // each step zeroes one more leading band.
        switch (Range)
        {
            case PeakDetection.Broad:
                output = map.GraphicEQ(0, 0, 1, 1, 1, 1, 1).ContinuousSampleNormSpline().Noise3(Strength);
                break;
            case PeakDetection.Normal:
                output = map.GraphicEQ(0, 0, 0, 1, 1, 1, 1).ContinuousSampleNormSpline().Noise3(Strength);
                break;
            case PeakDetection.Precise:
                output = map.GraphicEQ(0, 0, 0, 0, 1, 1, 1).ContinuousSampleNormSpline().Noise3(Strength);
                break;
            default:
                output = null;
                break;
        }

        // The Falloff pass takes an extra argument of 1 and runs after whichever band set was
        // chosen.
        output = output.Noise3(Falloff, 1);
        Commit(output);
    }
}
