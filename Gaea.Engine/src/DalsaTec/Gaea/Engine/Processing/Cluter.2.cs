/*
 * Turns the values of a Map into color channels in two ways: a spline gradient built from Float4
 * stops, or linear blending through a Vector3 table. ApplyColorPalette turns a Color array into
 * positioned stops and passes them to ApplyGradient. ApplyLookupTable samples any Vector3 table,
 * such as the clut fields or an entry of AllCluts. The static constructor fills the seed arrays,
 * SymbolColors and the 22 clut tables from ResourceArrays and ResourceStrings, and only then
 * gathers the tables into AllCluts. Every index, size and float constant is read through
 * ResourceArrays keys rather than written inline.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing._1D.Spline;

namespace DalsaTec.Gaea.Engine.Processing;

public static class Cluter
{
	/// <summary>
	/// Keys into ResourceArrays that give target slots: entry n names the slot for the n-th color
	/// in BuildTable and for the n-th symbol color. Its first 22 keys also place the tables in
	/// AllCluts, in the same order, and its first seven place the PrimarySeeds colors.
	/// </summary>
	private static readonly int[] SlotKeys =
	{
		1, 0, 3, 4, 2, 20, 25, 40, 30, 23, 27, 49, 48, 75, 22,
		76, 18, 57, 56, 125, 51, 46, 45, 47, 78, 55, 131, 38, 82, 83
	};

	/// <summary>
	/// Color arrays that are filled once by the static constructor; each is built from float
	/// components or a parsed string, never from a clut table.
	/// </summary>
	internal static Color[] PrimarySeeds;

	internal static Color[] SymbolColors;

	internal static Color[] SecondarySeeds;

	internal static Color[] TertiarySeeds;

	internal static Color[] QuaternarySeeds;

	/// <summary>
	/// Each clut table is built by BuildTable in the static constructor and is also referenced from
	/// AllCluts, so writing to an element changes both views.
	/// </summary>
	public static Vector3[] clutGlobal;

	public static Vector3[] clutDesert;

	public static Vector3[] clutArid;

	public static Vector3[] clutHimalaya;

	public static Vector3[] clutMontBlanc;

	public static Vector3[] clutTundra;

	public static Vector3[] clutSichuan;

	public static Vector3[] clutEmberSky;

	public static Vector3[] clutRosevale;

	public static Vector3[] clutAutumnRidge;

	public static Vector3[] clutVerdigris;

	public static Vector3[] clutDuskstone;

	public static Vector3[] clutSagebrush;

	public static Vector3[] clutIberia;

	public static Vector3[] clutFrontier;

	public static Vector3[] clutBoreal;

	public static Vector3[] clutCopperTeal;

	public static Vector3[] clutPrairie;

	public static Vector3[] clutEucalyptus;

	public static Vector3[] clutLilacStone;

	public static Vector3[] clutRustSage;

	public static Vector3[] clutDustveil;

	/// <summary>
	/// Holds the same array instances as the clut fields, one slot per table, at slots taken from
	/// the first 22 SlotKeys entries.
	/// </summary>
	public static List<Vector3[]> AllCluts;

	internal static Map ApplyColorPalette(Map map, Color[] colors)
	{
		// Each color becomes one gradient stop, and its index in the array decides its position
		// along the gradient.
		int count = colors.Length;
		Float4[] gradient = new Float4[count];
		for (int index = ResourceArrays.GetInt32(1); index < count; index += ResourceArrays.GetInt32(0))
		{
			// The index is divided by count minus the loop step value, so stops are spread evenly
			// over the range. Arrays that are not longer than that step get the fixed fallback
			// position instead, which keeps the divisor above zero.
			float position = ((count > ResourceArrays.GetInt32(0)) ? ((float)index / (float)(count - ResourceArrays.GetInt32(0))) : ResourceArrays.GetSingle(7));
			gradient[index] = colors[index].ToFloat4(position);
		}
		// ApplyGradient keys its splines on each stop's W, so the order of the colors matters only
		// through the positions computed above.
		return ApplyGradient(map, gradient);
	}

	internal static Map ApplyGradient(Map map, Float4[] GradientData)
	{
		// The list gets one entry per output channel, but only three slots receive a spline below,
		// one each for the X, Y and Z components.
		int count = ResourceArrays.GetInt32(4);
		List<Polyline1DIrregular> splines = new List<Polyline1DIrregular>(count);
		// SetCount gives the list its full length filled with nulls, so the span can assign slots
		// directly without Add calls.
		CollectionsMarshal.SetCount(splines, count);
		Span<Polyline1DIrregular> span = CollectionsMarshal.AsSpan(splines);
		span[ResourceArrays.GetInt32(1)] = new Polyline1DIrregular((PolylineInterpolationMethod)ResourceArrays.GetInt32(3));
		span[ResourceArrays.GetInt32(0)] = new Polyline1DIrregular((PolylineInterpolationMethod)ResourceArrays.GetInt32(3));
		span[ResourceArrays.GetInt32(3)] = new Polyline1DIrregular((PolylineInterpolationMethod)ResourceArrays.GetInt32(3));
		// RebuildFromUnsortedData sorts by the key selector, so stops may arrive in any order; W
		// is the key and one color component is the value.
		splines[ResourceArrays.GetInt32(1)].RebuildFromUnsortedData<Float4>(GradientData, (Float4 item) => item.W, (Float4 item) => item.X);
		splines[ResourceArrays.GetInt32(0)].RebuildFromUnsortedData<Float4>(GradientData, (Float4 item) => item.W, (Float4 item) => item.Y);
		splines[ResourceArrays.GetInt32(3)].RebuildFromUnsortedData<Float4>(GradientData, (Float4 item) => item.W, (Float4 item) => item.Z);
		// The output has the same resolution as the input and a channel count read from
		// ResourceArrays.
		Map y = new Map(map.Resolution, ResourceArrays.GetInt32(4));
		// Process hands each vector of input values with its context; sChannel picks the spline,
		// so every channel index it reports must land on one of the three filled slots.
		y.Process(map, (Vector<float> value, Map.ProcessContext context) => splines[context.sChannel].Interpolate(value));
		return y;
	}

	internal static Map ApplyLookupTable(Map map, Vector3[] lut)
	{
		// The output map is allocated before the parallel loop so that every row task writes into
		// the same R, G and B channels.
		Map output = new Map(map.Resolution, ResourceArrays.GetInt32(4));
		// The highest index a sample can reach; the input is scaled by this value to map it onto
		// the table's span.
		int maxIndex = lut.Length - ResourceArrays.GetInt32(0);
		int width = map.Resolution.X;
		int height = map.Resolution.Y;
		// Rows run in parallel, and each task writes only its own row of the output, so no locking
		// is needed.
		Parallel.For(ResourceArrays.GetInt32(1), height, row =>
		{
			for (int x = ResourceArrays.GetInt32(1); x < width; x += ResourceArrays.GetInt32(0))
			{
				// Clamping keeps out-of-range map values at the table's ends. Example: a scaled
				// position of 2.4 gives lower 2, upper 3 and fraction 0.4, so the result is 60% of
				// lut[2] plus 40% of lut[3].
				float position = Math.Clamp(map[x, row], ResourceArrays.GetSingle(7), ResourceArrays.GetSingle(1)) * maxIndex;
				int lower = (int)position;
				// The cap at maxIndex means a position landing on the last entry blends that entry
				// with itself instead of reading one past it.
				int upper = Math.Min(lower + ResourceArrays.GetInt32(0), maxIndex);
				float fraction = position - lower;
				Vector3 from = lut[lower];
				Vector3 to = lut[upper];
				Vector3 value = from + (to - from) * fraction;
				output.R[x, row] = value.X;
				output.G[x, row] = value.Y;
				output.B[x, row] = value.Z;
			}
		});
		return output;
	}

	private static Vector3[] BuildTable(int sizeKey, params int[] colorKeys)
	{
		// The size comes from a ResourceArrays key, so tables that share a sizeKey have the same
		// length whatever number of colors they list.
		Vector3[] table = new Vector3[ResourceArrays.GetInt32(sizeKey)];
		for (int n = 0; n < colorKeys.Length; n++)
		{
			// The n-th color key pairs with the n-th SlotKeys entry, so colorKeys can hold at most
			// SlotKeys.Length entries. Slots that no key reaches keep the default zero Vector3.
			int index = ResourceArrays.GetInt32(SlotKeys[n]);
			// Each color is stored as a string in ResourceStrings and parsed by the Color
			// constructor before being reduced to a Vector3.
			Color color = new Color(ResourceStrings.LookupString(colorKeys[n]));
			table[index] = color.ToVector3();
		}
		return table;
	}

	/// <summary>
	/// Runs once before the first use of any static member. The tables must be built before
	/// AllCluts is filled, or the list would hold nulls.
	/// </summary>
	static Cluter()
	{
		// Seven colors are built from float components and placed at slots read through the same
		// keys as the first seven SlotKeys entries.
		Color[] primary = new Color[ResourceArrays.GetInt32(40)];
		primary[ResourceArrays.GetInt32(1)] = new Color(ResourceArrays.GetSingle(73), ResourceArrays.GetSingle(7), ResourceArrays.GetSingle(1));
		primary[ResourceArrays.GetInt32(0)] = new Color(ResourceArrays.GetSingle(74), ResourceArrays.GetSingle(7), ResourceArrays.GetSingle(75));
		primary[ResourceArrays.GetInt32(3)] = new Color(ResourceArrays.GetSingle(7), ResourceArrays.GetSingle(7), ResourceArrays.GetSingle(1));
		primary[ResourceArrays.GetInt32(4)] = new Color(ResourceArrays.GetSingle(7), ResourceArrays.GetSingle(1), ResourceArrays.GetSingle(7));
		primary[ResourceArrays.GetInt32(2)] = new Color(ResourceArrays.GetSingle(1), ResourceArrays.GetSingle(1), ResourceArrays.GetSingle(7));
		primary[ResourceArrays.GetInt32(20)] = new Color(ResourceArrays.GetSingle(1), ResourceArrays.GetSingle(2), ResourceArrays.GetSingle(7));
		primary[ResourceArrays.GetInt32(25)] = new Color(ResourceArrays.GetSingle(1), ResourceArrays.GetSingle(7), ResourceArrays.GetSingle(7));
		PrimarySeeds = primary;

		// These 30 string keys match the 30 entries of SlotKeys one for one, so the loop below
		// never runs past SlotKeys.
		int[] symbolKeys =
		{
			8706, 8752, 8751, 8796, 8781, 8815, 9147, 9141, 9122, 9181,
			9164, 9209, 9189, 8989, 8981, 10841, 10838, 10823, 10866, 10849,
			11161, 11153, 11187, 11169, 11260, 11235, 11058, 11045, 11118, 11442
		};
		Color[] symbols = new Color[ResourceArrays.GetInt32(53)];
		for (int n = 0; n < symbolKeys.Length; n++)
		{
			int index = ResourceArrays.GetInt32(SlotKeys[n]);
			symbols[index] = new Color(ResourceStrings.LookupString(symbolKeys[n]));
		}
		SymbolColors = symbols;

		// The secondary, tertiary and quaternary arrays each fill two slots, mixing the
		// one-argument and three-argument Color constructors.
		Color[] secondary = new Color[ResourceArrays.GetInt32(3)];
		secondary[ResourceArrays.GetInt32(1)] = new Color(ResourceArrays.GetSingle(1));
		secondary[ResourceArrays.GetInt32(0)] = new Color(ResourceArrays.GetSingle(1), ResourceArrays.GetSingle(7), ResourceArrays.GetSingle(7));
		SecondarySeeds = secondary;

		Color[] tertiary = new Color[ResourceArrays.GetInt32(3)];
		tertiary[ResourceArrays.GetInt32(1)] = new Color(ResourceArrays.GetSingle(1));
		tertiary[ResourceArrays.GetInt32(0)] = new Color(ResourceArrays.GetSingle(7), ResourceArrays.GetSingle(7), ResourceArrays.GetSingle(1));
		TertiarySeeds = tertiary;

		Color[] quaternary = new Color[ResourceArrays.GetInt32(3)];
		quaternary[ResourceArrays.GetInt32(1)] = new Color(ResourceArrays.GetSingle(7));
		quaternary[ResourceArrays.GetInt32(0)] = new Color(ResourceArrays.GetSingle(1));
		QuaternarySeeds = quaternary;

		// In each call the first argument is the size key and the remaining arguments are string
		// keys for the colors, in slot order.
		clutGlobal = BuildTable(23, 11518, 11273, 11310, 11330, 11386, 11378, 11373, 11672, 11667);
		clutDesert = BuildTable(18, 11662, 11705, 11700, 11695, 11738, 11733, 11712, 11771, 11766, 11745, 11548, 11543, 11522, 11581, 11560, 11555);
		clutArid = BuildTable(46, 11934, 11926, 11918, 12418, 12481, 12537, 13561, 13365, 15775, 15767, 15796, 15778, 15831, 15812, 15858, 15843, 15643, 15635, 15660, 688, 676);
		clutHimalaya = BuildTable(56, 724, 708, 754, 742, 528, 518, 544, 582, 615, 927, 919, 897, 953, 945, 1678, 1722, 1711, 1747);
		clutMontBlanc = BuildTable(51, 1739, 1786, 2828, 2858, 2850, 2906, 2902, 3692, 4828, 4820, 4812, 4639, 4619, 4659, 6069, 6106, 6100, 6092, 6084, 1747);
		clutTundra = BuildTable(51, 6115, 5902, 5929, 5965, 6011, 5992, 5989, 6289, 6287, 6334, 6318, 6357, 6342, 6387, 6370, 6153, 6200, 6197, 6232, 6229);
		clutSichuan = BuildTable(18, 6212, 6259, 6255, 6558, 6543, 6587, 6568, 6566, 6615, 6594, 6654, 6634, 6630, 6418, 6414, 6460);
		clutEmberSky = BuildTable(56, 6440, 6436, 7349, 7330, 7599, 7591, 7638, 7621, 7665, 7657, 7649, 7451, 7486, 7496, 7522, 58034, 58031, 57942);
		clutRosevale = BuildTable(56, 58456, 58485, 58756, 58800, 58792, 58789, 58847, 58829, 58862, 58854, 58642, 59023, 59100, 59113, 58886, 58993, 59525, 59397);
		clutAutumnRidge = BuildTable(57, 59474, 59503, 59836, 59849, 59878, 59699, 59712, 60061, 60074, 60103, 59924, 59937, 60030, 60299, 60376, 60405, 60162);
		clutVerdigris = BuildTable(57, 60241, 60270, 60572, 60554, 60670, 60427, 60506, 60522, 60807, 60884, 60897, 60734, 60747, 61104, 61156, 60977, 61006);
		clutDuskstone = BuildTable(46, 61339, 61389, 61210, 61239, 61252, 61585, 61614, 61691, 61485, 61562, 61847, 61860, 61937, 61710, 61787, 61800, 62085, 62162, 62191, 62012, 62025);
		clutSagebrush = BuildTable(46, 62054, 62387, 62400, 62237, 62287, 62641, 62670, 62491, 62504, 62533, 62866, 62916, 62737, 62766, 62843, 63112, 63141, 63218, 62991, 63068, 63081);
		clutIberia = BuildTable(57, 63366, 63443, 63456, 63293, 63343, 63676, 63689, 63718, 63539, 63552, 63901, 63951, 63772, 63785, 63814, 64147, 64160);
		clutFrontier = BuildTable(57, 64253, 64047, 64124, 64393, 64422, 64499, 64256, 64349, 64362, 64647, 64724, 64737, 64574, 64587, 64920, 64949, 64962);
		clutBoreal = BuildTable(57, 64799, 64812, 64889, 65174, 65187, 65264, 65037, 65114, 65143, 65412, 65489, 65518, 65339, 65352, 65381, 49330, 49359);
		clutCopperTeal = BuildTable(76, 49180, 49193, 49222, 49555, 49568, 49661, 49418, 49447, 49524, 49830, 49907, 49664, 49757, 49770, 50055);
		clutPrairie = BuildTable(18, 50132, 50145, 49982, 49995, 50328, 50357, 50370, 50207, 50220, 50297, 50582, 50595, 50672, 50445, 50522, 50551);
		clutEucalyptus = BuildTable(76, 50820, 50897, 50926, 50747, 50760, 50789, 51122, 51151, 50972, 51022, 51355, 51405, 51226, 51255, 51268);
		clutLilacStone = BuildTable(18, 51601, 51630, 51707, 51464, 51578, 51863, 51876, 51953, 51726, 51824, 52109, 52223, 51980, 52057, 52086, 52355);
		clutRustSage = BuildTable(18, 52432, 52461, 52282, 52311, 52324, 52694, 52707, 52565, 52578, 52948, 52961, 52798, 52811, 53144, 53194, 53223);
		clutDustveil = BuildTable(76, 53065, 53094, 53448, 53477, 53335, 53348, 53681, 53710, 53531, 53544, 53573, 53943, 53956, 53777, 53806);

		int b = ResourceArrays.GetInt32(45);
		List<Vector3[]> list = new List<Vector3[]>(b);
		// As in ApplyGradient, SetCount pre-sizes the list with nulls so that slots can be
		// assigned through the span.
		CollectionsMarshal.SetCount(list, b);
		Span<Vector3[]> span = CollectionsMarshal.AsSpan(list);
		span[ResourceArrays.GetInt32(1)] = clutGlobal;
		span[ResourceArrays.GetInt32(0)] = clutDesert;
		span[ResourceArrays.GetInt32(3)] = clutArid;
		span[ResourceArrays.GetInt32(4)] = clutHimalaya;
		span[ResourceArrays.GetInt32(2)] = clutMontBlanc;
		span[ResourceArrays.GetInt32(20)] = clutTundra;
		span[ResourceArrays.GetInt32(25)] = clutSichuan;
		span[ResourceArrays.GetInt32(40)] = clutEmberSky;
		span[ResourceArrays.GetInt32(30)] = clutRosevale;
		span[ResourceArrays.GetInt32(23)] = clutAutumnRidge;
		span[ResourceArrays.GetInt32(27)] = clutVerdigris;
		span[ResourceArrays.GetInt32(49)] = clutDuskstone;
		span[ResourceArrays.GetInt32(48)] = clutSagebrush;
		span[ResourceArrays.GetInt32(75)] = clutIberia;
		span[ResourceArrays.GetInt32(22)] = clutFrontier;
		span[ResourceArrays.GetInt32(76)] = clutBoreal;
		span[ResourceArrays.GetInt32(18)] = clutCopperTeal;
		span[ResourceArrays.GetInt32(57)] = clutPrairie;
		span[ResourceArrays.GetInt32(56)] = clutEucalyptus;
		span[ResourceArrays.GetInt32(125)] = clutLilacStone;
		span[ResourceArrays.GetInt32(51)] = clutRustSage;
		span[ResourceArrays.GetInt32(46)] = clutDustveil;
		AllCluts = list;
	}
}
