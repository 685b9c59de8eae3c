/*
 * Puts a small close button in the top-right corner of an element and forwards its clicks as
 * CloseButtonClick. The button starts hidden and fades in when the mouse enters the element. Both
 * leave handlers fade it out only when the mouse is over neither the element nor the adorner, so
 * moving from the element onto the button keeps it visible.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace DalsaTec.Gaea.Controls;
// ReSharper disable once UnusedMember.Global
public class ModifierAdorners : Adorner
{
  private readonly Button _closeButton;

  public event EventHandler CloseButtonClick;

  public ModifierAdorners(UIElement adornedElement) : base(adornedElement)
  {
    // FindResource throws if no resource with this key can be reached from the adorner.
    _closeButton = new Button
    {
      Width = 16,
      Height = 16,
      FontSize = 8,
      Padding = new(0),
      Content = "r",
      Style = (Style)FindResource("Close-Button-Adorner"),
      Visibility = Visibility.Hidden
    };

    _closeButton.Click += CloseButton_Click;
    AddVisualChild(_closeButton);

    adornedElement.MouseEnter += AdornedElement_MouseEnter;
    adornedElement.MouseLeave += AdornedElement_MouseLeave;
  }

  protected override void OnMouseLeave(MouseEventArgs e)
  {
    if (!AdornedElement.IsMouseOver)
    {
      WPF.FadeOut(_closeButton, 0.5);
    }
  }

  private void AdornedElement_MouseLeave(object sender, MouseEventArgs e)
  {
    if (!IsMouseOver)
    {
      WPF.FadeOut(_closeButton, 0.5);
    }
  }

  private void AdornedElement_MouseEnter(object sender, MouseEventArgs e)
  {
    WPF.FadeInAndShow(_closeButton, 0.15);
  }

  private void CloseButton_Click(object sender, RoutedEventArgs e)
  {
    CloseButtonClick?.Invoke(this, EventArgs.Empty);
  }

  protected override int VisualChildrenCount => 1;

  protected override Visual GetVisualChild(int index)
  {
    return index == 0 ? _closeButton : throw new ArgumentOutOfRangeException(nameof(index), "Index must be 0.");
  }

  protected override Size ArrangeOverride(Size finalSize)
  {
    // Places the 16-pixel button flush with the top-right corner; on a 200-pixel-wide element its
    // left edge is at 200 - 16 = 184.
    _closeButton.Arrange(new Rect(new(AdornedElement.RenderSize.Width - 16, 0), new Size(16, 16)));
    return finalSize;
  }
}
