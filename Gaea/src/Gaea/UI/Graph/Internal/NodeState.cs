/*
 * Five node states, numbered from zero in declared order, so Normal is the default.
 */
namespace Gaea.UI.Graph.Internal
{
	public enum NodeState
	{
		Normal,
		Bypassed,
		Broken,
		Building,
		Built
	}
}
