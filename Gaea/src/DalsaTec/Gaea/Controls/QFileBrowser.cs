/*
 * A WPF control for choosing a file or folder path by dialog, by dropping it from the shell, or by
 * typing it into an inline text box, which raises ValueChanged when the path changes.
 * OnApplyTemplate finds four named template parts and wires their handlers. After that, every
 * change writes SelectedItem, the text box and a shortened label together. The label and text box
 * swap visibility: clicking the label opens the box and saves oldValue, Escape restores it, and
 * Tab, Return or losing focus commit it. Nothing is shown until the template is applied, because
 * UpdateSelectedItem returns early while FileTextBlock is null.
 */
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DalsaTec.Gaea.Controls;

public class QFileBrowser : Control
{
            /// <summary>
            /// A plain property that is copied into HeaderTextBlock only once, in OnApplyTemplate,
            /// so later assignments do not change the displayed header.
            /// </summary>
            public string Header { get; set; } = "HEADER";

    /// <summary>
    /// The registered default FileBrowser applies only where a constructor leaves Mode alone; the
    /// parameterless constructor sets FolderBrowser.
    /// </summary>
    public static readonly DependencyProperty ModeProperty = DependencyProperty.Register("Mode", typeof(BrowserMode), typeof(QFileBrowser), new PropertyMetadata(BrowserMode.FileBrowser));
    /// <summary>
    /// Set by OnDragEnter and cleared by OnDrop or OnDragLeave, so it is true only while a drag is
    /// over the control.
    /// </summary>
    public static readonly DependencyProperty IsDragOverProperty = DependencyProperty.Register(nameof(IsDragOver), typeof(bool), typeof(QFileBrowser), new PropertyMetadata(false));

    public BrowserMode Mode
    {
        get { return (BrowserMode)GetValue(ModeProperty); }
        set { SetValue(ModeProperty, value); }
    }

    public bool IsDragOver
    {
        get { return (bool)GetValue(IsDragOverProperty); }
        set { SetValue(IsDragOverProperty, value); }
    }

    /// <summary>
    /// Passed to OpenFileDialog in its "label|pattern" form and ignored in folder mode.
    /// </summary>
    public string Filter { get; set; }
    /// <summary>
    /// A plain property, not a dependency property, so bindings are not told when it changes;
    /// ValueChanged is the only notification.
    /// </summary>
    public string SelectedItem { get; set; }

    #region sub controls
    public TextBlock HeaderTextBlock;
    public TextBox FileTextBox;
    public Button BrowseButton;
    public TextBlock FileTextBlock;
    #endregion

    #region Constructors
    static QFileBrowser()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(QFileBrowser), new FrameworkPropertyMetadata(typeof(QFileBrowser)));
    }

    public QFileBrowser()
    {
        Mode = BrowserMode.FolderBrowser;
        Filter = "";
    }

    /// <summary>
    /// A call with no arguments binds to the parameterless constructor rather than to this one, so
    /// that call gets FolderBrowser and an empty filter.
    /// </summary>
    public QFileBrowser(BrowserMode mode = BrowserMode.FileBrowser, string filter = "Gaea|*.tor")
    {
        Mode = mode;
        Filter = filter;
    }

    /// <summary>
    /// Mode is not set here, so it keeps the registered default of FileBrowser; the path is
    /// displayed only once the template is applied.
    /// </summary>
    public QFileBrowser(string selectedItem, string filter = "Gaea|*.tor")
    {
        SelectedItem = selectedItem;
        Filter = filter;
    }
    #endregion Constructors

    #region Methods
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        HeaderTextBlock = (TextBlock)Template.FindName("PART_DisplayName", this);
        FileTextBox = (TextBox)Template.FindName("PART_FileTextBox", this);
        FileTextBlock = (TextBlock)Template.FindName("PART_FileTextBlock", this);
        BrowseButton = (Button)Template.FindName("PART_BrowseButton", this);

        AllowDrop = true;
        FileTextBlock.MouseLeftButtonUp += FileTextBlock_MouseLeftButtonUp;
        FileTextBox.PreviewKeyUp += FileTextBox_PreviewKeyUp;
        FileTextBox.LostFocus += FileTextBox_LostFocus;
        BrowseButton.Click += BrowseButton_Click;

        HeaderTextBlock.Text = Header;

        // The first display is queued on the dispatcher at Render priority instead of running
        // inline, and fireEvent is false so that showing the initial path does not raise
        // ValueChanged.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, () =>
        {
            UpdateSelectedItem(SelectedItem, false);
        });
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        if (Mode == BrowserMode.FileBrowser)
        {
            var openDialog = new OpenFileDialog { Filter = Filter };

            // The dialog starts in the current file's folder only if that path exists as a file.
            if (File.Exists(SelectedItem))
            {
                openDialog.InitialDirectory = Path.GetDirectoryName(SelectedItem);
            }

            var result = openDialog.ShowDialog();

            if (result != true)
            {
                return;
            }

            UpdateSelectedItem(openDialog.FileName);
        }
        else
        {
            var openDialog = new OpenFolderDialog();
            if (Directory.Exists(SelectedItem))
            {
                // This opens the parent of the selected folder, for example C:\a for C:\a\b.
                openDialog.InitialDirectory = Path.GetDirectoryName(SelectedItem);
            }

            var result = openDialog.ShowDialog();
            if (result != true)
            {
                return;
            }

            UpdateSelectedItem(openDialog.FolderName);
        }
    }

    /// <summary>
    /// Does nothing before the template is applied. The text box and tooltip hold the full path,
    /// while the label holds the version shortened to fit FileTextBlock.
    /// </summary>
    internal void UpdateSelectedItem(string path, bool fireEvent = true)
    {
        if (FileTextBlock == null)
        {
            return;
        }

        SelectedItem = path;

        FileTextBox.Text = SelectedItem;
        FileTextBlock.Text = WPF.TruncatePath(FileTextBox.Text, FileTextBlock);
        FileTextBlock.ToolTip = FileTextBox.Text;

        if (fireEvent)
        {
            OnValueChanged();
        }
    }

    /// <summary>
    /// Commits typed text without checking that it exists, unlike a drop, and always raises
    /// ValueChanged.
    /// </summary>
    private void UpdateSelectedItem()
    {
        SelectedItem = FileTextBox.Text;
        FileTextBlock.Text = WPF.TruncatePath(FileTextBox.Text, FileTextBlock);
        FileTextBlock.ToolTip = FileTextBox.Text;
        OnValueChanged();
    }
    #endregion Methods

    #region Drag / Drop

    protected override void OnDragEnter(DragEventArgs e)
    {
        IsDragOver = true;
        // Only shell file drops show the Copy cursor; any other data shows None.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
    }

    protected override void OnDrop(DragEventArgs e)
    {
        // IsDragOver is cleared on every drop, since no drag leave follows a drop.
        IsDragOver = false;
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            return;
        }
        var files = (string[])e.Data.GetData(DataFormats.FileDrop);
        // Only the first dropped item is used, and it must match Mode: a folder dropped in
        // FileBrowser mode is ignored.
        if (files is { Length: > 0 } && IsValidPath(files[0]))
        {
            UpdateSelectedItem(files[0]);
        }
    }

    protected override void OnDragLeave(DragEventArgs e)
    {
        base.OnDragLeave(e);
        IsDragOver = false;
    }

    #endregion Drag / Drop

    #region Events

    public delegate void ValueChangedHandler();

    /// <summary>
    /// Carries no arguments, so handlers read SelectedItem to get the new path.
    /// </summary>
    public event ValueChangedHandler ValueChanged;

    protected virtual void OnValueChanged()
    {
        ValueChanged?.Invoke();
    }

    #endregion Events

    #region File Management

    /// <summary>
    /// Holds the text from when editing began, and is restored on Escape or when an empty value is
    /// committed.
    /// </summary>
    public string oldValue;

    private void FileTextBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        oldValue = FileTextBox.Text;
        WPF.Visible(FileTextBox);
        WPF.Collapse(FileTextBlock);

        Keyboard.Focus(FileTextBox);
    }

    /// <summary>
    /// Escape returns before e.Handled is set, so only Tab and Return are marked handled.
    /// </summary>
    private void FileTextBox_PreviewKeyUp(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                ResetTextBox();
                return;
            case Key.Tab:
            case Key.Return:
                HandleTextBox();
                break;
            default:
                return;
        }
        e.Handled = true;
    }

    private void ResetTextBox()
    {
        WPF.Collapse(FileTextBox);
        WPF.Visible(FileTextBlock);
        FileTextBox.Text = oldValue;
    }

    private void HandleTextBox()
    {
        WPF.Collapse(FileTextBox);
        WPF.Visible(FileTextBlock);
        // Committing empty text puts back the previous value and raises no event.
        if (string.IsNullOrEmpty(FileTextBox.Text))
        {
            FileTextBox.Text = oldValue;
            return;
        }
        UpdateSelectedItem();
    }

    private bool IsValidPath(string path)
    {
        // A path counts as valid when it exists as a file in FileBrowser mode, or as a directory
        // otherwise.
        return Mode == BrowserMode.FileBrowser ? File.Exists(path) : Directory.Exists(path);
    }

    /// <summary>
    /// Losing focus commits the text the same way Return does.
    /// </summary>
    private void FileTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        HandleTextBox();
    }
    #endregion File Management
}
