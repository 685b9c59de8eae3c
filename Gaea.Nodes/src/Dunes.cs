/*
 * Runs a wind-driven dune simulation over the incoming heightfield. Build gathers the terrain, a
 * sand map and two optional maps, copies the node's parameters and the terrain's width and height
 * into an Arrakis.Parameters record, and hands everything to Arrakis.DuneSimulation. That call
 * fills a three-map output tuple, which becomes the node's main result and two further outputs.
 * UpdateUI and Build read the same input slots, so enabling in the UI follows what Build will
 * receive.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.SyclFunctions;

namespace DalsaTec.Gaea.Nodes;

[New(NewNodeType.NEW)]
[Family("Erosion")]
[Name("Dunes")]
[ShortCode("dns")]
[Toolbox(NodeCategory.Erosion)]
[Classification(Classification.Primal)]
[CustomColorization]
[Accumulator(AccummulationType.SUM)]
public class Dunes : Node
{
	private const string PORT_Emitter = "Emitter";

	private const string PORT_Removal = "Removal";

	private const string PORT_Wear = "Wear";

	private const string PORT_Sand_In = "SandIn";

	private const string PORT_Sand_Out = "Sand";

	private DunesSandInMode _sandInMode;

	private float _duration = 0.05f;

	private float _featureScale = 100f;

	private float _profileAsymmetry = 0.5f;

	private float _windAzimuth = 90f;

	private float _reposeAngle = 32f;

	private float _amount = 1f;

	private float _emission = 0.5f;

	private float _removal = 0.5f;

	[Parameter(0.05f, 0f, 1f)]
	public float Duration { get => _duration; set => _duration = value; }

	[Parameter(100f, 1f, 2000f)]
	[Curve(6)]
	public float FeatureScale { get => _featureScale; set => _featureScale = value; }

	[Parameter(0.5f, 0.0001f, 1f)]
	public float ProfileAsymmetry { get => _profileAsymmetry; set => _profileAsymmetry = value; }

	[Parameter(90f, 0f, 360f)]
	public float WindAzimuth { get => _windAzimuth; set => _windAzimuth = value; }

	[Parameter(32f, 0f, 90f)]
	public float ReposeAngle { get => _reposeAngle; set => _reposeAngle = value; }

	[Curve(5)]
	[Name("Sand Amount")]
	[Parameter(1f, 0f, 1f)]
	public float Amount { get => _amount; set => _amount = value; }

	[Parameter(0.5f, 0.0001f, 1f)]
	public float Emission { get => _emission; set => _emission = value; }

	[Parameter(0.5f, 0.0001f, 1f)]
	public float Removal { get => _removal; set => _removal = value; }

	[Parameter(Parameters.EnumCombo, DunesSandInMode.Added, 0f, 1f)]
	public DunesSandInMode SandInMode { get => _sandInMode; set => _sandInMode = value; }

	public Dunes()
	{
		Name = "";
		Ports.Add(new Port("", PortType.Bidirectional));
		Ports.Add(new Port("", PortType.Bidirectional));
		Ports.Add(new Port("", PortType.Bidirectional));
		Ports.Add(new Port("", PortType.Out)
		{
			RenderIntent = RenderIntent.Grayscale
		});
		Ports.Add(new Port("", PortType.Out)
		{
			RenderIntent = RenderIntent.Grayscale
		});
	}

	/// <summary>
	/// Each entry is enabled only while the matching optional input (Ins[3] or Ins[2]) actually
	/// carries a map, so settings tied to an unconnected input are greyed out.
	/// </summary>
	internal override void UpdateUI()
	{
		EnableTable[""] = base.Ins[3]?.As<Map>() != null;
		EnableTable[""] = base.Ins[2]?.As<Map>() != null;
	}

	internal override void Build()
	{
		// The main input's resolution sizes both the simulation and any sand map generated below.
		Map map = base.In.As<Map>();
		Map map2 = base.Ins[3]?.As<Map>();
		Map map3 = base.Ins[2]?.As<Map>();
		Map map4;
		// Amount is limited to 0–1, so this holds for every parameter value. The connected sand
		// map is then copied before scaling, which leaves the upstream map untouched. For example,
		// Amount 0.4 turns a sand value of 0.5 into 0.2.
		bool flag = Amount < 5f;
		if (flag)
		{
			map4 = base.Ins[1]?.As<Map>()?.Copy();
			map4?.Process((Vector<float> x) => x * Amount);
		}
		else
		{
			map4 = base.Ins[1]?.As<Map>();
		}
		// With no sand input, a uniform map is created, filled with Amount, at the terrain's
		// resolution. For example, Amount 0.4 gives 0.4 everywhere.
		if (map4 == null)
		{
			map4 = new Map(map.Resolution, 1, Amount);
		}
		Arrakis.Parameters parameters = new Arrakis.Parameters
		{
			Resolution = map.Resolution,
			Duration = Duration,
			FeatureScale = FeatureScale,
			ProfileAsymmetry = ProfileAsymmetry,
			WindAzimuth = WindAzimuth,
			ReposeAngle = ReposeAngle,
			HeightmapSize = Terrain.Width,
			HeightmapHeight = Terrain.Height,
			Emission = Emission,
			Removal = Removal,
			SandInMode = SandInMode
		};
		(Map, Map, Map, Map) inputs = (map, map4, map2, map3);
		(Map, Map, Map) outputs = default;
		Arrakis.DuneSimulation(parameters, ref inputs, ref outputs);
		// The scaled copy or the generated map belongs to this node, so it is released once the
		// simulation has consumed it.
		if (flag)
		{
			map4.Dispose();
		}
		// The first output replaces the terrain on the main port, and the other two go to the
		// named output ports.
		Commit(outputs.Item1);
		Commit("", outputs.Item2);
		Commit("", outputs.Item3);
	}
}
