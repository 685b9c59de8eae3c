/*
 * Browses .terrain example projects under an Examples folder. On load, FolderList gets the root
 * folder and its direct subfolders, and selecting one rebuilds the ug panel with one numbered
 * thumbnail button per .terrain file. Each button carries its file path in Tag. A click, or an
 * item in the single context menu the buttons share, closes the window and opens or imports that
 * file through O.Shell. The field i numbers the buttons and is shared by ShowFiles and
 * CreateMRUButton.
 */
using System.IO;
using Serilog;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Dark.Net;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Dialogs;

/// <summary>
/// Interaction logic for ExamplesWindow.xaml
/// </summary>
public partial class ExamplesWindow : Window
{
  /// <summary>
  /// This is read on Loaded, so a caller can change it before showing the window.
  /// </summary>
  public string RootDirectory { get; set; } = Path.Combine(Paths.Root, "Examples");

  public ExamplesWindow()
  {
    DarkNet.Instance.SetWindowThemeWpf(this, Theme.Dark);
    InitializeComponent();
    UIScaler.ScaleX = O.Shell.UIScale;
    UIScaler.ScaleY = O.Shell.UIScale;
    Width *= O.Shell.UIScale;
    Height *= O.Shell.UIScale;
    Loaded += ExamplesWindow_Loaded;
  }

  private void ExamplesWindow_Loaded(object sender, RoutedEventArgs e)
  {
    // Clearing first means a missing folder leaves the window empty rather than stale.
    FolderList.Items.Clear();
    ug.Children.Clear();
    if (!Directory.Exists(RootDirectory))
    {
      return;
    }

    var root = Path.GetFullPath(RootDirectory);
    // The Home entry goes first with its full path as Tag, so the index-0 selection at the end
    // shows the top-level files.
    FolderList.Items.Add(new ListBoxItem
    {
      Content = new DirectoryInfo(root).Name + " (Home)",
      Tag = root
    });

    // If listing subfolders fails, the error is logged and the Home entry remains.
    try
    {
      // Sort alphabetically without full path
      var subs = Directory.EnumerateDirectories(root).OrderBy(Path.GetFileName, StringComparer.CurrentCultureIgnoreCase).ToList();
      foreach (var sub in subs)
      {
        FolderList.Items.Add(new ListBoxItem
        {
          Content = Path.GetFileName(sub),
          Tag = sub
        });
      }
    }
    catch (Exception ex)
    {
      Log.Error(ex.StackTrace);
    }
    // Setting the index raises SelectionChanged, which calls ShowFiles for the root.
    FolderList.SelectedIndex = 0;
  }

  private void FolderList_SelectionChanged(object sender, SelectionChangedEventArgs e)
  {
    // Only items whose Tag is a string path refresh the file panel.
    if (FolderList.SelectedItem is ListBoxItem { Tag: string folder})
    {
      ShowFiles(folder);
    }
  }

  private void ShowFiles(string directory)
  {
    ug.Children.Clear();
    // Numbering restarts at 01 for each folder; i grows only after a button is added, so a failing
    // file skips no number.
    i = 1;
    // One menu is shared by every button; each handler finds its button through PlacementTarget.
    var contextMenu = new ContextMenu();
    var miLowRes = new MenuItem { Header = "Force low resolution" };
    miLowRes.Click += MiLowRes_Click;
    var miOpenSuspendEngine = new MenuItem { Header = "Open and suspend engine" };
    miOpenSuspendEngine.Click += MiOpenSuspendEngine_Click;
    var miOpenFolder = new MenuItem { Header = "Open Folder" };
    miOpenFolder.Click += MiOpenFolder_Click;
    var miImport = new MenuItem { Header = "Import into current file" };
    miImport.Click += MiImport_Click;
    contextMenu.Items.Add(miLowRes);
    contextMenu.Items.Add(miOpenSuspendEngine);
    contextMenu.Items.Add(new Separator());
    contextMenu.Items.Add(miImport);
    contextMenu.Items.Add(new Separator());
    contextMenu.Items.Add(miOpenFolder);
    contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
    try
    {
      // Sort alphabetically without full path
      var files = Directory.EnumerateFiles(directory, "*.terrain", SearchOption.TopDirectoryOnly).OrderBy(Path.GetFileName, StringComparer.CurrentCultureIgnoreCase).ToList();
      foreach (var file in files)
      {
        try
        {
          var b = CreateMRUButton(file);
          b.Click += B_Click;
          b.ContextMenu = contextMenu;
          ug.Children.Add(b);
          i++;
        }
        catch (Exception ex)
        {
          Log.Error(ex.StackTrace);
        }
      }
    }
    catch (Exception ex)
    {
      Log.Error(ex.StackTrace);
    }
  }

  private void MiImport_Click(object sender, RoutedEventArgs e)
  {
    // The item's parent is the shared ContextMenu, whose PlacementTarget is the right-clicked
    // button holding the file path.
    if (sender is MenuItem { Parent: ContextMenu cm })
    {
      if (cm.PlacementTarget is Button b)
      {
        Close();
        var path = b.Tag.ToString();
        // The file is read as Project JSON; when the result is not a Project, nothing is imported.
        if (IoHelpers.TryLoadJson<Project>(path!, null) is Project p)
        {
          var t = p.CurrentTerrain.Terrain;
          O.Shell.ImportTerrain(t, path!);
        }
      }
    }
  }

  private void MiOpenFolder_Click(object sender, RoutedEventArgs e)
  {
    if (sender is MenuItem { Parent: ContextMenu cm })
    {
      if (cm.PlacementTarget is Button b)
      {
        // Opens Explorer on the folder containing the file.
        System.Diagnostics.Process.Start("explorer.exe", Path.GetDirectoryName(b.Tag.ToString()!)!);
      }
    }
  }

  private void MiOpenSuspendEngine_Click(object sender, RoutedEventArgs e)
  {
    if (sender is MenuItem { Parent: ContextMenu cm })
    {
      if (cm.PlacementTarget is Button b)
      {
        // These flags are set before OpenFile so that the open can read them.
        Constants.ForceExampleOpen = true;
        Constants.ExampleOpenMethod = LoadingMechanism.LoadAndRunOnDemand;
        Close();
        O.Shell.OpenFile(b.Tag.ToString()!);
      }
    }
  }

  private void MiLowRes_Click(object sender, RoutedEventArgs e)
  {
    if (sender is MenuItem { Parent: ContextMenu cm })
    {
      if (cm.PlacementTarget is Button b)
      {
        Constants.ForceExampleOpen = true;
        Constants.ExampleOpenMethod = LoadingMechanism.LoadLowResPreviewOnly;
        Close();
        // If the prompt to close the current file is declined, nothing opens, even though this
        // window is already closed.
        if (!O.Shell.CloseFileWithPrompt())
        {
          return;
        }
        O.Shell.OpenFile(b.Tag.ToString()!);
      }
    }
  }

  private void B_Click(object sender, RoutedEventArgs e)
  {
    Close();
    // A plain click sets ForceExampleOpen but leaves ExampleOpenMethod as it was last set.
    Constants.ForceExampleOpen = true;
    O.Shell.OpenFile((sender as FrameworkElement).Tag.ToString()!);
  }

  /// <summary>
  /// Running number drawn on each button; ShowFiles resets it.
  /// </summary>
  private int i = 1;
  private Button CreateMRUButton(string s)
  {
    var b = new Button
    {
      Tag = s,
      Width = 320,
      MinHeight = 260,
      Margin = new(2),
      Cursor = Cursors.Hand,
      Foreground = Foreground,
      Padding = new(0),
      ToolTip = Path.GetFileName(s) + "\n\n" + Path.GetDirectoryName(s)
    };

    // The thumbnail is a .jpg with the same base name, so Canyon.terrain uses Canyon.jpg;
    // otherwise null.jpg in the same folder is used.
    string thumbnailPath = Path.ChangeExtension(s, "jpg");
    string img = "";
    if (File.Exists(thumbnailPath))
    {
      img = thumbnailPath;
    }
    BitmapImage? bi = null;
    if (File.Exists(img))
    {
      bi = WPF.LoadBitmap(img);
    }
    else
    {
      bi = WPF.LoadBitmap(Path.GetDirectoryName(s) + "\\null.jpg");
    }
    // When no bitmap loads, the button keeps only its Tag and tooltip and shows no content.
    if (bi is not null)
    {
      // The negative top margin pulls the image up over the faint number above it.
      var im = new Image
      {
        Source = bi,
        Stretch = System.Windows.Media.Stretch.Uniform,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        Margin = new(0, -24, 0, 4),
        StretchDirection = StretchDirection.DownOnly,
        Tag = Path.GetFileName(s) + "\n\n" + Path.GetDirectoryName(s)
      };
      var sp = new StackPanel { Margin=new(8)};
      // Two-digit number, so 3 shows as "03", drawn large and at 10% opacity behind the image.
      sp.Children.Add(new TextBlock { IsHitTestVisible = false, Text = i.ToString("00"), FontSize = 64, FontWeight = FontWeights.Bold, Opacity = 0.1, Margin = new(0, -16, 0, 0) });
      sp.Children.Add(im);
      sp.Children.Add(new TextBlock { 
        Text = Path.GetFileNameWithoutExtension(s),
        VerticalAlignment = VerticalAlignment.Center,
        FontSize = 12, 
        FontWeight = FontWeights.SemiBold 
      });
      b.Content = sp;
    }

    return b;
  }
}
