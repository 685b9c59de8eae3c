using System.Numerics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes;

/// <summary>
/// Generator node that produces a normalised Voronoi height map, optionally distorted by a warp
/// noise and shaped by an incoming map.
/// </summary>
[Name("Voronoi")]
[Family("Basic")]
[Toolbox(NodeCategory.Basics)]
[ShortCode("v")]
[Classification(Classification.ResizableMap)]
[Gizmo(GizmoType.Vector)]
[RequiresBaking]
public class Voronoi : Node {
	private float scale = global::oa.edt(2);
	private float jitter = global::oa.edt(106);
	private VoronoiFunction function;
	private VoronoiForm form = (VoronoiForm)global::oa.edr(2);
	private float gain = global::oa.edt(2);
	private float clamp = global::oa.edt(2);
	private int seed = Global.GetRandomSeed();
	private NoiseWarpType warpType = (NoiseWarpType)global::oa.edr(3);
	private float frequency = global::oa.edt(71);
	private float amplitude = global::oa.edt(2);
	private int warpOctaves = global::oa.edr(15);
	private float scaleX = global::oa.edt(5);
	private float scaleY = global::oa.edt(5);
	private float x = global::oa.edt(2);
	private float y = global::oa.edt(2);

	public Voronoi() {
		Name = nv.edl(8925);
	}

	/// <summary>
	/// Adjusts the size of the Voronoi regions, useful for controlling the level of detail.
	/// </summary>
	[Group("Noise", GroupType.Horizontal)]
	[Parameter(0.5f, .0001f, 1.0f)]
	public float Scale {
		get => scale;
		set => scale = value;
	}

	/// <summary>
	/// Controls the degree of randomness in the placement of the Voronoi cell centers. A higher value introduces more 
	/// variability, leading to a noisier appearance.
	/// </summary>
	[Parameter(0.5f, 0f, 1f)]
	public float Jitter {
		get => jitter;
		set => jitter = value;
	}

	/// <summary>
	/// Selects the metric used to compute distances between points, shaping the geometry of the Voronoi regions.
	/// Euclidean ~ Rounded<br/>
	/// Manhattan ~ Square<br/>
	/// Chebyshev ~ Rectangular<br/>
	/// Minkowski Cubic ~ Round/Square<br/>
	/// Minkowski Quartic ~ Diamond/Square<br/>
	/// </summary>
	[Parameter(Parameters.Dropdown, VoronoiFunction.Euclidean, 0f, 1f)]
	public VoronoiFunction Function {
		get => function;
		set => function = value;
	}

	/// <summary>
	/// Selects the algorithm used to calculate the boundaries and values within Voronoi regions.
	/// Nearest ~ Smooth<br/>
	/// Neighbor ~ Sharp
	/// </summary>
	[Parameter(Parameters.Radio, VoronoiForm.P, 0f, 1f)]
	public VoronoiForm Form {
		get => form;
		set => form = value;
	}

	/// <summary>
	/// Controls the amount of detail added to the voronoi region boundaries. Higher values result in more organic appearances.
	/// </summary>
	[Parameter(0.5f, 0.0f, 1.0f)]
	public float Gain {
		get => gain;
		set => gain = value;
	}

	/// <summary>
	/// Restricts the maximum height of the Voronoi pattern, controlling the overall elevation.
	/// </summary>
	[Parameter(1f, .0001f, 1.0f)]
	public float Clamp {
		get => clamp;
		set => clamp = value;
	}

	/// <summary>
	/// Specifies the seed value for generating random Voronoi patterns.
	/// </summary>
	[Parameter(Parameters.Seed)]
	public int Seed {
		get => seed;
		set => seed = value;
	}

	/// <summary>
	/// Specifies the noise pattern type used to distort the Voronoi boundaries.
	/// </summary>
	[Group("Warp", GroupType.Vertical)]
	[Parameter(Parameters.Dropdown, NoiseWarpType.Complex, 0f, 1f)]
	[Name("Type")]
	public NoiseWarpType WarpType {
		get => warpType;
		set => warpType = value;
	}

	/// <summary>
	/// Adjusts the frequency of the noise pattern.
	/// </summary>
	[Parameter(0.05f, 0.0f, 1.0f)]
	public float Frequency {
		get => frequency;
		set => frequency = value;
	}

	/// <summary>
	/// Determines the strength of the noise pattern's effect on the Voronoi structure.
	/// </summary>
	[Parameter(0.5f, 0.0f, 1.0f)]
	public float Amplitude {
		get => amplitude;
		set => amplitude = value;
	}

	/// <summary>
	/// Controls the number of octaves (layers) in the noise pattern, influencing the level of detail.
	/// </summary>
	[Parameter(14f, 1f, 14f)]
	[Name("Octaves")]
	public int WarpOctaves {
		get => warpOctaves;
		set => warpOctaves = value;
	}

	[Group("Transform", GroupType.Vertical)]
	[Parameter(1f, 0.0001f, 100.0f)]
	public float ScaleX {
		get => scaleX;
		set => scaleX = value;
	}

	[Parameter(1f, 0.0001f, 100.0f)]
	public float ScaleY {
		get => scaleY;
		set => scaleY = value;
	}

	[Parameter(0.5f, 0f, 1f)]
	public float X {
		get => x;
		set => x = value;
	}

	[Parameter(0.5f, 0f, 1f)]
	public float Y {
		get => y;
		set => y = value;
	}

	/// <summary>
	/// Gizmo handler that moves the pattern origin to the picked point.
	/// </summary>
	internal override void GizmoHit(Vector3 hit) {
		// A zero hit vector is treated as "nothing picked", so the origin stays where it was
		// instead of jumping to the corner.
		if (hit == Vector3.Zero) {
			return;
		}

		X = hit.X;
		Y = hit.Y;
	}

	/// <summary>
	/// The three warp settings are shown only while a warp type is chosen, since they have no
	/// effect when WarpType is None.
	/// </summary>
	internal override void UpdateUI() {
		var visibility = WarpType != NoiseWarpType.None;
		VisibilityTable[nv.edl(8955)] = visibility;
		VisibilityTable[nv.edl(8843)] = visibility;
		VisibilityTable[nv.edl(11495)] = visibility;
	}

	/// <summary>
	/// The gizmo sits at the pattern origin on the ground plane.
	/// </summary>
	internal override Vector3 GetGizmoPosition() {
		return new Vector3(X, Y, global::oa.edt(0));
	}

	/// <summary>
	/// Pipeline order is generate, normalise, clamp, then mask by the input. Scaling after
	/// Normalize keeps Clamp acting as a ceiling on the 0-based range.
	/// </summary>
	internal override void Build() {
		// Generate Voronoi
		var output = Noises.Voronoi(context.Resolution.X, Scale, Function, Form,
		    Gain, (int)WarpType, Frequency, Amplitude, WarpOctaves,
		    Seed, (float)(global::oa.edt(5) - X), Y, ScaleX, ScaleY, Jitter).Normalize();

		// Clamp
		if (Clamp < global::oa.edt(5)) {
			// Multiplying the normalised map lowers its peak. For example, with Clamp 0.4 a value
			// of 1 becomes 0.4 and 0.5 becomes 0.2.
			output *= Clamp;
		}

		// A connected input acts as a multiplier, so the pattern only appears where the input is
		// non-zero.
		if (In.IsConnected) {
			output *= In.Get();
		}

		Commit(output, global::oa.edr(1) != 0, global::oa.edr(1) != 0);
	}
}
