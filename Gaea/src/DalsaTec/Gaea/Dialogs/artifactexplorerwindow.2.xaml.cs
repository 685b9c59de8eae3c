/*
 * Shows the application's artifact folders as a grid of ArtifactControl tiles, one tile for each
 * folder taken from Paths. The constructor applies the dark theme and the UI scale. The tiles are
 * first built when the window loads, and the refresh handler rebuilds them with the same
 * AddArtifacts call.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DalsaTec.Gaea.Controls;

namespace DalsaTec.Gaea.Dialogs;

public partial class ArtifactExplorerWindow : Window
{
    public ArtifactExplorerWindow()
    {
        Dark.Net.DarkNet.Instance.SetWindowThemeWpf(this, Dark.Net.Theme.Dark);
        InitializeComponent();
        UIScaler.ScaleX = O.Shell.UIScale;
        UIScaler.ScaleY = O.Shell.UIScale;
        Width *= O.Shell.UIScale;
        Height *= O.Shell.UIScale;

        Loaded += ArtifactExplorerWindow_Loaded;
    }

    private void ArtifactExplorerWindow_Loaded(object? sender, RoutedEventArgs e)
    {
        AddArtifacts();
    }
    private void AddArtifacts()
    {
        // Clearing first makes each rebuild replace the eight tiles instead of adding a second set
        // after them.
        ug.Children.Clear();
        // Dispatcher processing stays suspended until the using block ends, so the dispatcher runs
        // no queued work between the eight additions.
        using (Dispatcher.DisableProcessing())
        {
            ug.Children.Add(new ArtifactControl()
            {
                Title = "Autosaves",
                Path = Paths.Autosaves
            });
            ug.Children.Add(new ArtifactControl()
            {
                Title = "Thumbnails",
                Path = Paths.Thumbnails
            });
            ug.Children.Add(new ArtifactControl()
            {
                Title = "Logs",
                Path = Paths.Logs
            });
            ug.Children.Add(new ArtifactControl()
            {
                Title = "Projects",
                Path = Paths.Projects
            });
            // Builds is the only folder flagged IsImportant.
            ug.Children.Add(new ArtifactControl()
            {
                Title = "Builds",
                Path = Paths.Builds,
                IsImportant = true,
            });
            ug.Children.Add(new ArtifactControl()
            {
                Title = "Presets",
                Path = Paths.Presets
            });
            ug.Children.Add(new ArtifactControl()
            {
                Title = "Screenshots",
                Path = Paths.Screenshots
            });
            ug.Children.Add(new ArtifactControl()
            {
                Title = "Updates",
                Path = Paths.Updates
            });
        }
    }
    private void CloseWindow(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void RefreshData(object sender, RoutedEventArgs e)
    {
        AddArtifacts();
    }
}
