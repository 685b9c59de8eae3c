/*
 * A menu item carrying a toolbox mode dependency property that defaults to Expanded; the menu
 * toolbox copies its own mode onto each category item whenever it applies sizes.
 */
using System.Windows;
using System.Windows.Controls;
using DalsaTec.Gaea.Options;

namespace DalsaTec.Gaea.Controls;

/// <summary>
/// A simple menuitem class for use in a toolbox
/// </summary>
public class ToolboxMenuItem : MenuItem
{
    public static readonly DependencyProperty ToolboxModeProperty =
        DependencyProperty.Register(nameof(ToolboxMode), typeof(ToolboxMode), typeof(ToolboxMenuItem), new PropertyMetadata(ToolboxMode.Expanded));

    public ToolboxMode ToolboxMode
    {
        get => (ToolboxMode)GetValue(ToolboxModeProperty);
        set => SetValue(ToolboxModeProperty, value);
    }
}
