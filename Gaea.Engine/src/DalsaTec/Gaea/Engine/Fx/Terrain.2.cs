/*
 * Serializable terrain graph: int-keyed nodes, groups and notes, graph tabs, size, sea level,
 * location and regions. The constructor assigns a new Guid, empty collections, a single "Main
 * Graph" tab, a width of 167 and a height of 168.
 */
using System.Runtime.InteropServices;

namespace DalsaTec.Gaea.Engine.Fx;

[Serializable]
public class Terrain
{
	public Guid Id { get; set; }

	public Dictionary<int, Node> Nodes { get; set; }

	public Dictionary<int, Group> Groups { get; set; }

	public Dictionary<int, Note> Notes { get; set; }

	public List<GraphTab> GraphTabs { get; set; }

	public float Width { get; set; }

	public float Height { get; set; }

	public float SeaLevel { get; set; }

	public float Ratio
	{
		get
		{
			// Depends on the static current world portion, so the same terrain reports different
			// ratios depending on the build state.
			if (BuildOrchestrator.CurrentWorldPortion is Region region)
				return Height / Width * (Width / (Width * region.ProportionateWidth));
			return Height / Width;
		}
	}

	public Float2 Location { get; set; }

	public List<Region> Regions { get; set; }

	public Terrain()
	{
		Id = Guid.NewGuid();
		Nodes = new Dictionary<int, Node>();
		Groups = new Dictionary<int, Group>();
		Notes = new Dictionary<int, Note>();
		int n = 1;
		List<GraphTab> graphTabs = new List<GraphTab>(n);
		CollectionsMarshal.SetCount(graphTabs, n);
		var span = CollectionsMarshal.AsSpan(graphTabs);
		span[0] = new GraphTab
		{
			Name = "Main Graph",
			Index = 1,
			Color = "#FF00AABB",
		};
		GraphTabs = graphTabs;
		Width = 167;
		Height = 168;
		Location = new Float2();
		Regions = new List<Region>();
	}
}
