/*
 * Shows a folder as a tree and the text of whichever file is picked. Callers set Path and Package
 * before the window loads. On Loaded, the whole tree is built from Path and Package becomes the
 * status line.
 */
using System.Windows;
using System.Windows.Controls;
using System.IO;

namespace Gaea.Diagnostics;

public partial class PackageViewer
{
    public string Path     { get; set; } = string.Empty;
    public string Package  { get; set; } = string.Empty;

    public PackageViewer()
    {
        InitializeComponent();
        // Waiting for Loaded lets values assigned after construction take effect.
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        PopulateTree(Path, tree);
        status.Text = Package;
    }

    private static void PopulateTree(string path, TreeView tree)
    {
        // Clearing first makes a rebuild replace the tree instead of appending to it.
        tree.Items.Clear();

        var directory = new DirectoryInfo(path);

        PopulateDirectory(directory, tree.Items);
    }

    private static void PopulateDirectory(DirectoryInfo directory, ItemCollection items)
    {
        // Folders are listed before files at every level. Each node's Tag keeps its DirectoryInfo
        // or FileInfo for OnSelected.
        foreach (var childDirectory in directory.GetDirectories())
        {
            var item = new TreeViewItem
            {
                Header = childDirectory.Name,
                Tag    = childDirectory
            };

            items.Add(item);

            PopulateDirectory(childDirectory, item.Items);
        }

        foreach (var file in directory.GetFiles())
        {
            items.Add(new TreeViewItem
            {
                Header = file.Name,
                Tag    = file
            });
        }
    }

    private void OnSelected(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Only nodes tagged with a FileInfo load text. Folder nodes and a null selection reach
        // Clear.
        if (e.NewValue is TreeViewItem { Tag: FileInfo file })
        {
            try
            {
                text.Text = File.ReadAllText(file.FullName);
            }
            catch (Exception ex)
            {
                // When a read fails, the error is shown and the earlier text stays.
                MessageBox.Show(this, "Error: " + ex.Message, "Gaea Diagnostics",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }

            return;
        }

        text.Clear();
    }
}
