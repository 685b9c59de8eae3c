/*
 * Applies a recurve profile to the incoming heightfield. Build passes the stored Power,
 * Iterations, Scale and Style to the engine's profile routine and commits what it returns.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

[Name("Recurve")]
[Family("Profile")]
[Toolbox(NodeCategory.Distort)]
[Classification(Classification.Primary)]
[ShortCode("rc")]
public class Recurve : Node
{
	private RecurveStyle _style;

	private float _power = 1f;

	private float _scale = 0.93f;

	private int _iterations = 2;

	[Parameter(1f, 0.01f, 2f)]
	public float Power
	{
		get
		{
			return _power;
		}
		set
		{
			_power = value;
		}
	}

	[Parameter(0.1f, 0.0001f, 1f)]
	[Curve(3f)]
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

	[Parameter(3f, 1f, 50f)]
	public int Iterations
	{
		get
		{
			return _iterations;
		}
		set
		{
			_iterations = value;
		}
	}

	[Parameter(Parameters.Radio, RecurveStyle.Inward, 0f, 1f)]
	public RecurveStyle Style
	{
		get
		{
			return _style;
		}
		set
		{
			_style = value;
		}
	}

	public Recurve()
	{
		base.Name = "Recurve";
	}

	internal override void Build()
	{
		// The input is copied first so the routine works on its own map. Style is reduced to a
		// flag that is true only when its numeric value is 1, and preserve is always passed as
		// true.
		Map map = Profiles.Recurve(In.AsHeightfield().Copy(), Power, Iterations, (int)Style == 1, preserve: true, Scale);
		Commit(map);
	}
}
