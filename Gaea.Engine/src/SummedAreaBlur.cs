using System;
using System.Threading.Tasks;

/**
 * Blurs a square map with a per-pixel radius, sampling a summed-area table
 */
internal partial class SummedAreaBlur
{
	//Internal image map
	private double[] ImgMap;
	private double[] tempImgMap;
	private double[] sourceMap;
	private double[] auxMap;

	private int dimension;
	private int auxSize;

	private float factor;
	private float persistance;

	private float[] auxResult;
	private float[] resultMap;

	/// <summary>
	/// Blurs the input along a set of rotated directions
	/// </summary>
	/// <param name="input">The values to blur</param>
	/// <param name="radiusMap">Blur radius of each pixel</param>
	/// <param name="dimension">Dimension of the final array (assumes square)</param>
	/// <param name="factor">Radius Factor</param>
	/// <param name="levels">Number of Directions</param>
	/// <returns></returns>
	public float[] ApplyDirectionalBlur(float[] input, float[] radiusMap, int dimension, float factor = 1.0f, int levels = 24)
	{
		// With no directions there is nothing to average, so the input is returned as a copy
		// rather than the same array.
		if (levels < 1)
		{
			return input.Clone() as float[];
		}

		var cosTable = new double[levels];
		var sinTable = new double[levels];

		// The cubic curve on the centred ratio spaces the direction angles unevenly instead of
		// stepping them in equal increments.
		for (var i = 0; i < levels; i++)
		{
			var startRatio = (double)i / levels;
			startRatio = startRatio - 0.5;
			startRatio *= 10;
			startRatio *= startRatio * startRatio;
			startRatio = (startRatio * 0.5 + 0.5) * 700 + 3 * (i / (double)levels);
			cosTable[i] = Math.Cos((1.0 / (levels * 10) + startRatio) * Math.PI * 0.5);
			sinTable[i] = Math.Sin((1.0 / (levels * 10) + startRatio) * Math.PI * 0.5);
		}

		this.dimension = dimension;
		sourceMap = BitmapToArray(input);

		//Create Output
		resultMap = new float[dimension * dimension];
		// The table is built once and then only read by the parallel rows, so the rows do not
		// interfere.
		FillImageTable(sourceMap);
		Parallel.For(0, dimension, y =>
		{
			for (var x = 0; x < dimension; x++)
			{
				double value = radiusMap[y * dimension + x] * factor;
				// A zero radius keeps the original pixel, which also avoids dividing by a zero
				// area below.
				if (value == 0)
				{
					resultMap[y * dimension + x] = input[y * dimension + x];
				}
				else
				{
					// The half pixel widens the span so that small radii still cover part of a
					// neighbouring texel.
					value += 0.5;
					var acc = 0.0;
					var div = 0.0;
					for (var lvl = 0; lvl < levels; lvl++)
					{
						var cos_x_raw_pos = x - cosTable[lvl] * value;
						var cos_x_raw_neg = x + cosTable[lvl] * value;

						var sin_y_raw_pos = y - sinTable[lvl] * value;
						var sin_y_raw_neg = y + sinTable[lvl] * value;

						var cos_x_cl = Math.Min(Math.Max(cos_x_raw_pos, 0), dimension - 1);

						var sin_y_cl = Math.Min(Math.Max(sin_y_raw_pos, 0), dimension - 1);

						var cos_x_cl_n = Math.Max(Math.Min(cos_x_raw_neg, dimension - 1), 0);

						var sin_y_cl_n = Math.Max(Math.Min(sin_y_raw_neg, dimension - 1), 0);

						// Four corners of the summed table give the sum over the clamped
						// rectangle: bottom-right plus top-left minus the other two.
						acc +=
							Get(cos_x_cl_n, sin_y_cl_n) +
							Get(cos_x_cl, sin_y_cl) -
							Get(cos_x_cl, sin_y_cl_n) -
							Get(cos_x_cl_n, sin_y_cl);
						// The clamped rectangle's area, so that near the borders the average uses
						// only the part that lies inside the map.
						div += (cos_x_cl_n - cos_x_cl) * (sin_y_cl_n - sin_y_cl);
					}

					acc /= div;
					// Adding 0.5 restores the offset that was subtracted from every value while
					// the table was built.
					resultMap[y * dimension + x] = (float)acc + 0.5f;
				}
			}
		});

		return resultMap;
	}

	/// <summary>
	/// Blurs the input with an axis-aligned box of per-pixel size
	/// </summary>
	/// <param name="input">The values to blur</param>
	/// <param name="radiusMap">Blur radius of each pixel</param>
	/// <param name="dimension">dimension of the final array (assumes square)</param>
	/// <param name="factor">Radius Factor</param>
	/// <param name="sampleSize">Number of Passes</param>
	/// <returns></returns>
	public float[] ApplyIterativeBlur(float[] input, float[] radiusMap, int dimension, float factor = 1.0f, int sampleSize = 5)
	{
		this.dimension = dimension;
		sourceMap = BitmapToArray(input);

		//Create Output
		resultMap = new float[dimension * dimension];
		for (var iter = 0; iter < sampleSize; iter++)
		{
			// The table is rebuilt from sourceMap at the start of every pass.
			FillImageTable(sourceMap);
			Parallel.For(0, dimension, y =>
			{
				for (var x = 0; x < dimension; x++)
				{
					double value = radiusMap[y * dimension + x] * factor;
					if (value == 0)
					{
						resultMap[y * dimension + x] = input[y * dimension + x];
					}
					else
					{
						value += 0.5;
						var cos_x_raw_pos = x - value;
						var cos_x_raw_neg = x + value;

						var sin_y_raw_pos = y - value;
						var sin_y_raw_neg = y + value;

						var cos_x_cl = Math.Max(cos_x_raw_pos, 0);

						var sin_y_cl = Math.Max(sin_y_raw_pos, 0);

						var cos_x_cl_n = Math.Min(cos_x_raw_neg, dimension - 1);

						var sin_y_cl_n = Math.Min(sin_y_raw_neg, dimension - 1);

						var acc =
							Get(cos_x_cl_n, sin_y_cl_n) +
							Get(cos_x_cl, sin_y_cl) -
							Get(cos_x_cl, sin_y_cl_n) -
							Get(cos_x_cl_n, sin_y_cl);
						// Example: a radius of 2 away from the edges gives a span of 5 on each
						// side, so the area is 25.
						var div = (cos_x_cl_n - cos_x_cl) * (sin_y_cl_n - sin_y_cl);

						acc /= div;
						resultMap[y * dimension + x] = (float)(acc + 0.5);
					}
				}
			});
			sourceMap = BitmapToArray(resultMap);
		}

		return resultMap;
	}


	/// <summary>
	/// Bilinearly samples the summed table at a fractional point, shifted by half a pixel so that
	/// integer coordinates fall between texels.
	/// </summary>
	private double Get(double x, double y)
	{
		x -= 0.5;
		y -= 0.5;
		var flx = (int)x;
		var fly = (int)y;

		var dx = x - flx;
		var dy = y - fly;


		var x1y1 = ImgMap[fly * dimension + flx];
		var x1y2 = ImgMap[(fly + 1) * dimension + flx];

		var x2y1 = ImgMap[fly * dimension + flx + 1];
		var x2y2 = ImgMap[(fly + 1) * dimension + flx + 1];

		// Example: with dx and dy both 0.5, the result is the mean of the four neighbours.
		return (x1y1 * (1 - dx) + x2y1 * dx) * (1 - dy) + (x1y2 * (1 - dx) + x2y2 * dx) * dy;
	}

	/// <summary>
	/// Two transposing prefix-sum passes turn a copy of the image into a 2D summed-area table;
	/// tempImgMap is only scratch space.
	/// </summary>
	private void FillImageTable(double[] img)
	{
		tempImgMap = new double[dimension * dimension];
		ImgMap = img.Clone() as double[];
		Pass1();
		Pass1();
		tempImgMap = null;
	}

	private void Pass1()
	{
		//Flip the images around
		var t = tempImgMap;
		tempImgMap = ImgMap;
		ImgMap = t;
		Parallel.For(0, dimension, VerticalLoop);
	}

	private void VerticalLoop(int x)
	{
		var acc = 0.0;
		for (var y = 0; y < dimension; y++)
		{
			// The transposed read means the second pass sums along the other axis; subtracting 0.5
			// centres each value around zero.
			acc += tempImgMap[dimension * x + y] - 0.5;
			ImgMap[y * dimension + x] = acc;
		}
	}

	/// <summary>
	/// The input as doubles, for the summed-area table (the class's other piece, which held this,
	/// is in no file).
	/// </summary>
	private double[] BitmapToArray(float[] input) => Array.ConvertAll(input, v => (double)v);
}
