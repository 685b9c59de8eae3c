/*
 * A list box that shows colour lookup tables as image swatches and stores the chosen index on a
 * node property. OnApplyTemplate rebuilds the items from the table loaded for a caption taken from
 * CLUTLibrary.Continuum. It then selects the entry that matches the property's current int value
 * and hooks SelectionChanged. Each selection sets the node's SatMap property to null, writes the
 * new index and raises Changed.
 */
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.UI.Utilities;
using System;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

#nullable enable
namespace DalsaTec.Gaea.UI.Editor
{
  internal partial class SatMapListBox : global::System.Windows.Controls.ListBox, IEditorControl
  {
    private Node? node;

    private global::System.Reflection.PropertyInfo? property;

    private global::DalsaTec.Gaea.Engine.Fx.IPropable? additionalObject;

    private EditorBase? editor;

    public SatMapListBox(Node node, PropertyInfo prop)
    {
      this.node = node;
      this.property = prop;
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

    public global::System.Reflection.PropertyInfo? Property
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

    public void SetDefault()
    {
    }

    public override void OnApplyTemplate()
    {
      // The handler is detached and the items cleared first, so rebuilding neither raises Changed
      // nor duplicates entries when the template is applied again.
      this.SelectionChanged -= new SelectionChangedEventHandler(this.SatMapListBox_SelectionChanged);
      this.Items.Clear();
      string path = CLUTLibrary.Continuum.GetCaption();
      global::DalsaTec.Gaea.Engine.Fx.Byte3[][] items = global::DalsaTec.Gaea.UI.Editor.SatMapListBox.GetLookupTable(path);
      for (int index = 0; index < items.Length; ++index)
      {
        // Each Byte3 row is packed into an interleaved byte array and then turned into a bitmap,
        // giving one swatch per table entry.
        BitmapSource bitmapSource = Byte3BitmapHelper.CreateBitmapSourceFromInterleavedArray(Byte3BitmapHelper.CreateInterleavedArray(items[index]));
        System.Windows.Controls.ItemCollection items1 = this.Items;
        ListBoxItem listBoxItem = new ListBoxItem();
        // The bitmap is frozen, which makes it immutable, so WPF can render it without tracking
        // changes.
        listBoxItem.Content = (object) bitmapSource.Freeze<BitmapSource>();
        // The tag holds the entry's position as a string, for example "3" for the fourth swatch.
        listBoxItem.Tag = $"{index}";
        items1.Add((object) listBoxItem);
      }
      // Set before the handler is reattached, so showing the stored value does not write it back
      // or raise Changed.
      this.SelectedIndex = (int) Convert.ChangeType(this.Property.GetValue(this.Node), typeof (int));
      this.SelectionChanged += new SelectionChangedEventHandler(this.SatMapListBox_SelectionChanged);
    }

    private void SatMapListBox_SelectionChanged(
      object sender,
      SelectionChangedEventArgs e)
    {
      this.RaiseChanged();
    }

    public event IEditorControl.ChangedHandler? Changed;

    public void RaiseChanged()
    {
      // The property named SatMap is set to null first, and only then is the selected index
      // written. Changed subscribers see the node after both writes.
      this.Node.GetPropertyInfo("SatMap").SetValue((object) this.Node, (object) null);
      this.Property.SetValue((object) this.Node, (object) this.SelectedIndex);
      if (this.Changed == null)
        return;
      this.Changed(this);
    }
  }
}
