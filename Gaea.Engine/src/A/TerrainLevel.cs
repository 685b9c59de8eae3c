/*
 * Holds one square level of a grid pyramid, linked to the next finer level through Finer. The
 * finest level takes heights and copies the Z of each normal. Each coarser level halves the side
 * and fills its heights from Finer with a 4×4 weighted filter. Going back down, CalculateGradients
 * and ProcessDerivatives spread this level's Shading onto Finer with a 9/3/3/1 bilinear blend. On
 * the step to the finest level, CalculateGradients also scales that shading by how far the heights
 * and normals differ from the blended ones. Per-pixel work runs row by row through Parallel.For,
 * each row writing only its own cells.
 */
using System;
using System.Numerics;
using System.Threading.Tasks;
using Gaea.Processors.Renderer;
namespace A {
	internal class TerrainLevel {
		private int size;

		public TerrainLevel Finer;

		public float[] Heights;

		public float[] Baseline;

		public float[] Shading;

		public float[] NormalZ;

		/// <summary>
		/// Heights are kept by reference and Baseline starts at zero. NormalZ exists only when
		/// normals are given, which then need at least size × size entries.
		/// </summary>
		public TerrainLevel(float[] heights, Vector3[] normals, int size)
		{
			NormalWorker worker = new NormalWorker();
			worker.Size = size;
			worker.Normals = normals;
			worker.Level = this;
			this.size = worker.Size;
			this.Heights = heights;
			Baseline = new float[worker.Size * worker.Size];
			this.Finer = null;
			if (worker.Normals != null)
			{
				NormalZ = new float[worker.Size * worker.Size];
				Parallel.For(0, worker.Size, worker.ProcessRow);
			}
		}

		/// <summary>
		/// The side is halved and rounded down, so 1024 gives 512. Heights stay zero until
		/// ProcessLevel runs.
		/// </summary>
		public TerrainLevel(TerrainLevel finer)
		{
			this.size = finer.size >> 1;
			Heights = new float[this.size * this.size];
			Baseline = new float[this.size * this.size];
			NormalZ = new float[this.size * this.size];
			Finer = finer;
		}

		/// <summary>
		/// Reads Finer's heights, so levels are filled from the finest toward the coarsest.
		/// </summary>
		public void ProcessLevel()
		{
			Parallel.For(0, size, DownsampleRow);
		}

		/// <summary>
		/// A fine cell takes 9/16 of the coarse cell under it, 3/16 of each side neighbour toward
		/// its own position, and 1/16 of the diagonal one. For x = 5, cx = 2 and nx = 3; for x = 4,
		/// nx = 1.
		/// </summary>
		private float UpsampleShading(int x, int y)
		{
			int cx = x >> 1;
			int cy = y >> 1;
			int nx = cx - 1 + (2 * (x & 1));
			int ny = cy - 1 + (2 * (y & 1));
			return (((((9f * ShadingAt(cx, cy)) + (3f * ShadingAt(nx, cy))) + (3f * ShadingAt(cx, ny))) + (1f * ShadingAt(nx, ny))) / 16f);
		}

		private float UpsampleBaseline(int x, int y)
		{
			int cx = x >> 1;
			int cy = y >> 1;
			int nx = cx - 1 + (2 * (x & 1));
			int ny = cy - 1 + (2 * (y & 1));
			return (((((9f * BaselineAt(cx, cy)) + (3f * BaselineAt(nx, cy))) + (3f * BaselineAt(cx, ny))) + (1f * BaselineAt(nx, ny))) / 16f);
		}

		private float UpsampleNormalZ(int x, int y)
		{
			int cx = x >> 1;
			int cy = y >> 1;
			int nx = cx - 1 + (2 * (x & 1));
			int ny = cy - 1 + (2 * (y & 1));
			return (((((9f * NormalZAt(cx, cy)) + (3f * NormalZAt(nx, cy))) + (3f * NormalZAt(cx, ny))) + (1f * NormalZAt(nx, ny))) / 16f);
		}

		/// <summary>
		/// These readers clamp coordinates into 0..size-1, so filters at the border reuse edge
		/// cells instead of reading outside the array.
		/// </summary>
		private float NormalZAt(int x, int y)
		{
			if (x < 0)
			{
				x = 0;
			}
			else if (x > this.size - 1)
			{
				x = this.size - 1;
			}
			if (y < 0)
			{
				y = 0;
			}
			else if (y > this.size - 1)
			{
				y = this.size - 1;
			}
			return NormalZ[this.size * y + x];
		}

		private float HeightAt(int x, int y)
		{
			if (x < 0)
			{
				x = 0;
			}
			else if (x > this.size - 1)
			{
				x = this.size - 1;
			}
			if (y < 0)
			{
				y = 0;
			}
			else if (y > this.size - 1)
			{
				y = this.size - 1;
			}
			return Heights[this.size * y + x];
		}

		private float BaselineAt(int x, int y)
		{
			if (x < 0)
			{
				x = 0;
			}
			else if (x > this.size - 1)
			{
				x = this.size - 1;
			}
			if (y < 0)
			{
				y = 0;
			}
			else if (y > this.size - 1)
			{
				y = this.size - 1;
			}
			return Baseline[this.size * y + x];
		}

		private float ShadingAt(int x, int y)
		{
			if (x < 0)
			{
				x = 0;
			}
			else if (x > this.size - 1)
			{
				x = this.size - 1;
			}
			if (y < 0)
			{
				y = 0;
			}
			else if (y > this.size - 1)
			{
				y = this.size - 1;
			}
			return Shading[this.size * y + x];
		}

		public void CalculateGradients()
		{
			// Reads this level's Shading, Baseline and NormalZ and writes them into Finer, so this
			// level's Shading must already be set. Finer needs NormalZ, which the first
			// constructor allocates only when normals are given.
			ShadingWorker worker = new ShadingWorker();
			worker.Level = this;
			// Scale shrinks as size grows, so the height term in ShadingWorker, which divides by
			// Scale, weighs more.
			worker.Scale = WMJ.J(GMJ.J(VMJ.J())) / (RMJ.J(GMJ.J(VMJ.J())) * size);
			worker.Size = Finer.size;
			Finer.Shading = new float[worker.Size * worker.Size];
			Parallel.For(0, worker.Size, worker.ProcessRow);
		}

		public void ProcessDerivatives()
		{
			// Same upsample as CalculateGradients but of Shading only; Finer's Baseline and
			// NormalZ are left as they are.
			UpsampleWorker worker = new UpsampleWorker();
			worker.Level = this;
			worker.Size = Finer.size;
			Finer.Shading = new float[worker.Size * worker.Size];
			Parallel.For(0, worker.Size, worker.ProcessRow);
		}

		private void DownsampleRow(int y)
		{
			for (int x = 0; x < this.size; x++)
			{
				int fx = x << 1;
				int fy = y << 1;
				// Weights are the outer product of 1,3,3,1 over the 4×4 cells around fine cell
				// (2x, 2y) and sum to 64. At x = 0 the column fx - 1 clamps to column 0.
				float sum = 1f * Finer.HeightAt(fx - 1, fy - 1);
				sum += 3f * Finer.HeightAt(fx, fy - 1);
				sum += 3f * Finer.HeightAt(fx + 1, fy - 1);
				sum += 1f * Finer.HeightAt(fx + 2, fy - 1);
				sum += 3f * Finer.HeightAt(fx - 1, fy);
				sum += 9f * Finer.HeightAt(fx, fy);
				sum += 9f * Finer.HeightAt(fx + 1, fy);
				sum += 3f * Finer.HeightAt(fx + 2, fy);
				sum += 3f * Finer.HeightAt(fx - 1, fy + 1);
				sum += 9f * Finer.HeightAt(fx, fy + 1);
				sum += 9f * Finer.HeightAt(fx + 1, fy + 1);
				sum += 3f * Finer.HeightAt(fx + 2, fy + 1);
				sum += 1f * Finer.HeightAt(fx - 1, fy + 2);
				sum += 3f * Finer.HeightAt(fx, fy + 2);
				sum += 3f * Finer.HeightAt(fx + 1, fy + 2);
				sum += 1f * Finer.HeightAt(fx + 2, fy + 2);
				sum /= 64f;
				Heights[y * this.size + x] = sum;
			}
		}

		private sealed class ShadingWorker {
			public TerrainLevel Level;

			public int Size;

			public float Scale;

			internal void ProcessRow(int y)
			{
				for (int x = 0; x < Size; x++)
				{
					float shading = Level.UpsampleShading(x, y);
					float baseline = Level.UpsampleBaseline(x, y);
					float normalZ = Level.UpsampleNormalZ(x, y);
					// Only the step onto the finest level changes the shading; higher steps pass
					// the blended value through.
					if (Level.Finer.Finer == null)
					{
						// Positive where the finest heights and normal Z lie above the blended
						// baseline and normal Z.
						float difference = (Level.Finer.Heights[y * Size + x] - baseline) * (0.06f / Scale) + (0.7f * (Level.Finer.NormalZ[y * Size + x] - normalZ));
						float factor;
						if (difference > 0f)
						{
							// Both branches give 1 at difference 0. Above 0 the factor climbs
							// toward 2, so 1 gives 1.5; below 0 it decays toward 0, so -1 gives
							// about 0.37.
							factor = 2f - 1f / (difference + 1f);
						}
						else
						{
							factor = (float)Math.Exp(difference);
						}
						shading *= factor; 
						shading = Math.Min(shading, 1f);
					}
					Level.Finer.Shading[y * Size + x] = shading;
					// Finer's Baseline and NormalZ are replaced by the blends, after its own
					// NormalZ was read above for the same cell.
					Level.Finer.Baseline[y * Size + x] = baseline;
					Level.Finer.NormalZ[y * Size + x] = normalZ;
				}
			}
		}

		private sealed class UpsampleWorker {
			public TerrainLevel Level;

			public int Size;

			internal void ProcessRow(int y)
			{
				for (int x = 0; x < Size; x++)
				{
					Level.Finer.Shading[y * Size + x] = Level.UpsampleShading(x, y);
				}
			}
		}

		private sealed class NormalWorker {
			public int Size;

			public TerrainLevel Level;

			public Vector3[] Normals;

			internal void ProcessRow(int y)
			{
				int offset = y * this.Size;
				for (int x = 0; x < this.Size; x++)
				{
					// Each row touches only its own range of cells, so rows can run in parallel.
					Level.NormalZ[offset + x] = Normals[offset + x].Z;
				}
			}
		}
	}
}
