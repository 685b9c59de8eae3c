/*
 * Applies one terrace pass to a copied input map through Profiles.Terrace, using the node's count,
 * uniformity, steepness, intensity and seed, and commits the result.
 */
#region

using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

#endregion

namespace DalsaTec.Gaea.Nodes;

[Name("Terraces")]
[Family("Terrace")]
[ShortCode("st")]
[Toolbox(NodeCategory.Main)]
[Classification(Classification.Advanced)]
public class Terraces : Node
{
    private int numTerraces = ConstantTable.Int(11);
    private float uniformity = ConstantTable.Float(72);
    private float steepness = ConstantTable.Float(82);
    private float intensity = ConstantTable.Float(5);
    private int seed = Global.GetRandomSeed();

    public Terraces()
    {
        Name = StringTable.Get(11220);
    }

    /// <summary>
    /// The Name attribute names this parameter Terraces. The Parameter attribute bounds its values
    /// to 3 through 256.
    /// </summary>
    [Parameter(10f, 3f, 256f)]
  [Name("Terraces")]
  public int NumTerraces
  {
    get => numTerraces;
    set => numTerraces = value;
  }

  [Parameter(0.6, 0f, 1f)]
  public float Uniformity
  {
    get => uniformity;
    set => uniformity = value;
  }

  [Parameter(0.2, 0f, 1f)]
  public float Steepness
  {
    get => steepness;
    set => steepness = value;
  }

  [Parameter(1f, 0f, 1f)]
  public float Intensity
  {
    get => intensity;
    set => intensity = value;
  }

  [Parameter(Parameters.Seed)]
  public int Seed
  {
    get => seed;
    set => seed = value;
  }

  internal override void Build()
  {
    // Terrace receives the copy, not the map held in PortData.
    var map = PortData.GetMap(In).Copy();
    map = Profiles.Terrace(map, NumTerraces, Uniformity, Steepness, Intensity, Seed,
      ConstantTable.Int(0) != 0);

    Commit(map, ConstantTable.Int(1) != 0, ConstantTable.Int(1) != 0);
  }
}
