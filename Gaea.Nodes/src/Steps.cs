/*
 * Carves repeated terraces into a copied input map. A loop applies Profiles.Terrace a number of
 * times that grows with Density, then RockGenerators.Terraces adds one more pass and the result is
 * committed. Each loop pass gets its own seed, Seed plus the loop index.
 */
#region

using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

#endregion

namespace DalsaTec.Gaea.Nodes;

[Family("Terrace")]
[Name("Steps")]
[ShortCode("ste")]
[Toolbox(NodeCategory.Main)]
[Classification(Classification.Advanced)]
public class Steps : Node
{
    float scale = ConstantTable.Float(72);
    float density = ConstantTable.Float(2);
    int seed = Global.GetRandomSeed();

    public Steps()
    {
        Name = StringTable.Get(11235);
    }

    [Group("Steps", GroupType.Begin, false)]
    [Parameter(0.6f, 0f, 1f)]
    public float Scale
    {
        get => scale;
        set => scale = value;
    }

    [Parameter(0.5f, 0.0001f, 2f)]
  public float Density
  {
    get => density;
    set => density = value;
  }

  [Parameter(Parameters.Seed)]
  public int Seed
  {
    get => seed;
    set => seed = value;
  }

  internal override void Build()
  {
    var map = PortData.GetMap(In)?.Copy();
    // This check comes after Copy; a missing input leaves map null and is reported here.
    if (map == null)
    {
      throw ExHelper.RequiredNotConnected(StringTable.Get(11160));
    }

    // The cast truncates toward zero: if the table factor times Density came to 3.7, only 3 passes
    // are added to the base count.
    var num = ConstantTable.Int(11) + (int)(ConstantTable.Float(109) * Density);
    for (var index = ConstantTable.Int(0); index < num; index += ConstantTable.Int(1))
    {
      // The terrace count is a base plus a truncated multiple of Scale, and a table constant is
      // added to ValueShaper.Shape(Density). Each pass works on the previous pass's map.
      map = Profiles.Terrace(map, ConstantTable.Int(70) + (int)(ConstantTable.Float(273) * Scale), ConstantTable.Float(2) + ValueShaper.Shape(Density), ConstantTable.Float(106),
        ConstantTable.Float(2), Seed + index, ConstantTable.Int(0) != 0);
    }

    // RockGenerators.Terraces returns an indexable set, and only the table-indexed element is
    // kept.
    map = Core.RockGenerators.Terraces(map, ConstantTable.Int(1), ConstantTable.Int(11), ConstantTable.Float(93), ConstantTable.Float(2), ConstantTable.Float(0), ConstantTable.Float(2), ConstantTable.Int(0), ConstantTable.Float(107),
      Seed, ConstantTable.Int(0) != 0, ConstantTable.Float(106))[ConstantTable.Int(0)];

    Commit(map, ConstantTable.Int(1) != 0, ConstantTable.Int(1) != 0);
  }
}
