/*
 * Adorner that overlays a 65-by-65 close button on its element's top-right corner, fades it in on
 * hover, and raises CloseButtonClick when it is clicked. Two leave handlers check each other's
 * hover state, so moving the mouse between the element and the button keeps the button shown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace DalsaTec.Gaea.UI.Editor.Adorners;

public class ModifierAdorners : Adorner
{
    private readonly Button _closeButton;
    public event EventHandler CloseButtonClick;

    public ModifierAdorners(UIElement adornedElement)
        : base(adornedElement)
    {
        // FindResource throws if no resource keyed "CloseButton" can be reached.
        var closeButtonStyle = (Style)FindResource("CloseButton");

        var btn = new Button();
        btn.MinHeight = 65;
        btn.MinWidth = 65;
        btn.FontSize = 16;
        btn.BorderThickness = new Thickness(3);
        btn.Content = "";
        btn.Style = closeButtonStyle;
        btn.Visibility = Visibility.Hidden;
        _closeButton = btn;
        AddVisualChild(_closeButton);
        AdornedElement.MouseLeave += AdornedElement_MouseLeave;
        AdornedElement.MouseEnter += AdornedElement_MouseEnter;
        _closeButton.Click += CloseButton_Click;
    }

    /// <summary>
    /// Leaving the adorner onto the adorned element keeps the button visible.
    /// </summary>
    protected override void OnMouseLeave(MouseEventArgs e)
    {
        var isMouseOver = AdornedElement.IsMouseOver;
        if (!isMouseOver)
        {
            WPF.FadeOut(_closeButton, 15, 3, 3);
        }
    }

    /// <summary>
    /// Leaving the element onto the button, which lies within the adorner, keeps it visible.
    /// </summary>
    private void AdornedElement_MouseLeave(object sender, MouseEventArgs e)
    {
        var isMouseOver = IsMouseOver;
        if (!isMouseOver)
        {
            WPF.FadeOut(_closeButton, 15, 3, 3);
        }
    }

    private void AdornedElement_MouseEnter(object sender, MouseEventArgs e)
    {
        WPF.FadeInAndShow(_closeButton, 14, 3);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Copying the delegate first means an unsubscribe between the check and the call cannot
        // leave a null to invoke.
        var buttonClick = CloseButtonClick;
        if (buttonClick == null) return;
        buttonClick(this, EventArgs.Empty);
    }

    /// <summary>
    /// The button is always created, so there is exactly one child.
    /// </summary>
    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index)
    {
        if (index != 0) throw new ArgumentOutOfRangeException(nameof(index));
        return _closeButton;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // On a 300-wide element the button sits at x = 235, y = 3, flush with the right edge.
        _closeButton.Arrange(new Rect(new Point(AdornedElement.RenderSize.Width - 65, 3), new Size(65, 65)));
        return finalSize;
    }
}
