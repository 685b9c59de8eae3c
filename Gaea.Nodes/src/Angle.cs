using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

/// <summary>
/// Mask node that selects terrain by slope direction relative to Azimuth, with soft edges
/// controlled by Falloff.
/// </summary>
[Name("Angle")]
[Family("Aspect")]
[Toolbox(NodeCategory.Effects)]
[ShortCode("ang")]
[Classification(Classification.ResizableMask)]
public class Angle : Node {
	private float azimuth;
	private Float2 range = new Float2(global::oa.edt(0), global::oa.edt(5));
	private float falloff = global::oa.edt(82);

	public Angle() {
		Name = nv.edl(8833);
	}

	/// <summary>
	/// Choose a direction for the angle to operate. 0 is East, 360 rotates around clockwise.
	/// </summary>
	[Parameter(0f, 0f, 360f)]
	public float Azimuth {
		get => azimuth;
		set => azimuth = value;
	}

	/// <summary>
	/// Allows you to specify which angles to affect and falloff by their relationship to Azimuth.<br/>
	/// For example, if Azimuth is set to 0, the Range X is 0 and the Range Y is set to 45, then the mask will<br/>
	/// generated for any angles starting at 0 (East) to 45 degrees towards the north.
	/// </summary> 
	[Parameter(0.0f, 1.0f, 0.0f, 1.0f)]
	public Float2 Range {
		get => range;
		set => range = value;
	}

	/// <summary>
	/// Controls the fadeoff that the Range relationship has on the mask. Turning this up softens the mask and blends its effect out towards the edges of the Range (and where the Range contributes to masked values).
	/// </summary>
	[Parameter(0.2f, 0f, 1f)]
	public float Falloff {
		get => falloff;
		set => falloff = value;
	}

	/// <summary>
	/// Range is passed as separate lower and upper values. Falloff widens the soft transition
	/// around that window.
	/// </summary>
	internal override void Build() {
		RenderAsMask(global::oa.edr(1) != 0);

		// The incoming height map is read directly, so this node expects its input to be
		// connected.
		var input = In.Get();
		var result = MaskFunctions.AngleMask(input, Azimuth, Range.X, Range.Y, Falloff);
		Commit(result, global::oa.edr(1) != 0, global::oa.edr(1) != 0);
    }
}
