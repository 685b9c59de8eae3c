/*
 * Points the AvalonDock docking theme at the dark Arc resource dictionary through a relative
 * resource path.
 */
using AvalonDock.Themes;
using System.Windows;

namespace DalsaTec.Gaea.Themes.Arc
{
    public class ArcDarkTheme : AvalonDock.Themes.Theme
    {
        public override System.Uri GetResourceUri()
        {
            return new Uri("/Themes/Arc/DarkTheme.xaml", UriKind.Relative);
        }
    }
}
