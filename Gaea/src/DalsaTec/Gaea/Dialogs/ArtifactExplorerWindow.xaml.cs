/*
 * Lists the application's data folders as one ArtifactControl each, in a dark-themed window scaled
 * by the shell's UI scale. AddArtifacts builds the list when the window loads and rebuilds it
 * whenever Refresh is clicked. Each time, it clears the panel and adds eight fresh entries in a
 * fixed order.
 */
using System.Windows;
using System.Windows.Threading;
using DalsaTec.Gaea;
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Dialogs;
using Dark.Net;

namespace DalsaTec.Gaea.Dialogs
{
    /// <summary>
    /// Interaction logic for ArtifactExplorerWindow.xaml
    /// </summary>
    public partial class ArtifactExplorerWindow
    {
        public ArtifactExplorerWindow()
        {
            DarkNet.Instance.SetWindowThemeWpf(this, Theme.Dark);
            InitializeComponent();

            UIScaler.ScaleX = AppGlobals.Shell.UIScale;
            UIScaler.ScaleY = AppGlobals.Shell.UIScale;

            // Scales the 480 by 640 size declared in XAML by the content factor, so at 1.25 the
            // window opens at 600 by 800.
            Width *= AppGlobals.Shell.UIScale;
            Height *= AppGlobals.Shell.UIScale;
            Loaded += ArtifactExplorerWindow_Loaded;
        }

        private void ArtifactExplorerWindow_Loaded(object sender, RoutedEventArgs e)
        {
            AddArtifacts();
        }

        void AddArtifacts()
        {
            // Clearing first keeps repeated refreshes from stacking duplicate entries, since every
            // call creates new controls instead of updating the old ones.
            ArtifactsPanel.Children.Clear();

            // Dispatcher processing stays suspended until the using block disposes the handle, so
            // no queued work runs between the individual additions.
            using (var dpd = Dispatcher.DisableProcessing())
            {
                var autosaves = new ArtifactControl { Title = "Autosaves", Path = Paths.Autosaves };
                var thumbnails = new ArtifactControl { Title = "Thumbnails", Path = Paths.Thumbnails };
                var logs = new ArtifactControl { Title = "Logs", Path = Paths.Logs };
                var projects = new ArtifactControl { Title = "Projects", Path = Paths.Projects };
                var rendered = new ArtifactControl { Title = "Builds", Path = Paths.Builds, IsImportant = true };
                var presets = new ArtifactControl { Title = "Presets", Path = Paths.Presets };
                var screenshots = new ArtifactControl { Title = "Screenshots", Path = Paths.Screenshots };
                var updates = new ArtifactControl { Title = "Updates", Path = Paths.Updates };

                // The order of these additions is the order in which the folders appear, with
                // Builds the only entry flagged as important.
                ArtifactsPanel.Children.Add(autosaves);
                ArtifactsPanel.Children.Add(thumbnails);
                ArtifactsPanel.Children.Add(logs);
                ArtifactsPanel.Children.Add(projects);
                ArtifactsPanel.Children.Add(rendered);
                ArtifactsPanel.Children.Add(presets);
                ArtifactsPanel.Children.Add(screenshots);
                ArtifactsPanel.Children.Add(updates);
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
}
