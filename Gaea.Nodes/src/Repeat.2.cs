/*
 * Tiles the incoming heightfield into a repeated, seamless grid. Build makes a copy of the input,
 * converts it to luminance grayscale, tiles it and commits it as the main output. If a second
 * input is present, it is tiled the same way and committed as a color preview.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

[Name("Repeat")]
[ShortCode("rp")]
[Family("Structure")]
[Classification(Classification.Primary)]
[Toolbox(NodeCategory.Terrain)]
[Icon("x-repeat")]
[CustomColorization]
public class Repeat : Node
{
	private int _tiles;

	private bool _compensateHeight;

	private float _height;

	public Repeat()
	{
		_tiles = 3;
		_compensateHeight = true;
		_height = 1f;
		base.Name = "Repeat";
		base.Ports.Add(new Port("Mask", PortType.Primary));
		base.Ports.Add(new Port("Color", PortType.Secondary));
	}

	[Parameter(2f, 2f, 50f)]
	public int Tiles
	{
		get
		{
			return _tiles;
		}
		set
		{
			_tiles = value;
		}
	}

	[Parameter(true, 0f, 1f)]
	public bool CompensateHeight
	{
		get
		{
			return _compensateHeight;
		}
		set
		{
			_compensateHeight = value;
		}
	}

	[Name("Height")]
	[Parameter(1f, 0.1f, 10f)]
	public float Height
	{
		get
		{
			return _height;
		}
		set
		{
			_height = value;
		}
	}

	internal override void UpdateUI()
	{
		base.VisibilityTable["height"] = CompensateHeight == false;
	}

	internal override Map? GetCustomColorMap()
	{
		// Returns a copy of the map cached for this node under the "custom" key, or null when
		// nothing is cached there.
		return NodeCache.Get(base.Id, "custom")?.Data?.Copy();
	}

	internal override void Build()
	{
		Map map = In.AsHeightfield();
		// With CompensateHeight on, the blend strength shrinks as the tile count grows, e.g. Tiles
		// 4 gives 0.25; otherwise the Height setting is used directly.
		float seamlessness = (CompensateHeight ? (1f / (float)Tiles) : Height);
		Map data = MapConversions.ToGrayscale(map.Copy(), GrayscaleConversion.Luminance).SeamlessAssimilate(Tiles, seamlessness);
		Commit(data);
		Port port = base.Ins[1];
		Map map2 = ((port != null) ? port.AsHeightfield() : null);
		if (map2 != null)
		{
			// The color input is tiled with a fixed strength of 1, not the compensated value.
			Map data2 = map2.SeamlessAssimilate(Tiles, 1f);
			RenderAsColor();
			Commit("color-output", data2, RenderIntent.Preview);
		}
	}
}
