/*
 * Raises a glacier-like layer of ice over the input terrain and also outputs the mask that limits
 * where the ice goes. The mask comes from the optional Noise port or, when that port gives
 * nothing, a FluvialWet accumulation map. Build shapes the mask first, then optionally carves flow
 * channels into the terrain, adds masked drift noise, and applies optional cracks, diagonal
 * streaks and Voronoi substructure. Each of these effects is multiplied by the same mask before it
 * is applied. GetCustomColorMap rebuilds the mask source on its own so that colorization follows
 * the same noise.
 */
using System.Linq;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes
{
	[Family("Snow"), Name("Glacier"), Keywords("ice"), ShortCode("gl"), Toolbox(NodeCategory.DataToImage), Classification(Classification.Shader), CustomColorization, UsesAccumulation]
	public class Glacier : Node
	{
		[Group("Glacier"), Parameter(.5f, 0f, 1f)]
		public float Scale { get; set; } = .5f;

		[Parameter(.5f, 0f, 1f)]
		public float Scale2 { get; set; } = .5f;                      

		[Parameter(.8f, 0f, 4f)]
		public float Thickness { get; set; } = .8f;                              

		[Parameter(.2f, 0f, 1f)]
		public float Height { get; set; } = .2f;                        

		[Parameter(0f, 0f, 360f)]
		public int Direction { get; set; } = 0;                         

		[Parameter(.5, 0f, 1f)]
		public float Breakage { get; set; } = .5f;                     

		[Parameter(false, 0f, 1f)]
		public bool RoughEdges { get; set; } = false;       

		[Parameter(Parameters.SEED)]
		public int Seed { get; set; } = Global.GetRandomSeed();

		[Group("Surface"), Name("Smooth"), Parameter(false, 0f, 1f)]
		public bool Chipped { get; set; } = false;                  

		[Parameter(false, 0f, 1f)]
		public bool SecondaryBreakage { get; set; } = false;                

		[Separator, Parameter(false, 0f, 1f)]
		public bool DiagonalBreakage { get; set; } = false;                 

		[Parameter(0f, 0f, 360f)]
		public int DiagonalBreakageDirection { get; set; } = 0;           

		[Parameter(2f, 2f, 10f)]
		public int BreakageCount { get; set; } = 2;                    

		[Separator, Parameter(false, 0f, 1f)]
		public bool FlowBreakage { get; set; } = false;                                

		[Parameter(false, 0f, 1f)]
		public bool Extreme { get; set; } = false;                  

		[Parameter(.25f, 0f, 1f)]
		public float FlowBreakageDepth { get; set; } = .25f;                   

		[Separator, Parameter(false, 0f, 1f)]
		public bool Substructure { get; set; } = false;                 

		[Parameter(.25f, 0f, 1f)]
		public float SubstructureDensity { get; set; } = .25f;                 

		[Parameter(.25f, 0f, 1f)]
		public float SubstructureDepth { get; set; } = .25f;

        public Glacier() { 
			Name = "Glacier"; 
			// The Noise port sits at index 1, which Build and GetCustomColorMap read through
			// Ins[1].
			Ports.Add(new Port("In", PortType.In)); 
			Ports.Add(new Port("Noise"));
		}
		
		internal override void UpdateUI()
		{
			// Controls that depend on a toggle are shown only while that toggle is on.
			VisibilityTable["DiagonalBreakageHash3"] = DiagonalBreakage;
			VisibilityTable["DiagonalBreakageDirection"] = DiagonalBreakage;
			VisibilityTable["FlowBreakageHash3"] = FlowBreakage;
			VisibilityTable["FlowBreakageDepth"] = FlowBreakage;
			VisibilityTable["SubstructureHash3"] = Substructure;
			VisibilityTable["SubstructureDensity"] = Substructure;
		}

		internal override void Build()
		{			
			Map m_in = Get<Map>(In).Copy();// Gets the input and creates a "COPY" of it (DON'T CONFUSE COPY WITH "HOLD")
			// The Noise port may be unconnected, so a null port or map falls back to the
			// accumulation map.
			Port noiseinput = Ins[1];
			Map m_noiseinput = noiseinput == null ? null : Get<Map>(noiseinput)?.Copy();
			if (m_noiseinput == null)
			{
				m_noiseinput = Texturize.GetAccumulation(AccumulatorType.FluvialWet, context.Resolution, 0);
			}
			// The square root lifts low noise values. For example, 0.25 becomes 0.5, and with the
			// default Height of 0.2 it is multiplied by 0.7 to give 0.35.
			Map mask = (m_noiseinput.Normalized().Pow(.5f)) * (Height + .5f);
			if (RoughEdges)
			{
				mask = Warps.FractalWarp(mask, .1f, .5f, true, .8f, WarpNoiseType.UberSimplex3D, 3f, 1, 2f, false, 1, IterativeWarpMode.Add, EdgeBehaviour.Wrap, Seed, null, 0f, 88, .1f);
			}

			Map flow = null;
			if (FlowBreakage)
			{
				if (Extreme)
				{
					// Only the second returned map is used, and it is limited to masked areas. The
					// Extreme branch differs only in its third, fourth and fifteenth arguments.
					flow = Erosions.PE(m_in, null, .6f, 6f, 0, 1f, 0, .9f, 0, 1f, 0, 1f, 1f, .5f, 0, Seed, 0, 0, false)[1] * mask;
				}
				else
				{
					flow = Erosions.PE(m_in, null, 1f, .8f, 0, 1f, 0, .9f, 0, 1f, 0, 1f, 1f, .5f, .4f, Seed, 0, 0, false)[1] * mask;
				}
				flow = Profiles.GraphicEQ(flow, 5, 5, 5, 5, 5, 5, 1);
				// FlowBreakageDepth sets how strongly the flow channels are cut into the working
				// copy.
				m_in = m_in.Subtract(flow, FlowBreakageDepth);
			}

			// Breakage and Scale are squared in places, so the default 0.5 becomes 0.25 and low
			// settings fall off quickly.
			Map map = Noises.DriftNoise(context.Resolution.X, 0, .1f, Scale2, Breakage * Breakage, Scale, Scale * Scale, Direction, Direction + 1f, true, Seed);
			map = Transformations.Flow(map, -1, Edging.Crumple, Scale2 * Scale2, 6f, 0, 1, Direction, 3.4f, Seed, Chipped, .1f)[0];
			map *= mask;
			// Adding 1 means a Thickness of 0 keeps the masked noise at full strength, while the
			// default 0.8 scales it by 1.8.
			map *= (Thickness + 1f);

			// Max lets the ice only raise the terrain, never lower it.
			m_in = m_in.Max(map);
			
			if (SecondaryBreakage)
			{
				var crack = Noises.Cracks(context.Resolution, 0, Scale, Seed, .25f, .25f, .1f, 3f, .1f, 0, 1f);
				crack *= mask;
				// Cracks are weighted by four and cut only inside the mask.
				m_in -= crack * 4;
			}
			
			if (DiagonalBreakage)
			{
				// Seed + 1 keeps this pattern from matching the earlier Seed-driven noise.
				var m_ds = Transformations.Flow(m_in, BreakageCount, Edging.Clamp, 1f, .5f, 0f, .5f, DiagonalBreakageDirection, 3f, Seed + 1, false, .1f)[0];
				m_in = m_in.Max(m_ds);
				// Taking Max with the unmodified input means no cell ends below the original
				// terrain, which undoes earlier cuts from flow and cracks.
				m_in = Get<Map>(In).Max(m_in);
				m_ds.Dispose();
			}
			if (Substructure)
			{
				// The Voronoi cell count is truncated, so the default density of 0.25 gives 37
				// cells.
				var sub = Noises.Voronoi(context.Resolution.X, -1, (int)(SubstructureDensity * 150), new Float2(Scale, Scale + Scale * Scale), Seed, null) * mask;
				m_in += sub;
				Map occ = Get<Map>(In).Copy().Occlusion(15f, 1, true).Add(0.9f) * mask;
				// The blend strength is 50 times SubstructureDepth, so the default 0.25 gives
				// 12.5.
				m_in = AdvBlending.Blend(BlendMode.SoftLight, 50f * SubstructureDepth, m_in, occ);
				occ.Dispose();
				sub.Dispose();
			}

            Commit(m_in, true, true);
			Commit("Mask", mask);
		}

		internal override Map GetCustomColorMap()
		{
			Port noiseinput = Ins[1];
			Map m_noiseinput = noiseinput == null ? null : Get<Map>(noiseinput)?.Copy();
			if (m_noiseinput == null)
			{
				m_noiseinput = Texturize.GetAccumulation(AccumulatorType.FluvialWet, context.Resolution, 0);
			}

			// Unlike Build's mask, this ignores Height, and its values are clamped between 0.7 and
			// 1.
			return AdvMath.Pow(m_noiseinput.Normalized(), .5f).Clamp(0.7f, 1.0f);
		}
	}
}
