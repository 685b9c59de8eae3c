/*
 * Draws a faint grip icon at the left edge of an element, fading it in while the mouse is over the
 * element and out when the mouse leaves.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace DalsaTec.Gaea.Controls;

public class DragButtonAdorner : Adorner
{
  private readonly QIcon _closeButton;
  private const int iconSize = 14;

  public DragButtonAdorner(UIElement adornedElement) : base(adornedElement)
  {
    // The adorner ignores hit testing, so clicks and drags pass through to the adorned element.
    IsHitTestVisible = false;

    _closeButton = new QIcon()
    {
      Width = iconSize,
      Height = iconSize,
      Icon = "grip-vertical",
      Opacity = 0.25
    };

    AddVisualChild(_closeButton);

    adornedElement.MouseEnter += AdornedElement_MouseEnter;
    adornedElement.MouseLeave += AdornedElement_MouseLeave;
  }

  private void AdornedElement_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
  {
    WPF.FadeOut(_closeButton, 0.5, 0.25);
  }

  private void AdornedElement_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
  {
    WPF.FadeInAndShow(_closeButton, 0.15);
  }

  protected override int VisualChildrenCount => 1;

  protected override Visual GetVisualChild(int index)
  {
    return index == 0 ? _closeButton : throw new ArgumentOutOfRangeException(nameof(index), "Index must be 0.");
  }

  protected override Size ArrangeOverride(Size finalSize)
  {
    // Centres the 14-pixel icon vertically, 2 pixels from the left edge; 7 is half the icon
    // height, so for a 40-pixel-high element the icon's top is at 40 / 2 - 7 = 13.
    _closeButton.Arrange(new Rect(new(2, AdornedElement.RenderSize.Height / 2 - 7), new Size(14, 14)));
    return finalSize;
  }
}
