/*
 * Shows a popup containing a text box for editing a single string in place, optionally beside a
 * fixed-width label inside a bordered panel. ShowPopup opens it, loads the text and selects it
 * all. Enter or Tab reports the text through EditSuccess and closes the popup. Escape closes it
 * without reporting, and losing focus closes it, reporting the text only when the feature flag is
 * on.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace DalsaTec.Gaea.Controls;

public class EditablePopup : Popup
{
    public string DisplayLabel { get; set; }
    public TextBox TextBox = new TextBox();

    /// <summary>
    /// With a null displayLabel the TextBox is the popup's whole child, with no border or label.
    /// </summary>
    public EditablePopup(string displayLabel = null)
    {
        DisplayLabel = displayLabel;
        TextBox.KeyUp += TextBox_KeyUp;

        if (DisplayLabel != null)
        {
            Border container = new Border
            {
                Padding = new Thickness(4),
                CornerRadius = new CornerRadius(4),
                Background = WPF.GetSolidColorBrush("Window-Dark"),
                BorderBrush = WPF.GetBrush(BrushName.Green),
                BorderThickness = new Thickness(1)
            };
            DockPanel dock = new DockPanel();
            dock.Children.Add(new TextBlock
            { 
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4),
                Text = DisplayLabel,
                Width = 64,
                FontWeight = FontWeights.SemiBold 
            });
            dock.Children.Add(TextBox);
            // The label has no dock set, so DockPanel places it on the left; the text box is the
            // last child and takes the remaining width.
            DockPanel.SetDock(TextBox, Dock.Right);

            container.Child = dock;
            Child = container;
        }
        else
            Child = TextBox;

        AllowsTransparency = true;
        // With StaysOpen false, a click outside the popup closes it.
        StaysOpen = false;

        LostFocus += EditablePopup_LostFocus;
    }

    private void EditablePopup_LostFocus(object sender, RoutedEventArgs e)
    {
        if (Features.AcceptValueOnLoseFocus)
            RaiseEditSuccess(TextBox.Text);
        // The popup closes whether or not the text was reported, so with the flag off the edit is
        // dropped.
        IsOpen = false;
    }

    public void ShowPopup(string text)
    {
        // The popup is opened first so the TextBox is displayed and can take keyboard focus;
        // selecting all makes typing replace the old text.
        IsOpen = true;
        TextBox.Text = text;

        Keyboard.Focus(TextBox);
        TextBox.SelectAll();
    }

    private void TextBox_KeyUp(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
            // Tab commits the same way as Enter.
            case Key.Tab:
                RaiseEditSuccess(TextBox.Text);
                IsOpen = false;
                break;
            case Key.Escape:
                IsOpen = false;
                break;
        }
    }

    // EditSuccess
    public delegate void EditSuccessHandler(object sender, string text);
    public event EditSuccessHandler EditSuccess; 

    protected virtual void RaiseEditSuccess(string text)
    {
        EditSuccess?.Invoke(this, text);
    }
}
