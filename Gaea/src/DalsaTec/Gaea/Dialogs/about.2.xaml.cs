/*
 * Shows the About dialog in the dark window theme. It scales both the layout transform and the
 * window size by O.Shell.UIScale, and builds its title with F from a localized template and
 * Globals.Version.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace DalsaTec.Gaea.Dialogs;

public partial class About : Window
{
    public About()
    {
        Dark.Net.DarkNet.Instance.SetWindowThemeWpf(this, Dark.Net.Theme.Dark);
        InitializeComponent();
        UIScaler.ScaleX = O.Shell.UIScale;
        UIScaler.ScaleY = O.Shell.UIScale;
        Width *= O.Shell.UIScale;
        Height *= O.Shell.UIScale;
        Title = "%ABOUTTITLE%".F(Globals.Version);
    }
    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // When the window was opened with ShowDialog, setting DialogResult closes it and returns
        // true to the caller.
        this.DialogResult = true;
    }

    private void LicenseManager_OnClick(object sender, RoutedEventArgs e)
    {
        Task.Run(() =>
        {
        });
    }
}
