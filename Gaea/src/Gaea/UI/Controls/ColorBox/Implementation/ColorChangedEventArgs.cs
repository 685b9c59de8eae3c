/*
 * Event data that pairs a WPF routed event with a Color that handlers can read or replace.
 */
using System.Windows;
using System.Windows.Media;

namespace Gaea.UI.Controls.ColorBox.Implementation;


public class ColorChangedEventArgs : RoutedEventArgs
{
    Color color;
        
    public ColorChangedEventArgs(RoutedEvent routedEvent, Color color)
    {
        // Set here so these args can be raised directly without assigning RoutedEvent afterward.
        RoutedEvent = routedEvent;
        this.Color = color;
    }

    public Color Color
    {
        get => color;
        set => color = value;
    }
}
