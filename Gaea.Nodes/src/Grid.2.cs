/*
 * Generates a grid mask at the context resolution without reading any input. It builds a grid with
 * count 1 through Cartographer.Grid, using the node's intensities and thickness, and then
 * subdivides it.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;
namespace DalsaTec.Gaea.Nodes;

[Name("Grid")]
[Family("Cartography")]
[Toolbox(NodeCategory.Input)]
[ShortCode("gr")]
[Classification(Classification.Basic)]
[RequiresBaking]
public class Grid : Node
{
	private int subdivision = 2;

	[Parameter(2f, 1f, 10f)]
	public int Subdivision
	{
		get
		{
			return subdivision;
		}
		set
		{
			subdivision = value;
		}
	}

	private float lineIntensity = 1f;

	[Parameter(1f, 0f, 1f)]
	public float LineIntensity
	{
		get
		{
			return lineIntensity;
		}
		set
		{
			lineIntensity = value;
		}
	}

	private float subIntensity = 0.25f;

	[Parameter(0.25f, 0f, 1f)]
	public float SubIntensity
	{
		get
		{
			return subIntensity;
		}
		set
		{
			subIntensity = value;
		}
	}

	private int lineThickness = 1;

	[Parameter(1f, 1f, 20f)]
	public int LineThickness
	{
		get
		{
			return lineThickness;
		}
		set
		{
			lineThickness = value;
		}
	}

	public Grid()
	{
		base.Name = "Grid";
	}

	internal override void Build()
	{
		RenderAsMask(true);
		Map map = Cartographer.Grid(base.context.Resolution, 1, LineIntensity, SubIntensity, LineThickness);
		// A Subdivision of 1 leaves the grid as built; larger values hand it to
		// GridTools.Subdivide with that count.
		if (Subdivision > 1)
		{
			map = GridTools.Subdivide(map, Subdivision, 1f);
		}
		Commit(map, true, true);
	}
}
