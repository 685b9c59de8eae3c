/*
 * Blends a variable number of input maps into one. The primary input, optionally sharpened or
 * contrast-adjusted, seeds an accumulator. Every other input except the mask port is then folded
 * into that accumulator in port order by the chosen mechanism. The result is clamped or wrapped,
 * masked against the primary map when a mask is connected, and committed. UpdateUI shows only the
 * parameters that the current mechanism uses. AddNewPort appends numbered input ports up to a
 * limit and keeps PortCount in step with Ports.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

[Name("Combine")]
[ShortCode("co")]
[Classification(Classification.Combine)]
[Icon("x-combine")]
[Family("Routing")]
[New(NewNodeType.Combine)]
[Toolbox(NodeCategory.Foundation)]
[CanCreatePorts(10)]
[Keywords(new string[] { "transpose insert embed" })]
public class Combine : Node
{
	// AddNewPort uses this count both for its limit test and for the new port's name suffix, so it
	// must change only together with Ports.
	private int portCount = nv.ebp(3);

	private BlendMechanism mechanism;

	private float ratio = nv.ebr(2);

	private BlendMode mode;

	private ClampType clamp = ClampType.Clamp;

	private bool switchInputs;

	private bool addInput;

	private ProcessInput enhance;

	private float extend;

	private float flatten;

	private float threshold = nv.ebr(97);

	private float boundary = nv.ebr(83);

	public int PortCount
	{
		get
		{
			return portCount;
		}
		set
		{
			portCount = value;
		}
	}

	[IsPrime]
	[Parameter(Parameters.MechanismTips)]
	public BlendMechanism Mechanism
	{
		get
		{
			return mechanism;
		}
		set
		{
			mechanism = value;
		}
	}

	[Parameter(0.5, 0f, 1f)]
	public float Ratio
	{
		get
		{
			return ratio;
		}
		set
		{
			ratio = value;
		}
	}

	[Parameter(Parameters.BlendMode, BlendMode.Blend, 0f, 1f)]
	public BlendMode Mode
	{
		get
		{
			return mode;
		}
		set
		{
			mode = value;
		}
	}

	[Parameter(Parameters.OutOfRangeHandling, ClampType.Clamp, 0f, 1f)]
	[Name("Output")]
	public ClampType Clamp
	{
		get
		{
			return clamp;
		}
		set
		{
			clamp = value;
		}
	}

	[Parameter(Parameters.CheckBox, "reverse")]
	[Name("Swap Inputs")]
	public bool SwitchInputs
	{
		get
		{
			return switchInputs;
		}
		set
		{
			switchInputs = value;
		}
	}

	[Parameter(Parameters.CheckBox, "port-connect")]
	[Name("Add Input")]
	public bool AddInput
	{
		get
		{
			return addInput;
		}
		set
		{
			addInput = value;
		}
	}

	[Parameter(Parameters.OutOfRangeHandling, ProcessInput.None, 0f, 1f)]
	public ProcessInput Enhance
	{
		get
		{
			return enhance;
		}
		set
		{
			enhance = value;
		}
	}

	[Parameter(0f, 0f, 1f)]
	public float Extend
	{
		get
		{
			return extend;
		}
		set
		{
			extend = value;
		}
	}

	[Parameter(0f, 0f, 1f)]
	public float Flatten
	{
		get
		{
			return flatten;
		}
		set
		{
			flatten = value;
		}
	}

	[Parameter(0.01, 0f, 1f)]
	public float Threshold
	{
		get
		{
			return threshold;
		}
		set
		{
			threshold = value;
		}
	}

	[Parameter(0.3f, 0f, 1f)]
	public float Boundary
	{
		get
		{
			return boundary;
		}
		set
		{
			boundary = value;
		}
	}

	public Combine()
	{
		int num = -36620 + 49607;
		base.Name = ns.ebj(num);
		num = -46830 + 59730;
		base.Ports.Add(new Port(this, ns.ebj(num))
		{
			Type = PortType.In
		});
		base.Ports.Add(new Port(this, ns.ebj(num = -28771 + 44305))
		{
			Type = PortType.In,
			Order = nv.ebp(97)
		});
	}

	internal override void UpdateUI()
	{
		// Visibility entries are keyed by parameter name.
		bool flag = Mechanism == BlendMechanism.Blend;
		int num = -27802 + 43177;
		base.VisibilityTable[ns.ebj(num)] = flag;
		flag = Mechanism == BlendMechanism.ThresholdAndMask;
		num = -34326 + 49732;
		base.VisibilityTable[ns.ebj(num)] = flag;
		// The three entries below share the Silhouette flag, so they appear together only when
		// Silhouette is selected.
		flag = Mechanism == BlendMechanism.Silhouette;
		num = -36507 + 51922;
		base.VisibilityTable[ns.ebj(num)] = flag;
		num = -30966 + 47298;
		base.VisibilityTable[ns.ebj(num)] = flag;
		num = -43024 + 59364;
		base.VisibilityTable[ns.ebj(num)] = flag;
	}

	internal override Port AddNewPort()
	{
		Combine combine = this;
		// Past the limit this returns null instead of a port. Callers must handle that case.
		if (PortCount < nv.ebp(11))
		{
			// The suffix is PortCount + 1, so with PortCount at 3 the new port is named with
			// suffix 4.
			Port port = new Port(combine, $"{ns.ebj(16269)}{PortCount + 1}")
			{
				Type = PortType.In
			};
			base.Ports.Add(port);
			// The count is raised only after the port is added, and listeners are notified only
			// after both changes.
			PortCount++;
			RaisePortCountChanged();
			return port;
		}
		return null;
	}

	internal override void Build()
	{
		BlendMode mode = Mode;
		base.Secondary = mode.ToString();
		// Returns without committing when the primary input is unconnected but the input at that
		// index is connected.
		if (!base.In.IsConnected && base.Ins[nv.ebp(1)].IsConnected)
		{
			return;
		}
		Map map;
		if (Enhance != 0 && base.In.GetMap() != null)
		{
			// The primary map is copied before sharpening or contrast so that the upstream map is
			// not altered.
			map = ((Enhance == ProcessInput.Unsharp) ? Clib.ClibAdjustSharpness(base.In.GetMap().Copy()) : Clib.ClibAdjustContrast(base.In.GetMap().Copy()));
		}
		else
		{
			map = base.In.GetMap();
		}
		if (map == null)
		{
			throw new NodeValidationException();
		}
		// The accumulator starts from a copy, so map stays as the unblended base that ApplyMask
		// uses later.
		Map map2 = map.Copy();
		if (map.NumberOfChannels > nv.ebp(1))
		{
			RenderAsColor(nv.ebp(1) != 0);
			RenderIntentOverride = RenderIntent.Color;
		}
		for (int i = nv.ebp(1); i < base.Ins.Length; i += nv.ebp(1))
		{
			// The mask port is skipped here so that it is never blended in as data.
			if (!(base.Ins[i].Name == ns.ebj(16164)))
			{
				// An unconnected input blends as a blank map. A connected one is copied so that
				// enhancement does not touch the upstream map.
				Map input = (base.Ins[i].IsConnected ? base.Ins[i].GetMap()?.Copy() : MapFactory.CreateBlank(nv.ebp(1) != 0));
				if (Enhance != 0)
				{
					input = ((Enhance == ProcessInput.Unsharp) ? Clib.ClibAdjustSharpness(input) : Clib.ClibAdjustContrast(input));
				}
				// Inputs fold in left to right, so inputs A, B and C give blend(blend(A, B), C)
				// with Ratio applied at each step. Reordering ports therefore changes the result.
				// Blend and any unlisted mechanism use Mode.DoRatioBlend.
				map2 = Mechanism switch
				{
					BlendMechanism.Threshold => map2.ThresholdBlend(input, Ratio), 
					BlendMechanism.Silhouette => map2.SilhouetteBlend(input, Ratio, Extend), 
					BlendMechanism.ThresholdAndMask => map2.ThresholdMaskBlend(input, Ratio, Threshold, Flatten, Boundary), 
					_ => Mode.DoRatioBlend(Ratio, map2, input), 
				};
			}
		}
		// ClampAndWrap wraps the range first and then clamps. Any other clamp type leaves the
		// values as they are.
		map2 = Clamp switch
		{
			ClampType.Clamp => Clib.ClibClamp(map2), 
			ClampType.ClampAndWrap => Clib.ClibClamp(Clib.ClibWrapRange(map2)), 
			_ => map2, 
		};
		if (this.GetPort(ns.ebj(16164))?.GetMap() is Map mask)
		{
			// The mask chooses between the enhanced but unblended primary map and the blended
			// result.
			map2 = Masking.ApplyMask(map, map2, mask);
		}
		// The output renders as a mask only when both upstream targets render as masks.
		if (base.In.Connection.Target.RenderIntent == RenderIntent.Mask && base.Ins[nv.ebp(1)].Connection?.Target.RenderIntent == RenderIntent.Mask)
		{
			RenderAsMask(nv.ebp(1) != 0);
		}
		Commit(map2, nv.ebp(0) != 0, nv.ebp(0) != 0);
	}
}
