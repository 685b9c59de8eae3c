/*
 * Warps an input map along the slopes of a guide map through SlopeBlurCore.Warp, then commits it.
 * The guide is read from In, and the map to warp from the Ins entry at a table index. The
 * constructor adds an extra port of any type. Unlike the blur node, this one has no window or
 * asymmetry settings. Results with more than one channel switch the node to color rendering first.
 */
#region

using System;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using static DalsaTec.Gaea.Nodes.SlopeBlurCore;

#endregion

namespace DalsaTec.Gaea.Nodes;

[Name("SlopeWarp")]
[Family("Warp")]
[Toolbox(NodeCategory.Intermediate)]
[Classification(Classification.Advanced)]
[Keywords("swarp")]
[ShortCode("sw")]
public class SlopeWarp : Node
{
    private const string PORT_Guide = "Guide";
    private float intensity = ConstantTable.Float(76);
    private int iterations = ConstantTable.Int(1);
    private float direction;
    private bool normalized;
    private SlopeQuality quality = (SlopeQuality)ConstantTable.Int(1);
    private SlopeAntialiasing antialiasing;

    public SlopeWarp()
    {
        Name = StringTable.Get(10314);
        Ports.Add(new Port(StringTable.Get(10328), PortType.Any));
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

  [Parameter]
  public bool Normalized
  {
    get => normalized;
    set => normalized = value;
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
    var guide = PortData.GetMap(In);

    // The map is passed to Warp as read from PortData, without Copy.
    var map = PortData.GetMap(Ins[ConstantTable.Int(1)]);
    map = Warp(map, guide, Intensity, Iterations, Direction, Normalized, Quality, Antialiasing);

    // This check is made on the output of Warp, so the channel count reflects the warped map.
    if (map.NumberOfChannels > ConstantTable.Int(1))
    {
      RenderAsColor(ConstantTable.Int(1) != 0);
    }

    Commit(map, ConstantTable.Int(1) != 0, ConstantTable.Int(1) != 0);
  }
}
