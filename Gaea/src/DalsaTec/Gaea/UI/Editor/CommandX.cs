/*
 * A button editor control for a node property that reports a command instead of editing a value.
 * Its caption is the property name in title case. A click goes through RaiseChanged to the owning
 * editor's RaiseCommandExecuted, passing the node, the property and an empty string.
 */
using ActiproSoftware.Windows.Controls;
using System.Reflection;
using Humanizer;
using System.Windows.Controls;
using System.Windows;

using ActiproSoftware.Windows.Controls.Modals;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.UI.Editor;

public class CommandX : Button, IEditorControl
{
    private Node _node;
    private PropertyInfo _prop;
    private IPropable _obj;
    private EditorBase _editor;

    /// <summary>
    /// prop must not be null, because its Name is read here to build the caption.
    /// </summary>
    public CommandX(Node node, PropertyInfo prop)
    {
        Node = node;
        Property = prop;
        Content = this.Property.Name.Humanize(Humanizer.LetterCasing.Title);

    }
    #region Interface
    public Node Node
    {
        get
        {
            return _node;
        }
        set
        {
            _node = value;
        }
    }
    public PropertyInfo Property
    {
        get
        {
            return _prop;
        }
        set
        {
            _prop = value;
        }
    }
    public IPropable AdditionalObject
    {
        get
        {
            return _obj;
        }
        set
        {
            _obj = value;
        }
    }

    public EditorBase Editor
    {
        get
        {
            return _editor;
        }
        set
        {
            _editor = value;
        }
    }

    public void SetDefault()
    {

    }

    public event IEditorControl.ChangedHandler? Changed;

    protected override void OnClick()
    {
        RaiseChanged();
    }
    #endregion
    /// <summary>
    /// Editor is not set by the constructor, so it has to be assigned afterwards; until it is,
    /// clicks do nothing.
    /// </summary>
    public void RaiseChanged()
    {
        if (Editor == null) return;
        Editor.RaiseCommandExecuted(Node, Property, "");
    }
}
