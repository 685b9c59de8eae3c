// Stand-in for Actipro's PropertyGrid (ActiproSoftware.Grids.Wpf, not served): a plain control under
// the real name and XAML namespace; DataViewArea only places it (x:Name="pg") and calls no member,
// and names PropertyModelValueChangeEventArgs in one handler's signature.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.actiprosoftware.com/winfx/xaml/grids", "ActiproSoftware.Windows.Controls.Grids")]

namespace ActiproSoftware.Windows.Controls.Grids
{
    public class PropertyGrid : Control
    {
        static PropertyGrid()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PropertyGrid), new FrameworkPropertyMetadata(typeof(PropertyGrid)));
        }
    }

    public class PropertyModelValueChangeEventArgs : RoutedEventArgs
    {
    }
}
