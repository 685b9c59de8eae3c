/*
 * Extension helpers for WPF code: Canvas positions read and written as Float2 or doubles,
 * conversion between Point and Float2, MenuItem set-up, radio-style checking of menu items and
 * check boxes, and conversion between engine colors and WPF colors or brushes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using DalsaTec.Gaea.Engine.Fx;
using Color = System.Windows.Media.Color;

namespace DalsaTec.Gaea.UI.Utilities;

internal static class GeneralHelper
{
    public static void SetCanvasPosition(this FrameworkElement element, Float2 pos)
    {
        // Canvas.Left and Canvas.Top are double properties, so the float components are widened
        // before boxing; a boxed float would not be accepted.
        element.SetValue(Canvas.LeftProperty, (double)pos.X);
        element.SetValue(Canvas.TopProperty, (double)pos.Y);
    }

    public static void SetCanvasPosition(this FrameworkElement element, double x, double y)
    {
        element.SetValue(Canvas.LeftProperty, x);
        element.SetValue(Canvas.TopProperty, y);
    }

    /// <summary>
    /// Returns the same item, so a new MenuItem can be set up in one expression; the border brush
    /// is only replaced when one is given.
    /// </summary>
    public static MenuItem New(this MenuItem m, string header, string icon = "", string gesture = "", Brush border = null)
    {
        m.Header = header;
        m.Icon = icon;
        m.InputGestureText = gesture;
        if (border != null)
        {
            m.BorderBrush = border;
        }

        return m;
    }

    public static Float2 ToFloat2(this Point point)
    {
        return new Float2((float)point.X, (float)point.Y);
    }

    public static Point ToPoint(this Float2 point)
    {
        return new Point(point.X, point.Y);
    }

    public static Float2 GetCanvasPosition(this FrameworkElement element)
    {
        // An element that was never placed returns NaN here, because Canvas.Left and Canvas.Top
        // default to NaN.
        return new Float2((float)(double)element.GetValue(Canvas.LeftProperty), (float)(double)element.GetValue(Canvas.TopProperty));
    }

    /// <summary>
    /// Clears the others, skipping nulls, and then checks target last, so target ends checked even
    /// if it is also listed among the others.
    /// </summary>
    public static void Check(this MenuItem target, params MenuItem[] others)
    {
        foreach (var menuItem in others)
        {
            if (menuItem != null)
            {
                menuItem.IsChecked = false;
            }
        }

        target.IsChecked = true;
    }

    /// <summary>
    /// Unlike the MenuItem overload, this overload does not skip nulls, so every entry in others
    /// must be non-null.
    /// </summary>
    public static void Check(this CheckBox target, params CheckBox[] others)
    {
        foreach (var checkBox in others)
        {
            checkBox.IsChecked = false;
        }

        target.IsChecked = true;
    }

    public static void Uncheck(params MenuItem[] others)
    {
        foreach (var menuItem in others)
        {
            menuItem.IsChecked = false;
        }
    }

    public static void Uncheck(params CheckBox[] others)
    {
        foreach (var checkBox in others)
        {
            checkBox.IsChecked = false;
        }
    }

    public static Color ToWPFColor(this Engine.Fx.Color color, float alpha = 1f)
    {
        // Writes the scRGB float channels, so engine values go in without any 0 to 255 scaling: R
        // 0.5 becomes ScR 0.5.
        var result = default(Color);
        result.ScR = color.R;
        result.ScG = color.G;
        result.ScB = color.B;
        result.ScA = alpha;
        return result;
    }

    public static SolidColorBrush ToSolidColorBrush(this Color color)
    {
        return new SolidColorBrush(color);
    }

    /// <summary>
    /// Alpha is dropped; only the three scRGB channels reach the engine color.
    /// </summary>
    public static Engine.Fx.Color ToColor(this Color color)
    {
        return new Engine.Fx.Color(color.ScR, color.ScG, color.ScB);
    }

    public static Engine.Fx.Color ToColor(this SolidColorBrush sbc)
    {
        var color = sbc.Color;
        return new Engine.Fx.Color(color.ScR, color.ScG, color.ScB);
    }

    /// <summary>
    /// Requires a SolidColorBrush, since the as-cast yields null for any other brush.
    /// </summary>
    public static Engine.Fx.Color ToColor(this Brush sbc)
    {
        var color = (sbc as SolidColorBrush).Color;
        return new Engine.Fx.Color(color.ScR, color.ScG, color.ScB);
    }
}
