/*
 * One-way converter that rounds an item container's corners by its position in its ItemsControl:
 * large top corners on the first item, large bottom corners on the last, and a uniform 3
 * elsewhere.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace DalsaTec.Gaea.UI.Converters;

public class IndexToCornerRadiusConverter : IValueConverter
{
    public const double cornerRadius = 4.0;
    
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The bound value must be the item container itself, not the data item.
        var itemsControl = ItemsControl.ItemsControlFromItemContainer((DependencyObject)value);
        var index = itemsControl.ItemContainerGenerator.IndexFromContainer((DependencyObject)value);
        var itemCount = itemsControl.Items.Count;

        // With three items, index 0 gets the top shape, 2 the bottom, and 1 the uniform radius; a
        // lone item counts as first.
        if (index == 0)
        {
            return new CornerRadius(42, 42, 3, 3);
        }

        if (index == itemCount - 1)
        {
            return new CornerRadius(3, 3, 42, 42);
        }

        return new CornerRadius(3);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
