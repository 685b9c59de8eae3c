/*
 * Generates grid-line masks without any input, at the context resolution.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

[Name("Grid")]
[Family("Cartography")]
[Toolbox(NodeCategory.Geometry)]
[ShortCode("gr")]
[RequiresBaking]
[Classification(Classification.Generator)]
public class Grid : Node
{
    private int subdivision = 2;
    private float lineIntensity = 1;
    private float subIntensity = .25f;
    private int lineThickness = 1;

    public Grid()
    {
        Name = "Grid";
    }

    [Parameter(2, 1, 10)]
    public int Subdivision { get => subdivision; set => subdivision = value; }

    [Parameter(1, 0, 1)]
    public float LineIntensity { get => lineIntensity; set => lineIntensity = value; }

    [Parameter(.25F, 0, 1)]
    public float SubIntensity { get => subIntensity; set => subIntensity = value; }

    [Parameter(1, 1, 20)]
    public int LineThickness { get => lineThickness; set => lineThickness = value; }

    internal override void Build()
    {
        RenderAsMask(true);
        // Subdivision sets how each cell is divided. LineIntensity and SubIntensity set the brightness of the
        // main lines and the sub lines.
        var grid = Cartographer.Grid(context.Resolution, Subdivision, LineIntensity, SubIntensity, LineThickness);
        Commit(grid, true, true);
    }
}
