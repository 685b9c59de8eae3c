/*
 * Serializable settings for one graph tab: its name, index and order numbers, icon, colour string,
 * zoom factor and viewport location. ToString returns the name.
 */
namespace DalsaTec.Gaea.Engine.Fx;

[Serializable]
public class GraphTab
{
	public string Name { get; set; }

	public int Index { get; set; }

	public TabIcon Icon { get; set; }

	public int Order { get; set; }

	public string Color { get; set; } = "#FF00aabb";

	public double ZoomFactor { get; set; } = 1.0;

	public Float2 ViewportLocation { get; set; } = new(0.5f);

	public override string ToString()
	{
		return Name;
	}
}
