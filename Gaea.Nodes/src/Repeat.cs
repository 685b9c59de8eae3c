/*
 * Tiles the incoming heightfield a chosen number of times and can tile a second input alongside
 * it. Build converts a copy of the main input to grayscale by luminance, repeats it with a height
 * factor and commits it as the main output. When the second input carries a map, that map is
 * repeated at height 1 and committed under a named colour output. GetCustomColorMap reads a cached
 * entry for this node, and UpdateUI hides one control while CompensateHeight is on.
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
[Name("Repeat")]
[Classification(Classification.BuiltIn)]
[Icon("x-repeat")]
[Toolbox(NodeCategory.Effects)]
[CustomColorization]
[ShortCode("rp")]
public class Repeat : Node
{
	private int tiles = 3;

	private bool compensateHeight = true;

	private float height = 1f;

	[Parameter(2f, 2f, 50f)]
	public int Tiles
	{
		get
		{
			return tiles;
		}
		set
		{
			tiles = value;
		}
	}

	[Parameter(true, 0f, 1f)]
	public bool CompensateHeight
	{
		get
		{
			return compensateHeight;
		}
		set
		{
			compensateHeight = value;
		}
	}

	[Parameter(1f, 0.1f, 10f)]
	[Name("Height")]
	public float Height
	{
		get
		{
			return height;
		}
		set
		{
			height = value;
		}
	}

	public Repeat()
	{
		base.Name = "Repeat";
		base.Ports.Add(new Port("\u0003ish|ioXx{l|", PortType.In));
		base.Ports.Add(new Port("Worxjlw\u0007|wxm", PortType.Out));
	}

	internal override void UpdateUI()
	{
		base.VisibilityTable["\u0002I88Hy6Lx4D\u007f{ERtr;WwsqYpspfy~@|l|v\u0002"] = ((CompensateHeight ? 1 : 0) == 0);
	}

	internal override Map GetCustomColorMap()
	{
		// Yields null when the cache has no entry or the entry has no data. Otherwise it returns a
		// copy of the cached map.
		return base.context.NodeDataCache.GetCache(base.Id, "Gsoh\u007f\u007fwf`|f{Jd\u007f|pp")?.Data?.Copy();
	}

	internal override void Build()
	{
		Map rawHeightMap = base.In.GetRawHeightMap();
		// With compensation on, height is the reciprocal of the tile count, e.g. 4 tiles gives
		// 0.25. Otherwise the Height setting is used unchanged.
		float height = (CompensateHeight ? (1f / (float)Tiles) : Height);
		Map vc = TileOps.Repeat(rawHeightMap.Copy().RBGA2H(GrayscaleConversion.Luminance), Tiles, height);
		Commit(vc);
		Port port = base.Ins[1];
		// A missing port and a port without a map both leave map null, which skips the colour
		// output.
		Map map = ((port != null) ? port.GetRawHeightMap() : null);
		if (map != null)
		{
			Map map2 = TileOps.Repeat(map, Tiles, 1f);
			RenderAsColor(isColor: false);
			Commit("Y[[dibe~Ys@|e{", map2, RenderIntent.Color);
		}
	}
}
