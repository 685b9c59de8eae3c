/*
 * The Glaciation node reshapes a heightmap in one of three ways, chosen by Mode. Glaciation feeds
 * the outputs of Simulations.Snow into Arrakis.DuneSimulation and carves the result into the
 * terrain. Crumble runs Simulations.Crumble, optionally tilted by a linear gradient. FlowLines
 * builds a flow map, possibly at reduced resolution, and subtracts it from the terrain. Build
 * copies the primary input and hands it to the chosen builder, which commits two named maps plus
 * the final terrain. UpdateUI shows only the parameters of the active mode.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.SyclFunctions;
using DalsaTec.Gaea.Engine.Utilities;
using DalsaTec.Gaea.Nodes.Core;
using System;

namespace DalsaTec.Gaea.Nodes
{
	[New(NewNodeType.New)]
	[Family("Erosion")]
	[Name("Glaciation")]
	[ShortCode("glc")]
	[Keywords("crumble flow grooves")]
	[Toolbox(NodeCategory.Utility)]
	[Classification(Classification.Material)]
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
		/// Only some fields get explicit defaults here. Mode, Vertical, Downcutting, Direction and
		/// Quality keep their zero-valued defaults until set. The three ports are added in a fixed
		/// order; the last two share the same port type and render intent.
		/// </summary>
		public Glaciation()
		{
			strength = (float)oa.edt(2);
			scale = (float)oa.edt(2);
			depth = (float)oa.edt(83);
			duration = (float)oa.edt(76);
			crumbleStrength = (float)oa.edt(2);
			coverage = (float)oa.edt(69);
			horizontal = (float)oa.edt(106);
			rockHardness = (float)oa.edt(106);
			edge = (float)oa.edt(106);
			crumbleDepth = (float)oa.edt(82);
			impact = (float)oa.edt(93);
			width = (float)oa.edt(97);
			flowDepth = (float)oa.edt(82);
			flowDowncutting = (FlowLinesDowncutting)oa.edr(3);
			smoothEdges = oa.edr(1) != 0;
			base.Name = nv.edl(15896);
			base.Ports.Add(new Port(nv.edl(15909), (PortType)oa.edr(1)));
			base.Ports.Add(new Port(nv.edl(15916), (PortType)oa.edr(3))
			{
				RenderIntent = (RenderIntent)oa.edr(1)
			});
			base.Ports.Add(new Port(nv.edl(15927), (PortType)oa.edr(3))
			{
				RenderIntent = (RenderIntent)oa.edr(1)
			});
		}
		[IsPrime]
		[Parameter(Parameters.Dropdown, GlaciationMode.Glaciation, 0.0f, 1.0f)]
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

		[Parameter(0.5f, 0.0f, 1.0f)]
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

		[Parameter(0.5f, 0.0f, 1.0f)]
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

		[Parameter(0.3f, 0.0f, 1.0f)]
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

		[Parameter(0.25f, 0.0f, 1.0f)]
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

		[Parameter(0.5f, 0.0f, 1.0f)]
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

		[Parameter(0.75f, 0.0f, 1.0f)]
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

		[Parameter(0.45f, 0.0f, 1.0f)]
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

		[Parameter(0.0f, -1.0f, 1.0f)]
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

		[Parameter(0.45f, 0.0f, 1.0f)]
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

		[Parameter(0.45f, 0.0f, 1.0f)]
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

		[Parameter(0.0f, 0.0f, 1.0f)]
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

		[Parameter(0.2f, 0.0f, 1.0f)]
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

		[Parameter(Parameters.Axis, GradientDirection.X, 0.0f, 1.0f)]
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

		[Parameter(0.1f, 0.0f, 1.0f)]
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

		[Parameter(0.01f, 0.0f, 1.0f)]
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

		[Parameter(0.2f, 0.0f, 1.0f)]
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

		[Parameter(Parameters.DropDownNumeric, FlowLinesDowncutting.Flows, 0.0f, 1.0f)]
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

		[Parameter(Parameters.Axis, RelativeQuality.Quarter, 0.0f, 1.0f)]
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

		[Parameter(true, 0.0f, 1.0f)]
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
		/// Each visibility entry is tied to one mode flag, so a parameter shows only while its mode
		/// is active. The key set at the flag2 || flag line is the one entry visible in both
		/// Glaciation and Crumble modes.
		/// </summary>
		internal override void UpdateUI()
		{
			bool flag = Mode == GlaciationMode.Glaciation;
			bool flag2 = Mode == GlaciationMode.Crumble;
			bool flag3 = Mode == GlaciationMode.FlowLines;
			base.VisibilityTable[nv.edl(15930)] = flag;
			base.VisibilityTable[nv.edl(14785)] = flag;
			base.VisibilityTable[nv.edl(1290)] = flag;
			base.VisibilityTable[nv.edl(1306)] = flag2;
			base.VisibilityTable[nv.edl(1331)] = flag2;
			base.VisibilityTable[nv.edl(1222)] = flag2;
			base.VisibilityTable[nv.edl(1236)] = flag2;
			base.VisibilityTable[nv.edl(1270)] = flag2;
			base.VisibilityTable[nv.edl(1166)] = flag2;
			base.VisibilityTable[nv.edl(1199)] = flag2;
			base.VisibilityTable[nv.edl(1098)] = flag2;
			base.VisibilityTable[nv.edl(1120)] = flag2;
			base.VisibilityTable[nv.edl(396)] = flag2 || flag;
			base.VisibilityTable[nv.edl(410)] = flag3;
			base.VisibilityTable[nv.edl(419)] = flag3;
			base.VisibilityTable[nv.edl(421)] = flag3;
			base.VisibilityTable[nv.edl(447)] = flag3;
			base.VisibilityTable[nv.edl(343)] = flag3;
			base.VisibilityTable[nv.edl(359)] = flag3;
		}

		internal override void Build()
		{
			// The builders receive a copy of the input map rather than the input's own instance,
			// since each builder goes on to combine it with other maps.
			Map map = base.In.__n3bb254ec5029f060b306b7df().Copy();
			base.RenderAsMask(oa.edr(0) != 0);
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
			// This is reached only by a Mode value outside the three handled cases, such as an
			// integer cast to GlaciationMode.
			default:
				throw new ArgumentOutOfRangeException(nv.edl(288), Mode, (string)null);
			}
		}

		/// <summary>
		/// Builds a map at the context resolution and clears it with a freshly allocated float
		/// array, which C# zero-initialises. Each builder commits this as its second named output.
		/// </summary>
		private Map CreateEmptyMask()
		{
			Map map = new Map(base.context.Resolution, oa.edr(1));
			map.Clear(new float[oa.edr(1)]);
			return map;
		}

		private void BuildGlaciation(Map map)
		{
			// Spread is remapped through __nc1c36de89c6af2480c2beeba before use. The result drives
			// the snow amount, a second snow argument scaled from it, and, remapped again below,
			// the dune Duration.
			float num = Strength.__nc1c36de89c6af2480c2beeba(oa.edt(93), oa.edt(5));
			GradientDirection direction = Direction;
			// Y, Diagonal and InverseDiagonal each select their own rotation offset, while X and
			// any other value fall back to oa.edr(0). The same offset is added to the angle passed
			// to the noise generator and to WindAzimuth, so both turn together.
			int num2 = ((direction == GradientDirection.Y) ? oa.edr(85) : ((direction == GradientDirection.Diagonal) ? oa.edr(54) : ((direction != GradientDirection.InverseDiagonal) ? oa.edr(0) : oa.edr(86))));
			__nc55d9260207bf2000c506181 val = new __nc55d9260207bf2000c506181(base.context.Resolution);
			val.__nd6afa3aa8672972094608841(map, oa.edr(25), oa.edr(92), oa.edt(278), oa.edt(320) + num2);
			Map disturbanceMap = val.__nf6823f734d80bd05bb9d2b1f.__n0e2caa684f0445a3f9cd6fb6().__ncff557f06abf793b715fb7e7(oa.edt(71)).__ncff557f06abf793b715fb7e7();
			// Elements 1 and 2 of this result array become the second and third dune inputs below,
			// next to the terrain itself.
			Map[] array = Simulations.Snow(map, num, num * oa.edt(127), oa.edt(69), oa.edt(5), oa.edt(0), oa.edr(1) != 0, oa.edt(178), oa.edt(321), oa.edt(0), oa.edt(169), oa.edt(166), null, disturbanceMap);
			Arrakis.Parameters @params = new Arrakis.Parameters
			{
				Resolution = map.Resolution,
				Duration = num.__nc1c36de89c6af2480c2beeba(oa.edt(19), oa.edt(114)),
				FeatureScale = oa.edt(94),
				ProfileAsymmetry = oa.edt(5),
				WindAzimuth = oa.edt(322) + num2,
				ReposeAngle = oa.edt(0),
				HeightmapSize = __n5789391c9199fcc3a3d8c95f.Terrain.Width,
				HeightmapHeight = __n5789391c9199fcc3a3d8c95f.Terrain.Height,
				Emission = Scale * oa.edt(99),
				Removal = oa.edt(5)
			};
			// The fourth tuple slot is passed as null. DuneSimulation fills output_params through
			// the ref argument, and only Item2 is read afterwards.
			System.ValueTuple<Map, Map, Map, Map> input_params = new(map, array[oa.edr(1)], array[oa.edr(2)], null);
			System.ValueTuple<Map, Map, Map> output_params = default(System.ValueTuple<Map, Map, Map>);
			Arrakis.DuneSimulation(@params, ref input_params, ref output_params);
			Map val2 = output_params.Item2.__ncfbc42d17fe8f83b51a5c9b4();
			// num3 scales both the committed depth map and the amount subtracted from the terrain,
			// so the named output matches what was carved.
			float num3 = oa.edt(173) * Depth;
			Commit(nv.edl(299), (val2 * num3).__ncff557f06abf793b715fb7e7(oa.edt(1)));
			Commit(nv.edl(197), CreateEmptyMask());
			Commit(MapBlends.Subtract(map, val2, num3), oa.edr(1) != 0, oa.edr(1) != 0);
		}

		private void BuildCrumble(Map map)
		{
			Map map2 = null;
			// This relies on the enum's declared order: only Direction values placed after Random
			// get a gradient.
			if (Direction > GradientDirection.Random)
			{
				GradientDirection direction = Direction;
				int rotation = ((direction == GradientDirection.Y) ? oa.edr(85) : ((direction == GradientDirection.Diagonal) ? oa.edr(54) : ((direction != GradientDirection.InverseDiagonal) ? oa.edr(0) : oa.edr(86))));
				map2 = Gradients.LinearGradient(base.context.Resolution, rotation, (GradientEdgeBehaviour)oa.edr(0));
				// The gradient tilts the terrain before the simulation and is taken back out of
				// the result afterwards. Its slope therefore biases the crumble without remaining
				// in the final height.
				map += map2;
			}
			// If the second input port has no map, the null-conditional passes null instead of
			// calling Copy.
			Map[] array = Simulations.Crumble(map, base.Ins[oa.edr(1)].__n3bb254ec5029f060b306b7df()?.Copy(), Duration, CrumbleStrength, Coverage, Horizontal, Vertical, RockHardness, Edge, Downcutting, CrumbleDepth);
			if (map2 != null)
			{
				array[oa.edr(0)] -= map2;
			}
			// array[1] becomes the named secondary output and array[0] the committed terrain.
			Commit(nv.edl(249), array[oa.edr(1)]);
			Commit(nv.edl(139), CreateEmptyMask());
			Commit(array[oa.edr(0)], oa.edr(1) != 0, oa.edr(1) != 0);
		}

		private void BuildFlowLines(Map map)
		{
			// Only the X resolution is read. The flow map is later sized num5 by num5, using this
			// value for both axes.
			int resolution = base.context.Resolution.X;
			int num = (int)Quality;
			float noise_factor = Impact * oa.edt(91);
			float num2 = FlowDepth * oa.edt(2);
			int num3;
			// Each downcutting option selects an integer method code for CreateFlowMap. Values not
			// listed fall to default, which picks the same code as Flows_Recutting.
			switch (FlowDowncutting)
			{
			case FlowLinesDowncutting.Flows:
				num3 = oa.edr(2);
				break;
			case FlowLinesDowncutting.Flows_Recutting:
				num3 = oa.edr(7);
				break;
			case FlowLinesDowncutting.Eroding:
				num3 = oa.edr(57);
				break;
			case FlowLinesDowncutting.Eroding_Recutting:
				num3 = oa.edr(48);
				break;
			case FlowLinesDowncutting.Eroding_Slope:
				num3 = oa.edr(109);
				break;
			case FlowLinesDowncutting.Eroding_Coverage:
				num3 = oa.edr(88);
				break;
			case FlowLinesDowncutting.Eroding_Inverse:
				num3 = oa.edr(110);
				break;
			case FlowLinesDowncutting.Eroding_Repose:
				num3 = oa.edr(111);
				break;
			case FlowLinesDowncutting.Eroding_FlowLine:
				num3 = oa.edr(87);
				break;
			default:
				num3 = oa.edr(7);
				break;
			}
			int flow_simulation_method = num3;
			float num4 = num2;
			// The flow depth factor has three tiers. Flows and Flows_Recutting each have their own
			// multiplier, and every eroding variant shares the third.
			if (FlowDowncutting == FlowLinesDowncutting.Flows)
			{
				num4 *= oa.edt(104);
			}
			else if (FlowDowncutting == FlowLinesDowncutting.Flows_Recutting)
			{
				num4 *= oa.edt(69);
			}
			else
			{
				num4 *= oa.edt(5);
			}
			num2 = num4;
			// Quality values 0, 1 and 2 pick fixed working sizes, and any other value works at
			// full resolution.
			int num5 = num switch
			{
				0 => oa.edr(29),
				1 => oa.edr(18),
				2 => oa.edr(30),
				_ => resolution,
			};
			// The clamp means the flow map is never simulated above the output resolution. For
			// example, a case size above a 1024 resolution becomes 1024, flag stays false, and no
			// resizing happens.
			num5 = Math.Min(num5, resolution);
			bool flag = num5 < resolution;
			// When flag is true the terrain is shrunk for the simulation, and the flow map is
			// resized back to the context resolution afterwards. This keeps it the same size as
			// map for the subtraction.
			Map source = (flag ? Transformer.Resize(map, num5.__n902674e8fbccfbccb2709864(), (Transformer.ResizeMethod)oa.edr(1)) : map);
			Map map2 = Simulations.CreateFlowMap(num5, num5, flow_simulation_method, source, noise_factor, oa.edr(0) != 0).__ncfbc42d17fe8f83b51a5c9b4();
			if (flag)
			{
				map2 = Transformer.Resize(map2, base.context.Resolution, (Transformer.ResizeMethod)oa.edr(1));
			}
			map2 = map2.__na3daba0235437da6e8c925c0(Width);
			if (SmoothEdges)
			{
				// Two identical median-blur passes are applied in sequence, so each pass smooths
				// the output of the previous one.
				map2 = Others.SmoothedMedianBlur(map2, oa.edr(3), oa.edr(3), map2.Resolution.X);
				map2 = Others.SmoothedMedianBlur(map2, oa.edr(3), oa.edr(3), map2.Resolution.X);
			}
			// A copy is committed so the named output is a separate instance from map2, which is
			// used again in the subtraction below.
			Commit(nv.edl(3093), map2.Copy());
			Commit(nv.edl(3096), CreateEmptyMask());
			// The subtraction strength grows with FlowDepth times the tier factor chosen above, so
			// eroding modes and the two Flows modes cut to different depths at the same slider
			// value.
			Commit(MapBlends.Subtract(map, map2, num2 * oa.edt(71)), oa.edr(1) != 0, oa.edr(1) != 0);
		}
	}
}
