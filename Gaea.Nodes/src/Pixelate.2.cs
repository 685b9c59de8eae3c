/*
 * Pixelates the incoming heightfield. Build reads Size, Autosize and Antialias, picks a block size
 * and commits the engine's pixelated map as the output, while UpdateUI hides the size control
 * whenever Autosize decides the size instead.
 */
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes;

[Name("Pixelate")]
[ShortCode("px")]
[Family("Effect")]
[Classification(Classification.Primary)]
[Toolbox(NodeCategory.Distort)]
public class Pixelate : Node
{
	private float _size;

	private bool _autosize;

	private bool _antialias;

	[Parameter(0.15f, 0f, 1f)]
	[Curve(-3f)]
	public float Size
	{
		get
		{
			return _size;
		}
		set
		{
			_size = value;
		}
	}

	[Parameter(false, 0f, 1f)]
	public bool Autosize
	{
		get
		{
			return _autosize;
		}
		set
		{
			_autosize = value;
		}
	}

	[Parameter(true, 0f, 1f)]
	public bool Antialias
	{
		get
		{
			return _antialias;
		}
		set
		{
			_antialias = value;
		}
	}

	public Pixelate()
	{
		_size = 0.5f;
		_antialias = true;
		base.Name = "Pixelate";
	}

	internal override void UpdateUI()
	{
		base.VisibilityTable["size"] = Autosize == false;
	}

	internal override void Build()
	{
		// With Autosize on, the slider is ignored and 0.15 is used, so the output no longer
		// follows Size.
		float size = (Autosize ? 0.15f : Size);
		Commit(Others.PixelateHeightfield(In.AsHeightfield(), size.ToPixelSize(), Antialias));
	}
}
