/*
 * Builds noise maps from a resolution and a seed: Gaussian values, uniform per-cell values, sparse
 * maps of randomly placed dots, and a scaled Perlin field. The dot scatterers take coordinates and
 * values from a seeded generator, so the same arguments give the same map. Fixed steps its own
 * hash through a uint passed by reference, while the other scatterers use XorShift64Star. The
 * relative flag scales the dot count with map width, against 1024 in Fixed and 4096 elsewhere.
 * FixedWhiteMapped keeps only dots that fall where a guide map is above 0.001.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

internal static partial class RandomNoises
{
	/// <summary>
	/// Fills a new map from a GaussianNoiseGenerator built with the given mean, standard deviation
	/// and seed.
	/// </summary>
	internal static Map Gaussian(Resolution resolution, int seed, float mean = 0.0f, float stdDev = 1f)
	{
		GaussianNoiseGenerator gaussianNoiseGenerator = new GaussianNoiseGenerator(mean, stdDev, seed);
		Map map = new Map(resolution, 1);
		gaussianNoiseGenerator.Generate(map);
		return map;
	}

	internal static Map Random(Resolution resolution, float min = 0f, float max = 1f, int seed = 0)
	{
		Map map = new Map(resolution);
		XorShift64Star rnd = new XorShift64Star(seed);
		// Cells are filled in data order from one generator, so a cell's value depends on both the
		// seed and its index.
		for (int i = 0; i < map.Data.Length; i++)
		{
			map.Data[i] = rnd.NextFloat(min, max);
		}
		return map;
	}

	internal static Map Fixed(Resolution resolution, int count, bool relative = false, float min = 0f, float max = 1f, int seed = 0)
	{
		Map map = new Map(resolution);
		int x = resolution.X;
		int y = resolution.Y;
		if (relative)
		{
			// The product is taken as a long so a large count times width cannot overflow before
			// the division; e.g. count 100 at width 2048 gives 200.
			count = (int)((long)count * x / 1024);
		}
		// This check comes after scaling, so a negative scaled count or an empty resolution
		// returns the map untouched.
		if (count < 0 || x <= 0 || y <= 0)
		{
			return map;
		}
		uint state = (uint)seed;
		float range = max - min;
		// Each pass makes three draws in a fixed order (column, row, value), and the loop runs
		// count + 1 times; a dot landing on a used cell overwrites it.
		for (int i = 0; i <= count; i++)
		{
			uint column = Next(ref state) % (uint)x;
			uint row = Next(ref state) % (uint)y;
			float value = min + NextFloat(ref state) * range;
			map[(int)column, (int)row] = value;
		}
		return map;
	}

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
	private static uint Next(ref uint state)
	{
		// The state advances by a constant on every call and the return value is a mixed form of
		// it; the >>> shifts stay unsigned on the int values.
		state += 2654435769u;
		int mixed = (int)((state ^ (state >> 17)) * 477197009);
		int remixed = (mixed ^ (mixed >>> 14)) * 662998931;
		return (uint)(remixed ^ (remixed >>> 17));
	}

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
	private static float NextFloat(ref uint state)
	{
		// Keeps the top 23 bits of the next hash and scales them to a float.
		return (float)(Next(ref state) >> 9) * 2.3841858E-07f;
	}

	internal static Map FixedOld(Resolution resolution, int count, bool relative = false, float min = 0f, float max = 1f, int seed = 0)
	{
		Map map = new Map(resolution);
		map.Clear(0f);
		XorShift64Star rnd = new XorShift64Star(seed);
		int x = resolution.X;
		if (relative)
		{
			// Scales the count to the width against a 4096 base.
			count = (int)(count * ((float)x / 4096f));
		}
		int y = resolution.Y;
		for (int i = 0; i <= count; i++)
		{
			// The first coordinate is drawn from the width and the second from the height.
			map[rnd.NextInt(0, x), rnd.NextInt(0, y)] = rnd.NextFloat(min, max);
		}
		return map;
	}

	internal static Map FixedWhite(Resolution resolution, int count, float val, bool relative = false, int seed = 0)
	{
		Map map = new Map(resolution);
		map.Clear(0f);
		XorShift64Star rnd = new XorShift64Star(seed);
		int x = resolution.X;
		if (relative)
		{
			count = (int)(count * ((float)x / 4096f));
		}
		int maxX = x - 1;
		int maxY = resolution.Y - 1;
		// This loop runs count times, where Fixed and FixedOld run count + 1.
		for (int i = 0; i < count; i++)
		{
			// Scaling by x - 1 and y - 1 keeps indices within the map. The 0.001 nudge guards against a value
			// just below a whole number rounding down.
			map[(int)(rnd.NextFloat() * (float)maxX + 0.001f), (int)(rnd.NextFloat() * (float)maxY + 0.001f)] = val;
		}
		return map;
	}

	internal static Map FixedWhiteMapped(Map guide, int count, float val, bool relative = false, int seed = 0)
	{
		Map map = new Map(guide.Resolution);
		map.Clear(0f);
		XorShift64Star rnd = new XorShift64Star(seed);
		int x = guide.Resolution.X;
		if (relative)
		{
			count = (int)(count * ((float)x / 4096f));
		}
		int maxX = x - 1;
		int maxY = guide.Resolution.Y - 1;
		int placed = 0;
		// Written as !(v <= 0.001) so a NaN guide value also counts as usable; without this early
		// return the loop below could never place a dot.
		if (!Array.Exists(guide.Data, v => !(v <= 0.001f)))
		{
			return map;
		}
		// Only dots that land on guide values above 0.001 are counted, so the map is returned
		// empty when the guide has no such cell.
		while (placed < count)
		{
			int column = (int)(rnd.NextFloat() * (float)maxX + 0.001f);
			int row = (int)(rnd.NextFloat() * (float)maxY + 0.001f);
			if (!(guide[column, row] <= 0.001f))
			{
				map[column, row] = val;
				placed++;
			}
		}
		return map;
	}

	internal static Map Perlin(Resolution resolution, float height = 1f, int seed = 0)
	{
		// The Noises.Perlin result is multiplied by height.
		return Noises.Perlin(resolution.X, 0f, 15, 0.001f, PerlinNoiseType.Canonical, 0, NoiseWarpType.Canonical, 0.9f, 2f, 11) * height;
	}
}
