/*
 * Produces Perlin noise from Noises.Perlin using its noise, warp and transform settings, scales it
 * by Clamp and multiplies it by any connected input. X and Y set the noise centre. The 3D gizmo
 * writes them as they are, while the 2D gizmo flips Y in both directions so the handle and the
 * value agree. UpdateUI hides the warp settings when WarpType holds the enum's default value, and
 * GetParameterLayout groups parameters into rows.
 */
using System.Numerics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes;

[Family("Basic"), Name("Perlin"), ShortCode("p"), Toolbox(NodeCategory.Terrain), Classification(Classification.Flexible), Gizmo(GizmoType._2DAnd3D), RequiresBaking]
public class Perlin : Node, IParameterLayoutProvider
{
	private PerlinNoiseType _type;

	private float _scale = 0.5f;

	private int _octaves = 11;

	private float _gain = 0.5f;

	private float _clamp = 1f;

	private int _seed = Global.GetRandomSeed();

	private NoiseWarpType _warpType = NoiseWarpType.Complex;

	private float _frequency = 0.05f;

	private float _amplitude = 0.5f;

	private int _warpOctaves = 11;

	private float _scaleX = 1f;

	private float _scaleY = 1f;

	private float _x = 0.5f;

	private float _y = 0.5f;

	[Group("Noise", GroupType.Visibility)]
	[Parameter(Parameters.Dropdown, PerlinNoiseType.FBM, 0f, 1f)]
	public PerlinNoiseType Type
	{
		get
		{
			return _type;
		}
		set
		{
			_type = value;
		}
	}

	[Parameter(0.5f, 0f, 1f)]
	public float Scale
	{
		get
		{
			return _scale;
		}
		set
		{
			_scale = value;
		}
	}

	[Parameter(10f, 1f, 14f)]
	public int Octaves
	{
		get
		{
			return _octaves;
		}
		set
		{
			_octaves = value;
		}
	}

	[Parameter(0.5f, 0f, 1f)]
	public float Gain
	{
		get
		{
			return _gain;
		}
		set
		{
			_gain = value;
		}
	}

	/// <summary>
	/// The value is shown as Height. Build uses it as a multiplier only when it is below 1.
	/// </summary>
	[Parameter(1f, 0f, 1f)]
	[Name("Height")]
	public float Clamp
	{
		get
		{
			return _clamp;
		}
		set
		{
			_clamp = value;
		}
	}

	[Parameter(Parameters.Seed)]
	public int Seed
	{
		get
		{
			return _seed;
		}
		set
		{
			_seed = value;
		}
	}

	[Group("Warp", GroupType.Collapsed)]
	[Parameter(Parameters.Dropdown, NoiseWarpType.Complex, 0f, 1f)]
	[Name("Type")]
	public NoiseWarpType WarpType
	{
		get
		{
			return _warpType;
		}
		set
		{
			_warpType = value;
		}
	}

	[Parameter(0.05f, 0f, 1f)]
	public float Frequency
	{
		get
		{
			return _frequency;
		}
		set
		{
			_frequency = value;
		}
	}

	[Parameter(0.5f, 0f, 1f)]
	public float Amplitude
	{
		get
		{
			return _amplitude;
		}
		set
		{
			_amplitude = value;
		}
	}

	[Parameter(10f, 1f, 14f)]
	[Name("Octaves")]
	public int WarpOctaves
	{
		get
		{
			return _warpOctaves;
		}
		set
		{
			_warpOctaves = value;
		}
	}

	[Group("Transform", GroupType.Collapsed)]
	[Parameter(1f, 0.0001f, 100f)]
	public float ScaleX
	{
		get
		{
			return _scaleX;
		}
		set
		{
			_scaleX = value;
		}
	}

	[Parameter(1f, 0.0001f, 100f)]
	public float ScaleY
	{
		get
		{
			return _scaleY;
		}
		set
		{
			_scaleY = value;
		}
	}

	[Parameter(0.5f, 0f, 1f)]
	public float X
	{
		get
		{
			return _x;
		}
		set
		{
			_x = value;
		}
	}

	[Parameter(0.5f, 0f, 1f)]
	public float Y
	{
		get
		{
			return _y;
		}
		set
		{
			_y = value;
		}
	}

	public Perlin()
	{
		base.Name = "Perlin";
	}

	internal override void GizmoHit(Vector3 hit)
	{
		// A zero vector is taken as no hit and leaves X and Y unchanged.
		if (!(hit == Vector3.Zero))
		{
			X = hit.X;
			Y = hit.Y;
		}
	}

	internal override Vector3 GetGizmoPosition()
	{
		return new Vector3(X, Y, 0f);
	}

	internal override void UpdateUI()
	{
		// default(NoiseWarpType) is the enum's zero value. Frequency, Amplitude and Octaves are
		// shown for every other value.
		bool flag = WarpType != default(NoiseWarpType);
		base.VisibilityTable["Frequency"] = flag;
		base.VisibilityTable["Amplitude"] = flag;
		base.VisibilityTable["Octaves"] = flag;
	}

	internal override void Gizmo2DHit(Vector3 hit, float rotate = 0f, float scale = 1f)
	{
		X = hit.X;
		// The 2D hit flips Y, so hit.Y 0.2 stores Y 0.8, and Gizmo2DPosition flips it back to 0.2.
		Y = 1f - hit.Y;
	}

	internal override Vector3 Gizmo2DPosition()
	{
		return new Vector3(X, 1f - Y, 0f);
	}

	internal override void Build()
	{
		// X is passed as 1 - X while Y is passed as it is: X 0.3 reaches the generator as 0.7.
		Map map = Noises.Perlin(base.context.Resolution.X, Scale, Octaves, Gain, Type, Seed, WarpType, Frequency, Amplitude, WarpOctaves, ScaleX, ScaleY, 1f - X, Y);
		// At the maximum of 1 the multiply is skipped. At 0.5 every height is halved.
		if (Clamp < 1f)
		{
			map *= Clamp;
		}
		// A connected input acts as a multiplicative mask over the noise.
		if (base.In.IsConnected)
		{
			map *= base.In.GetMap();
		}
		Commit(map, true, true);
	}

	public ParameterLayout GetParameterLayout()
	{
		ParameterLayout parameterLayout = new ParameterLayout();
		// Each Uniform call takes a count equal to the number of property names that follow it.
		// The names are property names such as Clamp and WarpType, not their display names.
		parameterLayout.Uniform(2, "Type", "Scale");
		parameterLayout.Uniform(2, "Gain", "Clamp");
		parameterLayout.Uniform(3, "WarpType", "Frequency", "Amplitude");
		return parameterLayout;
	}
}
