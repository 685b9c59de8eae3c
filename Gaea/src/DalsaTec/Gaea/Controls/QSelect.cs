using Humanizer;
using DalsaTec.Gaea.Engine.Fx;
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace DalsaTec.Gaea.Controls;

/// <summary>
/// Gaea Beta control for editing enums
/// </summary>
internal class QSelect : Control, IEditorControl
{
    /// <summary>
    /// Both parts are looked up by name in OnApplyTemplate and stay null when the template lacks
    /// them.
    /// </summary>
    public TextBlock Header;
    public ListBox OptionsList;
    public int SelectionIndex;

    /// <summary>
    /// Get the <see cref="string"/> selection from the editor
    /// </summary>
    public string Selection => EnumItems[SelectionIndex];

    /// <summary>
    /// Get or set the <see cref="EditorBase"/>
    /// </summary>
    public EditorBase Editor { get; set; }

    /// <summary>
    /// Get or set the <see cref="string"/>[] of items.
    /// </summary>
    public string[] EnumItems { get; set; } = [];

    /// <summary>
    /// Get or set a <see cref="bool"/> whether the enum will be shown humanized
    /// </summary>
    public bool Humanized { get; set; } = true;

    /// <summary>
    /// Empty constructor for the xaml instantiator, do NOT use this!
    /// </summary>
    public QSelect()
    {
    }

    public QSelect(IPropable node, PropertyInfo property)
    {
        Target = node;
        Property = property;
        // The enum value is stored as its int, so the selection index equals the underlying value
        // only when the enum's members run 0, 1, 2 and so on.
        SelectionIndex = (int)property.GetValue(Target);
        // The handler is removed before it is added so that it never runs twice for one resize.
        SizeChanged -= RandomBox_SizeChanged;
        SizeChanged += RandomBox_SizeChanged;
    }

    public Shrunken HasShrunk
    {
        get => (Shrunken)GetValue(HasShrunkProperty);
        set => SetValue(HasShrunkProperty, value);
    }

    public static readonly DependencyProperty HasShrunkProperty = DependencyProperty.Register("HasShrunk", typeof(Shrunken), typeof(QSelect), new PropertyMetadata(Shrunken.None));

    private void RandomBox_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The width is bucketed, so 350 gives None, 250 gives Little and 150 gives Lot.
        HasShrunk = e.NewSize.Width switch { >= 300 => Shrunken.None, >= 200 => Shrunken.Little, _ => Shrunken.Lot };
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        Header = Template.FindName("PART_DisplayName", this) as TextBlock;
        OptionsList = Template.FindName("PART_ListBox", this) as ListBox;
        string[] items;
        string[] itemTips;

        // The flags come from Enum.GetValues and are indexed in step with the items, so both lists
        // must keep the same order.
        var flags = GetPreviewFlags(Property.PropertyType);
        if (!Humanized)
        {
            // Non-humanized items show the raw member names, and their tooltips are the
            // descriptions.
            items = Enum.GetNames(Property.PropertyType);
            itemTips = Enum.GetValues(Property.PropertyType).Cast<Enum>().Select(enumValue => enumValue.GetDescription()).ToArray();
        }
        else
        {
            // A missing description falls back to the humanized member name, so tooltips repeat
            // the labels.
            items = Enum.GetValues(Property.PropertyType).Cast<Enum>().Select(enumValue => enumValue.GetDescription() ?? enumValue.ToString().Humanize()).ToArray();
            itemTips = items;
        }
        EnumItems = items;

        if (Header is not null)
        {
            Header.Text = Property.GetDisplayName();
        }

        if (OptionsList is not null)
        {
            // With the "icon" tag the items are shown as objects, and tooltips are left out.
            var isObjects = Tag?.ToString() == "icon";
            for (var i = 0; i < items.Length; i++)
            {
                OptionsList.Items.Add(new ListBoxItem { Content = items[i], ToolTip = isObjects ? null : itemTips[i], Tag = flags[i] ? "preview" : null });
            }
            // The index is set before the handler is hooked, so showing the initial value does not
            // write the property back or raise Changed.
            OptionsList.SelectedIndex = SelectionIndex;
            OptionsList.SelectionChanged -= QSelect_SelectionChanged;
            OptionsList.SelectionChanged += QSelect_SelectionChanged;
        }
    }

    public static bool[] GetPreviewFlags(Type enumType)
    {
        return [.. Enum.GetValues(enumType).Cast<Enum>().Select(HasPreviewAttribute)];
    }

    // Function to check if an enum value has the PreviewAttribute
    public static bool HasPreviewAttribute(Enum value)
    {
        // The value is looked up by its name, so a combined flags value or an undefined value
        // finds no field and counts as having no preview.
        var field = value.GetType().GetField(value.ToString());
        return field?.GetCustomAttribute<PreviewAttribute>() != null;
    }

    private void QSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The list index is written straight to the property, which relies on it matching the
        // enum's underlying value.
        SelectionIndex = OptionsList.SelectedIndex;
        Property.SetValue(Target, OptionsList.SelectedIndex);
        RaiseChanged();
    }

    /// <summary>
    /// Set the value of the <see cref="QSelect"/>. 
    /// </summary>
    /// <param name="value">Value to set in <see cref="EnumItems"/>.</param>
    /// <param name="fireEvent"><see cref="bool"/> flag to disable an editor change event, use this if you are setting from a node and need to disable the editor control from firing an event</param>
    public void SetValue(int value, bool fireEvent = true)
    {
        // Only the stored index changes here; the list's visible selection is left as it was.
        SelectionIndex = value;
        if (fireEvent) RaiseChanged();
    }

    /// <summary>
    /// Get or set the property containing the target
    /// </summary>
    public IPropable Target { get; set; }

    /// <summary>
    /// Get or set the <see cref="PropertyInfo"/> for the target
    /// </summary>
    public PropertyInfo Property { get; set; }

    public void SetDefault()
    {
        if (Target is Node node)
        {
            // The default is read from the node's metadata instance rather than from Target.
            var value = Convert.ToInt32(Property.GetValue(node.Metadata.Instance));
            // Setting SelectedIndex also fires SelectionChanged, which writes the property, so
            // Changed may be raised twice.
            OptionsList.SelectedIndex = value;
            SetValue(value);
        }
    }

    public void RefreshFromTarget()
    {
        var value = (int)Property.GetValue(Target);
        SetValue(value, false);
        if (OptionsList is not null)
        {
            OptionsList.SelectionChanged -= QSelect_SelectionChanged;
            OptionsList.SelectedIndex = value;
            OptionsList.SelectionChanged += QSelect_SelectionChanged;
        }
    }

    /// <summary>
    /// Event for when the value of the <see cref="QSelect"/> has changed
    /// </summary>
    public event IEditorControl.ChangedHandler Changed;

    public void RaiseChanged()
    {
        Changed?.Invoke(this);
    }
}
