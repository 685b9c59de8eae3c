/*
 * Turns the input heightmap into a color normal map. Type chooses between direct object normals
 * and a tangent path that first blurs and rescales the heights by DetailSize. Both paths then call
 * ObjectNormals with the same Width, Height, Handedness and UpAxis. UpdateUI shows DetailSize only
 * for types after Object.
 */
using System.ComponentModel;
using System.Numerics;
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

[Family("Aspect"), Name("Normals"), Directives(new[] { "IgnoreColorSpace" }), Classification(Classification.Rare), Toolbox(NodeCategory.Derive), ShortCode("nm")]
public class Normals : Node
{
    private NormalMapType m_Type;

    private float m_Width = 0.5f;

    private float m_Height = 0.5f;

    private float m_DetailSize = 0.5f;

    private Handedness m_Handedness = Handedness.Right;

    private UpAxis m_UpAxis;

    // Build never reads this value; its property has a Description and JsonIgnore, so it is not
    // serialized.
    private byte m_Information1;

    /// <summary>
    /// Initializes the new instance of the node
    /// </summary>
    public Normals()
    { 
        Name = "Normals";
    }

    [Parameter(Parameters.Enum)]
    public NormalMapType Type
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

    [Parameter(0.5f, 0f, 1f)]
    public float Width
    {
        get
        {
            return m_Width;
        }
        set
        {
            m_Width = value;
        }
    }

    [Parameter(0.5f, 0f, 10f), Curve(3f)]
    public float Height
    {
        get
        {
            return m_Height;
        }
        set
        {
            m_Height = value;
        }
    }

    [Parameter(0.5f, 0f, 1f), Curve(3f)]
    public float DetailSize
    {
        get
        {
            return m_DetailSize;
        }
        set
        {
            m_DetailSize = value;
        }
    }

    [Parameter(Parameters.Enum)]
    public Handedness Handedness
    {
        get
        {
            return m_Handedness;
        }
        set
        {
            m_Handedness = value;
        }
    }

    [Parameter(Parameters.Enum)]
    public UpAxis UpAxis
    {
        get
        {
            return m_UpAxis;
        }
        set
        {
            m_UpAxis = value;
        }
    }

    [Parameter, Description("Use the TextureBaker node to generate Tangent-space Normals and warp bitmaps for a mesh."), JsonIgnore]
    public byte Information1
    {
        get
        {
            return m_Information1;
        }
        set
        {
            m_Information1 = value;
        }
    }

    internal override void UpdateUI()
    {
        // This relies on enum order: DetailSize is shown for any type declared after Object, such
        // as Tangent, and hidden for Object itself.
        VisibilityTable["DetailSize"] = Type > NormalMapType.Object;
    }

    internal override void Build()
    {
        RenderAsColor();
        var map = In.GetMap().Copy();
        // Only Object and Tangent commit a map; any other value commits nothing.
        switch (Type)
        {
            case NormalMapType.Object:
                Commit(map.ObjectNormals(Width, Height, Handedness, UpAxis));
                break;
            case NormalMapType.Tangent:
                // Blur width shrinks as DetailSize grows: DetailSize 0.5 gives 10 * (1 - 0.5) = 5,
                // and DetailSize 1 gives 0.
                map = map.Filter(10f * (1f - DetailSize), 1f, 0.5f, FilterMode.Bell, false);
                // Heights are multiplied by 3 / (DetailSize * 10 + 1) + 0.5: at DetailSize 0 that
                // is 3.5, at 0.5 it is 3 / 6 + 0.5 = 1, and at 1 it is about 0.77.
                map.Process((Vector<float> m) => m * (new Vector<float>(3f) / new Vector<float>(DetailSize * 10f + 1f) + new Vector<float>(0.5f)));
                Commit(map.ObjectNormals(Width, Height, Handedness, UpAxis));
                break;
        }
    }
}
