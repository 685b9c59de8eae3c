/*
 * Declares an attached Brush property with a null default and static accessors for XAML use. It
 * only stores and returns the value and has no change callback.
 */
using System.Windows;
using System.Windows.Media;

namespace DalsaTec.Gaea.Controls
{
    public static class HoverBrush
    {
        public static readonly DependencyProperty BrushProperty =
            DependencyProperty.RegisterAttached(
                "Brush",
                typeof(Brush),
                typeof(HoverBrush),
                new FrameworkPropertyMetadata(null));

        public static void SetBrush(DependencyObject element, Brush value)
        {
            element.SetValue(BrushProperty, value);
        }

        public static Brush GetBrush(DependencyObject element)
        {
            return (Brush)element.GetValue(BrushProperty);
        }
    }
}
