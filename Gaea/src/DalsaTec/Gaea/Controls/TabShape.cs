using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace DalsaTec.Gaea.Controls;

/// <summary>
/// Represents a tab-shaped WPF <see cref="System.Windows.Shapes.Shape"/> with customizable tab positioning.
/// </summary>
public class TabShape : System.Windows.Shapes.Shape
{
    /// <summary>
    /// Identifies the <see cref="ShapeType"/> dependency property.
    /// </summary>
    public static readonly DependencyProperty ShapeTypeProperty =
        DependencyProperty.Register("ShapeType", typeof(TabShapeType), typeof(TabShape),
                                    new FrameworkPropertyMetadata(TabShapeType.TabMiddle,
                                        FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>
    /// Gets or sets the shape type used for the tab.
    /// </summary>
    public TabShapeType ShapeType
    {
        get => (TabShapeType)GetValue(ShapeTypeProperty);
        set => SetValue(ShapeTypeProperty, value);
    }

    /// <summary>
    /// Gets the geometry that defines the shape, based on current size and type.
    /// </summary>
    protected override Geometry DefiningGeometry
    {
        // Only the width drives the geometry, and every path is a fixed 25 units tall.
        get { return GetGeometry(RenderSize.Width, ShapeType); }
    }

    /// <summary>
    /// Handles size changes and redraws the shape.
    /// </summary>
    /// <param name="sizeInfo">Size change information.</param>
    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        // The geometry depends on RenderSize, so it must be rebuilt on every resize.
        InvalidateVisual(); // Force redraw when render size changes
    }

    /// <summary>
    /// Creates a <see cref="Geometry"/> based on the specified width and tab type.
    /// </summary>
    /// <param name="width">The total width of the shape.</param>
    /// <param name="type">The type of tab to generate.</param>
    /// <returns>A <see cref="Geometry"/> representing the tab shape.</returns>
    internal static Geometry GetGeometry(double width, TabShapeType type = TabShapeType.TabMiddle)
    {
        return Geometry.Parse(GetSvgPath(width, type));
    }

    internal static string GetSvgPath(double width, TabShapeType type = TabShapeType.TabMiddle)
    {
        switch (type)
        {
            case TabShapeType.TabLeft:

                // The clamp at 0 keeps narrow widths valid. At width 100 the top edge runs to 88,
                // rounds down to 92,21 and flares out to end at 96,25.
                var widthL = width - 12.0;
                widthL = Math.Max(widthL, 0);
                // The left edge rises straight from 0,25, and only the right foot flares outward.
                return string.Create(CultureInfo.InvariantCulture, $"M0,25 " +
                       $"L0,4" +
                       $"A4,4,0,0,1,4,0 " +
                       $"L{widthL},0 " +
                       $"A4,4,0,0,1,{widthL + 4.0},4 " +
                       $"L{widthL + 4.0},21 " +
                       $"A4,4,0,0,0,{8.0 + widthL},25 " +
                       $"L{8.0 + widthL},25 ");

            case TabShapeType.TabRight:

                // The offset is 20 because this path starts at x = 4 and ends at 16 + widthR, so
                // width 100 ends at 96.
                var widthR = width - 20.0;
                widthR = Math.Max(widthR, 0);
                return string.Create(CultureInfo.InvariantCulture, $"M4,25 " +
                       $"L4,4" +
                       $"A4,4,0,0,1,8,0 " +
                       $"L{widthR},0 " +
                       $"A4,4,0,0,1,{widthR + 4.0},4 " +
                       $"L{widthR + 4.0},21 " +
                       $"A4,4,0,0,0,{8.0 + widthR},25 " +
                       $"L{8.0 + widthR},25 " +
                       $"L{16.0 + widthR},25");

            case TabShapeType.TabMiddle:
            default:

                // At width 100, widthM is 88 and the path ends at 96,25, 4 units short of the
                // width.
                var widthM = width - 12.0;
                widthM = Math.Max(widthM, 0);
                // Both bottom corners curve outward with radius 4 arcs, starting from 0,25.
                return string.Create(CultureInfo.InvariantCulture, $"M0,25 " +
                       $"L0,25 " +
                       $"A4,4,0,0,0,4,21 " +
                       $"L4,4 " +
                       $"A4,4,0,0,1,8,0 " +
                       $"L{widthM},0 " +
                       $"A4,4,0,0,1,{widthM + 4.0},4 " +
                       $"L{widthM + 4.0},21 " +
                       $"A4,4,0,0,0,{8.0 + widthM},25 " +
                       $"L{8.0 + widthM},25 ");
        }
    }
}

/// <summary>
/// Defines the visual orientation/type of a tab shape.
/// </summary>
public enum TabShapeType
{
    /// <summary>
    /// Represents a middle-aligned tab.
    /// </summary>
    TabMiddle,

    /// <summary>
    /// Represents a left-aligned tab.
    /// </summary>
    TabLeft,

    /// <summary>
    /// Represents a right-aligned tab.
    /// </summary>
    TabRight
}
