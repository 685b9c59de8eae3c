/*
 * Builds 2D noise fields as row-major float arrays or Map grids. Each entry point copies its
 * parameters into a private job object, derives shared coefficients, then runs Parallel.For over
 * rows with one of the job's row methods; each row call writes only its own row of the output. Two
 * fields are computed entirely here from hashed integer cells: one places jittered feature points
 * and turns nearest and second-nearest distances into a value, the other sums sine waves under a
 * distance envelope, optionally oriented by a gradient field. The other fields configure instances
 * of kl and hand each row's sample positions to it. The multifractal path needs its optional warp
 * pass to finish before the main rows run, because every row reads the accumulated warp vectors.
 */
using System;
using System.Numerics;
using System.Threading.Tasks;
using DalsaTec.Gaea.Engine;

namespace DalsaTec.Gaea.Nodes.Core;

internal static class NoiseFields
{
	/// <summary>
	/// Floors size, turns it into sizeCoeffGlobal so pixel indices map to cell coordinates, and
	/// fills a resolution-by-resolution row-major array; pixel (x, y) lands at index y * resolution
	/// + x, so at resolution 512 pixel (3, 2) is element 1027.
	/// </summary>
	internal static float[] Cellular(int resolution, float size, int density, float jitter, int distanceMetric, float metricMorph, float axesAngularJitter, float cajClustering, float anisotropy, int distanceFunction, int seed = 0)
	{
		CellularJob job = new CellularJob();
		job.resolution = resolution;
		job.density = density;
		job.jitter = jitter;
		job.distanceMetric = distanceMetric;
		job.metricMorph = metricMorph;
		job.axesAngularJitter = axesAngularJitter;
		job.cajClustering = cajClustering;
		job.anisotropy = anisotropy;
		job.distanceFunction = distanceFunction;
		job.seed = seed;
		size = Math.Max(size, oa.edt(85));
		job.sizeCoeffGlobal = oa.edt(5) / (size * job.resolution);
		job.value = new float[job.resolution * job.resolution];
		// Parallel.For returns only after every row has run, so value is complete when it is
		// returned.
		Parallel.For(oa.edr(0), job.resolution, job.Row);
		return job.value;
	}

	/// <summary>
	/// Computes one cellular sample at cell-space point (x, y). It scans the cells within range of
	/// the containing cell, places density jittered feature points in each from a seeded hash
	/// chain, keeps the nearest and second-nearest distances and the hash of the nearest point, and
	/// maps them to a value through distanceFunction.
	/// </summary>
	private static float CellularValue(float x, float y, int density, float jitter, int distanceMetric, float metricMorph, float axesAngularJitter, float cajClustering, float anisotropy, int distanceFunction, int seed)
	{
		// exponent is read only by metric 2, where it is the power of a Minkowski-style distance;
		// it comes from the tangent of metricMorph, so changing metricMorph changes that power.
		float exponent = MathF.Tan(metricMorph * oa.edt(438)) + oa.edt(5);
		// This one pairing of morph and metric is rerouted to metric oa.edr(1) before any distance
		// is computed.
		if (metricMorph == oa.edt(5) && distanceMetric == oa.edr(3))
		{
			distanceMetric = oa.edr(1);
		}
		// The cast truncates toward zero, so -0.5 and 0.5 both fall in cell 0.
		int cellX = (int)x;
		int cellY = (int)y;
		float result = oa.edt(0);
		float nearest = oa.edt(434);
		float secondNearest = oa.edt(434);
		uint nearestHash = (uint)oa.edr(0);
		// anisotropy is rescaled here and then both widens the search range and scales dy up and
		// dx down; the wider range lets the loops reach cells whose points the stretch brings
		// within reach.
		anisotropy = oa.edt(5) + anisotropy * oa.edt(169);
		int range = oa.edr(1) + (int)(anisotropy * oa.edt(169));
		for (int j = cellY - range; j <= cellY + range; j += oa.edr(1))
		{
			for (int i = cellX - range; i <= cellX + range; i += oa.edr(1))
			{
				// Each cell's chain starts from HashCell plus seed, so the same cell and seed
				// always give the same points. Every later NextHash call steps that chain, and the
				// order of the steps decides which hash feeds which coordinate, so reordering them
				// changes the pattern for a given seed.
				uint hash = NextHash(HashCell(i, j) + (uint)seed);
				// The hash is stepped before each center even though the centers do not read it,
				// which keeps the point draws below at a fixed place in the chain.
				hash = NextHash(hash);
				float centerX = oa.edt(2) + i;
				hash = NextHash(hash);
				float centerY = oa.edt(2) + j;
				for (int k = oa.edr(0); k < density; k += oa.edr(1))
				{
					hash = NextHash(hash);
					// Masking keeps low hash bits, which oa.edt(439) scales into a float;
					// subtracting oa.edt(2) and multiplying by jitter sets how far the point moves
					// from the cell center, so a jitter of zero puts every point exactly on its
					// center.
					float pointX = centerX + ((float)(uint)((int)hash & oa.edr(238)) * oa.edt(439) - oa.edt(2)) * jitter;
					hash = NextHash(hash);
					float pointY = centerY + ((float)(uint)((int)hash & oa.edr(238)) * oa.edt(439) - oa.edt(2)) * jitter;
					hash = NextHash(hash);
					float dx;
					float dy;
					// With angular jitter on, the offset from sample to point is rotated by a
					// hashed angle before stretching, which turns the anisotropy axes per point.
					if (axesAngularJitter > oa.edt(0))
					{
						uint angleHash;
						// Above the clustering threshold the angle comes from the nearest point of
						// a coarser grid (coordinates divided by cajClustering, seed shifted), so
						// nearby points share one angle; otherwise each point uses its own hash.
						if (cajClustering > oa.edt(5))
						{
							angleHash = NearestCellHash(pointX / cajClustering, pointY / cajClustering, oa.edr(1), seed + oa.edr(1));
						}
						else
						{
							angleHash = hash;
						}
						// Stepping here in both branches keeps the chain aligned whether or not
						// the clustered hash was used.
						hash = NextHash(hash);
						float angle = (float)(uint)((int)angleHash & oa.edr(238)) * oa.edt(440) * axesAngularJitter;
						float cos = MathF.Cos(angle);
						float sin = MathF.Sin(angle);
						float negSin = -sin;
						// dx and dy are the offset rotated by angle, with cos on the diagonal and
						// sin and its negative off it.
						dx = (pointX - x) * cos + (pointY - y) * sin;
						dy = (pointX - x) * negSin + (pointY - y) * cos;
					}
					else
					{
						dx = pointX - x;
						dy = pointY - y;
					}
					// The stretch comes after the rotation, so anisotropy acts along the rotated
					// axes.
					dy *= anisotropy;
					dx /= anisotropy;
					float distance;
					switch (distanceMetric)
					{
					// Metric 0 blends Manhattan and Euclidean distance with metricMorph weighting
					// Manhattan, metric 1 does the same with Chebyshev, and any value other than
					// 0, 1 or 2 gives the constant oa.edt(5) for every point.
					case 0:
					{
						float euclidean = MathF.Sqrt(dx * dx + dy * dy);
						float manhattan = Math.Abs(dx) + Math.Abs(dy);
						distance = metricMorph * manhattan + (oa.edt(5) - metricMorph) * euclidean;
						break;
					}
					case 1:
					{
						float euclidean = MathF.Sqrt(dx * dx + dy * dy);
						float chebyshev = Math.Max(Math.Abs(dx), Math.Abs(dy));
						distance = metricMorph * chebyshev + (oa.edt(5) - metricMorph) * euclidean;
						break;
					}
					case 2:
						distance = MathF.Pow(MathF.Pow(Math.Abs(dx), exponent) + MathF.Pow(Math.Abs(dy), exponent), oa.edt(5) / exponent);
						break;
					default:
						distance = oa.edt(5);
						break;
					}
					// Keeps the two smallest distances in one pass: distances 0.4, 0.2, 0.3 leave
					// nearest 0.2 and secondNearest 0.3, since 0.2 pushes 0.4 down and 0.3 then
					// beats 0.4. nearestHash is the chain value after that point's draws.
					if (distance < nearest)
					{
						secondNearest = nearest;
						nearest = distance;
						nearestHash = hash;
					}
					else if (distance < secondNearest)
					{
						secondNearest = distance;
					}
				}
			}
		}
		// Case 0 gives one hashed value per nearest point, cases 1 and 2 fall with the nearest or
		// second-nearest distance, case 3 is their gap (0.3 minus 0.2 gives 0.1 in the trace
		// above) and case 4 a scaled ratio; any other distanceFunction returns the initial result.
		switch (distanceFunction)
		{
		case 0:
			result = (float)(uint)((int)nearestHash & oa.edr(238)) * oa.edt(441);
			break;
		case 1:
			result = oa.edt(5) - nearest * oa.edt(2);
			break;
		case 2:
			result = oa.edt(5) - secondNearest * oa.edt(2);
			break;
		case 3:
			result = secondNearest - nearest;
			break;
		case 4:
			result = oa.edt(1) * nearest / (nearest + secondNearest);
			break;
		}
		return result;
	}

	/// <summary>
	/// Returns the hash of the feature point closest to (x, y) among the cells within oa.edr(1) of
	/// its cell, drawing points from the same HashCell and NextHash chain as CellularValue but
	/// without jitter. Squared distance is enough because only the ordering of distances matters.
	/// </summary>
	private static uint NearestCellHash(float x, float y, int density, int seed)
	{
		int cellX = (int)x;
		int cellY = (int)y;
		float nearest = oa.edt(434);
		uint result = (uint)oa.edr(0);
		for (int j = cellY - oa.edr(1); j <= cellY + oa.edr(1); j += oa.edr(1))
		{
			for (int i = cellX - oa.edr(1); i <= cellX + oa.edr(1); i += oa.edr(1))
			{
				uint hash = NextHash(HashCell(i, j) + (uint)seed);
				for (int k = oa.edr(0); k < density; k += oa.edr(1))
				{
					hash = NextHash(hash);
					float pointX = i + (float)(uint)((int)hash & oa.edr(238)) * oa.edt(439);
					hash = NextHash(hash);
					float pointY = j + (float)(uint)((int)hash & oa.edr(238)) * oa.edt(439);
					hash = NextHash(hash);
					float dx = pointX - x;
					float dy = pointY - y;
					float distance = dx * dx + dy * dy;
					if (distance < nearest)
					{
						nearest = distance;
						result = hash;
					}
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Clamps entropy and noise_entropy, folds them with resolution into sizeCoeffGlobal,
	/// optionally turns data into a per-pixel gradient field, then fills the output rows in
	/// parallel through GaborJob.Row and GaborAt.
	/// </summary>
	internal static float[] Gabor(int resolution, float entropy, float noise_entropy, float anisotropy, float anisotropyDirection, int seed = 0, float[]? data = null)
	{
		GaborJob job = new GaborJob();
		job.Entropy = noise_entropy;
		job.anisotropy = anisotropy;
		job.anisotropyDirection = anisotropyDirection;
		job.seed = seed;
		job.resolution = resolution;
		entropy = Math.Max(entropy, oa.edt(85));
		// The direction is scaled once here, so every GaborAt call adds it to the angle as is.
		job.anisotropyDirection = job.anisotropyDirection * oa.edt(95);
		job.Entropy = Math.Max(job.Entropy, oa.edt(101));
		// sizeCoeffGlobal maps pixel indices to cell coordinates; it grows in proportion to
		// noise_entropy and shrinks as entropy or resolution grow.
		job.sizeCoeffGlobal = oa.edt(5) / (entropy * job.resolution) * job.Entropy;
		job.value = new float[job.resolution * job.resolution];
		job.dir = null;
		if (data != null)
		{
			// data is first passed through the global::__n664ff020c76f10924911311a call with an
			// argument proportional to resolution and entropy, and the gradients are taken of that
			// result rather than of the raw input.
			data = new global::__n664ff020c76f10924911311a().__nffcb85cda641ddaab771c744(data, job.resolution, oa.edt(74) * job.resolution * entropy, oa.edr(2));
			// When data is null, dir stays null and GaborAt uses its default direction for every
			// point.
			job.dir = ComputeGradients(data, job.resolution);
		}
		// dir must be set before this point because every row reads it; no row writes it.
		Parallel.For(oa.edr(0), job.resolution, job.Row);
		return job.value;
	}

	/// <summary>
	/// Sums kernels from the feature points of the cells around (x, y) and divides by the summed
	/// envelope weight. Each cell's point count comes from PointCount, and each point's base
	/// direction is the normalized gradient sampled from directions at the point times scale, or a
	/// fixed default when directions is null or the sampled gradient is zero.
	/// </summary>
	internal static float GaborAt(float x, float y, float entropy, float anisotropy, float anisotropyDirection, int seed = 0, Vector2[] directions = null, int resolution = 0, float scale = 1f)
	{
		int cellX = (int)x;
		int cellY = (int)y;
		float sum = oa.edt(0);
		float weight = oa.edt(0);
		for (int j = cellY - oa.edr(1); j <= cellY + oa.edr(1); j += oa.edr(1))
		{
			for (int i = cellX - oa.edr(1); i <= cellX + oa.edr(1); i += oa.edr(1))
			{
				// In an unchecked context the int addition wraps on overflow, so large hashes and
				// seeds still give a cellSeed.
				int cellSeed = (int)HashCell(i, j) + seed;
				int count = PointCount((uint)cellSeed);
				uint hash = NextHash((uint)cellSeed);
				for (int k = oa.edr(0); k < count; k += oa.edr(1))
				{
					hash = NextHash(hash);
					float pointX = i + (float)(uint)((int)hash & oa.edr(238)) * oa.edt(439);
					hash = NextHash(hash);
					float pointY = j + (float)(uint)((int)hash & oa.edr(238)) * oa.edt(439);
					float dirY;
					float dirX;
					// flat marks points whose sampled gradient is zero; they keep the full hashed
					// angle instead of the anisotropy-narrowed one.
					bool flat = oa.edr(0) != 0;
					if (directions == null)
					{
						dirY = oa.edt(5);
						dirX = oa.edt(0);
					}
					else
					{
						Vector2 gradient = SampleNearest(directions, resolution, pointX * scale, pointY * scale);
						// Testing for zero before Vector2.Normalize avoids normalizing a zero
						// vector, which yields NaN; GradientJob zeroes tiny components, so
						// near-flat areas also reach the default direction here.
						if (gradient.X != oa.edt(0) || gradient.Y != oa.edt(0))
						{
							gradient = Vector2.Normalize(gradient);
							dirY = gradient.Y;
							dirX = gradient.X;
						}
						else
						{
							dirY = oa.edt(5);
							dirX = oa.edt(0);
							flat = oa.edr(1) != 0;
						}
					}
					hash = NextHash(hash);
					// Flat points skip the narrowing factor, so their angle ignores anisotropy;
					// anisotropyDirection is then added to every angle.
					float angle = (float)(uint)((int)hash & oa.edr(238)) * oa.edt(439) * oa.edt(1) - oa.edt(5);
					if (!flat)
					{
						angle *= oa.edt(129) * (oa.edt(5) - anisotropy);
					}
					angle += anisotropyDirection;
					float sin = MathF.Sin(angle);
					float cos = MathF.Cos(angle);
					// This rotates the vector (dirY, dirX) by angle, so the wave runs along the
					// base direction with its components swapped.
					float rotatedX = cos * dirY - sin * dirX;
					float rotatedY = sin * dirY + cos * dirX;
					// Only points within squared distance oa.edt(5) of the sample contribute to
					// sum and weight.
					if ((pointX - x) * (pointX - x) + (pointY - y) * (pointY - y) < oa.edt(5))
					{
						sum += GaborKernel(x - pointX, y - pointY, entropy, rotatedX, rotatedY, ref weight);
					}
				}
			}
		}
		// The floor keeps the division finite when no point lies within reach and weight stays at
		// its start.
		weight = Math.Max(weight, oa.edt(442));
		return sum / weight;
	}

	/// <summary>
	/// Evaluates one kernel: a sine of the offset projected on (dirX, dirY), divided by entropy,
	/// times a polynomial envelope of distance. The envelope is also added to weight so GaborAt can
	/// normalize the sum.
	/// </summary>
	private static float GaborKernel(float dx, float dy, float entropy, float dirX, float dirY, ref float weight)
	{
		float distance = MathF.Sqrt(dx * dx + dy * dy);
		float falloff = oa.edt(5) - distance;
		float envelope = falloff * falloff;
		envelope *= oa.edt(1) - falloff;
		float wave = MathF.Sin((dx * dirX + dy * dirY) / entropy * oa.edt(2) * oa.edt(153));
		weight = weight + envelope;
		return wave * envelope;
	}

	/// <summary>
	/// Picks a cell's point count from a hashed bucket: the masked hash is checked against the
	/// thresholds in order and the first match wins, so each threshold only takes effect for
	/// buckets above the ones before it.
	/// </summary>
	private static int PointCount(uint seed)
	{
		uint bucket = NextHash(seed + (uint)oa.edr(8)) & (uint)oa.edr(239);
		if (bucket <= (uint)oa.edr(240))
		{
			return oa.edr(1);
		}
		if (bucket <= (uint)oa.edr(241))
		{
			return oa.edr(3);
		}
		if (bucket <= (uint)oa.edr(242))
		{
			return oa.edr(2);
		}
		if (bucket <= (uint)oa.edr(243))
		{
			return oa.edr(5);
		}
		if (bucket <= (uint)oa.edr(244))
		{
			return oa.edr(6);
		}
		return oa.edr(7);
	}

	/// <summary>
	/// Same bucketing as PointCount with more thresholds and so more possible counts.
	/// </summary>
	private static int PointCountDense(uint seed)
	{
		uint bucket = NextHash(seed + (uint)oa.edr(8)) & (uint)oa.edr(239);
		if (bucket <= (uint)oa.edr(207))
		{
			return oa.edr(1);
		}
		if (bucket <= (uint)oa.edr(245))
		{
			return oa.edr(3);
		}
		if (bucket <= (uint)oa.edr(246))
		{
			return oa.edr(2);
		}
		if (bucket <= (uint)oa.edr(247))
		{
			return oa.edr(5);
		}
		if (bucket <= (uint)oa.edr(248))
		{
			return oa.edr(6);
		}
		if (bucket <= (uint)oa.edr(249))
		{
			return oa.edr(7);
		}
		if (bucket <= (uint)oa.edr(250))
		{
			return oa.edr(8);
		}
		if (bucket <= (uint)oa.edr(251))
		{
			return oa.edr(9);
		}
		return oa.edr(10);
	}

	/// <summary>
	/// Mixes the cell coordinates by XOR and multiplication; in an unchecked context the int
	/// overflow wraps, and the cast keeps all 32 bits.
	/// </summary>
	private static uint HashCell(int x, int y)
	{
		return (uint)(((oa.edr(252) ^ x) * oa.edr(253) ^ y) * oa.edr(253));
	}

	/// <summary>
	/// One linear congruential step in uint arithmetic, which wraps modulo 2^32; callers chain it
	/// to draw successive pseudo-random values.
	/// </summary>
	private static uint NextHash(uint value)
	{
		return (uint)oa.edr(254) * value + (uint)oa.edr(255);
	}

	/// <summary>
	/// Sobel gradient at (x, y) with edge neighbours clamped: X is right column minus left column
	/// and Y top row minus bottom row, each with the middle entry counted twice. On data rising by
	/// 1 per pixel in x, an interior pixel gives X = (1 + 2 + 1) times 2 = 8 and Y = 0.
	/// </summary>
	private static Vector2 GradientAt(int x, int y, float[] data, int resolution)
	{
		int left = x - oa.edr(1);
		int right = x + oa.edr(1);
		if (left < oa.edr(0))
		{
			left = oa.edr(0);
		}
		else if (right > resolution - oa.edr(1))
		{
			right = resolution - oa.edr(1);
		}
		int top = y - oa.edr(1);
		int bottom = y + oa.edr(1);
		if (top < oa.edr(0))
		{
			top = oa.edr(0);
		}
		else if (bottom > resolution - oa.edr(1))
		{
			bottom = resolution - oa.edr(1);
		}
		float topLeft = data[top * resolution + left];
		float topCenter = data[top * resolution + x];
		float topRight = data[top * resolution + right];
		float midLeft = data[y * resolution + left];
		float midRight = data[y * resolution + right];
		float bottomLeft = data[bottom * resolution + left];
		float bottomCenter = data[bottom * resolution + x];
		float bottomRight = data[bottom * resolution + right];
		return new Vector2
		{
			X = topRight + midRight + midRight + bottomRight - topLeft - midLeft - midLeft - bottomLeft,
			Y = topLeft + topCenter + topCenter + topRight - bottomLeft - bottomCenter - bottomCenter - bottomRight
		};
	}

	/// <summary>
	/// Runs GradientJob.Row over every row in parallel and returns a resolution-squared gradient
	/// array, indexed row-major like data.
	/// </summary>
	private static Vector2[] ComputeGradients(float[] data, int resolution)
	{
		GradientJob job = new GradientJob();
		job.resolution = resolution;
		job.data = data;
		job.grad = new Vector2[job.resolution * job.resolution];
		Parallel.For(oa.edr(0), job.resolution, job.Row);
		return job.grad;
	}

	/// <summary>
	/// Truncates the coordinates and clamps them into the grid, so points outside the field read
	/// its edge pixels.
	/// </summary>
	private static Vector2 SampleNearest(Vector2[] field, int resolution, float x, float y)
	{
		int column = (int)x;
		int row = (int)y;
		column = Math.Max(Math.Min(column, resolution - oa.edr(1)), oa.edr(0));
		row = Math.Max(Math.Min(row, resolution - oa.edr(1)), oa.edr(0));
		return field[row * resolution + column];
	}

	/// <summary>
	/// Shifts the coordinates by oa.edt(2), clamps them into the grid, then blends the four
	/// surrounding vectors by the fractions fx and fy; x1 and y1 are clamped so the last row and
	/// column blend with themselves.
	/// </summary>
	private static Vector2 SampleBilinear(Vector2[] field, int resolution, float x, float y)
	{
		x -= oa.edt(2);
		y -= oa.edt(2);
		x = Math.Min(Math.Max(x, oa.edt(0)), (float)(resolution - oa.edr(1)));
		y = Math.Min(Math.Max(y, oa.edt(0)), (float)(resolution - oa.edr(1)));
		int x0 = (int)x;
		int y0 = (int)y;
		int x1 = Math.Min(x0 + oa.edr(1), resolution - oa.edr(1));
		int y1 = Math.Min(y0 + oa.edr(1), resolution - oa.edr(1));
		float fx = x - x0;
		float fy = y - y0;
		return (field[resolution * y0 + x0] * (oa.edt(5) - fx) + field[resolution * y0 + x1] * fx) * (oa.edt(5) - fy) + (field[resolution * y1 + x0] * (oa.edt(5) - fx) + field[resolution * y1 + x1] * fx) * fy;
	}

	/// <summary>
	/// Configures a kl instance from the parameters, then samples it per pixel through
	/// PerlinJob.Row. Any exception during setup or sampling is caught and a fresh map of the same
	/// size is returned instead, and the finally block disposes fn on both paths.
	/// </summary>
	internal static Map Perlin(int resolution, float scale = 0.5f, int octaves = 10, float gain = 0.5f, PerlinNoiseType noiseType = PerlinNoiseType.FBM, int seed = 0, NoiseWarpType warpType = NoiseWarpType.Complex, float warpStrength = 0.05f, float warpSize = 0.5f, int warpOctaves = 10, float swizzleX = 1f, float swizzleY = 1f, Vector2 offset = default(Vector2), Vector2 topLeft = default(Vector2), Vector2 bottomRight = default(Vector2))
	{
		PerlinJob job = new PerlinJob();
		job.Resolution = resolution;
		job.offset = offset;
		try
		{
			job.invert = oa.edr(0) != 0;
			// When both corners are left at default the viewport becomes zero to Vector2.One; if
			// only one corner is default, the caller's values stand.
			if (topLeft == default(Vector2))
			{
				if (bottomRight == default(Vector2))
				{
					bottomRight = Vector2.One;
				}
			}
			job.viewportSize = bottomRight - topLeft;
			job.viewportOffset = topLeft;
			// The type with value oa.edr(1) is remapped to oa.edr(3) and sets invert, so the later
			// switch sees the remapped type and PerlinJob.Row negates its samples.
			if ((int)noiseType == oa.edr(1))
			{
				noiseType = (PerlinNoiseType)oa.edr(3);
				job.invert = oa.edr(1) != 0;
			}
			job.noise = new Map(new Resolution(job.Resolution, job.Resolution), oa.edr(1));
			job.fn = new kl(seed);
			try
			{
				float pixel = oa.edt(142) / job.Resolution;
				// The frequency passed to fn.dha is the same product as frequency, and wavelength,
				// oa.edt(5) over it, is what PerlinJob.Row uses to turn offset into a position
				// shift.
				scale = oa.edt(5) - scale;
				float frequency = scale * oa.edt(97) * pixel;
				job.wavelength = oa.edt(5) / frequency;
				job.fn.dha(scale * oa.edt(97) * pixel);
				job.fn.dhc(swizzleX, swizzleY, oa.edt(5));
				job.fn.dhd(octaves);
				job.fn.dhb((kl.km)oa.edr(2));
				job.fn.dhf(gain);
				// Noise and warp enum values outside the listed cases leave the matching fn
				// setting unset here.
				switch (noiseType)
				{
				case PerlinNoiseType.FBM:
					job.fn.dhg((kl.kn)oa.edr(0));
					break;
				case PerlinNoiseType.Ridged:
					job.fn.dhg((kl.kn)oa.edr(3));
					break;
				case PerlinNoiseType.Billowy:
					job.fn.dhg((kl.kn)oa.edr(1));
					break;
				}
				switch (warpType)
				{
				case NoiseWarpType.None:
					job.fn.dhn((kl.kq)oa.edr(0));
					break;
				case NoiseWarpType.Simple:
					job.fn.dhn((kl.kq)oa.edr(1));
					break;
				case NoiseWarpType.Complex:
					job.fn.dhn((kl.kq)oa.edr(3));
					break;
				}
				job.fn.dhp(warpSize * oa.edt(81));
				job.fn.dho(warpStrength);
				job.fn.dhq(warpOctaves);
				job.resolutionInv = oa.edt(5) / job.Resolution;
				// fn is shared by every row callback; Parallel.For blocks until all rows finish,
				// so the finally block disposes fn only after sampling ends.
				Parallel.For(oa.edr(0), job.Resolution, job.Row);
				return job.noise;
			}
			finally
			{
				if (job.fn != null)
				{
					((IDisposable)job.fn).Dispose();
				}
			}
		}
		catch (Exception)
		{
			// job.Resolution was set before the try, so the fallback map has the requested size.
			return new Map(new Resolution(job.Resolution, job.Resolution), oa.edr(1));
		}
	}

	/// <summary>
	/// Follows the same pattern as Perlin: configures a kl instance and fills rows through
	/// VoronoiJob.Row, but with no catch, so exceptions reach the caller after the finally block
	/// disposes fn.
	/// </summary>
	internal static Map Voronoi(int resolution, float wavelength, VoronoiFunction function = VoronoiFunction.Euclidean, VoronoiForm form = VoronoiForm.P, int distanceMetric = 2, float metricMorph = 0.1f, float jitter = 0.3f, int octaves = 12, int seed = 0, float cellSizeX = 1f, float cellSizeY = 1f, float cajClustering = 0.45f, Vector2 offset = default(Vector2), Vector2 topLeft = default(Vector2), Vector2 bottomRight = default(Vector2))
	{
		VoronoiJob job = new VoronoiJob();
		job.Resolution = resolution;
		job.offset = offset;
		job.noise = new Map(global::__nbadf7074c44790bd13a94527.__n902674e8fbccfbccb2709864(job.Resolution), oa.edr(1));
		if (topLeft == default(Vector2))
		{
			if (bottomRight == default(Vector2))
			{
				bottomRight = Vector2.One;
			}
		}
		job.viewportSize = bottomRight - topLeft;
		job.viewportOffset = topLeft;
		job.fn = new kl(seed);
		try
		{
			float pixel = oa.edt(142) / job.Resolution;
			float frequency = wavelength * oa.edt(97) * pixel;
			job.wavelength = oa.edt(5) / frequency;
			job.fn.dha(wavelength * oa.edt(97) * pixel);
			job.fn.dhk(wavelength * (oa.edt(142) / job.Resolution));
			job.fn.dhc(cellSizeX, cellSizeY, oa.edt(5));
			job.fn.dhj((kl.km)oa.edr(2));
			job.fn.dhb((kl.km)oa.edr(8));
			job.fn.dhm(cajClustering);
			// VoronoiFunction zero selects kind oa.edr(0), the value oa.edr(1) selects kind
			// oa.edr(1), and every other value falls to kind oa.edr(3).
			if (function != 0)
			{
				if ((int)function == oa.edr(1))
				{
					job.fn.dhi((kl.ko)oa.edr(1));
				}
				else
				{
					job.fn.dhi((kl.ko)oa.edr(3));
				}
			}
			else
			{
				job.fn.dhi((kl.ko)oa.edr(0));
			}
			switch (form)
			{
			case VoronoiForm.C:
				job.fn.dhh((kl.kp)oa.edr(0));
				break;
			case VoronoiForm.N:
				job.fn.dhh((kl.kp)oa.edr(8));
				break;
			case VoronoiForm.R:
				job.fn.dhh((kl.kp)oa.edr(1));
				break;
			case VoronoiForm.P:
				job.fn.dhh((kl.kp)oa.edr(3));
				break;
			case VoronoiForm.A:
				job.fn.dhh((kl.kp)oa.edr(2));
				break;
			case VoronoiForm.S:
				job.fn.dhh((kl.kp)oa.edr(5));
				break;
			case VoronoiForm.M:
				job.fn.dhh((kl.kp)oa.edr(6));
				break;
			case VoronoiForm.D:
				job.fn.dhh((kl.kp)oa.edr(7));
				break;
			}
			// distanceMetric, jitter, metricMorph and octaves go through dhn, dhp, dho and dhq,
			// the same setters Perlin uses for its warp settings; a distanceMetric other than 0, 1
			// or 2 leaves dhn uncalled.
			switch (distanceMetric)
			{
			case 0:
				job.fn.dhn((kl.kq)oa.edr(0));
				break;
			case 1:
				job.fn.dhn((kl.kq)oa.edr(1));
				break;
			case 2:
				job.fn.dhn((kl.kq)oa.edr(3));
				break;
			}
			job.fn.dhp(jitter * oa.edt(81));
			job.fn.dho(metricMorph);
			job.fn.dhq(octaves);
			job.resolutionInv = oa.edt(5) / job.Resolution;
			Parallel.For(oa.edr(0), job.Resolution, job.Row);
			return job.noise;
		}
		finally
		{
			if (job.fn != null)
			{
				((IDisposable)job.fn).Dispose();
			}
		}
	}

	/// <summary>
	/// Copies the parameters into a MultifractalJob and derives its values: anisotropy and rotation
	/// become the global sampling axes, relativeFeatureSize becomes the octave where gain changes
	/// start, and the warp settings become a strength in pixel units. Optional WarpRow passes fill
	/// warpVectors first, then Row sums the octaves per pixel. The three pooled buffers are
	/// disposed in reverse order of allocation once both parallel passes have returned.
	/// </summary>
	public static Map MultiFractal3(Resolution resolution, MultifractalNoiseType noiseType, int octaves, float largescaleSize, float relativeFeatureSize, float fractalGain, float edgeSmoothing, VariationType variationType, float variation, float smoothness, float bias, float variationContrast, float damping, bool warping, int warpOctaves, float relativeWarpSize, float warpStrength, float warpRoughness, float warpAttenuation, float warpIterations, int seed, float anisotropy, float relativeWarpAnisotropy, float rotation, Vector2 offset, Vector2 topLeft, Vector2 bottomRight)
	{
		MultifractalJob job = new MultifractalJob();
		job.offset = offset;
		job.largescaleSize = largescaleSize;
		job.warpRoughness = warpRoughness;
		job.warpOctaves = warpOctaves;
		job.seed = seed;
		job.resolution = resolution;
		job.warpStrength = warpStrength;
		job.warpIterations = warpIterations;
		job.variationType = variationType;
		job.noiseType = noiseType;
		job.edgeSmoothing = edgeSmoothing;
		job.variation = variation;
		job.smoothness = smoothness;
		job.variationContrast = variationContrast;
		job.damping = damping;
		job.bias = bias;
		job.fractalGain = fractalGain;
		job.octaves = octaves;
		// Both sizes are floored at oa.edt(155) before any division or logarithm reads them.
		job.largescaleSize = Math.Max(job.largescaleSize, oa.edt(155));
		relativeWarpSize = Math.Max(relativeWarpSize, oa.edt(155));
		float featureSize = relativeFeatureSize * job.largescaleSize;
		job.edgeSmoothing = job.edgeSmoothing * oa.edt(2);
		job.warpGain = oa.edt(5) - warpAttenuation * oa.edt(2);
		job.resolutionInv = Vector2.One / (Vector2)job.resolution;
		job.viewportSize = bottomRight - topLeft;
		job.viewportOffset = topLeft;
		// stretch grows exponentially with anisotropy and splits into reciprocal axis factors;
		// each is then passed through tanh and scaled by oa.edt(443), so no axis factor exceeds
		// oa.edt(443) in magnitude.
		float stretch = MathF.Exp(anisotropy * oa.edt(4));
		float warpStretch = MathF.Exp(anisotropy * relativeWarpAnisotropy * oa.edt(4));
		Vector2 axisScale = new Vector2(oa.edt(5) / stretch, stretch);
		axisScale = new Vector2(oa.edt(443) * MathF.Tanh(axisScale.X * oa.edt(2)), oa.edt(443) * MathF.Tanh(axisScale.Y * oa.edt(2)));
		Vector2 warpAxisScale = new Vector2(oa.edt(5) / warpStretch, warpStretch);
		warpAxisScale = new Vector2(oa.edt(443) * MathF.Tanh(warpAxisScale.X * oa.edt(2)), oa.edt(443) * MathF.Tanh(warpAxisScale.Y * oa.edt(2)));
		// The same cos and sin build the noise and the warp axes, which differ only in their axis
		// scales.
		float cos = MathF.Cos(rotation / oa.edt(75) * oa.edt(129));
		float sin = MathF.Sin(rotation / oa.edt(75) * oa.edt(129));
		job.globalAxisX = new Vector2(cos * axisScale.X, sin * axisScale.Y);
		job.globalAxisY = new Vector2(sin * axisScale.X, -cos * axisScale.Y);
		job.globalAxisXWarp = new Vector2(cos * warpAxisScale.X, sin * warpAxisScale.Y);
		job.globalAxisYWarp = new Vector2(sin * warpAxisScale.X, -cos * warpAxisScale.Y);
		// An octaves value of zero is replaced by a count that grows with the logarithm of
		// largescaleSize times the horizontal resolution.
		if (job.octaves == 0)
		{
			job.octaves = (int)(Math.Log((double)(job.largescaleSize * job.resolution.X)) * oa.edu(12)) + oa.edr(1);
		}
		job.value = new Map(job.resolution, oa.edr(1));
		// Row adds each octave into value, so it is cleared before any row runs.
		job.value.Clear();
		// featureOctave splits into iFeatureOctave and a fraction: for 2.3, octaves 0 to 2 keep
		// the starting amplitude, the fraction 0.3 sets featureOctaveCoeff and featureOctaveGain,
		// octave 3 gets the featureOctaveGain factor and each later octave one more fractalGain
		// factor.
		float featureOctave = (float)(Math.Log((double)Math.Max(job.largescaleSize / featureSize, oa.edt(5))) * oa.edu(12));
		job.iFeatureOctave = (int)featureOctave;
		job.featureOctaveCoeff = oa.edt(5) - (featureOctave - job.iFeatureOctave);
		job.featureOctaveGain = (float)Math.Exp((oa.edt(5) - (featureOctave - job.iFeatureOctave)) * Math.Log((double)job.fractalGain));
		// One axis pair per octave plus one, because Row reads index octave + oa.edr(1) when
		// preparing the next octave's positions.
		job.axisX = new PoolArray<Vector2>(job.octaves + oa.edr(1));
		try
		{
			job.axisY = new PoolArray<Vector2>(job.octaves + oa.edr(1));
			try
			{
				job.warpSize = relativeWarpSize * job.largescaleSize;
				// warpStrength is converted to pixel units by warp size times horizontal
				// resolution and, above oa.edt(5) iterations, divided by the square root of the
				// iteration count, since WarpRow adds one displacement per iteration.
				job.warpStrength = job.warpStrength * (job.warpSize * job.resolution.X);
				if (job.warpIterations > oa.edt(5))
				{
					job.warpStrength = job.warpStrength / MathF.Sqrt(job.warpIterations);
				}
				job.warpStrength = job.warpStrength * oa.edt(1);
				job.warpVectors = new Map<Vector2>(job.resolution, oa.edr(1));
				try
				{
					job.warpVectors.Clear();
					// WarpRow must finish before Row starts because Row reads warpVectors for
					// every pixel; with warping off, Row reads the cleared vectors.
					if (warping)
					{
						Parallel.For(oa.edr(0), job.resolution.Y, job.WarpRow);
					}
					for (int k = oa.edr(0); k < job.octaves + oa.edr(1); k += oa.edr(1))
					{
						// Each octave's axes are turned by a further fixed angle step, with the Y
						// axis offset from X by oa.edu(29), so successive octaves sample along
						// differently rotated axes.
						double angleX = k * oa.edt(444) * oa.edu(28);
						double angleY = k * oa.edt(444) * oa.edu(28) + oa.edu(29);
						job.axisX[k] = new Vector2((float)Math.Cos(angleX), (float)Math.Sin(angleX));
						job.axisY[k] = new Vector2((float)Math.Cos(angleY), (float)Math.Sin(angleY));
					}
					job.variationContrastCoeff = oa.edt(5);
					// The coefficient is only recomputed for a nonzero contrast, and Row applies
					// contrast only then as well.
					if (job.variationContrast != oa.edt(0))
					{
						job.variationContrastCoeff = oa.edt(5) / (float)(Math.Exp((double)job.variationContrast) - oa.edu(5));
					}
					Parallel.For(oa.edr(0), job.resolution.Y, job.Row);
					return job.value;
				}
				finally
				{
					if (job.warpVectors != null)
					{
						((IDisposable)job.warpVectors).Dispose();
					}
				}
			}
			finally
			{
				if (job.axisY != null)
				{
					((IDisposable)job.axisY).Dispose();
				}
			}
		}
		finally
		{
			if (job.axisX != null)
			{
				((IDisposable)job.axisX).Dispose();
			}
		}
	}

	/// <summary>
	/// Splits off the sign, replaces magnitudes above oa.edt(1) by oa.edt(169), sends magnitudes
	/// between oa.edt(5) and oa.edt(1) through a quadratic, leaves smaller ones unchanged and
	/// restores the sign.
	/// </summary>
	private static float SoftSaturate(float value)
	{
		float sign;
		if (value < oa.edt(0))
		{
			value = -value;
			sign = oa.edt(135);
		}
		else
		{
			sign = oa.edt(5);
		}
		if (value > oa.edt(1))
		{
			value = oa.edt(169);
		}
		else if (value > oa.edt(5))
		{
			value -= oa.edt(5);
			value *= oa.edt(1) - value;
			value = value * oa.edt(2) + oa.edt(5);
		}
		return sign * value;
	}

	/// <summary>
	/// Splits off the sign, caps magnitudes above oa.edt(5) at oa.edt(5), sends smaller ones
	/// through a polynomial in the first and fifth powers, then restores the sign.
	/// </summary>
	private static float SoftClamp(float value)
	{
		float sign;
		if (value < oa.edt(0))
		{
			value = -value;
			sign = oa.edt(135);
		}
		else
		{
			sign = oa.edt(5);
		}
		if (value > oa.edt(5))
		{
			value = oa.edt(5);
		}
		else
		{
			value = (oa.edt(166) * value - value * value * value * value * value) * oa.edt(76);
		}
		return sign * value;
	}

	/// <summary>
	/// RidgedEdge and BillowyEdge return exact negatives of each other for the same inputs, both
	/// affine in SmoothAbs of the value.
	/// </summary>
	private static float RidgedEdge(float value, float smoothing)
	{
		value = SmoothAbs(value, smoothing);
		return oa.edt(83) - oa.edt(169) * value;
	}

	private static float BillowyEdge(float value, float smoothing)
	{
		value = SmoothAbs(value, smoothing);
		return oa.edt(169) * value - oa.edt(83);
	}

	/// <summary>
	/// Below smoothing the magnitude becomes value squared over smoothing, above it a linear
	/// continuation; the result is then divided by oa.edt(1) minus smoothing and offset by a
	/// multiple of smoothing. With smoothing zero the quadratic branch is never taken, since a
	/// magnitude is never below zero, so that branch never divides by zero.
	/// </summary>
	private static float SmoothAbs(float value, float smoothing)
	{
		value = MathF.Abs(value);
		if (value < smoothing)
		{
			value /= smoothing;
			value *= value;
			value *= smoothing;
		}
		else
		{
			value = smoothing + (value - smoothing) * oa.edt(1);
		}
		value /= oa.edt(1) - smoothing;
		return value + smoothing * oa.edt(82);
	}

	/// <summary>
	/// Both terms are odd in value, so the curve flips sign with its input.
	/// </summary>
	private static float CubicCurve(float value)
	{
		return oa.edt(2) * value * value * value + oa.edt(2) * value;
	}

	/// <summary>
	/// The numerator is value times an even expression and the denominator depends on value only
	/// through magnitudes, so the result for -v is the negative of the result for v.
	/// </summary>
	private static float RationalSigmoid(float value)
	{
		float abs = MathF.Abs(value);
		float square = value * value;
		return value * (oa.edt(445) + oa.edt(445) * abs + (oa.edt(446) + oa.edt(447) * abs) * square) / (oa.edt(448) + (oa.edt(448) + square) * MathF.Abs(value + oa.edt(449) * value * abs));
	}

	/// <summary>
	/// Fixed-size octave sum with one shared kl instance: InitRow builds each row's positions on
	/// the starting axes, then each octave rotates the axes, reseeds the shared noise with the
	/// octave index, and AccumulateRow adds that octave's samples at the positions built in the
	/// step before and rebuilds the row's positions on the new axes.
	/// </summary>
	internal static float[] dbu()
	{
		OctaveSumJob job = new OctaveSumJob();
		job.resolution = oa.edr(30);
		int octaves = oa.edr(11);
		job.noise = new kl(oa.edr(33));
		job.noise.dhb((kl.km)oa.edr(3));
		job.value = new float[job.resolution * job.resolution];
		job.vectorSet = new kl.kr[job.resolution];
		float angleX = oa.edt(0);
		float angleY = oa.edt(348);
		job.axisX = new Vector2(MathF.Cos(angleX), MathF.Sin(angleX));
		job.axisY = new Vector2(MathF.Cos(angleY), MathF.Sin(angleY));
		Parallel.For(oa.edr(0), job.resolution, job.InitRow);
		for (int octave = oa.edr(0); octave < octaves; octave += oa.edr(1))
		{
			angleX = (octave + oa.edr(1)) * oa.edt(450) * oa.edt(95);
			angleY = (octave + oa.edr(1)) * oa.edt(450) * oa.edt(95) + oa.edt(348);
			job.axisX = new Vector2(MathF.Cos(angleX), MathF.Sin(angleX));
			job.axisY = new Vector2(MathF.Cos(angleY), MathF.Sin(angleY));
			job.noise.dgz(octave);
			// The delegate is created on the first octave and stored in accumulateRow, so later
			// octaves reuse it instead of allocating a new one.
			Parallel.For(oa.edr(0), job.resolution, job.accumulateRow ?? (job.accumulateRow = job.AccumulateRow));
		}
		return job.value;
	}

	/// <summary>
	/// Same kind of octave sum as dbu, but each Row call creates its own kl instance and walks
	/// every octave for that row, using axis pairs precomputed for every octave plus one.
	/// </summary>
	internal static float[] dbv()
	{
		OctaveRowJob job = new OctaveRowJob();
		job.resolution = oa.edr(30);
		job.octaves = oa.edr(11);
		job.value = new float[job.resolution * job.resolution];
		job.axisX = new Vector2[job.octaves + oa.edr(1)];
		job.axisY = new Vector2[job.octaves + oa.edr(1)];
		for (int octave = oa.edr(0); octave < job.octaves + oa.edr(1); octave += oa.edr(1))
		{
			float angleX = octave * oa.edt(450) * oa.edt(95);
			float angleY = octave * oa.edt(450) * oa.edt(95) + oa.edt(348);
			job.axisX[octave] = new Vector2(MathF.Cos(angleX), MathF.Sin(angleX));
			job.axisY[octave] = new Vector2(MathF.Cos(angleY), MathF.Sin(angleY));
		}
		Parallel.For(oa.edr(0), job.resolution, job.Row);
		return job.value;
	}

	/// <summary>
	/// Carries Cellular's parameters to the row callback; every field is set before Parallel.For
	/// and only value is written during it, one row per call.
	/// </summary>
	private sealed class CellularJob
	{
		public float[] value;
		public int resolution;
		public float sizeCoeffGlobal;
		public int density;
		public float jitter;
		public int distanceMetric;
		public float metricMorph;
		public float axesAngularJitter;
		public float cajClustering;
		public float anisotropy;
		public int distanceFunction;
		public int seed;

		/// <summary>
		/// Maps each pixel index to cell space by sizeCoeffGlobal and stores the CellularValue
		/// sample at its row-major index.
		/// </summary>
		internal void Row(int y)
		{
			for (int x = oa.edr(0); x < resolution; x += oa.edr(1))
			{
				value[y * resolution + x] = CellularValue(x * sizeCoeffGlobal, y * sizeCoeffGlobal, density, jitter, distanceMetric, metricMorph, axesAngularJitter, cajClustering, anisotropy, distanceFunction, seed);
			}
		}
	}

	private sealed class GradientJob
	{
		public int resolution;
		public float[] data;
		public Vector2[] grad;

		/// <summary>
		/// Repeats GradientAt's Sobel stencil for every pixel of the row, then zeroes components
		/// smaller than oa.edt(347) in magnitude, so near-flat gradients count as zero in GaborAt's
		/// flat test.
		/// </summary>
		internal void Row(int y)
		{
			for (int x = oa.edr(0); x < resolution; x += oa.edr(1))
			{
				int left = x - oa.edr(1);
				int right = x + oa.edr(1);
				if (left < oa.edr(0))
				{
					left = oa.edr(0);
				}
				else if (right > resolution - oa.edr(1))
				{
					right = resolution - oa.edr(1);
				}
				int top = y - oa.edr(1);
				int bottom = y + oa.edr(1);
				if (top < oa.edr(0))
				{
					top = oa.edr(0);
				}
				else if (bottom > resolution - oa.edr(1))
				{
					bottom = resolution - oa.edr(1);
				}
				float topLeft = data[top * resolution + left];
				float topCenter = data[top * resolution + x];
				float topRight = data[top * resolution + right];
				float midLeft = data[y * resolution + left];
				float midRight = data[y * resolution + right];
				float bottomLeft = data[bottom * resolution + left];
				float bottomCenter = data[bottom * resolution + x];
				float bottomRight = data[bottom * resolution + right];
				Vector2 gradient = new Vector2
				{
					X = topRight + midRight + midRight + bottomRight - topLeft - midLeft - midLeft - bottomLeft,
					Y = topLeft + topCenter + topCenter + topRight - bottomLeft - bottomCenter - bottomCenter - bottomRight
				};
				if (Math.Abs(gradient.X) < oa.edt(347))
				{
					gradient.X = oa.edt(0);
				}
				if (Math.Abs(gradient.Y) < oa.edt(347))
				{
					gradient.Y = oa.edt(0);
				}
				grad[resolution * y + x] = gradient;
			}
		}
	}

	private sealed class PerlinJob
	{
		public int Resolution;
		public Vector2 offset;
		public float resolutionInv;
		public Vector2 viewportOffset;
		public Vector2 viewportSize;
		public float wavelength;
		public kl fn;
		public Map noise;
		public bool invert;

		/// <summary>
		/// The pixel index is scaled by resolutionInv into the viewport, shifted by offset times
		/// wavelength times resolutionInv, moved by oa.edt(2) on both axes and rescaled by
		/// Resolution; fn then fills values for the whole row in one call. The pooled arrays belong
		/// to this call, so rows never share buffers.
		/// </summary>
		internal void Row(int y)
		{
			using (PoolArray<Vector3> positions = new PoolArray<Vector3>(Resolution))
			{
				for (int x = oa.edr(0); x < Resolution; x += oa.edr(1))
				{
					Vector2 position = new Vector2((float)x, (float)y) * resolutionInv;
					position = viewportOffset + position * viewportSize;
					position += offset * wavelength * resolutionInv;
					position -= new Vector2(oa.edt(2), oa.edt(2));
					position *= (float)Resolution;
					positions[x] = new Vector3(position.X, position.Y, oa.edt(0));
				}
				using PoolArray<float> values = new PoolArray<float>(Resolution);
				kl.kr vectors = new kl.kr(positions.Data, Resolution, oa.edr(1), oa.edr(1), oa.edr(0));
				fn.dhx(values.Data, vectors, oa.edt(0), oa.edt(0), oa.edt(0));
				for (int x = oa.edr(0); x < Resolution; x += oa.edr(1))
				{
					// invert flips the sample's sign before it is scaled by oa.edt(2) and offset
					// by oa.edt(2).
					noise[x, y] = oa.edt(2) + values[x] * (!invert ? oa.edt(5) : oa.edt(135)) * oa.edt(2);
				}
			}
		}
	}

	private sealed class VoronoiJob
	{
		public int Resolution;
		public float resolutionInv;
		public Vector2 viewportOffset;
		public Vector2 viewportSize;
		public Vector2 offset;
		public float wavelength;
		public kl fn;
		public Map noise;

		/// <summary>
		/// Same position mapping as PerlinJob.Row, without the invert option.
		/// </summary>
		internal void Row(int y)
		{
			using (PoolArray<Vector3> positions = new PoolArray<Vector3>(Resolution))
			{
				for (int x = oa.edr(0); x < Resolution; x += oa.edr(1))
				{
					Vector2 position = new Vector2((float)x, (float)y) * resolutionInv;
					position = viewportOffset + position * viewportSize;
					position += offset * wavelength * resolutionInv;
					position -= new Vector2(oa.edt(2), oa.edt(2));
					position *= (float)Resolution;
					positions[x] = new Vector3(position.X, position.Y, oa.edt(0));
				}
				using PoolArray<float> values = new PoolArray<float>(Resolution);
				kl.kr vectors = new kl.kr(positions.Data, Resolution, oa.edr(1), oa.edr(1), oa.edr(0));
				fn.dhx(values.Data, vectors, oa.edt(0), oa.edt(0), oa.edt(0));
				for (int x = oa.edr(0); x < Resolution; x += oa.edr(1))
				{
					noise[x, y] = oa.edt(2) + values[x] * oa.edt(2);
				}
			}
		}
	}

	private sealed class MultifractalJob
	{
		public Vector2 resolutionInv;
		public Vector2 viewportOffset;
		public Vector2 viewportSize;
		public Vector2 offset;
		public float largescaleSize;
		public Vector2 globalAxisX;
		public Vector2 globalAxisY;
		public Vector2 globalAxisXWarp;
		public Vector2 globalAxisYWarp;
		public float warpSize;
		public float warpRoughness;
		public int warpOctaves;
		public int seed;
		public Resolution resolution;
		/// <summary>
		/// Per-pixel displacement in pixel units; WarpRow adds into it and Row reads it for every
		/// octave.
		/// </summary>
		public Map<Vector2> warpVectors;
		public float warpStrength;
		public float warpIterations;
		public VariationType variationType;
		/// <summary>
		/// Per-octave sampling axes; Row reads index zero for the first positions and index octave
		/// + oa.edr(1) when preparing the next octave.
		/// </summary>
		public PoolArray<Vector2> axisX;
		public PoolArray<Vector2> axisY;
		public MultifractalNoiseType noiseType;
		public float warpGain;
		public float edgeSmoothing;
		public float variation;
		public float smoothness;
		public float variationContrast;
		/// <summary>
		/// First octave at which contrast and gain changes apply.
		/// </summary>
		public int iFeatureOctave;
		public float variationContrastCoeff;
		public float featureOctaveCoeff;
		public float damping;
		public Map value;
		public float bias;
		public float featureOctaveGain;
		public float fractalGain;
		public int octaves;

		/// <summary>
		/// Scales the pixel position by resolutionInv, places it in the viewport, adds offset times
		/// largescaleSize, shifts by oa.edt(2), applies the global rotated and stretched axes and
		/// finally the per-octave axes.
		/// </summary>
		internal Vector3 ToNoiseSpace(float x, float y, Vector2 axisU, Vector2 axisV)
		{
			Vector2 position = new Vector2(x, y) * resolutionInv;
			position = viewportOffset + position * viewportSize;
			position += offset * largescaleSize;
			position -= new Vector2(oa.edt(2), oa.edt(2));
			position = globalAxisX * position.X + globalAxisY * position.Y;
			position = axisU * position.X + axisV * position.Y;
			return new Vector3(position, oa.edt(0));
		}

		/// <summary>
		/// Same mapping as ToNoiseSpace but through the warp axes, which share the rotation and use
		/// the warp anisotropy.
		/// </summary>
		internal Vector3 ToWarpSpace(float x, float y, Vector2 axisU, Vector2 axisV)
		{
			Vector2 position = new Vector2(x, y) * resolutionInv;
			position = viewportOffset + position * viewportSize;
			position += offset * largescaleSize;
			position -= new Vector2(oa.edt(2), oa.edt(2));
			position = globalAxisXWarp * position.X + globalAxisYWarp * position.Y;
			position = axisU * position.X + axisV * position.Y;
			return new Vector3(position, oa.edt(0));
		}

		/// <summary>
		/// Two kl instances, reseeded with consecutive seeds each round, sample X and Y
		/// displacement at the same unwarped positions, and each round's pair times warpStrength is
		/// added into warpVectors. Positions never move between rounds, so rounds differ only by
		/// seed.
		/// </summary>
		internal void WarpRow(int y)
		{
			using kl noiseX = new kl(oa.edr(33));
			noiseX.dhb((kl.km)oa.edr(2));
			noiseX.dhn((kl.kq)oa.edr(0));
			noiseX.dha(oa.edt(5) / warpSize);
			noiseX.dhf(warpRoughness);
			noiseX.dhd(warpOctaves);
			using kl noiseY = new kl(oa.edr(33));
			noiseY.dhb((kl.km)oa.edr(2));
			noiseY.dhn((kl.kq)oa.edr(0));
			noiseY.dha(oa.edt(5) / warpSize);
			noiseY.dhf(warpRoughness);
			noiseY.dhd(warpOctaves);
			int warpSeed = seed + oa.edr(29);
			using PoolArray<float> warpX = new PoolArray<float>(resolution.X);
			using PoolArray<float> warpY = new PoolArray<float>(resolution.X);
			using PoolArray<Vector3> positions = new PoolArray<Vector3>(resolution.X);
			for (int x = oa.edr(0); x < resolution.X; x += oa.edr(1))
			{
				positions[x] = ToWarpSpace(x, y, new Vector2(oa.edt(5), oa.edt(0)), new Vector2(oa.edt(0), oa.edt(5)));
			}
			kl.kr vectors = new kl.kr(positions.Data, resolution.X, oa.edr(1), oa.edr(1), oa.edr(0));
			// k is compared with the float warpIterations, so 2.5 runs three rounds (k = 0, 1, 2)
			// and zero runs none.
			for (int k = oa.edr(0); k < warpIterations; k += oa.edr(1))
			{
				noiseX.dgz(warpSeed);
				warpSeed += oa.edr(1);
				noiseY.dgz(warpSeed);
				warpSeed += oa.edr(1);
				noiseX.dhx(warpX.Data, vectors, oa.edt(0), oa.edt(0), oa.edt(0));
				noiseY.dhx(warpY.Data, vectors, oa.edt(0), oa.edt(0), oa.edt(0));
				for (int x = oa.edr(0); x < resolution.X; x += oa.edr(1))
				{
					warpVectors[x, y] = warpVectors[x, y] + new Vector2(warpX[x], warpY[x]) * warpStrength;
				}
			}
		}

		/// <summary>
		/// Each octave samples the main noise, and a separate variation noise for variation type
		/// zero, shapes both for billowy or ridged types, updates a per-pixel weight that carries
		/// between octaves, adds the weighted sample times amplitude into value, and moves each
		/// position onto the next octave's axes with a warp offset scaled by warpScale. Afterwards
		/// the row is divided by the summed amplitudes and offset by oa.edt(2).
		/// </summary>
		internal void Row(int y)
		{
			float amplitude = oa.edt(5);
			float amplitudeSum = oa.edt(0);
			float frequency = oa.edt(5) / largescaleSize;
			float warpScale = oa.edt(5);
			int noiseSeed = seed;
			int variationSeed = seed + oa.edr(119);
			using kl noise = new kl(oa.edr(33));
			noise.dhb((kl.km)oa.edr(3));
			noise.dhn((kl.kq)oa.edr(0));
			using kl variationNoise = new kl(oa.edr(33));
			variationNoise.dhb((kl.km)oa.edr(3));
			variationNoise.dhn((kl.kq)oa.edr(0));
			using PoolArray<float> noiseRow = new PoolArray<float>(resolution.X);
			using PoolArray<float> variationValues = new PoolArray<float>(resolution.X);
			// For variation type oa.edr(1) this alias is pointed at noiseRow, so the weights then
			// follow the main noise itself.
			PoolArray<float> variationRow = variationValues;
			using PoolArray<float> weights = new PoolArray<float>(resolution.X);
			using PoolArray<Vector3> positions = new PoolArray<Vector3>(resolution.X);
			// weights carries each pixel's weight from one octave to the next, so it starts at
			// oa.edt(5) for every pixel.
			weights.Clear(oa.edt(5));
			if ((int)variationType == oa.edr(1))
			{
				variationRow = noiseRow;
			}
			Vector2 axisU = axisX[oa.edr(0)];
			Vector2 axisV = axisY[oa.edr(0)];
			for (int x = oa.edr(0); x < resolution.X; x += oa.edr(1))
			{
				positions[x] = ToNoiseSpace(x + warpVectors[x, y].X, y + warpVectors[x, y].Y, axisU, axisV);
			}
			kl.kr vectors = new kl.kr(positions.Data, resolution.X, oa.edr(1), oa.edr(1), oa.edr(0));
			for (int octave = oa.edr(0); octave < octaves; octave += oa.edr(1))
			{
				axisU = axisX[octave + oa.edr(1)];
				axisV = axisY[octave + oa.edr(1)];
				// Non-FBM types sample at oa.edt(2) times frequency, and the variation noise
				// matches whichever frequency the main noise used.
				if (noiseType == 0)
				{
					noise.dha(frequency);
				}
				else
				{
					noise.dha(oa.edt(2) * frequency);
				}
				// Both streams advance their seed by one per octave, the variation stream starting
				// oa.edr(119) above the base seed.
				noise.dgz(noiseSeed);
				noiseSeed += oa.edr(1);
				noise.dhx(noiseRow.Data, vectors, oa.edt(0), oa.edt(0), oa.edt(0));
				if (variationType == 0)
				{
					if (noiseType == 0)
					{
						variationNoise.dha(frequency);
					}
					else
					{
						variationNoise.dha(oa.edt(2) * frequency);
					}
					variationNoise.dgz(variationSeed);
					variationSeed += oa.edr(1);
					variationNoise.dhx(variationRow.Data, vectors, oa.edt(0), oa.edt(0), oa.edt(0));
				}
				// Positions for octave n after the first use a warp scaled by oa.edt(5) times
				// warpGain to the power n, while octave 0 uses the raw warp.
				warpScale *= warpGain;
				for (int x = oa.edr(0); x < resolution.X; x += oa.edr(1))
				{
					float variationValue = variationRow[x];
					switch (noiseType)
					{
					case MultifractalNoiseType.Billowy:
						variationValue = BillowyEdge(variationValue, edgeSmoothing);
						break;
					case MultifractalNoiseType.Ridged:
						variationValue = RidgedEdge(variationValue, edgeSmoothing);
						break;
					case MultifractalNoiseType.FBM:
						break;
					}
					variationValue = variationValue * oa.edt(2) + oa.edt(2);
					if (variation > oa.edt(0))
					{
						variationValue = (float)(Math.Exp((double)(oa.edt(83) * variationValue)) - oa.edu(5)) * oa.edt(451);
					}
					else
					{
						variationValue = (float)(Math.Exp((double)(oa.edt(452) * variationValue)) - oa.edu(5)) * oa.edt(453);
					}
					variationValue = variationValue * oa.edt(1) - oa.edt(5);
					float weight = weights[x];
					// The factor is an exponential of (variationValue - smoothness) times
					// variation, so a variation of zero leaves the weight unchanged by this step.
					weight *= MathF.Exp((variationValue - smoothness) * variation);
					// From iFeatureOctave on, a nonzero contrast replaces the weight by its
					// exponential contrast curve; at exactly iFeatureOctave the old and contrasted
					// weights are blended by featureOctaveCoeff.
					if (variationContrast != oa.edt(0) && octave >= iFeatureOctave)
					{
						float contrasted = (float)(Math.Exp((double)(weight * variationContrast)) - oa.edu(5)) * variationContrastCoeff;
						if (octave == iFeatureOctave)
						{
							weight = (oa.edt(5) - featureOctaveCoeff) * weight + featureOctaveCoeff * contrasted;
						}
						else
						{
							weight = contrasted;
						}
					}
					// damped and the next line are two saturating rational forms of the weight;
					// damping blends them, the blend is stored for the next octave, and one more
					// saturating step gives this octave's weight.
					float damped = oa.edt(5) - oa.edt(5) / (oa.edt(5) + weight);
					weight = oa.edt(81) * (oa.edt(5) - oa.edt(5) / (oa.edt(5) + oa.edt(454) * weight));
					weight = damping * damped + (oa.edt(5) - damping) * weight;
					weights[x] = weight;
					weight = oa.edt(5) - oa.edt(5) / (oa.edt(5) + weight);
					float noiseValue = noiseRow[x];
					switch (noiseType)
					{
					case MultifractalNoiseType.Billowy:
						noiseValue = BillowyEdge(noiseValue, edgeSmoothing);
						break;
					case MultifractalNoiseType.Ridged:
						noiseValue = RidgedEdge(noiseValue, edgeSmoothing);
						break;
					case MultifractalNoiseType.FBM:
						break;
					}
					// bias is multiplied by (weight - oa.edt(2)), so its contribution changes sign
					// as the weight crosses oa.edt(2).
					float sum = value[x, y] + (noiseValue * weight + bias * (weight - oa.edt(2))) * amplitude;
					value[x, y] = sum;
					// These positions divide the warp by viewportSize, which the first octave's
					// positions did not.
					positions[x] = ToNoiseSpace(x + warpVectors[x, y].X * warpScale / viewportSize.X, y + warpVectors[x, y].Y * warpScale / viewportSize.Y, axisU, axisV);
				}
				vectors = new kl.kr(positions.Data, resolution.X, oa.edr(1), oa.edr(1), oa.edr(0));
				amplitudeSum += amplitude;
				// frequency doubles each octave, so octave 3 samples at eight times the starting
				// frequency.
				frequency += frequency;
				// Amplitude stays at its start through iFeatureOctave, is scaled by
				// featureOctaveGain once after it, and by fractalGain after every later octave.
				if (octave >= iFeatureOctave)
				{
					if (octave == iFeatureOctave)
					{
						amplitude *= featureOctaveGain;
					}
					else
					{
						amplitude *= fractalGain;
					}
				}
			}
			// amplitudeSum holds every amplitude used, so dividing by it rescales the sum by the
			// total amplitude.
			float normalizer = oa.edt(5) / amplitudeSum;
			for (int x = oa.edr(0); x < resolution.X; x += oa.edr(1))
			{
				float scaled = value[x, y] * normalizer;
				value[x, y] = scaled + oa.edt(2);
			}
		}
	}

	private sealed class OctaveSumJob
	{
		public int resolution;
		public Vector2 axisX;
		public Vector2 axisY;
		public kl.kr[] vectorSet;
		public kl noise;
		public float[] value;
		public Action<int> accumulateRow;

		internal void InitRow(int y)
		{
			Vector3[] positions = new Vector3[resolution];
			for (int x = oa.edr(0); x < resolution; x += oa.edr(1))
			{
				Vector2 position = axisX * (float)x + axisY * (float)y;
				positions[x] = new Vector3(position.X, position.Y, oa.edt(0));
			}
			vectorSet[y] = new kl.kr(positions, resolution, oa.edr(1), oa.edr(1), oa.edr(0));
		}

		/// <summary>
		/// Samples the row at the positions stored by the previous step, adds the values into
		/// value, then stores positions on the current axes for the next octave.
		/// </summary>
		internal void AccumulateRow(int y)
		{
			Vector3[] positions = new Vector3[resolution];
			float[] values = new float[resolution];
			noise.dhx(values, vectorSet[y], oa.edt(0), oa.edt(0), oa.edt(0));
			for (int x = oa.edr(0); x < resolution; x += oa.edr(1))
			{
				value[y * resolution + x] += values[x];
				Vector2 position = axisX * (float)x + axisY * (float)y;
				positions[x] = new Vector3(position.X, position.Y, oa.edt(0));
			}
			vectorSet[y] = new kl.kr(positions, resolution, oa.edr(1), oa.edr(1), oa.edr(0));
		}
	}

	private sealed class OctaveRowJob
	{
		public int resolution;
		public Vector2[] axisX;
		public Vector2[] axisY;
		public float[] value;
		public int octaves;

		/// <summary>
		/// Reseeds this row's own kl instance with the octave index each octave, adds the samples
		/// into value and moves the positions onto the next octave's axes.
		/// </summary>
		internal void Row(int y)
		{
			kl noise = new kl(oa.edr(33));
			noise.dhb((kl.km)oa.edr(3));
			float[] values = new float[resolution];
			Vector3[] positions = new Vector3[resolution];
			Vector2 axisU = axisX[oa.edr(0)];
			Vector2 axisV = axisY[oa.edr(0)];
			for (int x = oa.edr(0); x < resolution; x += oa.edr(1))
			{
				Vector2 position = axisU * (float)x + axisV * (float)y;
				positions[x] = new Vector3(position.X, position.Y, oa.edt(0));
			}
			kl.kr vectors = new kl.kr(positions, resolution, oa.edr(1), oa.edr(1), oa.edr(0));
			for (int octave = oa.edr(0); octave < octaves; octave += oa.edr(1))
			{
				axisU = axisX[octave + oa.edr(1)];
				axisV = axisY[octave + oa.edr(1)];
				noise.dgz(octave);
				noise.dhx(values, vectors, oa.edt(0), oa.edt(0), oa.edt(0));
				for (int x = oa.edr(0); x < resolution; x += oa.edr(1))
				{
					value[y * resolution + x] += values[x];
					Vector2 position = axisU * (float)x + axisV * (float)y;
					positions[x] = new Vector3(position.X, position.Y, oa.edt(0));
				}
				vectors = new kl.kr(positions, resolution, oa.edr(1), oa.edr(1), oa.edr(0));
			}
		}
	}

	private sealed class GaborJob
	{
		public float sizeCoeffGlobal;
		public float Entropy;
		public float anisotropy;
		public float anisotropyDirection;
		public int seed;
		public Vector2[] dir;
		public int resolution;
		public float[] value;

		/// <summary>
		/// Samples GaborAt once per pixel at its cell-space position; passing oa.edt(5) over
		/// sizeCoeffGlobal as scale reverses the pixel-to-cell scaling up to that factor, so
		/// GaborAt can index dir by pixel. The result is scaled by oa.edt(2) and offset by
		/// oa.edt(2).
		/// </summary>
		internal void Row(int y)
		{
			for (int x = oa.edr(0); x < resolution; x += oa.edr(1))
			{
				float sum = oa.edt(0);
				float weight = oa.edt(5);
				float weightSum = oa.edt(0);
				sum += GaborAt(x * sizeCoeffGlobal, y * sizeCoeffGlobal, Entropy, anisotropy, anisotropyDirection, seed, dir, resolution, oa.edt(5) / sizeCoeffGlobal) * weight;
				weightSum += weight;
				value[y * resolution + x] = sum / weightSum * oa.edt(2) + oa.edt(2);
			}
		}
	}
}
