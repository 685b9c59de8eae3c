/*
 * Reshapes the input heightmap by one of three routes that Build picks from Mode. The first route
 * runs a snow simulation and feeds it to a dune simulation, then carves the dune height out of the
 * terrain. The second tilts the terrain with an optional linear gradient and runs a crumble
 * simulation on it. The third builds a flow map and cuts it into the terrain as grooves. UpdateUI
 * shows only the settings the chosen route reads, and each route commits a side map, an all-zero
 * mask and then the eroded terrain.
 */
using System;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.SyclFunctions;
using DalsaTec.Gaea.Engine.Utilities;
using DalsaTec.Gaea.Nodes.Core;
namespace DalsaTec.Gaea.Nodes;

[New]
[Family("Erosion")]
[Name("Glaciation")]
[ShortCode("glc")]
[Keywords("crumble flow grooves")]
[Toolbox(NodeCategory.Erosion)]
[Classification(Classification.Modifier)]
public class Glaciation : Node
{
	private const string PORT_Flow = "Flow";

	private GlaciationMode mode;

	private float strength;

	private float scale;

	private float depth;

	private float duration;

	private float crumbleStrength;

	private float coverage;

	private float horizontal;

	private float vertical;

	private float rockHardness;

	private float edge;

	private float downcutting;

	private float crumbleDepth;

	private GradientDirection direction;

	private float impact;

	private float width;

	private float flowDepth;

	private FlowLinesDowncutting flowDowncutting;

	private RelativeQuality quality;

	private bool smoothEdges;

	/// <summary>
	/// The float defaults match the values in the Parameter attributes. The ports are one input
	/// plus the Out and Mask outputs, and both outputs are shown as masks.
	/// </summary>
	public Glaciation()
	{
		strength = 0.5f;
		scale = 0.5f;
		depth = 0.3f;
		duration = 0.25f;
		crumbleStrength = 0.5f;
		coverage = 0.75f;
		horizontal = 0.45f;
		rockHardness = 0.45f;
		edge = 0.45f;
		crumbleDepth = 0.2f;
		impact = 0.1f;
		width = 0.01f;
		flowDepth = 0.2f;
		flowDowncutting = FlowLinesDowncutting.Flows;
		smoothEdges = true;
		base.Name = "Glaciation";
		base.Ports.Add(new Port("In", PortType.In));
		base.Ports.Add(new Port("Out", PortType.Out)
		{
			RenderIntent = RenderIntent.Mask
		});
		base.Ports.Add(new Port("Mask", PortType.Out)
		{
			RenderIntent = RenderIntent.Mask
		});
	}

	/// <summary>
	/// Mode decides both which settings UpdateUI shows and which route Build runs, so any new mode
	/// needs a case in both places.
	/// </summary>
	[IsPrime]
	[Parameter(Parameters.Tabs, defaultValue: GlaciationMode.Glaciation, min: 0f, max: 1f)]
	public GlaciationMode Mode
	{
		get
		{
			return mode;
		}
		set
		{
			mode = value;
		}
	}

	[Parameter(0.5f, 0f, 1f)]
	[Name("Spread")]
	public float Strength
	{
		get
		{
			return strength;
		}
		set
		{
			strength = value;
		}
	}

	[Parameter(0.5f, 0f, 1f)]
	[Name("Width")]
	public float Scale
	{
		get
		{
			return scale;
		}
		set
		{
			scale = value;
		}
	}

	[Parameter(0.3f, 0f, 1f)]
	public float Depth
	{
		get
		{
			return depth;
		}
		set
		{
			depth = value;
		}
	}

	[Parameter(0.25f, 0f, 1f)]
	public float Duration
	{
		get
		{
			return duration;
		}
		set
		{
			duration = value;
		}
	}

	[Parameter(0.5f, 0f, 1f)]
	public float CrumbleStrength
	{
		get
		{
			return crumbleStrength;
		}
		set
		{
			crumbleStrength = value;
		}
	}

	[Parameter(0.75f, 0f, 1f)]
	public float Coverage
	{
		get
		{
			return coverage;
		}
		set
		{
			coverage = value;
		}
	}

	[Parameter(0.45f, 0f, 1f)]
	public float Horizontal
	{
		get
		{
			return horizontal;
		}
		set
		{
			horizontal = value;
		}
	}

	/// <summary>
	/// Vertical is the only signed setting, with a range of -1 to 1, and it is read only by the
	/// crumble route.
	/// </summary>
	[Parameter(0f, -1f, 1f)]
	public float Vertical
	{
		get
		{
			return vertical;
		}
		set
		{
			vertical = value;
		}
	}

	[Parameter(0.45f, 0f, 1f)]
	public float RockHardness
	{
		get
		{
			return rockHardness;
		}
		set
		{
			rockHardness = value;
		}
	}

	[Parameter(0.45f, 0f, 1f)]
	public float Edge
	{
		get
		{
			return edge;
		}
		set
		{
			edge = value;
		}
	}

	[Parameter(0f, 0f, 1f)]
	public float Downcutting
	{
		get
		{
			return downcutting;
		}
		set
		{
			downcutting = value;
		}
	}

	[Parameter(0.2f, 0f, 1f)]
	public float CrumbleDepth
	{
		get
		{
			return crumbleDepth;
		}
		set
		{
			crumbleDepth = value;
		}
	}

	[Parameter(Parameters.Menu, defaultValue: GradientDirection.X, min: 0f, max: 1f)]
	public GradientDirection Direction
	{
		get
		{
			return direction;
		}
		set
		{
			direction = value;
		}
	}

	[Parameter(0.1f, 0f, 1f)]
	public float Impact
	{
		get
		{
			return impact;
		}
		set
		{
			impact = value;
		}
	}

	[Parameter(0.01f, 0f, 1f)]
	public float Width
	{
		get
		{
			return width;
		}
		set
		{
			width = value;
		}
	}

	[Parameter(0.2f, 0f, 1f)]
	public float FlowDepth
	{
		get
		{
			return flowDepth;
		}
		set
		{
			flowDepth = value;
		}
	}

	[Parameter(Parameters.Dropdown, defaultValue: FlowLinesDowncutting.Flows, min: 0f, max: 1f)]
	public FlowLinesDowncutting FlowDowncutting
	{
		get
		{
			return flowDowncutting;
		}
		set
		{
			flowDowncutting = value;
		}
	}

	[Parameter(Parameters.Menu, defaultValue: RelativeQuality.Quarter, min: 0f, max: 1f)]
	public RelativeQuality Quality
	{
		get
		{
			return quality;
		}
		set
		{
			quality = value;
		}
	}

	[Parameter(true, 0f, 1f)]
	public bool SmoothEdges
	{
		get
		{
			return smoothEdges;
		}
		set
		{
			smoothEdges = value;
		}
	}

	/// <summary>
	/// The visibility keys are property names, not display names, so Strength and Scale keep those
	/// keys even though they are labelled Spread and Width. For any defined Mode exactly one of the
	/// three flags is true.
	/// </summary>
	internal override void UpdateUI()
	{
		bool glaciation = Mode == GlaciationMode.Glaciation;
		bool crumble = Mode == GlaciationMode.Crumble;
		bool flowLines = Mode == GlaciationMode.FlowLines;
		base.VisibilityTable["Strength"] = glaciation;
		base.VisibilityTable["Scale"] = glaciation;
		base.VisibilityTable["Depth"] = glaciation;
		base.VisibilityTable["Duration"] = crumble;
		base.VisibilityTable["CrumbleStrength"] = crumble;
		base.VisibilityTable["Coverage"] = crumble;
		base.VisibilityTable["Horizontal"] = crumble;
		base.VisibilityTable["Vertical"] = crumble;
		base.VisibilityTable["RockHardness"] = crumble;
		base.VisibilityTable["Edge"] = crumble;
		base.VisibilityTable["Downcutting"] = crumble;
		base.VisibilityTable["CrumbleDepth"] = crumble;
		// Direction is read by the glaciation and crumble routes but not by the flow-lines route.
		base.VisibilityTable["Direction"] = crumble || glaciation;
		base.VisibilityTable["Impact"] = flowLines;
		base.VisibilityTable["Width"] = flowLines;
		base.VisibilityTable["FlowDepth"] = flowLines;
		base.VisibilityTable["FlowDowncutting"] = flowLines;
		base.VisibilityTable["Quality"] = flowLines;
		base.VisibilityTable["SmoothEdges"] = flowLines;
	}

	internal override void Build()
	{
		// Every route works on this copy of In, while the glaciation route also reads the terrain
		// size from Ins[0].
		Map map = base.In.Copy();
		RenderAsMask(false);
		switch (Mode)
		{
		case GlaciationMode.Glaciation:
			BuildGlaciation(map);
			break;
		case GlaciationMode.Crumble:
			BuildCrumble(map);
			break;
		case GlaciationMode.FlowLines:
			BuildFlowLines(map);
			break;
		default:
			// A Mode outside the three known values throws instead of committing nothing.
			throw new ArgumentOutOfRangeException("Mode", Mode, null);
		}
	}

	/// <summary>
	/// Builds a single-channel map at the context resolution and clears it with a one-element zero
	/// array, so every pixel is 0.
	/// </summary>
	private Map CreateEmptyMask()
	{
		Map map = new Map(base.context.Resolution, 1);
		map.Clear(new float[1]);
		return map;
	}

	private void BuildGlaciation(Map map)
	{
		// This value sets both snow amounts (snowAmount and half of it), and after a second remap to
		// 4..25 it also sets the dune Duration.
		float snowAmount = Strength.Remap(0.1f, 1f);
		// This angle offset is added both to the gradient angle of 160 and to the wind azimuth of
		// 170. For example, Y gives 430 and 440, and any direction not listed gives 160 and 170.
		int angleOffset = Direction switch
		{
			GradientDirection.X => 180, 
			GradientDirection.Y => 270, 
			GradientDirection.Radial => 270, 
			_ => 0, 
		};
		PolynomialMask polynomialMask = new PolynomialMask(base.context.Resolution);
		polynomialMask.PolynomialGradient(map, 5, 50, 80f, 160f + (float)angleOffset);
		// The inverted polynomial gradient, clamped twice, becomes the mask passed to the snow
		// simulation.
		Map mask = MapFlip.Invert(polynomialMask.Result).Clamp(0.71f).Clamp();
		// Only entries 1 and 2 of the snow result are used, as the second and third map slots of
		// the dune simulation.
		Map[] snowMaps = Simulations.Snow(map, snowAmount, snowAmount * 0.5f, 0.75f, 0f, 0f, RealScale: true, 100f, 170f, 0f, 0f, 20f, null, mask);
		// Emission grows with Scale (labelled Width) up to 15, and Removal is fixed at 0.
		Arrakis.Parameters parameters = new Arrakis.Parameters
		{
			Resolution = map.Resolution,
			Duration = snowAmount.Remap(4f, 25f),
			FeatureScale = 70f,
			ProfileAsymmetry = 0f,
			WindAzimuth = 170f + (float)angleOffset,
			ReposeAngle = 15f,
			HeightmapSize = base.Ins[0].Terrain.Width,
			HeightmapHeight = base.Ins[0].Terrain.Height,
			Emission = Scale * 15f,
			Removal = 0f
		};
		(Map, Map, Map, Map) maps = (map, snowMaps[1], snowMaps[2], null);
		(Map, Map, Map) heights = default;
		// The simulation fills heights by ref, and only its second item is used afterwards.
		Arrakis.DuneSimulation(parameters, ref maps, ref heights, Array.Empty<float>());
		Map duneHeight = heights.Item2.Save();
		// With Depth at 0.3 the factor is 9. Out shows the dune height times 9, clamped at 1, and
		// the same factor of 9 sets how much SetMinus removes from the terrain.
		float depthFactor = 30f * Depth;
		Commit("Out", (duneHeight * depthFactor).Clamp(1f));
		Commit("Mask", CreateEmptyMask());
		Commit(BuildingBlocks.SetMinus(map, duneHeight, depthFactor), true, true);
	}

	private void BuildCrumble(Map map)
	{
		Map fade = null;
		// Only directions ordered after X in the enum add a tilt. For those, the angle comes from
		// the same table as in the glaciation route, so Y gives 270.
		if (Direction > GradientDirection.X)
		{
			int angle = Direction switch
			{
				GradientDirection.X => 180, 
				GradientDirection.Y => 270, 
				GradientDirection.Radial => 270, 
				_ => 0, 
			};
			// The gradient is added before the simulation and subtracted from its main result
			// afterwards, so it steers the crumbling without staying in the output.
			fade = Gradients.LinearGradient(base.context.Resolution, angle, GradientEdgeBehaviour.None);
			map += fade;
		}
		// When the second input is missing, null is passed. Entry 0 of the result is the terrain
		// and entry 1 is committed to In2.
		Map[] results = Simulations.Crumble(map, base.Ins[1]?.Copy(), Duration, CrumbleStrength, Coverage, Horizontal, Vertical, RockHardness, Edge, Downcutting, CrumbleDepth);
		if (fade != null)
		{
			results[0] -= fade;
		}
		Commit("In2", results[1]);
		Commit("buildingblocks CreateEmptyMapMaybeFill", CreateEmptyMask());
		Commit(results[0], true, true);
	}

	private void BuildFlowLines(Map map)
	{
		int x = base.context.Resolution.X;
		// The integer value of Quality picks a working size of 16, 32 or 64 for 0, 1 or 2; any
		// other value uses the full width x.
		int qualityLevel = (int)Quality;
		float impact = Impact * 20f;
		float cutDepth = FlowDepth * 0.5f;
		// Each downcutting style maps to a code passed to CreateFlowMap, and values not listed
		// fall back to 15, the same as Flows.
		int dir = FlowDowncutting switch
		{
			FlowLinesDowncutting.Grooves => 2, 
			FlowLinesDowncutting.Flows => 15, 
			FlowLinesDowncutting.FlowDowncut => 120, 
			FlowLinesDowncutting.Curves => 100, 
			FlowLinesDowncutting.GroovesCurvesLowerFlow => 220, 
			FlowLinesDowncutting.CurvesLowerFlow => 180, 
			FlowLinesDowncutting.GroovesLowerFlow => 200, 
			FlowLinesDowncutting.GroovesLowerFlowCurves => 230, 
			FlowLinesDowncutting.CurvesLower => 190, 
			_ => 15, 
		};
		// The depth is FlowDepth times 0.5, then times 200 for Grooves or 0.75 for Flows, and
		// times 0 for every other style. For example, FlowDepth 0.2 under Flows gives 0.075, and
		// the final SetMinus amount is 0.075 × 0.71 ≈ 0.053.
		cutDepth *= FlowDowncutting switch
		{
			FlowLinesDowncutting.Grooves => 200f, 
			FlowLinesDowncutting.Flows => 0.75f, 
			_ => 0f, 
		};
		int size = qualityLevel switch
		{
			0 => 16, 
			1 => 32, 
			2 => 64, 
			_ => x, 
		};
		size = Math.Min(size, x);
		// Resampling happens only for Quality 0, 1 or 2 when the working size is below the width. At
		// 512 wide with Quality 1, the terrain is shrunk to 32, the flow map is built at 32, and
		// it is scaled back to 512 with nearest-neighbour sampling.
		bool resample = qualityLevel < 3 && size < x;
		Map input = (resample ? Transformer.Resize(map, (Resolution)size, Transformer.ResizeMethod.NearestNeighbor) : map);
		Map flowMap = Simulations.CreateFlowMap(size, size, dir, in input, impact, false).Save();
		if (resample)
		{
			flowMap = Transformer.Resize(flowMap, base.context.Resolution, Transformer.ResizeMethod.NearestNeighbor);
		}
		// The flow map's width is adjusted by Width after any upscaling, so the width change is
		// applied at full resolution.
		flowMap = flowMap.ModifyWidth(Width);
		// SmoothEdges runs two passes of the 3-by-3 smoothed median blur.
		if (SmoothEdges)
		{
			flowMap = Others.SmoothedMedianBlur(flowMap, 3, 3, flowMap.Resolution.X);
			flowMap = Others.SmoothedMedianBlur(flowMap, 3, 3, flowMap.Resolution.X);
		}
		// The Flow port receives flowMap.Copy(), while flowMap itself is used as the amount map in
		// SetMinus.
		Commit("Flow", flowMap.Copy());
		Commit("buildingblocks CreateEmptyMapMaybeFill", CreateEmptyMask());
		// The 0.71 factor scales the depth worked out above before the flow map is subtracted from
		// the terrain.
		Commit(BuildingBlocks.SetMinus(map, flowMap, cutDepth * 0.71f), true, true);
	}
}
