/*
 * Edits an enum-typed property of an IPropable through a combo box listing the enum's names in
 * title case. The target's stored value, read as an integer, is used as the list index, and each
 * user selection writes that index back through reflection and raises Changed. The constructor
 * loads the value before attaching the selection handler, so the first load writes nothing back. A
 * size handler sets HasShrunk from the control's width.
 */
using Humanizer;
using Serilog;
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using DalsaTec.Gaea.Engine.Fx;


namespace DalsaTec.Gaea.Controls
{
    public class DropdownX : ComboBox, IEditorControl
    {
        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register("Header", typeof(string), typeof(DropdownX), new PropertyMetadata(null));

        public string Header
        {
            get { return (string)GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }

        public int Selected { get; set; } = -1;

        public EditorBase Editor
        {
            get; set;
        }

        public string[] EnumItems
        {
            get; set;
        } = Array.Empty<string>();

        public DropdownX()
        {

        }

        public DropdownX(IPropable node, PropertyInfo property)
        {
            Header = property.GetDisplayName();
            Target = node;
            Property = property;
            // Names come in GetEnumValues order, and the stored value's integer doubles as the
            // index, so labels line up only when the enum's values run 0, 1, 2 without gaps.
            var values = property.PropertyType.GetEnumValues().Cast<Enum>().Select(enumValue => enumValue.ToString().Humanize(LetterCasing.Title)).ToArray();
            EnumItems = values;
            ItemsSource = values;
            RefreshFromTarget();
            SelectionChanged += DropdownX_SelectionChanged;
            // Detaching before attaching keeps the handler from being added twice.
            SizeChanged -= RandomBox_SizeChanged;
            SizeChanged += RandomBox_SizeChanged;
        }

        public static readonly DependencyProperty HasShrunkProperty =
            DependencyProperty.Register("HasShrunk", typeof(Shrunken), typeof(DropdownX), new PropertyMetadata(Shrunken.None));

        public Shrunken HasShrunk
        {
            get { return (Shrunken)GetValue(HasShrunkProperty); }
            set { SetValue(HasShrunkProperty, value); }
        }

        private void RandomBox_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A width of 120 gives Lot, 200 gives Little, and 300 or more gives None.
            HasShrunk = e.NewSize.Width switch
            {
                < 150 => Shrunken.Lot,
                < 300 => Shrunken.Little,
                _ => Shrunken.None,
            };
        }

        private void DropdownX_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Property.SetValue(Target, SelectedIndex);
            RaiseChanged();
        }

        public void SetValue(int value, bool fireEvent = true)
        {
            Selected = value;
            if (fireEvent)
            {
                RaiseChanged();
            }
        }

        public string SelectedItemHeader
        {
            // Valid only once Selected holds an index within EnumItems; SetValue updates Selected
            // without moving the combo box's own selection.
            get { return EnumItems[Selected]; }
        }

        public IPropable Target { get; set; }
        public PropertyInfo Property { get; set; }

        public void SetDefault()
        {
            if (Target is Node node)
            {
                // Reads from node.Metadata.Instance instead of Target, and only for Node targets;
                // setting SelectedIndex fires the selection handler, which writes the value to
                // Target and raises Changed.
                SelectedIndex = Convert.ToInt32(Property.GetValue(node.Metadata.Instance));
            }
        }

        public void RefreshFromTarget()
        {
            SelectedIndex = Convert.ToInt32(Property.GetValue(Target));
        }

        public event IEditorControl.ChangedHandler Changed;
        public void RaiseChanged()
        {
            Changed?.Invoke(this);
        }
    }
}
