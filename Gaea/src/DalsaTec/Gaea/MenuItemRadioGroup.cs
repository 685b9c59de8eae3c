/*
 * Makes menu items whose GroupName values match behave like radio buttons within the same parent
 * menu. Setting a non-blank name makes an item checkable and hooks its Checked and Click events.
 * Checking one item unchecks its siblings that share the name, and clicking keeps the clicked item
 * checked.
 */
using System.Windows;
using System.Windows.Controls;

namespace DalsaTec.Gaea
{
    public static class MenuItemRadioGroup
    {
        // -------------------------------------------------
        // Attached Property
        // -------------------------------------------------

        public static readonly DependencyProperty GroupNameProperty =
            DependencyProperty.RegisterAttached(
                "GroupName",
                typeof(string),
                typeof(MenuItemRadioGroup),
                new PropertyMetadata(null, OnGroupNameChanged));

        public static string GetGroupName(MenuItem item)
        {
            return (string)item.GetValue(GroupNameProperty);
        }

        public static void SetGroupName(MenuItem item, string value)
        {
            item.SetValue(GroupNameProperty, value);
        }

        // -------------------------------------------------
        // React to Assignment
        // -------------------------------------------------

        private static void OnGroupNameChanged(
            DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            if (d is not MenuItem item)
                return;

            // Handlers are removed first so that moving an item from one group to another does not
            // subscribe it twice. A null or blank name leaves them removed, though IsCheckable
            // stays true.
            item.Checked  -= OnChecked;
            item.Click    -= OnClick;

            if (e.NewValue is string name &&
                !string.IsNullOrWhiteSpace(name))
            {
                item.IsCheckable = true;
                item.Checked += OnChecked;
                item.Click   += OnClick;
            }
        }
        
        // -------------------------------------------------
        // Enforce single-check
        // -------------------------------------------------

        private static void OnClick(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem item)
                return;

            // If the click left the item unchecked, it is checked again, so clicking the current
            // choice cannot leave the group with nothing checked.
            if (!item.IsChecked)
                item.IsChecked = true;
        }


        private static void OnChecked(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem item)
                return;

            var group = GetGroupName(item);

            if (string.IsNullOrWhiteSpace(group))
                return;

            var parent = ItemsControl.ItemsControlFromItemContainer(item);
            if (parent == null)
                return;

            // Only items of the same parent ItemsControl are scanned, so a group never spans
            // submenus. Items whose container is not a MenuItem, such as separators or items not
            // yet generated, are skipped.
            foreach (var sibling in parent.Items)
            {
                if (parent.ItemContainerGenerator
                    .ContainerFromItem(sibling) is not MenuItem other)
                    continue;

                if (other == item)
                    continue;

                if (GetGroupName(other) != group)
                    continue;

                // Unchecking raises Unchecked rather than Checked, so this does not re-enter
                // OnChecked.
                other.IsChecked = false;
            }
        }
    }
}
