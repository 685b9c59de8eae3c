/*
 * A StackPanel subtype adding no members or behavior of its own.
 */
using System.Windows.Controls;

namespace DalsaTec.Gaea.Toolbars;

internal class NodeCommandStack : StackPanel
{
    public NodeCommandStack()
    {
    }
}
