/*
 * Draws contour-line masks from the input by passing its settings to Cartographer.Contours. The
 * main lines become the node's output and the subdivision lines the "Sub" output.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

[Name("Contours")]
[Family("Cartography")]
[Toolbox(NodeCategory.Geometry)]
[ShortCode("cn")]
[Classification(Classification.Mask)]
public class Contours : Node
{
    private int count = 36;
    private int subdivision = 6;
    private float accuracy = .7f;
    private float lineIntensity = 1;
    private float subIntensity = .25f;
    private int lineThickness = 1;

    public Contours()
    {
        Name = "Contours";
        Ports.Add(new Port("Input", PortType.Mask));
        Ports.Add(new Port("Sub", PortType.Out));
    }

    [Parameter(36, 8, 256)]
    public int Count { get => count; set => count = value; }

    [Parameter(6, 1, 10)]
    public int Subdivision { get => subdivision; set => subdivision = value; }

    [Parameter(.7f, 0, 1)]
    public float Accuracy { get => accuracy; set => accuracy = value; }

    [Group("Lines")]
    [Parameter(1, 0, 1)]
    public float LineIntensity { get => lineIntensity; set => lineIntensity = value; }

    [Parameter(.25F, 0, 1)]
    public float SubIntensity { get => subIntensity; set => subIntensity = value; }

    [Parameter(1, 1, 20)]
    public int LineThickness { get => lineThickness; set => lineThickness = value; }

    internal override void Build()
    {
        RenderAsMask(true);
        RenderAsMask(false);
        // A copy of the input is contoured so the upstream map is not altered. Count sets the main
        // lines and Subdivision the finer lines between them. The third result, all contours, is
        // not used here.
        var (contour, subContour, _) = Cartographer.Contours((In.Map ?? throw ExHelper.RequiredNotConnected("In")).Copy(), Count, Subdivision, Accuracy, LineIntensity, SubIntensity, LineThickness);
        Commit(contour, true, true);
        Commit("Sub", subContour);
    }
}
