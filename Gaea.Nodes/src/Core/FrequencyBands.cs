/*
 * Splits height maps into frequency bands by repeated box blurs and adds the bands back into a new
 * map. The lowest band is the most blurred copy, each middle band is the difference between two
 * successive blurs, and the last band is the original minus the final blur, so one map's bands sum
 * back to it. CombineBands keeps the larger or smaller of two maps' values in each band, and
 * Equalize scales eight bands of one map by gains.
 */
using DalsaTec.Gaea.Engine;
using System;
using System.Threading.Tasks;

namespace DalsaTec.Gaea.Nodes.Core
{
	internal static class FrequencyBands
	{
		internal static Map CombineBands(Map first, Map second, BandBlendMode mode = BandBlendMode.Max, float lowCutoff = 40f, float highCutoff = 300f, int bands = 3)
		{
			Map data0 = first.Copy();
			Map data1 = second.Copy();
			Map result = new Map(data0.Resolution, 1);
			result.Clear(new float[]
			{
				0f
			});
			int resolution = first.Resolution.X;
			// With more than two bands, ratio is the (bands - 2)th root of highCutoff/lowCutoff,
			// so the last filtered band reaches highCutoff. With the defaults this is 7.5.
			// With two bands it is just highCutoff/lowCutoff, for example 300/40 = 7.5.
			float ratio = (float)((bands > 2) ? Math.Pow((double)(highCutoff / lowCutoff), 1.0 / (double)(bands - 2)) : (highCutoff / lowCutoff));
			float cutoff = lowCutoff;
			Map bandData0 = data0.Copy();
			Map bandData1 = data1.Copy();
			Map bandData0Previous = bandData0;
			Map bandData1Previous = bandData1;
			for (int band = 0; band < bands; band++)
			{
				// The blur radius is resolution/cutoff, so it shrinks as cutoff grows. At
				// resolution 1024, the defaults give 25.6 for band 0 and about 3.41 for band 1.
				// Resolution.X is used for both axes.
				float fc = (float)resolution / cutoff;
				// The last band is not blurred and takes the residual against the unblurred copy.
				// With bands = 1, the only band is that copy itself.
				if (band < bands - 1)
				{
					bandData0 = bandData0.BoxBlur(fc);
					bandData1 = bandData1.BoxBlur(fc);
				}
				// Rows run in parallel, and each iteration writes only its own row of result, so
				// the += accumulations never touch the same pixel.
				Parallel.For(0, resolution, y =>
				{
					for (int x = 0; x < resolution; x++)
					{
						float value0;
						float value1;
						if (band == 0)
						{
							value0 = bandData0[x, y];
							value1 = bandData1[x, y];
						}
						else if (band < bands - 1)
						{
							value0 = bandData0[x, y] - bandData0Previous[x, y];
							value1 = bandData1[x, y] - bandData1Previous[x, y];
						}
						else
						{
							value0 = data0[x, y] - bandData0Previous[x, y];
							value1 = data1[x, y] - bandData1Previous[x, y];
						}
						if (mode == BandBlendMode.Max)
						{
							result[x, y] += Math.Max(value0, value1);
						}
						else
						{
							result[x, y] += Math.Min(value0, value1);
						}
					}
				});
				bandData0Previous = bandData0;
				bandData1Previous = bandData1;
				cutoff *= ratio;
			}
			return result;
		}

		internal static Map Equalize(this Map source, float gain1 = 1f, float gain2 = 1f, float gain3 = 1f, float gain4 = 1f, float gain5 = 1f, float gain6 = 1f, float gain7 = 1f)
		{
			Map data0 = source.Copy();
			Map result = new Map(data0.Resolution, 1);
			result.Clear(new float[]
			{
				0f
			});
			int resolution = source.Resolution.X;
			// ratio is log10(2000), about 3.301, so the cutoffs run 5.6, about 18.5, 61.0, 201.4
			// and upward, with each band blurring less than the one before.
			float ratio = (float)(Math.Log(2000.0) / Math.Log(10.0));
			float cutoff = 5.6f;
			Map bandData0 = data0.Copy();
			Map bandData0Previous = bandData0;
			float[] bandGains = new float[8];
			bandGains[0] = gain1;
			bandGains[1] = gain2;
			bandGains[2] = gain3;
			bandGains[3] = gain4;
			// The fifth band's gain is fixed at 1, so gain5 to gain7 drive the sixth to eighth
			// bands. With every gain at 1, the result equals the source.
			bandGains[4] = 1f;
			bandGains[5] = gain5;
			bandGains[6] = gain6;
			bandGains[7] = gain7;
			for (int band = 0; band < 8; band++)
			{
				float fc = (float)resolution / cutoff;
				if (band < 7)
				{
					bandData0 = bandData0.BoxBlur(fc);
				}
				Parallel.For(0, resolution, y =>
				{
					for (int x = 0; x < resolution; x++)
					{
						float value;
						if (band == 0)
						{
							value = bandData0[x, y];
						}
						else if (band < 7)
						{
							value = bandData0[x, y] - bandData0Previous[x, y];
						}
						else
						{
							value = data0[x, y] - bandData0Previous[x, y];
						}
						result[x, y] += value * bandGains[band];
					}
				});
				bandData0Previous = bandData0;
				cutoff *= ratio;
			}
			return result;
		}

		internal enum BandBlendMode
		{
			Max,
			Min
		}
	}
}
