/*
 * Renders 3D cellular noise with SyclCellular3D.Render. That call takes a source map, which is the
 * main input or a random-filled map when nothing is connected, plus the optional "Hashmap" input,
 * and returns a main map and a gap map. Build commits the main map as the preview and the gap map
 * to the "Gap" port. Cell3D repeats the same pipeline from explicit arguments and returns both
 * maps as an array instead of committing them. With NormalizeInput set, input values are remapped
 * by (x - 0.5) * 2, so 0 becomes -1, 0.75 becomes 0.5 and 1 stays 1.
 */
using System;
using System.Diagnostics;
using System.Numerics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Compute;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Extensions;
using DalsaTec.Gaea.Nodes.Core;
using Newtonsoft.Json;
using SyclCellular3D = DalsaTec.Gaea.Engine.SyclFunctions.Cellular3D;

namespace DalsaTec.Gaea.Nodes {
	[Name("Cellular3D")]
	[Family("Extended")]
	[Toolbox(NodeCategory.Basic)]
	[ShortCode("c3d")]
	[Classification(Classification.Macrotopography)]
	[RequiresBaking]
	public class Cellular3D : Node {
		private const string PORT_Hashmap = "Hashmap";

		private const string PORT_Gap = "Gap";

		private float size = 0.1f;

		private float gap = 0f;

		private float jitterX = 1f;

		private float jitterY = 1f;

		private float jitterZ = 1f;

		private float scaleX = 1f;

		private float scaleY = 1f;

		private float scaleZ = 1f;

		private int seed = Global.GetRandomSeed();

		private bool normalizeInput;

		/// <summary>
		/// The constructor adds a "Gap" output and a "Hashmap" input. Build reaches the Hashmap
		/// input as Ins[1], so this input must remain the second entry in the input list.
		/// </summary>
		public Cellular3D() {
			base.Name = "Cellular3D";
			base.Ports.Add(new Port("Gap", PortType.Out) {
				RenderIntent = RenderIntent.Preview
			});
			base.Ports.Add(new Port("Hashmap", PortType.In) {
				RenderIntent = RenderIntent.Preview
			});
			base.Version = 3;
		}

		/// <summary>
		/// The 0.0001 floor keeps Size above zero because Build divides by it. For example, Size
		/// 0.1 gives XScale 10, and Size 0.5 gives 2.
		/// </summary>
		[Parameter(0.1f, 0.0001f, 0.5f)]
		public float Size {
			get => this.size;
			set => this.size = value;
		}

		[Parameter(0f, 0f, 0.5f)]
		[Curve(3f)]
		public float Gap {
			get => this.gap;
			set => this.gap = value;
		}

		[Parameter(1f, 0f, 1f)]
		public float JitterX {
			get => this.jitterX;
			set => this.jitterX = value;
		}

		[Parameter(1f, 0f, 1f)]
		public float JitterY {
			get => this.jitterY;
			set => this.jitterY = value;
		}

		[Parameter(1f, 0f, 1f)]
		public float JitterZ {
			get => this.jitterZ;
			set => this.jitterZ = value;
		}

		[Parameter(1f, 0.1f, 10f)]
		public float ScaleX {
			get => this.scaleX;
			set => this.scaleX = value;
		}

		[Parameter(1f, 0.1f, 10f)]
		public float ScaleY {
			get => this.scaleY;
			set => this.scaleY = value;
		}

		[Parameter(1f, 0.1f, 10f)]
		public float ScaleZ {
			get => this.scaleZ;
			set => this.scaleZ = value;
		}

		[Parameter(Parameters.Seed)]
		public int Seed {
			get => this.seed;
			set => this.seed = value;
		}

		[Parameter(false, 0f, 1f)]
		public bool NormalizeInput {
			get => this.normalizeInput;
			set => this.normalizeInput = value;
		}

		internal override void Build() {
			Map map;
			Map map2;
			if (NormalizeInput)
			{
				var scale = new Vector<float>(2f);
				var bias = new Vector<float>(0.5f);
				// The normalise branch calls Process on Copy() results, not on the connected maps
				// themselves. A missing input leaves map null, and the null-conditional skips the
				// remap.
				map = ((Map)base.In)?.Copy();
				map?.Process((Vector<float> x) => (x - bias) * scale);
				// The random fallback is taken after Process has run, so the generated random map
				// is never remapped.
				map = map ?? Map.GetFilledRandomMap(entropyStart: false);
				// The null check on the port and the null-conditional cast both leave map2 null
				// when there is no Hashmap port or nothing is connected to it.
				var hashPort = base.Ins[1];
				map2 = hashPort == null ? null : ((Map)hashPort)?.Copy();
				map2?.Process((Vector<float> x) => (x - bias) * scale);
			}
			else
			{
				// This fallback passes an extra true argument that the normalise branch does not
				// pass.
				map = (Map)base.In ?? Map.GetFilledRandomMap(entropyStart: false, true);
				var hashPort = base.Ins[1];
				map2 = hashPort == null ? null : (Map)hashPort;
			}
			// The tuple order (source, hashmap) is what Render receives by reference.
			var data = (map, map2);
			var p = new SyclCellular3D.Parameters
			{
				Resolution = base.context.Resolution,
				XScale = 1f / this.Size,
				GapAmount = this.Gap,
				SX = this.ScaleX,
				SY = this.ScaleY,
				SZ = this.ScaleZ,
				JX = this.JitterX,
				JY = this.JitterY,
				JZ = this.JitterZ,
				Seed = (uint)this.Seed,
				tw = Map.Terrain.Width,
				th = Map.Terrain.Height,
				RenderPort = 1
			};
			(Map, Map) result = default;
			// Render fills result through the ref parameter: item is the main noise map and item2
			// the gap map.
			SyclCellular3D.Render(p, ref data, ref result);
			var (item, item2) = result;
			base.Commit(item, preview: true, isPreview: true);
			base.Commit("Gap", item2, null);
		}

		/// <summary>
		/// Unlike Build, Cell3D calls Process directly on the maps it is given, not on copies, and
		/// gapMap passes through as given.
		/// </summary>
		internal static Map[] Cell3D(Resolution resolution, Map map, Map gapMap, float size = 0.1f, float gap = 0f, float jitterX = 1f, float jitterY = 1f, float jitterZ = 1f, float scaleX = 1f, float scaleY = 1f, float scaleZ = 1f, int seed = 0, bool normalizeInput = false)
		{
			if (normalizeInput)
			{
				var scale = new Vector<float>(2f);
				var bias = new Vector<float>(0.5f);
				map?.Process((Vector<float> x) => (x - bias) * scale);
				// As in Build, the fallback is assigned after the remap, so a random source map is
				// left unscaled.
				map ??= Map.GetFilledRandomMap(entropyStart: false);

				gapMap?.Process((Vector<float> x) => (x - bias) * scale);
			}
			else
			{
				map ??= Map.GetFilledRandomMap(entropyStart: false, true);
			}
			var p = new SyclCellular3D.Parameters
			{
				Resolution = resolution,
				XScale = 1f / size,
				GapAmount = gap,
				SX = scaleX,
				SY = scaleY,
				SZ = scaleZ,
				JX = jitterX,
				JY = jitterY,
				JZ = jitterZ,
				Seed = (uint)seed,
				tw = Map.Terrain.Width,
				th = Map.Terrain.Height,
				RenderPort = 1
			};
			var data = (map, gapMap);
			(Map, Map) result = default;
			SyclCellular3D.Render(p, ref data, ref result);
			var (item, item2) = result;
			// Callers receive the main map at index 0 and the gap map at index 1.
			return new[] { item, item2 };
		}
	}
}
