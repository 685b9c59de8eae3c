// Stand-in for Telerik's WPF data controls (Telerik.Windows.Controls.Data, not served): plain controls
// under the real names and XAML namespace; TorExplorer only places them (x:Name) and calls no member.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls")]

namespace Telerik.Windows.Controls
{
    public class RadPropertyGrid : Control
    {
        static RadPropertyGrid()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RadPropertyGrid), new FrameworkPropertyMetadata(typeof(RadPropertyGrid)));
        }
    }
}

namespace Telerik.Windows.Controls.Data.PropertyGrid
{
    public class CollectionEditor : Control
    {
        static CollectionEditor()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(CollectionEditor), new FrameworkPropertyMetadata(typeof(CollectionEditor)));
        }
    }
}
