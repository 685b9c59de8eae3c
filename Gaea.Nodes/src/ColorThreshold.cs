/*
 * Produces a mask with ImageMagick. Pixels near the Start color become transparent, with Falloff
 * setting the fuzz tolerance; one separated channel is then inverted and converted back into a
 * map.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using ImageMagick;

namespace DalsaTec.Gaea.Nodes;

[Name("ColorThreshold")]
[Family("Aspect")]
[Toolbox(NodeCategory.Effects)]
[ShortCode("cth")]
[Classification(Classification.ResizableMask)]
public class ColorThreshold : Node {
	private Color start = new Color(global::oa.edt(74), global::oa.edt(74), global::oa.edt(74));
	private float falloff = global::oa.edt(82);

	public ColorThreshold() {
		Name = nv.edl(8864);
	}

	[Parameter]
	public Color Start {
		get => start;
		set => start = value;
	}

	[Parameter(0.2f, .0001f, 1f)]
	public float Falloff {
		get => falloff;
		set => falloff = value;
	}

	internal override void Build() {
		RenderAsMask(global::oa.edr(1) != 0);

		using var input = In.Get().ToMagickImage();
		var red = Start.R;
		var green = Start.G;
		var blue = Start.B;

		input.Alpha((AlphaAction)global::oa.edr(14));
		// Falloff is scaled into a Percentage for ColorFuzz, and the parameter's lower bound of
		// .0001 keeps that tolerance above zero.
		input.ColorFuzz = new Percentage(Falloff * global::oa.edt(92));
		// Each Start component is scaled by the same factor and cast to byte to build the colour
		// made transparent.
		input.Transparent(new MagickColor((byte)(red * global::oa.edt(159)), (byte)(green * global::oa.edt(159)),
		    (byte)(blue * global::oa.edt(159))));

		using var channel = input.Separate((Channels)global::oa.edr(17))[global::oa.edr(0)];
		// The selected channel is inverted before the single-channel image becomes the committed
		// map.
		channel.Negate();
		channel.ColorType = (ColorType)global::oa.edr(3);

		var data = (channel.Clone() as MagickImage).ToMap(global::oa.edr(0) != 0);
		Commit(data, global::oa.edr(1) != 0, global::oa.edr(1) != 0);
    }
}
