/*
 * Shows one folder as a button with its total size and file count, and lets the user open or
 * delete it. On load, a missing folder only gets a suffixed button label. Otherwise the tooltip
 * and delete button are set, and both labels are filled by a background task that marshals each
 * update back through the Dispatcher. Title, Path and IsImportant must be set before the control
 * loads, since Loaded reads them once. Deleting asks for confirmation, then refreshes the labels
 * with the same background routine.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DalsaTec.Gaea.Logic;

namespace DalsaTec.Gaea.UI.Controls;

public partial class ArtifactControl : UserControl
{
    private string _title;
    private string _path;
    private bool _isImportant;

    public ArtifactControl()
    {
        InitializeComponent();
        Loaded += ArtifactControl_Loaded;
    }

    private void ArtifactControl_Loaded(object sender, RoutedEventArgs e)
    {
        // A missing folder leaves the tooltip unset, the labels unfilled and the delete button in
        // its default state.
        if (!Directory.Exists(Path))
        {
            btnExplore.Content = Title + Strings.Get(31738);
            return;
        }

        btnExplore.Content = Title;
        btnExplore.ToolTip = Strings.Get(425) + Path;
        // Runs off the UI thread so walking a large folder doesn't block loading; the task is not
        // awaited.
        _ = Task.Run(() => UpdateLabels());
        btnDelete.IsEnabled = !IsImportant;
    }

    private async Task UpdateLabels()
    {
        try
        {
            var l = await GetDirectorySizeAsync(Path);
            await Dispatcher.InvokeAsync(() => tSize.Text = FileUtils.FormatBytes(l).ToString(), System.Windows.Threading.DispatcherPriority.Render);
            // Integer division truncates to whole gibibytes, so 3.5 GiB gives 3 and picks Gray400,
            // while 10 GiB or more picks the red brush.
            var c = l / 1024 / 1024 / 1024;
            var chosen = c switch
            {
                < 1 => WPF.GetBrush(BrushName.Gray600),
                < 5 => WPF.GetBrush(BrushName.Gray400),
                < 10 => WPF.GetBrush(BrushName.Gray200),
                _ => WPF.GetBrush(BrushName.Red100)
            };
            await Dispatcher.InvokeAsync(() => tSize.Foreground = chosen, System.Windows.Threading.DispatcherPriority.Render);
        }
        catch (Exception ex)
        {
            Logger.Error(ex.ToDetailedString());
        }

        // A separate try block lets the file count still run when the size scan fails, and the
        // other way round.
        try
        {
            var l = await GetDirectoryFilesAsync(Path);
            await Dispatcher.InvokeAsync(() => tFiles.Text = $"{l.ToString(Strings.Get(1192))}{Strings.Get(1206)}", System.Windows.Threading.DispatcherPriority.Render);
        }
        catch (Exception ex)
        {
            Logger.Error(ex.ToDetailedString());
        }
    }

    private static async Task<long> GetDirectorySizeAsync(string path)
    {
        return await Task.Run(() => Files.DirectorySize(path));
    }

    private static async Task<long> GetDirectoryFilesAsync(string path)
    {
        // The search covers every subdirectory, not just the top level.
        return await Task.Run(() => Directory.GetFiles(path, Strings.Get(1229), SearchOption.AllDirectories).Length);
    }

    public string Title
    {
        get => _title;
        set => _title = value;
    }

    public string Path
    {
        get => _path;
        set => _path = value;
    }

    public bool IsImportant
    {
        get => _isImportant;
        set => _isImportant = value;
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        var result = TD.Show(Strings.Get(501), Strings.Get(3123), Strings.Get(5141) + Path, Strings.Get(5185),
            System.Windows.Forms.TaskDialogIcon.ShieldBlueBar,
            true,
            [Strings.Get(5293), Strings.Get(6025)]);
        Mouse.OverrideCursor = Cursors.Wait;
        // The result is the index of the chosen dialog button; the two choices pass different
        // flags to Files.Delete, and any other result deletes nothing.
        if (result == 0)
        {
            Files.Delete(Path, 0, true);
        }
        else if (result == 1)
        {
            Files.Delete(Path, 138, true);
        }

        Mouse.OverrideCursor = null;

        // Placeholder text stays until the background refresh rewrites both labels.
        tFiles.Text = tSize.Text = Strings.Get(6034);
        _ = Task.Run(() => UpdateLabels());
    }

    private void Explore_Click(object sender, RoutedEventArgs e)
    {
        OpenFolder();
    }

    private Process? OpenFolder()
    {
        return Desktop.OpenShellApp(Strings.Get(4340), Path);
    }
}
