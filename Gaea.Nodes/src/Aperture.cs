/*
 * Applies a morphological operation, chosen by Mode, to the input map using a shaped kernel sized
 * as a fraction of the output width. UpdateUI shows only the shape controls the chosen kernel
 * uses, and Build passes all of them to ApertureMorphology.Apply and commits the result.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

[Family("Transform")]
[Name("Aperture")]
[ShortCode("ap")]
[Toolbox(NodeCategory.Height)]
[Keywords("dilate erode")]
[Classification(Classification.Utilities)]
[Icon("x-aperture")]
public class Aperture : Node
{
    public Aperture()
    {
        Size = 0.097f;
        VerticesCount = 5;
        CornerAngle = 85;
        Antialiased = true;
        Name = "Aperture";
    }

    [Parameter(Parameters.ApertureMode)] public ApertureMode Mode { get; set; }

    [Parameter(0.01, 0, 1), Curve(3.5f)]
    public float Size { get; set; }

    [Parameter(Parameters.ApertureKernel)] public ApertureKernel Shape { get; set; }

    [Parameter(4, 4, 32)] public int VerticesCount { get; set; }

    [Parameter(90, 0, 180)] public int CornerAngle { get; set; }

    [Parameter(0, 0, 360)] public int Direction { get; set; }

    [Parameter(false, 0, 1)] public bool Antialiased { get; set; }

    internal override void UpdateUI()
    {
        // Direction is shown only for Triangle and Line kernels, CornerAngle only for Triangle,
        // Rectangle and Semicircle, and VerticesCount only for Custom.
        VisibilityTable[nameof(Direction)] = Shape is ApertureKernel.Triangle or ApertureKernel.Line;
        VisibilityTable[nameof(CornerAngle)] = Shape is ApertureKernel.Triangle or ApertureKernel.Rectangle or ApertureKernel.Semicircle;
        VisibilityTable[nameof(VerticesCount)] = Shape is ApertureKernel.Custom;
    }

    internal override void Build()
    {
        // Size is a fraction of the horizontal resolution: at 1024 pixels the default 0.097 gives
        // a kernel of about 99.3 pixels.
        var kernelSize = context.Resolution.X * Size;

        var map = ApertureMorphology.Apply(In.Map, kernelSize, Shape, Mode, VerticesCount, Antialiased, Direction, CornerAngle);

        Commit(map, true, true);
    }
}
