/*
 * Exposes an icon name, a fill flag and a state as dependency properties that styles and bindings
 * can read; the static constructor registers them with defaults of null, false and Normal.
 */
using System.Windows;
using System.Windows.Controls;

namespace DalsaTec.Gaea.UI.Controls;

public class IconX : Control
{
    public static readonly DependencyProperty IconProperty;
    public static readonly DependencyProperty IsFilledProperty;
    public static readonly DependencyProperty StateProperty;

    public IconX()
    {
    }

    /// <summary>
    /// Sets Icon through its dependency property, so it counts as a local value over style setters.
    /// </summary>
    public IconX(string icon)
    {
        Icon = icon;
    }

    public string Icon
    {
        get => (string)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }
        
    public bool IsFilled
    {
        get => (bool)GetValue(IsFilledProperty);
        set => SetValue(IsFilledProperty, value);
    }

    public IconXState State
    {
        get => (IconXState)GetValue(StateProperty);
        set => SetValue(StateProperty, value);
    }

    static IconX()
    {
        IconProperty = DependencyProperty.Register("Icon", typeof(string), typeof(IconX), new PropertyMetadata(null));
        IsFilledProperty = DependencyProperty.Register("IsFilled", typeof(bool), typeof(IconX), new PropertyMetadata(false));
        StateProperty = DependencyProperty.Register("State", typeof(IconXState), typeof(IconX), new PropertyMetadata(IconXState.Normal));
    }
}
