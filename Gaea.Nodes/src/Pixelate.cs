/*
 * Turns the incoming heightfield into blocky cells. Build reads the raw input and converts the
 * size value to a pixel count. It passes both, with the antialias flag, to the engine's pixelate
 * routine and commits the result. UpdateUI hides one keyed control whenever Autosize is on.
 */
#pragma warning disable
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using Map = DalsaTec.Gaea.Engine.Map;

namespace DalsaTec.Gaea.Nodes;

[Family("Effect")]
[Name("Pixelate")]
[Toolbox(NodeCategory.Generators)]
[ShortCode("px")]
[Classification(Classification.BuiltIn)]
public class Pixelate : Node
{
	private float size = 0.5f;

	private bool autosize = false;

	private bool antialias = true;

	[Parameter(0.15f, 0f, 1f)]
	[Curve(-3f)]
	public float Size
	{
		get
		{
			return size;
		}
		set
		{
			size = value;
		}
	}

	[Parameter(false, 0f, 1f)]
	public bool Autosize
	{
		get
		{
			return autosize;
		}
		set
		{
			autosize = value;
		}
	}

	[Parameter(true, 0f, 1f)]
	public bool Antialias
	{
		get
		{
			return antialias;
		}
		set
		{
			antialias = value;
		}
	}

	public Pixelate()
	{
		base.Name = "Pixelate";
	}

	internal override void UpdateUI()
	{
		base.VisibilityTable["\u0003ncy\u007f\r'oujncqk"] = ((Autosize ? 1 : 0) == 0);
	}

	internal override void Build()
	{
		// With Autosize on, a size of 0 goes to the pixel conversion whatever Size holds. With it
		// off, the slider value is used.
		float val = (Autosize ? 0f : Size);
		Commit(Others.PixelateHeightfield(base.In.GetRawHeightMap(), MapTools.ToPixels(val), Antialias));
	}
}
