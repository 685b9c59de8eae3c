/*
 * Pulls each interior cell of a square height field toward a bilinear blend of itself and its
 * neighbours on the falling side, or the rising side when inflate is set, repeated for duration
 * passes. Both methods run the same pass, one over a 2D array and one over a flat row-major array.
 * Each pass reads the previous result into a second buffer, copies the edges in from their inner
 * neighbours, swaps buffers and raises NotifyProgress.
 */
using Gaea.Erosion.Utilities;
using Gaea.Processors.Eroders;
using System;
using System.Threading.Tasks;

namespace Gaea.Processors.Utilities
{
	public class Recurve
	{
		public event NotifyProgress NotifyProgress;

		public Recurve()
	{
	}

		/// <summary>
		/// The map is treated as square, with both loop limits taken from dimension 1. With
		/// duration 0 the caller's own array is returned.
		/// </summary>
		public float[,] RecurveGuts(float[,] heightMap, int duration, float eroPow, float scale, bool inflate)
		{
			int upperBound = heightMap.GetUpperBound(1);
			float[,] outputMap = heightMap.Clone() as float[,];
			float num = scale * 600000f;
			for (int index1 = 0; index1 < duration; ++index1)
			{
				for (int index2 = 1; index2 < upperBound; ++index2)
				{
					for (int index3 = 1; index3 < upperBound; ++index3)
					{
						float x = heightMap[index2 + 1, index3 - 1] - heightMap[index2 + 1, index3 + 1];
						float y = heightMap[index2, index3 - 1] - heightMap[index2, index3 + 1];
						float z = heightMap[index2 - 1, index3 - 1] - heightMap[index2 - 1, index3 + 1];
						float w = heightMap[index2 + 1, index3 - 1] - heightMap[index2 - 1, index3 - 1];
						float v = heightMap[index2 + 1, index3] - heightMap[index2 - 1, index3];
						float u = heightMap[index2 + 1, index3 + 1] - heightMap[index2 - 1, index3 + 1];
						// p and q are Sobel-style slopes, each positive when height falls toward
						// the higher index: p is left minus right, and q is the row above minus
						// the row below.
						float p = (x + 2f * y + z) * 0.25f;
						float q = -(w + 2f * v + u) * 0.25f;
						// The scale term keeps the normalised slope small: with scale 1, p 10 and
						// q 0 the root is about 775, so num3 is about 0.013.
						float num2 = (float)Math.Sqrt((double) (p * p + q * q + num));
						float num3 = p / num2;
						float num4 = q / num2;
						float num5 = Math.Abs(num3);
						float num6 = Math.Abs(num4);
						float num7 = 1f - num5;
						float num8 = 1f - num6;
						int num9;
						int num10;
						// Without inflate the chosen neighbours lie downhill, so cells sink;
						// inflate picks the uphill side. A zero component picks +1 in both modes,
						// which is harmless because its weight is then zero.
						if (inflate)
						{
							num9 = (double) num3 > 0.0 ? index3 - 1 : index3 + 1;
							num10 = (double) num4 > 0.0 ? index2 - 1 : index2 + 1;
						}
						else
						{
							num9 = (double) num3 < 0.0 ? index3 - 1 : index3 + 1;
							num10 = (double) num4 < 0.0 ? index2 - 1 : index2 + 1;
						}
						float num11 = heightMap[index2, index3];
						float num12 = heightMap[num10, index3];
						float num13 = heightMap[index2, num9];
						float num14 = heightMap[num10, num9];
						// Example: num5 0.2 and num6 0.1 weight the cell by 0.72, the column
						// neighbour by 0.18, the row neighbour by 0.08 and the diagonal by 0.02.
						// With eroPow 1 the cell becomes this blend; smaller values move it only
						// part way.
						float num15 = num7 * num11 + num5 * num13;
						float num16 = num7 * num12 + num5 * num14;
						float num17 = num8 * num15 + num6 * num16;
						float num18 = eroPow * (num11 - num17);
						outputMap[index2, index3] = heightMap[index2, index3] - num18;
					}
				}
				// Columns are filled before rows, so each corner ends up with its diagonal
				// interior value: [0,0] takes [1,0], which was just set from [1,1].
				Parallel.For(0, upperBound + 1, (Action<int>)(N =>
				{
					outputMap[N, 0] = outputMap[N, 1];
					outputMap[N, upperBound] = outputMap[N, upperBound - 1];
				}));
				Parallel.For(0, upperBound + 1, (Action<int>)(N =>
				{
					outputMap[0, N] = outputMap[1, N];
					outputMap[upperBound, N] = outputMap[upperBound - 1, N];
				}));
				// Each pass reads the previous pass's result and writes into a separate copy,
				// so no pass reads cells already updated earlier in that same pass.
				heightMap = outputMap;
				outputMap = heightMap.Clone() as float[,];
				// The value is computed before this pass is counted, so duration 4 reports 0, 25,
				// 50 and 75.
				OnNotifyProgress((double) index1 / (double) duration * 100.0);
			}
			return heightMap;
		}

		/// <summary>
		/// Because heightMap is ref and reassigned every pass, the caller's variable ends up
		/// pointing at the returned buffer.
		/// </summary>
		public float[] RecurveGutsFlat(ref float[] heightMap, int duration, float eroPow, float scale, bool inflate, int factor = 600000)
		{
			// A length that is not a perfect square truncates the side, so trailing entries are
			// ignored.
			int mapSize = (int) Math.Sqrt((double) heightMap.Length);
			var outputMap = ArrayOps.Clone(heightMap);

			int Index(int row, int col) => row * mapSize + col;

			float num = scale * (float)factor;
			for (int index1 = 0; index1 < duration; ++index1)
			{
				for (int index2 = 1; index2 < mapSize - 1; ++index2)
				{
					for (int index3 = 1; index3 < mapSize - 1; ++index3)
					{
						float x = heightMap[Index(index2 + 1, index3 - 1)] - heightMap[Index(index2 + 1, index3 + 1)];
						float y = heightMap[Index(index2, index3 - 1)] - heightMap[Index(index2, index3 + 1)];
						float z = heightMap[Index(index2 - 1, index3 - 1)] - heightMap[Index(index2 - 1, index3 + 1)];
						float w = heightMap[Index(index2 + 1, index3 - 1)] - heightMap[Index(index2 - 1, index3 - 1)];
						float v = heightMap[Index(index2 + 1, index3)] - heightMap[Index(index2 - 1, index3)];
						float u = heightMap[Index(index2 + 1, index3 + 1)] - heightMap[Index(index2 - 1, index3 + 1)];
						float p = (x + 2f * y + z) * 0.25f;
						float q = -(w + 2f * v + u) * 0.25f;
						float num2 = (float)Math.Sqrt((double) (p * p + q * q + num));
						float num3 = p / num2;
						float num4 = q / num2;
						float num5 = Math.Abs(num3);
						float num6 = Math.Abs(num4);
						float num7 = 1f - num5;
						float num8 = 1f - num6;
						int num9;
						int num10;
						if (inflate)
						{
							num9 = (double) num3 > 0.0 ? index3 - 1 : index3 + 1;
							num10 = (double) num4 > 0.0 ? index2 - 1 : index2 + 1;
						}
						else
						{
							num9 = (double) num3 < 0.0 ? index3 - 1 : index3 + 1;
							num10 = (double) num4 < 0.0 ? index2 - 1 : index2 + 1;
						}
						float num11 = heightMap[Index(index2, index3)];
						float num12 = heightMap[Index(num10, index3)];
						float num13 = heightMap[Index(index2, num9)];
						float num14 = heightMap[Index(num10, num9)];
						float num15 = num7 * num11 + num5 * num13;
						float num16 = num7 * num12 + num5 * num14;
						float num17 = num8 * num15 + num6 * num16;
						float num18 = eroPow * (num11 - num17);
						outputMap[Index(index2, index3)] = heightMap[Index(index2, index3)] - num18;
					}
				}


				Parallel.For(0, mapSize, (Action<int>) (N =>
				{
					outputMap[Index(N, 0)] = outputMap[Index(N, 1)];
					outputMap[Index(N, mapSize - 1)] = outputMap[Index(N, mapSize - 2)];
				}));
				Parallel.For(0, mapSize, (Action<int>) (N =>
				{
					outputMap[Index(0, N)] = outputMap[Index(1, N)];
					outputMap[Index(mapSize - 1, N)] = outputMap[Index(mapSize - 2, N)];
				}));
				heightMap = outputMap;
				outputMap = ArrayOps.Clone(heightMap);
				OnNotifyProgress((double) index1 / (double) duration * 100.0);
			}
			return heightMap;
		}


		protected virtual void OnNotifyProgress(double progress)
		{
			// The delegate is copied first so that a handler removed on another thread between the
			// check and the call cannot cause a null invocation.
			var notifyProgress = this.NotifyProgress;
			if (notifyProgress == null)
				return;
			notifyProgress(progress);
		}
	}
}
