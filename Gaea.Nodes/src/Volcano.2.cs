/*
 * Builds a single volcano-shaped peak: a radial gradient placed at X,Y is turned into a cone with
 * a crater through Profiles.Triangle and then raised or lowered by Bulk. With the Eroded surface
 * the shape is warped twice and eroded with fixed settings before it is committed. Any connected
 * input multiplies whichever result is committed.
 */
namespace DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.Nodes.Core;

[Name("Volcano")]
[Family("Primitive")]
[Toolbox(NodeCategory.Basic)]
[Classification(Classification.Noise)]
[ShortCode("vo")]
[RequiresBaking]
[Wip]
public class Volcano : Node
{
  private float _scale = 1;
  private float _height = 1;
  private float _mouth = 0.15f;
  private float _bulk = -0.2f;
  private HillSurface _surface = HillSurface.Eroded;
  private float _x = 0.5f;
  private float _y = 0.5f;
  private int _seed = Global.GetRandomSeed();

  [Parameter(1.0f, 0.0001f, 4)]
  public float Scale { get => _scale; set => _scale = value; }

  [Parameter(1.0f, 0.0001f, 1.0f)]
  public float Height { get => _height; set => _height = value; }

  [Parameter(0.15f, 0.0f, 1.0f)]
  public float Mouth { get => _mouth; set => _mouth = value; }

  [Parameter(-0.2, -1.0f, 1.0f)]
  public float Bulk { get => _bulk; set => _bulk = value; }

  [Parameter(Parameters.Dropdown, HillSurface.Eroded, 0f, 1f)]
  public HillSurface Surface { get => _surface; set => _surface = value; }

  [Parameter(0.5f, 0, 1.0f)] public float X { get => _x; set => _x = value; }
  [Parameter(0.5f, 0, 1.0f)] public float Y { get => _y; set => _y = value; }

  [Parameter(Parameters.Seed)]
  public int Seed { get => _seed; set => _seed = value; }

  public Volcano() : base() { Name = "Volcano"; }

  internal override void Build()
  {
    int size = context.Resolution.X;

    // The centre is X and Y times the width. The Scale range 0.0001–4 is remapped onto 0–2 times
    // the width for the radius, so Scale 4 gives a radius of twice the width.
    Map map = Gradients.RadialGradient(size, size * X, size * Y, size * Scale.Remap(0.0001f, 4f, 0, 2), Height);

    // Mouth is remapped in reverse, so 0 passes 0.99 and 1 passes 0.3 to Triangle.
    map = Profiles.Triangle(map, null, Mouth.Remap(0, 1f, 0.99f, 0.3f), false);
    // Bulk is added as a constant, so the default −0.2 lowers the whole shape.
    map = map.Add(Bulk);

    // The eroded path commits its own result and returns, so the plain commit below runs only for
    // the other surfaces.
    if (Surface == HillSurface.Eroded)
    {
      map = map.Warp(map,  0.109f, 0.0f);
      map = map.Warp(map,  0.11171f, 0.031f);
      // The first map in the erosion output is the one used, and it goes through Copy before being
      // masked and committed.
      Map x = Erosions.PE(map, null, 0.9f, 0.95f, 0f, 1.0f, 0.04f, 0.2f, 1.0f, 0.2f,
                    0, 0.9f, 0.95f, 0.3f, 0.069f, Seed, 0.0f, 0.5f, false)[0].Copy();

      if (In.IsConnected)
      {
        x = In.GetMap() * x;
      }
      Commit(x, true, true);
      return;
    }

    if (In.IsConnected)
    {
      map = In.GetMap() * map;
    }
    Commit(map, true, true);
  }
}
