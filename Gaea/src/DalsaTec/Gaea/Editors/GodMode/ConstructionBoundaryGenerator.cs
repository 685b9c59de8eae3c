/*
 * Builds one outline geometry per visible placement of a construction node. The node's input map
 * and each source map it references are downsampled by one shared factor so the larger side is at
 * most the given maximum. Composition is then replayed through ConstructionCompositor. For each
 * callback, the absolute per-pixel difference between the before and after maps is contoured with
 * marching squares at the threshold and stored under the placement's Id. Converted source maps are
 * cached per source index, handed to the compositor, and disposed here once composition ends.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.Nodes.Fx.GodMode;
namespace DalsaTec.Gaea.Editors.GodMode {
internal static class ConstructionBoundaryGenerator {
	/// <summary>
	/// Anything failing these checks (null, disposed, multi-channel or empty) is treated as absent
	/// by every caller in this class.
	/// </summary>
	public static bool Valid (Map? map) {
		return map is not null && !map.IsDisposed && map.NumberOfChannels == 1 && map.Resolution.X > 0 && map.Resolution.Y > 0;
	}

	public static Resolution Limit (Resolution source, int maximum) {
		// Example: 4000x2000 with maximum 1000 gives scale 0.25, so 1000x500. Smaller maps keep
		// scale 1, so nothing is upscaled.
		double scale = Math.Min(1d, maximum / (double)Math.Max(source.X, source.Y));
		return Scale(source, scale);
	}

	static Resolution Scale (Resolution r, double scale) {
		// Clamping after rounding keeps each side at least one pixel: 3x1 at scale 0.1 rounds to
		// 0x0 and becomes 1x1.
		return new Resolution(Math.Max(1, (int)Math.Round(r.X * scale)), Math.Max(1, (int)Math.Round(r.Y * scale)));
	}

	public static Dictionary<Guid, Geometry> BuildContributions (Construction? node, int maximum, float threshold) {
		Dictionary<Guid, Geometry> contours = new();
		if (node is null) return contours;
		Map? source = ((Engine.Fx.Node)node).In;
		if (!Valid(source)) return contours;
		// This factor comes from the node input and is reused for every source map, keeping
		// sources proportional to the downsampled canvas.
		double scale = Math.Min(1d, maximum / (double)Math.Max(source!.Resolution.X, source.Resolution.Y));
		using Map full = Resize(source, Scale(source.Resolution, scale));
		Dictionary<int, Map> sources = new();
		// Caches converted maps by index; this method owns them. An invalid map yields null
		// without being cached, so it is re-read on each request.
		Map SourceFor(int index) {
			if (sources.TryGetValue(index, out Map? cached)) return cached;
			Map? raw = node.GetSourceMap(index);
			if (!Valid(raw)) return null!;
			// The shared scale is applied first, then Limit caps the result again at maximum, so a
			// source larger than the input can shrink further than scale alone implies.
			Map converted = Resize(raw!, Limit(Scale(raw!.Resolution, scale), maximum));
			sources.Add(index, converted);
			return converted;
		}
		void Collect (int layer, ConstructionPlacement placement, Map before, Map after) {
			// Later callbacks for the same placement Id overwrite the earlier contour.
			if (!placement.IsVisible || ReferenceEquals(before, after)) return;
			using Map delta = new(after.Resolution, 1);
			Difference(before, after, delta);
			contours[placement.Id] = Contour(delta, threshold);
		}
		try {
			List<ConstructionPlacement> placements = new();
			foreach (ConstructionPlacement placement in node.Placements) {
				ConstructionPlacement clone = placement.Clone(false);
				if (clone.IsVisible) {
					Map? raw = node.GetSourceMap(clone.SourceIndex);
					Map? converted = SourceFor(clone.SourceIndex);
					if (!Valid(raw) || converted is null) clone.IsVisible = false;
					else {
						// Restores the size lost to the extra Limit cap: raw width 8000 at scale
						// 0.25 is 2000, capped to 1000, so ScaleX is multiplied by 2.
						clone.Transform.ScaleX *= (float)(raw!.Resolution.X * scale / converted.Resolution.X);
						clone.Transform.ScaleY *= (float)(raw.Resolution.Y * scale / converted.Resolution.Y);
					}
				}
				placements.Add(clone);
			}
			using ConstructionCompositor compositor = new(SourceFor);
			using Map finalMap = compositor.BuildFinal(full, placements, new ConstructionBuildOptions { Quality = (DalsaTec.Gaea.Engine.Utilities.Transformer.TransformQuality)node.Quality, CacheIntermediates = false, FastInteraction = false }, Collect, 0);
		} finally {
			// Runs even if composition throws, so cached maps are never leaked.
			foreach (Map converted in sources.Values) converted.Dispose();
		}
		return contours;
	}

	static void Difference (Map a, Map b, Map output) {
		float[] left = a.Data;
		float[] right = b.Data;
		float[] delta = output.Data;
		// The output area sets the element count read from both inputs.
		int length = output.Resolution.Area;
		int x = 0;
		int width = Vector<float>.Count;
		// SIMD handles whole vector-width blocks; the scalar loop below finishes the remainder.
		if (System.Numerics.Vector.IsHardwareAccelerated) for (; x <= length - width; x += width) System.Numerics.Vector.Abs(new Vector<float>(right, x) - new Vector<float>(left, x)).CopyTo(delta, x);
		for (; x < length; x++) delta[x] = MathF.Abs(right[x] - left[x]);
	}

	internal static Map Resize (Map input, Resolution resolution) {
		// A copy is returned even when no resize is needed, so the caller always owns a separately
		// disposable map.
		if (input.Resolution == resolution) return input.Copy();
		Map output = new(resolution, 1);
		try {
			int sw = input.Resolution.X, sh = input.Resolution.Y, dw = resolution.X, dh = resolution.Y;
			float[] src = input.Data, dst = output.Data;
			Parallel.For(0, dh, y => {
				// Maps pixel centers to pixel centers: with sh 4 and dh 2, row 0 samples source y
				// 0.5. The clamp keeps edge rows inside the source.
				double sy = Math.Clamp((y + 0.5) * sh / dh - 0.5, 0, sh - 1);
				int y0 = (int)sy, y1 = Math.Min(y0 + 1, sh - 1);
				float vy = (float)(sy - y0);
				for (int x = 0; x < dw; x++) {
					double sx = Math.Clamp((x + 0.5) * sw / dw - 0.5, 0, sw - 1);
					int x0 = (int)sx, x1 = Math.Min(x0 + 1, sw - 1);
					float vx = (float)(sx - x0);
					float nw = src[y0 * sw + x0], ne = src[y0 * sw + x1], sw0 = src[y1 * sw + x0], se = src[y1 * sw + x1];
					// Bilinear blend: interpolate along x on both rows, then along y.
					dst[y * dw + x] = (nw + (ne - nw) * vx) * (1 - vy) + (sw0 + (se - sw0) * vx) * vy;
				}
			});
			return output;
		} catch {
			// The partially filled map is released before the exception propagates.
			output.Dispose();
			throw;
		}
	}

	/// <summary>Contour cell corners on the threshold and link the resulting segments into interpolated, resolution-independent trails.</summary>
	public static Geometry Contour (Map map, float threshold) {
		int w = map.Resolution.X, h = map.Resolution.Y;
		float[] data = map.Data;
		Dictionary<long, int> edgeIds = new();
		List<ContourVertex> vertices = new();

		float Sample (int x, int y) {
			// Out-of-range and non-finite samples read as 0. Together with cells starting at -1,
			// this frames the map in zeros, so regions touching the border still close.
			if (x < 0 || y < 0 || x >= w || y >= h) return 0;
			float value = data[y * w + x];
			return float.IsFinite(value) ? value : 0;
		}
		Point PointAt (double x, double y) => new(Math.Clamp((x + 0.5) / w, 0, 1), Math.Clamp((y + 0.5) / h, 0, 1));
		// Fraction along the edge where the threshold is crossed. Equal endpoints fall back to the
		// midpoint.
		double T (float a, float b) => a == b ? 0.5 : Math.Clamp(((double)threshold - a) / ((double)b - a), 0, 1);
		int Vertex (int cx, int cy, bool vertical, float a, float b) {
			// The grid index is padded by one on each side so cell -1 is valid. Doubling it
			// separates horizontal from vertical edges. Neighboring cells share the key, so each
			// crossing gets a single vertex.
			long key = 2L * ((long)(cy + 1) * (w + 2) + cx + 1) + (vertical ? 1 : 0);
			if (edgeIds.TryGetValue(key, out int existing)) return existing;
			double t = T(a, b);
			Point point = vertical ? PointAt(cx, cy + t) : PointAt(cx + t, cy);
			int id = vertices.Count;
			vertices.Add(new ContourVertex(point));
			edgeIds.Add(key, id);
			return id;
		}

		for (int y = -1; y < h; y++) for (int x = -1; x < w; x++) {
			float nw = Sample(x, y), ne = Sample(x + 1, y), se = Sample(x + 1, y + 1), sw = Sample(x, y + 1);
			int Edge (int edge) {
				return edge switch {
					0 => Vertex(x, y, false, nw, ne),
					1 => Vertex(x + 1, y, true, ne, se),
					2 => Vertex(x, y + 1, false, sw, se),
					_ => Vertex(x, y, true, nw, sw)
				};
			}
			void Segment (int first, int second) {
				int a = Edge(first), b = Edge(second);
				vertices[a].Connect(b);
				vertices[b].Connect(a);
			}

			// One bit per corner at or above the threshold. Codes 0 and 15 have no crossing.
			int code = (nw >= threshold ? 1 : 0) | (ne >= threshold ? 2 : 0) | (se >= threshold ? 4 : 0) | (sw >= threshold ? 8 : 0);
			if (code is 0 or 15) continue;
			switch (code) {
			case 1: case 14: Segment(3, 0); break;
			case 2: case 13: Segment(0, 1); break;
			case 3: case 12: Segment(3, 1); break;
			case 4: case 11: Segment(1, 2); break;
			case 6: case 9: Segment(0, 2); break;
			case 7: case 8: Segment(3, 2); break;
			case 5: case 10:
				// Saddle cells are resolved by the sign of (nw-t)(se-t) minus (ne-t)(sw-t),
				// choosing which corner pair the segments separate.
				double center = ((double)nw - threshold) * ((double)se - threshold) - ((double)ne - threshold) * ((double)sw - threshold);
				if (center >= 0) { Segment(0, 1); Segment(2, 3); }
				else { Segment(3, 0); Segment(1, 2); }
				break;
			}
		}

		StreamGeometry geometry = new();
		using (StreamGeometryContext context = geometry.Open()) {
			// Walks neighbor links, taking whichever link does not lead back to the previous
			// vertex. Consecutive duplicate points are dropped.
			void Trace (int start) {
				if (vertices[start].Visited) return;
				List<Point> points = new();
				int previous = -1, current = start;
				bool closed = false;
				while (current >= 0) {
					ContourVertex vertex = vertices[current];
					// A figure is marked closed only when the walk returns to its starting vertex.
					if (vertex.Visited) { closed = current == start; break; }
					vertex.Visited = true;
					if (points.Count == 0 || points[^1] != vertex.Point) points.Add(vertex.Point);
					int next = vertex.A != previous ? vertex.A : vertex.B;
					previous = current;
					current = next;
				}
				if (points.Count < 2) return;
				context.BeginFigure(points[0], false, closed);
				for (int i = 1; i < points.Count; i++) context.LineTo(points[i], true, false);
			}

			// Chains with a free end are traced from that end first so they are not split. The
			// second pass picks up the remaining loops.
			for (int i = 0; i < vertices.Count; i++) if (vertices[i].B < 0) Trace(i);
			for (int i = 0; i < vertices.Count; i++) Trace(i);
		}
		// Freezing makes the geometry read-only.
		geometry.Freeze();
		return geometry;
	}

	sealed class ContourVertex {
		public int A = -1, B = -1;
		public bool Visited;
		public ContourVertex (Point point) { Point = point; }
		public Point Point { get; }
		/// <summary>
		/// The first link fills A and any later link fills B. A vertex with B still -1 is a chain
		/// end.
		/// </summary>
		public void Connect (int other) { if (A < 0) A = other; else B = other; }
	}
}
}
