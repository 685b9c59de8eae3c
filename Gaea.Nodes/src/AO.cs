/*
 * Builds an ambient occlusion mask from the input heightmap. Build sets up a new Lighting pass
 * with default occlusion settings, lets the Quality switch override some of them, renders a copy
 * of the input and commits the rescaled occlusion result. Quality and Enhance are plain
 * backing-field properties that only Build reads.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing;

namespace DalsaTec.Gaea.Nodes;

[Name("AO")]
[Family("Render")]
[Toolbox(NodeCategory.Render)]
[ShortCode("ao")]
[Classification(Classification.ResizableMask)]
public class AO : Node {
	private AOQuality quality;
	private float enhance = global::oa.edt(2);
	public AO() {
		Name = nv.edl(8849);
	}

	[Parameter(Parameters.Dropdown)]
	public AOQuality Quality {
		get => quality;
		set => quality = value;
	}

	/// <summary>
	/// Prominently displays fine Ambient Occlusion details otherwise obscured by the default mid-tone washout.<br/>
	/// 0 will result in a washed-out high contrast mask.<br/>
	/// 1 will result in a result in a sharper, but less detailed mask.
	/// </summary>
	[Parameter(0.5f, 0f, 1f)]
	public float Enhance {
		get => enhance;
		set => enhance = value;
	}

	internal override void Build() {
		RenderAsMask(global::oa.edr(1) != 0);

		// Setup for AO quality
		var lighting = new Lighting(context.Resolution) {
			Persistent = global::oa.edr(1) != 0
		};

		// These values hold for every Quality; the switch below replaces only some of them, so a
		// Quality value without a case keeps all of these defaults.
		lighting.AmbientOcclusionSteps = global::oa.edr(6);
		lighting.AmbientOcclusionRadius = global::oa.edr(3);
		lighting.AmbientOcclusionRays = global::oa.edr(5);
		lighting.AmbientOcclusionStrength = global::oa.edt(82);
		lighting.AntiAliasing = global::oa.edr(0) != 0;
		lighting.UseHighNormals = global::oa.edr(0) != 0;
		lighting.AmbientOcclusionEnabled = global::oa.edr(1) != 0;
		lighting.RawAmbientOcclusion = global::oa.edr(1) != 0;
		lighting.IsIllumination = global::oa.edr(0) != 0;
		lighting.AmbientOcclusionAttenuation = (LightingAmbientOcclusionModel)global::oa.edr(1);

		// Ultra changes only the attenuation model and keeps the default rays and radius, while
		// High, Medium and Low change rays and radius and keep the attenuation set above.
		switch (Quality) {
			case AOQuality.Ultra:
				lighting.AmbientOcclusionAttenuation = (LightingAmbientOcclusionModel)global::oa.edr(0);
				break;
			case AOQuality.High:
				lighting.AmbientOcclusionRays = global::oa.edr(5);
				lighting.AmbientOcclusionRadius = global::oa.edr(3);
				break;
			case AOQuality.Medium:
				lighting.AmbientOcclusionRays = global::oa.edr(2);
				lighting.AmbientOcclusionRadius = global::oa.edr(2);
				break;
			case AOQuality.Low:
				lighting.AmbientOcclusionRays = global::oa.edr(2);
				lighting.AmbientOcclusionRadius = global::oa.edr(5);
				break;
		}

		lighting.SetLightAngle(global::oa.edt(254), global::oa.edt(151));

		// The lighting pass renders a copy of the input map, not the object In returns, and the
		// second argument is null.
		lighting.Render(In.Get().Copy(), null);
		var output = lighting.AmbientOcclusionResult.Copy();
		// Enhance is negated before Rescale, so a larger Enhance passes a more negative argument
		// and an Enhance of 0 passes 0.
		var enhanced = output.Rescale(-Enhance);
		Commit(enhanced, global::oa.edr(1) != 0, global::oa.edr(1) != 0);
    }
}
