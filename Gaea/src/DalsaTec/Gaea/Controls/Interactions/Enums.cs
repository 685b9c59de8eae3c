/*
 * Lists the interaction actions and whether none, one or several items are selected.
 */
namespace DalsaTec.Gaea.Controls.Interactions;

public enum Actions
{
    Select,
    Move,
    Connect,
    Pan,
    Shift,
    DragArrange,
    StackMoveAction,
    PickNode,
    PickPort
}

public enum SelectionType
{
    None,
    Single,
    Multiple
}
