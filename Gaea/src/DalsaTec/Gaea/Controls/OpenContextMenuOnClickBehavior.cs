/*
 * Turns a Button click into opening the button's own ContextMenu, placed directly below the
 * button. Buttons without a ContextMenu do nothing.
 */
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows;
using Microsoft.Xaml.Behaviors;

namespace DalsaTec.Gaea.Controls
{
    public class OpenContextMenuOnClickBehavior : Behavior<Button>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            this.AssociatedObject.Click += AssociatedObject_Click;
        }

        private static void AssociatedObject_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            if ((button != null) && (button.ContextMenu != null))
            {
                // The target is set on every click so that Bottom placement is measured against
                // this button.
                button.ContextMenu.PlacementTarget = button;
                button.ContextMenu.Placement = PlacementMode.Bottom;
                button.ContextMenu.IsOpen = true;
            }
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            this.AssociatedObject.Click -= AssociatedObject_Click;
        }
    }
}
