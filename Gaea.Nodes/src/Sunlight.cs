/*
 * Computes a sunlight mask. A SunlightCalculation sized to the context resolution runs over a copy
 * of the input heightmap, using the Year span, Latitude and North. The calculation's resulting Map
 * is committed.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

[Family("Render"), Name("Sunlight"), Classification(Classification.Prolific), Toolbox(NodeCategory.Output), ShortCode("si")]
public class Sunlight : Node
{
    private float m_North;

    private Float2 m_Year = new Float2(0.2f, 0.6f);

    /// <summary>
    /// Latitude is stored as an int, while its parameter range of -90 to 90 is given in floats.
    /// </summary>
    private int m_Latitude = 60;

    /// <summary>
    /// Initializes the new instance of the node
    /// </summary>
    public Sunlight()
    { 
        Name = "Sunlight";
    }

    [Parameter(0f, 0f, 360f)]
    public float North
    {
        get
        {
            return m_North;
        }
        set
        {
            m_North = value;
        }
    }

    [Parameter(0.2f, 0.6f, 0.0001f, 1f)]
    public Float2 Year
    {
        get
        {
            return m_Year;
        }
        set
        {
            m_Year = value;
        }
    }

    [Parameter(60f, -90f, 90f)]
    public int Latitude
    {
        get
        {
            return m_Latitude;
        }
        set
        {
            m_Latitude = value;
        }
    }

    internal override void Build()
    {
        RenderAsMask();
        var sunlightCalculation = new SunlightCalculation(context.Resolution);
        var map = In.GetMap().Copy();
        // Year fractions are scaled by 128 and truncated: the default (0.2, 0.6) becomes 25 and
        // 76.
        sunlightCalculation.Sunlight(map, (int)(Year.X * 128f), (int)(Year.Y * 128f), Latitude, North);
        // The result is read from the calculation's Map property, not from the copy passed in.
        map = sunlightCalculation.Map;
        Commit(map);
    }
}
