/*
 * Blurs a copied input map along the slopes of a guide map by handing both, with every node
 * setting, to SlopeBlurCore.Blur, then commits the blurred map. The guide comes from the In port,
 * and the map to blur comes from the Ins entry at a table index. The constructor adds an extra
 * input port that accepts any type. When the result has more than one channel, the node is
 * switched to color rendering before committing.
 */
#region

using System;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using static DalsaTec.Gaea.Nodes.SlopeBlurCore;

#endregion

namespace DalsaTec.Gaea.Nodes;

[Name("SlopeBlur")]
[Family("Blur")]
[Toolbox(NodeCategory.Intermediate)]
[Classification(Classification.Advanced)]
[Keywords("sblur")]
[ShortCode("sb")]
public class SlopeBlur : Node
{
    private const string PORT_Guide = "Guide";
    private float intensity = ConstantTable.Float(76);
    private int iterations = ConstantTable.Int(1);
    private float direction;
    private float asymmetry = ConstantTable.Float(5);
    private bool normalized;
    private SlopeWindow window;
    private SlopeQuality quality = (SlopeQuality)ConstantTable.Int(1);
    private SlopeAntialiasing antialiasing;

    public SlopeBlur()
    {
        Name = StringTable.Get(10386);
        Ports.Add(new Port(StringTable.Get(10406), PortType.In | PortType.Any));
    }

    [Parameter(0.25f, 0f, 1f)]
  public float Intensity
  {
    get => intensity;
    set => intensity = value;
  }

  [Parameter(1f, 1f, 10f)]
  public int Iterations
  {
    get => iterations;
    set => iterations = value;
  }

  [Parameter(0.0f, -180.0f, 180f)]
  public float Direction
  {
    get => direction;
    set => direction = value;
  }

  [Parameter(1f, -1f, 1f)]
  public float Asymmetry
  {
    get => asymmetry;
    set => asymmetry = value;
  }

  [Parameter(false, 0.0f, 1f)]
  public bool Normalized
  {
    get => normalized;
    set => normalized = value;
  }

  [Parameter(Parameters.Enum)]
  public SlopeWindow Window
  {
    get => window;
    set => window = value;
  }

  [Group("Quality", GroupType.Begin, false)]
  [Parameter(Parameters.Enum)]
  public SlopeQuality Quality
  {
    get => quality;
    set => quality = value;
  }

  [Parameter(Parameters.Enum)]
  public SlopeAntialiasing Antialiasing
  {
    get => antialiasing;
    set => antialiasing = value;
  }

  internal override void Build()
  {
    var mGuide = PortData.GetMap(In);
    // Copy makes Blur work on its own map rather than on the one held in PortData.
    var map = PortData.GetMap(Ins[ConstantTable.Int(1)]).Copy();

    map = Blur(map, mGuide, Intensity, Iterations, Direction, Asymmetry, Normalized, Window, Quality, Antialiasing);

    // This check runs after Blur, so the channel count is the blurred map's.
    if (map.NumberOfChannels > ConstantTable.Int(1))
    {
      RenderAsColor(ConstantTable.Int(1) != 0);
    }

    Commit(map, ConstantTable.Int(1) != 0, ConstantTable.Int(1) != 0);
  }
}
