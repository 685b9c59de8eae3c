/*
 * A tree item for a graph node that keeps selection in step both ways: mouse actions on the item
 * select, locate or open a menu for its node, and NodeGraphHub.NodeSelected selects and reveals
 * the matching item. The handler is attached on Loaded and removed in DisposeEvents.
 */
using System.Windows;
using System.Windows.Input;
using DalsaTec.Gaea.Engine.Fx;


namespace DalsaTec.Gaea.Controls;


internal sealed class TVINode : TreeViewItemX {
    public TVINode() {
        ItemType = TreeViewItemXType.Item;
        Loaded += TVINode_Loaded;
    }

    /// <summary>
    /// The right press selects and focuses the item so the menu opened on release belongs to it;
    /// items without a node ignore the press.
    /// </summary>
    protected override void OnPreviewMouseRightButtonDown(MouseButtonEventArgs e) {
        if (Node == null) {
            return;
        }
        IsSelected = true;
        Focus();
        base.OnPreviewMouseRightButtonDown(e);
    }


    private void TVINode_Loaded(object sender, RoutedEventArgs e) {
        // ensure only 1 subscription.
        NodeGraphHub.NodeSelected -= OnNodeChanged;
        NodeGraphHub.NodeSelected += OnNodeChanged;
    }

    public NodeElement Node => Element as NodeElement;


    protected override void DisposeEvents() => NodeGraphHub.NodeSelected -= OnNodeChanged;

    internal void SetFilterMatch(bool matches, bool filterActive) {
        MatchesCriteria = matches;
        // Nodes the filter rejects are dimmed to half opacity, not hidden; with no active filter
        // every node is fully opaque.
        Node.Opacity = filterActive && !matches ? 0.5 : 1.0;
    }

    private void OnNodeChanged(Node sender) {
        if (sender?.Id != Node?.Node?.Id) {
            return;
        }

        IsSelected = true;
        WPF.ExpandParents(this);
    }

    protected override void OnMouseDoubleClick(MouseButtonEventArgs e) {
        if (IsExpanderClick(e)) {
            base.OnMouseDoubleClick(e);
            return;
        }
        Node.GoToLocation();
        G.ElementSelected?.Invoke(Node.GraphIndex);
        base.OnMouseDoubleClick(e);
    }
    /// <summary>
    /// A release on the expander keeps the default toggle; otherwise the node is selected and the
    /// event is marked handled.
    /// </summary>
    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) {
        if (IsExpanderClick(e)) {
            base.OnMouseLeftButtonUp(e);
            return;
        }
        Node?.Select();
        e.Handled = true;
    }
    protected override void OnMouseRightButtonUp(MouseButtonEventArgs e) {
        if (Node == null) {
            return;
        }

        e.Handled = true;
        G.ElementSelected?.Invoke(Node.GraphIndex);
        Node.Select();
        OpenContextMenu(Node.Graph._ctxNodeMenu);
        e.Handled = true;
    }

}
