/*
 * Builds stratified terraces from a copied input map with Profiles.ComplexTerraces and commits two
 * of the returned maps: one as the main output and one to a named output. The constructor adds a
 * LayeredMap port whose render intent comes from a table value. All seven settings pass straight
 * through to ComplexTerraces.
 */
#region

using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using static DalsaTec.Gaea.Nodes.Profiles;

#endregion

namespace DalsaTec.Gaea.Nodes;

[Family("Terrace")]
[Name("Stratify")]
[Keywords("complex terraces strata")]
[ShortCode("ct")]
[Toolbox(NodeCategory.Main)]
[Classification(Classification.Advanced)]
public class Stratify : Node
{
    private const string PORT_LAYERS = "Layers";
    private float shape;
    private float spacing = ConstantTable.Float(93);
    private int octaves = ConstantTable.Int(13);
    private float intensity = ConstantTable.Float(2);
    private int seed = DalsaTec.Gaea.Engine.Global.GetRandomSeed();
    private int direction;
    private float tiltAmount = ConstantTable.Float(2);

    public Stratify()
    {
        Name = StringTable.Get(11126);
        Ports.Add(new Port(StringTable.Get(13535), PortType.LayeredMap) { RenderIntent = (RenderIntent)ConstantTable.Int(1) });
    }

    [Parameter(0.1, 0f, 1f)]
  [Curve(3f)]
  public float Spacing
  {
    get => spacing;
    set => spacing = value;
  }

  [Parameter(12f, 1f, 12f)]
  public int Octaves
  {
    get => octaves;
    set => octaves = value;
  }

  [Parameter(0.5, 0f, 1f)]
  public float Intensity
  {
    get => intensity;
    set => intensity = value;
  }

  [Parameter(0.0f, -1f, 1f)]
  public float Shape
  {
    get => shape;
    set => shape = value;
  }

  [Parameter(Parameters.Seed)]
  public int Seed
  {
    get => seed;
    set => seed = value;
  }

  [Parameter(0.5, 0f, 1f)]
  public float TiltAmount
  {
    get => tiltAmount;
    set => tiltAmount = value;
  }

  /// <summary>
  /// Direction is an int even though its Parameter range is given as floats from 0 to 360, so
  /// fractional settings cannot be stored.
  /// </summary>
  [Parameter(0f, 0f, 360f)]
  public int Direction
  {
    get => direction;
    set => direction = value;
  }

  internal override void Build()
  {
    var map = PortData.GetMap(In).Copy();
    var maps = ComplexTerraces(map, Intensity, Shape, Spacing, TiltAmount, Direction, Octaves, Seed);
    // Both results are picked by table indices from the array ComplexTerraces returns. The second
    // Commit targets an output by name and passes null as its last argument.
    Commit(maps[ConstantTable.Int(0)], ConstantTable.Int(1) != 0, ConstantTable.Int(1) != 0);
    Commit(StringTable.Get(13554), maps[ConstantTable.Int(1)], null);
  }
}
