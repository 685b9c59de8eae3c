using JetBrains.Annotations;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes.Nodes.Processor;

[Name("Pattern"), Classification(Classification.Height), Toolbox(NodeCategory.Primitive), Family("Basic")]
public class Pattern : Node
{
    private float size = 0.2f;
    private float dotSize = 1.0f;
    private float spacing = .1f;
    private int steps = 256;
    private int direction;
    private PatternType type;
    private int pixelSize = 1;
    public Pattern()
    {
        Name = Lang.Node_Pattern;
    }


    [Parameter(0.2f, 0f, 1.0f), Curve(3.0f)]
    public float Size
    {
        get => size;
        set => size = value;
    }

    //Used to affect the radius of dots for Dots and Grid masks
    [Parameter(1f, 0f, 1.0f)]
    public float DotSize
    {
        get => dotSize;
        set => dotSize = value;
    }

    //Used for spacing the individual grid and dot bands on the Grid and Dots pattern options.
    [Parameter(0.1f, 0f, 1.0f), Curve(3.0f)]
    public float Spacing
    {
        get => spacing;
        set => spacing = value;
    }

    //Used to determine the number of sine wave banding is on Engraving and Lines pattern.
    [Parameter(256, 10, 4096)]
    public int Steps
    {
        get => steps;
        set => steps = value;
    }

    //Used to set the direction of the sine wave banding on Lines and Engraving patterns.
    [Parameter(0, 0, 90)]
    public int Direction
    {
        get => direction;
        set => direction = value;
    }

    //Used to determine the type of pattern created by the node. 
    [Parameter(Parameters.Options, PatternType.Lines, 0, 1)]
    public PatternType Type
    {
        get => type;
        set => type = value;
    }

    //Used to determine how many pixels are in the grid, or width and height of the dots. 
    [Parameter(1f,1f,20f)]
    public int PixelSize
    {
        get => pixelSize;
        set => pixelSize = value;
    }

    internal override void UpdateUI()
    {
        // Lines and Engraving use Size, Steps and Direction. Grid and Dots use DotSize and
        // PixelSize, and Spacing is shown only for Dots.
        var isScalarPattern =
            Type is PatternType.Lines or PatternType.Engraving;

        VisibilityTable["Size"] = isScalarPattern;
        VisibilityTable["Steps"] = isScalarPattern;
        VisibilityTable["Direction"] = isScalarPattern;

        VisibilityTable["Spacing"] =
            (isScalarPattern ? false : Type != PatternType.Grid);

        VisibilityTable["DotSize"] = !isScalarPattern;
        VisibilityTable["PixelSize"] = !isScalarPattern;
    }

    internal override void Build()
    {
        Map map;

        switch (Type)
        {
            case PatternType.Lines:
                map = Patterns.Lines(context.Resolution, Size, Steps, Direction);
                break;

            case PatternType.Engraving:
                // Size is passed in both of these slots.
                map = Patterns.Engraving(context.Resolution, Size, Size, Steps, Direction);
                break;

            case PatternType.Grid:
                // Grid and Dots both go through Patterns.Dots and differ only in the final flag.
                map = Patterns.Dots(context.Resolution, Spacing, DotSize, false);
                break;

            case PatternType.Dots:
                map = Patterns.Dots(context.Resolution, Spacing, DotSize, true);
                break;

            default:
                map = null;
                break;
        }

        // A PixelSize of 1 skips dilation. Larger values dilate by PixelSize pixels, expressed as
        // a fraction of the resolution width.
        if (PixelSize > 1)
        {
            map = MorphologyFilter.Dilate(map, KernalType.Rounded, 1f / context.Resolution.X * PixelSize, 1, 0f);
        }

        RenderAsMask(true);

        // A connected input acts as a multiplier over the pattern.
        if (In.IsConnected)
        {
            map *= In.GetMap();
        }

        Commit(map, true, true); 
    }
}
