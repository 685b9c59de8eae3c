/*
 * Blends the edges of the incoming heightfield so it can tile, optionally carrying a second map
 * through the same blend. Build reads the main input and, when present, the second input. It
 * passes both, with Edge and the two shift values, to the engine and receives an array. The first
 * element becomes the main output. The second is committed as a colour output only when a second
 * map was given. GetCustomColorMap returns a copy of a cached entry for this node, or null if
 * there is none.
 */
#pragma warning disable
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Markup;
using System.Windows.Media;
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

[Family("Structure")]
[Name("Seamless")]
[Icon("x-seamless")]
[Toolbox(NodeCategory.Effects)]
[Classification(Classification.BuiltIn)]
[CustomColorization]
[ShortCode("sls")]
public class Seamless : Node
{
	private bool toggleTiling = false;

	private float edge = 0.5f;

	private float shiftX = 0.5f;

	private float shiftY = 0.5f;

	[Parameter(0.5, 0f, 1f)]
	public float Edge
	{
		get
		{
			return edge;
		}
		set
		{
			edge = value;
		}
	}

	[Parameter(0.5, 0f, 1f)]
	[Name("Shift X")]
	public float ShiftX
	{
		get
		{
			return shiftX;
		}
		set
		{
			shiftX = value;
		}
	}

	[Parameter(0.5, 0f, 1f)]
	[Name("Shift Y")]
	public float ShiftY
	{
		get
		{
			return shiftY;
		}
		set
		{
			shiftY = value;
		}
	}

	[Parameter(Parameters.ToggleButton, "layout-grid")]
	[Name("Preview Tiling")]
	public bool ToggleTiling
	{
		get
		{
			return toggleTiling;
		}
		set
		{
			toggleTiling = value;
		}
	}

	public Seamless()
	{
		base.Name = "Seamless";
		base.Ports.Add(new Port("^h{", PortType.In));
		base.Ports.Add(new Port("Worxjlw\u0007|wxm", PortType.Out));
	}

	internal override void Build()
	{
		Map rawHeightMap = base.In.GetRawHeightMap();
		Port port = base.Ins[1];
		// A missing port and a port without a map both leave map null. The seamless routine
		// receives that null as it is.
		Map map = ((port != null) ? port.GetRawHeightMap() : null);
		Map[] array = TileOps.MakeSeamless(rawHeightMap, map, Edge, ShiftX, ShiftY);
		Commit(array[0]);
		if (map != null)
		{
			Commit("Gsoh\u007f\u007fwf`|fKx}|kN|", array[1], RenderIntent.Color);
		}
	}

	internal override Map GetCustomColorMap()
	{
		return base.context.NodeDataCache.GetCache(base.Id, "rwJ))d\u007f~wT\u007f~~`")?.Data?.Copy();
	}
}
