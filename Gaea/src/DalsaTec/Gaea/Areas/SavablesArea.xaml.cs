/*
 * Joins its XAML markup as one partial class whose content is an empty Grid.
 */
using System.Windows;
using System.Windows.Controls;

namespace DalsaTec.Gaea.Areas;

public partial class SavablesArea : UserControl
{
    public SavablesArea()
    {
        // Builds the markup's Grid as this control's content.
        InitializeComponent();
    }
}
