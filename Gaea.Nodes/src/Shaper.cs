/*
 * Reshapes the profile of the incoming heightfield. Build hands a copy of the raw input, with all
 * five settings, to the engine's shaper routine and commits the result. Shape runs from -1 to 1,
 * with 0 as the default. UpdateUI ties the visibility of two further controls to the two switches,
 * and each is shown only while its switch is on.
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
using System.Windows.Shapes;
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
[Name("Shaper")]
[Toolbox(NodeCategory.Generators)]
[Classification(Classification.BuiltIn)]
[ShortCode("sp")]
public class Shaper : Node
{
	private float shape = 0f;

	private bool localEffect = false;

	private bool maintainFineDetails = false;

	private float localArea = 0.5f;

	private float detailSize = 0.75f;

	[Parameter(0f, -1f, 1f)]
	public float Shape
	{
		get
		{
			return shape;
		}
		set
		{
			shape = value;
		}
	}

	[Parameter]
	public bool LocalEffect
	{
		get
		{
			return localEffect;
		}
		set
		{
			localEffect = value;
		}
	}

	[Parameter(0.5f, 0f, 1f)]
	public float LocalArea
	{
		get
		{
			return localArea;
		}
		set
		{
			localArea = value;
		}
	}

	[Parameter]
	public bool MaintainFineDetails
	{
		get
		{
			return maintainFineDetails;
		}
		set
		{
			maintainFineDetails = value;
		}
	}

	[Parameter(0.75f, 0f, 1f)]
	public float DetailSize
	{
		get
		{
			return detailSize;
		}
		set
		{
			detailSize = value;
		}
	}

	public Shaper()
	{
		base.Name = "Shaper";
	}

	internal override void UpdateUI()
	{
		base.VisibilityTable["Lilnz{Yy`MaKcfNikT`}zJboma|n"] = LocalEffect;
		base.VisibilityTable["\fxjkCi~emYbo}~iv^|zb{~i"] = MaintainFineDetails;
	}

	internal override void Build()
	{
		// The routine gets a copy rather than the upstream map. LocalArea and DetailSize are
		// passed even when their switches are off, so their effect depends on the routine and the
		// switch values passed beside them.
		Map val = base.In.GetRawHeightMap().Copy();
		Commit(Profiles.Shaper(val, Shape, LocalEffect, LocalArea, MaintainFineDetails, DetailSize));
	}
}
