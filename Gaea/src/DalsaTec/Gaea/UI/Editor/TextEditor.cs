/*
 * Shows a string property of Node as a button, and a click opens an EditablePopup holding the
 * property's current text. A successful edit writes the text back to Node's property through
 * reflection, shows it as the button content and raises Changed. Any exception during that step is
 * replaced by a generic error message box.
 */
using System;
using Humanizer;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.UI.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Type = System.Type;

namespace DalsaTec.Gaea.UI.Editor;

internal class TextEditor : Button, IEditorControl
{
    private Node _node;
    private System.Reflection.PropertyInfo _propertyInfo;
    private IPropable _obj;
    private EditorBase _editor;

    #region IEditorControl Members

    public Node Node
    {
        get => _node;
        set => _node = value;
    }

    public System.Reflection.PropertyInfo Property
    {
        get => _propertyInfo;
        set => _propertyInfo = value;
    }

    public IPropable AdditionalObject
    {
        get => _obj;
        set => _obj = value;
    }

    public EditorBase Editor
    {
        get => _editor;
        set => _editor = value;
    }

    public string Header
    {
        get => (string)GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    public static readonly DependencyProperty HeaderProperty =
        DependencyProperty.Register(nameof(Header), typeof(string), typeof(TextEditor));


    public override void OnApplyTemplate()
    {
        // Removing the handler before adding it keeps a reapplied template from attaching the
        // success handler twice.
        editablePopup.EditSuccess -= EditablePopup_EditSuccess;
        editablePopup.EditSuccess += EditablePopup_EditSuccess;
        // The header is the property name humanized to title case; for example, a property named
        // MaskBias becomes "Mask Bias".
        Header = Property.Name.Humanize(LetterCasing.Title);
    }

    private void EditablePopup_EditSuccess(object? sender, string text)
    {
        try
        {
            // The value is written to Node, not AdditionalObject; if SetValue throws, Content and
            // Changed are left untouched.
            Property.SetValue(Node, text);
            Content = text;
            RaiseChanged();
        }
        catch (Exception e)
        {
            System.Windows.MessageBox.Show("An internal error occured.", "Error");
        }
    }

    public void SetDefault()
    {
    }

    public event IEditorControl.ChangedHandler? Changed;


    #endregion

    private readonly EditablePopup editablePopup;

    public TextEditor()
    {
        editablePopup = new EditablePopup(null);
    }

    protected override void OnClick()
    {
        editablePopup.PlacementTarget = this;
        editablePopup.Placement = PlacementMode.Center;
        editablePopup.Width = 276;
        // The popup is fixed at 276 wide and offset by ActualWidth - 276. For a 300-wide button
        // the offset is 24, and any button narrower than 276 gives a negative offset.
        editablePopup.HorizontalOffset = ActualWidth - 276;
        editablePopup.ShowPopup((string)Property.GetValue(Node));
    }

    public void RaiseChanged()
    {
        Changed?.Invoke(this);
    }
}
