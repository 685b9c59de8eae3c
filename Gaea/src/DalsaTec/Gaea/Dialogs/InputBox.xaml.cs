/*
 * Modal prompt for a single name. The caller passes a description and initial text, shows the
 * window, and reads InputText once DialogResult is true. By default it rejects text containing
 * characters that are invalid in file names, updating a warning live as the user types. Create
 * refuses empty or invalid text. The window and its content are scaled by O.Shell.UIScale, and it
 * can be dragged with the left mouse button.
 */
namespace DalsaTec.Gaea.Dialogs;

using System.IO;
using System.Windows;
using Controls;

/// <summary>
/// Interaction logic for InputBox.xaml
/// </summary>
public partial class InputBox
{
    /// <summary>
    /// Assigned only when Create accepts the text; otherwise it keeps its initial null.
    /// </summary>
    public string InputText { get; set; }
    /// <summary>
    /// When false, any non-empty text is accepted.
    /// </summary>
    public bool EnforceSafeFilename { get; set; } = true;

    /// <summary>
    /// constructor
    /// </summary>
    public InputBox(string description = "Name", string text = "")
    {
        this.InitializeComponent();
        this.UIScaler.ScaleX = O.Shell.UIScale;
        this.UIScaler.ScaleY = O.Shell.UIScale;
        // The window grows with its content scale, e.g. at 1.5 a 300-wide window becomes 450.
        Width *= O.Shell.UIScale;
        Height *= O.Shell.UIScale;

        this.txbName.Text = text;
        this.txbDescription.Text = description;
        this.Loaded += CreatePresetWindow_Loaded;

        MouseLeftButtonDown += (_, _) =>
        {
            DragMove();
        };
    }

    void CreatePresetWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Hooked after the initial text is set, so prefilled text is not validated until the user
        // edits it.
        this.txbName.TextChanged += TxbName_TextChanged;
        this.txbName.Focus();
    }

    void TxbName_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // The warning text is cleared once the invalid characters are removed.
        if (this.EnforceSafeFilename && IsTextInvalid())
        {
            this.txtWarning.Text = "Invalid characters in name.";
        }
        else
        {
            this.txtWarning.Text = string.Empty;
        }
    }

    private bool IsTextInvalid()
    {
        // True if any character is in the current platform's invalid file-name set.
        return this.txbName.Text.Select(ch => Path.GetInvalidFileNameChars().Contains(ch)).Any(x => x);
    }

    void BtnCreate_OnClick(object sender, RoutedEventArgs e)
    {
        if (!String.IsNullOrEmpty(this.txbName.Text))
        {
            // Invalid text is refused without closing; the visible warning is whatever TextChanged
            // last set.
            if (this.EnforceSafeFilename && IsTextInvalid())
            {
                return;
            }
            InputText = this.txbName.Text;
            this.DialogResult = true;
            this.Close();
        }
        else
        {
            this.txtWarning.Text = "Name cannot be empty.";
        }
    }

    void BtnCancel_OnClick(object sender, RoutedEventArgs e)
    {
        this.DialogResult = false;
        this.Close();
    }

}
