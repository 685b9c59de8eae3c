/*
 * Runs the classic erosion routine as a graph node. The constructor seeds the setting fields and
 * registers the ports, and the attributed properties expose each field as an editable parameter.
 * UpdateUI shows or hides parameter rows based on RealScale, whether one secondary input is
 * connected, and the AreaEffect choice. Build reads the primary input and two optional inputs,
 * reads every setting through its property, and makes a single Erosions.Classic call. It then
 * commits one returned map as the node's main result and three others as named outputs.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using System;



namespace DalsaTec.Gaea.Nodes;

[ShortCode("ce")]
[Family("Erosion")]
[Name("Erosion")]
[Toolbox(NodeCategory.Erosion)]
[Classification(Classification.Erosion)]
public class Erosion : Node
{
  /// <summary>
  /// Backing fields for the parameter properties below. Each setter stores the value as given and
  /// does no clamping of its own.
  /// </summary>
  private float duration;
  private float rockSoftness;
  private float strength;
  private float downcutting;
  private float inhibition;
  private float baseLevel;
  private int featureScale;
  private bool realScale;
  private int terrainScale;
  private int verticality;
  private float debris;
  private float volume;
  private float sediment;
  private AreaEffect areaEffect;
  private BiasType biasType;
  private float bias;
  private bool reverse;
  private int seed;
  private bool aggressiveMode;
  private bool deterministic;

  public Erosion()
  {
    // Fields not assigned here (baseLevel, debris, volume, sediment, biasType, reverse,
    // deterministic) keep their default of zero, false or the enum's zero value until a setter
    // runs.
    this.duration = global::nv.ebr(235);
    this.rockSoftness = global::nv.ebr(102);
    this.strength = global::nv.ebr(2);
    this.downcutting = global::nv.ebr(93);
    this.inhibition = global::nv.ebr(2);
    this.featureScale = global::nv.ebp(89);
    this.realScale = global::nv.ebp(1) != 0;
    this.terrainScale = global::nv.ebp(23);
    this.verticality = global::nv.ebp(89);
    this.areaEffect = (AreaEffect) global::nv.ebp(2);
    this.bias = global::nv.ebr(105);
    // The seed is drawn when the node is constructed rather than fixed, so a new node's result
    // depends on that draw until Seed is set explicitly.
    this.seed = Global.GetRandomSeed();
    this.aggressiveMode = global::nv.ebp(1) != 0;
    int num1 = -39376;
    int num2 = num1 + 53695;
    this.Name = global::ns.ebj(num2);
    int num3 = -42150;
    int num4 = num3 + 56002;
    // These Add calls register the ports in a fixed order. Build and UpdateUI address inputs by
    // position in Ins rather than by name.
    this.Ports.Add(new Port(global::ns.ebj(num4), (PortType) global::nv.ebp(1)){ RenderIntent = (RenderIntent) global::nv.ebp(1) });
    int num5 = -40759;
    int num6 = num5 + 54626;
    this.Ports.Add(new Port(global::ns.ebj(num6), (PortType) global::nv.ebp(1)){ RenderIntent = (RenderIntent) global::nv.ebp(1) });
    int num7 = -38054;
    int num8 = num7 + 51937;
    this.Ports.Add(new Port(global::ns.ebj(num8), (PortType) global::nv.ebp(3)){ RenderIntent = (RenderIntent) global::nv.ebp(1) });
    int num9 = -36156;
    int num10 = num9 + 50042;
    this.Ports.Add(new Port(global::ns.ebj(num10), (PortType) global::nv.ebp(3)){ RenderIntent = (RenderIntent) global::nv.ebp(1) });
    int num11 = -37103;
    int num12 = num11 + 49844;
    this.Ports.Add(new Port(global::ns.ebj(num12), (PortType) global::nv.ebp(3)){ RenderIntent = (RenderIntent) global::nv.ebp(1) });
  }

  [Parameter(0.04f, 0.0001f, 1f)]
  [Group("Erosion", GroupType.Section)]
  public float Duration
  {
    get => this.duration;
    set => this.duration = value;
  }

  [Parameter(0.65f, 0.05f, 1f)]
  public float RockSoftness
  {
    get => this.rockSoftness;
    set => this.rockSoftness = value;
  }

  [Parameter(0.5f, 0.0001f, 1f)]
  public float Strength
  {
    get => this.strength;
    set => this.strength = value;
  }

  [Parameter(0.1, 0.0f, 1f)]
  [Group("Downcutting", GroupType.Section)]
  public float Downcutting
  {
    get => this.downcutting;
    set => this.downcutting = value;
  }

  [Parameter(0.5f, 0.0f, 5f)]
  public float Inhibition
  {
    get => this.inhibition;
    set => this.inhibition = value;
  }

  [Parameter(0.0f, 0.0f, 5f)]
  public float BaseLevel
  {
    get => this.baseLevel;
    set => this.baseLevel = value;
  }

  [Parameter(2000f, 5f, 20000f)]
  [Group("Scale", GroupType.Toggle, true, IsCollapsed = true)]
  public int FeatureScale
  {
    get => this.featureScale;
    set => this.featureScale = value;
  }

  /// <summary>
  /// Besides feeding the erosion call, RealScale decides in UpdateUI whether two parameter rows are
  /// visible. Toggling it therefore changes the panel as well as the result.
  /// </summary>
  [Parameter(true, 0.0f, 1f)]
  public bool RealScale
  {
    get => this.realScale;
    set => this.realScale = value;
  }

  [Parameter(10000f, 500f, 20000f)]
  public int TerrainScale
  {
    get => this.terrainScale;
    set => this.terrainScale = value;
  }

  [Parameter(2000f, 5f, 20000f)]
  public int Verticality
  {
    get => this.verticality;
    set => this.verticality = value;
  }

  [Parameter(0.0f, 0.0f, 5f)]
  [Group("Flow", GroupType.Section)]
  public float Debris
  {
    get => this.debris;
    set => this.debris = value;
  }

  [Parameter(0.0f, 0.0f, 5f)]
  public float Volume
  {
    get => this.volume;
    set => this.volume = value;
  }

  [Parameter(0.0f, 0.0f, 1f)]
  public float SedimentRemoval
  {
    get => this.sediment;
    set => this.sediment = value;
  }

  /// <summary>
  /// AreaEffect is also read by UpdateUI, where it decides the visibility of three rows only while
  /// the secondary input checked there is unconnected.
  /// </summary>
  [Parameter(Engine.Fx.Parameters.Dropdown, AreaEffect.None, 0.0f, 1f)]
  [Group("Selective Processing", GroupType.Section)]
  public AreaEffect AreaEffect
  {
    get => this.areaEffect;
    set => this.areaEffect = value;
  }

  [Parameter(Engine.Fx.Parameters.Buttons, BiasType.Altitude, 0.0f, 1f)]
  public BiasType BiasType
  {
    get => this.biasType;
    set => this.biasType = value;
  }

  [Parameter(0.7, 0.0f, 1f)]
  public float Bias
  {
    get => this.bias;
    set => this.bias = value;
  }

  [Parameter(false, 0.0f, 1f)]
  public bool Reverse
  {
    get => this.reverse;
    set => this.reverse = value;
  }

  [Parameter(Engine.Fx.Parameters.Seed)]
  [Group("Other Settings", GroupType.Section)]
  public int Seed
  {
    get => this.seed;
    set => this.seed = value;
  }

  [Parameter(true, 0.0f, 1f)]
  public bool AggressiveMode
  {
    get => this.aggressiveMode;
    set => this.aggressiveMode = value;
  }

  /// <summary>
  /// Has no explicit default in the attribute, so it starts from the field's default of false.
  /// </summary>
  [Parameter]
  public bool Deterministic
  {
    get => this.deterministic;
    set => this.deterministic = value;
  }

  /// <summary>
  /// Rebuilds the visibility entries for dependent rows from current property values and input
  /// connection state. It only writes VisibilityTable and leaves the settings unchanged.
  /// </summary>
  internal override void UpdateUI()
  {
    // Both rows keyed here get the same boolean, the result of comparing RealScale as 0 or 1
    // against a fixed constant.
    this.VisibilityTable[global::ns.ebj(12687)] = (this.RealScale ? 1 : 0) == global::nv.ebp(0);
    int num1 = -35857;
    this.VisibilityTable[global::ns.ebj(num1 + 48558)] = (this.RealScale ? 1 : 0) == global::nv.ebp(0);
    int num2 = -38477;
    string key1 = global::ns.ebj(num2 + 51198);
    string key2 = global::ns.ebj(12643);
    string key3 = global::ns.ebj(12330);
    // When the checked input is connected, the value comes from a constant alone and AreaEffect is
    // ignored. Otherwise it is true or false depending on whether AreaEffect matches one
    // particular value.
    bool visible = this.Ins[global::nv.ebp(1)].IsConnected ? global::nv.ebp(0) != 0 : ((int) this.AreaEffect == global::nv.ebp(2) ? 1 : 0) == global::nv.ebp(0);
    // One value is written to all three keys, so those rows always show and hide together.
    this.VisibilityTable[key3] = visible;
    this.VisibilityTable[key2] = visible;
    this.VisibilityTable[key1] = visible;
  }

  /// <summary>
  /// Gathers the inputs and all settings, runs the classic erosion, and commits the main result
  /// plus three named outputs.
  /// </summary>
  internal override void Build()
  {
    DalsaTec.Gaea.Engine.Map map1 = this.In;
    Port input1 = this.Ins[global::nv.ebp(1)];
    // The optional inputs become null maps when their ports are null, so Classic receives null for
    // any absent mask or hardness input.
    DalsaTec.Gaea.Engine.Map map2 = input1 != null ? input1 : (DalsaTec.Gaea.Engine.Map) null;
    Port input2 = this.Ins[global::nv.ebp(3)];
    DalsaTec.Gaea.Engine.Map map3 = input2 != null ? input2 : (DalsaTec.Gaea.Engine.Map) null;
    // Settings are read through their properties at this moment, so edits made after Build only
    // take effect on the next build.
    DalsaTec.Gaea.Engine.Map[] maps = Erosions.Classic(map1, this.Duration, this.RockSoftness, this.Strength, this.Downcutting, this.Inhibition, this.BaseLevel, this.RealScale, this.FeatureScale, this.TerrainScale, this.Verticality, this.Debris, this.Volume, this.SedimentRemoval, this.AreaEffect, this.BiasType, this.Bias, this.Reverse, this.Seed, this.AggressiveMode, this.Deterministic, map2, map3);
    int num1 = global::nv.ebp(0);
    int num2 = global::nv.ebp(1) != 0 ? 1 : 0;
    int num3 = global::nv.ebp(1) != 0 ? 1 : 0;
    // The main result is committed with two boolean flags taken from constants.
    this.Commit(maps[num1], num2 != 0, num3 != 0);
    int num4 = -47195;
    // Extra outputs are committed under their names with an empty RenderIntent, which passes no
    // intent. Build indexes maps directly, so Classic must return at least as many maps as the
    // largest index used here.
    this.Commit(global::ns.ebj(num4 + 60152), maps[global::nv.ebp(1)], new RenderIntent?());
    int num5 = -47971;
    this.Commit(global::ns.ebj(num5 + 60931), maps[global::nv.ebp(3)], new RenderIntent?());
    int num6 = -36478;
    this.Commit(global::ns.ebj(num6 + 49345), maps[global::nv.ebp(2)], new RenderIntent?());
  }
}
