/*
 * A Slider whose thumb begins a drag when the mouse enters it with the left button already held,
 * by raising a synthetic left-button-down on the thumb.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace DalsaTec.Gaea.Controls
{
    public class QSlider : System.Windows.Controls.Slider
    {
        /// <summary>
        /// The handler is detached from the previous thumb before the new template's thumb is
        /// found, so a replaced thumb keeps no subscription.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (_thumb != null)
                _thumb.MouseEnter -= Thumb_MouseEnter;

            // If the template has no Track named PART_Track, the as-cast yields null and this line
            // throws.
            _thumb = (GetTemplateChild("PART_Track") as Track).Thumb;

            if (_thumb != null)
                _thumb.MouseEnter += Thumb_MouseEnter;
        }

        private Thumb _thumb;

        private static void Thumb_MouseEnter(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                (sender as Thumb).RaiseEvent(new MouseButtonEventArgs(e.MouseDevice, e.Timestamp, MouseButton.Left)
                {
                    RoutedEvent = UIElement.MouseLeftButtonDownEvent
                });
        }
    }
}
