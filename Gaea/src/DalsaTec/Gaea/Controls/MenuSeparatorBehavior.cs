/*
 * When set on a MenuItem, tidies its separators each time its submenu opens. All separators are
 * first made visible. Then any separator at the start, at the end or directly after another
 * separator is collapsed, counting only items that are not collapsed. The pass runs on every
 * opening, so it reflects items hidden or shown since the last one.
 */
using System.Windows;
using System.Windows.Controls;
using System.Linq;

namespace DalsaTec.Gaea.Controls
{
    public static class MenuSeparatorBehavior
    {
        public static readonly DependencyProperty NormalizeSeparatorsProperty =
            DependencyProperty.RegisterAttached(
                "NormalizeSeparators",
                typeof(bool),
                typeof(MenuSeparatorBehavior),
                new PropertyMetadata(false, OnNormalizeSeparatorsChanged));

        public static void SetNormalizeSeparators(DependencyObject element, bool value)
        {
            element.SetValue(NormalizeSeparatorsProperty, value);
        }

        public static bool GetNormalizeSeparators(DependencyObject element)
        {
            return (bool)element.GetValue(NormalizeSeparatorsProperty);
        }

        private static void OnNormalizeSeparatorsChanged(
            DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            if (!(d is MenuItem menuItem))
                return;

            // Setting true twice does not subscribe twice, because the callback runs only when the
            // value changes.
            if ((bool)e.NewValue)
            {
                menuItem.SubmenuOpened += OnSubmenuOpened;
            }
            else
            {
                menuItem.SubmenuOpened -= OnSubmenuOpened;
            }
        }

        private static void OnSubmenuOpened(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem menuItem))
                return;

            // PASS 1: Revive everything (make all visible)
            foreach (var sep in menuItem.Items.OfType<Separator>())
                sep.Visibility = Visibility.Visible;

            // PASS 2: Normalize
            Separator pendingSeparator = null;
            bool hasRealItem = false;

            // Example: in [Sep, A, Sep, Sep, B, Sep] only the Sep between A and B stays visible.
            // The first has no real item before it, the fourth follows a pending one, and the last
            // is still pending at the end.
            foreach (var item in menuItem.Items)
            {
                // Skip collapsed items
                if (item is UIElement uiElement && uiElement.Visibility == Visibility.Collapsed)
                    continue;

                if (item is Separator separator)
                {
                    // Separator found: hide if we already have a pending one or no real items before it
                    if (!hasRealItem || pendingSeparator != null)
                        separator.Visibility = Visibility.Collapsed;
                    else
                        pendingSeparator = separator; // store it temporarily
                }
                else
                {
                    // Real item found
                    hasRealItem = true;

                    // Pending separator can stay (no action needed)
                    pendingSeparator = null;
                }
            }

            // Collapse trailing separator if exists
            if (pendingSeparator != null)
                pendingSeparator.Visibility = Visibility.Collapsed;
        }
    }
}
