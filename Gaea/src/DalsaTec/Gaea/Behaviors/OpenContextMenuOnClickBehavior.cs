/*
 * Opens a Button's own ContextMenu on a click, placed at the mouse pointer and targeted at the
 * button. Buttons without a ContextMenu are left alone.
 */
using Microsoft.Xaml.Behaviors;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DalsaTec.Gaea.Behaviors
{
    public class OpenContextMenuOnClickBehavior : Behavior<Button>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.Click += AssociatedObject_Click;
        }

        /// <summary>
        /// The static handler takes the button from sender, so the same delegate can be removed in
        /// OnDetaching.
        /// </summary>
        private static void AssociatedObject_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is Button sourceButton)
            {
                if(sourceButton.ContextMenu is not null)
                {
                    sourceButton.ContextMenu.Placement = PlacementMode.MousePoint;
                    sourceButton.ContextMenu.PlacementTarget = sourceButton;

                    sourceButton.ContextMenu.IsOpen = true;
                }
            }
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            AssociatedObject.Click -= AssociatedObject_Click;
        }


    }
}
