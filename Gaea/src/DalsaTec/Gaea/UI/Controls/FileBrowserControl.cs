/*
 * Lets the user pick a file or folder path with a browse dialog, by dropping it onto the control,
 * or by typing it. OnApplyTemplate looks up the four template parts and attaches their handlers.
 * The chosen path is kept in SelectedItem and copied into the editable text box. The read-only
 * text block shows it shortened by TruncatePath, with the full path as its tooltip. Clicking the
 * text block swaps it for the text box; Enter, Tab or losing focus commits the typed text, and
 * Escape restores the text saved when editing began. Mode decides whether dialogs and drops deal
 * in files or folders, and commits raise ValueChanged, except the first display after the template
 * is applied.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace DalsaTec.Gaea.UI.Controls;

public class FileBrowserControl : Control
{
    public static readonly DependencyProperty ModeProperty;
    public static readonly DependencyProperty IsDragOverProperty;
    private string _header = "File";
    private string _filter;
    public TextBlock HeaderTextBlock;
    public TextBox FileTextBox;
    public Button BrowseButton;
    public TextBlock FileTextBlock;
    /// <summary>
    /// Text box contents captured when editing starts, put back by Escape or by committing blank
    /// text.
    /// </summary>
    public string oldValue;

    static FileBrowserControl()
    {
        // The registered default of FileBrowser applies to any constructor that does not set Mode.
        ModeProperty = DependencyProperty.Register("Mode", typeof(BrowserMode), typeof(FileBrowserControl), new PropertyMetadata(BrowserMode.FileBrowser));
        // Makes the control look up its default style, and so its template, by its own type.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FileBrowserControl), new FrameworkPropertyMetadata(typeof(FileBrowserControl)));
        IsDragOverProperty = DependencyProperty.Register("IsDragOver", typeof(bool), typeof(FileBrowserControl), new PropertyMetadata(false));
    }

    public FileBrowserControl()
    {
        // Folder mode with an empty filter, while the header keeps its "File" default.
        Mode = BrowserMode.FolderBrowser;
        Filter = "";
    }

    /// <summary>
    /// Since a parameterless constructor exists, a call with no arguments binds to that one, so
    /// this overload runs only when at least one argument is given.
    /// </summary>
    public FileBrowserControl(BrowserMode mode = BrowserMode.FileBrowser, string filter = "Gaea|*.tor")
    {
        _header = "Graph";
        Mode = mode;
        Filter = filter;
    }

    /// <summary>
    /// Mode is not set here, so it stays at the registered default of FileBrowser.
    /// </summary>
    public FileBrowserControl(string selectedItem, string filter = "Gaea|*.tor")
    {
        // Set before any template exists, so it is only displayed once OnApplyTemplate's queued
        // update runs.
        _header = "Recipe";
        SelectedItem = selectedItem;
        Filter = filter;
    }

    public BrowserMode Mode
    {
        get => (BrowserMode)GetValue(ModeProperty);
        set => SetValue(ModeProperty, value);
    }

    public bool IsDragOver
    {
        get => (bool)GetValue(IsDragOverProperty);
        set => SetValue(IsDragOverProperty, value);
    }

    /// <summary>
    /// Read only in OnApplyTemplate, so changing it after the template is applied does not change
    /// the shown header.
    /// </summary>
    public string Header
    {
        get => _header;
        set => _header = value;
    }

    /// <summary>
    /// Passed unchanged to the file dialog in "Label|pattern" form and ignored in folder mode.
    /// </summary>
    public string Filter
    {
        get => _filter;
        set => _filter = value;
    }

    private string _SelectedItem;

    /// <summary>
    /// A plain property, so setting it directly neither updates the text nor raises ValueChanged;
    /// UpdateSelectedItem does both.
    /// </summary>
    public string SelectedItem
    {
        get => _SelectedItem;
        set => _SelectedItem = value;
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // The template must supply all four parts with these types, since the handlers below are
        // attached without null checks.
        HeaderTextBlock = (TextBlock)GetTemplateChild("PART_HeaderTextBlock");
        FileTextBox = (TextBox)GetTemplateChild("PART_FileTextBox");
        BrowseButton = (Button)GetTemplateChild("PART_BrowseButton");
        FileTextBlock = (TextBlock)GetTemplateChild("PART_FileTextBlock");
        BrowseButton.Click += BrowseButton_Click;
        FileTextBlock.MouseLeftButtonUp += FileTextBlock_MouseLeftButtonUp;
        FileTextBox.PreviewKeyUp += FileTextBox_PreviewKeyUp;
        FileTextBox.LostFocus += FileTextBox_LostFocus;
        // Queued at Loaded priority instead of being called directly, so the path is shown once
        // pending layout work has run; false keeps this first display from raising ValueChanged.
        Dispatcher.InvokeAsync((Action)(() => UpdateSelectedItem(SelectedItem, false)), DispatcherPriority.Loaded);
        HeaderTextBlock.Text = Header;
        this.IsEnabled = true;
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        // Any mode other than FileBrowser uses the folder dialog.
        if (Mode != BrowserMode.FileBrowser)
        {
            OpenFolderDialog folderDialog = new OpenFolderDialog();
            if (Directory.Exists(SelectedItem))
            {
                // Starts in the parent of the current folder, e.g. C:\Data\Maps opens in C:\Data.
                folderDialog.InitialDirectory = Path.GetDirectoryName(SelectedItem);
            }
            // ShowDialog returns a nullable bool; only an explicit true commits, and a cancel
            // leaves everything as it was.
            if (folderDialog.ShowDialog() == true)
            {
                UpdateSelectedItem(folderDialog.FolderName);
            }
        }
        else
        {
            OpenFileDialog fileDialog = new OpenFileDialog();
            fileDialog.Filter = Filter;
            if (System.IO.File.Exists(SelectedItem))
            {
                // Starts in the folder that holds the current file.
                fileDialog.InitialDirectory = Path.GetDirectoryName(SelectedItem);
            }
            if (fileDialog.ShowDialog() == true)
            {
                UpdateSelectedItem(fileDialog.FileName);
            }
        }
    }

    internal void UpdateSelectedItem(string path, bool fireEvent = true)
    {
        // Before the template is applied nothing is stored, not even SelectedItem.
        if (FileTextBlock is null) { return; }

        SelectedItem = path;
        FileTextBox.Text = path;
        // Measures the text box text that was just set, so both views show the same path.
        FileTextBlock.Text = TruncatePath(FileTextBox.Text, FileTextBlock);
        FileTextBlock.ToolTip = FileTextBox.Text;
        if (fireEvent)
        {
            OnValueChanged();
        }
    }

    /// <summary>
    /// Commits typed text without checking that it exists on disk, and raises ValueChanged even
    /// when the text is unchanged.
    /// </summary>
    private void UpdateSelectedItem()
    {
        SelectedItem = FileTextBox.Text;
        FileTextBlock.Text = TruncatePath(FileTextBox.Text, FileTextBlock);
        FileTextBlock.ToolTip = FileTextBox.Text;
        OnValueChanged();
    }

    protected override void OnDragEnter(DragEventArgs e)
    {
        IsDragOver = true;
        // Offers Copy only when file-drop data is present, allowing conversion from other formats.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop, true) ? DragDropEffects.Copy : DragDropEffects.None;
    }

    /// <summary>
    /// Only the first dropped path is used, and it must exist as a file or a folder to match Mode;
    /// anything else is dropped silently.
    /// </summary>
    protected override void OnDrop(DragEventArgs e)
    {
        // IsDragOver is cleared on every drop, since no drag leave follows a drop.
        IsDragOver = false;
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            return;
        }

        var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
        if (paths != null && paths.Length > 0 && IsValidPath(paths[0]))
        {
            UpdateSelectedItem(paths[0]);
        }
    }

    protected override void OnDragLeave(DragEventArgs e)
    {
        base.OnDragLeave(e);
        IsDragOver = false;
    }

    public event ValueChangedHandler ValueChanged;

    public delegate void ValueChangedHandler();

    /// <summary>
    /// Handlers get no arguments and read SelectedItem for the new value.
    /// </summary>
    protected virtual void OnValueChanged()
    {
        if (ValueChanged is null) { return; }
        ValueChanged();
    }

    private void FileTextBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Saves the current text before the text box replaces the text block.
        oldValue = FileTextBox.Text;
        WPF.Collapse(FileTextBlock);
        WPF.Visible(FileTextBox);
        FileTextBox.Focus();
    }

    /// <summary>
    /// Escape cancels the edit, while Enter and Tab commit and are marked handled.
    /// </summary>
    private void FileTextBox_PreviewKeyUp(object sender, KeyEventArgs e)
    {
        Key key = e.Key;
        switch (key)
        {
            case Key.Escape:
                ResetTextBox();
                break;

            case Key.Enter:
                HandleTextBox();
                e.Handled = true;
                break;

            default:
                {
                    // Other keys are ordinary typing and leave the edit open.
                    if (key != Key.Tab)
                    {
                        break;
                    }

                    HandleTextBox();
                    e.Handled = true;
                    break;
                }
        }
    }

    private void ResetTextBox()
    {
        WPF.Collapse(FileTextBox);
        WPF.Visible(FileTextBlock);
        // SelectedItem and the text block were not touched while editing, so only the text box
        // needs restoring.
        FileTextBox.Text = oldValue;
    }

    private void HandleTextBox()
    {
        WPF.Collapse(FileTextBox);
        WPF.Visible(FileTextBlock);
        // Blank or whitespace-only input reverts instead of clearing the selection.
        if (string.IsNullOrWhiteSpace(FileTextBox.Text))
        {
            FileTextBox.Text = oldValue;
        }
        else
        {
            UpdateSelectedItem();
        }
    }

    private bool IsValidPath(string path)
    {
        bool result;
        // Checks the disk for a folder or a file, depending on Mode.
        if (Mode != BrowserMode.FileBrowser)
        {
            result = Directory.Exists(path);
        }
        else
        {
            result = System.IO.File.Exists(path);
        }
        return result;
    }

    private void FileTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // Clicking elsewhere commits just as Enter does.
        HandleTextBox();
    }

    /// <summary>
    /// Returns the path whole if its width in the text block's font is under MaxWidth. Otherwise it
    /// keeps the root, adds "...", and keeps the longest tail that fits the remaining width. For
    /// example, a wide C:\Projects\Terrain\Maps\island.tor could become C:\...rain\Maps\island.tor,
    /// cut at a character rather than a folder. Any exception returns the path unchanged.
    /// </summary>
    public static string TruncatePath(string path, TextBlock textBlock)
    {
        string result;
        try
        {
            var root = Path.GetPathRoot(path);
            var typeface = new Typeface(textBlock.FontFamily, textBlock.FontStyle, textBlock.FontWeight, textBlock.FontStretch);
            var fullText = new FormattedText(path, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, textBlock.FontSize, Brushes.Black);
            // MaxWidth defaults to positive infinity, so unless the template sets it every path is
            // returned whole.
            if (fullText.Width < textBlock.MaxWidth)
            {
                result = path;
            }
            else
            {
                var widthString = new FormattedText(root + "...", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, textBlock.FontSize, Brushes.Black);
                var allowedWidth = textBlock.MaxWidth - widthString.Width;
                var txt = path.Substring(root.Length, path.Length - root.Length);
                // i is the number of trailing characters kept, counted down from all of them; the
                // first width that fits wins, and i of zero leaves only root plus "...".
                for (var i = txt.Length; i >= 0; i--)
                {
                    var widthString2 = new FormattedText(txt.Substring(txt.Length - i), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, textBlock.FontSize, Brushes.Black);
                    if (widthString2.Width <= allowedWidth)
                    {
                        txt = txt.Substring(txt.Length - i);
                        break;
                    }
                }
                result = root + "..." + txt;
            }
        }
        catch (Exception)
        {
            result = path;
        }
        return result;
    }
}
