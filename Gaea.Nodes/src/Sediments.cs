/*
 * Deposits sediment on the incoming heightfield by one of three methods, chosen by Type. Each
 * branch commits the main height map first and then two mask outputs. All three branches use the
 * same pair of output keys, so the extra outputs keep their names whichever method runs. UpdateUI
 * shows or hides four controls according to Type. The constructor registers two extra output
 * ports.
 */
#pragma warning disable
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DalsaTec.Gaea.Nodes.Core;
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

[Family("Erosion")]
[Name("Sediments")]
[Toolbox(NodeCategory.Erosion)]
[Classification(Classification.BuiltIn)]
[ShortCode("sed")]
public class Sediments : Node
{
	private AB style;

	private bool grainyDeposits;

	private Sedimentation type = Sedimentation.Bulky;

	private int passes = 1;

	private float scale = 0.5f;

	private float angle = 32f;

	[Parameter(Parameters.ComboBox, Sedimentation.Bulky, 0f, 1f)]
	public Sedimentation Type
	{
		get
		{
			return type;
		}
		set
		{
			type = value;
		}
	}

	[Parameter(1f, 1f, 10f)]
	public int Passes
	{
		get
		{
			return passes;
		}
		set
		{
			passes = value;
		}
	}

	[Parameter(0.5f, 0f, 1f)]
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

	[Parameter(32f, 0f, 90f)]
	public float Angle
	{
		get
		{
			return angle;
		}
		set
		{
			angle = value;
		}
	}

	[Parameter(Parameters.ComboBox, AB.A, 0f, 1f)]
	public AB Style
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

	[Parameter(true, 0f, 1f)]
	public bool GrainyDeposits
	{
		get
		{
			return grainyDeposits;
		}
		set
		{
			grainyDeposits = value;
		}
	}

	public Sediments()
	{
		base.Name = "Sediments";
		base.Ports.Add(new Port("Sediments", PortType.Out));
		base.Ports.Add(new Port("vx{e`{\u0007aylx{ld", PortType.Out));
	}

	internal override void UpdateUI()
	{
		base.VisibilityTable["f~{~ey\\)|`Oh{rw{ReQaqdR`[tli"] = (Type == Sedimentation.Dep);
		base.VisibilityTable["jborw|Y\u0005wmge~r"] = (Type != Sedimentation.Classic);
		base.VisibilityTable["Dw`g~q|PvyL|vx\u007f\u0007bm~fKemxtJ|r}rAhe\u007fh"] = (Type == Sedimentation.Classic);
		base.VisibilityTable["j`~l\u007falL}v`P}a~v{|AcpyAavr{}EbgLlj|Sdshf"] = (Type == Sedimentation.Classic);
	}

	internal override void Build()
	{
		Map rawHeightMap = base.In.GetRawHeightMap();
		switch (Type)
		{
		case Sedimentation.Dep:
		{
			// The thermal call reports success through its return value, and if it fails this
			// branch commits nothing. Iterations scale with Passes, e.g. 3 passes gives 59 × 3 =
			// 177.
			if (Erosions.Thermal2(rawHeightMap, null, null, Scale, 0.4f, 0.168f, Angle, 59 * Passes, 180f, ignoreErosion: false, mixMaterials: false, out var tuple2))
			{
				// The first returned map is combined with the original input to form the height
				// output. Its difference from the input, normalized, becomes the first mask.
				Commit(MapTools.Combine(tuple2.Item1, rawHeightMap));
				Commit("\u0011\u001dtp2\"\u000b ,\u001cb&x", (tuple2.Item1 - rawHeightMap).Normalize(), RenderIntent.Mask);
				Commit("\t\u035e\u00214\u0006\u0013$ac\u001a\u0005\u001e8xf,", tuple2.Item2, RenderIntent.Mask);
			}
			break;
		}
		case Sedimentation.Classic:
		{
			// Only this method uses Style and GrainyDeposits. It returns the height map and both
			// masks as one tuple.
			var (o, f, f2) = Erosions.SedimentsOld(rawHeightMap, Style, Scale, GrainyDeposits, base.Id);
			Commit(o);
			Commit("\u0011\u001dtp2\"\u000b ,\u001cb&x", f, RenderIntent.Mask);
			Commit("\t\u035e\u00214\u0006\u0013$ac\u001a\u0005\u001e8xf,", f2, RenderIntent.Mask);
			break;
		}
		default:
		{
			// Any type other than Dep and Classic lands here, including the default Bulky. Passes
			// and Scale are passed with the node Id. The node is set to render as a mask, with
			// isGlobal off, before anything is committed.
			var (sedimentationMap3, depositsMap3, capacityMap3) = Erosions.Sediments(rawHeightMap, Passes, Scale, base.Id);
			RenderAsMask(isGlobal: false);
			Commit(sedimentationMap3);
			Commit("\u0011\u001dtp2\"\u000b ,\u001cb&x", depositsMap3, RenderIntent.Mask);
			Commit("\t\u035e\u00214\u0006\u0013$ac\u001a\u0005\u001e8xf,", capacityMap3, RenderIntent.Mask);
			break;
		}
		}
	}
}
