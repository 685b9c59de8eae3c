/*
 * Makes the incoming heightfield tile without seams. Build sends the main input, an optional
 * second input, and the Edge and shift settings to one engine function that returns an array of
 * maps. The first map becomes the main output; when the second input is present, the second map is
 * stored under "color-output", which GetCustomColorMap reads back.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

[Name("Seamless")]
[ShortCode("sls")]
[Family("Structure")]
[Classification(Classification.Primary)]
[Toolbox(NodeCategory.Terrain)]
[Icon("x-seamless")]
[CustomColorization]
public class Seamless : Node
{
	private bool _toggleTiling;

	private float _edge;

	private float _shiftx;

	private float _shifty;

	public Seamless()
	{
		_edge = 0.5f;
		_shiftx = 0.5f;
		_shifty = 0.5f;
		base.Name = "Seamless";
		base.Ports.Add(new Port("Mask", PortType.Primary));
		base.Ports.Add(new Port("Color Mask", PortType.Secondary));
	}

	[Parameter(0.5, 0f, 1f)]
	public float Edge
	{
		get
		{
			return _edge;
		}
		set
		{
			_edge = value;
		}
	}

	[Name("Shift X")]
	[Parameter(0.5, 0f, 1f)]
	public float ShiftX
	{
		get
		{
			return _shiftx;
		}
		set
		{
			_shiftx = value;
		}
	}

	[Name("Shift Y")]
	[Parameter(0.5, 0f, 1f)]
	public float ShiftY
	{
		get
		{
			return _shifty;
		}
		set
		{
			_shifty = value;
		}
	}

	[Name("Preview Tiling")]
	[Parameter(Parameters.Toggle, "layout-grid")]
	public bool ToggleTiling
	{
		get
		{
			return _toggleTiling;
		}
		set
		{
			_toggleTiling = value;
		}
	}

	internal override void Build()
	{
		Map map = In.AsHeightfield();
		Port port = base.Ins[1];
		// If the second port is absent, map2 is null and the color output below is skipped.
		Map? map2 = ((port != null) ? port.AsHeightfield() : null);
		Map[] array = SeamlessHeightmap.SeamlessHeightmapFunc(map, map2, Edge, ShiftX, ShiftY);
		Commit(array[0]);
		if (map2 != null)
		{
			Commit("color-output", array[1], RenderIntent.Preview);
		}
	}

	internal override Map? GetCustomColorMap()
	{
		// Returns the cached color preview written by Build, or null if this node has none cached.
		return NodeCache.Get(base.Id, "color-output")?.Data?.Copy();
	}
}
