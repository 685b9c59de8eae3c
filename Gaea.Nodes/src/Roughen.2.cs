/*
 * Roughens the surface of the incoming heightfield. Build forwards the input with Width, Depth,
 * Oriented and Quality to one engine routine and commits the map it returns; the class is
 * internal, so only its own assembly can create it.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

[Name("Roughen")]
[ShortCode("rog")]
[Family("Superficial")]
[Classification(Classification.Primary)]
[Toolbox(NodeCategory.Generate)]
internal class Roughen : Node
{
	private bool _oriented;

	/// <summary>
	/// This field starts at Quarter, as the attribute declares.
	/// </summary>
	private RelativeQuality _quality = RelativeQuality.Quarter;

	/// <summary>
	/// The field defaults match the declared 0.1 and 0.2 for Width and Depth.
	/// </summary>
	private float _width = 0.1f;

	private float _depth = 0.2f;

	[Parameter(0.1f, 0f, 1f)]
	public float Width
	{
		get
		{
			return _width;
		}
		set
		{
			_width = value;
		}
	}

	[Parameter(0.2f, 0f, 1f)]
	public float Depth
	{
		get
		{
			return _depth;
		}
		set
		{
			_depth = value;
		}
	}

	[Parameter(false, 0f, 1f)]
	public bool Oriented
	{
		get
		{
			return _oriented;
		}
		set
		{
			_oriented = value;
		}
	}

	[Parameter(Parameters.Quality, RelativeQuality.Quarter, 0f, 1f)]
	public RelativeQuality Quality
	{
		get
		{
			return _quality;
		}
		set
		{
			_quality = value;
		}
	}

	public Roughen()
	{
		base.Name = "Roughen";
	}

	internal override void Build()
	{
		// Quality is passed as the enum itself, so any scaling it implies is left to the routine.
		Map map = Migrated.RoughenProcess(In.AsHeightfield(), Width, Depth, Oriented, Quality);
		Commit(map);
	}
}
