/*
 * Applies a recurve profile to the incoming heightfield. Build hands a copy of the raw input to
 * the profile routine and commits the result. Power, Iterations and Scale go straight through.
 * Style is reduced to one flag that is true only for Outward, so every other style runs the inward
 * form.
 */
#pragma warning disable
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Newtonsoft.Json;
using TinyEXR;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using Map = DalsaTec.Gaea.Engine.Map;

#pragma warning restore 436
#pragma warning restore 1591
#pragma warning restore 1573

#pragma warning restore 108

namespace DalsaTec.Gaea.Nodes;

[Family("Profile")]
[Name("Recurve")]
[Toolbox(NodeCategory.Generators)]
[Classification(Classification.BuiltIn)]
[ShortCode("rc")]
public class Recurve : Node
{
	private RecurveStyle style;

	private float power = 1f;

	private float scale = 0.1f;

	private int iterations = 2;

	[Parameter(1f, 0.01f, 2f)]
	public float Power
	{
		get
		{
			return power;
		}
		set
		{
			power = value;
		}
	}

	[Parameter(0.1f, 0.0001f, 1f)]
	[Curve(3f)]
	public float Scale
	{
		get
		{
			return scale;
		}
		set
		{
			scale = value;
		}
	}

	[Parameter(3f, 1f, 50f)]
	public int Iterations
	{
		get
		{
			return iterations;
		}
		set
		{
			iterations = value;
		}
	}

	[Parameter(Parameters.ComboBox, RecurveStyle.Inward, 0f, 1f)]
	public RecurveStyle Style
	{
		get
		{
			return style;
		}
		set
		{
			style = value;
		}
	}

	public Recurve()
	{
		base.Name = "Recurve";
	}

	internal override void Build()
	{
		// The routine gets a copy rather than the input map itself. unscaleOutput is fixed to true
		// on every build, and Scale is the last argument.
		Map vc = Profiles.Recurve(base.In.GetRawHeightMap().Copy(), Power, Iterations, Style == RecurveStyle.Outward, unscaleOutput: true, Scale);
		Commit(vc);
	}
}
