using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DalsaTec.Gaea.Controls;

public class GridControl : Control
{
    // Dependency property for the cell count  
    public static readonly DependencyProperty CellCountProperty =
        DependencyProperty.Register("CellCount", typeof(int), typeof(GridControl),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender));

    public int CellCount
    {
        get => (int)GetValue(CellCountProperty);
        set => SetValue(CellCountProperty, value);
    }

    public bool Secondary { get; set; }

    // Override the OnRender method to draw the grid lines  
    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        // Zero or negative counts draw nothing, which also avoids dividing by zero rows.
        if (CellCount <= 0)
            return;

        // Calculate the number of rows and columns  
        var rows = (int)Math.Sqrt(CellCount);
        var columns = rows;

        // Calculate the step size for the grid lines  
        var stepX = Math.Min(ActualWidth, ActualHeight) / rows;
        var stepY = stepX;

        // Create a pen to draw the grid lines  
        var gridPen = new Pen(BorderBrush, 1);

        // Draw the horizontal grid lines  
        for (var i = 0; i <= rows; i++)
        {
            drawingContext.DrawLine(
                gridPen,
                new Point(0, i * stepY),
                new Point(ActualWidth, i * stepY));
        }

        // Draw the vertical grid lines  
        for (var j = 0; j <= columns; j++)
        {
            drawingContext.DrawLine(
                gridPen,
                new Point(j * stepX, 0),
                new Point(j * stepX, ActualHeight));
        }
    }
}
