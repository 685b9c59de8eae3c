/*
 * Graph element control that keeps an id, a graph position, a graph index and a group next to WPF
 * selection state, and measures itself from its Canvas coordinates. GetBoundingBox builds the
 * on-canvas rectangle that both Contains overloads test against, and DrawShadow paints two
 * translucent outlines around the control.
 */
using DalsaTec.Gaea.Engine.Fx;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DalsaTec.Gaea.UI.Graph.Elements;

public class Element : Control
{
    private int _id;

    private Float2 _position;

    /// <summary>
    /// Registered as a dependency property so selection can drive WPF bindings, styles and
    /// triggers; it defaults to false.
    /// </summary>
    public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register(os.ipi(25594), typeof(bool), typeof(Element), new PropertyMetadata((object)false));

    private bool _isViewportVisible;

    private int _graphIndex;

    private int _group;

    public int Id
    {
        get
        {
            return _id;
        }

        set
        {
            _id = value;
        }
    }

    public Float2 Position
    {
        get
        {
            return _position;
        }

        set
        {
            _position = value;
        }
    }

    /// <summary>
    /// Subclasses override these to report their own kind and lock state; the base reports an
    /// unlocked node.
    /// </summary>
    public virtual ElementType Type => ElementType.Node;

    public virtual bool Locked => false;

    public bool IsSelected
    {
        get
        {
            return (bool)GetValue(IsSelectedProperty);
        }

        set
        {
            SetValue(IsSelectedProperty, value);
        }
    }

    public bool IsViewportVisible
    {
        get
        {
            return _isViewportVisible;
        }

        set
        {
            _isViewportVisible = value;
        }
    }

    /// <summary>
    /// The base implementations do nothing, so callers can invoke them on any element and only
    /// subclasses that override them react.
    /// </summary>
    public virtual void SetGraphIndex(int graphIndex)
    {
    }

    public virtual void UpdatePosition()
    {
    }

    public int GraphIndex
    {
        get
        {
            return _graphIndex;
        }

        set
        {
            _graphIndex = value;
        }
    }

    public int Group
    {
        get
        {
            return _group;
        }

        set
        {
            _group = value;
        }
    }

    /// <summary>
    /// Falls back to the declared Width and Height when the control has no laid-out size yet
    /// (actual size 0 or NaN). Both paddings grow each side: Left 10, Top 20 and size 100x50 with
    /// pixels 5 give (5, 15, 110, 60), then factor 0.1 adds 10 and 5 per side for (-5, 10, 130,
    /// 70).
    /// </summary>
    public Rect GetBoundingBox(double pixels = 0.0, double factor = 0.0)
    {
        double x = Canvas.GetLeft(this);
        double y = Canvas.GetTop(this);
        double width = (ActualWidth == 0.0 || double.IsNaN(ActualWidth)) ? Width : ActualWidth;
        double height = (ActualHeight == 0.0 || double.IsNaN(ActualHeight)) ? Height : ActualHeight;
        Rect result = new Rect(x, y, width, height);
        if (pixels != 0.0)
        {
            result.Inflate(pixels, pixels);
        }

        if (factor != 0.0)
        {
            result.Inflate(width * factor, height * factor);
        }

        return result;
    }

    /// <summary>
    /// Only this element's box is padded; the other element's unpadded box must lie wholly inside
    /// it.
    /// </summary>
    public bool Contains(Element other, double pixels, double factor = 0.0)
    {
        Rect boundingBox = GetBoundingBox(pixels, factor);
        return boundingBox.Contains(other.GetBoundingBox());
    }

    /// <summary>
    /// Tests only the other element's Position point, not its whole box, so a partly overlapping
    /// element can still count as contained.
    /// </summary>
    public bool Contains(Element other)
    {
        Rect boundingBox = GetBoundingBox();
        Float2 position = other.Position;
        double x = position.X;
        position = other.Position;
        return boundingBox.Contains(x, position.Y);
    }

    public void DrawShadow(DrawingContext drawingContext)
    {
        // The second outline sits further out and is grown more, with a lighter brush, so it
        // frames the first one.
        drawingContext.DrawRoundedRectangle(Brushes.Transparent, new Pen(Shadow2, 9.0), new Rect(55.0, 55.0, ActualWidth + 10.0, ActualHeight + 10.0), 60.0, 60.0);
        drawingContext.DrawRoundedRectangle(Brushes.Transparent, new Pen(Shadow3, 9.0), new Rect(61.0, 61.0, ActualWidth + 42.0, ActualHeight + 42.0), 62.0, 62.0);
    }

    private Brush Shadow1 = new SolidColorBrush(Color.FromArgb(181, 0, 0, 0));

    private Brush Shadow2 = new SolidColorBrush(Color.FromArgb(182, 0, 0, 0));

    private Brush Shadow3 = new SolidColorBrush(Color.FromArgb(82, 0, 0, 0));
}
