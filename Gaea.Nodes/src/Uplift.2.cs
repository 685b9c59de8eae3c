/*
 * Builds an uplift terrain with Landscapes.Uplift and can add more passes whose direction is
 * jittered at random. The combined result has RemoveCurve applied, is multiplied by the input when
 * one is connected, and is committed.
 */
namespace DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.Nodes.Core;

[Name("Uplift")]
[Family("Landscape")]
[Toolbox(NodeCategory.Basic)]
[Classification(Classification.Noise)]
[RequiresBaking]
public class Uplift : Node
{
  /// <summary>
  /// Direction in degrees that the primary orientation of the uplift will go.
  /// </summary>
  [Parameter(0f, 0, 360)] public int Direction { get; set; }

  private int _passes = 1;

  [Parameter(1, 1, 10)]
  public int Passes
  {
    get { return _passes; }
    set { _passes = value; }
  }

  private float _scale = 0.5f;
  /// <summary>
  ///  Height of the uplift.
  /// </summary>
  [Parameter(0.5f, 0.0f, 1.0f)]
  public float Scale { get => _scale; set => _scale = value; }

  private float _spacing = 0.6f;
  /// <summary>
  /// distance between uplift peaks.
  /// </summary>
  [Parameter(0.6f, 0.0f, 2.0f)]
  public float Spacing { get => _spacing; set => _spacing = value; }

  private int _octaves = 11;
  [Parameter(10.0f, 2.0f, 12.0f)]
  public int Octaves { get => _octaves; set => _octaves = value; }

  private float _jitter = 0.5f;
  [Parameter(0.5, 0.0f, 1.0f)]
  public float Jitter { get => _jitter; set => _jitter = value; }

  private int _seed = Global.GetRandomSeed();

  [Parameter(Parameters.Seed)]
  public int Seed { get => _seed; set => _seed = value; }

  /// <summary>
  /// The node name is set to "Uplift".
  /// </summary>
  public Uplift() : base() { Name = "Uplift"; }

  internal override void Build()
  {
    Map r = Landscapes.Uplift(context.Resolution, Scale, Spacing, Octaves, Direction, Seed);
    // Each of the Passes−1 extra maps uses Seed+p and a direction shifted by up to ±180·Jitter
    // degrees. The XorShift generator is seeded with Seed, so results repeat. For example, Jitter
    // 0.5 and a draw of 0.9 give 360·0.4·0.5 = 72 degrees added.
    if (Passes > 1)
    {
      List<Map> maps = [];
      XorShift64Star rXorShiftRandom = new(Seed);

      for (int p = 1; p < Passes; ++p)
      {
        // Used only for the debug log.
        float percent = ((float)1 / (float)Passes) * p;
        Log.Debug($"Uplift: {percent * 100}%");

        int newD = Direction + (int)(360 * ((rXorShiftRandom.NextDouble() - 0.5) * Jitter));
        maps.Add(Landscapes.Uplift(context.Resolution, Scale, Spacing, Octaves, newD, Seed + p));
      }
      foreach (Map map in maps)
      {
        // Passes are summed, not averaged, so every pass adds its full height to r.
        r = r.Add(map);
      }

      // Only the extra maps are disposed here; r still holds the sum.
      maps.ForEach(x => x.Dispose());
    }

    r.RemoveCurve();
    // A connected input scales the result point by point, acting as a mask.
    if (In.IsConnected)
    {
      r *= In.GetMap();
    }
    Commit(r, true, true);
  }
}
