/*
 * A window that lists the folder at Path as a tree of directories and files, and shows the text of
 * whichever file the user selects. Path must be set before the window loads, and Package is only
 * shown as the status text.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Weltevel.Diagnostics;

/// <summary>
/// Interaction logic for PackageViewer.xaml
/// </summary>
public partial class PackageViewer : Window
{
    public string Path { get; set; }
    public string Package { get; set; }

    public PackageViewer()
    {
        InitializeComponent();
        // The tree is built on Loaded rather than in the constructor, so properties set in an
        // object initializer after construction are already in place.
        Loaded += (_, _) =>
        {
            LoadFolder(Path, tree);
            status.Text = this.Package;
        };
    }

    private static void LoadFolder(string path, TreeView tree)
    {
        tree.Items.Clear();

        var rootDir     = new DirectoryInfo(path);
        AddDirectory(rootDir, tree.Items);
    }

    /// <summary>
    /// Recurses depth first, adding subdirectories before files at each level. The DirectoryInfo or
    /// FileInfo stored in Tag is what the selection handler checks.
    /// </summary>
    private static void AddDirectory(DirectoryInfo dir, ItemCollection itemCollection)
    {
        foreach (var subdirectory in dir.GetDirectories())
        {
            var node = new TreeViewItem
            {
                Header  = subdirectory.Name,
                Tag     = subdirectory
            };
            itemCollection.Add(node);
            AddDirectory(subdirectory, node.Items);
        }
        
        foreach (var file in dir.GetFiles())
        {
            itemCollection.Add(new TreeViewItem
            {
                Header  = file.Name,
                Tag     = file
            });
        }
    }

    private void Tree_OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (e.NewValue is TreeViewItem { Tag: FileInfo file })
        {
            try
            {
                text.Text = File.ReadAllText(file.FullName);
            }
            catch (Exception ex)
            {
                // If the read fails, the previously shown text stays in place.
                MessageBox.Show(this, $"Could not open file:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        else
        {
            text.Clear();
        }
    }
}
