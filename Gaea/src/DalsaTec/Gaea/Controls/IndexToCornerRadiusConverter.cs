using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace DalsaTec.Gaea.Controls
{
    /// <summary>
    /// The value must be the item container itself, not the data item, because its index is looked
    /// up through the owning ItemsControl.
    /// </summary>
    public class IndexToCornerRadiusConverter : IValueConverter
    {
        /// <summary>
        /// This radius goes on the top corners of the first item and the bottom corners of the last
        /// item. A single item counts as the first, so only its top corners are rounded.
        /// </summary>
        public const double cornerRadius = 4;

        public object Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            /* Declare to return */
            CornerRadius cornerRadius ;

            /* Item being displayed */
            var item = value;
            /* The items control that's housing this item */
            var itemsControl = ItemsControl.ItemsControlFromItemContainer((DependencyObject)item);
            /* The index of this item */
            var index = itemsControl.ItemContainerGenerator.IndexFromContainer((DependencyObject)item);
            /* The total number of items */
            var count = itemsControl.Items.Count;

            /* The first */
            if (index == 0)
            { cornerRadius = new CornerRadius(IndexToCornerRadiusConverter.cornerRadius, IndexToCornerRadiusConverter.cornerRadius, 0, 0); }
            /* The last */
            else if (index == (count - 1))
            { cornerRadius = new CornerRadius(0, 0, IndexToCornerRadiusConverter.cornerRadius, IndexToCornerRadiusConverter.cornerRadius); }
            /* Not the first nor the last */
            else { cornerRadius = new CornerRadius(0); }

            /* Return */
            return cornerRadius;
        }

        /// <summary>
        /// This converter is one-way only.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
