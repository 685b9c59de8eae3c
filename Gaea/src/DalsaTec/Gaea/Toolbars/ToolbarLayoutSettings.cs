/*
 * A settings object for where a toolbar is placed and how it is oriented, defaulting to top-right
 * and vertical.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DalsaTec.Gaea.Commands;

namespace DalsaTec.Gaea.Toolbars;

public sealed class ToolbarLayoutSettings
{
    public ToolbarPlacement Placement
    {
        get;
        set;
    } = ToolbarPlacement.TopRight;

    public Orientation Orientation
    {
        get;
        set;
    } = Orientation.Vertical;
}
