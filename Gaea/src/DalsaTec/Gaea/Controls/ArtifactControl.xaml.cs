using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Humanizer;

namespace DalsaTec.Gaea.Controls
{
    /// <summary>  
    /// Interaction logic for ArtifactControl.xaml  
    /// </summary>  
    public partial class ArtifactControl : UserControl
    {

		        /// <summary>
		        /// Shown on the explore button, with " (NOT FOUND!)" appended when Path is not an
		        /// existing directory at load time.
		        /// </summary>
		        public string Title { get; set; }

		        /// <summary>
		        /// Must be set before the control loads; it is read once in the Loaded handler and
		        /// again by the delete and open actions.
		        /// </summary>
		        public string Path { get; set; } // Add a property to hold the path

		        /// <summary>
		        /// When true, the Delete button is disabled so the folder cannot be sent to the
		        /// Recycle Bin from here.
		        /// </summary>
		        public bool IsImportant { get; set; }

		        public ArtifactControl()
		        {
			            InitializeComponent();
			            Loaded += ArtifactControl_Loaded;
			        }

		        private void ArtifactControl_Loaded(object sender, RoutedEventArgs e)
		        {
			            // A missing folder returns early, so the labels stay empty and btnDelete
			            // keeps its default enabled state.
			            if (!Directory.Exists(Path))
			            {
				                btnExplore.Content = $"{Title} (NOT FOUND!)";
				                return;
				            }

			            btnExplore.Content = Title;
            btnExplore.ToolTip = "Open " + Path;

            // Run the directory size and file count updates in the background  
            Task.Run(async () => await UpdateLabels());

            btnDelete.IsEnabled = !IsImportant;
        }

        /// <summary>
        /// Runs off the UI thread, so every control update goes through the Dispatcher. Size and
        /// count sit in separate try blocks so one failing enumeration still lets the other label
        /// fill in.
        /// </summary>
        private async Task UpdateLabels()
        {
            try
            {
                // Get the directory size in the background  
                long dirSize = await GetDirectorySizeAsync(Path);

                // Update the UI on the dispatcher thread  
                await Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
                {
                    tSize.Text = dirSize.Bytes().ToString();
                }));

                // Set color based on size  
                var size = dirSize / (1024f * 1024f * 1024f);

                // Bands: 50 and above Red, 30 to under 50 Orange, 15 to under 30 Yellow, below 15
                // Green.
                var chosen = (size >= 30) switch
                {
                    true when size >= 50 => WPF.GetBrush(BrushName.Red),
                    true => WPF.GetBrush(BrushName.Orange),
                    _ => size >= 15 ? WPF.GetBrush(BrushName.Yellow) : WPF.GetBrush(BrushName.Green)
                };

                // Update the tSize foreground on the dispatcher thread  
                await Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
                {
                    tSize.Foreground = chosen;
                }));
            }
			        catch (Exception ex)
			        {
				            // Errors are only logged, so on failure the label keeps its previous
				            // text, which is "Calculating..." after a delete.
				            Serilog.Log.Error(ex.ToString());
				        }

			        try
            {
                // Get the number of files in the background  
                long fileCount = await GetDirectoryFilesAsync(Path);

                // Update the UI on the dispatcher thread  
                await Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
                {
                    tFiles.Text = $"{fileCount:###,##0} files";
                }));
            }
			        catch (Exception ex)
			        {
				            Serilog.Log.Error(ex.ToString());
				        }
			    }

		        /// <summary>
		        /// Enumerating a whole tree can take long on big folders, so the work is moved onto
		        /// the thread pool.
		        /// </summary>
		        private static async Task<long> GetDirectorySizeAsync(string path)
		        {
			            return await Task.Run(() =>
			            {
                // Get the total size of the files in the directory and subdirectories  
                return new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length);
				            });
        }

        /// <summary>
        /// This walks the tree a second time, separately from the size pass, so the two labels can
        /// reflect slightly different moments if files change in between.
        /// </summary>
        private static async Task<long> GetDirectoryFilesAsync(string path)
        {
            return await Task.Run(() =>
            {
                // Get the number of files in the directory and subdirectories  
                return Directory.GetFiles(path, "*.*", SearchOption.AllDirectories).Length;
            });
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            var result = TD.Show(
                "Delete Files",
                "Cleanup Options",
                $"Which files would you like to clean up?\n\nLocation: {Path}",
                "Safe Action: Files are not deleted, but sent to the Recycle Bin.",
                 QTaskDialogIcon.Information,
                true,
                "Delete All",  // option 0
                "Old Files Only (45 days)"  // option 1
            );
            // Deletion options:
            // 0 = Delete All (days = 0)
            // 1 = Old Files Only (days = 45) – cancel (user cancel or close dialog) does nothing
            Mouse.OverrideCursor = Cursors.Wait;

            // Any result other than 0 or 1, including cancel, sends nothing to the bin but still
            // refreshes the labels below.
            switch (result)
            {
                case 0: // All
                    // A day count of 0 means every file; 45 means only files older than 45 days.
                    SendToBin.SendDirToBin(Path, 0, true);
                    break;
                case 1: // Old Files
                    SendToBin.SendDirToBin(Path, 45, true);
                    break;
                default: break;
            }

            // Reset straight after the synchronous call, so the wait cursor covers only the send
            // to the bin.
            Mouse.OverrideCursor = null;
            tFiles.Text = tSize.Text = "Calculating...";
            Task.Run(async () => await UpdateLabels());
        }

        private void Explore_Click(object sender, RoutedEventArgs e)
        {
            OpenFolder();
        }

        private Process OpenFolder()
        {
            // Relies on explorer.exe resolving Path itself; a missing folder is not checked here.
            return Process.Start("explorer.exe", Path);
        }
    }
}
