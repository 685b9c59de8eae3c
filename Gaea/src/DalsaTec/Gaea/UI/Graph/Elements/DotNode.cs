/*
 * Stands for one dot of a connection element: updating its position stores it in that element's
 * dots, flags the dot's state and adds the element to the graph's affected connections.
 */
using System.Linq;
using System.Windows;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.UI.Graph.Elements
{
  public class DotNode : Element
  {
    static DotNode()
      => DefaultStyleKeyProperty.OverrideMetadata(typeof(DotNode), new FrameworkPropertyMetadata(typeof(DotNode)));

    public ConnectionElement ConnectionElement;
    public override ElementType Type => ElementType.DotNode;
    internal GraphControl Graph;

    public override void UpdatePosition()
    {
      // Id indexes both Dots and DotNodeState, so it must be in range; ToList gives the connection
      // a new list.
      ConnectionElement.Dots[Id] = Position;
      ConnectionElement.Connection.Dots = ConnectionElement.Dots.ToList();
      ConnectionElement.DotNodeState[Id] = true;
      Graph.AffectedConnections.Add(ConnectionElement);
    }

    internal void Select() => IsSelected = true;
    internal void UnSelect() => IsSelected = false;

    public override void SetGraphIndex(int graphIndex)
      => GraphIndex = graphIndex;
  }
}
