/*
 * Draws a square line grid behind the control's template content. The line count comes from
 * CellCount, and lines are spaced evenly over the shorter side. Changing CellCount triggers a
 * redraw.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DalsaTec.Gaea.UI.Controls;

public class GridControl : Control
{
    public static readonly DependencyProperty CellCountProperty = DependencyProperty.Register("CellCount", typeof(int),
        typeof(GridControl), new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender));

    public int CellCount
    {
        get => (int)GetValue(CellCountProperty);
        set => SetValue(CellCountProperty, value);
    }

    private bool _secondary;

    public bool Secondary
    {
        get => _secondary;
        set => _secondary = value;
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        if (CellCount <= 0) { return; }

        // Natural logarithm truncated to an integer, e.g. CellCount 20 gives ln 20 ≈ 3.0, so 2
        // grid steps.
        var numLines = (int)Math.Log(CellCount);
        var pen = new Pen(BorderBrush, 0.275);

        // With 2 steps on a 300 by 200 control, the spacing is 100, so lines sit at 0, 100 and 200
        // in each direction.
        var ps = Math.Min(ActualWidth, ActualHeight) / numLines;
        // Inclusive bound, so both edges get a line, giving numLines + 1 lines each way.
        for (var i = 0; i <= numLines; i++)
        {
            drawingContext.DrawLine(pen, new Point(0, i * ps), new Point(ActualWidth, i * ps));
            drawingContext.DrawLine(pen, new Point(i * ps, 0), new Point(i * ps, ActualHeight));
        }
    }

    public GridControl()
    {
    }
}
