/*
 * Estimates, for every heightmap cell, the height that rays cast from each given direction reach
 * over it, then blends that with the input terrain. Build copies the input and allocates
 * accumulation maps, and DirectionRight runs one Work pass per direction. Work starts one BresLine
 * march per row or column in parallel batches, and BresLine samples terrain through the bilinear
 * Work(x, y) and splats ray heights into ands and andd. After each direction, Work folds those
 * accumulators into the running maxima outdd and outds and zeroes them, so directions are traced
 * strictly one after another.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Processing;


namespace DalsaTec.Gaea.Nodes.Core
{
	internal static class DistanceRTProcessor
	{

		public enum DistanceRTMode
		{
			Asterisk,
			Pyramid
		}

		/// <summary>
		/// Each call builds a fresh DistanceRTWork, so calls share no state; the returned
		/// single-channel map belongs to the caller.
		/// </summary>
		public static Map DistanceRT(Map heightmap, PoolArray<Vector3> directions, DistanceRTMode mode = DistanceRTMode.Asterisk)
		{
			var distRt = new DistanceRTWork(heightmap.Resolution);
			return distRt.Build(heightmap, directions, mode);
		}

		/// <summary>
		/// With useAtomic, a compare-exchange loop rereads the slot and retries until no other
		/// thread changed it in between, then returns the slot's value from before the add. Without
		/// it, a plain unsynchronized add is done, which is only correct when no other thread
		/// writes that slot at the same time.
		/// </summary>
		public static float AtomicAdd(float[] array, int index, float value, bool useAtomic = true)
		{
			if (!useAtomic)
			{
				var orig = value;
				array[index] += value;
				return orig;
			}
			float comparand, newValue;
			do
			{
				comparand = array[index];
				newValue = comparand + value;
			} while (Interlocked.CompareExchange(ref array[index], newValue, comparand) != comparand);
			return comparand;
		}

		/// <summary>
		/// Overlays an int and a float on the same four bytes so NextAfterF can step a float by one
		/// unit of its bit pattern.
		/// </summary>
		[StructLayout(LayoutKind.Explicit)]
		private struct FloatInt
		{
			[FieldOffset(0)]
			public int i;
			[FieldOffset(0)]
			public float f;

		}

		private class DistanceRTWork
		{
			private Map height;
			private Map heightIn;
			/// <summary>
			/// outds keeps the running per-cell maximum of andd (splatted weights) and outdd that
			/// of ands (splatted ray heights); ands and andd collect one direction's splats before
			/// they are folded in.
			/// </summary>
			private Map outds;
			private Map outdd;
			private Map ands;
			private Map andd;
			private Fixed resolution;
			private float stepZ;
			private float epsilon;
			/// <summary>
			/// Set by Work for each direction and passed to AtomicAdd as useAtomic.
			/// </summary>
			private bool overwrite;
			private Resolution res;

			public DistanceRTWork(Resolution resolution)
			{
				this.resolution = (Fixed)resolution.X;
				// Work multiplies the Z part of each ray step by this ratio before dividing by the
				// major axis component.
				stepZ = Session.Terrain.Width / (Session.Terrain.Height * resolution.X);
				// Largest float just below resolution.X - 1, for example just under 511 for a 512
				// map.
				epsilon = NextAfterF(resolution.X - 1, 0);
			}

			public Map Build(Map heightmap, PoolArray<Vector3> directions, DistanceRTMode mode = DistanceRTMode.Asterisk)
			{
				// height is the surface rays are tested against and may be overwritten in Pyramid
				// mode; heightIn keeps the untouched input for the final blend.
				res = heightmap.Resolution;
				height = heightmap.Copy();
				heightIn = heightmap.Copy();
				outds = new Map(res, 1);
				outdd = new Map(res, 1);
				ands = new Map(res, 1);
				andd = new Map(res, 1);

				outds.Clear();
				outdd.Clear();
				ands.Clear();
				andd.Clear();

				// The caller's array is modified in place; Work negates each entry again to get
				// its march step.
				for (var i = 0; i < directions.Length; i++)
				{
					// Reverse direction
					directions[i] = Vector3.Normalize(-directions[i]);
				}
				DirectionRight(directions, mode);

				// cleanup
				height.Dispose();
				heightIn.Dispose();
				outds.Dispose();
				ands.Dispose();
				andd.Dispose();

				// outdd is the only working map not disposed, and it is handed to the caller.
				return outdd;
			}

			private void DirectionRight(PoolArray<Vector3> directions, DistanceRTMode mode)
			{
				var size = directions.Length;
				for (var i = 0; i < size; i++)
				{
					Work(directions[i], mode);
				}
				// Runs once after all directions, combining the traced maxima, the coverage in
				// outds and the original height through MathV.Mix, written back into outdd.
				outdd.Process(outdd, outds, heightIn,
					(_1, _2, _3) => MathV.Mix(_3, _1, _2)
				);
			}

			/// <summary>
			/// Marches one ray res.X steps, one cell along the major axis per step, with val as the
			/// ray height change per step. countTo is the ray height: wherever it would fall below
			/// the terrain it is raised to it, and the weight map andd is only fed where the ray
			/// stays above.
			/// </summary>
			private void BresLine(Fixed x, Fixed y, Fixed stepX, Fixed stepY, float val)
			{
				bool steep;
				// Despite the name, steep is true for X-major lines, and the splat weights are
				// then split between neighbouring rows.
				if (Math.Abs((float)stepX) > Math.Abs((float)stepY))
				{
					steep = true;
				}
				else
				{
					steep = false;
				}
				// The ray starts at the terrain height one step behind the start, plus one step.
				var countTo = val + Work(x - stepX, y - stepY);
				var max = countTo;
				var end = res.X;
				while (end > 0)
				{
					// repeat on edges
					if (y < Fixed.Zero)
					{
						y += resolution;
						countTo = val + Work(x - stepX, y - stepY);
					}
					else if (y >= resolution)
					{
						y -= resolution;
						countTo = val + Work(x - stepX, y - stepY);
					}
					if (x < Fixed.Zero)
					{
						x += resolution;
						countTo = val + Work(x - stepX, y - stepY);
					}
					else if (x >= resolution)
					{
						x -= resolution;
						countTo = val + Work(x - stepX, y - stepY);
					}

					max = Work(x, y);

					if (countTo < max)
						countTo = max;

					// True only when the ray is strictly above terrain; ties and clipped samples
					// still add height to ands but no weight to andd.
					var propagate = countTo > max;

					if (steep)
					{
						// w is the offset from the cell centre. Example: y = 3.8 gives w = 0.3, so
						// row 3 gets 0.7 and row 4 gets 0.3; y = 3.2 gives w = -0.3, shifted to
						// 0.7 below, so row 3 gets 0.7 and row 2 gets 0.3.
						var w = y.Fraction - 0.5f;

						if (w > 0.0f)
						{
							AtomicAdd(ands.Data, res.X * y.Int + x.Int, countTo * (1f - w), overwrite);
							if (propagate)
								AtomicAdd(andd.Data, res.X * y.Int + x.Int, 1f - w, overwrite);

							if (y.Int < res.X - 3)
							{
								AtomicAdd(ands.Data, res.X * (y.Int + 1) + x.Int, countTo * w, overwrite);
								if (propagate)
									AtomicAdd(andd.Data, res.X * (y.Int + 1) + x.Int, w, overwrite);
							}
						}
						else
						{
							w += 1f;
							AtomicAdd(ands.Data, res.X * y.Int + x.Int, countTo * w, overwrite);
							if (propagate)
								AtomicAdd(andd.Data, res.X * y.Int + x.Int, w, overwrite);

							if (y.Int > 1)
							{
								AtomicAdd(ands.Data, res.X * (y.Int - 1) + x.Int, countTo * (1f - w), overwrite);
								if (propagate)
									AtomicAdd(andd.Data, res.X * (y.Int - 1) + x.Int, 1f - w, overwrite);
							}
						}
						// Cells in the first and last row are overwritten with the full ray height
						// and weight 1 instead of accumulating.
						if (y.Int == 0 || y.Int == res.X - 1)
						{
							ands.Data[res.X * y.Int + x.Int] = countTo;
							if (propagate)
								andd.Data[res.X * y.Int + x.Int] = 1f;
						}
					}
					else
					{
						// Same linear splat, split between neighbouring columns for Y-major lines.
						var w = x.Fraction - 0.5f;
						if (w > 0f)
						{
							AtomicAdd(ands.Data, res.X * y.Int + x.Int, countTo * (1f - w), overwrite);
							if (propagate)
								AtomicAdd(andd.Data, res.X * y.Int + x.Int, 1f - w, overwrite);

							if (x.Int < res.X - 3)
							{
								AtomicAdd(ands.Data, res.X * y.Int + x.Int + 1, countTo * w, overwrite);
								if (propagate)
									AtomicAdd(andd.Data, res.X * y.Int + x.Int + 1, w, overwrite);
							}
						}
						else
						{
							w += 1f;
							AtomicAdd(ands.Data, res.X * y.Int + x.Int, countTo * w, overwrite);
							if (propagate)
								AtomicAdd(andd.Data, res.X * y.Int + x.Int, w, overwrite);

							if (x.Int > 1)
							{
								AtomicAdd(ands.Data, res.X * y.Int + x.Int - 1, countTo * (1f - w), overwrite);
								if (propagate)
									AtomicAdd(andd.Data, res.X * y.Int + x.Int - 1, 1f - w, overwrite);
							}
						}
						if (x.Int == 0 || x.Int == res.X - 1)
						{
							ands[x.Int, y.Int] = countTo;
							if (propagate)
								andd[x.Int, y.Int] = 1f;
						}
					}


					x += stepX;
					y += stepY;
					// The ray height moves by val for every cell advanced along the major axis.
					countTo += val;
					end--;
				}
			}

			/// <summary>
			/// Scales the step so the major axis advances exactly one cell per step, then starts
			/// one line per row (X-major) or per column (Y-major), entering from the side the step
			/// moves away from.
			/// </summary>
			private void Work(Vector3 dir, DistanceRTMode mode)//< trace rays
			{
				var startX = (Fixed)0.5f;
				var startY = (Fixed)0.5f;

				var step = -dir;
				step.Z *= stepZ;

				var absDir = Vector3.Abs(dir);
				int stride;
				// Lines in one Parallel.For batch start stride rows or columns apart and advance
				// by the same step. Each write touches its own cell plus one neighbour, so with
				// stride 3 lines in a batch do not collide and the plain add is used; with stride
				// 1 the compare-exchange add is needed.
				if (res.X % 3 == 0)
				{
					stride = 3;
					overwrite = false;
				}
				else
				{
					stride = 1;
					overwrite = true;
				}

				if (absDir.X > absDir.Y)
				{
					// Example: step (0.8, 0.4, 0.2) becomes (1, 0.5, 0.25), meaning half a row and
					// 0.25 of height per column, with Z already scaled by stepZ.
					step /= absDir.X;

					var stepY = (Fixed)step.Y;
					if (step.X > 0)
					{
						for (var i = 0; i < stride; i++)
						{
							Parallel.For(0, res.Y / stride, j =>
							{
								// Maps the batch index to rows i, i + stride, i + 2·stride and so
								// on.
								j = j * stride + i;
								BresLine(
									startX,
									j + startY,
									Fixed.One,
									stepY,
									step.Z
								);
							});
						}
					}
					else
					{
						for (var i = 0; i < stride; i++)
						{
							Parallel.For(0, res.Y / stride, j =>
							{
								j = j * stride + i;
								// A negative X step starts at the centre of the last column,
								// resolution - 0.5.
								BresLine(
									resolution - Fixed.One + startX,
									j + startY,
									-Fixed.One,
									stepY,
									step.Z
								);
							});
						}
					}
				}
				else
				{
					step /= absDir.Y;

					var stepX = (Fixed)step.X;
					if (step.Y > 0)
					{
						for (var i = 0; i < stride; i++)
						{
							Parallel.For(0, res.X / stride, j =>
							{
								j = j * stride + i;
								BresLine(
									j + startX,
									startY,
									stepX,
									Fixed.One,
									step.Z
								);
							});
						}
					}
					else
					{
						for (var i = 0; i < stride; i++)
						{
							Parallel.For(0, res.X / stride, j =>
							{
								j = j * stride + i;
								BresLine(
									j + startX,
									resolution - Fixed.One + startY,
									stepX,
									-Fixed.One,
									step.Z
								);
							});
						}
					}
				}
				// Folds this direction's splats into the running per-cell maxima and zeroes the
				// accumulators for the next direction; in Pyramid mode the traced heights replace
				// the test surface, so later directions see earlier results.
				Parallel.For(0, res.Y / 1, j =>
				{
					for (var i = 0; i < res.X; i++)
					{
						outds[i, j] = MathF.Max(andd[i, j], outds[i, j]);
						outdd[i, j] = Math.Max(ands[i, j], outdd[i, j]);
						ands[i, j] = 0;
						andd[i, j] = 0;
						if (mode == DistanceRTMode.Pyramid)
						{
							height[i, j] = outdd[i, j];
						}
					}
				});
			}

			/// <summary>
			/// Cell centres sit at .5, so subtracting a half puts them on integers. Clamping to m,
			/// one raw unit below res.X - 1, keeps xi + 1 and yi + 1 inside the map. Example: x =
			/// 2.75 becomes 2.25, blending columns 2 and 3 with weight 0.25 on column 3.
			/// </summary>
			private float Work(Fixed x, Fixed y)//< get height value in point
			{
				var m = (Fixed)(res.X - 1);
				m.Raw--;
				x -= Fixed.Half;
				y -= Fixed.Half;

				if (x < Fixed.Zero)
				{
					x = Fixed.Zero;
				}
				else if (x > m)
				{
					x = m;
				}
				if (y < Fixed.Zero)
				{
					y = Fixed.Zero;
				}
				else if (y > m)
				{
					y = m;
				}

				var xi = x.Int;
				var yi = y.Int;
				var xp = xi + 1;
				var yp = yi + 1;
				var xf = x.Fraction;
				var yf = y.Fraction;

				var fxyi = height[xi, yi];
				var fxpyi = height[xp, yi];
				var fxyp = height[xi, yp];
				var fxpyp = height[xp, yp];

				var fxym = fxyi + (fxpyi - fxyi) * xf;
				var fxymp = fxyp + (fxpyp - fxyp) * xf;

				return fxym + (fxymp - fxym) * yf;
			}
			/// <summary>
			/// Returns the next float after from in the direction of to; NaN inputs give NaN, and
			/// equal inputs return to.
			/// </summary>
			public static float NextAfterF(float from, float to = float.MaxValue)
			{
				if (float.IsNaN(from) || float.IsNaN(to))
				{
					return from + to;
				}
				if (from == to)
				{
					return to;
				}

				// The code below works because IEEE 754 specifies ordering as the same as integer ordering,
				// and standard twos-complement arithmetic works on sign and magnitude as well as on no sign.
				FloatInt u_from;
				u_from.i = 0;
				u_from.f = from;
				// Bit pattern 1 is the smallest positive subnormal, and it takes the sign of to.
				if (from == 0.0)
				{
					// zero case
					u_from.i = 1;
					return to > 0 ? u_from.f : -u_from.f;
				}
				// Example: from = 2 with to = 0 goes toward zero, decrementing the bits to give
				// the largest float below 2.
				if ((from > 0.0) == (to > from))
				{
					// away from zero
					u_from.i += 1;
				}
				else
				{
					// toward zero
					u_from.i -= 1;
				}

				return u_from.f;
			}
		}
	}
}
