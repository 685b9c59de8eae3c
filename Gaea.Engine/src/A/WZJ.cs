/*
 * Renders lighting for a square height grid. Normals come from a Sobel filter and direct sun light
 * from N·L. Shadows and ambient occlusion come from fixed-point line sweeps, each crossing the
 * whole grid along one direction. The results are combined row by row into RGB buffers. JJ runs
 * the stages in order, and each stage fills a shared per-cell array (M, PY, W, normals) that
 * ShadeJob reads afterwards, so every stage must finish before shading starts. ZJ places the sun
 * from azimuth and elevation and derives a transmittance and sky tint from a wavelength-dependent
 * extinction model, while NJ turns latitude, day and hour into those angles for the seasonal pass
 * QJ. Work is split across Parallel.For through small job objects that point back at their owner;
 * sweeps that may reach the same cell from several threads write the shared hitCounts only through
 * Interlocked, and stages that shrink the grid through BWQ.J recompute every size-derived field
 * after each change.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Gaea.Processors.Renderer;
using NLog;

namespace A
{
	/// <summary>
	/// Holds every per-cell buffer and lighting setting, and the nested jobs read and write these
	/// fields through their Owner reference, so two renders running on one instance at the same
	/// time would overwrite each other's buffers.
	/// </summary>
	internal class WZJ
	{
		/// <summary>
		/// Chooses the occlusion routine in JJ: N runs ComputeAmbientOcclusion on the current grid,
		/// J runs ComputeMultiscaleOcclusion on a reduced grid and budgets its progress by the
		/// octave weight.
		/// </summary>
		public enum QYJ
		{
			N = 0,
			J = 1
		}

		/// <summary>
		/// Overlays an int and a float on the same four bytes so FQ can move a float by one unit in
		/// the last place by adding or subtracting one on its bit pattern.
		/// </summary>
		[StructLayout(LayoutKind.Explicit)]
		private struct FloatBits
		{
			[FieldOffset(0)]
			public int IntValue;

			[FieldOffset(0)]
			public float FloatValue;
		}

		/// <summary>
		/// Counts finished work against a running total, both held as Fixed, and forwards them
		/// through JAJ.MY; the AddWork calls made while budgeting set the total that later Advance
		/// calls from worker threads fill.
		/// </summary>
		private class ProgressTracker
		{
			/// <summary>
			/// Static, so reports from every tracker instance are serialized through one shared
			/// lock.
			/// </summary>
			private static object SyncRoot = new object();

			private Fixed completed;

			private Fixed total;

			public ProgressTracker()
			{
				Reset();
			}

			/// <summary>
			/// JJ and QJ call this before adding work, so a total left over from an earlier render
			/// does not carry into the next one.
			/// </summary>
			public void Reset()
			{
				total = JGQ.J(0);
				completed = JGQ.J(0);
				JAJ.MY(0.0);
			}

			public void AddWork(Fixed amount)
			{
				ZWW.J(ref total, amount);
			}

			public void Advance(Fixed amount)
			{
				Fixed done = ZWW.J(ref completed, amount);
				// Reports only when the low 20 bits of JWW.J(ref done) are all zero, so most
				// Advance calls made from the parallel loops skip both the lock and the report.
				if ((JWW.J(ref done) & 0xFFFFF) == 0)
				{
					// The lock keeps concurrent reports from interleaving; the counters themselves
					// are updated outside it through ZWW.J.
					lock (SyncRoot)
					{
						JAJ.MY(JWW.J(ref completed), JWW.J(ref total));
					}
				}
			}

			public void Finish()
			{
				// Reports 100 straight away, so the final report does not depend on the Advance
				// calls adding up exactly to the budget.
				JAJ.MY(100.0);
			}
		}

		private struct RaySample
		{
			public float Distance;

			public bool Hit;

			public float Height;

			public float Weight;
		}

		/// <summary>
		/// One queued sweep line: a fixed-point start cell, fixed-point per-step increments and the
		/// per-step height change. CollectShadowRays records these and ShadowRayJob.TraceRay
		/// replays them.
		/// </summary>
		private struct ShadowRay
		{
			public Fixed StartX;

			public Fixed StartY;

			public Fixed StepX;

			public Fixed StepY;

			public float StepZ;

			public ShadowRay(Fixed startX, Fixed startY, Fixed stepX, Fixed stepY, float stepZ)
			{
				StartX = startX;
				StartY = startY;
				StepX = stepX;
				StepY = stepY;
				StepZ = stepZ;
			}
		}

		/// <summary>
		/// Combines the per-cell lighting arrays into RGB. Each Parallel.For task handles one row
		/// and writes only that row's slot in the four luminance arrays, so the sums need no
		/// locking.
		/// </summary>
		private sealed class ShadeJob
		{
			public WZJ Owner;

			public float[] Colors;

			public double[] LuminanceSquares;

			public double[] LuminanceSums;

			public double[] SpecularLuminanceSquares;

			public double[] SpecularLuminanceSums;

			internal void ShadeRow(int row)
			{
				// index walks cells and offset walks RGB triples; both start at the row's first
				// cell, with offset three times further into its array.
				int index = row * IYQ.O(Owner);
				int offset = row * IYQ.O(Owner) * 3;
				for (int x = 0; x < IYQ.O(Owner); x++)
				{
					// With no color array, every cell uses the single gray value from
					// VWW.J(Owner); otherwise colors holds three floats per cell in row order.
					Vector3 albedo = ((Colors == null) ? new Vector3(VWW.J(Owner)) : new Vector3(Colors[offset], Colors[offset + 1], Colors[offset + 2]));
					Vector3 color = Vector3.Zero;
					if (RGQ.J(Owner))
					{
						color = albedo;
						// Direct term: albedo times the clamped N·L stored in M, times the factors
						// from OWW.J and PWW.J, then times the shadow fraction in PY when GGQ.J
						// holds. When RGQ.J is false the direct term stays zero.
						color *= Owner.M[index] * OWW.J(Owner) * PWW.J(Owner);
						if (GGQ.J(Owner))
						{
							color *= Owner.PY[index];
						}
					}
					if (WGQ.J(Owner))
					{
						// The ambient term is added on top and is scaled by the occlusion value in
						// W only when QGQ.J holds; otherwise its factor is 1.
						color += albedo * RWW.J(Owner) * DWQ.J(Owner) * (QGQ.J(Owner) ? Owner.W[index] : 1f);
					}
					if (ZGQ.J(Owner))
					{
						// Standard luma weights. When ZGQ.J holds, the color is stored without
						// scaling, and its luminance and the square of that luminance are summed
						// for the row; ExposureJob applies the scale and the post-processing
						// later.
						double luminance = color.X * 0.2125 + color.Y * 0.7154 + color.Z * 0.0721;
						LuminanceSquares[row] += luminance * luminance;
						LuminanceSums[row] += luminance;
					}
					else
					{
						color *= GWW.J(Owner);
						if (WWW.J(Owner))
						{
							color = GZJ.J(color, QWW.J(Owner));
						}
					}
					Owner.ZY[offset++] = color.X;
					Owner.ZY[offset++] = color.Y;
					Owner.ZY[offset++] = color.Z;
					if (YGQ.J(Owner))
					{
						// Steps back over the triple just written, so the same offset addresses
						// the matching cell in OY.
						offset -= 3;
						color = Vector3.Zero;
						if (RGQ.J(Owner))
						{
							color = albedo;
							// Direct light here blends from the diffuse value toward the specular
							// value by specularBlend. At the default 0.1, with albedo 1, M 0.5 and
							// specular 0.9, the blend gives 0.5+(0.9−0.5)·0.1=0.54 before the
							// other factors.
							color = OWW.J(Owner) * PWW.J(Owner) * Vector3.Lerp(color * Owner.M[index], new Vector3(Owner.specular[index]), Owner.specularBlend);
							if (GGQ.J(Owner))
							{
								color *= Owner.PY[index];
							}
						}
						if (WGQ.J(Owner))
						{
							// In this output the occlusion term is also weighted by
							// 0.8+0.4·normal.Z, so flat cells (Z=1) get 1.2 and vertical ones 0.8.
							color += albedo * RWW.J(Owner) * DWQ.J(Owner) * (QGQ.J(Owner) ? (Owner.W[index] * (0.8f + Owner.normals[index].Z * 0.4f)) : 1f);
						}
						// Dims the whole result as the sun climbs: a sun Z of 0.5 gives
						// 1−0.6·0.25=0.85, and a sun straight overhead gives 0.4.
						color *= 1f - 0.6f * (Owner.sunDirection.Z * Owner.sunDirection.Z);
						if (ZGQ.J(Owner))
						{
							double luminance = color.X * 0.2125f + color.Y * 0.7154f + color.Z * 0.0721f;
							SpecularLuminanceSquares[row] += luminance * luminance;
							SpecularLuminanceSums[row] += luminance;
						}
						else
						{
							color *= GWW.J(Owner);
							if (WWW.J(Owner))
							{
								color = GZJ.J(color, QWW.J(Owner));
							}
						}
						Owner.OY[offset++] = color.X;
						Owner.OY[offset++] = color.Y;
						Owner.OY[offset++] = color.Z;
					}
					// index advances once per cell; offset already advanced three times in the
					// writes above.
					index++;
				}
			}
		}

		/// <summary>
		/// Second pass, run only when ZGQ.J holds: it multiplies ZY (and OY when YGQ.J holds) by
		/// the exposure factors JJ computed, then applies the GWW.J factor and the optional GZJ.J
		/// step that ShadeRow skipped.
		/// </summary>
		private sealed class ExposureJob
		{
			public float Scale;

			public float SpecularScale;

			public ShadeJob Shade;

			internal void ApplyRow(int row)
			{
				int offset = row * IYQ.O(Shade.Owner) * 3;
				for (int x = 0; x < IYQ.O(Shade.Owner); x++)
				{
					Vector3 color = new Vector3(Shade.Owner.ZY[offset], Shade.Owner.ZY[offset + 1], Shade.Owner.ZY[offset + 2]);
					color *= Scale;
					color *= GWW.J(Shade.Owner);
					if (WWW.J(Shade.Owner))
					{
						color = GZJ.J(color, QWW.J(Shade.Owner));
					}
					Shade.Owner.ZY[offset++] = color.X;
					Shade.Owner.ZY[offset++] = color.Y;
					Shade.Owner.ZY[offset++] = color.Z;
					if (YGQ.J(Shade.Owner))
					{
						// Same step-back as in ShadeRow, so OY is read and written at this cell's
						// triple.
						offset -= 3;
						color = new Vector3(Shade.Owner.OY[offset], Shade.Owner.OY[offset + 1], Shade.Owner.OY[offset + 2]);
						color *= SpecularScale;
						color *= GWW.J(Shade.Owner);
						if (WWW.J(Shade.Owner))
						{
							color = GZJ.J(color, QWW.J(Shade.Owner));
						}
						Shade.Owner.OY[offset++] = color.X;
						Shade.Owner.OY[offset++] = color.Y;
						Shade.Owner.OY[offset++] = color.Z;
					}
				}
			}
		}

		/// <summary>
		/// Traces many sun positions spread over a range of days. Each direction adds its weighted
		/// hits into the shared hitCounts, and Normalize turns the totals into PY.
		/// </summary>
		private sealed class SeasonalShadowJob
		{
			public Vector3[] Directions;

			public WZJ Owner;

			public Vector2 Offset;

			public float[] Weights;

			public float Scale;

			internal void TraceDirection(int index)
			{
				// Skips directions more than slightly below the horizon and purely vertical ones;
				// for a vertical one both horizontal components are zero, and the sweep divides by
				// them when normalizing its step. Progress still advances, so the budget of one
				// unit per direction is met.
				if (Directions[index].Z > -0.15f && (Directions[index].X != 0f || Directions[index].Y != 0f))
				{
					Owner.CastOcclusionSweep(Directions[index], Offset, Weights[index]);
				}
				Owner.progress.Advance(Fixed.One);
			}

			internal void Normalize(int index)
			{
				// Converts the integer hit total back to a float; Scale already folds in the 65536
				// factor, the sample count and 0.67.
				Owner.PY[index] = (float)Owner.hitCounts[index] * Scale;
			}
		}

		/// <summary>
		/// Occlusion on the current grid: one full sweep per direction, with the cutoff below the
		/// horizon taken from horizonThreshold.
		/// </summary>
		private sealed class OcclusionJob
		{
			public Vector3[] Directions;

			public WZJ Owner;

			public Vector2 Offset;

			public float Scale;

			internal void TraceDirection(int index)
			{
				if (Directions[index].Z > -Owner.horizonThreshold && (Directions[index].X != 0f || Directions[index].Y != 0f))
				{
					Owner.CastOcclusionSweep(Directions[index], Offset, 1f);
				}
				Owner.progress.Advance(Fixed.One);
			}

			internal void Normalize(int index)
			{
				// Each hit adds 262144·dot to hitCounts and Scale is 1/(directions·65536). A cell
				// hit from all of 100 directions at dot 0.5 therefore ends at
				// 100·131072/(100·65536)=2.
				Owner.W[index] = (float)Owner.hitCounts[index] * Scale;
			}
		}

		/// <summary>
		/// Same sweep as OcclusionJob, run on a reduced level. Each direction advances progress by
		/// Weight instead of one unit, which matches the reduced share JJ budgets for this mode.
		/// </summary>
		private sealed class MultiscaleOcclusionJob
		{
			public WZJ Owner;

			public FZJ Level;

			public Vector3[] Directions;

			public Vector2 Offset;

			public Fixed Weight;

			public float Scale;

			/// <summary>
			/// Copies the Z component of each normal into Level.I, one row per task.
			/// </summary>
			internal void CopyNormalZ(int row)
			{
				int start = row * IYQ.O(Owner);
				for (int x = 0; x < IYQ.O(Owner); x++)
				{
					Level.I[start + x] = Owner.normals[start + x].Z;
				}
			}

			internal void TraceDirection(int index)
			{
				if (Directions[index].Z > -Owner.horizonThreshold && (Directions[index].X != 0f || Directions[index].Y != 0f))
				{
					Owner.CastOcclusionSweep(Directions[index], Offset, 1f);
				}
				// Weight shrinks by 1/4 per halving, so with four octaves each direction counts as
				// 1/64 of a unit.
				Owner.progress.Advance(Weight);
			}

			internal void Normalize(int index)
			{
				Owner.W[index] = (float)Owner.hitCounts[index] * Scale;
			}
		}

		/// <summary>
		/// Occlusion without tracing: Detail holds each height minus a blend of filtered copies,
		/// Slopes comes from the normal, and both are combined per cell into W.
		/// </summary>
		private sealed class CavityJob
		{
			public WZJ Owner;

			public float[] Slopes;

			public float Strength;

			public float[] Detail;

			internal void ComputeSlopeRow(int row)
			{
				int start = row * IYQ.O(Owner);
				for (int x = 0; x < IYQ.O(Owner); x++)
				{
					// asin of normal.Z is the normal's elevation angle in radians. Flat ground
					// (Z=1) gives π/2·0.6437732≈1.011, and a 45° slope (Z≈0.707) gives about
					// 0.506.
					Slopes[start + x] = (float)Math.Asin(Owner.normals[start + x].Z) * 0.6437732f;
				}
			}

			internal void ComputeOcclusionRow(int row)
			{
				int start = row * IYQ.O(Owner);
				for (int x = 0; x < IYQ.O(Owner); x++)
				{
					float value = Strength * Detail[start + x];
					// A two-branch curve that meets at zero, where both branches give
					// 1/1.06≈0.943. Positive values rise toward 1.0; negative ones fall as
					// 1/(1−v), so −1 gives about 0.472.
					value = ((!(value < 0f)) ? ((1.06f - 0.06f / (1f + value * 10f)) * 0.9433962f) : (1f / (1f - value) * 0.9433962f));
					// Flat ground with zero detail ends at 0.25·0.943·(0.33+0.67·1.011)≈0.238.
					Owner.W[start + x] = 0.25f * value * (0.33f + 0.67f * Slopes[start + x]);
				}
			}
		}

		/// <summary>
		/// Writes the clamped N·L into M and a specular lobe into specular, using a half vector
		/// between the sun and straight up.
		/// </summary>
		private sealed class SpecularJob
		{
			public WZJ Owner;

			public Vector3 HalfVector;

			internal void ShadeRow(int row)
			{
				int start = row * IYQ.O(Owner);
				for (int x = 0; x < IYQ.O(Owner); x++)
				{
					float diffuse = Vector3.Dot(Owner.normals[start + x], Owner.sunDirection);
					float value = diffuse;
					value = Math.Max(value, 0f);
					Owner.M[start + x] = value;
					value = Math.Max(Vector3.Dot(Owner.normals[start + x], HalfVector), 0f);
					// The four squarings raise N·H to the 16th power: 0.9 becomes about 0.185, and
					// the 2.7 factor below turns that into about 0.500.
					value *= value;
					value *= value;
					value *= value;
					value *= value;
					value *= 2.7f;
					// The lobe is multiplied by diffuse as it was before clamping, while M holds
					// the clamped copy.
					Owner.specular[start + x] = value * diffuse;
				}
			}
		}

		/// <summary>
		/// One sweep per sample direction; Normalize turns the hit counts into the fraction of
		/// samples in PY.
		/// </summary>
		private sealed class ShadowJob
		{
			public WZJ Owner;

			public Vector3[] Directions;

			public Vector2[] Offsets;

			public float Scale;

			internal void TraceDirection(int index)
			{
				Owner.CastShadowSweep(Directions[index], Offsets[index]);
				Owner.progress.Advance(Fixed.One);
			}

			internal void Normalize(int index)
			{
				// Scale is 1/sampleCount, so a cell that rose above the sweep line in 45 of 91
				// samples gets about 0.495.
				Owner.PY[index] = (float)Owner.hitCounts[index] * Scale;
			}
		}

		/// <summary>
		/// Used when there are fewer directions than processors: every line of every direction
		/// becomes a separate parallel task.
		/// </summary>
		private sealed class ShadowRayJob
		{
			public List<ShadowRay> Rays;

			public ShadowJob Shadow;

			internal void TraceRay(int index)
			{
				Shadow.Owner.TraceShadowLine(Rays[index].StartX, Rays[index].StartY, Rays[index].StepX, Rays[index].StepY, Rays[index].StepZ);
				// Each direction contributes exactly IYQ.O(Shadow.Owner) consecutive rays, so this
				// advances once per direction, the same one unit per direction as the path that
				// runs whole directions in parallel.
				if (index % IYQ.O(Shadow.Owner) == 0)
				{
					Shadow.Owner.progress.Advance(Fixed.One);
				}
			}
		}

		/// <summary>
		/// Applies a 3x3 weighted average to the shadow values, reading neighbours from Source and
		/// writing the result into Owner.PY.
		/// </summary>
		private sealed class ShadowSmoothJob
		{
			public float[] Source;

			public WZJ Owner;

			internal unsafe void SmoothRow(int row)
			{
				fixed (float* source = Source)
				{
					fixed (float* target = Owner.PY)
					{
						int size = IYQ.O(Owner);
						// Columns 0 and size−1 are not visited, so this pass leaves the border
						// columns of PY unwritten.
						for (int x = 1; x < size - 1; x++)
						{
							int left = x - 1;
							int right = x + 1;
							if (left < 0)
							{
								left = 0;
							}
							else if (right > size - 1)
							{
								right = size - 1;
							}
							// Row neighbours are clamped, so row 0 uses itself as its upper
							// neighbour and the last row uses itself as its lower one.
							int above = row - 1;
							int below = row + 1;
							if (above < 0)
							{
								above = 0;
							}
							else if (below > size - 1)
							{
								below = size - 1;
							}
							float topLeft = source[above * size + left];
							float top = source[above * size + x];
							float topRight = source[above * size + right];
							float midLeft = source[row * size + left];
							float midRight = source[row * size + right];
							float bottomLeft = source[below * size + left];
							float bottom = source[below * size + x];
							float bottomRight = source[below * size + right];
							float center = source[row * size + x];
							// Corner, edge and centre weights sum to about 1
							// (4·0.077847+4·0.123317+0.195346), so a uniform field keeps its
							// value.
							float value = 0.077847f * (bottomLeft + bottomRight + topLeft + topRight) + 0.123317f * (bottom + midLeft + midRight + top) + 0.195346f * center;
							// Any cell whose own source value exceeds 0.5 becomes exactly 1; only
							// cells at or below 0.5 take the average.
							if (center > 0.5f)
							{
								value = 1f;
							}
							target[size * row + x] = value;
						}
					}
				}
			}
		}

		/// <summary>
		/// Same 3x3 weights as ShadowSmoothJob without the threshold. Blur sets Result from
		/// PCZ.VY(Source), and this pass overwrites only the interior columns.
		/// </summary>
		private sealed class BlurJob
		{
			public float[] Source;

			public float[] Result;

			public int Size;

			internal unsafe void BlurRow(int row)
			{
				fixed (float* source = Source)
				{
					fixed (float* target = Result)
					{
						for (int x = 1; x < Size - 1; x++)
						{
							int left = x - 1;
							int right = x + 1;
							if (left < 0)
							{
								left = 0;
							}
							else if (right > Size - 1)
							{
								right = Size - 1;
							}
							int above = row - 1;
							int below = row + 1;
							if (above < 0)
							{
								above = 0;
							}
							else if (below > Size - 1)
							{
								below = Size - 1;
							}
							float topLeft = source[above * Size + left];
							float top = source[above * Size + x];
							float topRight = source[above * Size + right];
							float midLeft = source[row * Size + left];
							float midRight = source[row * Size + right];
							float bottomLeft = source[below * Size + left];
							float bottom = source[below * Size + x];
							float bottomRight = source[below * Size + right];
							float center = source[row * Size + x];
							target[Size * row + x] = 0.077847f * (bottomLeft + bottomRight + topLeft + topRight) + 0.123317f * (bottom + midLeft + midRight + top) + 0.195346f * center;
						}
					}
				}
			}
		}

		/// <summary>
		/// A kernel with a heavier centre (0.290322) and lighter corners than BlurJob; its weights
		/// also sum to about 1, so flat regions keep their value.
		/// </summary>
		private sealed class SharpBlurJob
		{
			public float[] Source;

			public float[] Result;

			public int Size;

			internal unsafe void BlurRow(int row)
			{
				fixed (float* source = Source)
				{
					fixed (float* target = Result)
					{
						for (int x = 1; x < Size - 1; x++)
						{
							int left = x - 1;
							int right = x + 1;
							if (left < 0)
							{
								left = 0;
							}
							else if (right > Size - 1)
							{
								right = Size - 1;
							}
							int above = row - 1;
							int below = row + 1;
							if (above < 0)
							{
								above = 0;
							}
							else if (below > Size - 1)
							{
								below = Size - 1;
							}
							float topLeft = source[above * Size + left];
							float top = source[above * Size + x];
							float topRight = source[above * Size + right];
							float midLeft = source[row * Size + left];
							float midRight = source[row * Size + right];
							float bottomLeft = source[below * Size + left];
							float bottom = source[below * Size + x];
							float bottomRight = source[below * Size + right];
							float center = source[row * Size + x];
							target[Size * row + x] = 0.053173f * (bottomLeft + bottomRight + topLeft + topRight) + 0.124247f * (bottom + midLeft + midRight + top) + 0.290322f * center;
						}
					}
				}
			}
		}

		/// <summary>
		/// Sobel filter: X is the right column minus the left, weighted 1,2,1, and Y is the top row
		/// minus the bottom. A ramp rising one unit per cell along X gives X=8, and the fixed Z of
		/// 8 makes the unscaled normal (8,0,8), a 45° tilt.
		/// </summary>
		private sealed class NormalJob
		{
			public WZJ Owner;

			public float[] Heights;

			public Vector3 Scale;

			public Vector3[] Normals;

			internal unsafe void ComputeRow(int row)
			{
				fixed (float* source = Heights)
				{
					for (int x = 0; x < IYQ.O(Owner); x++)
					{
						int left = x - 1;
						int right = x + 1;
						// This loop covers every column, unlike the blur jobs, so edge cells clamp
						// to themselves and use a one-sided difference.
						if (left < 0)
						{
							left = 0;
						}
						else if (right > IYQ.O(Owner) - 1)
						{
							right = IYQ.O(Owner) - 1;
						}
						int above = row - 1;
						int below = row + 1;
						if (above < 0)
						{
							above = 0;
						}
						else if (below > IYQ.O(Owner) - 1)
						{
							below = IYQ.O(Owner) - 1;
						}
						float topLeft = source[above * IYQ.O(Owner) + left];
						float top = source[above * IYQ.O(Owner) + x];
						float topRight = source[above * IYQ.O(Owner) + right];
						float midLeft = source[row * IYQ.O(Owner) + left];
						float midRight = source[row * IYQ.O(Owner) + right];
						float bottomLeft = source[below * IYQ.O(Owner) + left];
						float bottom = source[below * IYQ.O(Owner) + x];
						float bottomRight = source[below * IYQ.O(Owner) + right];
						Vector3 normal;
						normal.X = topRight + midRight + midRight + bottomRight - topLeft - midLeft - midLeft - bottomLeft;
						normal.Y = topLeft + top + top + topRight - bottomLeft - bottom - bottom - bottomRight;
						normal.Z = 8f;
						// Each axis is scaled by Scale before normalizing (ComputeNormals negates
						// X), so grid spacing and height units together set the tilt.
						normal *= Scale;
						Normals[row * IYQ.O(Owner) + x] = Vector3.Normalize(normal);
					}
				}
			}
		}

		private sealed class ScaleJob
		{
			public float[] Source;

			public int Size;

			public float Factor;

			public float[] Result;

			public int Step;

			/// <summary>
			/// Each iteration loads Step lanes, so a row starting at row·Size is read in whole
			/// vectors of Vector&lt;float&gt;.Count floats.
			/// </summary>
			internal void ScaleRow(int row)
			{
				for (int x = 0; x < Size; x += Step)
				{
					Vector<float> value = new Vector<float>(Source, row * Size + x);
					value *= Factor;
					value.CopyTo(Result, row * Size + x);
				}
			}
		}

		private sealed class SubtractJob
		{
			public float[] Left;

			public int Size;

			public float[] Right;

			public float[] Result;

			public int Step;

			/// <summary>
			/// Element-wise Left minus Right, one row per task, in chunks of Step lanes.
			/// </summary>
			internal void ProcessRow(int row)
			{
				for (int x = 0; x < Size; x += Step)
				{
					Vector<float> left = new Vector<float>(Left, row * Size + x);
					Vector<float> right = new Vector<float>(Right, row * Size + x);
					Vector<float> value = left - right;
					value.CopyTo(Result, row * Size + x);
				}
			}
		}

		private sealed class AddJob
		{
			public float[] Left;

			public int Size;

			public float[] Right;

			public float[] Result;

			public int Step;

			/// <summary>
			/// Element-wise sum, one row per task, in chunks of Step lanes.
			/// </summary>
			internal void ProcessRow(int row)
			{
				for (int x = 0; x < Size; x += Step)
				{
					Vector<float> left = new Vector<float>(Left, row * Size + x);
					Vector<float> right = new Vector<float>(Right, row * Size + x);
					Vector<float> value = left + right;
					value.CopyTo(Result, row * Size + x);
				}
			}
		}

		private sealed class MultiplyJob
		{
			public float[] Left;

			public int Size;

			public float[] Right;

			public float[] Result;

			public int Step;

			internal void ProcessRow(int row)
			{
				for (int x = 0; x < Size; x += Step)
				{
					Vector<float> left = new Vector<float>(Left, row * Size + x);
					Vector<float> right = new Vector<float>(Right, row * Size + x);
					Vector<float> value = left * right;
					value.CopyTo(Result, row * Size + x);
				}
			}
		}

		private sealed class MaxJob
		{
			public float[] Left;

			public int Size;

			public float[] Right;

			public float[] Result;

			public int Step;

			/// <summary>
			/// Lane-wise maximum of the two inputs per element, one row per task.
			/// </summary>
			internal void ProcessRow(int row)
			{
				for (int x = 0; x < Size; x += Step)
				{
					Vector<float> left = new Vector<float>(Left, row * Size + x);
					Vector<float> right = new Vector<float>(Right, row * Size + x);
					Vector<float> value = Vector.Max(left, right);
					value.CopyTo(Result, row * Size + x);
				}
			}
		}

		private sealed class MinJob
		{
			public float[] Left;

			public int Size;

			public float[] Right;

			public float[] Result;

			public int Step;

			/// <summary>
			/// Lane-wise minimum of the two inputs per element, one row per task.
			/// </summary>
			internal void ProcessRow(int row)
			{
				for (int x = 0; x < Size; x += Step)
				{
					Vector<float> left = new Vector<float>(Left, row * Size + x);
					Vector<float> right = new Vector<float>(Right, row * Size + x);
					Vector<float> value = Vector.Min(left, right);
					value.CopyTo(Result, row * Size + x);
				}
			}
		}

		private sealed class InvertJob
		{
			public float[] Source;

			public int Size;

			public float[] Result;

			public int Step;

			/// <summary>
			/// Writes 1 minus each value, so 0.2 becomes 0.8 and 1.5 becomes −0.5.
			/// </summary>
			internal void ProcessRow(int row)
			{
				for (int x = 0; x < Size; x += Step)
				{
					Vector<float> source = new Vector<float>(Source, row * Size + x);
					Vector<float> value = Vector<float>.One - source;
					value.CopyTo(Result, row * Size + x);
				}
			}
		}

		/// <summary>
		/// Sobel gradient magnitude per cell. Border columns are not written, so they stay 0 in the
		/// freshly allocated Result.
		/// </summary>
		private sealed class GradientJob
		{
			public float[] Source;

			public int Size;

			public float[] Result;

			internal unsafe void ProcessRow(int row)
			{
				fixed (float* source = Source)
				{
					for (int x = 1; x < Size - 1; x++)
					{
						int left = x - 1;
						int right = x + 1;
						if (left < 0)
						{
							left = 0;
						}
						else if (right > Size - 1)
						{
							right = Size - 1;
						}
						int above = row - 1;
						int below = row + 1;
						if (above < 0)
						{
							above = 0;
						}
						else if (below > Size - 1)
						{
							below = Size - 1;
						}
						float topLeft = source[above * Size + left];
						float top = source[above * Size + x];
						float topRight = source[above * Size + right];
						float midLeft = source[row * Size + left];
						float midRight = source[row * Size + right];
						float bottomLeft = source[below * Size + left];
						float bottom = source[below * Size + x];
						float bottomRight = source[below * Size + right];
						Vector2 gradient;
						gradient.X = topRight + midRight + midRight + bottomRight - topLeft - midLeft - midLeft - bottomLeft;
						gradient.Y = topLeft + top + top + topRight - bottomLeft - bottom - bottom - bottomRight;
						Result[Size * row + x] = gradient.Length();
					}
				}
			}
		}

		private sealed class RangeJob
		{
			public float[] Source;

			public int Size;

			public int Step;

			public Vector<float>[] Maxima;

			public Vector<float>[] Minima;

			/// <summary>
			/// Reduces one row to lane-wise maximum and minimum vectors, starting from the extreme
			/// float values; GetRange then folds the rows together.
			/// </summary>
			internal void ProcessRow(int row)
			{
				Vector<float> maximum = new Vector<float>(float.MinValue);
				Vector<float> minimum = new Vector<float>(float.MaxValue);
				for (int x = 0; x < Size; x += Step)
				{
					Vector<float> value = new Vector<float>(Source, row * Size + x);
					maximum = Vector.Max(maximum, value);
					minimum = Vector.Min(minimum, value);
				}
				Maxima[row] = maximum;
				Minima[row] = minimum;
			}
		}

		/// <summary>
		/// Sky color from the last ZJ call, kept so that turning EZ back on can reapply it without
		/// recomputing.
		/// </summary>
		private Vector3 skyTint;

		/// <summary>
		/// Per-cell occlusion, written by the occlusion routines or adopted from the caller's array
		/// in JJ; ShadeRow reads it when QGQ.J holds.
		/// </summary>
		public float[] W;

		public QYJ O;

		/// <summary>
		/// Per-channel extinction from ZJ: a density divided by the fourth power of the scaled
		/// wavelength.
		/// </summary>
		private Vector3 extinction;

		/// <summary>
		/// JJ sets this to 0.15, so the occlusion jobs skip directions whose Z is at or below
		/// −0.15.
		/// </summary>
		private float horizonThreshold;

		/// <summary>
		/// Clamped N·L per cell, written by ShadeDirectRow or SpecularJob.
		/// </summary>
		public float[] M;

		/// <summary>
		/// Grid size as a Fixed, used to wrap sweep coordinates and to place start points on the
		/// far edge; it is reset whenever the grid size changes.
		/// </summary>
		private Fixed gridSize;

		private float[] extraBuffer;

		/// <summary>
		/// Heights that the sweeps and SampleHeight read. QJ and ComputeMultiscaleOcclusion point
		/// it at a reduced level for a while and restore it afterwards.
		/// </summary>
		private float[] heightMap;

		private float heightCeiling;

		private float heightFloor;

		/// <summary>
		/// Main RGB output with three floats per cell, allocated on the first JJ and reused after
		/// that.
		/// </summary>
		public float[] ZY;

		/// <summary>
		/// Largest coordinate SampleHeight accepts; keeping it just below size−1 stops x0+1 and
		/// y0+1 from passing the last cell.
		/// </summary>
		private float maxCoordinate;

		/// <summary>
		/// Per-cell unit normals, rebuilt by every render and swapped for the reduced level's
		/// normals while multiscale occlusion traces.
		/// </summary>
		private Vector3[] normals;

		/// <summary>
		/// Per-cell integer accumulators shared by all sweep threads; the sweeps write them only
		/// through Interlocked.
		/// </summary>
		private int[] hitCounts;

		private ProgressTracker progress;

		/// <summary>
		/// Per-cell shadow fraction from ComputeShadows or QJ; ShadeRow multiplies the direct term
		/// by it when GGQ.J holds.
		/// </summary>
		public float[] PY;

		/// <summary>
		/// Second RGB output holding the specular-blended shading, allocated only when YGQ.J holds.
		/// </summary>
		public float[] OY;

		/// <summary>
		/// Number of directions in the current pass; the Normalize scales divide by it.
		/// </summary>
		private int sampleCount;

		/// <summary>
		/// Specular lobe per cell, written by SpecularJob and blended into OY.
		/// </summary>
		private float[] specular;

		private float sunAzimuth;

		private float sunElevation;

		private Vector3 sunTransmittance;

		/// <summary>
		/// Unit vector pointing toward the sun, with +Z up.
		/// </summary>
		private Vector3 sunDirection;

		/// <summary>
		/// Converts heights into step units along a sweep. It divides by the grid size, so it is
		/// recomputed after every size change.
		/// </summary>
		private float heightScale;

		private static Logger Log;

		private bool physicalSky = true;

		private float specularBlend = 0.1f;

		private float softClipChromacity = 1f;

		private float chappuisAbsorbtion = 0.0025f;

		private float spectrumBlur = 0.2f;

		private bool useDirectLighting = true;

		private bool useAmbientLighting = true;

		private bool useShadows = true;

		private bool useAmbientOcclusion = true;

		private bool autoExposure;

		private int resolution;

		private float defaultColor = 0.5f;

		private float airDensity;

		private int shadowQuality = 5;

		private float sunAngularDiameter = 0.5f;

		private Vector3 ambientColorCustom;

		private Vector3 sunColorCustom;

		private Vector3 ambientColor;

		private Vector3 sunColor;

		private float gamma = 2.2f;

		private float exposure = 1f;

		private bool softClip = true;

		private float sunIntensity;

		private float ambientIntensity;

		private int hybridAOQuality = 3;

		private int hybridAOOctaves = 4;

		private int raytracedAOQuality = 4;

		private float aoBoost = 1f;

		private float compensation;

		private bool shinySurface;

		private Vector3 wavelength;

		private float aerosolsDensity;

		public float SoftClipChromacity
		{
			get
			{
				return softClipChromacity;
			}
			set
			{
				softClipChromacity = value;
			}
		}

		public bool AutoExposure
		{
			get
			{
				return autoExposure;
			}
			set
			{
				autoExposure = value;
			}
		}

		public float ChappuisAbsorbtion
		{
			get
			{
				return chappuisAbsorbtion;
			}
			set
			{
				chappuisAbsorbtion = value;
			}
		}

		public float SpectrumBlur
		{
			get
			{
				return spectrumBlur;
			}
			set
			{
				spectrumBlur = value;
			}
		}

		public bool UseDirectLighting
		{
			get
			{
				return useDirectLighting;
			}
			set
			{
				useDirectLighting = value;
			}
		}

		public bool UseAmbientLighting
		{
			get
			{
				return useAmbientLighting;
			}
			set
			{
				useAmbientLighting = value;
			}
		}

		public bool UseShadows
		{
			get
			{
				return useShadows;
			}
			set
			{
				useShadows = value;
			}
		}

		public bool UseAmbientOcclusion
		{
			get
			{
				return useAmbientOcclusion;
			}
			set
			{
				useAmbientOcclusion = value;
			}
		}

		/// <summary>
		/// Setting this reapplies the sun and sky values at once: the physical pair from the last
		/// ZJ call, or the values from MWQ.J together with half of IWQ.J.
		/// </summary>
		public bool EZ
		{
			get
			{
				return physicalSky;
			}
			set
			{
				physicalSky = value;
				if (physicalSky)
				{
					UWQ.J(this, sunTransmittance);
					SWQ.J(this, skyTint);
				}
				else
				{
					UWQ.J(this, MWQ.J(this));
					SWQ.J(this, IWQ.J(this) * 0.5f);
				}
			}
		}

		public float DefaultColor
		{
			get
			{
				return defaultColor;
			}
			set
			{
				defaultColor = value;
			}
		}

		public QYJ CZ
		{
			get
			{
				return O;
			}
			set
			{
				O = value;
			}
		}

		public int Resolution
		{
			get
			{
				return resolution;
			}
			private set
			{
				resolution = value;
			}
		}

		public int ShadowQuality
		{
			get
			{
				return shadowQuality;
			}
			set
			{
				shadowQuality = value;
			}
		}

		public float SunAngularDiameter
		{
			get
			{
				return sunAngularDiameter;
			}
			set
			{
				sunAngularDiameter = value;
			}
		}

		public float AirDensity
		{
			get
			{
				return airDensity;
			}
			set
			{
				airDensity = value;
			}
		}

		public Vector3 AmbientColorCustom
		{
			get
			{
				return ambientColorCustom;
			}
			set
			{
				ambientColorCustom = value;
			}
		}

		public Vector3 SunColorCustom
		{
			get
			{
				return sunColorCustom;
			}
			set
			{
				sunColorCustom = value;
			}
		}

		public Vector3 AmbientColor
		{
			get
			{
				return ambientColor;
			}
			private set
			{
				ambientColor = value;
			}
		}

		public Vector3 SunColor
		{
			get
			{
				return sunColor;
			}
			private set
			{
				sunColor = value;
			}
		}

		public float Gamma
		{
			get
			{
				return gamma;
			}
			set
			{
				gamma = value;
			}
		}

		public float Exposure
		{
			get
			{
				return exposure;
			}
			set
			{
				exposure = value;
			}
		}

		public bool SoftClip
		{
			get
			{
				return softClip;
			}
			set
			{
				softClip = value;
			}
		}

		public float SunIntensity
		{
			get
			{
				return sunIntensity;
			}
			set
			{
				sunIntensity = value;
			}
		}

		public float AmbientIntensity
		{
			get
			{
				return ambientIntensity;
			}
			set
			{
				ambientIntensity = value;
			}
		}

		public int HybridAOQuality
		{
			get
			{
				return hybridAOQuality;
			}
			set
			{
				hybridAOQuality = value;
			}
		}

		public int HybridAOOctaves
		{
			get
			{
				return hybridAOOctaves;
			}
			set
			{
				hybridAOOctaves = value;
			}
		}

		public int RaytracedAOQuality
		{
			get
			{
				return raytracedAOQuality;
			}
			set
			{
				raytracedAOQuality = value;
			}
		}

		public float AOBoost
		{
			get
			{
				return aoBoost;
			}
			set
			{
				aoBoost = value;
			}
		}

		public float Compensation
		{
			get
			{
				return compensation;
			}
			set
			{
				compensation = value;
			}
		}

		public bool ShinySurface
		{
			get
			{
				return shinySurface;
			}
			set
			{
				shinySurface = value;
			}
		}

		public Vector3 Wavelength
		{
			get
			{
				return wavelength;
			}
			set
			{
				wavelength = value;
			}
		}

		public float AerosolsDensity
		{
			get
			{
				return aerosolsDensity;
			}
			set
			{
				aerosolsDensity = value;
			}
		}

		static WZJ()
		{
			Log = LogManager.GetCurrentClassLogger();
		}

		/// <summary>
		/// Creates the tracker first and then sets the size and model parameters. ZJ runs last,
		/// with azimuth 0 and elevation 10, so the sun direction, transmittance and sky tint exist
		/// before any render.
		/// </summary>
		public WZJ(int resolution)
		{
			progress = new ProgressTracker();
			BWQ.J(this, resolution);
			Log.Trace("Lighting: " + resolution);
			KYQ.O(this, 0.01f);
			VYQ.O(this, 0.05f);
			LWQ.J(this, new Vector3(650f, 550f, 450f));
			FWQ.W(this, new Vector3(0.5f, 0.9f, 1f));
			TWQ.W(this, new Vector3(1f, 0.8f, 0.6f));
			sunElevation = 10f;
			sunAzimuth = 0f;
			ZJ(sunAzimuth, sunElevation);
		}

		/// <summary>
		/// Passes a fraction h=HWQ.J(this) of each channel into its neighbours. Each input
		/// channel's weights sum to 1, so energy is kept: (1,0,0) with h 0.2 becomes (0.8,0.2,0).
		/// </summary>
		private Vector3 BlurSpectrum(Vector3 color)
		{
			return new Vector3(color.X * (1f - HWQ.J(this)) + color.Y * HWQ.J(this), color.X * HWQ.J(this) + color.Y * (1f - 2f * HWQ.J(this)) + color.Z * HWQ.J(this), color.Y * HWQ.J(this) + color.Z * (1f - HWQ.J(this)));
		}

		public static void NJ(float latitude, float day, out float azimuth, out float elevation)
		{
			// Splits a fractional day into a whole day and an hour: 172.75 becomes day 172 at hour
			// 18.
			NJ(latitude, (int)day, (day - (float)(int)day) * 24f, out azimuth, out elevation);
		}

		public static void NJ(float latitude, int day, float hour, out float azimuth, out float elevation)
		{
			float degreesToRadians = 0.017453292f;
			float latitudeRadians = latitude * degreesToRadians;
			// Declination is 23.45°·sin(360/365·(284+day)); 0.98630136 is 360/365.
			float declination = 23.45f * (float)Math.Sin(0.98630136f * (float)(284 + day) * degreesToRadians) * degreesToRadians;
			float hourAngle = 15f * (hour - 12f);
			float hourAngleRadians = hourAngle * degreesToRadians;
			// Elevation comes from the spherical altitude formula. At latitude 0, day 80 and noon,
			// the declination is about −0.40° and the elevation about 89.6°.
			float elevationRadians = (float)Math.Asin(Math.Sin(declination) * Math.Sin(latitudeRadians) + Math.Cos(declination) * Math.Cos(latitudeRadians) * Math.Cos(hourAngleRadians));
			elevation = elevationRadians / degreesToRadians;
			if (hourAngle == 0f)
			{
				// At exactly noon the azimuth is set to 180 without evaluating acos.
				azimuth = 180f;
				return;
			}
			// acos only yields 0–180°, so hours after noon (positive hour angle) are mirrored to
			// 360 minus that angle.
			float azimuthRadians = (float)Math.Acos((Math.Sin(declination) * Math.Cos(latitudeRadians) - Math.Cos(declination) * Math.Sin(latitudeRadians) * Math.Cos(hourAngleRadians)) / Math.Cos(elevationRadians));
			azimuth = azimuthRadians / degreesToRadians;
			if (hourAngle > 0f)
			{
				azimuth = 360f - azimuth;
			}
		}

		/// <summary>
		/// Azimuth 0 points along −Y and 90 along +X. Z starts as tan(elevation) and after
		/// normalizing equals sin(elevation), so 45° gives Z≈0.707. At 90° the tangent would be
		/// infinite, hence the clamp in ZJ.
		/// </summary>
		private Vector3 GetSunDirection(float azimuth, float elevation)
		{
			return Vector3.Normalize(new Vector3((float)Math.Sin(0.0174532925199433 * (double)azimuth), 0f - (float)Math.Cos(0.0174532925199433 * (double)azimuth), (float)Math.Tan(0.0174532925199433 * (double)elevation)));
		}

		public void ZJ(float azimuth, float elevation)
		{
			sunAzimuth = azimuth;
			// Keeps GetSunDirection away from tan(90°).
			if (elevation == 90f)
			{
				elevation = 89.99999f;
			}
			sunElevation = elevation;
			sunDirection = GetSunDirection(sunAzimuth, sunElevation);
			Vector3 density = new Vector3(CWQ.J(this));
			Vector3 wavelengths = NGQ.J(this) * 0.001f;
			wavelengths *= wavelengths;
			wavelengths *= wavelengths;
			// Fourth-power law: a wavelength component of 650 becomes 0.65 and then 0.65⁴≈0.1785,
			// so that channel's extinction is the density divided by 0.1785; shorter wavelengths
			// get larger extinction.
			extinction = density / wavelengths;
			float sine = (float)Math.Sin(0.0174532925199433 * (double)sunElevation);
			// Air mass from the sine of the sun's elevation: about 1 at the zenith and 1/0.025=40
			// at the horizon.
			float airMass = 1f / (sine + 0.025f * (float)Math.Exp(-11.0 * (double)sine));
			// Above 10 the air mass is compressed with tanh. The horizon value 40 becomes about
			// 10+64·tanh(30/64)≈38.0, and the 0.6 factor below brings it to about 22.8.
			airMass = ((!(airMass > 10f)) ? airMass : (10f + 64f * (float)Math.Tanh((double)((airMass - 10f) / 64f))));
			airMass *= 0.6f;
			// Per-channel Beer-Lambert transmittance along that path.
			sunTransmittance = new Vector3((float)Math.Exp(-airMass * extinction.X), (float)Math.Exp(-airMass * extinction.Y), (float)Math.Exp(-airMass * extinction.Z));
			float third = 1f / 3f;
			float twoThirds = 2f / 3f;
			float aerosolFactor = 0.75f;
			float fourPi = 12.566371f;
			// Path length for sky light: the sun's sine is averaged with 0.707 before the same
			// air-mass form, on top of a base of 2.
			float skyMass = 2f + 4f / ((0.707f + sine) * 0.5f + 0.05f * (float)Math.Exp(-11.0 * (0.707f + sine) * 0.5));
			// Ozone absorption hits the first channel at 0.85 of the rate of the second and leaves
			// the third untouched, for both the sky path and the sun path.
			Vector3 skyOzone = new Vector3((float)Math.Exp(-XWQ.J(this) * 0.85f * (skyMass + airMass)), (float)Math.Exp(-XWQ.J(this) * (skyMass + airMass)), 1f);
			Vector3 sunOzone = new Vector3((float)Math.Exp(-XWQ.J(this) * 0.85f * airMass), (float)Math.Exp(-XWQ.J(this) * airMass), 1f);
			sunTransmittance *= sunOzone;
			float densityRatio = CWQ.J(this) / 0.08f;
			// The sky path shortens as density grows relative to 0.08.
			skyMass = 1.2f * skyMass / (1f + skyMass * densityRatio);
			float unusedAlbedo = 1f - aerosolFactor * EWQ.J(this);
			Vector3 transmitted = new Vector3((float)Math.Exp(-0.5f * skyMass * (extinction.X + aerosolFactor * EWQ.J(this))), (float)Math.Exp(-0.5f * skyMass * (extinction.Y + aerosolFactor * EWQ.J(this))), (float)Math.Exp(-0.5f * skyMass * (extinction.Z + aerosolFactor * EWQ.J(this))));
			// The single-scattered part is the light the path removes; the multiple-scattering
			// term is proportional to extinction plus the aerosol share and is damped by
			// exp(−skyMass/3).
			Vector3 scattered = Vector3.One - transmitted;
			Vector3 multiple = scattered * (extinction + new Vector3(aerosolFactor * EWQ.J(this))) * new Vector3(fourPi);
			multiple *= new Vector3((float)Math.Exp(-skyMass * third));
			Vector3 sky = scattered + multiple;
			sky *= new Vector3((float)Math.Exp(-twoThirds * skyMass * extinction.X), (float)Math.Exp(-twoThirds * skyMass * extinction.Y), (float)Math.Exp(-twoThirds * skyMass * extinction.Z));
			sky *= skyOzone;
			if (sunTransmittance.X != 0f)
			{
				// Normalizes so the sun color's first channel is exactly 1; the guard skips the
				// division when that channel has underflowed to zero.
				sunTransmittance /= sunTransmittance.X;
			}
			float brightest = Math.Max(sky.X, Math.Max(sky.Y, sky.Z));
			if (brightest != 0f)
			{
				// Scales the sky so its brightest channel is 1 before the overall brightness
				// factor is applied.
				sky /= brightest;
			}
			// Overall sky brightness falls toward the horizon through the same air-mass form, and
			// also falls as the aerosol density rises.
			sky *= (float)Math.Exp(-0.055f * (1f / (sine + 0.12f * (float)Math.Exp(-11.0 * (double)sine))) + 0.005f - aerosolFactor * EWQ.J(this) * 2f);
			skyTint = sky;
			// Physical values are applied only while physicalSky is set; skyTint stays stored
			// either way so EZ can switch over later.
			if (physicalSky)
			{
				UWQ.J(this, sunTransmittance);
				SWQ.J(this, sky);
			}
			else
			{
				UWQ.J(this, MWQ.J(this));
				SWQ.J(this, IWQ.J(this));
			}
			SWQ.J(this, DWQ.J(this) * 0.42f);
		}

		/// <summary>
		/// Same render, then hands W back, so the caller can pass the occlusion into the next call
		/// and skip tracing it again.
		/// </summary>
		public void JJ(float[] heights, float[] colors, ref float[] occlusion)
		{
			JJ(heights, colors, occlusion);
			occlusion = this.W;
		}

		public void JJ(float[] heights, float[] colors, float[] occlusion = null)
		{
			ShadeJob shadeJob = new ShadeJob
			{
				Owner = this,
				Colors = colors
			};
			// Budgets progress before any work starts: one unit for direct light, one per shadow
			// sample, the occlusion share and four units for shading.
			progress.Reset();
			if (RGQ.J(this))
			{
				progress.AddWork(Fixed.One);
				if (GGQ.J(this))
				{
					progress.AddWork(JGQ.J(GetShadowSampleCount(TGQ.J(this))));
				}
			}
			// Occlusion is budgeted only when it will be traced, which happens when the caller's
			// array is missing or its length is not size².
			if (WGQ.J(this) && QGQ.J(this) && (occlusion == null || occlusion.Length != IYQ.O(this) * IYQ.O(this)))
			{
				int sampleResolution = 0;
				float weight = 1f;
				switch (O)
				{
				case QYJ.N:
					sampleResolution = AGQ.J(this);
					weight = 1f;
					break;
				case QYJ.J:
					progress.AddWork(JGQ.J(8));
					sampleResolution = KGQ.J(this);
					// Multiscale work shrinks by a factor of 4 per halving: with 4 octaves the
					// weight is (1/8)²=1/64, the same value MultiscaleOcclusionJob.Weight ends
					// with.
					weight = ((VGQ.J(this) <= 1) ? 1f : (1f / (float)(1 << VGQ.J(this) - 1)));
					weight *= weight;
					break;
				}
				progress.AddWork(OGQ.J(VZJ.N(sampleResolution) * weight));
			}
			progress.AddWork(JGQ.J(4));
			// FQ moves size−1 one float toward 0. For 1024 cells this gives 1022.99994, so
			// SampleHeight's x0 tops out at 1022 and x1 at 1023.
			maxCoordinate = FQ(IYQ.O(this) - 1, 0f);
			heightScale = WMJ.J(GMJ.J(VMJ.J())) / (RMJ.J(GMJ.J(VMJ.J())) * (float)IYQ.O(this));
			horizonThreshold = 0.15f;
			heightMap = heights;
			// Output buffers are allocated once and reused by later renders.
			if (ZY == null)
			{
				ZY = new float[IYQ.O(this) * IYQ.O(this) * 3];
			}
			if (OY == null && YGQ.J(this))
			{
				OY = new float[IYQ.O(this) * IYQ.O(this) * 3];
			}
			// Normals are needed before direct light, specular and occlusion, since all three read
			// them.
			normals = ComputeNormals(heights);
			if (RGQ.J(this))
			{
				if (!YGQ.J(this))
				{
					ComputeDirectLighting();
				}
				else
				{
					ComputeDirectAndSpecular();
				}
				progress.Advance(Fixed.One);
				if (GGQ.J(this))
				{
					// Shadows run after direct light and fill PY, which ShadeRow reads.
					ComputeShadows();
				}
			}
			if (WGQ.J(this) && QGQ.J(this))
			{
				// A caller-supplied array of exactly size² cells becomes W, and tracing is
				// skipped.
				if (occlusion == null || occlusion.Length != IYQ.O(this) * IYQ.O(this))
				{
					switch (O)
					{
					case QYJ.N:
						ComputeAmbientOcclusion();
						break;
					case QYJ.J:
						ComputeMultiscaleOcclusion();
						break;
					}
					occlusion = this.W;
				}
				else
				{
					this.W = occlusion;
				}
			}
			// One slot per row, so each ShadeRow task accumulates its sums without contention.
			shadeJob.LuminanceSquares = new double[IYQ.O(this)];
			shadeJob.LuminanceSums = new double[IYQ.O(this)];
			shadeJob.SpecularLuminanceSquares = new double[IYQ.O(this)];
			shadeJob.SpecularLuminanceSums = new double[IYQ.O(this)];
			// Shading starts only after every lighting array above is complete.
			Parallel.For(0, IYQ.O(this), new Action<int>(shadeJob.ShadeRow));
			progress.Advance(JGQ.J(4));
			if (ZGQ.J(this))
			{
				ExposureJob exposureJob = new ExposureJob
				{
					Shade = shadeJob
				};
				double luminanceSquares = 0.0;
				double luminanceSum = 0.0;
				double specularSquares = 0.0;
				double specularSum = 0.0;
				// Row sums are folded together in row order on one thread.
				for (int i = 0; i < IYQ.O(this); i++)
				{
					luminanceSquares += exposureJob.Shade.LuminanceSquares[i];
					luminanceSum += exposureJob.Shade.LuminanceSums[i];
					if (YGQ.J(this))
					{
						specularSquares += exposureJob.Shade.SpecularLuminanceSquares[i];
						specularSum += exposureJob.Shade.SpecularLuminanceSums[i];
					}
				}
				// Exposure maps the luminance-weighted mean (Σl²/Σl) to 0.45. If every pixel is
				// black the sum is 0, and the scale stays 1.
				exposureJob.Scale = luminanceSum != 0 ? (float)(0.45 / (luminanceSquares / luminanceSum)) : 1f;
				// Two cells of luminance 0.2 and 0.6 give Σl²/Σl=0.4/0.8=0.5 and a scale of 0.9.
				// The specular output gets its own factor from its own sums.
				exposureJob.SpecularScale = specularSum != 0 ? (float)(0.45 / (specularSquares / specularSum)) : 1f;
				Parallel.For(0, IYQ.O(this), new Action<int>(exposureJob.ApplyRow));
			}
			progress.Finish();
		}

		/// <summary>
		/// Accumulates sun exposure over a span of days at the given latitude into PY. It traces on
		/// a grid half the current size and expands the result back to full size.
		/// </summary>
		public void QJ(float[] heights, int startDay, int endDay, float latitude, float azimuthOffset)
		{
			SeasonalShadowJob job = new SeasonalShadowJob
			{
				Owner = this
			};
			maxCoordinate = FQ(IYQ.O(this) - 1, 0f);
			heightScale = WMJ.J(GMJ.J(VMJ.J())) / (RMJ.J(GMJ.J(VMJ.J())) * (float)IYQ.O(this));
			progress.Reset();
			heightMap = heights;
			if (startDay > endDay)
			{
				// A span that crosses the year end wraps around: days 350 to 10 become 350 to 375.
				endDay += 365;
			}
			sampleCount = endDay - startDay + 1;
			// The sample count levels off near 2000: one day gives 666, and 365 days give 1989.
			sampleCount = (int)(2000f * (float)sampleCount / (float)(2 + sampleCount));
			job.Directions = new Vector3[sampleCount];
			job.Weights = new float[sampleCount];
			float redWavelength = 0.001f * 650f;
			redWavelength *= redWavelength;
			redWavelength *= redWavelength;
			float redExtinction = CWQ.J(this) / redWavelength;
			Random random = new Random();
			float jitter = 0.5f;
			progress.AddWork(JGQ.J(sampleCount));
			for (int i = 0; i < sampleCount; i++)
			{
				// Each jitter averages a fresh random value with the previous one, which keeps it
				// in [0,1) and correlates neighbouring samples.
				jitter = ((float)random.NextDouble() + jitter) * 0.5f;
				float elevation;
				float azimuth;
				// The fractional day goes to the float NJ overload, so its fraction becomes the
				// hour; samples spread evenly over the whole span.
				NJ(latitude, startDay + (endDay - startDay + 1) * ((float)i + jitter) / (float)sampleCount, out azimuth, out elevation);
				job.Directions[i] = GetSunDirection(azimuth + azimuthOffset, elevation);
				float sine = (float)Math.Sin(0.0174532925199433 * (double)elevation);
				// Elevations below the horizon are clamped to sine 0, which gives an air mass of
				// 40 and so a very small weight.
				sine = Math.Max(sine, 0f);
				float airMass = 1f / (sine + 0.025f * (float)Math.Exp(-11.0 * (double)sine));
				// The weight is the transmittance at 650 along that path, so samples with a low
				// sun count for less.
				job.Weights[i] = (float)Math.Exp(-airMass * redExtinction);
			}
			job.Offset = new Vector2(0.5f, 0.5f);
			float[] originalHeights = heightMap;
			FZJ level = new FZJ(heightMap, (Vector3[])null, IYQ.O(this));
			// BWQ.J receives half the current size here and double it later on. maxCoordinate,
			// heightScale and gridSize are recomputed after each of these calls.
			BWQ.J(this, IYQ.O(this) >> 1);
			level = new FZJ(level);
			level.U();
			maxCoordinate = FQ(IYQ.O(this) - 1, 0f);
			heightScale = WMJ.J(GMJ.J(VMJ.J())) / (RMJ.J(GMJ.J(VMJ.J())) * (float)IYQ.O(this));
			heightMap = level.W;
			PY = new float[IYQ.O(this) * IYQ.O(this)];
			normals = ComputeNormals(heightMap);
			hitCounts = new int[IYQ.O(this) * IYQ.O(this)];
			// A hit at weight 1 and dot 1 adds 4 per sample after the 65536 division, so a cell
			// hit that way by every sample ends at 4·0.67=2.68.
			job.Scale = 0.67f / ((float)sampleCount * 65536f);
			gridSize = JGQ.J(IYQ.O(this));
			heightMap = level.W;
			// Directions run in parallel and share hitCounts through Interlocked.
			Parallel.For(0, sampleCount, new Action<int>(job.TraceDirection));
			Parallel.For(0, hitCounts.Length, new Action<int>(job.Normalize));
			level.S = PY;
			BWQ.J(this, IYQ.O(this) << 1);
			level.D();
			level = level.J;
			// PY ends as the blurred level.S, taken after the level calls bring it back toward
			// full size.
			PY = Blur(level.S, IYQ.O(this));
			// Restores the full-size heights, then recomputes the values that depend on the grid
			// size.
			heightMap = originalHeights;
			maxCoordinate = FQ(IYQ.O(this) - 1, 0f);
			heightScale = WMJ.J(GMJ.J(VMJ.J())) / (RMJ.J(GMJ.J(VMJ.J())) * (float)IYQ.O(this));
			progress.Finish();
		}

		/// <summary>
		/// Occlusion on the current grid: VZJ.J supplies the directions, every direction sweeps the
		/// whole grid, and Normalize fills W.
		/// </summary>
		private void ComputeAmbientOcclusion()
		{
			OcclusionJob job = new OcclusionJob
			{
				Owner = this
			};
			gridSize = JGQ.J(IYQ.O(this));
			int sampleResolution = AGQ.J(this);
			job.Directions = VZJ.J(sampleResolution);
			int directionCount = job.Directions.Length;
			// An offset of 0.5 starts each sweep line at a cell centre.
			job.Offset = new Vector2(0.5f);
			W = new float[IYQ.O(this) * IYQ.O(this)];
			hitCounts = new int[IYQ.O(this) * IYQ.O(this)];
			sampleCount = directionCount;
			job.Scale = 1f / ((float)sampleCount * 65536f);
			Parallel.For(0, directionCount, new Action<int>(job.TraceDirection));
			Parallel.For(0, hitCounts.Length, new Action<int>(job.Normalize));
		}

		/// <summary>
		/// Halves the grid octaves−1 times through FZJ levels, traces occlusion once on the
		/// smallest level, then walks the levels back up so W returns at full size. heightMap and
		/// normals point at the small level while tracing and are restored before returning.
		/// </summary>
		private void ComputeMultiscaleOcclusion()
		{
			MultiscaleOcclusionJob job = new MultiscaleOcclusionJob
			{
				Owner = this
			};
			int sampleResolution = KGQ.J(this);
			job.Directions = VZJ.J(sampleResolution);
			int directionCount = job.Directions.Length;
			job.Offset = new Vector2(0.5f);
			int octaves = VGQ.J(this);
			sampleCount = directionCount;
			float[] originalHeights = heightMap;
			Vector3[] originalNormals = normals;
			job.Level = new FZJ(heightMap, normals, IYQ.O(this));
			float weight = 1f;
			for (int i = 1; i < octaves; i++)
			{
				BWQ.J(this, IYQ.O(this) >> 1);
				job.Level = new FZJ(job.Level);
				job.Level.U();
				weight *= 0.25f;
			}
			progress.Advance(JGQ.J(3));
			job.Weight = new Fixed(weight);
			heightMap = job.Level.W;
			// Normals must match the reduced heights, because TraceOcclusionLine indexes both with
			// the same cell index.
			normals = ComputeNormals(heightMap);
			gridSize = JGQ.J(IYQ.O(this));
			progress.Advance(JGQ.J(1));
			Parallel.For(0, IYQ.O(this), new Action<int>(job.CopyNormalZ));
			progress.Advance(JGQ.J(2));
			W = new float[IYQ.O(this) * IYQ.O(this)];
			heightScale = WMJ.J(GMJ.J(VMJ.J())) / (RMJ.J(GMJ.J(VMJ.J())) * (float)IYQ.O(this));
			maxCoordinate = FQ(IYQ.O(this) - 1, 0f);
			hitCounts = new int[IYQ.O(this) * IYQ.O(this)];
			sampleCount = directionCount;
			job.Scale = 1f / ((float)sampleCount * 65536f);
			Parallel.For(0, directionCount, new Action<int>(job.TraceDirection));
			Parallel.For(0, hitCounts.Length, new Action<int>(job.Normalize));
			progress.Advance(JGQ.J(2));
			// The coarse occlusion and its heights are handed to the level before the walk back
			// up.
			job.Level.S = W;
			job.Level.O = job.Level.W;
			for (int i = 1; i < octaves; i++)
			{
				BWQ.J(this, IYQ.O(this) << 1);
				job.Level.QY();
				job.Level = job.Level.J;
			}
			progress.Advance(JGQ.J(2));
			// The originals are restored before maxCoordinate and heightScale are recomputed, so
			// both match the full grid again.
			heightMap = originalHeights;
			normals = originalNormals;
			W = job.Level.S;
			maxCoordinate = FQ(IYQ.O(this) - 1, 0f);
			heightScale = WMJ.J(GMJ.J(VMJ.J())) / (RMJ.J(GMJ.J(VMJ.J())) * (float)IYQ.O(this));
		}

		/// <summary>
		/// Builds W without tracing. FJJ.U is run on the heights four times, with parameters of
		/// 0.1%, 0.4%, 1.6% and 6.4% of the size; the results are averaged at 0.25 each, and Detail
		/// is the height minus that average.
		/// </summary>
		private void ComputeCavityOcclusion()
		{
			CavityJob job = new CavityJob
			{
				Owner = this
			};
			if (W == null)
			{
				W = new float[IYQ.O(this) * IYQ.O(this)];
			}
			FJJ blur = new FJJ();
			float[] small = blur.U(heightMap, IYQ.O(this), (float)IYQ.O(this) * 0.001f, 3);
			float[] medium = blur.U(heightMap, IYQ.O(this), (float)IYQ.O(this) * 0.004f, 3);
			float[] large = blur.U(heightMap, IYQ.O(this), (float)IYQ.O(this) * 0.016f, 3);
			float[] huge = blur.U(heightMap, IYQ.O(this), (float)IYQ.O(this) * 0.064f, 3);
			small = Scale(small, 0.25f, IYQ.O(this));
			medium = Scale(medium, 0.25f, IYQ.O(this));
			large = Scale(large, 0.25f, IYQ.O(this));
			huge = Scale(huge, 0.25f, IYQ.O(this));
			float[] combined = Add(small, medium, IYQ.O(this));
			large = Add(large, huge, IYQ.O(this));
			combined = Add(combined, large, IYQ.O(this));
			job.Detail = Subtract(heightMap, combined, IYQ.O(this));
			job.Strength = 50f * RMJ.J(GMJ.J(VMJ.J())) / WMJ.J(GMJ.J(VMJ.J()));
			job.Slopes = new float[IYQ.O(this) * IYQ.O(this)];
			Parallel.For(0, IYQ.O(this), new Action<int>(job.ComputeSlopeRow));
			// Runs only after every slope row has finished, because each occlusion row reads
			// Slopes.
			Parallel.For(0, IYQ.O(this), new Action<int>(job.ComputeOcclusionRow));
		}

		private void ComputeDirectLighting()
		{
			// M is allocated once and reused by later renders.
			if (M == null)
			{
				M = new float[IYQ.O(this) * IYQ.O(this)];
			}
			Parallel.For(0, IYQ.O(this), new Action<int>(ShadeDirectRow));
		}

		private void ComputeDirectAndSpecular()
		{
			SpecularJob job = new SpecularJob
			{
				Owner = this
			};
			Vector3 up = new Vector3(0f, 0f, 1f);
			if (M == null)
			{
				M = new float[IYQ.O(this) * IYQ.O(this)];
			}
			if (specular == null)
			{
				specular = new float[IYQ.O(this) * IYQ.O(this)];
			}
			if (extraBuffer == null)
			{
				extraBuffer = new float[IYQ.O(this) * IYQ.O(this)];
			}
			// Half vector between the sun and straight up: a sun at 45° elevation gives a half
			// vector tilted about 22.5° from vertical.
			job.HalfVector = Vector3.Normalize(sunDirection + up);
			Parallel.For(0, IYQ.O(this), new Action<int>(job.ShadeRow));
		}

		/// <summary>
		/// A non-negative input is a ring count: one centre sample plus 6k samples on ring k, or
		/// 1+3r(r+1) in all, so 5 rings give 91. A negative input names a fixed pattern with that
		/// many samples.
		/// </summary>
		private int GetShadowSampleCount(int rings)
		{
			if (rings >= 0)
			{
				return 1 + 3 * (1 + rings) * rings;
			}
			return -rings;
		}

		private void ComputeShadows()
		{
			ShadowJob job = new ShadowJob
			{
				Owner = this
			};
			switch (TGQ.J(this))
			{
			case -8:
			{
				sampleCount = 8;
				// Eight start offsets in sixteenths, where each x and each y value appears once,
				// so both axes are stratified; every sample uses the sun direction itself.
				Vector2[] offsets8 = new Vector2[8]
				{
					new Vector2(0.0625f, 0.3125f),
					new Vector2(0.1875f, 0.5625f),
					new Vector2(0.3125f, 0.1875f),
					new Vector2(0.4375f, 0.9375f),
					new Vector2(0.5625f, 0.0625f),
					new Vector2(0.6875f, 0.8125f),
					new Vector2(0.8125f, 0.4375f),
					new Vector2(0.9375f, 0.6875f)
				};
				job.Offsets = offsets8;
				job.Directions = new Vector3[sampleCount];
				for (int i = 0; i < sampleCount; i++)
				{
					job.Directions[i] = sunDirection;
				}
				break;
			}
			case -4:
			{
				sampleCount = 4;
				// Four start offsets in eighths, where each x and each y value appears once; every
				// sample uses the sun direction itself.
				Vector2[] offsets4 = new Vector2[4]
				{
					new Vector2(0.625f, 0.125f),
					new Vector2(0.125f, 0.375f),
					new Vector2(0.875f, 0.625f),
					new Vector2(0.375f, 0.875f)
				};
				job.Offsets = offsets4;
				job.Directions = new Vector3[sampleCount];
				for (int j = 0; j < sampleCount; j++)
				{
					job.Directions[j] = sunDirection;
				}
				break;
			}
			default:
			{
				sampleCount = GetShadowSampleCount(TGQ.J(this));
				// The spread is tan(90°−d/2) with d from FGQ.J. A disk of radius 1 added to
				// sunDirection·spread then spans an angular radius of d/2: d=0.5 gives a spread of
				// about 229.2, and d=0 gives a huge spread that collapses every sample onto the
				// sun direction.
				float spread = ((!(FGQ.J(this) == 0f)) ? ((float)Math.Tan((180.0 - (double)FGQ.J(this)) * 0.00872664625997165)) : 1E+19f);
				job.Directions = new Vector3[sampleCount];
				job.Offsets = new Vector2[sampleCount];
				// right and up span the plane perpendicular to the sun, where the sample disk is
				// laid out.
				Vector3 right = Vector3.Cross(sunDirection, Vector3.UnitZ);
				right = Vector3.Normalize(right);
				Vector3 up = Vector3.Cross(sunDirection, right);
				up = Vector3.Normalize(up);
				Random random = new Random();
				int index = 0;
				job.Offsets[index] = new Vector2(0.5f);
				job.Directions[index] = sunDirection;
				index++;
				int rings = TGQ.J(this);
				for (int k = 1; k <= rings; k++)
				{
					for (int l = 0; l < 6 * k; l++)
					{
						// Ring k holds 6k samples at evenly spaced angles, each jittered forward
						// by up to 0.6 of its slot.
						float angle = ((float)l + 0.6f * (float)random.NextDouble()) / (float)k * ((float)Math.PI / 3f);
						// Ring k sits at radius k/rings in the disk, so the outermost ring reaches
						// the full radius.
						Vector3 direction = right * k * (float)Math.Cos(angle) / rings + up * k * (float)Math.Sin(angle) / rings;
						Vector2 circle = new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle));
						// The same angle also picks the sub-cell start offset: the circle point is
						// pushed out to the square's edge, rotated by about 26.6° and placed
						// around 0.5.
						job.Offsets[index] = Rotate(ToSquare(circle)) * 0.5f + new Vector2(0.5f);
						direction += sunDirection * spread;
						job.Directions[index++] = Vector3.Normalize(direction);
					}
				}
				break;
			}
			}
			PY = new float[IYQ.O(this) * IYQ.O(this)];
			hitCounts = new int[IYQ.O(this) * IYQ.O(this)];
			job.Scale = 1f / (float)sampleCount;
			gridSize = JGQ.J(IYQ.O(this));
			// With at least one direction per core, whole directions run in parallel. With fewer,
			// every line of every direction is queued as a separate ray so all cores stay busy.
			if (sampleCount >= Environment.ProcessorCount)
			{
				Parallel.For(0, sampleCount, new Action<int>(job.TraceDirection));
			}
			else
			{
				ShadowRayJob rayJob = new ShadowRayJob
				{
					Shadow = job,
					Rays = new List<ShadowRay>()
				};
				for (int m = 0; m < sampleCount; m++)
				{
					CollectShadowRays(rayJob.Shadow.Directions[m], rayJob.Shadow.Offsets[m], ref rayJob.Rays);
				}
				Parallel.For(0, rayJob.Rays.Count, new Action<int>(rayJob.TraceRay));
			}
			Parallel.For(0, hitCounts.Length, new Action<int>(job.Normalize));
		}

		/// <summary>
		/// Marches from position one cell per step along the dominant horizontal axis and returns 0
		/// at the first sample whose height is above the ray, or 1 otherwise. The step count is the
		/// smaller of the distance to the grid edge and the number of steps before the ray passes
		/// heightCeiling.
		/// </summary>
		private unsafe float TraceRay(Vector3 direction, Vector3 position, float* heights)
		{
			Vector3 step = direction;
			Vector3 magnitude = Vector3.Abs(direction);
			step = ((!(magnitude.X > magnitude.Y)) ? (step / magnitude.Y) : (step / magnitude.X));
			int steps;
			if (step.X > 0f)
			{
				steps = IYQ.O(this) - (int)position.X - 1;
			}
			else
			{
				int column = (int)position.X;
				steps = column - 1;
			}
			if (step.Y > 0f)
			{
				steps = Math.Min(steps, IYQ.O(this) - (int)position.Y - 1);
			}
			else
			{
				int row = (int)position.Y;
				steps = Math.Min(steps, row - 1);
			}
			step.Z *= heightScale;
			steps = Math.Min(steps, (int)((heightCeiling - position.Z) / step.Z));
			for (; steps > 0; steps--)
			{
				position += step;
				if (heights[(int)position.Y * IYQ.O(this) + (int)position.X] > position.Z)
				{
					return 0f;
				}
			}
			return 1f;
		}

		/// <summary>
		/// Same march with bilinear heights from SampleHeight, plus an explicit bounds check that
		/// returns 1 once the ray leaves the grid.
		/// </summary>
		private unsafe float TraceRayInterpolated(Vector3 direction, Vector3 position, float* heights)
		{
			Vector3 step = direction;
			Vector3 magnitude = Vector3.Abs(direction);
			step = ((!(magnitude.X > magnitude.Y)) ? (step / magnitude.Y) : (step / magnitude.X));
			int steps;
			if (step.X > 0f)
			{
				steps = IYQ.O(this) - (int)position.X - 1;
			}
			else
			{
				int column = (int)position.X;
				steps = column - 1;
			}
			if (step.Y > 0f)
			{
				steps = Math.Min(steps, IYQ.O(this) - (int)position.Y - 1);
			}
			else
			{
				int row = (int)position.Y;
				steps = Math.Min(steps, row - 1);
			}
			step.Z *= heightScale;
			steps = Math.Min(steps, (int)((heightCeiling - position.Z) / step.Z));
			for (; steps > 0; steps--)
			{
				position += step;
				if (position.X < 0f || position.Y < 0f || position.X >= (float)IYQ.O(this) || position.Y >= (float)IYQ.O(this))
				{
					return 1f;
				}
				if (SampleHeight(position.X, position.Y) > position.Z)
				{
					return 0f;
				}
			}
			return 1f;
		}

		/// <summary>
		/// Sweeps the whole grid for one direction. The step points away from the light and is
		/// normalized so the dominant horizontal axis moves exactly one cell; one line starts from
		/// each cell along the edge the step enters from, and lines moving in the negative
		/// direction start from the far edge.
		/// </summary>
		private void CastShadowSweep(Vector3 direction, Vector2 offset)
		{
			Fixed startX = OGQ.J(offset.X);
			Fixed startY = OGQ.J(offset.Y);
			Vector3 step = -direction;
			step.Z *= heightScale;
			Vector3 magnitude = Vector3.Abs(direction);
			// When |X| equals |Y|, the Y branch is taken.
			if (magnitude.X > magnitude.Y)
			{
				step /= magnitude.X;
				Fixed stepY = OGQ.J(step.Y);
				int line;
				if (step.X > 0f)
				{
					for (line = 0; line < IYQ.O(this); line++)
					{
						TraceShadowLine(startX, BGQ.J(line, startY), Fixed.One, stepY, step.Z);
					}
					return;
				}
				for (line = 0; line < IYQ.O(this); line++)
				{
					TraceShadowLine(OWQ.J(VWQ.J(gridSize, Fixed.One), startX), BGQ.J(line, startY), LGQ.J(Fixed.One), stepY, step.Z);
				}
				return;
			}
			step /= magnitude.Y;
			Fixed stepX = OGQ.J(step.X);
			if (step.Y > 0f)
			{
				for (int line = 0; line < IYQ.O(this); line++)
				{
					TraceShadowLine(BGQ.J(line, startX), startY, stepX, Fixed.One, step.Z);
				}
				return;
			}
			for (int line = 0; line < IYQ.O(this); line++)
			{
				TraceShadowLine(BGQ.J(line, startX), OWQ.J(VWQ.J(gridSize, Fixed.One), startY), stepX, LGQ.J(Fixed.One), step.Z);
			}
		}

		/// <summary>
		/// Same start points and steps as CastShadowSweep, but each line is stored as a ShadowRay
		/// for ShadowRayJob instead of being traced at once.
		/// </summary>
		private void CollectShadowRays(Vector3 direction, Vector2 offset, ref List<ShadowRay> rays)
		{
			Fixed startX = OGQ.J(offset.X);
			Fixed startY = OGQ.J(offset.Y);
			Vector3 step = -direction;
			step.Z *= heightScale;
			Vector3 magnitude = Vector3.Abs(direction);
			if (magnitude.X > magnitude.Y)
			{
				step /= magnitude.X;
				Fixed stepY = OGQ.J(step.Y);
				int line;
				if (step.X > 0f)
				{
					for (line = 0; line < IYQ.O(this); line++)
					{
						rays.Add(new ShadowRay(startX, BGQ.J(line, startY), Fixed.One, stepY, step.Z));
					}
					return;
				}
				for (line = 0; line < IYQ.O(this); line++)
				{
					rays.Add(new ShadowRay(OWQ.J(VWQ.J(gridSize, Fixed.One), startX), BGQ.J(line, startY), LGQ.J(Fixed.One), stepY, step.Z));
				}
				return;
			}
			step /= magnitude.Y;
			Fixed stepX = OGQ.J(step.X);
			if (step.Y > 0f)
			{
				for (int line = 0; line < IYQ.O(this); line++)
				{
					rays.Add(new ShadowRay(BGQ.J(line, startX), startY, stepX, Fixed.One, step.Z));
				}
				return;
			}
			for (int line = 0; line < IYQ.O(this); line++)
			{
				rays.Add(new ShadowRay(BGQ.J(line, startX), OWQ.J(VWQ.J(gridSize, Fixed.One), startY), stepX, LGQ.J(Fixed.One), step.Z));
			}
		}

		/// <summary>
		/// Same start points and steps as CastShadowSweep; the direction and weight are passed on
		/// so each hit can be weighted by the cell's normal.
		/// </summary>
		private void CastOcclusionSweep(Vector3 direction, Vector2 offset, float weight = 1f)
		{
			Fixed startX = OGQ.J(offset.X);
			Fixed startY = OGQ.J(offset.Y);
			Vector3 step = -direction;
			step.Z *= heightScale;
			Vector3 magnitude = Vector3.Abs(direction);
			if (magnitude.X > magnitude.Y)
			{
				step /= magnitude.X;
				Fixed stepY = OGQ.J(step.Y);
				int line;
				if (step.X > 0f)
				{
					for (line = 0; line < IYQ.O(this); line++)
					{
						TraceOcclusionLine(startX, BGQ.J(line, startY), Fixed.One, stepY, step.Z, direction, weight);
					}
					return;
				}
				for (line = 0; line < IYQ.O(this); line++)
				{
					TraceOcclusionLine(OWQ.J(VWQ.J(gridSize, Fixed.One), startX), BGQ.J(line, startY), LGQ.J(Fixed.One), stepY, step.Z, direction, weight);
				}
				return;
			}
			step /= magnitude.Y;
			Fixed stepX = OGQ.J(step.X);
			if (step.Y > 0f)
			{
				for (int line = 0; line < IYQ.O(this); line++)
				{
					TraceOcclusionLine(BGQ.J(line, startX), startY, stepX, Fixed.One, step.Z, direction, weight);
				}
				return;
			}
			for (int line = 0; line < IYQ.O(this); line++)
			{
				TraceOcclusionLine(BGQ.J(line, startX), OWQ.J(VWQ.J(gridSize, Fixed.One), startY), stepX, LGQ.J(Fixed.One), step.Z, direction, weight);
			}
		}

		/// <summary>
		/// Walks one line for IYQ.O(this) steps, carrying a height that changes by stepZ each step
		/// (negative for a sun above the horizon). Wherever the bilinear surface rises above that
		/// height, the height is lifted to the surface and the cell's hit count goes up by one.
		/// </summary>
		private void TraceShadowLine(Fixed x, Fixed y, Fixed stepX, Fixed stepY, float stepZ)
		{
			float surface = SampleHeight(SGQ.J(VWQ.J(x, stepX)), SGQ.J(VWQ.J(y, stepY))) + stepZ;
			float rayHeight = surface;
			int steps = IYQ.O(this);
			while (steps-- > 0)
			{
				// When UGQ.J or IGQ.J flags a coordinate against 0 or gridSize, the coordinate is
				// shifted by gridSize and the carried height is re-seeded from the surface one
				// step ahead, the same way as at the start.
				if (UGQ.J(y, Fixed.Zero))
				{
					y = OWQ.J(y, gridSize);
					rayHeight = SampleHeight(SGQ.J(VWQ.J(x, stepX)), SGQ.J(VWQ.J(y, stepY))) + stepZ;
				}
				else if (IGQ.J(y, gridSize))
				{
					y = VWQ.J(y, gridSize);
					rayHeight = SampleHeight(SGQ.J(VWQ.J(x, stepX)), SGQ.J(VWQ.J(y, stepY))) + stepZ;
				}
				if (UGQ.J(x, Fixed.Zero))
				{
					x = OWQ.J(x, gridSize);
					rayHeight = SampleHeight(SGQ.J(VWQ.J(x, stepX)), SGQ.J(VWQ.J(y, stepY))) + stepZ;
				}
				else if (IGQ.J(x, gridSize))
				{
					x = VWQ.J(x, gridSize);
					rayHeight = SampleHeight(SGQ.J(VWQ.J(x, stepX)), SGQ.J(VWQ.J(y, stepY))) + stepZ;
				}
				surface = SampleHeight(SGQ.J(x), SGQ.J(y));
				if (rayHeight < surface)
				{
					rayHeight = surface;
					// Interlocked, because other lines or other directions running on other
					// threads can reach the same cell at the same moment.
					Interlocked.Increment(ref hitCounts[IYQ.O(this) * KWQ.J(ref y) + KWQ.J(ref x)]);
				}
				x = OWQ.J(x, stepX);
				y = OWQ.J(y, stepY);
				rayHeight += stepZ;
			}
		}

		/// <summary>
		/// Same walk as TraceShadowLine, but it reads the height at the cell directly instead of
		/// bilinearly. Each hit adds 262144·weight·(normal·direction) truncated to int, so cells
		/// facing the direction gain more and cells facing away add a negative amount.
		/// </summary>
		private void TraceOcclusionLine(Fixed x, Fixed y, Fixed stepX, Fixed stepY, float stepZ, Vector3 direction, float weight = 1f)
		{
			float surface = SampleHeight(SGQ.J(VWQ.J(x, stepX)), SGQ.J(VWQ.J(y, stepY))) + stepZ;
			float rayHeight = surface;
			int steps = IYQ.O(this);
			while (steps-- > 0)
			{
				if (UGQ.J(y, Fixed.Zero))
				{
					y = OWQ.J(y, gridSize);
					rayHeight = SampleHeight(SGQ.J(VWQ.J(x, stepX)), SGQ.J(VWQ.J(y, stepY))) + stepZ;
				}
				else if (IGQ.J(y, gridSize))
				{
					y = VWQ.J(y, gridSize);
					rayHeight = SampleHeight(SGQ.J(VWQ.J(x, stepX)), SGQ.J(VWQ.J(y, stepY))) + stepZ;
				}
				if (UGQ.J(x, Fixed.Zero))
				{
					x = OWQ.J(x, gridSize);
					rayHeight = SampleHeight(SGQ.J(VWQ.J(x, stepX)), SGQ.J(VWQ.J(y, stepY))) + stepZ;
				}
				else if (IGQ.J(x, gridSize))
				{
					x = VWQ.J(x, gridSize);
					rayHeight = SampleHeight(SGQ.J(VWQ.J(x, stepX)), SGQ.J(VWQ.J(y, stepY))) + stepZ;
				}
				surface = heightMap[IYQ.O(this) * KWQ.J(ref y) + KWQ.J(ref x)];
				if (rayHeight < surface)
				{
					rayHeight = surface;
					Interlocked.Add(ref hitCounts[IYQ.O(this) * KWQ.J(ref y) + KWQ.J(ref x)], (int)(262144f * (weight * Vector3.Dot(normals[IYQ.O(this) * KWQ.J(ref y) + KWQ.J(ref x)], direction))));
				}
				x = OWQ.J(x, stepX);
				y = OWQ.J(y, stepY);
				rayHeight += stepZ;
			}
		}

		/// <summary>
		/// Bilinear read with samples at cell centres: subtracting 0.5 maps the point (3.5, 2.5)
		/// exactly onto cell (3, 2). For x=3.75 the weights are 0.75 on column 3 and 0.25 on column
		/// 4, and the clamp to maxCoordinate keeps x1 and y1 inside the grid.
		/// </summary>
		private float SampleHeight(float x, float y)
		{
			x -= 0.5f;
			y -= 0.5f;
			if (x < 0f)
			{
				x = 0f;
			}
			else if (x > maxCoordinate)
			{
				x = maxCoordinate;
			}
			if (y < 0f)
			{
				y = 0f;
			}
			else if (y > maxCoordinate)
			{
				y = maxCoordinate;
			}
			int y0 = (int)y;
			int y1 = y0 + 1;
			int x0 = (int)x;
			int x1 = x0 + 1;
			float fx = x - (float)x0;
			float fy = y - (float)y0;
			return (heightMap[IYQ.O(this) * y0 + x0] * (1f - fx) + heightMap[IYQ.O(this) * y0 + x1] * fx) * (1f - fy) + (heightMap[IYQ.O(this) * y1 + x0] * (1f - fx) + heightMap[IYQ.O(this) * y1 + x1] * fx) * fy;
		}

		private float SampleHeightAt(float x, float y)
		{
			return SampleHeight(x, y);
		}

		/// <summary>
		/// Inverse of SampleHeight: spreads amount over the four surrounding PY cells with bilinear
		/// weights. Indices are clamped so x0 stays in [0, size−2] with x1=x0+1, and the fractions
		/// are measured from the clamped x0.
		/// </summary>
		private void Splat(float x, float y, float amount, Vector3 direction)
		{
			x -= 0.5f;
			y -= 0.5f;
			int y0 = (int)y;
			int y1;
			if (y0 < 0)
			{
				y0 = 0;
				y1 = 1;
			}
			else if (y0 < IYQ.O(this) - 2)
			{
				y1 = y0 + 1;
			}
			else
			{
				y0 = IYQ.O(this) - 2;
				y1 = IYQ.O(this) - 1;
			}
			int x0 = (int)x;
			int x1;
			if (x0 < 0)
			{
				x0 = 0;
				x1 = 1;
			}
			else if (x0 < IYQ.O(this) - 2)
			{
				x1 = x0 + 1;
			}
			else
			{
				x0 = IYQ.O(this) - 2;
				x1 = IYQ.O(this) - 1;
			}
			float fx = x - (float)x0;
			float fy = y - (float)y0;
			PY[IYQ.O(this) * y0 + x0] += amount * (1f - fx) * (1f - fy);
			PY[IYQ.O(this) * y0 + x1] += amount * fx * (1f - fy);
			PY[IYQ.O(this) * y1 + x0] += amount * (1f - fx) * fy;
			PY[IYQ.O(this) * y1 + x1] += amount * fx * fy;
		}

		/// <summary>
		/// Linear interpolation down column x, with the same 0.5 centre shift and the same row
		/// clamps as Splat.
		/// </summary>
		private float SampleColumn(int x, float y)
		{
			y -= 0.5f;
			int y0 = (int)y;
			int y1;
			if (y0 < 0)
			{
				y0 = 0;
				y1 = 1;
			}
			else if (y0 < IYQ.O(this) - 2)
			{
				y1 = y0 + 1;
			}
			else
			{
				y0 = IYQ.O(this) - 2;
				y1 = IYQ.O(this) - 1;
			}
			float fy = y - (float)y0;
			return heightMap[IYQ.O(this) * y0 + x] * (1f - fy) + heightMap[IYQ.O(this) * y1 + x] * fy;
		}

		/// <summary>
		/// Splits amount between the two rows around y in column x; y0 is clamped at 0 and y1 at
		/// the last row.
		/// </summary>
		private void AddToColumn(int x, float y, float amount)
		{
			y -= 0.5f;
			int y0 = Math.Max(0, (int)y);
			int y1 = Math.Min(y0 + 1, IYQ.O(this) - 1);
			float fy = y - (float)y0;
			PY[IYQ.O(this) * y0 + x] += amount * (1f - fy);
			PY[IYQ.O(this) * y1 + x] += amount * fy;
		}

		/// <summary>
		/// Mirror of AddToColumn: removes amount with the same two row weights.
		/// </summary>
		private void SubtractFromColumn(int x, float y, float amount)
		{
			y -= 0.5f;
			int y0 = Math.Max(0, (int)y);
			int y1 = Math.Min(y0 + 1, IYQ.O(this) - 1);
			float fy = y - (float)y0;
			PY[IYQ.O(this) * y0 + x] -= amount * (1f - fy);
			PY[IYQ.O(this) * y1 + x] -= amount * fy;
		}

		/// <summary>
		/// Reads neighbours from PCZ.VY(PY) and writes the smoothed values into PY, one row per
		/// task.
		/// </summary>
		private void SmoothShadows()
		{
			ShadowSmoothJob job = new ShadowSmoothJob
			{
				Owner = this,
				Source = PCZ.VY(PY)
			};
			Parallel.For(0, IYQ.O(this), new Action<int>(job.SmoothRow));
		}

		/// <summary>
		/// Result starts as PCZ.VY(source), and BlurRow overwrites its interior columns.
		/// </summary>
		private float[] Blur(float[] source, int size)
		{
			BlurJob job = new BlurJob
			{
				Source = source,
				Size = size
			};
			job.Result = PCZ.VY(job.Source);
			Parallel.For(0, job.Size, new Action<int>(job.BlurRow));
			return job.Result;
		}

		private float[] BlurSharp(float[] source, int size)
		{
			SharpBlurJob job = new SharpBlurJob
			{
				Source = source,
				Size = size
			};
			job.Result = PCZ.VY(job.Source);
			Parallel.For(0, job.Size, new Action<int>(job.BlurRow));
			return job.Result;
		}

		private Vector3[] ComputeNormals(float[] heights)
		{
			NormalJob job = new NormalJob
			{
				Owner = this,
				Heights = heights
			};
			// One normal per height sample. The per-axis Scale negates X, and its Z factor is
			// divided by the grid size.
			job.Normals = new Vector3[job.Heights.Length];
			job.Scale = new Vector3(0f - RMJ.J(GMJ.J(VMJ.J())), RMJ.J(GMJ.J(VMJ.J())), WMJ.J(GMJ.J(VMJ.J())) / (float)IYQ.O(this));
			Parallel.For(0, IYQ.O(this), new Action<int>(job.ComputeRow));
			return job.Normals;
		}

		private float[] Scale(float[] source, float factor, int size)
		{
			ScaleJob job = new ScaleJob
			{
				Source = source,
				Size = size,
				Factor = factor
			};
			// Each of these row-parallel helpers allocates a Result of the input's length and runs
			// one task for each of the Size rows.
			job.Result = new float[job.Source.Length];
			job.Step = Vector<float>.Count;
			Parallel.For(0, job.Size, new Action<int>(job.ScaleRow));
			return job.Result;
		}

		private float[] Subtract(float[] left, float[] right, int size)
		{
			SubtractJob job = new SubtractJob
			{
				Left = left,
				Size = size,
				Right = right
			};
			job.Result = new float[job.Left.Length];
			job.Step = Vector<float>.Count;
			Parallel.For(0, job.Size, new Action<int>(job.ProcessRow));
			return job.Result;
		}

		private float[] Add(float[] left, float[] right, int size)
		{
			AddJob job = new AddJob
			{
				Left = left,
				Size = size,
				Right = right
			};
			job.Result = new float[job.Left.Length];
			job.Step = Vector<float>.Count;
			Parallel.For(0, job.Size, new Action<int>(job.ProcessRow));
			return job.Result;
		}

		private float[] Multiply(float[] left, float[] right, int size)
		{
			MultiplyJob job = new MultiplyJob
			{
				Left = left,
				Size = size,
				Right = right
			};
			job.Result = new float[job.Left.Length];
			job.Step = Vector<float>.Count;
			Parallel.For(0, job.Size, new Action<int>(job.ProcessRow));
			return job.Result;
		}

		private float[] Max(float[] left, float[] right, int size)
		{
			MaxJob job = new MaxJob
			{
				Left = left,
				Size = size,
				Right = right
			};
			job.Result = new float[job.Left.Length];
			job.Step = Vector<float>.Count;
			Parallel.For(0, job.Size, new Action<int>(job.ProcessRow));
			return job.Result;
		}

		private float[] Min(float[] left, float[] right, int size)
		{
			MinJob job = new MinJob
			{
				Left = left,
				Size = size,
				Right = right
			};
			job.Result = new float[job.Left.Length];
			job.Step = Vector<float>.Count;
			Parallel.For(0, job.Size, new Action<int>(job.ProcessRow));
			return job.Result;
		}

		private float[] Invert(float[] source, int size)
		{
			InvertJob job = new InvertJob
			{
				Source = source,
				Size = size
			};
			job.Result = new float[job.Source.Length];
			job.Step = Vector<float>.Count;
			Parallel.For(0, job.Size, new Action<int>(job.ProcessRow));
			return job.Result;
		}

		/// <summary>
		/// Pushes a point outward along its ray to the edge of the unit square: (0.866, 0.5)
		/// becomes (1, 0.577).
		/// </summary>
		private Vector2 ToSquare(Vector2 point)
		{
			Vector2 magnitude = Vector2.Abs(point);
			return point / Math.Max(magnitude.X, magnitude.Y);
		}

		private Vector2 Rotate(Vector2 point)
		{
			// Rotates counter-clockwise by about 26.57° (cos 0.8944, sin 0.4472); it is a pure
			// rotation, since 0.8944²+0.4472²=1.
			return new Vector2(0.8944272f * point.X - 0.4472136f * point.Y, 0.4472136f * point.X + 0.8944272f * point.Y);
		}

		private float[] Gradient(float[] source, int size)
		{
			GradientJob job = new GradientJob
			{
				Source = source,
				Size = size
			};
			job.Result = new float[job.Source.Length];
			Parallel.For(0, job.Size, new Action<int>(job.ProcessRow));
			return job.Result;
		}

		/// <summary>
		/// Rows reduce in parallel to lane-wise vectors; this method folds them across rows and
		/// then across the Step lanes. Both outputs start at the extreme float values, so an empty
		/// source leaves them there.
		/// </summary>
		private void GetRange(float[] source, int size, out float maximum, out float minimum)
		{
			RangeJob job = new RangeJob
			{
				Source = source,
				Size = size,
				Step = Vector<float>.Count
			};
			minimum = float.MaxValue;
			maximum = float.MinValue;
			job.Maxima = new Vector<float>[job.Size];
			job.Minima = new Vector<float>[job.Size];
			Parallel.For(0, job.Size, new Action<int>(job.ProcessRow));
			Vector<float> maxima = new Vector<float>(float.MinValue);
			Vector<float> minima = new Vector<float>(float.MaxValue);
			for (int i = 0; i < job.Size; i++)
			{
				maxima = Vector.Max(maxima, job.Maxima[i]);
				minima = Vector.Min(minima, job.Minima[i]);
			}
			float[] maxLanes = new float[job.Step];
			float[] minLanes = new float[job.Step];
			maxima.CopyTo(maxLanes);
			minima.CopyTo(minLanes);
			for (int j = 0; j < job.Step; j++)
			{
				maximum = Math.Max(maximum, maxLanes[j]);
				minimum = Math.Min(minimum, minLanes[j]);
			}
		}

		/// <summary>
		/// Returns the next representable float after value in the direction of toward, in the
		/// manner of C's nextafterf. A NaN in either input propagates, equal inputs return toward,
		/// and zero steps to the smallest subnormal with the sign of toward.
		/// </summary>
		public static float FQ(float value, float toward = float.MaxValue)
		{
			if (float.IsNaN(value) || float.IsNaN(toward))
			{
				return value + toward;
			}
			if (value == toward)
			{
				return toward;
			}
			FloatBits bits = default(FloatBits);
			bits.IntValue = 0;
			bits.FloatValue = value;
			if (value == 0f)
			{
				bits.IntValue = 1;
				if (!(toward > 0f))
				{
					return 0f - bits.FloatValue;
				}
				return bits.FloatValue;
			}
			// A positive value moving up or a negative value moving down grows in magnitude, which
			// is an increment of the bit pattern; any other move is a decrement. For example, 1023
			// toward 0 becomes 1022.99994.
			if ((value > 0f) == (toward > value))
			{
				bits.IntValue++;
			}
			else
			{
				bits.IntValue--;
			}
			return bits.FloatValue;
		}

		private void Fill<T>(T[] array, T value)
		{
			for (int i = 0; i < array.Length; i++)
			{
				array[i] = value;
			}
		}

		/// <summary>
		/// Atomic float add: it retries CompareExchange until no other thread has changed target
		/// between the read and the write.
		/// </summary>
		public static void BQ(ref float target, float amount)
		{
			float current = target;
			float expected;
			do
			{
				expected = current;
				float value = expected + amount;
				current = Interlocked.CompareExchange(ref target, value, expected);
			}
			while (current != expected);
		}

		/// <summary>
		/// Clamped Lambert term N·L per cell, so faces turned away from the sun get 0.
		/// </summary>
		private void ShadeDirectRow(int row)
		{
			int start = row * IYQ.O(this);
			for (int i = 0; i < IYQ.O(this); i++)
			{
				float diffuse = Vector3.Dot(normals[start + i], sunDirection);
				diffuse = Math.Max(diffuse, 0f);
				M[start + i] = diffuse;
			}
		}
	}
}
