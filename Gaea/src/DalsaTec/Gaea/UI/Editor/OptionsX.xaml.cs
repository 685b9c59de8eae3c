/*
 * A templated control that shows the values of an enum-typed property as a list box and writes the
 * chosen position back onto the node through reflection. The (node, property) constructor reads
 * the current value as an int into SelectionIndex and watches width changes to set HasShrunk.
 * OnApplyTemplate then builds one list entry per enum value, with a label, a tooltip and a
 * "Preview" tag where marked. It selects SelectionIndex and hooks SelectionChanged. Property must
 * be set before the template is applied. Selected and SetValue keep their own index, which the
 * list box does not read.
 */
using Humanizer;
using DalsaTec.Gaea.Engine.Fx;
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

#nullable enable
namespace DalsaTec.Gaea.UI.Editor
{
  internal class OptionsX : Control, IEditorControl
  {
    public TextBlock? Header;
    public ListBox? OptionsList;
    public int SelectionIndex;
    private global::DalsaTec.Gaea.Engine.Fx.IPropable? additionalObject;

    private EditorBase? editor;

    private string[] enumItems;

    private bool humanized;
    /// <summary>
    /// Defaults to Little, so the control reports Little until its first SizeChanged.
    /// </summary>
    public static readonly DependencyProperty HasShrunkProperty = DependencyProperty.Register(nameof (HasShrunk), typeof (Shrunken), typeof (OptionsX), new PropertyMetadata((object) Shrunken.Little));

    private int selected;

    private Node? node;

    private PropertyInfo? property;

    public global::DalsaTec.Gaea.Engine.Fx.IPropable? AdditionalObject
    {
      get
      {
        return this.additionalObject;
      }
      set
      {
        this.additionalObject = value;
      }
    }

    public EditorBase? Editor
    {
      get
      {
        return this.editor;
      }
      set
      {
        this.editor = value;
      }
    }

    public string[] EnumItems
    {
      get
      {
        return this.enumItems;
      }
      set
      {
        this.enumItems = value;
      }
    }

    /// <summary>
    /// Does the enum list need to be humanized.
    /// </summary>
    public bool Humanized
    {
      get
      {
        return this.humanized;
      }
      set
      {
        this.humanized = value;
      }
    }

    public OptionsX()
    {
      this.enumItems = Array.Empty<string>();
      this.humanized = true;
      this.selected = -1;
    }

    public OptionsX(Node node, PropertyInfo property)
    {
      this.enumItems = Array.Empty<string>();
      this.humanized = true;
      this.selected = -1;
      this.Node = node;
      this.Property = property;
      this.SizeChanged += new SizeChangedEventHandler(this.RandomBox_SizeChanged);
      // Convert.ChangeType turns the enum value into an int through IConvertible. That int is
      // later used as a list position, which matches when the enum values run 0, 1, 2… in the
      // order GetEnumValues returns them.
      this.SelectionIndex = (int) Convert.ChangeType(property.GetValue(node), typeof (int));
    }

    public Shrunken HasShrunk
    {
      get
      {
        return (Shrunken) this.GetValue(OptionsX.HasShrunkProperty);
      }
      set
      {
        this.SetValue(OptionsX.HasShrunkProperty, (object) value);
      }
    }

    private void RandomBox_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      Size size = e.NewSize;
      double width = size.Width;
      Shrunken shrunken;
      // Thresholds are checked in this order: below 25 gives Little, 25 up to below 45 gives Half,
      // and 45 or more gives No. Example: width 30 gives Half, and width 45 gives No.
      if (width < 25.0)
        shrunken = Shrunken.Little;
      else if (width < 45.0)
        shrunken = Shrunken.Half;
      else
        shrunken = Shrunken.No;
      this.HasShrunk = shrunken;
    }

    public override void OnApplyTemplate()
    {
      base.OnApplyTemplate();
      bool[] previewFlags;
      string[] strArray;
      string[] array;
      this.Header = (TextBlock) this.GetTemplateChild("LabelHeader");
      this.OptionsList = (ListBox) this.GetTemplateChild("OptionsList");
      // Built from the same GetEnumValues order as the labels below, so previewFlags[i] belongs to
      // list item i.
      previewFlags = OptionsX.GetPreviewFlags(this.Property.PropertyType);
      // When Humanized is false, each item shows the raw enum name and the tooltip shows its
      // description or its title-cased humanized name. When it is true, the item and the tooltip
      // both show the friendly text.
      if (!this.Humanized)
      {
        array = this.Property.PropertyType.GetEnumNames();
        strArray = (from enumValue in this.Property.PropertyType.GetEnumValues().Cast<Enum>()
                    select enumValue.GetDescription() ?? enumValue.Humanize(LetterCasing.Title)).ToArray<string>();
      }
      else
      {
        array = (from enumValue in this.Property.PropertyType.GetEnumValues().Cast<Enum>()
                 select enumValue.GetDescription() ?? enumValue.Humanize(LetterCasing.Title)).ToArray<string>();
        strArray = array;
      }
      this.EnumItems = array;
      if (this.Header != null)
        this.Header.Text = this.Property.Name.ToTitleCase();
      // Without an OptionsList part, the header is still set, but no items are built and no
      // handler is attached.
      if (this.OptionsList == null)
        return;
      for (int index = 0; index < array.Length; ++index)
      {
        ItemCollection items = this.OptionsList.Items;
        ListBoxItem listBoxItem = new ListBoxItem();
        listBoxItem.Content = (object) array[index];
        listBoxItem.ToolTip = (object) strArray[index];
        // The tag is the string "Preview" for values whose enum field carries PreviewAttribute,
        // and null for the rest.
        listBoxItem.Tag = previewFlags[index] ? (object) "Preview" : (object) null;
        items.Add((object) listBoxItem);
      }
      // The selection is set before the handler is attached, so the initial selection neither
      // writes the property nor raises Changed. Removing the handler first stops a reapplied
      // template from attaching it twice.
      this.OptionsList.SelectedIndex = this.SelectionIndex;
      this.OptionsList.SelectionChanged -= new SelectionChangedEventHandler(this.OptionsX_SelectionChanged);
      this.OptionsList.SelectionChanged += new SelectionChangedEventHandler(this.OptionsX_SelectionChanged);
    }

    public static bool[] GetPreviewFlags(Type enumType)
    {
      return enumType.GetEnumValues().Cast<Enum>().Select<Enum, bool>(new Func<Enum, bool>(OptionsX.HasPreviewAttribute)).ToArray<bool>();
    }

    public static bool HasPreviewAttribute(Enum value)
    {
      // Looks up the enum field named by ToString(). A value with no matching named field, such as
      // a combined flags value, gets a null field and therefore false.
      FieldInfo? field = value.GetType().GetField(value.ToString());
      return (field == null ? null : field.GetCustomAttribute<PreviewAttribute>()) != null;
    }

    private void OptionsX_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // Stores the list position, not an enum value, as the property's new value, then notifies
      // subscribers.
      this.Property.SetValue((object) this.Node, (object) this.OptionsList.SelectedIndex);
      this.RaiseChanged();
    }

    /// <summary>
    /// Updates only Selected. The list box and the bound property are left unchanged; passing
    /// fireEvent false skips Changed.
    /// </summary>
    public void SetValue(int value, bool fireEvent = true)
    {
      this.Selected = value;
      if (!fireEvent)
        return;
      this.RaiseChanged();
    }

    public int Selected
    {
      get
      {
        return this.selected;
      }
      set
      {
        this.selected = value;
      }
    }

    public Node? Node
    {
      get
      {
        return this.node;
      }
      set
      {
        this.node = value;
      }
    }

    public PropertyInfo? Property
    {
      get
      {
        return this.property;
      }
      set
      {
        this.property = value;
      }
    }

    public void SetDefault()
    {
    }

    public event IEditorControl.ChangedHandler? Changed;

    public void RaiseChanged()
    {
      if (this.Changed == null)
        return;
      this.Changed(this);
    }
  }
}
