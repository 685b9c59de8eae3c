/*
 * Runs the Arrakis dune simulation on the main input together with a sand map and two further
 * inputs. It then commits the simulated terrain as the main output and two more maps to the
 * "Emitter" and "Removal" outputs. The sand map is a scaled copy of its input, the input itself,
 * or, when there is no input, a map built from Amount alone. A scaled copy is disposed once the
 * simulation has returned.
 */
using System;
using System.Numerics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.SyclFunctions;

namespace DalsaTec.Gaea.Nodes
{
	[New(NewNodeType.New)]
	[Toolbox(NodeCategory.Erosion)]
	[Family("Erosion")]
	[Name("Dunes")]
	[ShortCode("dns")]
	[Classification(Classification.Stable)]
	[CustomColorization]
	[Accumulator(AccummulationType.WIP)]
	public class Dunes : Node
	{
		private DunesSandInMode sandInMode;
		private float duration = 0.05f;
		private float featureScale = 100f;
		private float profileAsymmetry = 0.5f;
		private float windAzimuth = 90f;
		private float reposeAngle = 32f;
		private float amount = 1f;
		private float emission = 0.5f;
		private float removal = 0.5f;
		private const string PORT_Emitter = "Emitter";
		private const string PORT_Removal = "Removal";
		private const string PORT_Wear = "Wear";
		private const string PORT_Sand_In = "SandIn";
		private const string PORT_Sand_Out = "Sand";
		[Parameter(0.05f, 0f, 1f)]
		public float Duration
		{
			get
			{
				return this.duration;
			}
			set
			{
				this.duration = value;
			}
		}
		[Curve(6f), Parameter(100f, 1f, 2000f)]
		public float FeatureScale
		{
			get
			{
				return this.featureScale;
			}
			set
			{
				this.featureScale = value;
			}
		}
		[Parameter(0.5f, 0.0001f, 1f)]
		public float ProfileAsymmetry
		{
			get
			{
				return this.profileAsymmetry;
			}
			set
			{
				this.profileAsymmetry = value;
			}
		}
		[Parameter(90f, 0f, 360f)]
		public float WindAzimuth
		{
			get
			{
				return this.windAzimuth;
			}
			set
			{
				this.windAzimuth = value;
			}
		}
		[Parameter(32f, 0f, 90f)]
		public float ReposeAngle
		{
			get
			{
				return this.reposeAngle;
			}
			set
			{
				this.reposeAngle = value;
			}
		}
		[Name("Sand Amount"), Curve(5f), Parameter(1f, 0f, 1f)]
		public float Amount
		{
			get
			{
				return this.amount;
			}
			set
			{
				this.amount = value;
			}
		}
		[Parameter(0.5f, 0.0001f, 1f)]
		public float Emission
		{
			get
			{
				return this.emission;
			}
			set
			{
				this.emission = value;
			}
		}
		[Parameter(0.5f, 0.0001f, 1f)]
		public float Removal
		{
			get
			{
				return this.removal;
			}
			set
			{
				this.removal = value;
			}
		}
		[Parameter(DalsaTec.Gaea.Engine.Fx.Parameters.Enum, DunesSandInMode.Added, 0f, 1f)]
		public DunesSandInMode SandInMode
		{
			get
			{
				return this.sandInMode;
			}
			set
			{
				this.sandInMode = value;
			}
		}
		public Dunes()
		{
			this.Name = "Dunes";
			base.Ports.Add(new Port("Emitter", PortType.Terrain));
			base.Ports.Add(new Port("Removal", PortType.Terrain));
			base.Ports.Add(new Port("Wear", PortType.Terrain));
			base.Ports.Add(new Port("SandIn", PortType.Mask) { RenderIntent = RenderIntent.Height });
			base.Ports.Add(new Port("Sand", PortType.Mask) { RenderIntent = RenderIntent.Height });
		}
		/// <summary>
		/// The SandIn parameter is enabled by Ins[3] being connected and Emission by Ins[2],
		/// whatever their values.
		/// </summary>
		internal override void UpdateUI()
		{
			this.EnableTable["SandIn"] = base.Ins[3] != null;
			this.EnableTable["Emission"] = base.Ins[2] != null;
		}
		internal override void Build()
		{
			Map map = base.In;
			Map map2 = base.Ins[3];
			Map map3 = base.Ins[2];
			bool disposeSource;
			Map map4;
			// Below 1 the sand input is scaled by Amount, e.g. 0.25 turns a value of 0.8 into
			// 0.2. It is scaled on a copy so the upstream map is left unchanged. At 1, where scaling
			// changes nothing, the input is passed through unscaled.
			if (this.Amount < 1f)
			{
				map4 = base.Ins[1]?.Copy();
				map4?.Process((Vector<float> x) => x * this.Amount);
				disposeSource = true;
			}
			else
			{
				map4 = base.Ins[1];
				disposeSource = false;
			}
			if (map4 == null)
			{
				// With no sand input, a one-channel map at the main input's resolution is built
				// from the single Amount value, e.g. Amount 0.6 gives a sand source of 0.6.
				map4 = new Map(map.Resolution, 1, new float[]
				{
					this.Amount
				});
			}
			// The sizes come from both the map's Resolution and the session terrain's Width and
			// Height. The enum cast relies on DunesSandInMode and Arrakis.SandInMode having
			// matching underlying values.
			Arrakis.Parameters paras = new Arrakis.Parameters
			{
				Resolution = map.Resolution,
				Duration = this.Duration,
				FeatureScale = this.FeatureScale,
				ProfileAsymmetry = this.ProfileAsymmetry,
				WindAzimuth = this.WindAzimuth,
				ReposeAngle = this.ReposeAngle,
				HeightmapSize = Session.Terrain.Width,
				HeightmapHeight = Session.Terrain.Height,
				Emission = this.Emission,
				Removal = this.Removal,
				SandInMode = (Arrakis.SandInMode)this.SandInMode
			};
			(Map, Map, Map, Map) inputs = (map, map4, map2, map3);
			(Map, Map, Map) tuple = default;
			// The four inputs go in as main, sand, Ins[3] and Ins[2], in that order, and the three
			// results are written into tuple.
			Arrakis.DuneSimulation(paras, ref inputs, ref tuple, Array.Empty<float>());
			// Disposal comes after the simulation because the simulation reads map4; only maps
			// created here on the Amount < 1 path are disposed, and upstream inputs are not.
			if (disposeSource)
			{
				map4.Dispose();
			}
			// Item1 becomes the main output; Item2 and Item3 are committed to the "Emitter" and
			// "Removal" outputs by name.
			base.Commit(tuple.Item1, true, true);
			base.Commit("Emitter", tuple.Item2, null);
			base.Commit("Removal", tuple.Item3, null);
		}
	}
}
