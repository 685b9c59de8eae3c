/*
 * Zoom panel options: how the minimum zoom is set, the mouse handling modes and the initial view.
 */
namespace DalsaTec.Gaea.Controls.ZoomPanel;

public enum MinimumZoomType
{
    FitScreen,
    FillScreen,
    MinimumZoom
}

internal enum MouseHandlingMode
{
    None,
    ClickZooming,
    DragPanning,
    DragZooming
}

public enum ZoomPanelInitialPosition
{
    Default,
    FitScreen,
    FillScreen,
    OneHundredPercentCentered
}
