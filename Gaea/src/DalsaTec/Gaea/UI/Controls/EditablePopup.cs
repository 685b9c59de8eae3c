/*
 * Shows a text box inside a popup for editing a string, optionally framed with a label to its
 * left. A caller opens it with ShowPopup, which fills and focuses the box. Enter or Tab raise
 * EditSuccess with the current text and close the popup. Escape closes it without raising
 * EditSuccess. Losing focus may also commit the text before closing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Key = System.Windows.Input.Key;

namespace DalsaTec.Gaea.UI.Controls;

/// <summary>
/// A popup that allows editing of a string value.
/// </summary>
public class EditablePopup : Popup
{
	public delegate void EditSuccessHandler(object sender, string text);

	/// <summary>
	/// Created in the constructor and placed either directly in the popup or inside the labelled
	/// frame.
	/// </summary>
	public TextBox TextBox;

	private string _displayLabel;

	public string DisplayLabel
	{
		get
		{
			return _displayLabel;
		}
		set
		{
			_displayLabel = value;
		}
	}

	public event EditSuccessHandler EditSuccess;

	/// <summary>
	/// Constructor.
	/// </summary>
	public EditablePopup(string displayLabel = null)
	{
		TextBox = new TextBox();
		DisplayLabel = displayLabel;
		TextBox.KeyUp += TextBox_KeyUp;
		// A null label gives a bare text box with no frame.
		if (DisplayLabel != null)
		{
			Border border = new Border();
			border.BorderThickness = new Thickness(4.0);
			border.CornerRadius = new CornerRadius(4.0);
			border.Background = WPF.GetSolidColorBrush("303030");
			border.BorderBrush = WPF.GetBrush(BrushName.ButtonGradient);
			border.Padding = new Thickness(9.0);
			Border border2 = border;
			DockPanel dockPanel = new DockPanel();
			TextBlock textBlock = new TextBlock();
			textBlock.VerticalAlignment = VerticalAlignment.Center;
			textBlock.Margin = new Thickness(4.0);
			textBlock.Text = DisplayLabel;
			textBlock.FontSize = 10.0;
			textBlock.Foreground = Brushes.White;
			dockPanel.Children.Add(textBlock);
			dockPanel.Children.Add(TextBox);
			// Docking the box right makes it take the space left over after the label.
			TextBox.SetValue(DockPanel.DockProperty, Dock.Right);
			border2.Child = dockPanel;
			base.Child = border2;
		}
		else
		{
			base.Child = TextBox;
		}
		// Transparency lets the area outside the rounded border corners show through.
		AllowsTransparency = true;
		// With StaysOpen false, a click outside the popup closes it.
		StaysOpen = false;
		base.LostFocus += EditablePopup_LostFocus;
	}

	private void EditablePopup_LostFocus(object sender, RoutedEventArgs e)
	{
		// The text is committed only when Focus() returns true, but the popup closes in both
		// cases.
		if (Focus())
		{
			RaiseEditSuccess(TextBox.Text);
		}
		IsOpen = false;
	}

	public void ShowPopup(string text)
	{
		// The popup is opened before the text is set and focused.
		IsOpen = true;
		TextBox.Text = text;
		TextBox.SelectAll();
		TextBox.Focus();
	}

	private void TextBox_KeyUp(object sender, KeyEventArgs e)
	{
		System.Windows.Input.Key key = e.Key;
		if (key == Key.Return || key == Key.Tab)
		{
			RaiseEditSuccess(TextBox.Text);
			IsOpen = false;
		}
		else if (key == Key.Escape)
		{
			IsOpen = false;
		}
	}

	protected virtual void RaiseEditSuccess(string text)
	{
		EditSuccess?.Invoke(this, text);
	}
}
