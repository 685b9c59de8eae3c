/*
 * The light counterpart, loading AvalonDock styles from the relative LightTheme.xaml path.
 */
using AvalonDock.Themes;

namespace DalsaTec.Gaea.Themes.Arc
{
    public class ArcLightTheme : AvalonDock.Themes.Theme
    {
        public override System.Uri GetResourceUri()
        {
            return new Uri("/Themes/Arc/LightTheme.xaml", UriKind.Relative);
        }
    }
}
