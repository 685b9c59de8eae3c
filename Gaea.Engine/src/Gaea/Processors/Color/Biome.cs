/*
 * Classifies each cell of a square heightfield into a biome colour from its height and a matching
 * wetness value, then draws the grid as an RGB image. GetBiomeImage may first jitter the shared
 * source heights in place. It then calls GetBiomeColor once per cell, packs the chosen colours
 * into a flat R,G,B float buffer, writes that into the image and smooths it. GetBiomeColor reads
 * the source, wet and optional bias arrays together with the altitude thresholds, so these must be
 * set with equal lengths before rendering.
 */
using System;
using System.Threading.Tasks;
using ImageMagick;

namespace Gaea.Processors.Color;

public class Biome
{
	/// <summary>
	/// GetBiomeImage replaces this with a generator built from its seed before any draw, so the
	/// jitter depends only on that seed.
	/// </summary>
	private Random _random = new Random(564);

	private bool _jitter = true;

	private bool _notSplat = true;

	private bool _ignoreDeserts = true;

	private bool _water = true;

	private bool _highlands = true;

	private bool _midlands = true;

	private bool _lowlands = true;

	/// <summary>
	/// Holds one height per pixel, and its length must be side × side. When Jitter is on,
	/// GetBiomeImage changes these values in place.
	/// </summary>
	private float[] _source;

	/// <summary>
	/// Holds wetness per cell, indexed like source. Values above 0.95 become water when Water is
	/// on.
	/// </summary>
	private float[] _wet;

	/// <summary>
	/// Holds an optional per-cell height offset scaled by Influence. When this is null, heights are
	/// used unchanged.
	/// </summary>
	private float[] _bias;

	private float _seaLevel;

	/// <summary>
	/// These thresholds are multiplied by YScale before being compared with height. Bands are
	/// tested from highest to lowest.
	/// </summary>
	private float _highAltitude = 0.8f;

	private float _midAltitude = 0.6f;

	private float _lowAltitude = 0.1f;

	private float _yScale = 1f;

	/// <summary>
	/// When true, colours are computed one cell at a time and wetness is raised to at least 0.0666.
	/// </summary>
	private bool _precise;

	private MagickColor _ocean = new MagickColor("#44447a");

	private MagickColor _coast = new MagickColor("#33335a");

	private MagickColor _lakeshore = new MagickColor("#225588");

	private MagickColor _lake = new MagickColor("#336699");

	private MagickColor _river = new MagickColor("#225588");

	private MagickColor _marsh = new MagickColor("#2f6666");

	private MagickColor _ice = new MagickColor("#99ffff");

	private MagickColor _beach = new MagickColor("#a09077");

	private MagickColor _snow = new MagickColor("#ffffff");

	private MagickColor _tundra = new MagickColor("#bbbbaa");

	private MagickColor _bare = new MagickColor("#888888");

	private MagickColor _scorched = new MagickColor("#555555");

	private MagickColor _taiga = new MagickColor("#99aa77");

	private MagickColor _shrubland = new MagickColor("#889977");

	private MagickColor _temperateDesert = new MagickColor("#c9d29b");

	private MagickColor _temperateRainForest = new MagickColor("#448855");

	private MagickColor _temperateDeciduousForest = new MagickColor("#679459");

	private MagickColor _grassland = new MagickColor("#88aa55");

	private MagickColor _subtropicalDesert = new MagickColor("#d2b98b");

	private MagickColor _tropicalRainForest = new MagickColor("#337755");

	private MagickColor _tropicalSeasonalForest = new MagickColor("#559944");

	private float _influence = 1f;

	public float[] source
	{
		get
		{
			return _source;
		}
		set
		{
			_source = value;
		}
	}

	public float[] wet
	{
		get
		{
			return _wet;
		}
		set
		{
			_wet = value;
		}
	}

	public float[] bias
	{
		get
		{
			return _bias;
		}
		set
		{
			_bias = value;
		}
	}

	public bool Jitter
	{
		get
		{
			return _jitter;
		}
		set
		{
			_jitter = value;
		}
	}

	public bool NotSplat
	{
		get
		{
			return _notSplat;
		}
		set
		{
			_notSplat = value;
		}
	}

	public bool IgnoreDeserts
	{
		get
		{
			return _ignoreDeserts;
		}
		set
		{
			_ignoreDeserts = value;
		}
	}

	public bool Water
	{
		get
		{
			return _water;
		}
		set
		{
			_water = value;
		}
	}

	public bool Highlands
	{
		get
		{
			return _highlands;
		}
		set
		{
			_highlands = value;
		}
	}

	public bool Midlands
	{
		get
		{
			return _midlands;
		}
		set
		{
			_midlands = value;
		}
	}

	public bool Lowlands
	{
		get
		{
			return _lowlands;
		}
		set
		{
			_lowlands = value;
		}
	}

	public float SeaLevel
	{
		get
		{
			return _seaLevel;
		}
		set
		{
			_seaLevel = value;
		}
	}

	public float HighAltitude
	{
		get
		{
			return _highAltitude;
		}
		set
		{
			_highAltitude = value;
		}
	}

	public float MidAltitude
	{
		get
		{
			return _midAltitude;
		}
		set
		{
			_midAltitude = value;
		}
	}

	public float LowAltitude
	{
		get
		{
			return _lowAltitude;
		}
		set
		{
			_lowAltitude = value;
		}
	}

	public float YScale
	{
		get
		{
			return _yScale;
		}
		set
		{
			_yScale = value;
		}
	}

	public MagickColor Ocean
	{
		get
		{
			return _ocean;
		}
		set
		{
			_ocean = value;
		}
	}

	public MagickColor COAST
	{
		get
		{
			return _coast;
		}
		set
		{
			_coast = value;
		}
	}

	public MagickColor LAKESHORE
	{
		get
		{
			return _lakeshore;
		}
		set
		{
			_lakeshore = value;
		}
	}

	public MagickColor Lake
	{
		get
		{
			return _lake;
		}
		set
		{
			_lake = value;
		}
	}

	public MagickColor RIVER
	{
		get
		{
			return _river;
		}
		set
		{
			_river = value;
		}
	}

	public MagickColor Marsh
	{
		get
		{
			return _marsh;
		}
		set
		{
			_marsh = value;
		}
	}

	public MagickColor Ice
	{
		get
		{
			return _ice;
		}
		set
		{
			_ice = value;
		}
	}

	public MagickColor Beach
	{
		get
		{
			return _beach;
		}
		set
		{
			_beach = value;
		}
	}

	public MagickColor Snow
	{
		get
		{
			return _snow;
		}
		set
		{
			_snow = value;
		}
	}

	public MagickColor Tundra
	{
		get
		{
			return _tundra;
		}
		set
		{
			_tundra = value;
		}
	}

	public MagickColor Bare
	{
		get
		{
			return _bare;
		}
		set
		{
			_bare = value;
		}
	}

	public MagickColor Scorched
	{
		get
		{
			return _scorched;
		}
		set
		{
			_scorched = value;
		}
	}

	public MagickColor Taiga
	{
		get
		{
			return _taiga;
		}
		set
		{
			_taiga = value;
		}
	}

	public MagickColor Shrubland
	{
		get
		{
			return _shrubland;
		}
		set
		{
			_shrubland = value;
		}
	}

	public MagickColor TemperateDesert
	{
		get
		{
			return _temperateDesert;
		}
		set
		{
			_temperateDesert = value;
		}
	}

	public MagickColor TemperateRainForest
	{
		get
		{
			return _temperateRainForest;
		}
		set
		{
			_temperateRainForest = value;
		}
	}

	public MagickColor TemperateDeciduousForest
	{
		get
		{
			return _temperateDeciduousForest;
		}
		set
		{
			_temperateDeciduousForest = value;
		}
	}

	public MagickColor Grassland
	{
		get
		{
			return _grassland;
		}
		set
		{
			_grassland = value;
		}
	}

	public MagickColor SubtropicalDesert
	{
		get
		{
			return _subtropicalDesert;
		}
		set
		{
			_subtropicalDesert = value;
		}
	}

	public MagickColor TropicalRainForest
	{
		get
		{
			return _tropicalRainForest;
		}
		set
		{
			_tropicalRainForest = value;
		}
	}

	public MagickColor TropicalSeasonalForest
	{
		get
		{
			return _tropicalSeasonalForest;
		}
		set
		{
			_tropicalSeasonalForest = value;
		}
	}

	public float Influence
	{
		get
		{
			return _influence;
		}
		set
		{
			_influence = value;
		}
	}

	public bool Precise
	{
		get
		{
			return _precise;
		}
		set
		{
			_precise = value;
		}
	}

	public MagickColor GetBiomeColor(int i)
	{
		MagickColor color;
		float num;
		if (_bias != null)
		{
			// For example, source 0.5 with bias 0.2 and influence 1 gives 0.7, which falls in the
			// midlands band at the default 0.6 threshold.
			num = _source[i] + _bias[i] * _influence;
		}
		else
		{
			num = _source[i];
		}
		float num2 = _wet[i];
		float num3 = _highAltitude;
		float num4 = _midAltitude;
		float num5 = _lowAltitude;
		// The thresholds are scaled rather than the height, so YScale 2 moves the highland cut-off
		// from 0.8 to 1.6.
		num3 *= _yScale;
		num4 *= _yScale;
		num5 *= _yScale;
		if (_precise)
		{
			// With this floor, wetness always exceeds 0.05 and 0.06. That makes the lowest-wetness
			// choice in the midlands, lowlands and fallback chains unreachable in precise mode.
			num2 = (float)Math.Max(num2, 0.0666);
		}
		// A band applies only if the height is above its threshold and its flag is on. A disabled
		// band falls through to the lower tests, so height 0.9 with Highlands off still passes the
		// midlands test.
		if ((double)num > (double)num3 && _highlands)
		{
			if ((double)num2 > 0.8)
			{
				color = _tropicalRainForest;
			}
			else if ((double)num2 > 0.63)
			{
				color = TemperateRainForest;
			}
			else if ((double)num2 > 0.33)
			{
				color = _temperateRainForest;
			}
			else if ((double)num2 > 0.16)
			{
				color = _shrubland;
			}
			else
			{
				color = _temperateDesert;
			}
		}
		else if ((double)num > (double)num4 && _midlands)
		{
			if ((double)num2 > 0.86)
			{
				color = TemperateRainForest;
			}
			else if ((double)num2 > 0.66)
			{
				color = _temperateRainForest;
			}
			else if ((double)num2 > 0.05)
			{
				color = _temperateDeciduousForest;
			}
			else
			{
				color = Scorched;
			}
		}
		else if ((double)num > (double)num5 && _lowlands)
		{
			if ((double)num2 > 0.77)
			{
				color = _subtropicalDesert;
			}
			else if ((double)num2 > 0.28)
			{
				color = _grassland;
			}
			else if ((double)num2 > 0.06)
			{
				color = _taiga;
			}
			else
			{
				color = Scorched;
			}
		}
		else if ((double)num2 > 0.66)
		{
			color = Marsh;
		}
		else if ((double)num2 > 0.33)
		{
			color = Taiga;
		}
		else if ((double)num2 > 0.06)
		{
			color = _taiga;
		}
		else
		{
			color = Tundra;
		}
		// This override runs after the band choice at any height. It compares the possibly biased
		// height with the unscaled sea level: wet 0.97 with height 0.05 and sea level 0.1 gives
		// Ocean, while height 0.2 gives Lake.
		if ((double)num2 > 0.95 && _water)
		{
			color = ((!((double)num < (double)_seaLevel)) ? Lake : Ocean);
		}
		return color;
	}

	public MagickImage GetBiomeImage(int seed)
	{
		// The side length is the truncated square root of the cell count, and the background is
		// filled with Ocean.
		MagickImage magickImage = new MagickImage(Ocean, (int)Math.Sqrt(_source.Length), (int)Math.Sqrt(_source.Length));
		_random = new Random(seed);
		if (Jitter)
		{
			// Next(-6, 3) returns whole numbers from -6 to 2, so each height shifts by -0.06 to
			// 0.02, leaning downward. The change is stored back into source, so repeated calls
			// build on it.
			for (int i = 0; i < _source.Length; i++)
			{
				_source[i] += (float)_random.Next(-6, 3) / 100f;
			}
		}
		MagickColor[] array = new MagickColor[_source.Length];
		// Each parallel iteration writes only its own index and GetBiomeColor only reads shared
		// fields, so no locking is used.
		if (Precise)
		{
			for (int j = 0; j < _source.Length; j++)
			{
				array[j] = GetBiomeColor(j);
			}
		}
		else
		{
			Parallel.For(0, _source.Length, GaeaFlow.Instance.ParallelOptions, delegate(int j)
			{
				array[j] = GetBiomeColor(j);
			});
		}
		// Each pixel takes three interleaved floats; for example, pixel 2 fills indices 6, 7 and 8
		// with its R, G and B channel values.
		float[] array2 = new float[_source.Length * 3];
		Parallel.For(0, _source.Length, GaeaFlow.Instance.ParallelOptions, delegate(int k)
		{
			int num = k * 3;
			array2[num] = array[k].R;
			array2[num + 1] = array[k].G;
			array2[num + 2] = array[k].B;
		});
		// Turning alpha off leaves three channels, which matches the three values per pixel that
		// SetPixels receives.
		magickImage.Alpha(AlphaOption.Off);
		using (IUnsafePixelCollection<float> unsafePixelCollection = magickImage.GetPixelsUnsafe())
		{
			unsafePixelCollection.SetPixels(array2);
		}
		// Two despeckle passes followed by a wavelet denoise soften isolated pixels left by
		// thresholding and jitter.
		magickImage.Despeckle();
		magickImage.Despeckle();
		magickImage.WaveletDenoise(5.0, 1.0);
		return magickImage;
	}
}
