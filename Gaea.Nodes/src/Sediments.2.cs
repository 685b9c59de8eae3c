/*
 * Deposits sediment on the incoming heightfield by one of three engine paths chosen by Type. Each
 * path that succeeds commits the processed heightfield as the main output, plus two masks under
 * "sediments" and "ridges". UpdateUI shows or hides the passes, angle, style and grainy-deposit
 * controls by Type.
 */
using System;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

[Name("Sediments")]
[ShortCode("sed")]
[Family("Erosion")]
[Classification(Classification.Primary)]
[Toolbox(NodeCategory.Erode)]
public class Sediments : Node
{
	private AB _style;

	private bool _grainyDeposits;

	private Sedimentation _type;

	private int _passes;

	private float _scale;

	private float _angle;

	public Sediments()
	{
		_type = Sedimentation.Fine;
		_passes = 1;
		_scale = 0.5f;
		_angle = 32f;
		base.Name = "Sediments";
		base.Ports.Add(new Port("Sediments", PortType.Secondary));
		base.Ports.Add(new Port("Ridges", PortType.Secondary));
	}

	[Parameter(Parameters.Radio, Sedimentation.Bulky, 0f, 1f)]
	public Sedimentation Type
	{
		get
		{
			return _type;
		}
		set
		{
			_type = value;
		}
	}

	[Parameter(1f, 1f, 10f)]
	public int Passes
	{
		get
		{
			return _passes;
		}
		set
		{
			_passes = value;
		}
	}

	[Parameter(0.5f, 0f, 1f)]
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

	[Parameter(32f, 0f, 90f)]
	public float Angle
	{
		get
		{
			return _angle;
		}
		set
		{
			_angle = value;
		}
	}

	[Parameter(Parameters.Radio, AB.A, 0f, 1f)]
	public AB Style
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

	[Parameter(true, 0f, 1f)]
	public bool GrainyDeposits
	{
		get
		{
			return _grainyDeposits;
		}
		set
		{
			_grainyDeposits = value;
		}
	}

	internal override void UpdateUI()
	{
		base.VisibilityTable["passes"] = Type == Sedimentation.Deposit;
		base.VisibilityTable["angle"] = (Type == Sedimentation.Bulky) == false;
		base.VisibilityTable["style"] = Type == Sedimentation.Bulky;
		base.VisibilityTable["grainyDeposits"] = Type == Sedimentation.Bulky;
	}

	internal override void Build()
	{
		Map map = In.AsHeightfield();
		Sedimentation type = Type;
		// The Type whose numeric value is 0 runs the thermal path in the else branch, and Bulky
		// runs the older sediment routine. Every other value falls through to Erosions.Sediments
		// after the if.
		if (type != 0)
		{
			if (type == Sedimentation.Bulky)
			{
				var (data, data2, data3) = Erosions.SedimentsOld(map, Style, Scale, GrainyDeposits, base.Id);
				Commit(data);
				Commit("sediments", data2, RenderIntent.Mask);
				Commit("ridges", data3, RenderIntent.Mask);
				return;
			}
		}
		else
		{
			// Passes scales the thermal iteration count, e.g. Passes 3 gives 384. When Thermal2
			// reports failure, the method returns without committing anything.
			if (!Erosions.Thermal2(map, null, null, Scale, 0.4f, 0.8f, Angle, 128 * Passes, 0f, false, false, out var outputs))
			{
				return;
			}
			Commit(outputs.Item1.RelevelToHeightfield(map));
			// The sediment mask is the thermal result minus the input, clamped before commit.
			Commit("sediments", (outputs.Item1 - map).Clamp(), RenderIntent.Mask);
			Commit("ridges", outputs.Item2, RenderIntent.Mask);
			return;
		}
		(Map, Map, Map) tuple = Erosions.Sediments(map, Passes, Scale, base.Id);
		Map item = tuple.Item1;
		Map item2 = tuple.Item2;
		Map item3 = tuple.Item3;
		// Only this fall-through path marks the node for mask rendering before committing.
		RenderAsMask();
		Commit(item);
		Commit("sediments", item2, RenderIntent.Mask);
		Commit("ridges", item3, RenderIntent.Mask);
	}
}
