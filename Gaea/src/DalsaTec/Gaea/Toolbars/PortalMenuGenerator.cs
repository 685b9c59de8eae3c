/*
 * Builds a context menu of portal actions for one graph node and rebuilds it after most actions.
 * GeneratePortalsMenu clears the menu and adds up to three groups: each input port, to connect to
 * a portal; outputs that are not publishing, to convert to a portal; and ports that consume or
 * publish, to remove the portal. Each item keeps its Port in DataContext, and the click handlers
 * read it back from there. ConnectPortal_Click does not change the graph itself: it stores the
 * target node, port and mouse position on O.Graph, then opens the portal search.
 */
#nullable enable
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DalsaTec.Gaea.Toolbars {
  internal class PortalMenuGenerator {
    /// <summary>
    /// Every generation clears this menu, so items added here by other code are lost.
    /// </summary>
    private readonly ItemsControl ctxPortalMenu;

    public PortalMenuGenerator(ItemsControl menu) {
      ctxPortalMenu = menu;
    }

    /// <summary>
    /// With no argument, the current selection is used. The handlers call it with no argument, so a
    /// refresh follows the selection rather than the node the menu was first built for.
    /// </summary>
    internal void GeneratePortalsMenu(NodeElement? ne = null) {
      ne ??= O.Graph?.Selection.Current as NodeElement;
      // The menu is cleared before the null check, so a menu left over from a previous node never
      // survives.
      ctxPortalMenu.Items.Clear();
      if (ne == null) return;

      PopulateInputPorts(ne);
      PopulateNormalOutPorts(ne);
      PopulatePortalPorts(ne);
    }

    private void PopulateInputPorts(NodeElement ne) {
      var consumingIn = ne.Node.Ins.ToArray();
      if (consumingIn.Any())
        ctxPortalMenu.Items.Add(new MenuItem { Header = "Connect to Portal", Tag = "HEADER" });
      foreach (var inPort in consumingIn) {
        var mi = new MenuItem { Header = inPort.DisplayName ?? inPort.Name, DataContext = inPort, BorderBrush = WPF.GetBrush(BrushName.Gray, BrushSet.Strong), Icon = "port-connect" };
        mi.Click += ConnectPortal_Click;
        // A green border marks inputs that are already consuming; all other inputs stay gray.
        if (inPort.IsConsuming)
          mi.BorderBrush = WPF.GetBrush(BrushName.Green, BrushSet.Strong);
        ctxPortalMenu.Items.Add(mi);
      }
    }

    private void RemovePortal_Click(object sender, RoutedEventArgs e) {
      // Items whose DataContext is not a Port are ignored.
      if (!(sender is MenuItem { DataContext: Port port })) return;

      O.Graph.RemovePortal(port);
      GeneratePortalsMenu();
    }

    private void ConnectPortal_Click(object sender, RoutedEventArgs e) {
      if (!(sender is MenuItem { DataContext: Port port })) return;
      // The port is looked up by name on the selected node's element, so this assumes that node is
      // the one the menu shows.
      if (O.Graph.Selection.Current is not NodeElement ne) return;

      // Set up state for portal search
      O.Graph.ToNode = ne;
      O.Graph.ToPort = ne.GetPort(port.Name);
      O.Graph.InitialMousePos = Mouse.GetPosition(O.Graph.GraphCanvas);
      O.Graph.ShowPortalSearch();
    }

    private void PopulateNormalOutPorts(NodeElement ne) {
      var normalOut = ne.Node.Outs.Where(x => !x.IsPublishing).ToArray();
      if (normalOut.Any())
        ctxPortalMenu.Items.Add(new MenuItem { Header = "Convert to Portal", Tag = "HEADER" });
      foreach (var outPort in normalOut) {
        var mi = new MenuItem { Header = outPort.Name, DataContext = outPort, BorderBrush = WPF.GetBrush(BrushName.Green, BrushSet.Muted), Icon = "plus" };
        mi.Click += MiNormalPort_Click;
        ctxPortalMenu.Items.Add(mi);
      }
    }

    private void PopulatePortalPorts(NodeElement ne) {
      var portalPorts = ne.Node.Ports.Where(x => x.IsConsuming || x.IsPublishing).ToArray();
      if (portalPorts.Any()) {
        // The separator is added only after earlier items, so a menu with just this group does not
        // start with one.
        if (ctxPortalMenu.Items.Count > 0) ctxPortalMenu.Items.Add(new Separator());
        ctxPortalMenu.Items.Add(new MenuItem { Header = "Remove Portal", Tag = "HEADER" });
      }
      foreach (var port in portalPorts) {
        var mi = new MenuItem { Header = port.Name, DataContext = port, BorderBrush = WPF.GetBrush(BrushName.Red, BrushSet.Muted), Icon = "square-rounded-x", Tag = "Portal" };
        // Consuming takes precedence: a port that both consumes and publishes is routed to
        // RemovePortal_Click.
        if (port.IsConsuming) mi.Click += RemovePortal_Click;
        else mi.Click += PortalConvertBack_Click;
        ctxPortalMenu.Items.Add(mi);
      }
    }

    private void MiNormalPort_Click(object sender, RoutedEventArgs e) {
      if (!(sender is MenuItem { DataContext: Port port })) return;

      // This is called before the graph change, for both the Shift and the plain conversion.
      U.Add(U.GraphModified($"{port.Name} converted to portal."));
      // Shift inserts a chokepoint with a portal.
      if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
        O.Graph.InsertChokepointWithPortal(port);
      else
        O.Graph.ConvertOutToPortal(port);

      GeneratePortalsMenu();
    }

    private void PortalConvertBack_Click(object sender, RoutedEventArgs e) {
      if (!(sender is MenuItem { DataContext: Port port })) return;

      U.Add(U.GraphModified($"{port.Name} portal removed."));
      // If no element is found for the parent id, nothing is removed, but the call above and the
      // menu rebuild still happen.
      var ne = O.Graph.GetNodeElement(port.Parent.Id);
      if (ne != null) {
        var portElement = ne.GetPort(port.Name);
        // The null-forgiving operator assumes the element has a port with this name.
        O.Graph.RemovePortal(portElement!);
      }

      GeneratePortalsMenu();
    }
  }
}
