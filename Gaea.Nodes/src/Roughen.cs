/*
 * Roughens the surface of the incoming heightfield. Build sends the raw input and the four
 * settings to one engine routine and commits the returned map. Width and Depth are sliders from 0
 * to 1, and Oriented is a plain switch. Quality picks a relative quality level, with Quarter
 * declared as the parameter default. The class is internal, so only code in the same assembly can
 * create it directly.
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

[Family("Superficial")]
[Name("Roughen")]
[Toolbox(NodeCategory.Assets)]
[Classification(Classification.BuiltIn)]
[ShortCode("rog")]
internal class Roughen : Node
{
	private float width = 0.1f;

	private float depth = 0.2f;

	private bool oriented = false;

	private RelativeQuality quality;

	[Parameter(0.1f, 0f, 1f)]
	public float Width
	{
		get
		{
			return width;
		}
		set
		{
			width = value;
		}
	}

	[Parameter(0.2f, 0f, 1f)]
	public float Depth
	{
		get
		{
			return depth;
		}
		set
		{
			depth = value;
		}
	}

	[Parameter(false, 0f, 1f)]
	public bool Oriented
	{
		get
		{
			return oriented;
		}
		set
		{
			oriented = value;
		}
	}

	[Parameter(Parameters.QualityLevel, RelativeQuality.Quarter, 0f, 1f)]
	public RelativeQuality Quality
	{
		get
		{
			return quality;
		}
		set
		{
			quality = value;
		}
	}

	public Roughen()
	{
		base.Name = "Roughen";
	}

	internal override void Build()
	{
		// The raw input goes to the routine as it is, without a copy.
		Map i = Migrated.RoughenProcess(base.In.GetRawHeightMap(), Width, Depth, Oriented, Quality);
		Commit(i);
	}
}
