/*
 * Reshapes a copied input heightmap in four chained passes: an erosion, two fractal warps whose
 * amounts follow Strength, and a second erosion. The result is then committed. Each pass reads the
 * map produced by the one before, so reordering the passes changes the output. Seed feeds every
 * pass, and table offsets are added for the later warp and erosion.
 */
#region

using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

#endregion

namespace DalsaTec.Gaea.Nodes;

[Family("Structure")]
[Name("Shear")]
[ShortCode("sh")]
[Toolbox(NodeCategory.Main)]
[Classification(Classification.Advanced)]
public class Shear : Node
{
    float strength = ConstantTable.Float(2);
    /// <summary>
    /// Each new node instance starts with a seed from Global.GetRandomSeed until Seed is set.
    /// </summary>
    int seed = Global.GetRandomSeed();

    public Shear()
    {
        Name = StringTable.Get(10369);
    }

    [Parameter(0.5f, 0f, 1f)]
  public float Strength
  {
    get => strength;
    set => strength = value;
  }

  [Parameter(Parameters.Seed)]
  public int Seed
  {
    get => seed;
    set => seed = value;
  }

  internal override void Build()
  {
    var map = PortData.GetMap(In).Copy();

    // PE returns an indexable set of results. Only the element picked by the table index reaches
    // ApplyErosion, and the current map serves as both the erosion source and its target.
    map = Combiner.ApplyErosion(map, Erosions.PE(map, null, ConstantTable.Float(81), ConstantTable.Float(271), ConstantTable.Float(0), ConstantTable.Float(87),
      ConstantTable.Float(5), ConstantTable.Float(79), ConstantTable.Float(272), ConstantTable.Float(80), ConstantTable.Float(0), ConstantTable.Float(81), ConstantTable.Float(82), ConstantTable.Float(72), ConstantTable.Float(76), Seed,
      ConstantTable.Float(0), ConstantTable.Float(0), ConstantTable.Int(0) != 0)[ConstantTable.Int(0)]);

    // Strength is kept in 0..1 by its Parameter attribute. It is mapped through MathUtil.Remap
    // between two table constants to give both warp amounts.
    map = Combiner.ApplyWarp(map,
      Warps.FractalWarp(map, MathUtil.Remap(Strength, ConstantTable.Float(82), ConstantTable.Float(19)) * ConstantTable.Float(1), MathUtil.Remap(Strength, ConstantTable.Float(82), ConstantTable.Float(19)),
        ConstantTable.Int(1) != 0, ConstantTable.Float(0), (WarpNoiseType)ConstantTable.Int(0), ConstantTable.Float(2), ConstantTable.Int(13), ConstantTable.Float(2), ConstantTable.Int(0) != 0,
        ConstantTable.Int(3), (IterativeWarpMode)ConstantTable.Int(1), (EdgeBehaviour)ConstantTable.Int(0), Seed, null,
        ConstantTable.Float(0), ConstantTable.Float(88), ConstantTable.Float(106)));

    // This warp uses a different Remap range and a seed offset by a table constant, so it can
    // follow different noise from the previous warp.
    map = Combiner.ApplyWarp(map,
      Warps.FractalWarp(map, MathUtil.Remap(Strength, ConstantTable.Float(74), ConstantTable.Float(114)), MathUtil.Remap(Strength, ConstantTable.Float(74), ConstantTable.Float(2)), ConstantTable.Int(1) != 0,
        ConstantTable.Float(0), (WarpNoiseType)ConstantTable.Int(0), ConstantTable.Float(2), ConstantTable.Int(13), ConstantTable.Float(2), ConstantTable.Int(0) != 0, ConstantTable.Int(1),
        (IterativeWarpMode)ConstantTable.Int(1), (EdgeBehaviour)ConstantTable.Int(0), Seed + ConstantTable.Int(6), null,
        ConstantTable.Float(0), ConstantTable.Float(88), ConstantTable.Float(106)));

    // The final erosion works on the twice-warped map and gets its own seed offset and table
    // settings.
    map = Combiner.ApplyErosion(map, Erosions.PE(map, null, ConstantTable.Float(136), ConstantTable.Float(120), ConstantTable.Float(0), ConstantTable.Float(87),
      ConstantTable.Float(5), ConstantTable.Float(79), ConstantTable.Float(0), ConstantTable.Float(80), ConstantTable.Float(0), ConstantTable.Float(81), ConstantTable.Float(82), ConstantTable.Float(72), ConstantTable.Float(19), Seed + ConstantTable.Int(1),
      ConstantTable.Float(0), ConstantTable.Float(0), ConstantTable.Int(0) != 0)[ConstantTable.Int(0)]);

    Commit(map, ConstantTable.Int(1) != 0, ConstantTable.Int(1) != 0);
  }
}
