/*
 * Reshapes a map with the ThermalShaper SYCL function. Build gathers the primary input, an
 * optional second input and the node settings into a Parameters struct, then lets Process write
 * the result map, which is committed. Terrain width and height come from the current project
 * session, not from the map.
 */
#region

using System;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using ThermalShaperFunction = DalsaTec.Gaea.Engine.SyclFunctions.ThermalShaper;

#endregion

namespace DalsaTec.Gaea.Nodes;

[Family("Profile")]
[Name("ThermalShaper")]
[ShortCode("ts")]
[Toolbox(NodeCategory.Intermediate)]
[Classification(Classification.Advanced)]
public class ThermalShaper : Node
{
    private float influence = ConstantTable.Float(2);
    private float shape = ConstantTable.Float(116);
    private float scale = ConstantTable.Float(118);
    private float microdetailPreservation = ConstantTable.Float(2);

    public ThermalShaper()
    {
        Name = StringTable.Get(11237);
        Ports.Add(new Port(StringTable.Get(13822), PortType.Map));
        Version = ConstantTable.Int(3);
    }

    [Parameter(0.5f, 0f, 1f)]
  [Name("Influence")]
  public float Influence
  {
    get => influence;
    set => influence = value;
  }

  [Parameter(-0.25f, -1f, 1f)]
  [Name("Shape")]
  public float Shape
  {
    get => shape;
    set => shape = value;
  }

  [Parameter(20f, 1f, 250f)]
  [Curve(7f)]
  public float Scale
  {
    get => scale;
    set => scale = value;
  }

  [Parameter(0.5f, 0f, 1f)]
  public float MicrodetailPreservation
  {
    get => microdetailPreservation;
    set => microdetailPreservation = value;
  }

  internal override void Build()
  {
    var map1 = PortData.GetMap(In);
    var port2 = Ins[ConstantTable.Int(1)];
    // When that Ins entry is null, map2 stays null and Process receives null as the second member
    // of the input tuple.
    var map2 = port2 == null ? null : PortData.GetMap(port2);

    // Resolution is read from the primary input map, so that map must be present before Parameters
    // can be built.
    var parameters = new ThermalShaperFunction.Parameters
    {
      Resolution = map1.Resolution,
      Width = ProjectSession.Terrain.Width,
      Height = ProjectSession.Terrain.Height,
      Scale = Scale,
      Influence = Influence,
      Shape = Shape,
      MicrodetailPreservation = MicrodetailPreservation
    };
    // result starts as default and is filled by Process through its ref argument. The input tuple
    // is passed by ref as well.
    Map result = default;
    var inputs = (map1, map2);
    ThermalShaperFunction.Process(parameters, ref inputs, ref result);

    Commit(result, ConstantTable.Int(1) != 0, ConstantTable.Int(1) != 0);
  }
}
