/*
 * Shows the About window with a dark title bar, scaled by the shell's UI scale and titled with the
 * version. Its buttons close it, open the license manager as a modal child, or show where the
 * license agreement can be read.
 */
using Dark.Net;
using System.Windows;
using System.Windows.Controls;
using AppGlobals = DalsaTec.Gaea.O;

namespace DalsaTec.Gaea.Dialogs;

public partial class About : Window
{
    public About()
    {
        DarkNet.Instance.SetWindowThemeWpf(this, Theme.Dark);
        InitializeComponent();

        UIScaler.ScaleX = AppGlobals.Shell.UIScale;
        UIScaler.ScaleY = AppGlobals.Shell.UIScale;

        // The window size grows by the same factor as the content, so at 1.5 a width of 400
        // becomes 600.
        this.Width *= AppGlobals.Shell.UIScale;
        this.Height *= AppGlobals.Shell.UIScale;

        Title = $"About DalsaTec Gaea {App.GaeaVersion}";
    }
 
    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void LicenseManager_OnClick(object sender, RoutedEventArgs e)
    {
        var license = new LicenseWindow() { Owner = this }; 
        license.ShowDialog();
    }

    private void EULA_OnClick(object sender, RoutedEventArgs e)
    {
        MboxService.MBox(this, "The End User License Agreement is available online at https://www.vendor.example/legal/eula/.", "End User License Agreement", MessageBoxButton.OK);
    }
}
