/*
 * Names what a connection refers to and a top, middle or bottom stack position.
 */
namespace DalsaTec.Gaea.Controls.Connection;

public enum ConnectionReferenceType
{
    Node,
    Portal
}

public enum StackPosition
{
    Top,
    Middle,
    Bottom
}
