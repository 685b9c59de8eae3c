/*
 * A tree item for a note that keeps selection in step with the graph: G.NoteSelected selects and
 * reveals the matching item, and mouse actions locate, select or open a menu for its note. It
 * subscribes in the constructor, and DisposeEvents removes the handler.
 */
using System.Windows.Input;
using DalsaTec.Gaea.Engine.Fx;


namespace DalsaTec.Gaea.Controls;


internal sealed class TVINote : TreeViewItemX {
    public TVINote() {
        ItemType = TreeViewItemXType.Item;
        G.NoteSelected += OnNoteSelected;
    }

    public NoteElement NoteElement => Element as NoteElement;


    protected override void DisposeEvents() => G.NoteSelected -= OnNoteSelected;

    private void OnNoteSelected(Note sender) {
        if (sender?.Id != NoteElement?.Note?.Id) {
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
        NoteElement.GoToLocation();
        G.ElementSelected?.Invoke(NoteElement.GraphIndex);
        base.OnMouseDoubleClick(e);
    }
    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) {
        if (IsExpanderClick(e)) {
            base.OnMouseLeftButtonUp(e);
            return;
        }
        NoteElement?.Select();
        e.Handled = true;
    }
    /// <summary>
    /// Only items holding a note react; the note is reported and selected before its own context
    /// menu opens.
    /// </summary>
    protected override void OnMouseRightButtonUp(MouseButtonEventArgs e) {
        if (NoteElement == null ) {
            return;
        }

        G.ElementSelected?.Invoke(NoteElement.GraphIndex);
        NoteElement.Select();
        OpenContextMenu(NoteElement.ContextMenu);
        e.Handled = true;
    }
}
