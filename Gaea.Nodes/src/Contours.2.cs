/*
 * Runs Cartographer.Contours on a copy of its input using the node's count, subdivision, accuracy,
 * line intensities and thickness. It commits the first result map as the main output and the
 * second on the Contour Lines port.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
namespace DalsaTec.Gaea.Nodes;

[Name("Contours")]
[Family("Cartography")]
[Toolbox(NodeCategory.Input)]
[ShortCode("cn")]
[Classification(Classification.Processor)]
public class Contours : Node
{
	private int count = 36;

	[Parameter(36f, 8f, 256f)]
	public int Count
	{
		get
		{
			return count;
		}
		set
		{
			count = value;
		}
	}

	private int subdivision = 6;

	[Parameter(6f, 1f, 10f)]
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

	private float accuracy = 0.7f;

	[Parameter(0.7f, 0f, 1f)]
	public float Accuracy
	{
		get
		{
			return accuracy;
		}
		set
		{
			accuracy = value;
		}
	}

	private float lineIntensity = 1f;

	[Group("Lines")]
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

	public Contours()
	{
		base.Name = "Contours";
		base.Ports.Add(new Port("In", PortType.Mask));
		base.Ports.Add(new Port("Contour Lines", PortType.Out));
	}

	internal override void Build()
	{
		RenderAsMask(true);
		RenderAsMask(false);
		(Map, Map, Map) tuple = Cartographer.Contours((base.In.GetMap() ?? throw ExHelper.RequiredNotConnected("In")).Copy(), Count, Subdivision, Accuracy, LineIntensity, SubIntensity, LineThickness);
		// A missing input throws through ExHelper.RequiredNotConnected before any work is done;
		// the input is copied so the upstream map is not changed.
		Map contours = tuple.Item1;
		Map lines = tuple.Item2;
		Commit(contours, true, true);
		Commit("Contour Lines", lines);
	}
}
