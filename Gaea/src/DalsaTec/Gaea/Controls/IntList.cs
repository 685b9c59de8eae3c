/*
 * Edits an integer property as a row of list items, one per integer from the ParameterAttribute's
 * Min to Max, or 0 to 10 without one. Target and Property must be set before the template is
 * applied, since OnApplyTemplate finds the PART_DisplayName and PART_ListBox parts, builds the row
 * and the values array, and selects the stored value. A user selection writes the matching integer
 * back and raises Changed; SetValue and RefreshFromTarget only update the Selected and Value
 * fields.
 */
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Controls
{
    public class IntList : Control, IEditorControl
    {

        public TextBlock Header;
        public ListBox OptionsList;
        public int Selected { get; set; } = -1;
        public int SelectionIndex = 0;

        public int Value = 0;

        int[] values;

        public IntList()
        {

        }

        public IntList(IPropable node, PropertyInfo property)
        {
            Target = node;
            Property = property;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            Header = (TextBlock)Template.FindName("PART_DisplayName", this);
            OptionsList = (ListBox)Template.FindName("PART_ListBox", this);

            if (Property == null)
            {
                return;
            }


            var min = 0;
            var max = 10;

            var parameter = Property.FindAttribute(typeof(ParameterAttribute)) as ParameterAttribute;
            if (parameter != null)
            {
                // assume ints
                min = (int)parameter.Min;
                max = (int)parameter.Max;

                // Value is read from the target here only when the attribute exists; otherwise it
                // keeps its earlier content, 0 unless RefreshFromTarget ran.
                Value = System.Convert.ToInt32(Property.GetValue(Target));
            }

            if (Header != null)
            {
                Header.Text = Property.GetDisplayName();
            }

            // For Min 2 and Max 5 this holds 2, 3, 4, 5, so a list index maps straight to its
            // integer.
            values = new int[max - min + 1];

            // build the row
            if (OptionsList != null)
            {
                var valueIndex = 0;
                for (var i = min; i < max + 1; i++)
                {
                    // Inner items keep the arrow as content; every item carries its number as a
                    // tooltip.
                    string text = "▸";
                    // only show max and min
                    if (i == min || i == max)
                    {
                        text = i.ToString();
                    }
                    OptionsList.Items.Add(new ListBoxItem()
                    {
                        Content = text,
                        ToolTip = i.ToString(),
                        Margin = new Thickness(1),
                        Padding = new Thickness(0)
                    });
                    values[valueIndex] = i;
                    valueIndex++;
                }

                // The list starts at the stored value's position.
                SelectionIndex = System.Array.IndexOf(values, Value);
                // If the stored value lies outside the range, IndexOf gives -1 and the list starts
                // with no item selected.
                OptionsList.SelectedIndex = SelectionIndex;

                // start handling selection changes
                OptionsList.SelectionChanged -= QSelect_SelectionChanged;
                OptionsList.SelectionChanged += QSelect_SelectionChanged;
            }

            SetValue(Value, true);
        }

        /// <summary>
        /// The selected item's arrow is replaced by its number and stays so; in the 2 to 5 row,
        /// picking index 1 labels it "3" and stores 3 on the target.
        /// </summary>
        private void QSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            (OptionsList.SelectedItem as ListBoxItem).Content = values[OptionsList.SelectedIndex].ToString();

            Property.SetValue(Target, values[OptionsList.SelectedIndex]);
            RaiseChanged();
        }

        // external updates
        public void SetValue(int value, bool fireEvent = true)
        {
            // Before the template has built values, nothing is recorded and Changed is not raised.
            if (values == null)
                return;
            var pos = values.ToList().IndexOf(value);
            Selected = pos;
            if (fireEvent)
                RaiseChanged();
        }

        public IPropable Target { get; set; }
        public PropertyInfo Property { get; set; }

        public EditorBase Editor { get; set; }

        public void SetDefault()
        {
            if (Target is Node node)
            {
                Selected = System.Convert.ToInt32(Property.GetValue(node.Metadata.Instance));
            }
        }

        public void RefreshFromTarget()
        {
            Value = System.Convert.ToInt32(Property.GetValue(Target));
        }

        public event IEditorControl.ChangedHandler Changed;
        public void RaiseChanged()
        {
            Changed?.Invoke(this);
        }

    }
}
