/*
 * Reshapes the height profile of the incoming heightfield. Build copies the input and passes it,
 * with Shape and the local and detail settings, to the engine's Shaper profile, then commits the
 * result. UpdateUI ties the visibility of the LocalArea and DetailSize controls to their toggles.
 */
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

[Name("Shaper")]
[ShortCode("sp")]
[Family("Profile")]
[Classification(Classification.Primary)]
[Toolbox(NodeCategory.Distort)]
public class Shaper : Node
{
	private float _shape;

	private bool _localEffect;

	private bool _maintainFineDetails;

	private float _localArea = 0.5f;

	private float _detailSize = 0.75f;

	[Parameter(0f, -1f, 1f)]
	public float Shape
	{
		get
		{
			return _shape;
		}
		set
		{
			_shape = value;
		}
	}

	[Parameter]
	public bool LocalEffect
	{
		get
		{
			return _localEffect;
		}
		set
		{
			_localEffect = value;
		}
	}

	[Parameter(0.5f, 0f, 1f)]
	public float LocalArea
	{
		get
		{
			return _localArea;
		}
		set
		{
			_localArea = value;
		}
	}

	[Parameter]
	public bool MaintainFineDetails
	{
		get
		{
			return _maintainFineDetails;
		}
		set
		{
			_maintainFineDetails = value;
		}
	}

	[Parameter(0.75f, 0f, 1f)]
	public float DetailSize
	{
		get
		{
			return _detailSize;
		}
		set
		{
			_detailSize = value;
		}
	}

	public Shaper()
	{
		base.Name = "Shaper";
	}

	internal override void UpdateUI()
	{
		base.VisibilityTable["localArea"] = LocalEffect;
		base.VisibilityTable["detailSize"] = MaintainFineDetails;
	}

	internal override void Build()
	{
		// LocalArea and DetailSize are always passed, even while UpdateUI hides them, together
		// with the flags that switch them on.
		Commit(Profiles.Shaper(In.AsHeightfield().Copy(), Shape, LocalEffect, LocalArea, MaintainFineDetails, DetailSize));
	}
}
