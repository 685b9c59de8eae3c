using System.Windows.Controls;

namespace Gaea.UI.Build;

/// <summary>
/// As we're going to be instancing this a bunch the logic should be as light weight as possible
/// to reduce object creation and instance storage size
/// </summary>
public partial class NodeSaveDefinition : UserControl
{
    public NodeSaveDefinition()
    {
        // Must run first, since OptionsComboBox, ActionButton and LabelText stay null until the
        // XAML loads.
        InitializeComponent();
    }
}
