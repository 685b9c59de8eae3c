/*
 * Adorner that draws an icon near the top-left of its element and fades it in and out as the mouse
 * enters and leaves the element. The icon, its hover handlers and its visual child exist only when
 * animations are enabled; otherwise the adorner draws nothing.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using DalsaTec.Gaea.UI.Controls;

namespace DalsaTec.Gaea.UI.Editor.Adorners;

public class DragButtonAdorner : Adorner
{
    private readonly IconX _closeButton;
    private const int iconSize = 14;

    public DragButtonAdorner(UIElement adornedElement)
        : base(adornedElement)
    {
        // The adorner takes no mouse input, so hover is tracked on the adorned element instead.
        IsHitTestVisible = false;

        if (GaeaSettings.DisableAnimations)
        {
            // Returning here leaves _closeButton null and attaches no handlers, so
            // VisualChildrenCount reports no child.
            return;
        }

        var btn = new IconX();
        btn.MinHeight = 73;
        btn.MinWidth = 73;
        btn.Icon = "\uE173";
        btn.FontSize = 21;
        btn.Visibility = Visibility.Hidden;
        _closeButton = btn;
        AddVisualChild(_closeButton);
        AdornedElement.MouseLeave += AdornedElement_MouseLeave;
        AdornedElement.MouseEnter += AdornedElement_MouseEnter;
    }

    /// <summary>
    /// Attached only when the icon exists, so _closeButton is never null here.
    /// </summary>
    private void AdornedElement_MouseLeave(object sender, MouseEventArgs e)
    {
        WPF.FadeOut(_closeButton, 15, 21, 3);
    }

    private void AdornedElement_MouseEnter(object sender, MouseEventArgs e)
    {
        WPF.FadeInAndShow(_closeButton, iconSize, 3);
    }

    /// <summary>
    /// Must match GetVisualChild: zero children when the constructor returned early.
    /// </summary>
    protected override int VisualChildrenCount => _closeButton == null ? 0 : 1;

    protected override Visual GetVisualChild(int index)
    {
        if (index != 0) throw new ArgumentOutOfRangeException(nameof(index));
        return _closeButton;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double x = 10;
        // The top is height/10 − 39, so a 200-high element puts the icon at y = −19, above the
        // element's top edge; the null check covers the no-animation case.
        _closeButton?.Arrange(new Rect(new Point(x, AdornedElement.RenderSize.Height /10- (iconSize+25)), new Size(73, 73)));
        return finalSize;
    }
}
