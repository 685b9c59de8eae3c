/*
 * Applies blur-based frequency filters either to every channel of a Map or to one square float
 * grid. Each Run overload derives a Gaussian sigma from scale and resolution. It blurs once for
 * low-pass, high-pass and shelf modes, or twice with profile-split widths for band-pass, notch and
 * bell, then mixes the blurs with the input. When removeDC is set, the mean from before filtering
 * is restored afterwards.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Processing;
namespace DalsaTec.Gaea.Nodes.Core;
internal static class FrequencyFilter
{
	internal static Map Run(Map mapIn, float scale, float gain, float profile, FilterMode mode, bool removeDC)
	{
		GainFilters x = new GainFilters();
		x.gain = gain;
		Map map = mapIn.Copy();
		// dcCorrection first holds each channel's starting mean and later the shift to undo;
		// channel means take Resolution.X as the side length.
		x.dcCorrection = new Vector<float>[map.NumberOfChannels];
		if (removeDC)
		{
			for (int i = 0; i < map.NumberOfChannels; i++)
			{
				x.dcCorrection[i] = new Vector<float>(MeasureDC(map[i].Data, map.Resolution.X));
			}
		}
		// Larger scale means less blur: at resolution 1024, scale 0 gives sigma 6.144 and scale 1
		// gives 1.536.
		float sigma = (1.2f - scale * 0.9f) * (float)map.Resolution.X * 0.005f;
		Map o = null;
		Map i2 = null;
		Map v = null;
		if (mode == FilterMode.BandPass || mode == FilterMode.Notch || mode == FilterMode.Bell)
		{
			// Profile 0 gives tilt 1.3, so the two blurs use sigma*1.3 and sigma/1.3.
			float tilt = 0.25f * profile + 1.3f;
			i2 = map.GaussianBlur(sigma * tilt);
			v = map.GaussianBlur(sigma / tilt);
		}
		else
		{
			o = map.GaussianBlur(sigma);
		}
		BandPassFilter x2 = new BandPassFilter();
		switch (mode)
		{
		case FilterMode.LowPass:
			map = o;
			break;
		case FilterMode.HighPass:
			map.Process(map, o, (Vector<float> a, Vector<float> b) => a - b);
			break;
		case FilterMode.LowShelf:
			map.Process(map, o, x.LowShelf);
			break;
		case FilterMode.HighShelf:
			map.Process(map, o, x.HighShelf);
			break;
		case FilterMode.BandPass:
			// exp(3p²) is 1 at profile 0 and about 20.1 at profile 1.
			x2.amp = MathF.Exp(profile * profile * 3f);
			map.Process(i2, v, x2.Run);
			break;
		case FilterMode.Notch:
			map.Process(map, i2, v, (Vector<float> a, Vector<float> b, Vector<float> c) => a - (b - c));
			break;
		case FilterMode.Bell:
			map.Process(map, i2, v, x.Bell);
			break;
		}
		if (removeDC)
		{
			for (int j = 0; j < map.NumberOfChannels; j++)
			{
				// The correction becomes before-mean minus after-mean, and the next step adds it
				// to every sample of that channel.
				x.dcCorrection[j] -= new Vector<float>(MeasureDC(map[j].Data, map.Resolution.X));
			}
			map.Process((Vector<float> a, Map.ProcessContext c) => a + x.dcCorrection[c.sChannel]);
		}
		return map;
	}
	/// <summary>
	/// Runs the same modes on one grid of resolution x resolution floats, using the row-parallel
	/// helpers below.
	/// </summary>
	internal static float[] Run(float[] dataIn, int resolution, float scale, float gain, float profile, FilterMode mode, bool removeDC)
	{
		float dcBefore = 0f;
		float dcAfter = 0f;
		if (removeDC)
		{
			dcBefore = MeasureDC(dataIn, resolution);
		}
		float sigma = (1.2f - scale * 0.9f) * (float)resolution * 0.005f;
		float[] a = null;
		float[] o = null;
		float[] i = null;
		if (mode == FilterMode.BandPass || mode == FilterMode.Notch || mode == FilterMode.Bell)
		{
			float tilt = 0.25f * profile + 1.3f;
			o = GaussianBlur.Run(dataIn, new Resolution(resolution, resolution), sigma * tilt);
			i = GaussianBlur.Run(dataIn, new Resolution(resolution, resolution), sigma / tilt);
		}
		else
		{
			a = GaussianBlur.Run(dataIn, new Resolution(resolution, resolution), sigma);
		}
		switch (mode)
		{
		case FilterMode.LowPass:
			dataIn = a;
			break;
		case FilterMode.HighPass:
			dataIn = Combine(dataIn, a, resolution);
			break;
		case FilterMode.LowShelf:
			// Low shelf: (1-gain)*(input-blur) + gain*input simplifies to input - (1-gain)*blur,
			// so gain 0 gives a pure high-pass and gain 1 returns the input.
			dataIn = Combine(Combine(dataIn, a, resolution), 1f - gain, dataIn, gain, resolution);
			break;
		case FilterMode.HighShelf:
			// High shelf: (1-gain)*blur + gain*input, so gain 0 gives a pure low-pass.
			dataIn = Combine(a, 1f - gain, dataIn, gain, resolution);
			break;
		case FilterMode.BandPass:
		{
			float bandGain = MathF.Exp(profile * profile * 3f);
			// Equals bandGain*(wide blur - narrow blur), as in the Map overload.
			dataIn = Combine(i, -1f * bandGain, o, bandGain, resolution);
			break;
		}
		case FilterMode.Notch:
			dataIn = Combine(Combine(o, i, resolution), -1f, dataIn, 1f, resolution);
			break;
		case FilterMode.Bell:
			// Adds the band scaled by gain-1, so gain 1 leaves the input unchanged.
			dataIn = Combine(Combine(o, i, resolution), gain - 1f, dataIn, 1f, resolution);
			break;
		}
		if (removeDC)
		{
			dcAfter = MeasureDC(dataIn, resolution);
			// Example: a mean of 0.5 before and 0.1 after adds 0.4 to every sample.
			dataIn = Add(dataIn, dcBefore - dcAfter, resolution);
		}
		return dataIn;
	}
	/// <summary>
	/// Subtracts data2 from data1; Parallel.For runs one Run per row, so both arrays need
	/// resolution² elements.
	/// </summary>
	private static float[] Combine(float[] data1, float[] data2, int resolution)
	{
		SubtractRows x = new SubtractRows();
		x.data1 = data1;
		x.resolution = resolution;
		x.data2 = data2;
		x.result = new float[x.data1.Length];
		x.vectorSize = Vector<float>.Count;
		_ = x.data1.Length / x.vectorSize;
		Parallel.For(0, x.resolution, x.Run);
		return x.result;
	}
	private static float[] Add(float[] data, float scalar, int resolution)
	{
		AddScalarRows x = new AddScalarRows();
		x.data = data;
		x.resolution = resolution;
		x.result = new float[x.data.Length];
		x.vectorSize = Vector<float>.Count;
		_ = x.data.Length / x.vectorSize;
		x.vscalar = new Vector<float>(scalar);
		Parallel.For(0, x.resolution, x.Run);
		return x.result;
	}
	private static float[] Combine(float[] data1, float coefficient1, float[] data2, float coefficient2, int resolution)
	{
		CombineRows x = new CombineRows();
		x.data1 = data1;
		x.resolution = resolution;
		x.data2 = data2;
		x.coefficient1 = coefficient1;
		x.coefficient2 = coefficient2;
		x.result = new float[x.data1.Length];
		x.vectorSize = Vector<float>.Count;
		_ = x.data1.Length / x.vectorSize;
		Parallel.For(0, x.resolution, x.Run);
		return x.result;
	}
	/// <summary>
	/// Averages a square grid: each row stores lane-wise partial sums, which are added across rows,
	/// then across lanes, then divided by resolution². With resolution 4, four lanes and all values
	/// 2, each row stores (2,2,2,2), the rows add to (8,8,8,8), the lanes sum to 32, and 32/16 = 2.
	/// </summary>
	public static float MeasureDC(float[] data, int resolution)
	{
		MeasureDCRows x = new MeasureDCRows();
		x.data = data;
		x.resolution = resolution;
		x.vectorSize = Vector<float>.Count;
		float sum = 0f;
		x._dc = new PoolArray<Vector<float>>(x.resolution);
		try
		{
			Parallel.For(0, x.resolution, x.Run);
			Vector<float> vector = new Vector<float>(0f);
			for (int i = 0; i < x.resolution; i++)
			{
				vector += x._dc[i];
			}
			float[] lanes = new float[x.vectorSize];
			vector.CopyTo(lanes);
			for (int j = 0; j < x.vectorSize; j++)
			{
				sum += lanes[j];
			}
			return sum / (float)(x.resolution * x.resolution);
		}
		finally
		{
			if (x._dc != null)
			{
				((IDisposable)x._dc).Dispose();
			}
		}
	}
}
