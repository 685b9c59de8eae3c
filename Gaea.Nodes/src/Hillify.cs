/*
 * Wraps an erosion routine as a graph node: Build copies the primary input map and passes it, with
 * the four parameters, to Erosions.Hillify. It then publishes the returned pair, the shaped
 * terrain as the main output and the second map on the extra "Noise" port with additive render
 * intent.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes;

[Family("Erosion")]
[Name("Hillify")]
[ShortCode("hi")]
[Toolbox(NodeCategory.Waters)]
[Classification(Classification.Advanced)]
public class Hillify : Node
{
	private HillCoverage creep;

	private float coverage = 0.5f;

	private HillSurface surface = HillSurface.Eroded;

	/// <summary>
	/// Each new node starts with its own random seed, so two fresh instances give different results
	/// until Seed is set.
	/// </summary>
	private int seed = Global.GetRandomSeed();

	[Parameter(0.5f, 0f, 1f)]
	public float Coverage
	{
		get
		{
			return coverage;
		}
		set
		{
			coverage = value;
		}
	}

	[Parameter(Parameters.Template, HillCoverage.Moderate, 0f, 1f)]
	public HillCoverage Creep
	{
		get
		{
			return creep;
		}
		set
		{
			creep = value;
		}
	}

	[Parameter(Parameters.Template, HillSurface.Eroded, 0f, 1f)]
	public HillSurface Surface
	{
		get
		{
			return surface;
		}
		set
		{
			surface = value;
		}
	}

	[Parameter(Parameters.Seed)]
	public int Seed
	{
		get
		{
			return seed;
		}
		set
		{
			seed = value;
		}
	}

	public Hillify()
	{
		base.Name = "Hillify";
		Ports.Add(new Port("Noise", PortType.Mask)
		{
			RenderIntent = RenderIntent.Additive
		});
	}

	internal override void Build()
	{
		(Map, Map) tuple = Erosions.Hillify(In.GetMap().Copy(), Coverage, Creep, Surface, Seed);
		Map item = tuple.Item1;
		Map item2 = tuple.Item2;
		Commit(item);
		Commit("Noise", item2, RenderIntent.Additive);
	}
}
