/*
 * Constructs a StackPanel and adds an AlignPopup to its children.
 */
using System.Windows.Controls;

namespace DalsaTec.Gaea.Toolbars;

internal class ToolbarX1
{
    public ToolbarX1()
    {
        StackPanel s = new();
        s.Children.Add(new AlignPopup());
    }
}
