/*
 * Generates a multifractal noise heightmap by passing every exposed setting to a single
 * Noises.MultiFractal call at the context resolution. The editor groups these settings as Fractal,
 * Variation, Position and Warp. The fields only store the settings, and each Parameter attribute
 * gives a setting's default and range. UpdateUI hides or shows settings according to the chosen
 * octave mode, noise type, variation type and warp mode. Build multiplies the noise by the In map
 * when it is connected, then commits the result.
 */
using System.Numerics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

[Name("MultiFractal")]
[Family("Extended")]
[Classification(Classification.v)]
[Toolbox(NodeCategory.Generator)]
[Keywords("multifractal")]
[ShortCode("mf")]
[RequiresBaking]
public class MultiFractal : Node
{
	private MultifractalNoiseType noiseType;

	/// <summary>
	/// When true, the Octaves setting is hidden in the editor; Octaves is still passed to the noise
	/// call either way.
	/// </summary>
	private bool autoOctaves = true;

	/// <summary>
	/// Octave count, from 1 to 14 per its parameter, passed together with AutoOctaves.
	/// </summary>
	private int octaves = 10;

	private float size = 0.5f;

	private float featureSize = 0.5f;

	private float fractalGain = 0.5f;

	private float edgeSmoothing = 0.1f;

	private int seed = Global.GetRandomSeed();

	/// <summary>
	/// Picks the variation mode; VariationContrast is shown only for SecondaryFractal.
	/// </summary>
	private VariationType variationType;

	/// <summary>
	/// Variation ranges from -5 to 5 with a default of 2. Smoothness and Bias also accept negative
	/// values, from -1 to 1.
	/// </summary>
	private float variation = 2f;

	private float smoothness = 0f;

	private float variationContrast = 0.3f;

	private float damping = 0.25f;

	private float bias = 0.5f;

	/// <summary>
	/// Rotation in degrees, from 0 to 360, passed to the noise call along with Anisotropy and the X
	/// and Y offsets, each from -5 to 5.
	/// </summary>
	private float rotation = 0f;

	private float anisotropy = 0f;

	private float offsetX = 0f;

	private float offsetY = 0f;

	/// <summary>
	/// Warp mode, None by default. All warp settings below are passed to the noise call whatever
	/// mode is chosen.
	/// </summary>
	private Perturb perturb;

	/// <summary>
	/// Warp size relative to the noise, from 0.25 to 4 per its parameter.
	/// </summary>
	private float relativeWarpSize = 1f;

	private float warpStrength = 0.5f;

	private int warpComplexity = 3;

	/// <summary>
	/// This range stops at 0.5, narrower than the other 0 to 1 settings.
	/// </summary>
	private float warpRoughness = 0.4f;

	private float warpAttenuation = 0.5f;

	/// <summary>
	/// Warp iterations run from 1 to 20.
	/// </summary>
	private int warpIterations = 3;

	private float relativeWarpAnisotropy = 1f;

	[Group("Fractal", 0)]
	[Parameter(Parameters.Buttons, MultifractalNoiseType.FBM, 0f, 1f)]
	[Name("Noise Type")]
	public MultifractalNoiseType NoiseType
	{
		get
		{
			return this.noiseType;
		}
		set
		{
			this.noiseType = value;
		}
	}

	[Parameter]
	[Name("Auto Octaves")]
	public bool AutoOctaves
	{
		get
		{
			return this.autoOctaves;
		}
		set
		{
			this.autoOctaves = value;
		}
	}

	[Parameter(10f, 1f, 14f)]
	public int Octaves
	{
		get
		{
			return this.octaves;
		}
		set
		{
			this.octaves = value;
		}
	}

	[Parameter(0.5f, 0f, 1f)]
	[Name("Scale")]
	public float Size
	{
		get
		{
			return this.size;
		}
		set
		{
			this.size = value;
		}
	}

	[Parameter(0.5f, 0f, 1f)]
	[Name("Relative Feature Scale")]
	public float FeatureSize
	{
		get
		{
			return this.featureSize;
		}
		set
		{
			this.featureSize = value;
		}
	}

	[Parameter(0.5f, 0f, 1f)]
	[Name("Roughness")]
	public float FractalGain
	{
		get
		{
			return this.fractalGain;
		}
		set
		{
			this.fractalGain = value;
		}
	}

	[Parameter(0.1f, 0f, 1f)]
	[Name("Edge smoothing")]
	public float EdgeSmoothing
	{
		get
		{
			return this.edgeSmoothing;
		}
		set
		{
			this.edgeSmoothing = value;
		}
	}

	[Parameter(Parameters.Seed)]
	public int Seed
	{
		get
		{
			return this.seed;
		}
		set
		{
			this.seed = value;
		}
	}

	[Group("Variation", 0)]
	[Parameter(Parameters.Dropdown, VariationType.SecondaryFractal, 0f, 1f)]
	[Name("Type")]
	public VariationType VariationType
	{
		get
		{
			return this.variationType;
		}
		set
		{
			this.variationType = value;
		}
	}

	[Parameter(2f, -5f, 5f)]
	public float Variation
	{
		get
		{
			return this.variation;
		}
		set
		{
			this.variation = value;
		}
	}

	[Parameter(0f, -1f, 1f)]
	[Name("Smoothness")]
	public float Smoothness
	{
		get
		{
			return this.smoothness;
		}
		set
		{
			this.smoothness = value;
		}
	}

	[Parameter(0.3f, 0f, 1f)]
	[Name("Contrast")]
	public float VariationContrast
	{
		get
		{
			return this.variationContrast;
		}
		set
		{
			this.variationContrast = value;
		}
	}

	[Parameter(0.25f, 0f, 1f)]
	[Name("Damping")]
	public float Damping
	{
		get
		{
			return this.damping;
		}
		set
		{
			this.damping = value;
		}
	}

	[Parameter(0.5f, -1f, 1f)]
	[Name("Bias")]
	public float Bias
	{
		get
		{
			return this.bias;
		}
		set
		{
			this.bias = value;
		}
	}

	[Group("Position", 0)]
	[Parameter(0f, 0f, 360f)]
	public float Rotation
	{
		get
		{
			return this.rotation;
		}
		set
		{
			this.rotation = value;
		}
	}

	[Parameter(0f, -1f, 1f)]
	public float Anisotropy
	{
		get
		{
			return this.anisotropy;
		}
		set
		{
			this.anisotropy = value;
		}
	}

	[Parameter(0f, -5f, 5f)]
	public float OffsetX
	{
		get
		{
			return this.offsetX;
		}
		set
		{
			this.offsetX = value;
		}
	}

	[Parameter(0f, -5f, 5f)]
	public float OffsetY
	{
		get
		{
			return this.offsetY;
		}
		set
		{
			this.offsetY = value;
		}
	}

	[Group("Warp", 0)]
	[Parameter(Parameters.Dropdown, Perturb.None, 0f, 1f)]
	public Perturb Perturb
	{
		get
		{
			return this.perturb;
		}
		set
		{
			this.perturb = value;
		}
	}

	[Parameter(1f, 0.25f, 4f)]
	[Name("Relative Size")]
	public float RelativeWarpSize
	{
		get
		{
			return this.relativeWarpSize;
		}
		set
		{
			this.relativeWarpSize = value;
		}
	}

	[Parameter(0.5, 0f, 1f)]
	[Name("Strength")]
	public float WarpStrength
	{
		get
		{
			return this.warpStrength;
		}
		set
		{
			this.warpStrength = value;
		}
	}

	[Parameter(3f, 1f, 14f)]
	[Name("Complexity")]
	public int WarpComplexity
	{
		get
		{
			return this.warpComplexity;
		}
		set
		{
			this.warpComplexity = value;
		}
	}

	[Parameter(0.4f, 0f, 0.5f)]
	[Name("Roughness")]
	public float WarpRoughness
	{
		get
		{
			return this.warpRoughness;
		}
		set
		{
			this.warpRoughness = value;
		}
	}

	[Parameter(0.5, 0f, 1f)]
	[Name("Attenuation")]
	public float WarpAttenuation
	{
		get
		{
			return this.warpAttenuation;
		}
		set
		{
			this.warpAttenuation = value;
		}
	}

	[Parameter(3f, 1f, 20f)]
	[Name("Iterations")]
	public int WarpIterations
	{
		get
		{
			return this.warpIterations;
		}
		set
		{
			this.warpIterations = value;
		}
	}

	[Parameter(1f, 0f, 1f)]
	[Name("Relative Anisotropy")]
	public float RelativeWarpAnisotropy
	{
		get
		{
			return this.relativeWarpAnisotropy;
		}
		set
		{
			this.relativeWarpAnisotropy = value;
		}
	}

	internal override void UpdateUI()
	{
		base.VisibilityTable["Octaves"] = !this.AutoOctaves;
		// Roughness is shown only for the FBM and Ridge noise types.
		base.VisibilityTable["FractalGain"] = this.NoiseType == MultifractalNoiseType.FBM || this.NoiseType == MultifractalNoiseType.Ridge;
		base.VisibilityTable["VariationContrast"] = this.VariationType == VariationType.SecondaryFractal;
		// Strength and relative anisotropy are shown only for the Displacement and
		// AnisotropicAreaWarp modes.
		bool flag = this.Perturb == Perturb.Displacement || this.Perturb == Perturb.AnisotropicAreaWarp;
		// The Scale and Size entries are always visible.
		base.VisibilityTable["Scale"] = true;
		base.VisibilityTable["Size"] = true;
		base.VisibilityTable["Strength"] = flag;
		base.VisibilityTable["RelativeAnisotropy"] = flag;
		// The relative size and WarpFlat entries are shown only for AnisotropicAreaWarp.
		base.VisibilityTable["RelativeWarpSize"] = this.Perturb == Perturb.AnisotropicAreaWarp;
		base.VisibilityTable["WarpFlat"] = this.Perturb == Perturb.AnisotropicAreaWarp;
	}

	internal override void Build()
	{
		// The two offsets are packed into one Vector2, and the last two Vector2 arguments are
		// fixed constants rather than exposed settings. Many neighbouring arguments share the
		// float type, so their order must match the call exactly.
		Map val = Noises.MultiFractal(this.context.Resolution, this.NoiseType, this.AutoOctaves, this.Octaves, this.Size, this.FeatureSize, this.FractalGain, this.EdgeSmoothing, this.Seed, this.VariationType, this.Variation, this.Smoothness, this.VariationContrast, this.Damping, this.Bias, this.Perturb, this.RelativeWarpSize, this.WarpStrength, this.WarpComplexity, this.WarpRoughness, this.WarpAttenuation, this.WarpIterations, this.Anisotropy, this.RelativeWarpAnisotropy, this.Rotation, new Vector2(this.OffsetX, this.OffsetY), new Vector2(0.69f, 0f), new Vector2(0.93f, 0.69f));
		if (this.In.IsConnected)
		{
			// A connected input multiplies the generated noise by the input map before the commit.
			val = val * this.In.GetMap();
		}
		this.Commit(val, true, true);
	}
}
