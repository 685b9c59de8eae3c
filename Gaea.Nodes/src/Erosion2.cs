/*
 * Runs a newer erosion routine, Erosions.PE, on a heightfield, with an optional mask built from
 * terrain and rainfall settings. Build first takes the primary input, then asks BuildInhibitors
 * for an orographic mask. That mask is null unless Enable is set; otherwise it is the product of
 * slope and altitude masks, optionally times a directional shadow from the lighting renderer,
 * optionally negated. Build combines this mask with an optional second input by per-element
 * multiplication and passes it, with all settings, to PE. It commits one result as the main map
 * and three more as named outputs. NoErosion replaces the shape settings with a fixed value and is
 * also passed to PE as a flag.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using System;
using System.Numerics;



namespace DalsaTec.Gaea.Nodes;

[ShortCode("e2")]
[Family("Erosion")]
[Name("Erosion2")]
[Toolbox(NodeCategory.Erosion)]
[Classification(Classification.Erosion)]
public class Erosion2 : Node
{
  /// <summary>
  /// Field initializers run before the constructor body, so every default here is in place before
  /// ports are added.
  /// </summary>
  private float duration = global::nv.ebr(81);
  private float downcutting = global::nv.ebr(76);
  private float erosionScale = global::nv.ebr(87);
  private int seed = Global.GetRandomSeed();
  private bool noErosion;
  private float suspendedLoadAmount = global::nv.ebr(5);
  private float suspendedLoadAngle = global::nv.ebr(79);
  private float bedLoadAmount;
  private float bedLoadAngle = global::nv.ebr(80);
  private float coarsePortionAmount;
  private float coarsePortionAngle = global::nv.ebr(81);
  private float shape = global::nv.ebr(82);
  private float shapeSharpness = global::nv.ebr(72);
  private float shapeDetail = global::nv.ebr(76);
  /// <summary>
  /// Starts false, so BuildInhibitors returns null and no orographic mask is built until Enable is
  /// switched on.
  /// </summary>
  private bool isEnabled;
  private bool directionalPrecipitation;
  private int direction;
  private float rainShadow = global::nv.ebr(19);
  private Float2 slope = new Float2(global::nv.ebr(0), global::nv.ebr(151));
  private Float2 altitude = new Float2(global::nv.ebr(0), global::nv.ebr(5));
  private float depositionBoost;
  private bool reverse;

  public Erosion2()
  {
    int num1 = -39867;
    int num2 = num1 + 53652;
    this.Name = global::ns.ebj(num2);
    int num3 = -35375;
    int num4 = num3 + 48831;
    // The first port is added without a RenderIntent, unlike the three that follow.
    this.Ports.Add(new Port(global::ns.ebj(num4), (PortType) global::nv.ebp(1)));
    int num5 = -38322;
    int num6 = num5 + 51796;
    this.Ports.Add(new Port(global::ns.ebj(num6), (PortType) global::nv.ebp(3)){ RenderIntent = (RenderIntent) global::nv.ebp(1) });
    int num7 = -33246;
    int num8 = num7 + 47492;
    this.Ports.Add(new Port(global::ns.ebj(num8), (PortType) global::nv.ebp(3)){ RenderIntent = (RenderIntent) global::nv.ebp(1) });
    int num9 = -33154;
    int num10 = num9 + 47333;
    this.Ports.Add(new Port(global::ns.ebj(num10), (PortType) global::nv.ebp(3)){ RenderIntent = (RenderIntent) global::nv.ebp(1) });
    // Version is set after the ports, as the last step of construction.
    this.Version = global::nv.ebp(3);
  }

  [Parameter(10f, 1f, 200f)]
  [Curve(3f)]
  [Group("General", GroupType.Section)]
  public float Duration
  {
    get => this.duration;
    set => this.duration = value;
  }

  [Parameter(0.25f, 0.0f, 1f)]
  public float Downcutting
  {
    get => this.downcutting;
    set => this.downcutting = value;
  }

  [Parameter(1000f, 1f, 20000f)]
  [Curve(6f)]
  public float ErosionScale
  {
    get => this.erosionScale;
    set => this.erosionScale = value;
  }

  [Parameter(Engine.Fx.Parameters.Seed)]
  public int Seed
  {
    get => this.seed;
    set => this.seed = value;
  }

  [Parameter(false, 0.0f, 1f)]
  public bool NoErosion
  {
    get => this.noErosion;
    set => this.noErosion = value;
  }

  [Parameter(1f, 0.0f, 1f)]
  [Group("Sediment Discharge", GroupType.Section)]
  [Name("Suspended Load")]
  public float SuspendedLoadDischargeAmount
  {
    get => this.suspendedLoadAmount;
    set => this.suspendedLoadAmount = value;
  }

  [Parameter(24f, 0.0f, 45f)]
  [Name("Discharge Angle")]
  public float SuspendedLoadDischargeAngle
  {
    get => this.suspendedLoadAngle;
    set => this.suspendedLoadAngle = value;
  }

  [Separator]
  [Parameter(0.0f, 0.0f, 1f)]
  [Name("Bed Load")]
  public float BedLoadDischargeAmount
  {
    get => this.bedLoadAmount;
    set => this.bedLoadAmount = value;
  }

  [Parameter(15f, 0.0f, 45f)]
  [Name("Discharge Angle")]
  public float BedLoadDischargeAngle
  {
    get => this.bedLoadAngle;
    set => this.bedLoadAngle = value;
  }

  [Separator]
  [Parameter(0.0f, 0.0f, 1f)]
  [Name("Coarse Sediments")]
  public float CoarseSedimentsDischargeAmount
  {
    get => this.coarsePortionAmount;
    set => this.coarsePortionAmount = value;
  }

  [Parameter(10f, 0.0f, 45f)]
  [Name("Discharge Angle")]
  public float CoarseSedimentsDischargeAngle
  {
    get => this.coarsePortionAngle;
    set => this.coarsePortionAngle = value;
  }

  [Separator]
  [Parameter(0.0f, 0.0f, 1f)]
  [Name("Deposition Boost")]
  public float DepositionBoost
  {
    get => this.depositionBoost;
    set => this.depositionBoost = value;
  }

  [Parameter(0.2f, 0.0f, 1f)]
  [Group("Shape", GroupType.Section)]
  public float Shape
  {
    get => this.shape;
    set => this.shape = value;
  }

  [Parameter(0.6f, 0.0f, 1f)]
  [Name("Sharpness")]
  public float ShapeSharpness
  {
    get => this.shapeSharpness;
    set => this.shapeSharpness = value;
  }

  [Parameter(0.25f, 0.0f, 1f)]
  [Curve(3f)]
  [Name("Detail Scale")]
  public float ShapeDetailScale
  {
    get => this.shapeDetail;
    set => this.shapeDetail = value;
  }

  /// <summary>
  /// Gates BuildInhibitors entirely. While false, DirectionalPrecipitation, Direction, RainShadow,
  /// Slope, Altitude and Reverse have no effect on Build.
  /// </summary>
  [Parameter(false, 0.0f, 1f)]
  [Group("Orographic Influence", GroupType.Section)]
  [Name("Orographic Influence")]
  [GroupToggle]
  public bool Enable
  {
    get => this.isEnabled;
    set => this.isEnabled = value;
  }

  [Parameter(false, 0.0f, 1f)]
  public bool DirectionalPrecipitation
  {
    get => this.directionalPrecipitation;
    set => this.directionalPrecipitation = value;
  }

  /// <summary>
  /// Stored as an int but handed to the lighting renderer as a float angle in degrees.
  /// </summary>
  [Parameter(0.0f, 0.0f, 360f)]
  [Ticks(TickType.LargeA)]
  public int Direction
  {
    get => this.direction;
    set => this.direction = value;
  }

  [Parameter(0.8f, 0.0f, 1f)]
  public float RainShadow
  {
    get => this.rainShadow;
    set => this.rainShadow = value;
  }

  /// <summary>
  /// X and Y go to SlopeMask as its second and third arguments.
  /// </summary>
  [Separator]
  [Parameter(0.0f, 90f, 0.0f, 90f)]
  public Float2 Slope
  {
    get => this.slope;
    set => this.slope = value;
  }

  /// <summary>
  /// X and Y go to HeightMask as its second and third arguments. The mask it returns is multiplied
  /// with the slope mask.
  /// </summary>
  [Parameter(0.0f, 1f, 0.0f, 1f)]
  public Float2 Altitude
  {
    get => this.altitude;
    set => this.altitude = value;
  }

  [Parameter(false, 0.0f, 1f)]
  public bool Reverse
  {
    get => this.reverse;
    set => this.reverse = value;
  }

  /// <summary>
  /// Builds the optional combined mask, runs PE with all settings, and commits its outputs. It
  /// returns early, committing nothing, when PE gives no result.
  /// </summary>
  internal override void Build()
  {
    DalsaTec.Gaea.Engine.Map input1 = ((DalsaTec.Gaea.Engine.Map) this.In).Copy();
    // A null primary map stops the build with a required-input error before any mask work starts.
    if (input1 == null)
      throw ExHelper.RequiredNotConnected(global::ns.ebj(15225));
    this.RenderAsMask(global::nv.ebp(0) != 0);
    // The using block disposes the inhibitor map, which may be null, only after PE and every
    // Commit have run. That matters because map2 can refer to this same map.
    using (DalsaTec.Gaea.Engine.Map input2 = this.BuildInhibitors(input1))
    {
      // The length check turns a missing port into a null input instead of an index exception.
      Port port1 = this.Ins.Length > global::nv.ebp(1) ? this.Ins[global::nv.ebp(1)] : (Port) null;
      DalsaTec.Gaea.Engine.Map input3;
      if (port1 == null)
      {
        input3 = (DalsaTec.Gaea.Engine.Map) null;
      }
      else
      {
        input3 = (DalsaTec.Gaea.Engine.Map) port1;
      }
      DalsaTec.Gaea.Engine.Map map1 = input3;
      DalsaTec.Gaea.Engine.Map map2;
      // Chooses the mask for PE. With no second input, the inhibitor is used, which may be null.
      // With no inhibitor, the second input is used. With both, they are multiplied element by
      // element.
      if (map1 == null)
      {
        map2 = input2;
      }
      else if (input2 == null)
      {
        map2 = map1;
      }
      else
      {
        // Process combines input2 with map1 through the lambda, so a cell of 0.5 with a mask cell
        // of 0.4 yields 0.2. map2 then refers to input2.
        input2.Process(map1, (Func<Vector<float>, Vector<float>, Vector<float>>) ((i, a) => i * a));
        map2 = input2;
      }
      float duration = this.Duration;
      float downcutting = this.Downcutting;
      // ero is not a user setting; it is always passed as a fixed value.
      float ero = global::nv.ebr(0);
      float erosionScale = this.ErosionScale;
      float suspendedLoadDischargeAmount = this.SuspendedLoadDischargeAmount;
      float dischargeAngle1 = this.SuspendedLoadDischargeAngle;
      float bedLoadDischargeAmount = this.BedLoadDischargeAmount;
      float dischargeAngle2 = this.BedLoadDischargeAngle;
      float portionDischargeAmount = this.CoarseSedimentsDischargeAmount;
      float portionDischargeAngle = this.CoarseSedimentsDischargeAngle;
      // With NoErosion set, shape, sharpness and detail scale are all replaced by the same fixed
      // value instead of their properties.
      float shape = this.NoErosion ? global::nv.ebr(0) : this.Shape;
      float shapeSharpness = this.NoErosion ? global::nv.ebr(0) : this.ShapeSharpness;
      float shapeDetailScale = this.NoErosion ? global::nv.ebr(0) : this.ShapeDetailScale;
      int seed = this.Seed;
      // depositionBoost and landformScale both come from DepositionBoost through the same helper.
      // They differ only by a constant subtracted before scaling, so one slider drives both
      // arguments.
      var depositionBoost = global::__n32bcdd4319560db734e7a90e.__nc5f00051bb4b2812991c8c37(this.DepositionBoost * global::nv.ebr(1));
      var landformScale = global::__n32bcdd4319560db734e7a90e.__nc5f00051bb4b2812991c8c37((this.DepositionBoost - global::nv.ebr(2)) * global::nv.ebr(1));
      int noErosion = this.NoErosion ? 1 : 0;
      DalsaTec.Gaea.Engine.Map[] maps = Erosions.PE(input1, map2, duration, downcutting, ero, erosionScale, suspendedLoadDischargeAmount, dischargeAngle1, bedLoadDischargeAmount, dischargeAngle2, portionDischargeAmount, portionDischargeAngle, shape, shapeSharpness, shapeDetailScale, seed, depositionBoost, landformScale, noErosion != 0);
      // A null result ends Build without committing any output. The using block still disposes the
      // inhibitor map.
      if (maps == null)
        return;
      int index1 = global::nv.ebp(0);
      // The main result is committed with two boolean flags taken from constants. The three named
      // outputs follow with an empty RenderIntent.
      this.Commit(maps[index1], global::nv.ebp(1) != 0, global::nv.ebp(1) != 0);
      int num1 = -27882;
      this.Commit(global::ns.ebj(num1 + 42793), maps[global::nv.ebp(1)], new RenderIntent?());
      int num2 = -50510;
      this.Commit(global::ns.ebj(num2 + 52378), maps[global::nv.ebp(3)], new RenderIntent?());
      int num3 = -42273;
      this.Commit(global::ns.ebj(num3 + 42575), maps[global::nv.ebp(2)], new RenderIntent?());
    }
  }

  /// <summary>
  /// Returns null when Enable is false. Otherwise it returns a mask map owned by the caller, which
  /// Build disposes through its using block.
  /// </summary>
  private DalsaTec.Gaea.Engine.Map BuildInhibitors(DalsaTec.Gaea.Engine.Map map)
  {
    if (!this.Enable)
      return (DalsaTec.Gaea.Engine.Map) null;
    int direction = this.Direction;
    // Slope and altitude masks come from the same map argument and are multiplied into map3, so a
    // cell passes only where both masks are non-zero.
    DalsaTec.Gaea.Engine.Map map1 = DalsaTec.Gaea.Nodes.Core.MaskFunctions.SlopeMask(map, this.Slope.X, this.Slope.Y, global::nv.ebr(0));
    DalsaTec.Gaea.Engine.Map map2 = DalsaTec.Gaea.Nodes.Core.MaskFunctions.HeightMask(map, this.Altitude.X, this.Altitude.Y, global::nv.ebr(0));
    DalsaTec.Gaea.Engine.Map map3 = map2 * map1;
    // The directional shadow only applies when DirectionalPrecipitation is set. Otherwise map3 is
    // just the slope and altitude product.
    if (this.DirectionalPrecipitation)
    {
      DalsaTec.Gaea.Engine.Map map4 = (DalsaTec.Gaea.Engine.Map) null;
      // CreateLighting is called before lighting is used, and the SetDirection, ShadowDistance and
      // Render steps below depend on it.
      this.CreateLighting();
      // RainShadow enters here once as num. That same value then sets both the second SetDirection
      // argument and ShadowDistance, so the one setting moves both.
      float num = this.RainShadow * (global::nv.ebr(1) - this.RainShadow);
      float angleDeg = (float) direction;
      float num1 = (global::nv.ebr(5) - num) * global::nv.ebr(149);
      this.lighting.SetDirection(angleDeg, num1);
      this.lighting.ShadowDistance = global::nv.ebr(118) * (global::nv.ebr(5) - num);
      // The shadow is rendered from In.Copy() rather than from the map argument, so it follows the
      // primary input as connected.
      this.lighting.Render(((DalsaTec.Gaea.Engine.Map) this.In).Copy(), (DalsaTec.Gaea.Engine.Map) null);
      // The lighting mask result is copied, multiplied into map3, and the copy disposed right
      // after.
      map4 = this.lighting.maskResult.Copy();
      DalsaTec.Gaea.Engine.Map product = map3 * map4;
      map3.Dispose();
      map3 = product;
      map4.Dispose();
    }
    // Reverse negates the finished mask, after the shadow factor has been applied.
    if (this.Reverse)
    {
      DalsaTec.Gaea.Engine.Map negated = map3.Negated();
      map3.Dispose();
      map3 = negated;
    }
    // The slope and height masks are disposed here. Only map3 is handed back to the caller.
    map1.Dispose();
    map2.Dispose();
    return map3;
  }
}
