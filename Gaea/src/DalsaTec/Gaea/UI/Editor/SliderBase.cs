/*
 * A Slider subclass with a private Thumb field and a static handler. When the mouse enters a Thumb
 * while the left button is held, the handler raises a synthetic left-button-down event on that
 * thumb.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

#nullable enable
namespace DalsaTec.Gaea.UI.Editor
{
  public class SliderBase : Slider
  {
    private Thumb? _thumb;

    private static void Thumb_MouseEnter(object sender, MouseEventArgs e)
    {
      if (e.LeftButton == MouseButtonState.Pressed)
      {
        MouseButtonEventArgs mouseDownArgs = new MouseButtonEventArgs(e.MouseDevice, e.Timestamp, MouseButton.Left);
        // RaiseEvent needs RoutedEvent set, so the synthetic args are marked as
        // MouseLeftButtonDown, as a real click would be.
        mouseDownArgs.RoutedEvent = UIElement.MouseLeftButtonDownEvent;
        (sender as Thumb).RaiseEvent(mouseDownArgs);
      }
    }
  }
}
