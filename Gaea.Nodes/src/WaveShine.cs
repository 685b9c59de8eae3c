using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes;

/// <summary>
/// Generator node for an animated, lit water-shine height map. Frame picks the point in the
/// animation.
/// </summary>
[Name("WaveShine")]
[Family("Extended")]
[Toolbox(NodeCategory.Basics)]
[ShortCode("ws")]
[Classification(Classification.ResizableMap)]
[RequiresBaking]
public class WaveShine : Node {
	private int frame;
	private int octaves = global::oa.edr(5);
	private int seed = Global.GetRandomSeed();
	private float animationSpeed = global::oa.edt(5);
	private float size = global::oa.edt(93);
	private float amplitude = global::oa.edt(2);
	private float direction;
	private float speed = global::oa.edt(93);
	private float windPatchIntensity;
	private float windPatchAnimationSpeed = global::oa.edt(5);
	private float windPatchSize = global::oa.edt(122);
	private float contrast = global::oa.edt(1);

    public WaveShine()  {
		Name = nv.edl(8941);
	}
	
    /// <summary>
    /// Determines the current frame for animation purposes, controlling the point in time at which Wave Shine is rendered.
    /// </summary>
    [Group("Global", GroupType.Horizontal)]
    [Parameter(0f, 0f, 49f)]
    public int Frame {
        get => frame;
		set => frame = value;
	}
	
    /// <summary>
    /// Controls the number of octave layers used in the noise function. A higher value results in more intricate details.
    /// </summary>
    [Parameter(4f, 1f, 5f)]
    public int Octaves {
        get => octaves;
		set => octaves = value;
	}
	
    /// <summary>
    /// Initializes the random number generator, ensuring reproducibility when using the same seed value.
    /// </summary>
    [Parameter(Parameters.Seed)]
    public int Seed {
        get => seed;
		set => seed = value;
	}
	
    /// <summary>
    /// Controls the animation speed of the ripples in Wave Shine.
    /// </summary>
    [Group("Ripples", GroupType.Vertical)]
    [Parameter(1f, 0f, 2f)]
    [Name("Animation Speed")]
    public float AnimationSpeed {
        get => animationSpeed;
		set => animationSpeed = value;
	}
	
	[Parameter(0.1f, 0f, 1f)]
    public float Size {
        get => size;
		set => size = value;
	}
	
	[Parameter(0.5f, 0f, 1f)]
    public float Amplitude {
        get => amplitude;
		set => amplitude = value;
	}
	
	[Parameter(0f, 0f, 360f)]
    public float Direction {
        get => direction;
		set => direction = value;
	}
	
	[Parameter(0.1f, 0f, 1f)]
    public float Speed {
        get => speed;
		set => speed = value;
	}
	
    /// <summary>
    /// Controls the intensity of the wind patch effect in Wave Shine.
    /// </summary>
    [Group("Wind Patch", GroupType.Vertical)]
    [Parameter(0f, 0f, 1f)]
    [Name("Intensity")]
    public float WindPatchIntensity {
        get => windPatchIntensity;
		set => windPatchIntensity = value;
	}
	
	[Parameter(1f, 0f, 2f)]
    [Name("Animation Speed")]
    public float WindPatchAnimationSpeed {
        get => windPatchAnimationSpeed;
		set => windPatchAnimationSpeed = value;
	}
	
	[Parameter(30f, 10f, 50f)]
    [Name("Size")]
    public float WindPatchSize {
        get => windPatchSize;
		set => windPatchSize = value;
	}
	
	[Parameter(2f, 0f, 6f)]
    [Name("Contrast")]
    public float Contrast {
        get => contrast;
		set => contrast = value;
	}
	
    /// <summary>
    /// Controls the intensity of the lighting effect in the final render.
    /// </summary>
    [Group("Lighting", GroupType.Vertical)]
    [Parameter(1f, 0.0f, 5.0f)]
    public float Brightness { get; set; } = global::oa.edt(5);
	
	[Parameter(315.0f, 0.0f, 360.0f)]
    public float SunAzimuth { get; set; } = global::oa.edt(236);
	
	[Parameter(30.0f, 0.0f, 90.0f)]
    public float SunElevation { get; set; } = global::oa.edt(122);

	/// <summary>
	/// Every parameter is forwarded to the noise generator in a fixed positional order. Keep the
	/// argument order in step with Noises.WaveShine when adding or moving parameters.
	/// </summary>
	internal override void Build() {
		// The render intent is set on the output before building, so the preview shows the result
		// in the intended mode.
		Out.RenderIntent =  (RenderIntent)global::oa.edr(1);
		var output = Noises.WaveShine(context.Resolution.X, Frame, Octaves, Seed, AnimationSpeed, Size,
		    Amplitude, Direction, Speed, WindPatchIntensity,
		    WindPatchAnimationSpeed, WindPatchSize, Contrast, Brightness, SunAzimuth, SunElevation);

		// A connected input multiplies the shine, which limits it to the areas where the input is
		// non-zero.
		if (In.IsConnected) {
			output *= In.Get();
		}

		Commit(output, global::oa.edr(1) != 0, global::oa.edr(1) != 0);
    }
}
