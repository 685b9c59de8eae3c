/*
 * Editor controls that read and write one property of a node through reflection and report edits
 * through the Changed event of IEditorControl. IntList reads the property's ParameterAttribute
 * range, builds one list item for each integer in that range, and writes the picked integer back.
 * RandomBox shows an integer seed on a button, rolls a new random value on click and edits it in a
 * popup on right-click. Its context menu lists the node's saved SeedMemory and the values rolled
 * in this control. VariableEditorControl only stores its node and property.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Native = DalsaTec.Gaea.Native;
using System.Windows.Media;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using System.Windows.Controls.Primitives;
using DalsaTec.Gaea.UI.Controls;
using ActiproSoftware.Windows.Controls;
using System.Reflection;
using DalsaTec.Gaea.Nodes;
using Babel.Licensing;
using DalsaTec.Gaea.Native;
using System.Collections.Generic;
using Newtonsoft.Json;
using DalsaTec.Gaea.Serialization;
using DalsaTec.Gaea.Collections;
using Gaea.Src.Miscellaneous_UI.Controls;
using DalsaTec.Gaea.UI.Editor.Selectors;
using Humanizer;

namespace DalsaTec.Gaea.UI.Editor.Controls
{
    /// <summary>
    /// Lets the user pick an integer property from a list holding every value between the
    /// property's ParameterAttribute Min and Max, inclusive.
    /// </summary>
    public class IntList : Control, IEditorControl
    {
        public TextBlock Header;
        public ListBox OptionsList;        

        /// <summary>
        /// Position of Value inside values; Array.IndexOf gives -1 when Value lies outside the
        /// range.
        /// </summary>
        public int SelectionIndex;
        /// <summary>
        /// Filled only when the property carries a ParameterAttribute; otherwise it keeps its
        /// default of 0.
        /// </summary>
        public int Value;

        /// <summary>
        /// Maps a list position to its integer, so values[k] is min + k and lines up with
        /// OptionsList.Items.
        /// </summary>
        int[] values;

        #region


        /// <summary>
        /// Index set by SetValue; stays -1 until SetValue finds its value in values.
        /// </summary>
        int selection = -1;
        public int Selected
        {
            get
            {
                return selection;
            }
            set
            {
                selection = value;
            }
        }
        #endregion

        #region Properties
        Node owner;
        public Node Node
        {
            get
            {
                return owner;
            }
            set
            {
                owner = value;
            }
        }

        PropertyInfo property;
        public PropertyInfo Property
        {
            get
            {
                return property;
            }
            set
            {
                property = value;
            }
        }

        IPropable addObj;
        public IPropable AdditionalObject
        {
            get
            {
                return addObj;
            }
            set
            {
                addObj = value;
            }
        }

        EditorBase editor;
        public EditorBase Editor
        {
            get
            {
                return editor;
            }
            set
            {
                editor = value;
            }
        }
        #endregion

        public IntList()
        {
        }

        public IntList(Node node, PropertyInfo property)
        {
            Node = node;
            Property = property;
        }

        /// <summary>
        /// The template parts are looked up first; without a Property nothing else is built.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            Header = GetTemplateChild("PART_Header") as TextBlock;
            OptionsList = GetTemplateChild("OptionsList") as ListBox;

            if (Property == null)
                return;

            // A property without a ParameterAttribute gets the range 0 to 100, so 101 items.
            int min = 0;
            int max = 100;
            var attrs = Property.GetCustomAttribute(typeof(ParameterAttribute));
            if (attrs != null)
            {
                ParameterAttribute attr = attrs as ParameterAttribute;
                if (attr != null)
                {
                    // The casts drop any fraction, so a Min of 2.9 becomes 2.
                    min = (int)attr.Min;
                    max = (int)attr.Max;

                    // Reads from AdditionalObject when it is set, otherwise from Node; the cast
                    // throws if the property does not hold an int.
                    Value = ((AdditionalObject != null) ? (int)Property.GetValue(AdditionalObject) : (int)Property.GetValue(Node));
                }
            }

            if (Header != null)
            {
                Header.Text = Property.GetName();
            }

            // One slot per integer, for example min 1 and max 8 give 8 slots; a max below min - 1
            // gives a negative size and throws.
            values = new int[max - min + 1];
            if (OptionsList != null)
            {
                int index = 0;
                for (int i = min; i < max + 1; i += 1)
                {
                    // Only the two end items get a visible label; for 1 to 8 that is "1", six
                    // blank items, then "8". Tag keeps each number as a string.
                    string limitDesc = "";
                    if (i == min || i == max)
                        limitDesc = i.ToString();

                    OptionsList.Items.Add(new ListBoxItem
                    {
                        Content = limitDesc,
                        Tag = i.ToString(),

                        Padding = new Thickness(9),
                        Margin = new Thickness(3),
                    });
                    values[index++] = i;
                }

                // A Value outside the range gives -1, which leaves the list with no selection.
                SelectionIndex = Array.IndexOf(values, Value);
                ((ListBox)OptionsList).SelectedIndex = SelectionIndex;
                // Removing the handler before adding it keeps a second template pass from
                // attaching it twice.
                OptionsList.SelectionChanged -= OptionsX_SelectionChanged;
                OptionsList.SelectionChanged += OptionsX_SelectionChanged;
            }

            // Raises Changed once with the value read at load.
            SetValue(Value, true);
        }

        /// <summary>
        /// Writes a visible label onto the chosen item, stores its integer on the same target that
        /// was read, then raises Changed; earlier labels are not cleared.
        /// </summary>
        private void OptionsX_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            (((ListBox)OptionsList).SelectedItem as ListBoxItem).Content = values[((ListBox)OptionsList).SelectedIndex].ToString();
            Property.SetValue((AdditionalObject != null) ? (object)AdditionalObject : Node, values[((ListBox)OptionsList).SelectedIndex]);

            RaiseChanged();
        }

        /// <summary>
        /// Returns early when called before OnApplyTemplate has built values; with values 1 to 8,
        /// SetValue(5) sets Selected to 4.
        /// </summary>
        public void SetValue(int value, bool fireEvent = true)
        {
            if (values == null)
                return;

            int item = values.ToList().IndexOf(value);
            Selected = item;

            if (fireEvent)
                RaiseChanged();
        }

        #region IEditorControl Members
        public void SetDefault()
        {
        }

        public event IEditorControl.ChangedHandler Changed;
        /// <summary>
        /// Returns early when nothing subscribes to Changed.
        /// </summary>
        public void RaiseChanged()
        {
            if (Changed == null)
                return;

            Changed(this);
        }
        #endregion
    }

    /// <summary>
    /// Edits an integer seed property: left click rolls a random value, right-click opens a text
    /// popup, and a shared context menu offers saved and rolled values.
    /// </summary>
    internal class RandomBox : Control, IEditorControl
    {
        /// <summary>
        /// Values rolled in this control instance; unlike SeedMemory they are not stored on the
        /// node.
        /// </summary>
        List<int> LocalMemory = new List<int>();

        Button PART_Textbox;
        ContextMenu PART_MemoryMenu;
        Button PART_MenuButton;
        TextBlock PART_Header;

        #region Properties

        Node owner;
        public Node Node
        {
            get
            {
                return owner;
            }
            set
            {
                owner = value;
            }
        }

        PropertyInfo property;
        public PropertyInfo Property
        {
            get
            {
                return property;
            }
            set
            {
                property = value;
            }
        }

        IPropable addObj;
        public IPropable AdditionalObject
        {
            get
            {
                return addObj;
            }
            set
            {
                addObj = value;
            }
        }

        EditorBase editor;
        public EditorBase Editor
        {
            get
            {
                return editor;
            }
            set
            {
                editor = value;
            }
        }
        #endregion

        /// <summary>
        /// Size class of the control, set by RandomBox_SizeChanged from its width; defaults to
        /// Larger.
        /// </summary>
        public Shrunken HasShrunk
        {
            get { return (Shrunken)GetValue(HasShrunkProperty); }
            set { SetValue(HasShrunkProperty, value); }
        }

        public static readonly DependencyProperty HasShrunkProperty =
      DependencyProperty.Register("HasShrunk", typeof(Shrunken), typeof(RandomBox), new PropertyMetadata(Shrunken.Larger));

        #region IEditorControl Members
        public void SetDefault()
        {
        }

        public event IEditorControl.ChangedHandler Changed;
        public void RaiseChanged()
        {
            // Content that is not an integer skips the write and the menu rebuild, but Changed is
            // still raised.
            var value = PART_Textbox?.Content.ToString();
            if (int.TryParse(value, out int o))
            {
                // Writes to Property on Node, then rebuilds the menu so it matches the stored
                // seed.
                Property.SetValue(Node, o);
                UpdateMenu();
            }

            if (Changed == null)
                return;

            Changed(this);
        }
        #endregion

        /// <summary>
        /// One popup per control, reused for every right-click.
        /// </summary>
        EditablePopup editablePopup = new EditablePopup(null);

        public RandomBox()
        {
            // Lets the theme style for RandomBox supply the template that holds the PART_ parts.
            DefaultStyleKey = typeof(RandomBox);
        }

        public RandomBox(Node node, PropertyInfo prop)
        {
            Node = node;
            Property = prop;

            DefaultStyleKey = typeof(RandomBox);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Removing the handler first keeps repeated template passes from subscribing twice.
            SizeChanged -= RandomBox_SizeChanged;
            SizeChanged += RandomBox_SizeChanged;

            PART_Textbox = GetTemplateChild("PART_Textbox") as Button;
            PART_MenuButton = GetTemplateChild("PART_MenuButton") as Button;
            PART_Header = GetTemplateChild("PART_Header") as TextBlock;

            if (PART_Header != null)
            {
                // The name from GetName is shown in title case by Humanizer.
                PART_Header.Text = Property.GetName().Humanize(LetterCasing.Title);
            }

            // Shows the current value as text on the button.
            var c = Property.GetValue(Node).ToString();
            if (PART_Textbox != null)
            {
                PART_Textbox.Content = c;
                PART_Textbox.MouseRightButtonUp += PART_Textbox_MouseRightButtonUp;
                PART_Textbox.Click += PART_Textbox_Click;
            }
            editablePopup.PlacementTarget = PART_Textbox;
            editablePopup.Placement = PlacementMode.Bottom;
            editablePopup.VerticalOffset = 3;
            editablePopup.MaximumWidth = 600;
            // ActualWidth may still be 0 before layout; the right-click handler sets the width
            // again when it opens the popup.
            editablePopup.MinWidth = PART_Textbox.ActualWidth;
            editablePopup.TextBox.FontFamily = (FontFamily)TryFindResource("EditorFontFamily");
            editablePopup.TextBox.MinWidth = 100;
            editablePopup.EditSuccess += EditablePopup_EditSuccess;

            if (PART_MenuButton != null)
            {
                PART_MenuButton.Click += PART_MenuButton_Click;
            }

            // The menu is built in code and kept across template passes; both buttons share this
            // one instance.
            if (PART_MemoryMenu == null)
                PART_MemoryMenu = new ContextMenu();

            PART_Textbox.ContextMenu = PART_MemoryMenu;
            PART_MenuButton.ContextMenu = PART_MemoryMenu;

            UpdateMenu();
        }

        /// <summary>
        /// Rolls a value with XorShift64Star, records it in LocalMemory, shows it and commits it
        /// through RaiseChanged.
        /// </summary>
        private void NewRandomSeed()
        {
            XorShift64Star xorshift = new XorShift64Star();

            var randy = xorshift.NextInteger(0, 99);
            // LocalMemory can hold repeats; the menu shows each value once. The seed is added
            // before RaiseChanged, so the menu rebuilt there lists it.
            LocalMemory.Add(randy);
            if (PART_Textbox != null)
            {
                PART_Textbox.Content = randy.ToString();
                RaiseChanged();
            }
        }

        private void PART_Textbox_Click(object sender, RoutedEventArgs e)
        {
            NewRandomSeed();
        }

        private void EditablePopup_EditSuccess(object sender, string text)
        {
            // Text is parsed as a float and rounded to the nearest integer, ties to even, so "3.7"
            // gives 4 and "2.5" gives 2; text that does not parse changes nothing.
            var value = text.ParseFloat();
            if (value != null)
            {
                PART_Textbox.Content = Convert.ToInt32(value.Value).ToString();
                RaiseChanged();
            }
        }

        private void PART_Textbox_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Takes the width again at open time, 30 less than the button's current width.
            editablePopup.MinWidth = PART_Textbox.ActualWidth - 30;
            // The popup starts with the value stored on Node, not with the button text.
            editablePopup.ShowPopup(Property.GetValue(Node).ToString());
        }

        private void RandomBox_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Below 60 the size is Larger, from 60 up to 119.x it is Small, and 120 or more is
            // None; for example 90 gives Small.
            var newWidth = e.NewSize.Width;
            HasShrunk = newWidth < 60
                ? Shrunken.Larger
                : newWidth < 120
                    ? Shrunken.Small
                    : Shrunken.None;
        }

        /// <summary>
        /// Rebuilds the whole menu on each call: a Seed Memory section when the node has saved
        /// seeds, a Random Values section when this control has rolled any, and then "Set as seed"
        /// and "Clear", which are always added.
        /// </summary>
        public void UpdateMenu()
        {
            if (PART_MemoryMenu == null)
                return;

            PART_MemoryMenu.Items.Clear();

            // SeedMemory may be null here, since it is created only with ??=.
            if (Node.SeedMemory?.Any() == true)
            {
                var seedMemory = Node.SeedMemory.ToArray();

                // A disabled item serves as the section title.
                PART_MemoryMenu.Items.Add(new MenuItem
                {
                    Header = "Seed Memory",
                    IsEnabled = false,
                });

                foreach (var memory in seedMemory)
                {
                    MenuItem menuItem = new MenuItem { Header = memory.ToString() };
                    menuItem.Tag = memory;
                    // Each handler captures its own loop value, so each entry applies its own
                    // seed.
                    menuItem.Click += (_,_) =>
                    {
                        if (PART_Textbox != null)
                        {
                            PART_Textbox.Content = memory.ToString();
                            RaiseChanged();
                        }
                    };
                    PART_MemoryMenu.Items.Add(menuItem);
                }

                PART_MemoryMenu.Items.Add(new Separator());
            }


            if (LocalMemory.Count > 0)
            {
                MenuItem menuItem = new MenuItem
                {
                    Header = "Random Values",
                    IsEnabled = false
                };
                PART_MemoryMenu.Items.Add(menuItem);

                // Distinct lists each rolled value once, in the order it was first rolled.
                foreach (var memory in LocalMemory.Distinct())
                {
                    MenuItem item = new MenuItem { Header = memory.ToString() };
                    item.Tag = memory;
                    item.Click += (_, _) =>
                    {
                        if (PART_Textbox != null)
                        {
                            PART_Textbox.Content = memory.ToString();
                            RaiseChanged();
                        }
                    };
                    PART_MemoryMenu.Items.Add(item);
                }

                PART_MemoryMenu.Items.Add(new Separator());
            }

            // Saves the integer on the button into the node's SeedMemory, creating the list on
            // first use and skipping a value already saved.
            MenuItem item3 = new MenuItem { Header = "Set as seed" };
            item3.Icon = WPF.GetBrush(BrushName._new);
            item3.Click += (_, _) =>
            {
                var value = PART_Textbox?.Content.ToString();
                if (int.TryParse(value, out int o))
                {
                    Node.SeedMemory ??= new List<int>();
                    if (!Node.SeedMemory.Contains(o))
                    {
                        Node.SeedMemory.Add(o);
                        UpdateMenu();
                    }
                }
            };
            PART_MemoryMenu.Items.Add(item3);

            MenuItem item2 = new MenuItem { Header = "Clear" };
            // Empties only the node's saved seeds; LocalMemory is kept, so the Random Values
            // section still shows.
            item2.Click += (_, _) =>
            {
                Node.SeedMemory?.Clear();
                UpdateMenu();
            };
            PART_MemoryMenu.Items.Add(item2);
        }

        private void PART_MenuButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens the shared menu from a normal click, not only a right-click.
            PART_MenuButton.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Same steps as the "Set as seed" entry: parse the button text, save it once into
        /// SeedMemory, rebuild the menu.
        /// </summary>
        private void MenuItem_Others(object sender, RoutedEventArgs e)
        {
            var value = PART_Textbox?.Content.ToString();
            if (int.TryParse(value, out int o))
            {
                Node.SeedMemory ??= new List<int>();
                if (!Node.SeedMemory.Contains(o))
                {
                    Node.SeedMemory.Add(o);
                    UpdateMenu();
                }
            }
        }

        private void MenuItem_Clear(object sender, RoutedEventArgs e)
        {
            Node.SeedMemory?.Clear();
            UpdateMenu();
        }
    }

    /// <summary>
    /// Variable editor bound to a node property through the IEditorControl members; it only stores
    /// the node and property it is given.
    /// </summary>
    public class VariableEditorControl : VariableEditorBase, IEditorControl
    {
        #region Properties

        Node owner;
        public Node Node
        {
            get
            {
                return owner;
            }
            set
            {
                owner = value;
            }
        }

        PropertyInfo property;
        public PropertyInfo Property
        {
            get
            {
                return property;
            }
            set
            {
                property = value;
            }
        }

        IPropable addObj;
        public IPropable AdditionalObject
        {
            get
            {
                return addObj;
            }
            set
            {
                addObj = value;
            }
        }

        EditorBase editor;
        public EditorBase Editor
        {
            get
            {
                return editor;
            }
            set
            {
                editor = value;
            }
        }
        #endregion

        #region IEditorControl Members
        public void SetDefault()
        {
        }

        public event IEditorControl.ChangedHandler Changed;
        /// <summary>
        /// Empty, so this control never raises Changed.
        /// </summary>
        public void RaiseChanged()
        {
        }
        #endregion

        public VariableEditorControl(Node node, PropertyInfo property)
        {
            GroupByNode = false;

            Node = node;
            Property = property;

            // The as cast gives null instead of throwing when the property holds another type.
            var dictionary = (Property.GetValue(Node) as Dictionary<string, Variable>);
        }
    }
}
