/*
 * Produces a single 2D cellular-noise map by passing the node's parameters to Noises.Cellular. The
 * result is scaled by the main input when that input is connected and then committed as the
 * preview. There is no secondary output.
 */
using System;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Compute;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Extensions;
using DalsaTec.Gaea.Nodes.Core;
using Newtonsoft.Json;
using TinyEXR.NET;

namespace DalsaTec.Gaea.Nodes {
	[Family("Extended")]
	[Name("Cellular")]
	[Toolbox(NodeCategory.Basic)]
	[ShortCode("ll")]
	[Classification(Classification.Macrotopography)]
	[RequiresBaking]
	public class Cellular : Node {
		private float size = 0.25f;
		private int density = 1;
		private float jitter = 1f;
		private float metricMorph = 1f;
		private DistanceMetric distanceMetric = DistanceMetric.Euclidian_Chebyshev;
		private float coordinateAxesJitter = 1f;
		private float cajClustering = 1f;
		private float anisotropy = 0f;
		private DistanceFunction distanceFunction;
		private int seed = Global.GetRandomSeed();
		public Cellular() {
			base.Name = "Cellular";
		}
		[Parameter(0.25f, 0f, 1f)]
		public float Size {
			get {
				return size;
			}
			set {
				size = value;
			}
		}
		/// <summary>
		/// Density is an int, so the editor's 0 to 10 range yields whole steps only, and zero is
		/// allowed.
		/// </summary>
		[Parameter(1f, 0f, 10f)]
		public int Density {
			get {
				return density;
			}
			set {
				density = value;
			}
		}
		[Parameter(1f, 0f, 1f)]
		public float Jitter {
			get {
				return jitter;
			}
			set {
				jitter = value;
			}
		}
		[Parameter(1f, 0f, 1f)]
		public float MetricMorph {
			get {
				return metricMorph;
			}
			set {
				metricMorph = value;
			}
		}
		[Parameter(Parameters.Enum, DistanceMetric.Euclidian_Chebyshev, 0f, 1f)]
		public DistanceMetric DistanceMetric {
			get {
				return distanceMetric;
			}
			set {
				distanceMetric = value;
			}
		}
		[Parameter(1f, 0f, 1f)]
		public float CoordinateAxesJitter {
			get {
				return coordinateAxesJitter;
			}
			set {
				coordinateAxesJitter = value;
			}
		}
		/// <summary>
		/// CAJClustering starts at its minimum of 1 and can rise to 5.
		/// </summary>
		[Parameter(1f, 1f, 5f)]
		public float CAJClustering {
			get {
				return cajClustering;
			}
			set {
				cajClustering = value;
			}
		}
		[Parameter(0f, 0f, 1f)]
		public float Anisotropy {
			get {
				return anisotropy;
			}
			set {
				anisotropy = value;
			}
		}
		[Parameter(Parameters.Enum, DistanceFunction.Hash, 0f, 1f)]
		public DistanceFunction DistanceFunction {
			get {
				return distanceFunction;
			}
			set {
				distanceFunction = value;
			}
		}
		[Parameter(Parameters.Seed)]
		public int Seed {
			get {
				return seed;
			}
			set {
				seed = value;
			}
		}
		internal override void Build() {
			// Only Resolution.X reaches the generator, so the map size is driven by the width
			// alone. Both enums are cast to int, so the generator sees their numeric values:
			// reordering or renumbering enum members changes the output of saved settings.
			Map map = Noises.Cellular(base.context.Resolution.X, Size, Density, Jitter, (int)DistanceMetric, MetricMorph, CoordinateAxesJitter, CAJClustering, Anisotropy, (int)DistanceFunction, Seed);
			// The input multiplies the noise per pixel, so black areas of the input flatten the
			// cells to zero.
			if (base.In.IsConnected)
			{
				map *= base.In;
			}
			base.Commit(map, preview: true, isPreview: true);
		}
	}
}
