/*
 * An internal control that holds an icon name, an icon size of 18 by default, a LabelMode of
 * Heading by default, and text as dependency properties, with no logic of its own, so a style or
 * template can bind to them.
 */
using System.Windows;
using System.Windows.Controls;

namespace DalsaTec.Gaea.Controls;

class QLabel : Control
{
    public double IconSize
    {
        get { return (double)GetValue(IconSizeProperty); }
        set { SetValue(IconSizeProperty, value); }
    }

    public string Icon
    {
        get { return (string)GetValue(IconProperty); }
        set { SetValue(IconProperty, value); }
    }

    public LabelMode Mode
    {
        get { return (LabelMode)GetValue(ModeProperty); }
        set { SetValue(ModeProperty, value); }
    }

    public string Text
    {
        get { return (string)GetValue(TextProperty); }
        set { SetValue(TextProperty, value); }
    }

    public static readonly DependencyProperty IconSizeProperty = DependencyProperty.Register(nameof(IconSize), typeof(double), typeof(QLabel), new PropertyMetadata(18D));
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(nameof(Icon), typeof(string), typeof(QLabel), new PropertyMetadata(null));
    public static readonly DependencyProperty ModeProperty = DependencyProperty.Register(nameof(Mode), typeof(LabelMode), typeof(QLabel), new PropertyMetadata(LabelMode.Heading));
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string), typeof(QLabel), new PropertyMetadata(null));
}
