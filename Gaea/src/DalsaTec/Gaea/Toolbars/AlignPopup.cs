/*
 * A PopupButton labelled Align whose Content is an empty vertical StackPanel.
 */
using System.Windows;
using System.Windows.Controls;
using DalsaTec.Gaea.Controls;

namespace DalsaTec.Gaea.Toolbars;

internal class AlignPopup : PopupButton
{
    public AlignPopup()
    {
        Text = "Align";

        StackPanel content = new();
        Content = content;
    }
}
