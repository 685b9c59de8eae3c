/*
 * Extends the stock list box with dependency properties for an expanded flag, icon mode, icon
 * size, icon string and header brush, plus a list item subclass that carries an item type. Neither
 * class has logic of its own. Both only store values for templates, styles and bindings to read.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DalsaTec.Gaea.Controls
{
    /// <summary>
    /// Tells design tools that a style given to ItemContainerStyle targets ExpandableListItem
    /// rather than plain ListBoxItem.
    /// </summary>
    [StyleTypedProperty(Property = "ItemContainerStyle", StyleTargetType = typeof(ExpandableListItem))]
    class ExpandableList : ListBox
    {
        #region Dependency Properties

        /// <summary>
        /// Reads false until a setter, style or binding supplies another value.
        /// </summary>
        public static readonly DependencyProperty IsExpandedProperty =
            DependencyProperty.Register("IsExpanded", typeof(bool), typeof(ExpandableList), new PropertyMetadata(false));

        /// <summary>
        /// Icons use Text mode unless another IconStyle is chosen.
        /// </summary>
        public static readonly DependencyProperty IconDisplayProperty =
            DependencyProperty.Register("IconDisplay", typeof(IconStyle), typeof(ExpandableList), new PropertyMetadata(IconStyle.Text));

        /// <summary>
        /// Icon Size: Default = 18
        /// </summary>
        public static readonly DependencyProperty IconSizeProperty =
            DependencyProperty.Register("IconSize", typeof(double), typeof(ExpandableList), new PropertyMetadata(18.0));

        /// <summary>
        /// Icon and HeaderBrush both default to null, so templates bound to them receive null until
        /// a value is supplied.
        /// </summary>
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register("Icon", typeof(string), typeof(ExpandableList), new PropertyMetadata(null));

        public static readonly DependencyProperty HeaderBrushProperty =
            DependencyProperty.Register("HeaderBrush", typeof(Brush), typeof(ExpandableList),
                new PropertyMetadata(null));

        #endregion

        #region Properties

        public IconStyle IconDisplay
        {
            // These wrappers only forward to GetValue and SetValue. XAML bindings, styles and
            // animations write the dependency property directly and skip the setters, so logic
            // added here would not run for them.
            get => (IconStyle)GetValue(IconDisplayProperty);
            set => SetValue(IconDisplayProperty, value);
        }

        /// <summary>
        /// Icon Size: Default = 18
        /// </summary>
        public double IconSize
        {
            get => (double)GetValue(IconSizeProperty);
            set => SetValue(IconSizeProperty, value);
        }

        public string Icon
        {
            get => (string)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        // Use this for any list
        public bool IsExpanded
        {
            get => (bool)GetValue(IsExpandedProperty);
            set => SetValue(IsExpandedProperty, value);
        }

        public Brush HeaderBrush
        {
            get => (Brush)GetValue(HeaderBrushProperty);
            set => SetValue(HeaderBrushProperty, value);
        }

        #endregion
    }

    /// <summary>
    /// Adds an ItemType value for container styles and triggers to switch on. It defaults to
    /// Generic.
    /// </summary>
    class ExpandableListItem : ListBoxItem
    {
        #region Dependency Properties

        public static readonly DependencyProperty ItemTypeProperty =
            DependencyProperty.Register("ItemType", typeof(ListItemType), typeof(ExpandableListItem), new PropertyMetadata(ListItemType.Generic));

        #endregion

        #region Properties

        public ListItemType ItemType
        {
            get => (ListItemType)GetValue(ItemTypeProperty);
            set => SetValue(ItemTypeProperty, value);
        }

        #endregion
    }
}
