/*
 * Holds one link between two ports and their node elements, with checks for whether either end
 * node has Group above zero or a GraphIndex equal to G.GraphTabIndex.
 */
namespace DalsaTec.Gaea;

public readonly struct Pairing(in PortElement fromPort, in NodeElement fromNode,
	in NodeElement toNode, in PortElement toPort)
{
	public PortElement FromPort { get; } = fromPort;
	public NodeElement FromNode { get; } = fromNode;
	public NodeElement ToNode { get; } = toNode;
	public PortElement ToPort { get; } = toPort;
	public bool IsConnectedToGroup => ToNode.Node.Group > 0 || FromNode.Node.Group > 0;
	public bool InCurrentGraph => FromNode.Node.GraphIndex == G.GraphTabIndex || ToNode.Node.GraphIndex == G.GraphTabIndex;
}    
