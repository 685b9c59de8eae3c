/*
 * Button that shows a reflected property of Target as text and edits it through a popup. A click
 * opens the popup seeded with the current value. A confirmed edit is written back with
 * PropertyInfo.SetValue, shown as the button content, and reported through Changed. If that write
 * throws, a message box reports an invalid value and the content stays as it was.
 */
using DalsaTec.Gaea.Engine.Fx;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace DalsaTec.Gaea.Controls;

internal class TextEditor : Button, IEditorControl
{
	#region Backing Fields

	public static readonly DependencyProperty HeaderProperty =
		DependencyProperty.Register(nameof(Header), typeof(string), typeof(TextEditor), new PropertyMetadata(null));
	
	/// <summary>
	/// There is one popup per editor. OnApplyTemplate detaches before subscribing, so a reapplied
	/// template does not add the handler twice.
	/// </summary>
	private EditablePopup editablePopup = new(null);
	public IPropable Target { get; set; }
	public PropertyInfo Property { get; set; }
	public EditorBase Editor { get; set; }

	
	public string Header
	{
		get => (string)GetValue(HeaderProperty);
		set => SetValue(HeaderProperty, value);
	}

	#endregion

	public override void OnApplyTemplate()
	{
		editablePopup.EditSuccess -= EditablePopup_EditSuccess;
		editablePopup.EditSuccess += EditablePopup_EditSuccess;
		Header = Property.GetDisplayName();
	}

	private void EditablePopup_EditSuccess(object sender, string text)
	{
		try
		{
			Property.SetValue(Target, text);
			Content = text;
			RaiseChanged();
		}
		catch (Exception)
		{
			MboxService.MBox(O.Shell, "The value was not valid for this property.", "Invalid value", MessageBoxButton.OK, QTaskDialogIcon.Information, "", QTaskDialogIcon.Information);
		}
	}
	
	public void SetDefault()
	{
		if (Target is Node n)
		{
			// The default comes from the node's metadata instance and is written back to Target as
			// text.
			Content = Property.GetValue(n.Metadata.Instance)?.ToString();
			Property.SetValue(Target, Content);
		}
	}

	public void RefreshFromTarget()
	{
		// Reads the value as text and writes that same text back to Target.
		Content = Property.GetValue(Target)?.ToString();
		Property.SetValue(Target, Content);
	}
	
	public event IEditorControl.ChangedHandler Changed;

	protected override void OnClick()
	{
		editablePopup.PlacementTarget = this;
		editablePopup.Placement = System.Windows.Controls.Primitives.PlacementMode.RelativePoint;
		// The popup sits 90 pixels in from the button's left edge and covers the rest of it. For
		// an ActualWidth of 300 it is 210 wide, and MinWidth keeps it at 96 or more.
		editablePopup.HorizontalOffset = 90;
		editablePopup.VerticalOffset = 0;
		editablePopup.MinWidth = 96;
		editablePopup.Width = ActualWidth - 90;
		editablePopup.TextBox.FontSize = 16;
		editablePopup.TextBox.FontFamily = FontFamily;
		// A null value opens the popup with empty text.
		editablePopup.ShowPopup(Property.GetValue(Target)?.ToString() ?? string.Empty);
	}
	
	public void RaiseChanged()
	{
		Changed?.Invoke(this);
	}
}
